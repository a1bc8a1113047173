/*
 * Keeps up to three banner images for the HUD, read from a folder under the BepInEx config
 * directory's PeakCoinMod folder. Loading is lazy: the first Get triggers TryLoad unless Reset
 * already ran, and ClientConfig calls Reset whenever a new configuration names its folder. Each
 * slot holds either a decoded GIF, whose current frame Tick advances from elapsed time, or a still
 * texture, and Get returns whichever the slot has.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using BepInEx;
namespace PeakCoinMod
{
    public static class BannerArt {
        static readonly Texture2D[] Statics = new Texture2D[3];
        static readonly GifImage[] Gifs = new GifImage[3];
        /// <summary>
        /// Per-slot seconds accumulated toward the current GIF frame's delay; GifFrame holds that
        /// slot's current frame index.
        /// </summary>
        static readonly float[] GifClock = new float[3];
        static readonly int[] GifFrame = new int[3];
        /// <summary>
        /// Set before loading starts, so a missing folder or failed read is not retried on every
        /// Get; only Reset clears it.
        /// </summary>
        static bool _tried;
        public static void Reset(string folder) {
            for (int i = 0; i < 3; i++) {
                // 旧贴图先销毁，重载不留下不再使用的贴图。
                if (Statics[i] != null) UnityEngine.Object.Destroy(Statics[i]);
                if (Gifs[i] != null && Gifs[i].Frames != null) foreach (var f in Gifs[i].Frames) UnityEngine.Object.Destroy(f);
                Statics[i] = null; Gifs[i] = null; GifClock[i] = 0f; GifFrame[i] = 0; }
            _tried = false;
            TryLoad(folder);
        }
        public static Texture2D Get(int index) {
            // Lazy first load uses the configured folder once config is ready, otherwise the
            // default banners folder.
            if (!_tried) TryLoad(ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.bannerFolder : "banners");
            if (index < 0 || index >= 3) return null;
            var g = Gifs[index];
            // A GIF slot wins over a still one, and the clamp keeps a stale frame index inside the
            // frame array.
            if (g != null && g.Frames != null && g.Frames.Length > 0) return g.Frames[Mathf.Clamp(GifFrame[index], 0, g.Frames.Length - 1)];
            return Statics[index];
        }
        public static void Tick(float dt) {
            for (int i = 0; i < 3; i++) {
                var g = Gifs[i];
                if (g == null || g.Frames == null || g.Frames.Length == 0 || g.Delays == null) continue;
                GifClock[i] += dt;
                int guard = 0;
                // Advances as many frames as the accumulated time covers, e.g. delays of 0.1 s and
                // dt 0.25 step two frames and leave 0.05 s; the guard caps a single call at 64
                // steps.
                while (GifClock[i] >= g.Delays[Mathf.Clamp(GifFrame[i], 0, g.Delays.Length - 1)] && guard++ < 64) {
                    // Each step subtracts at least 0.02 s so a zero delay still drains the clock.
                    GifClock[i] -= Mathf.Max(0.02f, g.Delays[GifFrame[i]]);
                    GifFrame[i]++;
                    if (GifFrame[i] >= g.Frames.Length) GifFrame[i] = 0;
                }
            }
        }
        static void TryLoad(string folder) {
            _tried = true;
            try {
                var root = Path.GetFullPath(Path.Combine(Paths.ConfigPath, "PeakCoinMod"));
                // Both paths are made absolute so IsInside can compare them; an empty folder name
                // means banners.
                var dir = Path.GetFullPath(Path.Combine(root, string.IsNullOrEmpty(folder) ? "banners" : folder));
                if (!IsInside(root, dir)) { ModContext.LogWarn("[客户端] 横幅目录不在配置目录内，已忽略: " + folder); return; }
                // A missing folder is created empty, leaving every slot null.
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); return; }
                var files = new List<string>();
                foreach (var pat in new[] { "*.png", "*.jpg", "*.jpeg", "*.gif" }) files.AddRange(Directory.GetFiles(dir, pat));
                // All extensions are merged and sorted case-insensitively, so the first three
                // readable files by name fill slots 0 to 2; a file that fails to load does not use
                // up a slot.
                files.Sort(StringComparer.OrdinalIgnoreCase);
                int n = 0;
                foreach (var f in files) {
                    if (n >= 3) break;
                    try {
                        var bytes = File.ReadAllBytes(f);
                        if (f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) {
                            var g = GifDecoder.Decode(bytes);
                            // A GIF that decodes to no frames falls through and is tried as a
                            // still image from the same bytes.
                            if (g != null && g.Frames.Length > 0) { Gifs[n] = g; GifClock[n] = 0f; GifFrame[n] = 0; n++; continue; }
                        }
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // HideAndDontSave keeps Unity from saving the texture or unloading it as
                        // unused; a texture whose bytes fail to load is destroyed.
                        if (tex.LoadImage(bytes)) { tex.hideFlags = HideFlags.HideAndDontSave; Statics[n] = tex; n++; }
                        else UnityEngine.Object.Destroy(tex);
                    } catch (Exception e) { ModContext.LogWarn("[客户端] 横幅加载失败 " + f + ": " + e.Message); }
                }
                if (n > 0) ModContext.LogInfo("[客户端] 已加载 " + n.ToString() + " 张横幅（" + dir + "）。");
            } catch (Exception e) { ModContext.LogWarn("[客户端] 横幅目录读取失败: " + e.Message); }
        }
        static bool IsInside(string root, string path) {
            // Trailing separators are trimmed so the root itself counts as inside, and the
            // appended separator stops a sibling such as PeakCoinModOld from matching by prefix.
            var baseDir = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), baseDir, StringComparison.Ordinal)) return true;
            return path.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }
    }
}
