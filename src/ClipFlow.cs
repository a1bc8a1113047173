/*
 * Runs one reward clip at a time and reports whether it finished. Show resolves an available
 * provider in a fixed order: the preferred id, then the selected source, then the built-in
 * countdown. It builds a ClipRequest and hands it to that provider's Begin. While the request is
 * active, Tick must be called every frame to drive the provider; the provider or its timers call
 * MarkFinished, and the caller ends the request with Complete or Abort. Complete tears the
 * provider down, clears the one-shot video overrides and invokes the callback once. All ClipFlow
 * state is static and shared, and the video provider reads Volume from it every frame.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using UnityEngine;

namespace PeakCoinMod
{
    /// <summary>
    /// 短片流程。多个短片源（内置倒计时 / 本地视频 / GIF / 其他模组登记的源）
    /// 都先登记进 Providers，再按 id 挑一个播；播完或中断时回收。
    /// Register 是公开 API，供其他模组登记自己的源。
    /// </summary>
    public static class ClipFlow
    {
        /// <summary>
        /// Lookups take the first id match, and Init puts the built-in source at index 0.
        /// </summary>
        static readonly List<IClipProvider> Providers = new List<IClipProvider>();
        static IClipProvider _selected;
        /// <summary>
        /// Kept separately from _active so StopPlayback can abort the provider while the request
        /// itself stays open.
        /// </summary>
        static IClipProvider _activeProvider;
        /// <summary>
        /// Non-null means a request is running; Busy and the reject-while-busy check in Show depend
        /// on it.
        /// </summary>
        static ClipRequest _active;
        /// <summary>
        /// Range 0..1; the video provider copies it to its AudioSource on every Tick, so slider
        /// changes apply mid-clip.
        /// </summary>
        public static float Volume = 0.35f;
        public static string ContextClipId = "";   // 当前短片 id（由调用方设置）
        public static string ContextPool = "";     // 当前池号（由调用方设置）

        // 音量只在「没动过滑杆」时跟随配置；否则之后的配置同步会把滑杆值覆盖回去。
        public static bool VolumeTouched;
        // 开启时，视频源播放期间启用音频转发。
        public static bool ExternalAudio;

        public static void ApplyConfigVolume()
        {
            // Skips the update while the config isn't loaded or once the user has moved the
            // slider; a configured 1.4 becomes 1.0 after clamping.
            if (VolumeTouched || !ClientConfig.Ready || ClientConfig.Cfg == null) return;
            Volume = Mathf.Clamp01(ClientConfig.Cfg.clipVolume);
        }

        /// <summary>当前短片已播完。</summary>
        public static bool Finished { get; private set; }
        /// <summary>播放开始的客户端时间（unscaledTime）。</summary>
        public static float StartedAt { get; private set; }
        /// <summary>兜底内置源：所选源不可用时回退到它。</summary>
        public static IClipProvider Builtin { get; private set; }

        /// <summary>正在播的源。</summary>
        public static IClipProvider Active => _activeProvider;

        /// <summary>当前短片的观看秒数（视频源准备好后按片长更新）。</summary>
        public static int ActiveSeconds => _active == null ? 0 : _active.watchedSeconds;
        /// <summary>当前是否正在播短片。</summary>
        public static bool Busy => _active != null;

        /// <summary>最近一次结束的短片的观看秒数。</summary>
        public static int LastWatched { get; private set; }
        /// <summary>全部已登记的源。</summary>
        public static IReadOnlyList<IClipProvider> All => Providers;

        /// <summary>当前所选源；没有时为兜底内置源。</summary>
        public static IClipProvider Selected
        {
            get
            {
                EnsureSelection();
                return _selected ?? Builtin;
            }
        }

        /// <summary>
        /// Must run before Show. It wipes the registry, so providers registered earlier are
        /// dropped. It also forgets any active request without aborting its provider or calling its
        /// callback.
        /// </summary>
        public static void Init(IClipProvider builtin)
        {
            Builtin = builtin;
            Providers.Clear();
            Providers.Add(builtin);
            _selected = builtin;
            _active = null;
        }

        /// <summary>公开 API：登记一个短片源（同 id 只登记一次）。</summary>
        public static void Register(IClipProvider provider)
        {
            // A null provider or empty id is ignored. For a duplicate id the first registration
            // wins, and the later one is dropped without a log line.
            if (provider == null || string.IsNullOrEmpty(provider.Id)) return;
            foreach (IClipProvider p in Providers)
                if (string.Equals(p.Id, provider.Id, StringComparison.Ordinal)) return;
            Providers.Add(provider);
            ModContext.LogInfo("[客户端] 注册内容源 " + provider.Id + "（" + provider.DisplayName + "）");
        }

        /// <summary>按 id 切换源；名不对返 false，不动现状。</summary>
        public static bool Select(string id)
        {
            // Matching is ordinal and case-sensitive; an unknown id leaves the current selection
            // untouched.
            if (string.IsNullOrEmpty(id)) return false;
            foreach (IClipProvider p in Providers)
                if (string.Equals(p.Id, id, StringComparison.Ordinal)) { _selected = p; return true; }
            return false;
        }

        static void EnsureSelection()
        {
            if (_selected == null || !Providers.Contains(_selected)) _selected = Builtin;
        }

        /// <summary>按配置时长播一段短片。</summary>
        public static bool Show(string placement, Action<bool> onFinished)
        {
            // Falls back to 15 seconds when the config isn't ready.
            int seconds = ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.clipSeconds : 15;
            // No active-time or idle requirement and no preferred provider are passed.
            return Show(placement, seconds, 0, 0, null, onFinished);
        }

        /// <summary>播一段短片。seconds 为观看秒数；minActiveSeconds / idleSeconds 随请求传给源；
        /// preferredProviderId 对应的源可用时优先用它。返回是否开始播放。</summary>
        public static bool Show(string placement, int seconds, int minActiveSeconds, int idleSeconds, string preferredProviderId, Action<bool> onFinished)
        {
            // A rejected request never calls its onFinished, so the caller must handle the false
            // return itself.
            if (_active != null) return false;          // 已在播短片：不接新请求
            if (!VolumeTouched) ApplyConfigVolume();
            IClipProvider provider = ResolveProvider(preferredProviderId);
            if (provider == null) return false;          // 没有可用源
            // Set before Begin, and both this and _active are reset if Begin fails.
            _activeProvider = provider;

            // Values are clamped: a seconds value of 0 or less becomes 1, and negative minActive
            // or idle values become 0. The reward defaults to 1 coin when the config isn't ready.
            ClipRequest request = new ClipRequest
            {
                placement = placement,
                rewardCoins = ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.clipCoins : 1,
                watchedSeconds = Mathf.Max(1, seconds),
                minActiveSeconds = Mathf.Max(0, minActiveSeconds),
                idleSeconds = Mathf.Max(0, idleSeconds),
                onFinished = onFinished
            };
            // Set before Begin so that Busy is already true and a MarkFinished issued during Begin
            // takes effect.
            _active = request;
            StartedAt = Time.unscaledTime;
            Finished = false;

            // A false return only undoes the state. An exception also aborts the provider to
            // release anything it half-created, and is logged. Neither path calls onFinished.
            try
            {
                if (!provider.Begin(request))
                {
                    _active = null;
                    _activeProvider = null;
                    return false;
                }
            }
            catch (Exception e)
            {
                _active = null;
                _activeProvider = null;
                ModContext.LogError("[客户端] 内容源启动失败: " + e);
                SafeAbort(provider);
                return false;
            }
            // The built-in countdown drives the HUD through its own calls, so only other providers
            // send the external-clip notice; the id is compared literally.
            if (provider.Id != "builtin" && ClientHud.Instance != null)
                ClientHud.Instance.BeginExternalClip();     // 外部源：通知 HUD
            // 视频源且开了外部音频：启用音频转发，失败则关掉开关。
            if (ExternalAudio && provider is VideoClipProvider && !ClipAudioRelay.Enable()) ExternalAudio = false;
            return true;
        }

        /// <summary>标记当前短片已播完。</summary>
        public static void MarkFinished()
        {
            // Does nothing when idle. It does not end the request: Finished stays true until
            // Complete or ReplayCurrent clears it, and the caller decides when to Complete.
            if (_active == null) return;
            Finished = true;
            if (ClientHud.Instance != null) ClientHud.Instance.MarkClipFinished();
        }

        /// <summary>停下当前源的播放，请求本身不结束。</summary>
        public static void StopPlayback()
        {
            // Busy stays true and Tick keeps calling the stopped provider until Complete is
            // called.
            IClipProvider p = _activeProvider;
            if (p != null) SafeAbort(p);
        }

        /// <summary>
        /// Restarts the same request on the same provider, aborting it first so Begin builds fresh
        /// resources. If Begin fails or throws, the request stays active with nothing playing, and
        /// the caller must still call Complete. StartedAt moves only after a successful Begin.
        /// </summary>
        public static bool ReplayCurrent()
        {
            ClipRequest request = _active;
            IClipProvider provider = _activeProvider;
            if (request == null || provider == null) return false;
            SafeAbort(provider);
            Finished = false;
            try
            {
                if (!provider.Begin(request)) return false;
            }
            catch (Exception e)
            {
                ModContext.LogError("[客户端] 重播失败: " + e);
                return false;
            }
            StartedAt = Time.unscaledTime;
            if (provider.Id != "builtin" && ClientHud.Instance != null) ClientHud.Instance.BeginExternalClip();
            if (ExternalAudio && provider is VideoClipProvider && !ClipAudioRelay.Enable()) ExternalAudio = false; // 重播时同样启用音频转发
            return true;
        }

        /// <summary>结束当前短片：清理源、重置一次性覆盖项并调用回调。</summary>
        public static void Complete(bool success)
        {
            // The request is detached first, so code triggered during teardown sees an idle flow.
            // A second Complete then finds no request and skips the callback.
            ClipRequest request = _active;
            _active = null;
            Finished = false;
            StartedAt = 0f;
            // For video clips, watchedSeconds may already have been replaced by the clip length,
            // so a 37.6 s file records 38.
            if (request != null) LastWatched = Mathf.Max(0, request.watchedSeconds); // 记下所观看秒数
            IClipProvider provider = _activeProvider;
            _activeProvider = null;
            // The provider is aborted only after _activeProvider is cleared, so re-entry through
            // the video error handler cannot abort it twice via this field.
            if (provider != null) SafeAbort(provider);
            VideoClipProvider.OverrideFile = null;        // 一次性覆盖：用过就清，免得影响下一次视频源
            VideoClipProvider.OverrideClipId = null;
            VideoClipProvider.OverrideArchive = null;
            VideoClipProvider.OverridePoolId = null;
            VideoClipProvider.OverrideBvid = null;
            VideoClipProvider.OverrideAspect = 0f;

            // Provider teardown and override clearing above always run. The HUD notice, the audio
            // relay shutdown and the callback run only when a request was active.
            if (request == null) return;
            if (ClientHud.Instance != null) ClientHud.Instance.EndExternalClip();
            // 关闭音频转发。
            ClipAudioRelay.Disable();
            // A throwing callback is logged and swallowed, so it cannot escape into Tick or the
            // video error handler that called Complete.
            try
            {
                if (request.onFinished != null) request.onFinished(success);
            }
            catch (Exception e)
            {
                ModContext.LogError("[客户端] 短片回调异常: " + e);
            }
        }

        /// <summary>中断当前短片（按未完成处理）。</summary>
        public static void Abort()
        {
            // Ends the request as unfinished, so onFinished receives false.
            Complete(false);
        }

        /// <summary>每帧推进当前源；源出错则按未完成结束。</summary>
        public static void Tick()
        {
            // A no-op when idle. An active request with no provider is ended as a failure.
            if (_active == null) return;
            IClipProvider provider = _activeProvider;
            if (provider == null) { Complete(false); return; }
            // Any exception from the provider ends the request as unfinished instead of
            // propagating each frame.
            try { provider.Tick(); }
            catch (Exception e)
            {
                ModContext.LogError("[客户端] 内容源 Tick 异常: " + e);
                Complete(false);
            }
        }

        /// <summary>
        /// Returns the preferred id only if it is both registered and available; otherwise it
        /// silently falls through. It returns null when even the built-in source is unavailable,
        /// which makes Show return false.
        /// </summary>
        static IClipProvider ResolveProvider(string preferredId)
        {
            if (!string.IsNullOrEmpty(preferredId))
                foreach (IClipProvider p in Providers)
                    if (string.Equals(p.Id, preferredId, StringComparison.Ordinal) && p.IsAvailable) return p;
            // 其次用所选源，最后兜底内置源。
            IClipProvider selected = Selected;
            if (selected != null && selected.IsAvailable) return selected;
            if (Builtin != null && Builtin.IsAvailable) return Builtin;
            return null;
        }

        static void SafeAbort(IClipProvider provider)
        {
            // Cleanup errors are logged and never propagate, so Complete always reaches the
            // callback.
            try { provider.Abort(); }
            catch (Exception e) { ModContext.LogError("[客户端] 内容源清理异常: " + e); }
        }
    }

    /// <summary>兜底：由 HUD 显示的倒计时短片。</summary>
    public class BuiltinCountdownClipProvider : IClipProvider
    {
        public string Id { get { return "builtin"; } }
        public string DisplayName { get { return "内置倒计时短片"; } }
        /// <summary>
        /// Available only while a HUD instance exists.
        /// </summary>
        public bool IsAvailable { get { return ClientHud.Instance != null; } }

        public bool Begin(ClipRequest request)
        {
            if (ClientHud.Instance == null) return false;
            // Requests from Show always carry at least 1 second, so the config fallback only
            // matters for requests built elsewhere.
            int seconds = request.watchedSeconds > 0
                ? request.watchedSeconds
                : (ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.clipSeconds : 15);
            ClientHud.Instance.BeginBuiltInClip(seconds);
            return true;
        }

        public void Tick()
        {
            if (ClientHud.Instance != null) ClientHud.Instance.TickBuiltInClip();
        }

        public void Abort()
        {
            if (ClientHud.Instance != null) ClientHud.Instance.CloseBuiltInClip();
        }
    }

    /// <summary>
    /// 本地视频短片：取 config\PeakCoinMod\&lt;mediaFolder&gt; 下第一个 mp4/webm（或覆盖指定的文件），
    /// 经 VideoPlayer 播到贴图上，由 ClientHud 显示。
    /// </summary>
    public class VideoClipProvider : IClipProvider, IClipCreative
    {
        GameObject _go;
        UnityEngine.Video.VideoPlayer _player;
        RenderTexture _rt;
        /// <summary>
        /// _safetyEnd is the unscaled time after which Tick forces MarkFinished.
        /// </summary>
        float _end, _started, _duration, _safetyEnd;
        AudioSource _audio;
        ClipRequest _request;
        /// <summary>
        /// Set during Abort so errors raised while stopping are not reported as broken clips.
        /// </summary>
        bool _aborting;

        /// <summary>视频贴图（播放期间每帧变化）。</summary>
        public Texture Texture { get { return _rt; } }

        /// <summary>宽高比：覆盖值优先，其次按视频尺寸、贴图尺寸，否则 16:9。</summary>
        public float Aspect
        {
            get
            {
                // The order is override, then player size, then texture size, then 16:9; a
                // 1920×1080 video gives about 1.778.
                if (OverrideAspect > 0.01f) return OverrideAspect;       // 设了覆盖比例→直接用
                try
                {
                    if (_player != null && _player.height > 0u && _player.width > 0u)
                    { float va = (float)_player.width / _player.height; if (va > 0.01f) return va; }
                }
                catch { }
                if (_rt != null && _rt.height > 0) return (float)_rt.width / _rt.height;
                return 16f / 9f;
            }
        }
        // 视频尺寸确定后按其比例重建贴图（最长边 1280，偶数）。
        void RebuildTexture(int vw, int vh)
        {
            // Fits the longer side to 1280 and rounds both sides down to even numbers. For
            // example, 1920×1080 gives a scale of about 0.667, so 1280 wide, and 1280/1.778 gives
            // 720 high. A portrait 1080×1920 gives 720×1280.
            if (vw <= 0 || vh <= 0) return;
            float ar = OverrideAspect > 0.01f ? OverrideAspect : (float)vw / vh;
            const int maxSide = 1280;
            float s = Mathf.Min((float)maxSide / vw, (float)maxSide / vh); if (s <= 0) s = 1f;
            // The bitwise mask clears the lowest bit, rounding down to an even value, and the Max
            // keeps each side at least 2 pixels.
            int nw = Mathf.Max(2, (int)(vw * s)) & ~1;
            int nh = Mathf.Max(2, (int)(nw / ar)) & ~1;
            // An override aspect can make the derived height exceed 1280, so the height is capped
            // and the width is recomputed from it.
            if (nh > maxSide) { nh = maxSide; nw = Mathf.Max(2, (int)(nh * ar)) & ~1; }
            // The rebuild is skipped when the size is unchanged.
            if (_rt != null && _rt.width == nw && _rt.height == nh) return;
            RenderTexture old = _rt;
            _rt = new RenderTexture(nw, nh, 0, RenderTextureFormat.ARGB32); _rt.hideFlags = HideFlags.HideAndDontSave;
            // The player is pointed at the new texture before the old one is released, so it never
            // targets a released texture.
            if (_player != null) _player.targetTexture = _rt;
            if (old != null) { old.Release(); UnityEngine.Object.Destroy(old); }
        }

        // 源目录：config\PeakCoinMod\<mediaFolder>、config\PeakCoinMod\clips 和 config\PeakCoinMod 本身。
        static List<string> MediaRoots()
        {
            // Search order is the configured subfolder, then "clips", then the config folder
            // itself; duplicates are skipped so no folder is searched twice.
            var roots = new List<string>();
            string cfg = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PeakCoinMod");
            string sub = ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.mediaFolder : "clips";
            if (!string.IsNullOrEmpty(sub)) roots.Add(System.IO.Path.Combine(cfg, sub));
            string def = System.IO.Path.Combine(cfg, "clips");
            if (!roots.Contains(def)) roots.Add(def);
            if (!roots.Contains(cfg)) roots.Add(cfg);
            return roots;
        }

        public static string OverrideFile;   // 非空时播这个文件名（也是档案内的条目名），完事后由 Complete 清掉
        public static string OverrideClipId; // 短片 id：解压后缓存为 <id>.mp4，出错时用于上报
        public static string OverrideArchive;// 含 OverrideFile 的 zip 档案文件名
        public static string OverridePoolId; public static string OverrideBvid; // 播放出错时随上报一起发送
        public static float OverrideAspect;  // 非 0 时覆盖宽高比
        public string Id { get { return "video"; } }
        public string DisplayName { get { return "本地视频短片（mp4）"; } }
        /// <summary>
        /// This runs the full lookup, so with an override set it can extract from the archive as a
        /// side effect; Begin repeats the lookup.
        /// </summary>
        public bool IsAvailable { get { return FindVideo() != null; } }

        static string FindVideo()
        {
            try
            {
                if (!string.IsNullOrEmpty(OverrideFile))
                {
                    // 先从档案解压到 cache（已解压过则直接用）。
                    var roots = MediaRoots();
                    string cacheDir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PeakCoinMod", "cache");
                    // The cache name comes from the clip id, or "clip" when none is set. An id
                    // that resolves outside the cache folder yields null, which skips both
                    // extraction and the cache check.
                    string cached = PathInside(cacheDir, (OverrideClipId ?? "clip") + ".mp4");
                    // Extraction runs only when the cached file is missing, so an existing cache
                    // file is reused as is.
                    if (cached != null && !System.IO.File.Exists(cached) && !string.IsNullOrEmpty(OverrideArchive))
                        foreach (string root in roots)
                        {
                            string zip = PathInside(root, OverrideArchive);
                            if (zip == null || !System.IO.File.Exists(zip)) continue;
                            try
                            {
                                System.IO.Directory.CreateDirectory(cacheDir);
                                using (var z = System.IO.Compression.ZipFile.OpenRead(zip))
                                {
                                    // The entry is looked up by the exact OverrideFile name. A
                                    // missing entry or a failed extraction moves on to the next
                                    // root.
                                    var entry = z.GetEntry(OverrideFile);
                                    if (entry != null) entry.ExtractToFile(cached, true);
                                }
                            }
                            catch (Exception e) { ModContext.LogWarn("[客户端] 解压短片失败: " + e.Message); }
                            // Stops at the first root whose archive produced the cached file.
                            if (System.IO.File.Exists(cached)) break;
                        }
                    if (cached != null && System.IO.File.Exists(cached)) return cached;
                    // Without a usable cache, the fallback is a loose file of the override name in
                    // any media root; if none is found the provider is unavailable.
                    foreach (string root in roots)  // 再找各源目录下的同名文件
                    { string p = PathInside(root, OverrideFile); if (p != null && System.IO.File.Exists(p)) return p; }
                    return null;
                }
                // Without an override, only the configured folder is searched, not every media
                // root. A missing folder is created and reported as empty that time.
                string sub = ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.mediaFolder : "clips";
                string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PeakCoinMod", string.IsNullOrEmpty(sub) ? "clips" : sub);
                if (!System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                    return null;
                }
                List<string> files = new List<string>(System.IO.Directory.GetFiles(dir, "*.mp4"));
                files.AddRange(System.IO.Directory.GetFiles(dir, "*.webm"));
                // The first file wins by case-insensitive name across both extensions, so "b.webm"
                // is chosen over "c.mp4".
                files.Sort(StringComparer.OrdinalIgnoreCase);
                return files.Count > 0 ? files[0] : null;
            }
            catch
            {
                // Any IO failure makes the provider report itself unavailable.
                return null;
            }
        }

        // 把 name 拼到 root 下；结果不在 root 目录之内时返回 null。
        static string PathInside(string root, string name)
        {
            // A trailing separator is added to the root so a sibling folder such as "clips2" fails
            // the prefix test. For example, root "cfg\clips" with name "..\x.mp4" resolves to
            // "cfg\x.mp4" and returns null. The comparison ignores case.
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                string baseDir = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, name));
                return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? full : null;
            }
            catch
            {
                return null;
            }
        }

        public bool Begin(ClipRequest request)
        {
            // Cleared at start so errors from this playback can be reported.
            _aborting = false;
            string path = FindVideo();
            if (path == null) return false;

            // The object survives scene loads and is destroyed only in Abort.
            _go = new GameObject("PeakCoinClipVideo");
            UnityEngine.Object.DontDestroyOnLoad(_go);
            _player = _go.AddComponent<UnityEngine.Video.VideoPlayer>();
            _player.playOnAwake = false;
            _player.isLooping = false;
            _player.aspectRatio = UnityEngine.Video.VideoAspectRatio.Stretch;
            _player.waitForFirstFrame = true;
            _player.skipOnDrop = false;

            _player.source = UnityEngine.Video.VideoSource.Url;
            // Uses a file URI; if the path cannot be turned into a Uri, the raw path is used
            // instead.
            try { _player.url = new System.Uri(path).AbsoluteUri; }
            catch { _player.url = path; }
            _player.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
            // A 1280×720 placeholder target used until prepareCompleted rebuilds it at the video's
            // real proportions.
            _rt = new RenderTexture(1280, 720, 0, RenderTextureFormat.ARGB32);
            _rt.hideFlags = HideFlags.HideAndDontSave;
            _player.targetTexture = _rt;

            // Audio is routed through this AudioSource so Tick can apply Volume and the tap
            // component can capture it.
            _audio = _go.AddComponent<AudioSource>();
            _audio.volume = Mathf.Clamp01(ClipFlow.Volume);
            _audio.playOnAwake = false;
            _go.AddComponent<ClipAudioTap>();        // 音频抓取组件（供音频转发用）
            _player.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.AudioSource;
            _player.controlledAudioTrackCount = 1;
            _player.EnableAudioTrack(0, true);
            _player.SetTargetAudioSource(0, _audio);

            // Runs after Prepare. The _player check covers an Abort that happened before
            // preparation finished. A length of 0.1 s or less is treated as 600 s, and the safety
            // deadline becomes now plus duration plus 20 s.
            _player.prepareCompleted += a =>
            {
                if (_player == null) return;
                try { if (_player != null) RebuildTexture((int)_player.width, (int)_player.height); } catch { } // 按视频尺寸重建贴图
                double len = _player.length;
                float dur = len > 0.1 ? (float)len : 600f;
                _safetyEnd = Time.unscaledTime + dur + 20f;
                // Raises the request's watched seconds to the rounded clip length (never lowers it),
                // so a longer video must be watched through and a shorter one still waits out the
                // seconds asked for; ClipFlow.ActiveSeconds and LastWatched follow.
                if (_request != null) _request.watchedSeconds = Mathf.Max(_request.watchedSeconds, Mathf.Max(1, Mathf.RoundToInt(dur)));
                _player.Play();
            };
            _player.loopPointReached += a =>
            {
                // The end of the video only marks the clip finished; ending the request is left to
                // the caller.
                if (_player != null) ClipFlow.MarkFinished();
            };
            // 播放出错：有短片 id 时上报坏片，并按未完成结束。
            _player.errorReceived += (source, message) =>
            {
                // The clip is reported only with a known clip id and not during teardown.
                // Complete(false) then aborts this provider and clears the override fields.
                ModContext.LogError("[客户端] 视频播放失败: " + message);
                if (!_aborting && !string.IsNullOrEmpty(OverrideClipId)) ClientNet.ReportClipInvalid(OverrideClipId, OverridePoolId ?? "", OverrideBvid ?? "");
                ClipFlow.Complete(false);
            };

            // Stored before Prepare so the prepareCompleted handler can update this request's
            // watched seconds.
            _request = request;
            _started = Time.unscaledTime;
            _duration = Mathf.Max(1f, ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.clipSeconds : 15f);
            _end = _started + _duration;
            _safetyEnd = _started + 3600f;            // 准备完成前的安全时限（防止一直卡住）
            _player.Prepare();
            return true;
        }

        public void Tick()
        {
            // Reapplies the shared volume every frame so slider changes take effect during
            // playback.
            if (_audio != null) _audio.volume = Mathf.Clamp01(ClipFlow.Volume);
            // 超过安全时限仍未播完时强制标记完成。
            if (Time.unscaledTime >= _safetyEnd) ClipFlow.MarkFinished();
        }

        public void Abort()
        {
            // Setting _aborting first keeps errors raised by Stop from being reported. Nulling
            // _player makes late callbacks return early, and repeated calls are harmless.
            _aborting = true;
            if (_player != null)
            {
                try { _player.Stop(); } catch { }
                _player = null;
            }
            if (_go != null)
            {
                UnityEngine.Object.Destroy(_go);
                _go = null;
            }
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }
        }
    }

    /// <summary>本地 GIF 短片：取媒体目录下第一个 gif，用 GifDecoder 解码后逐帧播放。</summary>
    public class GifClipProvider : IClipProvider, IClipCreative
    {
        /// <summary>
        /// Null when nothing is decoded or after Abort.
        /// </summary>
        GifImage _gif;
        float _end;
        /// <summary>
        /// Time accumulated toward the current frame's delay.
        /// </summary>
        float _clock;
        int _frame;

        /// <summary>当前帧贴图（Tick 前进时变化）</summary>
        public Texture Texture
        {
            // The index is clamped, and null is returned when nothing is decoded.
            get { return _gif != null && _gif.Frames != null && _gif.Frames.Length > 0 ? _gif.Frames[Mathf.Clamp(_frame, 0, _gif.Frames.Length - 1)] : null; }
        }

        /// <summary>宽高比；未解码时为 16:9。</summary>
        public float Aspect
        {
            get { return _gif != null && _gif.Height > 0 ? (float)_gif.Width / _gif.Height : 16f / 9f; }
        }
        public string Id { get { return "gif"; } }
        public string DisplayName { get { return "本地 GIF 短片"; } }
        public bool IsAvailable { get { return FindGif() != null; } }

        /// <summary>
        /// Searches only the configured folder, and unlike the video lookup never creates it.
        /// </summary>
        static string FindGif()
        {
            try
            {
                string sub = ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.mediaFolder : "clips";
                string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "PeakCoinMod", string.IsNullOrEmpty(sub) ? "clips" : sub);
                if (!System.IO.Directory.Exists(dir)) return null;
                List<string> files = new List<string>(System.IO.Directory.GetFiles(dir, "*.gif"));
                files.Sort(StringComparer.OrdinalIgnoreCase);
                return files.Count > 0 ? files[0] : null;
            }
            catch
            {
                return null;
            }
        }

        public bool Begin(ClipRequest request)
        {
            string path = FindGif();
            if (path == null) return false;
            try
            {
                // The whole file is read into memory before decoding; a decode error means Begin
                // fails.
                _gif = GifDecoder.Decode(System.IO.File.ReadAllBytes(path));
            }
            catch (Exception e)
            {
                ModContext.LogError("[客户端] GIF 解码失败: " + e.Message);
                return false;
            }
            // An empty result fails Begin, so ClipFlow falls back to reporting that playback did
            // not start.
            if (_gif == null || _gif.Frames.Length == 0) return false;
            _frame = 0;
            _clock = 0f;
            float seconds = ClientConfig.Ready && ClientConfig.Cfg != null ? ClientConfig.Cfg.clipSeconds : 15f;
            // The clip length comes from the config rather than the GIF's own TotalDuration;
            // frames loop until then.
            _end = Time.unscaledTime + Mathf.Max(1f, seconds);
            return true;
        }

        public void Tick()
        {
            if (_gif == null) return;
            _clock += Time.unscaledDeltaTime;
            // One Tick can advance several frames after a long frame time, capped at 64. With 0.1
            // s delays and a 0.25 s frame, it advances two frames and 0.05 s remains.
            int guard = 0;
            while (_clock >= _gif.Delays[Mathf.Clamp(_frame, 0, _gif.Delays.Length - 1)] && guard++ < 64)
            {
                // Each step consumes at least 0.02 s, so zero-delay frames still drain the clock
                // and the loop ends.
                _clock -= Mathf.Max(0.02f, _gif.Delays[_frame]);
                _frame = (_frame + 1) % _gif.Frames.Length;
            }
            // 到时长后标记完成
            if (Time.unscaledTime >= _end) ClipFlow.MarkFinished();
        }

        public void Abort()
        {
            // Destroys every frame texture. Afterwards Texture returns null and Tick does nothing.
            if (_gif != null && _gif.Frames != null)
                for (int index = 0; index < _gif.Frames.Length; index++)
                    if (_gif.Frames[index] != null) UnityEngine.Object.Destroy(_gif.Frames[index]);
            _gif = null;
        }
    }

    /// <summary>解码后的 GIF：每帧贴图与对应延时。</summary>
    public class GifImage
    {
        public int Width, Height;
        public Texture2D[] Frames;
        /// <summary>
        /// Each entry is the delay for the frame at the same index in Frames.
        /// </summary>
        public float[] Delays;   // 秒
        public int LoopCount;

        public float TotalDuration
        {
            get
            {
                float sum = 0f;
                // The sum of all frame delays; 0 when Delays is null.
                if (Delays != null) for (int index = 0; index < Delays.Length; index++) sum += Delays[index];
                return sum;
            }
        }
    }
}
