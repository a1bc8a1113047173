/*
 * The local wallet: coins, bought stamina tier, unlock flags and what this player has watched,
 * unlocked and rated. The host keeps the authoritative ledger; this copy is charged locally for
 * instant feedback and overwritten by the host's pushes through ApplyAuthoritative and SetCoins.
 * It persists in BepInEx/config/PeakCoinMod/wallet.json: Init reads it back, every change marks it
 * dirty, Tick writes a dirty wallet at most every few seconds and SaveNow writes at once (on quit).
 * Unlock flag bits match HostAuthority.ApplyUnlock: 1 sprint, 2 climb, 4 rope, 8 vine, 16 regen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakCoinMod
{
    [Serializable]
    public class WalletState
    {
        public int coins;
        public int staminaTier;
        public int flags;
        public int clipsWatched;
        // 以下只为持久化：看过的短片、按内容池看过的短片（"pool|clip"）、已解锁装扮、评价计数
        public List<string> seenClips = new List<string>();
        public List<string> seenPoolClips = new List<string>();
        public List<string> cosmetics = new List<string>();
        public int ratingLike;
        public int ratingNeutral;
        public int ratingDislike;

        /// <summary>
        /// Converts a network value to int: null gives 0, any number type is converted (rounded,
        /// clamped to the int range), a numeric string is parsed, anything else gives 0.
        /// </summary>
        public static int ToInt(object o)
        {
            if (o == null) return 0;
            if (o is int) return (int)o;
            try
            {
                double d = Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture);
                if (double.IsNaN(d)) return 0;
                if (d >= int.MaxValue) return int.MaxValue;
                if (d <= int.MinValue) return int.MinValue;
                return (int)Math.Round(d);
            }
            catch { return 0; }
        }
    }

    public static class ClientWallet
    {
        /// <summary>Seconds of unscaled time between two saves made by Tick.</summary>
        const float SaveInterval = 5f;

        public static WalletState Local = new WalletState();
        static readonly HashSet<string> SeenClips = new HashSet<string>();
        static readonly HashSet<string> SeenPoolClips = new HashSet<string>();
        static readonly HashSet<string> Cosmetics = new HashSet<string>();
        static bool _dirty;
        static float _lastSave;

        static string FilePath { get { return Path.Combine(BepInEx.Paths.ConfigPath, "PeakCoinMod", "wallet.json"); } }

        /// <summary>Starts from an empty wallet, then reads wallet.json back when it exists.</summary>
        public static void Init()
        {
            Local = new WalletState();
            SeenClips.Clear(); SeenPoolClips.Clear(); Cosmetics.Clear();
            _dirty = false;
            _lastSave = Time.unscaledTime;
            try
            {
                string path = FilePath;
                if (!File.Exists(path)) return;
                var w = JsonConvert.DeserializeObject<WalletState>(File.ReadAllText(path));
                if (w == null) return;
                if (w.seenClips == null) w.seenClips = new List<string>();
                if (w.seenPoolClips == null) w.seenPoolClips = new List<string>();
                if (w.cosmetics == null) w.cosmetics = new List<string>();
                Local = w;
                foreach (var s in w.seenClips) if (!string.IsNullOrEmpty(s)) SeenClips.Add(s);
                foreach (var s in w.seenPoolClips) if (!string.IsNullOrEmpty(s)) SeenPoolClips.Add(s);
                foreach (var s in w.cosmetics) if (!string.IsNullOrEmpty(s)) Cosmetics.Add(s);
                ModContext.LogInfo("[客户端] 已读取钱包：" + w.coins + " 金币，看过 " + SeenClips.Count + " 个短片。");
            }
            catch (Exception e)
            {
                Local = new WalletState();
                SeenClips.Clear(); SeenPoolClips.Clear(); Cosmetics.Clear();
                ModContext.LogWarn("[客户端] 钱包读取失败，使用空钱包: " + e.Message);
            }
        }

        /// <summary>Writes the wallet when it changed and the last save is SaveInterval seconds old.</summary>
        public static void Tick()
        {
            if (!_dirty) return;
            if (Time.unscaledTime - _lastSave < SaveInterval) return;
            SaveNow();
        }

        /// <summary>Writes wallet.json now, changed or not.</summary>
        public static void SaveNow()
        {
            _lastSave = Time.unscaledTime;
            try
            {
                Host.HostPlugin.WriteText(FilePath, JsonConvert.SerializeObject(Local, Formatting.Indented));
                _dirty = false;
            }
            catch (Exception e)
            {
                ModContext.LogWarn("[客户端] 钱包保存失败: " + e.Message);
            }
        }

        // ---------------------------------------------------------------- coins

        /// <summary>Coins owed below zero (0 when the balance is not negative).</summary>
        public static int Debt { get { return Mathf.Max(0, -Local.coins); } }

        /// <summary>A price of 0 or less is always affordable; otherwise coins must cover it without debt.</summary>
        public static bool CanAfford(int amount) { return amount <= 0 || Local.coins >= amount; }

        /// <summary>Affordable when paying leaves coins at or above -ClientConfig.MaxDebt.</summary>
        public static bool CanAffordWithDebt(int amount)
        {
            return amount <= 0 || (long)Local.coins - amount >= -ClientConfig.MaxDebt;
        }

        /// <summary>Active spending: takes the amount only when it is affordable; never goes into debt.</summary>
        public static bool Deduct(int amount)
        {
            if (amount <= 0) return true;
            if (Local.coins < amount) return false;
            Local.coins -= amount;
            _dirty = true;
            return true;
        }

        /// <summary>Forced (passive) spending: takes the amount even into debt; the caller checks the limit.</summary>
        public static void ForceDeduct(int amount)
        {
            if (amount <= 0) return;
            Local.coins = Mathf.Max(-1000000, Local.coins - amount);
            _dirty = true;
        }

        public static void SetCoins(int coins)
        {
            if (Local.coins == coins) return;
            Local.coins = coins;
            _dirty = true;
        }

        /// <summary>The host's values replace coins, stamina tier and flags.</summary>
        public static void ApplyAuthoritative(int coins, int staminaTier, int flags)
        {
            staminaTier = Mathf.Max(0, staminaTier);
            if (Local.coins == coins && Local.staminaTier == staminaTier && Local.flags == flags) return;
            Local.coins = coins;
            Local.staminaTier = staminaTier;
            Local.flags = flags;
            _dirty = true;
        }

        // ---------------------------------------------------------------- locks and stamina

        public static bool Locked { get { return ClientConfig.Locked; } }
        public static bool SprintUnlocked { get { return (Local.flags & 1) != 0; } }
        public static bool ClimbUnlocked { get { return (Local.flags & 2) != 0; } }
        public static bool RopeUnlocked { get { return (Local.flags & 4) != 0; } }
        public static bool VineUnlocked { get { return (Local.flags & 8) != 0; } }
        public static bool StaminaRegenUnlocked { get { return (Local.flags & 16) != 0; } }

        /// <summary>Initial + tier × per-upgrade, capped at the configured maximum (never below 0).</summary>
        public static int StaminaPoints
        {
            get
            {
                long pts = (long)ClientConfig.InitialStaminaPoints + (long)Local.staminaTier * ClientConfig.StaminaPerUpgrade;
                return (int)Math.Max(0, Math.Min(ClientConfig.MaxStaminaPoints, pts));
            }
        }

        /// <summary>No further upgrade: the uncapped points reach the maximum (HostAuthority.CanApply's test).</summary>
        public static bool StaminaMaxed
        {
            get
            {
                return (long)ClientConfig.InitialStaminaPoints + (long)Local.staminaTier * ClientConfig.StaminaPerUpgrade
                    >= ClientConfig.MaxStaminaPoints;
            }
        }

        /// <summary>Stamina points as a fraction of 100 (the HUD's x/100), e.g. 60 points give 0.6.</summary>
        public static float StaminaFraction { get { return StaminaPoints / 100f; } }

        /// <summary>A new map segment relocks: flags and tier back to 0, as the host does.</summary>
        public static void ResetLocksForSegment()
        {
            if (Local.flags == 0 && Local.staminaTier == 0) return;
            Local.flags = 0;
            Local.staminaTier = 0;
            _dirty = true;
            ModContext.LogInfo("[客户端] 进入新地图段，解锁与体力升级已重置。");
        }

        // ---------------------------------------------------------------- cosmetics, clips, ratings

        public static bool IsCosmeticUnlocked(string key)
        {
            return !string.IsNullOrEmpty(key) && Cosmetics.Contains(key);
        }

        public static void UnlockCosmetic(string key)
        {
            if (string.IsNullOrEmpty(key) || !Cosmetics.Add(key)) return;
            Local.cosmetics.Add(key);
            _dirty = true;
        }

        public static bool HasSeenClip(string clipId)
        {
            return !string.IsNullOrEmpty(clipId) && SeenClips.Contains(clipId);
        }

        /// <summary>Records a watched clip; each call also counts one more clip watched.</summary>
        public static void MarkSeenClip(string clipId)
        {
            if (string.IsNullOrEmpty(clipId)) return;
            Local.clipsWatched++;
            if (SeenClips.Add(clipId)) Local.seenClips.Add(clipId);
            _dirty = true;
        }

        public static bool HasSeenPoolClip(string poolId, string clipId)
        {
            return !string.IsNullOrEmpty(clipId) && SeenPoolClips.Contains(PoolKey(poolId, clipId));
        }

        public static void MarkSeenPoolClip(string poolId, string clipId)
        {
            if (string.IsNullOrEmpty(clipId)) return;
            string key = PoolKey(poolId, clipId);
            if (!SeenPoolClips.Add(key)) return;
            Local.seenPoolClips.Add(key);
            _dirty = true;
        }

        /// <summary>
        /// Every seen pool clip as "pool|clip", joined by commas, in the order seen: the form
        /// HostAuthority.HandleReport splits. Empty string when none.
        /// </summary>
        public static string SeenPoolClipKeys()
        {
            return string.Join(",", Local.seenPoolClips);
        }

        /// <summary>Adds to the like, neutral and dislike counts (negative values are ignored).</summary>
        public static void AddRating(int like, int neutral, int dislike)
        {
            Local.ratingLike += Mathf.Max(0, like);
            Local.ratingNeutral += Mathf.Max(0, neutral);
            Local.ratingDislike += Mathf.Max(0, dislike);
            _dirty = true;
        }

        static string PoolKey(string poolId, string clipId) { return (poolId ?? "") + "|" + clipId; }
    }
}
