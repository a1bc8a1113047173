/*
 * The host side's start and its settings file. Init keeps the BepInEx log, reads host_config.json
 * under BepInEx/config/PeakCoinMod (writing a default one when there is none) and initialises
 * HostAuthority. Save writes the settings back; Commit is the F2 panel's "save and broadcast".
 * The clip pools live beside the config in pools.json (a PoolManifest): EnsurePools fills empty
 * settings from it, leaving out clips whose BV the host has marked removed, and SavePools writes
 * the current pools back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace PeakCoinMod.Host
{
    /// <summary>主机端入口：配置文件读写、内容池文件、初始化权威逻辑。</summary>
    public static class HostPlugin
    {
        /// <summary>
        /// The settings object the whole mod shares. A default config stands in until Init has
        /// read the file, so code that runs earlier never meets null.
        /// </summary>
        public static HostConfig Settings { get; private set; } = new HostConfig();

        /// <summary>The plug-in's BepInEx log, kept by Init.</summary>
        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// BepInEx/config/PeakCoinMod/host_config.json. Worked out on each read, so it follows
        /// Paths.ConfigPath if the loader (or a test) points it elsewhere.
        /// </summary>
        public static string ConfigPath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "PeakCoinMod", "host_config.json"); }
        }

        /// <summary>pools.json beside host_config.json.</summary>
        private static string PoolsPath
        {
            get { return Path.Combine(Path.GetDirectoryName(ConfigPath) ?? "", "pools.json"); }
        }

        /// <summary>Manifest version read from pools.json, written back by SavePools.</summary>
        private static int _poolsVersion = 1;

        /// <summary>
        /// Write time of a pools.json that failed to parse or held no pools, so EnsurePools
        /// (called every frame while the pools are empty) reads and reports it once, not on every
        /// call; an edited file is read again.
        /// </summary>
        private static DateTime _skipPoolsStamp = DateTime.MinValue;

        /// <summary>
        /// Keeps the log, loads the settings (or writes a default file when there is none) and
        /// initialises HostAuthority, which in turn loads players.json.
        /// </summary>
        public static void Init(ManualLogSource log)
        {
            Log = log;
            _skipPoolsStamp = DateTime.MinValue;
            string path = ConfigPath;
            if (File.Exists(path))
            {
                try
                {
                    Settings = HostConfig.FromJson(File.ReadAllText(path));
                    Log.LogInfo("[主机端] 已读取配置：" + path);
                }
                catch (Exception e)
                {
                    // 读不了文件（被占用等）：用默认配置，但不覆盖原文件。
                    Settings = new HostConfig();
                    Log.LogError("[主机端] 读取配置失败，本次使用默认配置: " + e.Message);
                }
            }
            else
            {
                // 首次运行：写出一份默认配置，方便房主直接修改。
                Settings = new HostConfig();
                Save();
                Log.LogInfo("[主机端] 未找到配置，已生成默认配置：" + path);
            }
            HostAuthority.Init();
        }

        /// <summary>Writes Settings to ConfigPath (the whole config, pools included).</summary>
        public static void Save()
        {
            try
            {
                WriteText(ConfigPath, JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogError("[主机端] 保存配置失败: " + e.Message);
            }
        }

        /// <summary>
        /// The panel's "save and broadcast": saves, applies the settings to this player and sends
        /// them to the room.
        /// </summary>
        public static void Commit()
        {
            Save();
            try { ModContext.ApplyHostConfig(Settings); }
            catch (Exception e) { if (Log != null) Log.LogError("[主机端] 应用配置失败: " + e.Message); }
            HostAuthority.BroadcastConfig(true);
        }

        /// <summary>
        /// When Settings has no pools, reads them from pools.json beside the config, leaving out
        /// clips whose BV is in removedBvids. Does nothing when pools are already there or the
        /// file is missing.
        /// </summary>
        public static void EnsurePools()
        {
            var s = Settings;
            if (s.pools != null && s.pools.Count > 0) return;
            string path = PoolsPath;
            if (!File.Exists(path)) return;

            DateTime stamp;
            try { stamp = File.GetLastWriteTimeUtc(path); }
            catch { return; }
            if (stamp == _skipPoolsStamp) return; // 同一个无用文件只读一次

            PoolManifest manifest;
            try { manifest = JsonConvert.DeserializeObject<PoolManifest>(File.ReadAllText(path)); }
            catch (Exception e)
            {
                _skipPoolsStamp = stamp;
                if (Log != null) Log.LogError("[主机端] 读取 pools.json 失败: " + e.Message);
                return;
            }
            if (manifest == null || manifest.pools == null) { _skipPoolsStamp = stamp; return; }

            // 已判定失效的 BV 不再放回池里。
            var removed = new HashSet<string>(s.removedBvids ?? new List<string>(), StringComparer.Ordinal);
            var pools = new List<ClipPool>();
            int clips = 0, skipped = 0;
            foreach (var pool in manifest.pools)
            {
                if (pool == null) continue;
                if (pool.clips == null) pool.clips = new List<ClipEntry>();
                skipped += pool.clips.RemoveAll(c => c == null || (!string.IsNullOrEmpty(c.bvid) && removed.Contains(c.bvid)));
                clips += pool.clips.Count;
                pools.Add(pool);
            }
            if (pools.Count == 0) { _skipPoolsStamp = stamp; return; }
            s.pools = pools;
            _poolsVersion = manifest.version > 0 ? manifest.version : 1;
            if (Log != null)
                Log.LogInfo("[主机端] 已从 pools.json 读取 " + pools.Count + " 个内容池，共 " + clips + " 条短片" +
                            (skipped > 0 ? "（跳过失效 " + skipped + " 条）" : "") + "。");
        }

        /// <summary>Writes Settings.pools back to pools.json as a PoolManifest.</summary>
        public static void SavePools()
        {
            try
            {
                var manifest = new PoolManifest
                {
                    version = _poolsVersion,
                    generatedAt = DateTime.UtcNow.ToString("o"),
                    pools = Settings.pools ?? new List<ClipPool>(),
                };
                WriteText(PoolsPath, JsonConvert.SerializeObject(manifest, Formatting.Indented));
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogError("[主机端] 保存 pools.json 失败: " + e.Message);
            }
        }

        /// <summary>Writes a text file, creating its folder when needed. Shared with HostStore and ClientWallet.</summary>
        internal static void WriteText(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
