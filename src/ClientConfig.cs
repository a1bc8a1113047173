/*
 * Holds the pricing configuration this client runs with, either received from the host as JSON
 * checked against a hash or set locally, and answers price, clip and stamina queries from it.
 * Until a configuration is present, Tick re-requests it from the host on a throttle. Each
 * successful Apply or SetLocal reloads banners, refreshes clip volume and raises Changed. Every
 * query first checks Ready, so without a configuration or an active runtime prices are zero and
 * limits fall back to fixed defaults.
 */
using System;
using UnityEngine;

namespace PeakCoinMod
{
    public static class ClientConfig {
        public static HostConfig Cfg;
        static bool _ready;
        public static bool UsingRemote;
        static int _requests;

        /// <summary>
        /// Ready also needs the runtime to be active, while HasConfig only reports whether a
        /// configuration was stored.
        /// </summary>
        public static bool Ready { get { return _ready && ModRuntime.Active; } }
        public static bool HasConfig { get { return _ready; } }

        public static void RefreshReady() { Notify(); }
        public static event Action Changed;

        public static void Init() {
            Cfg = null; _ready = false; UsingRemote = false; _requests = 0; _lastRequest = -99f;
        }
        public static void OnRoomChanged() {
            // When ModContext.Local is set the configuration comes from
            // ModContext.ReloadHostConfig and nothing is cleared; otherwise the previous host's
            // settings are dropped so Tick asks again.
            if (ModContext.Local != null) { ModContext.ReloadHostConfig(); return; }
            Cfg = null; _ready = false; UsingRemote = false; _requests = 0; _lastRequest = -99f;
            ModRuntime.LostHost();
            Notify();
        }

        public static void Apply(string json, string hash) {
            if (string.IsNullOrEmpty(json)) return;
            // JSON whose hash does not match is dropped with a toast and leaves the current
            // configuration unchanged.
            if (Protocol.Hash(json) != hash) { ClientHud.Toast("房主配置校验失败（哈希不符），已忽略。", 6f); return; }
            var cfg = HostConfig.FromJson(json);
            Cfg = cfg; _ready = true; UsingRemote = true;
            BannerArt.Reset(cfg.bannerFolder);
            ClipFlow.ApplyConfigVolume();
            Notify();
            ModContext.LogInfo("[客户端] 已接收房主配置（v" + cfg.version.ToString() + "）。");
        }
        public static void SetLocal(HostConfig cfg) {
            if (cfg == null) return;
            // Stored as a clone, so later edits to the caller's object do not reach Cfg.
            Cfg = cfg.Clone(); _ready = true; UsingRemote = false;
            BannerArt.Reset(cfg.bannerFolder);
            ClipFlow.ApplyConfigVolume();
            Notify();
        }
        public static void ClearLocal() { Cfg = null; _ready = false; UsingRemote = false; Notify(); }

        /// <summary>
        /// Starts far in the past so the first Tick in a room sends a request at once.
        /// </summary>
        static float _lastRequest = -99f;
        public static void Tick() {
            if (!ClientState.InRoom) return;
            if (ClientState.IsHostPlayer) return;
            if (_ready) return;
            // Requests go out every 3 s of unscaled time and stop after the 21st; the toast
            // appears with the 6th, about 15 s after the first.
            if (_requests > 20) return;
            if (Time.unscaledTime - _lastRequest < 3f) return;
            _lastRequest = Time.unscaledTime;
            _requests++;
            ClientNet.RequestConfig();
            if (_requests == 6) ClientHud.Toast("还没收到房主配置，收费功能暂不可用。", 6f);
        }

        /// <summary>
        /// Copying the handler first means a listener unsubscribing between the check and the call
        /// cannot cause a null invocation.
        /// </summary>
        public static void Notify() { var h = Changed; if (h != null) h(); }

        /// <summary>
        /// Zero when not ready, so every gate treats the action as free until a configuration
        /// arrives.
        /// </summary>
        public static int Price(string reason, int extra) {
            if (!Ready || Cfg == null) return 0;
            return Cfg.CostOf(reason, extra);
        }
        public static int RpcPrice(string methodName) {
            if (!Ready || Cfg == null) return 0;
            if (!RpcFilter.IsChargeable(methodName)) return 0;
            return Cfg.GetRpcPrice(methodName);
        }
        /// <summary>
        /// Returns the first clip in a matching pool that the wallet has not seen either globally
        /// or within that pool; pools sharing an id are scanned in order, and null means every clip
        /// was seen.
        /// </summary>
        public static ClipEntry PickClip(string poolId) {
            if (!Ready || Cfg == null || Cfg.pools == null || string.IsNullOrEmpty(poolId)) return null;
            foreach (var pool in Cfg.pools) {
                if (pool == null || pool.id != poolId || pool.clips == null) continue;
                foreach (var c in pool.clips) {
                    if (c == null) continue;
                    if (ClientWallet.HasSeenClip(c.id)) continue;
                    if (ClientWallet.HasSeenPoolClip(pool.id, c.id)) continue;
                    return c;
                }
            }
            return null;
        }
        /// <summary>
        /// Starting locked needs billing to apply to this player as well as both config flags.
        /// </summary>
        public static bool Locked { get { return Ready && Cfg != null && Cfg.enabled && Cfg.startLocked && ClientState.BillingApplies; } }
        public static int MaxDebt { get { return Ready && Cfg != null ? Mathf.Max(0, Cfg.maxDebt) : 0; } }
        /// <summary>
        /// Fallbacks when not ready are 100 initial and maximum stamina, no per-upgrade gain and no
        /// debt; MaxStaminaPoints is kept at least 1 and MaxDebt at least 0.
        /// </summary>
        public static int InitialStaminaPoints { get { return Ready && Cfg != null ? Cfg.initialStamina : 100; } }
        public static int StaminaPerUpgrade { get { return Ready && Cfg != null ? Cfg.staminaPerUpgrade : 0; } }
        public static int MaxStaminaPoints { get { return Ready && Cfg != null ? Mathf.Max(1, Cfg.maxStamina) : 100; } }
    }
}
