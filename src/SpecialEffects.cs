/*
 * Applies timed effects to the local character. Fly keeps the body and an unscaled-time deadline
 * in static fields, saves gravity and invincibility on takeoff, and turns invincibility on. Tick
 * must then run every frame to steer the body. When time runs out or the character or body is
 * gone, StopFly restores the saved values. InfiniteStamina passes its duration to the game's
 * affliction system.
 */
using System.Reflection;
using Peak.Afflictions;
using UnityEngine;

namespace PeakCoinMod
{
    public static class SpecialEffects
    {
        /// <summary>
        /// Negative means not flying; otherwise this is the Time.unscaledTime at which flight ends.
        /// </summary>
        private static float _flyUntil = -1f;
        private static Rigidbody _flyBody;
        private static bool _flyGravity = true;
        private static bool _flyInvincible;
        /// <summary>
        /// Looked up once by reflection, public or not. If the field is absent it stays null; reads
        /// then return false and writes do nothing.
        /// </summary>
        private static readonly FieldInfo InvincibleField = typeof(CharacterData).GetField("isInvincible", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        public static void Fly(float seconds)
        {
            Character c = Character.localCharacter;
            if (c == null || c.data == null)
            {
                ClientHud.Toast("找不到角色，无法飞行。", 3f);
                return;
            }

            Rigidbody body = null;
            try
            {
                body = c.GetComponent<Rigidbody>();
                if (body == null) body = c.GetComponentInChildren<Rigidbody>();
            }
            catch { body = null; }
            if (body == null)
            {
                ClientHud.Toast("找不到角色刚体，无法飞行。", 3f);
                return;
            }

            _flyBody = body;
            if (_flyUntil < 0f)   // 只在起飞时记下重力与无敌状态；飞行中再次使用不覆盖
            {
                _flyGravity = body.useGravity;
                _flyInvincible = GetInvincible(c.data);
            }
            SetInvincible(c.data, true);
            // The deadline is at least one second from now, so flying again resets it rather than
            // extending it. For example, Fly(5) at time 100 ends at 105.
            _flyUntil = Time.unscaledTime + Mathf.Max(1f, seconds);
            ClientHud.Toast("飞行 " + Mathf.RoundToInt(seconds) + " 秒。", 3f);
        }

        public static void InfiniteStamina(float seconds)
        {
            Character c = Character.localCharacter;
            if (c == null || c.refs == null || c.refs.afflictions == null)
            {
                ClientHud.Toast("找不到角色，无法获得无限体力。", 3f);
                return;
            }

            try
            {
                // The one-second floor applies here too; errors are shown as a toast rather than
                // thrown.
                c.refs.afflictions.AddAffliction(new Affliction_InfiniteStamina(Mathf.Max(1f, seconds)), false);
                ClientHud.Toast("无限体力 " + Mathf.RoundToInt(seconds) + " 秒。", 3f);
            }
            catch (System.Exception e)
            {
                ClientHud.Toast("无限体力失败：" + e.Message, 3f);
            }
        }

        public static void Tick()
        {
            if (_flyUntil < 0f) return;

            Character c = Character.localCharacter;
            bool expired = c == null || c.data == null || Time.unscaledTime >= _flyUntil || _flyBody == null;
            if (expired)
            {
                StopFly(c);
                return;
            }

            _flyBody.useGravity = false;
            // Velocity is overwritten every frame toward the view direction tilted upward. Looking
            // level along (0,0,1) gives about (0, 2.64, 7.55), a speed of 8.
            Vector3 dir = Camera.main != null ? Camera.main.transform.forward : c.transform.forward;
            dir = (dir + Vector3.up * 0.35f).normalized;
            _flyBody.linearVelocity = dir * 8f;
        }

        private static void StopFly(Character c)
        {
            // Clearing the deadline first lets the next Fly save fresh gravity and invincibility.
            // Invincibility is restored only if the character still exists.
            _flyUntil = -1f;
            if (_flyBody != null) _flyBody.useGravity = _flyGravity;
            _flyBody = null;
            if (c != null && c.data != null) SetInvincible(c.data, _flyInvincible);
        }

        private static bool GetInvincible(CharacterData d)
        {
            try { return InvincibleField != null && d != null && (bool)InvincibleField.GetValue(d); }
            catch { return false; }
        }

        private static void SetInvincible(CharacterData d, bool value)
        {
            try { if (InvincibleField != null && d != null) InvincibleField.SetValue(d, value); }
            catch { }
        }
    }
}
