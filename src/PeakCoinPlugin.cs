/*
 * Starts the mod as a BepInEx plugin and drives it each frame. Awake first fills the shared
 * ModContext (log delegates, version, HUD scale) so that later startup code logs through BepInEx.
 * It then initialises the runtime, the host side and the client core, in that order, before it
 * assigns the host-config callbacks and the host UI and applies the Harmony patches. Update ticks
 * the runtime state machine. Focus loss and quit persist the stored coin data.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PeakCoinMod.Host;
using UnityEngine;

namespace PeakCoinMod
{
    // 3.0 — 默认关闭，房主按键启用后成为权威，公共池跨局共享里程碑
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModVersion.Value)]
    public class PeakCoinPlugin : BaseUnityPlugin
    {
        internal static PeakCoinPlugin Instance;
        internal static ManualLogSource Log;
        internal static Harmony HarmonyInstance;

        internal static ConfigEntry<float> HudScaleConfig;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The log delegates are assigned before any Init call, so startup messages go to the
            // BepInEx logger and not to the no-op defaults.
            ModContext.LogInfo = s => Log.LogInfo(s);
            ModContext.LogWarn = s => Log.LogWarning(s);
            ModContext.LogError = s => Log.LogError(s);
            ModLog.Info = ModContext.LogInfo;
            ModLog.Warn = ModContext.LogWarn;
            ModLog.Error = ModContext.LogError;
            ModContext.Version = ModVersion.Value;
            ModContext.Guid = ModInfo.Guid;
            ModContext.HostUiPresent = true;
            HudScaleConfig = Config.Bind("界面", "HudScale", 1.0f, "HUD 缩放（1 = 跟随分辨率）。");
            ModContext.HudScale = HudScaleConfig.Value;
            BilibiliClipResolver.ApiBase = Config.Bind("网络", "VideoApiBase", "https://api.bilibili.com", "视频站 API 地址（测试时可指向本地替身，如 http://127.0.0.1:PORT）").Value;
            ModRuntime.Init();

            HostPlugin.Init(Logger);
            ClientBootstrap.InitCore();

            // Both callbacks push host settings into the client config. The apply path also copies
            // chargeHost into ModContext and clears ClientNet's RPC cache after the new config is
            // set.
            ModContext.ReloadHostConfig = () => ClientConfig.SetLocal(HostPlugin.Settings);
            ModContext.ApplyHostConfig = cfg =>
            {
                ModContext.ChargeHost = cfg.chargeHost;
                ClientConfig.SetLocal(cfg);
                ClientNet.ClearRpcCache();
            };

            HostUI.Init();

            HarmonyInstance = new Harmony(ModInfo.Guid);
            // The return value packs two counts as ok*10000+fail. For example, 37 patched and 2
            // failed gives 370002, which decodes as 370002/10000 = 37 and 370002%10000 = 2. The
            // decoding holds only while failures stay below 10000.
            int packed = ClientBootstrap.PatchAll(HarmonyInstance, typeof(PeakCoinPlugin).Assembly, s => Log.LogError(s));
            Log.LogInfo("[模组] 补丁加载完成：成功 " + packed / 10000 + " 个，失败 " + packed % 10000 + " 个。");
            Log.LogInfo("[模组] " + ModInfo.Name + " " + ModVersion.Value + " · 默认关闭 · 房主 F2 启用（需所有人安装），客户端自动握手。");
        }

        private void Update()
        {
            // The exception is logged and not rethrown, so one failing tick does not stop the
            // following frames from ticking.
            try { ModRuntime.Tick(); }
            catch (Exception e)
            {
                if (Log != null) Log.LogError("[模组] 状态机异常: " + e);
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            if (!focus) HostPlugin.Save(); // 3.0：焦点丢失保存主机积分
        }

        /// <summary>
        /// Quit saves all three stores, while focus loss saves only HostPlugin.
        /// </summary>
        private void OnApplicationQuit()
        {
            HostPlugin.Save();
            HostStore.SaveNow();
            ClientWallet.SaveNow();
        }
    }
}
