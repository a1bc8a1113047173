/*
 * Holds the shared plumbing used across the mod: two plain result types, and a static ModContext
 * whose delegates are no-ops until the plugin assigns them. Client startup creates the wallet,
 * config and network layers, then a persistent hidden HUD object, then registers the clip
 * providers. A patch loop applies every Harmony-attributed type and reports a packed
 * success/failure count. RpcFilter decides by substring matching which RPC method names may be
 * charged.
 */
using System;
using PeakCoinMod.Host;

namespace PeakCoinMod
{
    public class PoolClipInfo
    {
        public bool ok;
        public string clipId = "";
        public string file = "";
        public string bvid = "";
        public string archive = "";
        public int quality;
        public int seconds;
        public int coins;
        public string msg = "";
    }

    public class LocalResult
    {
        public bool ok;
        public int coins;
        public string msg;

        public static LocalResult Ok(int coins, string msg) => new LocalResult { ok = true, coins = coins, msg = msg };
        public static LocalResult Fail(int coins, string msg) => new LocalResult { ok = false, coins = coins, msg = msg };
    }

    public static class ModContext
    {
        public static bool ChargeHost;
        public static bool HostUiPresent;
        public static ILocalBilling Local;
        /// <summary>
        /// The no-op defaults let any code call these before Awake wires them, without null checks.
        /// </summary>
        public static Action<string> LogInfo = _ => { };
        public static Action<string> LogWarn = _ => { };
        public static Action<string> LogError = _ => { };
        public static string Version = ModVersion.Value;
        public static string Guid = ModInfo.Guid;
        public static float HudScale = 1f;
        public static Action<HostConfig> ApplyHostConfig = _ => { };
        public static Action ReloadHostConfig = () => { };
    }

    public static class ClientBootstrap
    {
        public static void InitCore()
        {
            ClientWallet.Init();
            ClientConfig.Init();
            ClientNet.Init();

            // The HUD object survives scene loads and is hidden and never saved, so the ClientHud
            // component lives for the whole session.
            var go = new UnityEngine.GameObject("PeakCoinBilling.HUD");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            go.AddComponent<ClientHud>();

            // Init receives the countdown provider, and the video and GIF providers are added
            // after it through Register.
            ClipFlow.Init(new BuiltinCountdownClipProvider());
            ClipFlow.Register(new VideoClipProvider());
            ClipFlow.Register(new GifClipProvider());
        }

        /// <summary>
        /// Only types that carry a HarmonyPatch attribute are processed. Each type is patched on
        /// its own, so a failure is counted and reported without stopping the rest. The result is
        /// returned as ok*10000+fail.
        /// </summary>
        public static int PatchAll(HarmonyLib.Harmony harmony, System.Reflection.Assembly assembly, Action<string> onError)
        {
            int ok = 0, fail = 0;
            foreach (var t in assembly.GetTypes())
            {
                var attr = t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false);
                if (attr.Length == 0) continue;
                try { harmony.CreateClassProcessor(t).Patch(); ok++; }
                catch (Exception e) { fail++; onError?.Invoke("[客户端] 补丁注入失败 " + t.FullName + ": " + e.Message); }
            }
            return ok * 10000 + fail;
        }
    }

    public static class RpcFilter
    {
        static readonly string[] BlockedFragments =
        {
            "Sync", "Init", "Load", "Begin", "SpawnMaster", "OnRejoin", "Refresh",
            "InstanceID", "UpdateAchievement", "SetKinematic", "SetItemInstanceData",
            "SetCookedAmount", "SetBlockedState", "SetWhirlwind", "SyncTime"
        };

        /// <summary>
        /// The match is a case-insensitive substring test. For example, "RPC_SyncPosition" contains
        /// "Sync" and is therefore not chargeable. Null or empty names are never chargeable.
        /// </summary>
        public static bool IsChargeable(string methodName)
        {
            if (string.IsNullOrEmpty(methodName)) return false;
            for (int i = 0; i < BlockedFragments.Length; i++)
                if (methodName.IndexOf(BlockedFragments[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            return true;
        }
    }

    public static class ModLog
    {
        /// <summary>
        /// These are separate no-op sinks from ModContext's. HostConfig.FromJson reports parse
        /// errors through Error, which stays silent until it is assigned.
        /// </summary>
        public static Action<string> Info = _ => { };
        public static Action<string> Warn = _ => { };
        public static Action<string> Error = _ => { };
    }
}
