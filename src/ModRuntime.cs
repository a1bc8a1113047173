/*
 * Tracks whether mod features are active for the local player and notifies subscribers when that
 * changes. Tick runs repeatedly. It reapplies role defaults through SetHost when the host/client
 * role changes. Then it lets the host recheck which players have the mod, or lets a client
 * continue its handshake, and finally calls Refresh. On the host, Refresh derives Active from the
 * host's own switch and whether every player has the mod; on a client it uses the host's reported
 * state.
 */
using System;
using Photon.Pun;

namespace PeakCoinMod
{
    public static class ModRuntime
    {
        /// <summary>
        /// Stays false after Init until the next Tick, which forces SetHost to run even when the
        /// role is unchanged.
        /// </summary>
        private static bool _initialized;
        private static bool _lastHost;

        public static bool IsHost { get; private set; }
        public static bool Enabled { get; internal set; }
        public static bool HostHasMod { get; internal set; }
        public static bool HostEnabled { get; internal set; }
        /// <summary>房间内是否所有人都装了 Mod。房主侧为 false 时功能不激活。</summary>
        public static bool AllPlayersHaveMod { get; internal set; } = true;
        public static bool Active { get; private set; }

        public static event Action Changed;

        public static void Init()
        {
            _initialized = false;
            IsHost = false;
            Enabled = false;
            HostHasMod = false;
            HostEnabled = false;
            AllPlayersHaveMod = true;
            Active = false;
        }

        public static void Tick()
        {
            bool host = ClientState.IsHostPlayer;
            if (!_initialized || host != _lastHost)
            {
                _initialized = true;
                _lastHost = host;
                SetHost(host);
            }

            if (IsHost) Host.HostAuthority.EvaluateModPresence();
            else ClientNet.HandshakeTick();

            Refresh(false);
        }

        private static void SetHost(bool host)
        {
            IsHost = host;
            if (host)
            {
                // The host installs its own billing object, and a client clears it.
                ModContext.Local = new Host.HostBilling();
                ModContext.ChargeHost = Host.HostPlugin.Settings.chargeHost;
                ClientConfig.SetLocal(Host.HostPlugin.Settings);
                Host.HostAuthority.InitSelf();
                HostHasMod = true;
                HostEnabled = false;
                // Becoming host always starts disabled; only HostSetEnabled turns it on.
                Enabled = false;
                AllPlayersHaveMod = true;
                Host.HostAuthority.EvaluateModPresence();
                ModContext.LogInfo("[模组] 检测为房主：默认关闭，请在 F2 启用（需要所有人已安装）。");
            }
            else
            {
                ModContext.Local = null;
                ClientConfig.OnRoomChanged();
                Enabled = false;        // 房主开关是唯一来源，客户端不自行开启
                HostHasMod = false;
                HostEnabled = false;
                AllPlayersHaveMod = true;
                ModContext.LogInfo("[模组] 检测为客户端：等待房主握手。");
            }

            // Forced, so subscribers hear about every role change even if Active keeps its value.
            Refresh(true);
        }

        /// <summary>重算 Active；只在变化（或强制）时通知订阅方。</summary>
        public static void Refresh(bool force = false)
        {
            // 房主开关 = 总开关：只有在所有人都装了 Mod 时才真正激活（客户端只看房主状态）。
            bool on = IsHost ? Enabled && AllPlayersHaveMod : HostHasMod && HostEnabled;
            if (on != Active || force)
            {
                Active = on;
                if (!on)
                {
                    // Turning off stops pending clip resolution and the clip audio relay.
                    BilibiliClipResolver.Cancel();
                    ClipAudioRelay.Shutdown();
                }
                ClientConfig.RefreshReady();
                var handler = Changed;
                if (handler != null)
                {
                    // This is one multicast call: an exception from one subscriber is logged, but
                    // subscribers after it are not called.
                    try { handler.Invoke(); }
                    catch (Exception e) { ModContext.LogError("[模组] 状态回调异常: " + e.Message); }
                }
            }
        }

        /// <summary>房主切换功能开关。返回是否有效（非房主或房主权限拒绝时返回 false）。</summary>
        public static bool HostSetEnabled(bool on)
        {
            if (!IsHost) return false;
            // Enabled changes only if the host authority accepts the request.
            if (!Host.HostAuthority.SetModEnabled(on)) return false;
            Enabled = on;
            Refresh();
            return true;
        }

        public static void ApplyHostAck(bool hostHasMod, bool hostEnabled, bool allHaveMod)
        {
            HostHasMod = hostHasMod;
            HostEnabled = hostEnabled;
            AllPlayersHaveMod = allHaveMod;
            Refresh();
        }

        /// <summary>房主广播变化后推送给客户端</summary>
        public static void ApplyModState(bool hostEnabled, bool allHaveMod)
        {
            // Receiving a broadcast means the host has the mod.
            HostHasMod = true;
            HostEnabled = hostEnabled;
            AllPlayersHaveMod = allHaveMod;
            Refresh();
        }

        public static void LostHost()
        {
            // AllPlayersHaveMod is left as is. A client that was active with both flags true
            // becomes inactive.
            HostHasMod = false;
            HostEnabled = false;
            Refresh();
        }
    }
}
