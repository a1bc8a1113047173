/*
 * Draws the host's F2 settings panel with Unity IMGUI and writes every edit straight into
 * HostPlugin.Settings, the shared config object the rest of the mod reads. Init creates a hidden,
 * persistent object that carries this component, then scans the game assembly for Photon RPC names
 * so each one gets a price slot. Each frame, Update ticks HostAuthority, hides the panel on
 * machines that are not host, toggles it on F2 and flushes pending edits. OnGUI builds the scaled
 * styles, then draws the header, the mod switch and one of eight tabs. Stepper buttons and toggles
 * call AutoSave, which throttles HostPlugin.Commit to at most once a second; text fields only mark
 * the panel dirty, so a later periodic save picks them up.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace PeakCoinMod.Host
{
    /// <summary>主机端配置界面。F2。IMGUI 组件运行在 PEAK 进程内，微软雅黑字体与像素比例校正。</summary>
    public class HostUI : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it refers to the component Init adds.
        /// </summary>
        public static HostUI? Instance;

        /// <summary>
        /// True once EnsureStyles has built the styles. Together with _scale it decides whether a
        /// rebuild is needed.
        /// </summary>
        private static bool _stylesReady;
        /// <summary>
        /// Created once from the first OS font in the list that loads, sized for the scale at that
        /// moment. It stays null if creation throws, and the styles then fall back to the skin's
        /// default font.
        /// </summary>
        private static Font? _font;
        /// <summary>
        /// Styles and 1×1 textures are static and shared. All of them are rebuilt together when the
        /// screen-height scale changes.
        /// </summary>
        private static GUIStyle? _panel;
        private static GUIStyle? _title;
        private static GUIStyle? _label;
        private static GUIStyle? _small;
        private static GUIStyle? _btn;
        private static GUIStyle? _dim;
        private static GUIStyle? _center;
        private static GUIStyle? _row;
        private static Texture2D? _texRow;
        private static Texture2D? _texPanel;
        private static Texture2D? _texBtn;
        private static Texture2D? _texHover;
        private static Texture2D? _texActive;
        private static Texture2D? _texDim;
        private static Texture2D? _texAccent;

        /// <summary>
        /// Static copy of _open, updated wherever _open changes, so other code can tell whether the
        /// panel is showing without holding the instance.
        /// </summary>
        internal static bool IsOpen;

        /// <summary>
        /// Sorted, de-duplicated names of chargeable RPC methods. DiscoverRpcs fills it once, and
        /// it supplies the rows of the RPC tab.
        /// </summary>
        private static readonly List<string> RpcNames = new List<string>();

        private bool _open;
        private int _tab;
        private Vector2 _scroll;
        private Vector2 _weightScroll;
        /// <summary>
        /// Id of the pool whose weight editor is expanded; empty means none. A single id means at
        /// most one pool is expanded at a time.
        /// </summary>
        private string _weightPoolId = "";
        /// <summary>
        /// Last string returned by HostAuthority.ExportRatings, shown under the export buttons.
        /// When empty, that line is hidden.
        /// </summary>
        private string _lastRatingExport = "";
        private string _rpcFilter = "";
        /// <summary>
        /// Face value for the next redeem code, kept within 1..99999 by the ±10 buttons. It lives
        /// only in memory, not in the config.
        /// </summary>
        private int _codeValue = 10;
        /// <summary>
        /// Set while an edit is waiting to be committed. Text fields set it directly; AutoSave sets
        /// it and clears it only when it actually commits.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Starts far in the past, so the first AutoSave is never throttled and Update's 2-second
        /// check passes at once.
        /// </summary>
        private float _lastAutoSave = -99f;
        /// <summary>
        /// Guards the log line written on the first host OnGUI call.
        /// </summary>
        private bool _guiReady;

        public static void Init()
        {
            // Must run after HostPlugin.Settings exists, because DiscoverRpcs writes price
            // defaults into it. The object survives scene loads and is hidden from the hierarchy
            // and from scene saving.
            var go = new GameObject("PeakCoinHost.UI");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<HostUI>();
            DiscoverRpcs();
        }

        /// <summary>
        /// Walks every type in the assembly that defines Character and collects methods marked
        /// PunRPC, including private, static and inherited-attribute ones, whose names
        /// RpcFilter.IsChargeable accepts. A HashSet merges methods that share a name across
        /// classes or overloads, because prices are keyed by name only.
        /// </summary>
        private static void DiscoverRpcs()
        {
            RpcNames.Clear();
            var set = new HashSet<string>();
            try
            {
                // GetTypes or attribute reads can throw. The catch logs the error and keeps
                // whatever names were gathered before the throw.
                var types = typeof(Character).Assembly.GetTypes();
                foreach (var t in types)
                {
                    foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var attrs = m.GetCustomAttributes(typeof(Photon.Pun.PunRPC), inherit: true);
                        if (attrs.Length == 0) continue;
                        if (!RpcFilter.IsChargeable(m.Name)) continue;
                        set.Add(m.Name);
                    }
                }
            }
            catch (Exception e)
            {
                HostPlugin.Log.LogError("[主机端] 扫描 RPC 失败: " + e.Message);
            }
            // Ordinal sort gives the RPC tab a stable row order that does not depend on culture.
            RpcNames.AddRange(set);
            RpcNames.Sort(StringComparer.Ordinal);

            // Only missing names receive a price of 0, so prices already loaded from the config
            // are never overwritten.
            foreach (var name in RpcNames)
                if (!HostPlugin.Settings.rpcPrices.ContainsKey(name))
                    HostPlugin.Settings.rpcPrices[name] = 0;
        }

        private void Awake() => Instance = this;

        private void Update()
        {
            try
            {
            // Tick runs before the host check, so it runs every frame on every machine that has
            // this component.
            HostAuthority.Tick();
            // When this machine stops being host, the panel is forced shut and pending edits are
            // not committed.
            if (!ModRuntime.IsHost)
            {
                if (_open) { _open = false; IsOpen = false; }
                return;
            }

            // 数值输入：打开时周期自动保存（值变化立刻写盘并广播）。
            if (_open && _dirty && Time.unscaledTime - _lastAutoSave > 2.0f) AutoSave();

            if (Input.GetKeyDown(KeyCode.F2))
            {
                // 关闭时先保存，保证"改完就生效"。
                if (_open && _dirty) Commit();
                // Opening the panel never commits; only the change from open to closed flushes
                // pending edits first.
                _open = !_open;
                IsOpen = _open;
            }
            }
            catch (Exception e) { HostPlugin.Log.LogError("[主机端] UI Update 异常: " + e); }
        }

        /// <summary>
        /// Marks the config dirty, then commits only if at least one second has passed since the
        /// last commit. Example: two clicks 0.3 s apart. The first commits at time t; the second
        /// returns early with _dirty still true, and Update commits it once unscaledTime passes
        /// t+2. Using unscaled time keeps the throttle working while the game is paused or slowed.
        /// </summary>
        private void AutoSave()
        {
            _dirty = true;
            if (Time.unscaledTime - _lastAutoSave < 1.0f) return;
            _lastAutoSave = Time.unscaledTime;
            _dirty = false;
            HostPlugin.Commit();
        }

        /// <summary>
        /// Unthrottled commit, used by the save button and when the panel closes. It does not
        /// update _lastAutoSave.
        /// </summary>
        private void Commit() { _dirty = false; HostPlugin.Commit(); }

        /// <summary>
        /// Called on every OnGUI pass. It returns at once unless the styles are missing or the
        /// scale has moved by 0.01 or more; a resolution change therefore rebuilds every texture
        /// and style. Example: 1440 rows gives a scale of 1.333, so the label font becomes 20 and
        /// the title 27. At 720 rows the raw 0.667 is clamped up to 0.7.
        /// </summary>
        private static void EnsureStyles()
        {
            // 只按屏幕高度缩放（2K≈1.33、4K≈2）。
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            if (_stylesReady && Mathf.Abs(scale - _scale) < 0.01f) return;
            _scale = scale;
            _stylesReady = true;
            // The font is created only once and reused on every later rebuild.
            if (_font == null)
            {
                try { _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "Arial" }, Mathf.RoundToInt(20 * scale)); }
                catch { _font = null; }
            }
            // All seven textures are recreated on each rebuild, and the previous ones destroyed.
            foreach (var old in new[] { _texPanel, _texBtn, _texHover, _texActive, _texDim, _texAccent, _texRow }) if (old != null) Destroy(old);
            _texPanel = MakeTex(new Color(0.06f, 0.07f, 0.10f, 0.97f));
            _texBtn = MakeTex(new Color(0.16f, 0.19f, 0.26f, 1f));
            _texHover = MakeTex(new Color(0.24f, 0.30f, 0.42f, 1f));
            _texActive = MakeTex(new Color(0.10f, 0.35f, 0.30f, 1f));
            _texDim = MakeTex(new Color(0, 0, 0, 0.70f));
            _texAccent = MakeTex(new Color(0.95f, 0.76f, 0.20f, 1f));
            _texRow = MakeTex(new Color(1f, 1f, 1f, 0.045f));

            // GUI.skin can only be read inside OnGUI, which is why styles are built lazily from
            // there rather than in Init.
            _panel = new GUIStyle(GUI.skin.box);
            _panel.normal.background = _texPanel;
            _panel.border = new RectOffset(0, 0, 0, 0);
            _panel.padding = new RectOffset(Px(16), Px(16), Px(14), Px(14));
            _panel.font = _font;

            _title = new GUIStyle(GUI.skin.label);
            _title.font = _font; _title.fontSize = Mathf.RoundToInt(20 * scale); _title.fontStyle = FontStyle.Bold;
            _title.normal.textColor = new Color(1f, 0.86f, 0.35f); _title.clipping = TextClipping.Overflow;

            _label = new GUIStyle(GUI.skin.label);
            _label.font = _font; _label.fontSize = Mathf.RoundToInt(15 * scale);
            _label.normal.textColor = new Color(0.92f, 0.94f, 0.98f); _label.wordWrap = false; _label.clipping = TextClipping.Overflow;

            // _small, _center and _dim copy styles that are already configured. This order
            // matters: _label and _btn must be fully set up before they are copied.
            _small = new GUIStyle(_label); _small.fontSize = Mathf.RoundToInt(12.5f * scale);
            _small.normal.textColor = new Color(0.72f, 0.77f, 0.87f); _small.wordWrap = true;

            _center = new GUIStyle(_label); _center.alignment = TextAnchor.MiddleCenter;

            _btn = new GUIStyle(GUI.skin.button);
            _btn.font = _font; _btn.fontSize = Mathf.RoundToInt(14 * scale);
            _btn.normal.background = _texBtn; _btn.hover.background = _texHover; _btn.active.background = _texActive;
            _btn.normal.textColor = Color.white; _btn.hover.textColor = Color.white; _btn.active.textColor = Color.white;
            _btn.border = new RectOffset(0, 0, 0, 0);
            _btn.padding = new RectOffset(Px(8), Px(8), Px(5), Px(5));
            _btn.wordWrap = false;

            _row = new GUIStyle(GUI.skin.box);
            _row.normal.background = _texRow;
            _row.border = new RectOffset(0, 0, 0, 0);
            _row.padding = new RectOffset(Px(8), Px(8), Px(2), Px(2));
            _row.margin = new RectOffset(0, 0, 0, Px(2));

            _dim = new GUIStyle(_btn);
            _dim.normal.textColor = new Color(0.60f, 0.62f, 0.68f);
        }

        /// <summary>
        /// Wraps BeginScrollView with an invisible horizontal scrollbar and background, showing
        /// only the skin's vertical bar. Every call needs a matching GUILayout.EndScrollView.
        /// </summary>
        private static Vector2 ScrollView(Vector2 position, params GUILayoutOption[] options) =>
            GUILayout.BeginScrollView(position, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, options);

        /// <summary>按屏幕高度算出的缩放系数（2K≈1.33）。</summary>
        private static float _scale = 1f;
        /// <summary>按缩放系数换算像素值（不小于原值）。所有 GUILayout.Width / Height 都经过它。</summary>
        private static int Px(float v) => Mathf.RoundToInt(v * Mathf.Max(1f, _scale));

        /// <summary>
        /// Builds a 1×1 single-colour texture that IMGUI stretches over any rect or style
        /// background. HideAndDontSave also stops Unity unloading it as an unused asset.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Draws a texture stretched over a rect with no style. Used for the screen dim, the panel
        /// and the hint backgrounds.
        /// </summary>
        private static void Fill(Rect r, Texture2D tex)
        {
            // GUI.DrawTexture 会乘以当前 GUI.color：先置白绘制，再恢复原颜色。
            var prev = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(r, tex);
            GUI.color = prev;
        }

        /// <summary>
        /// Runs once per IMGUI event, so the layout code below executes several times per frame.
        /// Styles are ensured first because every draw uses them. The hint shows whenever this
        /// machine is host; everything else only while open.
        /// </summary>
        private void OnGUI()
        {
            if (!ModRuntime.IsHost) return;
            EnsureStyles();
            if (!_guiReady)
            {
                _guiReady = true;
                HostPlugin.Log.LogInfo("[主机端] 配置界面已就绪（F2 开关）。");
            }

            DrawHint();
            if (!_open) return;

            // The panel is 860×720 layout pixels, centred. Px never shrinks it on short screens
            // and scales it up on tall ones, e.g. 1720×1440 at 2160 rows.
            float w = Px(860);
            float h = Px(720);
            var rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);

            // The full-screen dim is drawn first and the panel background over it, both outside
            // the layout area.
            Fill(new Rect(0, 0, Screen.width, Screen.height), _texDim);
            Fill(rect, _texPanel);

            // The layout area is the panel inset by 16 scaled pixels left and right and 12 top and
            // bottom.
            GUILayout.BeginArea(new Rect(rect.x + Px(16), rect.y + Px(12), rect.width - Px(32), rect.height - Px(24)));
            GUILayout.BeginHorizontal();
            GUILayout.Label("PEAK 积分挑战 · 主机端配置", _title, GUILayout.Width(Px(280)));
            GUILayout.FlexibleSpace();
            // This status follows HostAuthority.IsMaster, which is separate from the
            // ModRuntime.IsHost check that gates the whole UI.
            GUILayout.Label(HostAuthority.IsMaster ? "状态：主机（权威校验中）" : "状态：非房主（仅本地编辑）", _small, GUILayout.Width(Px(180)));
            // The explicit save commits immediately, bypassing the one-second throttle.
            if (GUILayout.Button("保存并广播", _btn, GUILayout.Width(Px(100)), GUILayout.Height(Px(30)))) { Commit(); ToastUI("已保存并广播配置。"); }
            if (GUILayout.Button("计费面板", _btn, GUILayout.Width(Px(80)), GUILayout.Height(Px(30))) && ClientHud.Instance != null) ClientHud.Instance.ToggleOpen();
            // Closing by button mirrors F2: it commits only when something is pending.
            if (GUILayout.Button("关闭 [F2]", _btn, GUILayout.Width(Px(80)), GUILayout.Height(Px(30)))) { if (_dirty) Commit(); _open = false; IsOpen = false; }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // The toggle is redrawn from ModRuntime.Enabled every pass, so it shows a new state
            // only if HostSetEnabled actually changed that value. A false return only logs a
            // message.
            bool en = ModRuntime.Enabled;
            var newEn = GUILayout.Toggle(en, en ? "模组：已启用" : "模组：已关闭（点此启用）", _label, GUILayout.Width(Px(280)));
            if (newEn != en && !ModRuntime.HostSetEnabled(newEn)) ToastUI("启用失败：还有玩家未安装/未响应。");
            // Counts the players in the room and how many report the mod; the local player always
            // counts as ready. Any exception while reading Photon resets peers to 0, which shows
            // the offline text.
            int peers = 0, ready = 0;
            try
            {
                var players = PhotonNetwork.PlayerList;
                if (players != null) foreach (var q in players) { peers++; if (q.IsLocal || HostAuthority.Get(q.ActorNumber).hasMod) ready++; }
            }
            catch { peers = 0; }
            GUILayout.Label(peers == 0 ? "未联机" : "已安装模组 " + ready + "/" + peers, _small, GUILayout.Width(Px(180)));
            GUILayout.Label(ModRuntime.Active ? "状态：生效中" : "状态：未生效（所有人安装后房主启用）", ModRuntime.Active ? _label : _small, GUILayout.Width(Px(320)));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Tab indices must match the switch below. _scroll is shared, so a tab opens at the
            // scroll position the previous one left.
            Tab("价格", 0); Tab("短片", 1); Tab("玩法", 2); Tab("玩家", 3); Tab("兑换码", 4); Tab("RPC", 5); Tab("任务", 6); Tab("评价", 7);
            GUILayout.EndHorizontal();
            GUILayout.Space(Px(6));

            _scroll = ScrollView(_scroll);
            // An unknown _tab value draws an empty scroll view.
            switch (_tab) { case 0: DrawPrices(); break; case 1: DrawClips(); break; case 2: DrawGameplay(); break; case 3: DrawPlayers(); break; case 4: DrawCodes(); break; case 5: DrawRpcs(); break; case 6: DrawQuests(); break; case 7: DrawRatings(); break; }
            GUILayout.EndScrollView();
            // The footer ends with HostPlugin.ConfigPath so the host can find the saved file.
            GUILayout.Label("作者 jallaria · GUID " + ModInfo.Guid + " · 配置 " + HostPlugin.ConfigPath, _small);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Drawn on every host OnGUI pass, open or closed, 40 scaled pixels above the bottom-left
        /// corner, 420 pixels wide.
        /// </summary>
        private void DrawHint()
        {
            // 角标 hint：用 pixel 估算宽度（_small 没 preferred size）
            var hintRect = new Rect(Px(14), Screen.height - Px(40), Px(420), Px(26));
            Fill(hintRect, _texPanel);
            GUI.Label(new Rect(hintRect.x + Px(10), hintRect.y + Px(3), hintRect.width - Px(20), Px(20)),
                $"主机端已加载 · F2 打开配置（{(_open ? "已打开" : "已关闭")}）", _small);
        }

        /// <summary>
        /// Messages go only to the plugin log; nothing is drawn on screen.
        /// </summary>
        private void ToastUI(string s) => HostPlugin.Log.LogInfo("[主机端] " + s);

        private void Tab(string name, int index)
        {
            // The selected tab uses the normal button style and the rest the grey _dim style. A
            // click only sets _tab, which takes effect on the next pass.
            if (GUILayout.Button(name, _tab == index ? _btn : _dim, GUILayout.Width(Px(100)), GUILayout.Height(Px(28)))) _tab = index;
        }

        // -------------------- 价格 --------------------
        private void DrawPrices()
        {
            // Every row binds to a HostPlugin.Settings field by ref, so a click changes the shared
            // config at once. IntRow enforces each row's range.
            var s = HostPlugin.Settings;
            GUILayout.Label("— 房主计费 —", _label);
            BoolRow("房主自身也计费（合并计费）", ref s.chargeHost);
            GUILayout.Label("关闭后房主不会被扣费，客户端仍正常收费。", _small);
            GUILayout.Space(Px(6));
            GUILayout.Label("— 单次行为 —", _label);
            IntRow("跳跃", ref s.jumpCost, 0, 999);
            IntRow("捡起物品", ref s.pickupCost, 0, 999);
            IntRow("使用道具", ref s.useCost, 0, 999);
            IntRow("中键标记（Ping）", ref s.pingCost, 0, 999);
            IntRow("伸手 / 拉人", ref s.reachCost, 0, 999);
            IntRow("每次开始攀爬", ref s.climbCost, 0, 999);
            IntRow("每次开始冲刺", ref s.sprintCost, 0, 999);
            IntRow("稀有度加价", ref s.rarityStep, 0, 999);
            IntRow("营火交互", ref s.cookCost, 0, 999);
            IntRow("开箱", ref s.chestCost, 0, 999);
            IntRow("箱子等级加价", ref s.chestLevelCost, 0, 999);
            IntRow("开启雕像", ref s.statueCost, 0, 999);
            IntRow("复活每位玩家", ref s.reviveCost, 0, 999);
            IntRow("拉人/协助", ref s.assistCost, 0, 999);
            GUILayout.Label("— 惩罚 —", _label);
            IntRow("受伤（陷阱/箭矢/坠落）", ref s.injuryCost, 0, 999);
            IntRow("中毒", ref s.poisonCost, 0, 999);
            IntRow("寒冷", ref s.coldCost, 0, 999);
            IntRow("灼热", ref s.hotCost, 0, 999);
            IntRow("诅咒", ref s.curseCost, 0, 999);
            IntRow("孢子", ref s.sporesCost, 0, 999);
            GUILayout.Label("— 移动 / 观战 / 死亡 —", _label);
            IntRow("每次距离扣费", ref s.distanceCost, 0, 999);
            // distanceMeters is a float edited as an integer. It is rounded and written back on
            // every draw, so 12.6 becomes 13 just by viewing this tab, and it is held within
            // 10..5000.
            int meters = Mathf.RoundToInt(s.distanceMeters);
            IntRow("距离阈值（米）", ref meters, 10, 5000);
            s.distanceMeters = meters;
            IntRow("观战每分钟", ref s.spectatePerMinute, 0, 999);
            IntRow("切换观战", ref s.spectateSwitchCost, 0, 999);
            IntRow("死亡黑幕解锁", ref s.deathCurtainCost, 0, 999);
            GUILayout.Label("— 换装 —", _label);
            IntRow("每次换装", ref s.cosmeticChangeCost, 0, 999);
            IntRow("解锁装扮", ref s.cosmeticUnlockCost, 0, 999);
            GUILayout.Label("— 商店 / 设置 —", _label);
            IntRow("修改小名", ref s.nicknameCost, 0, 999);
            IntRow("修改设置", ref s.settingsCost, 0, 999);
            IntRow("使用表情", ref s.emoteCost, 0, 999);
            GUILayout.Label("— 解锁 / 体力 —", _label);
            BoolRow("开局锁定", ref s.startLocked);
            BoolRow("每段回锁", ref s.resetEverySegment);
            IntRow("解锁疾跑", ref s.unlockSprint, 0, 999);
            IntRow("解锁攀爬", ref s.unlockClimb, 0, 999);
            IntRow("解锁爬绳", ref s.unlockRope, 0, 999);
            IntRow("解锁爬藤", ref s.unlockVine, 0, 999);
            IntRow("体力 +1 档", ref s.staminaUpgrade, 0, 999);
            BoolRow("限制体力自动恢复", ref s.staminaRegenLocked);
            BoolRow("允许付费回满体力", ref s.staminaRefillEnabled);
            IntRow("体力回满价格", ref s.staminaRefillCost, 0, 999);
            IntRow("体力回满冷却（秒）", ref s.staminaRefillCooldownSeconds, 0, 3600);
            BoolRow("允许解除恢复限制", ref s.staminaRegenUnlockEnabled);
            IntRow("解除恢复限制价格", ref s.staminaRegenUnlockCost, 0, 999);
            // These stamina rows have a minimum of 1, and the cap row a minimum of 10, so smaller
            // stored values are raised when the tab is drawn.
            IntRow("初始体力点", ref s.initialStamina, 1, 100);
            IntRow("每档体力点", ref s.staminaPerUpgrade, 1, 100);
            IntRow("体力上限点", ref s.maxStamina, 10, 100);
        }

        // -------------------- 短片 --------------------
        private void DrawClips()
        {
            // Called on every draw of this tab, before the pool list is read.
            HostPlugin.EnsurePools();
            var s = HostPlugin.Settings;
            GUILayout.Label("— 短片 —", _label);
            IntRow("每次短片奖励", ref s.clipCoins, 0, 999);
            IntRow("短片时长（秒）", ref s.clipSeconds, 1, 600);
            GUILayout.Label("内置/GIF/网络短片时长；视频短片按完整片长播放。", _small);
            IntRow("短片冷却（秒）", ref s.clipCooldown, 0, 600);
            IntRow("最短观看（秒）", ref s.clipMinWatchSeconds, 1, 600);
            IntRow("每多少秒 1 枚", ref s.clipSecondsPerCoin, 1, 600);
            IntRow("最多计奖励秒数", ref s.clipMaxRewardSeconds, 1, 3600);
            // The preview comes from ClipRewardFor with the current clipSeconds, so it changes as
            // the rows above change.
            GUILayout.Label("完整观看可领：" + s.ClipRewardFor(s.clipSeconds) + " 枚（视频按实际片长计算）", _small);
            GUILayout.Label("— 观看次数（看短片解锁次数）—", _label);
            BoolRow("启用观看次数限制", ref s.quotaEnabled);
            if (s.quotaEnabled)
            {
                IntRow("初始次数", ref s.quotaInitial, 0, 999);
                IntRow("次数上限", ref s.quotaMax, 1, 999);
                BoolRow("可以看短片补充次数", ref s.quotaRefillEnabled);
                if (s.quotaRefillEnabled)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("补充次数用内容池", _small, GUILayout.Width(Px(240)));
                    // An empty pool id is shown as pool_net, the same default that NextPool
                    // assumes.
                    if (GUILayout.Button(string.IsNullOrEmpty(s.quotaRefillPool) ? "pool_net" : s.quotaRefillPool, _btn, GUILayout.Width(Px(120))))
                    {
                        s.quotaRefillPool = NextPool(s.quotaRefillPool, s);
                        AutoSave();
                    }
                    GUILayout.Label("每次看完 +1 次（不发金币）", _small);
                    GUILayout.EndHorizontal();
                }
            }

            IntRow("播放窗宽", ref s.windowWidth, 320, 3840);
            IntRow("播放窗高", ref s.windowHeight, 200, 2160);
            // clipVolume is stored as 0..1 and edited in whole percent, and is rewritten on every
            // draw. Example: 0.355 shows as 36% and is stored back as 0.36.
            int volPct = Mathf.RoundToInt(s.clipVolume * 100);
            IntRow("短片默认音量 %", ref volPct, 0, 100);
            s.clipVolume = Mathf.Clamp01(volPct / 100f);
            GUILayout.Label("玩家本局内手动改过音量后，以玩家设置为准；新一局恢复这个默认值。", _small);

            if (s.removedBvids != null && s.removedBvids.Count > 0)
                GUILayout.Label("已自动移除失效 BV：" + s.removedBvids.Count + " 条（记录在 host_config.json，可手动清空）", _small);

            GUILayout.Label("— 内容池（金币/冷却可单独配置，0 = 用任务奖励/全局冷却）—", _label);
            // Null pools are skipped, and a null clip list is replaced with an empty one so the
            // rows can read Count safely.
            if (s.pools != null)
            foreach (var pool in s.pools)
            {
                if (pool == null) continue;
                if (pool.clips == null) pool.clips = new List<ClipEntry>();
                GUILayout.BeginHorizontal();
                GUILayout.Label(pool.name + "（" + pool.clips.Count + " 条）", _small, GUILayout.Width(Px(260)));
                GUILayout.Label("金币", _small, GUILayout.Width(Px(40)));
                // Coins of 0 show the quest label, and a cooldown of 0 shows the global label.
                // Cooldown moves in steps of 5 seconds and never goes below 0; neither value has
                // an upper bound.
                if (GUILayout.Button("-", _btn, GUILayout.Width(Px(24)))) { pool.coins = Mathf.Max(0, pool.coins - 1); AutoSave(); }
                GUILayout.Label(pool.coins == 0 ? "任务" : pool.coins.ToString(), _center, GUILayout.Width(Px(56)));
                if (GUILayout.Button("+", _btn, GUILayout.Width(Px(24)))) { pool.coins++; AutoSave(); }
                GUILayout.Label("冷却", _small, GUILayout.Width(Px(40)));
                if (GUILayout.Button("-", _btn, GUILayout.Width(Px(24)))) { pool.cooldownSeconds = Mathf.Max(0, pool.cooldownSeconds - 5); AutoSave(); }
                GUILayout.Label(pool.cooldownSeconds == 0 ? "全局" : pool.cooldownSeconds.ToString(), _center, GUILayout.Width(Px(56)));
                if (GUILayout.Button("+", _btn, GUILayout.Width(Px(24)))) { pool.cooldownSeconds += 5; AutoSave(); }
                // Only network pools have a quality button. It cycles 16 → 32 → 64 → 16, and any
                // other stored value jumps to 16.
                if (pool.network && GUILayout.Button("Q" + pool.quality, _btn, GUILayout.Width(Px(56)))) { pool.quality = pool.quality == 16 ? 32 : (pool.quality == 32 ? 64 : 16); AutoSave(); }
                // Clicking the open pool's button collapses it; clicking another pool's button
                // moves the single expanded editor there.
                if (GUILayout.Button(_weightPoolId == pool.id ? "收起权重" : "内容权重", _weightPoolId == pool.id ? _btn : _dim, GUILayout.Width(Px(90))))
                    _weightPoolId = _weightPoolId == pool.id ? "" : pool.id;
                GUILayout.EndHorizontal();

                if (_weightPoolId == pool.id)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("权重越大越容易被抽到（0 按 1 算）。", _small, GUILayout.Width(Px(300)));
                    if (GUILayout.Button("全部设为 1", _dim, GUILayout.Width(Px(100)))) { foreach (var cc in pool.clips) if (cc != null) cc.weight = 1; AutoSave(); }
                    // New BV entries take an id from the current tick count, so repeated adds get
                    // distinct ids. They start with an empty BV and weight 1.
                    if (pool.network && GUILayout.Button("添加 BV", _btn, GUILayout.Width(Px(90)))) { pool.clips.Add(new ClipEntry { id = "bv_" + DateTime.Now.Ticks, bvid = "", seconds = 0, weight = 1 }); AutoSave(); }
                    GUILayout.EndHorizontal();
                    _weightScroll = ScrollView(_weightScroll, GUILayout.Height(Px(220)));
                    // Walks backwards, so removing the current entry or a null one leaves the
                    // indices still to visit unchanged.
                    for (int i = pool.clips.Count - 1; i >= 0; i--)
                    {
                        var entry = pool.clips[i];
                        if (entry == null) { pool.clips.RemoveAt(i); continue; }
                        GUILayout.BeginHorizontal();
                        if (pool.network)
                        {
                            // BV edits are capped at 20 characters and only mark the panel dirty.
                            // Update's periodic save writes them, not each keystroke.
                            var newBv = GUILayout.TextField(entry.bvid ?? "", 20, GUILayout.Width(Px(190)));
                            if (newBv != entry.bvid) { entry.bvid = newBv; _dirty = true; }
                        }
                        else GUILayout.Label(entry.id, _small, GUILayout.Width(Px(240)));
                        GUILayout.Label(Mathf.RoundToInt(entry.seconds) + "s", _small, GUILayout.Width(Px(50)));
                        // These buttons keep weights within 1..999, and the label shows at least
                        // 1, matching the rule that 0 counts as 1. Example: weight 5 minus 10
                        // gives 1; weight 995 plus 10 gives 999.
                        if (GUILayout.Button("-10", _btn, GUILayout.Width(Px(44)))) { entry.weight = Mathf.Max(1, entry.weight - 10); AutoSave(); }
                        if (GUILayout.Button("-", _btn, GUILayout.Width(Px(26)))) { entry.weight = Mathf.Max(1, entry.weight - 1); AutoSave(); }
                        GUILayout.Label(Mathf.Max(1, entry.weight).ToString(), _center, GUILayout.Width(Px(58)));
                        if (GUILayout.Button("+", _btn, GUILayout.Width(Px(26)))) { entry.weight = Mathf.Min(999, entry.weight + 1); AutoSave(); }
                        if (GUILayout.Button("+10", _btn, GUILayout.Width(Px(44)))) { entry.weight = Mathf.Min(999, entry.weight + 10); AutoSave(); }
                        if (GUILayout.Button("删", _btn, GUILayout.Width(Px(40)))) { pool.clips.RemoveAt(i); AutoSave(); GUILayout.EndHorizontal(); break; }
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.EndScrollView();
                }
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("视频目录（客户端本地）", _small, GUILayout.Width(Px(240)));
            // A null folder is shown as the default clips, and that value is stored back on the
            // same pass.
            s.mediaFolder = Field(s.mediaFolder ?? "clips", 80, 300);
            GUILayout.EndHorizontal();

            GUILayout.Label("— 网络短片（B 站 BV，无需登录）—", _label);
            IntRow("默认清晰度 qn", ref s.networkClipQuality, 16, 80);
            IntRow("缓存上限（MB）", ref s.networkClipCacheMB, 32, 8192);
            IntRow("解析/下载超时（秒）", ref s.networkClipTimeoutSeconds, 5, 120);
            GUILayout.Label("16=360P，32=480P，64=720P（按视频可用清晰度）；按 BV 解析 mp4 并缓存到 cache/。", _small);

            GUILayout.Label("— 横幅短片（固定尺寸，挡角）—", _label);
            IntRow("横幅高度", ref s.bannerHeight, 40, 600);
            IntRow("隐藏每条横幅", ref s.bannerHideCost, 0, 999);
            GUILayout.BeginHorizontal();
            GUILayout.Label("图片目录（客户端本地）", _small, GUILayout.Width(Px(240)));
            s.bannerFolder = Field(s.bannerFolder ?? "banners", 80, 300);
            GUILayout.EndHorizontal();
            GUILayout.Label("支持 png / jpg；gif 取第一帧。三条横幅分别挡左上、左下、右下。没有图片时显示下面的文字。", _small);
            // The banner text list is created or padded to at least three entries, because the
            // loop below always indexes 0..2.
            if (s.bannerTexts == null) s.bannerTexts = new List<string> { "推荐位", "推荐位", "推荐位" };
            while (s.bannerTexts.Count < 3) s.bannerTexts.Add("推荐位");
            for (int i = 0; i < 3; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("横幅" + (i + 1) + "文字", _small, GUILayout.Width(Px(240)));
                s.bannerTexts[i] = Field(s.bannerTexts[i], 40, 360);
                GUILayout.EndHorizontal();
            }
        }

        // -------------------- 玩法 --------------------
        private void DrawGameplay()
        {
            var s = HostPlugin.Settings;
            GUILayout.Label("— 登机结算 —", _label);
            BoolRow("启用登机拦截", ref s.endGateEnabled);
            IntRow("可登机人数（资产前 N）", ref s.endTopN, 1, 99);
            BoolRow("要求无负债", ref s.endRequireNoDebt);
            BoolRow("未登机者击杀", ref s.endKillOthers);

            GUILayout.Space(Px(6));
            GUILayout.Label("— 基础兼容保护 —", _label);
            BoolRow("拦截其它模组的 RPC（仅启用时）", ref s.blockOtherModRpcs);
            GUILayout.Label("最高优先级拦截其它模组发出的 RPC；不剥离补丁、不隔离模组。关闭模组时完全不干预。", _small);

            GUILayout.Label("— 每局重置 / 信用 / 贷款 —", _label);
            BoolRow("每局开始金币清零", ref s.resetCoinsEachRun);
            BoolRow("启用信用分", ref s.creditEnabled);
            IntRow("初始信用分", ref s.creditStart, 0, 999);
            IntRow("贷款最低信用分", ref s.creditMin, 0, 999);
            IntRow("信用分上限", ref s.creditMax, 1, 999);
            IntRow("每次逾期扣分", ref s.creditOverduePenalty, 0, 999);
            IntRow("还清奖励信用分", ref s.creditRepayReward, 0, 999);
            IntRow("还款期限（秒）", ref s.loanTermSeconds, 30, 86400);
            IntRow("逾期复查间隔（秒）", ref s.loanOverdueGraceSeconds, 30, 86400);
            BoolRow("逾期自动从余额扣款", ref s.loanAutoCollect);
            GUILayout.Label("同一时间只能有一笔贷款；未还清不能再借。信用分按 SteamID 持久化到 players.json。", _small);

            GUILayout.Label("— 负债 / 贷款 —", _label);
            IntRow("最大负债", ref s.maxDebt, 0, 9999);
            IntRow("贷款金额", ref s.loanAmount, 1, 9999);
            IntRow("贷款利息 %", ref s.loanInterestPercent, 0, 200);
            IntRow("贷款冷却（秒）", ref s.loanCooldownSeconds, 0, 86400);

            GUILayout.Label("— 每日扣费 —", _label);
            IntRow("每日扣费金额", ref s.dailyCost, 0, 9999);
            IntRow("每日周期（秒）", ref s.dailyPeriodSeconds, 60, 604800);

            GUILayout.Label("— 抽奖 —", _label);
            IntRow("单次抽奖费用", ref s.lotteryCost, 0, 999);
            GUILayout.Label("奖品池（kind: coins 加币 / debt 扣钱 / item 物品）", _small);
            // Forward loop over the prizes. Deleting a prize breaks out, and the remaining rows
            // are drawn again on the next pass.
            for (int i = 0; i < s.lotteryPrizes.Count; i++)
            {
                var p = s.lotteryPrizes[i];
                GUILayout.BeginHorizontal();
                // Kind cycles coins → debt → item → coins. An unrecognised kind becomes coins on
                // the first click.
                if (GUILayout.Button(p.kind, _btn, GUILayout.Width(Px(80)))) { p.kind = p.kind == "coins" ? "debt" : (p.kind == "debt" ? "item" : "coins"); AutoSave(); }
                // Item prizes edit an item name instead of a number. The stored value is kept but
                // hidden while kind is item.
                if (p.kind == "item") p.item = Field(p.item, 60, 160);
                else
                {
                    if (GUILayout.Button("-", _btn, GUILayout.Width(Px(28)))) { p.value = Mathf.Max(0, p.value - 1); AutoSave(); }
                    GUILayout.Label(p.value.ToString(), _center, GUILayout.Width(Px(50)));
                    if (GUILayout.Button("+", _btn, GUILayout.Width(Px(28)))) { p.value++; AutoSave(); }
                }
                GUILayout.Label("权重", _small, GUILayout.Width(Px(44)));
                // Prize weight never drops below 1, while the coin/debt value can reach 0.
                if (GUILayout.Button("-", _btn, GUILayout.Width(Px(28)))) { p.weight = Mathf.Max(1, p.weight - 1); AutoSave(); }
                GUILayout.Label(p.weight.ToString(), _center, GUILayout.Width(Px(40)));
                if (GUILayout.Button("+", _btn, GUILayout.Width(Px(28)))) { p.weight++; AutoSave(); }
                if (GUILayout.Button("删除", _btn, GUILayout.Width(Px(60)))) { s.lotteryPrizes.RemoveAt(i); AutoSave(); GUILayout.EndHorizontal(); break; }
                GUILayout.EndHorizontal();
            }
            // A new prize defaults to +1 coin with weight 10.
            if (GUILayout.Button("添加奖品", _btn, GUILayout.Width(Px(120)))) { s.lotteryPrizes.Add(new PrizeEntry { kind = "coins", value = 1, weight = 10, label = "+1 金币" }); AutoSave(); }

            // The shop and special-ability sections are appended to this tab and share its scroll
            // view.
            DrawShopItemsConfig();
            DrawSpecialConfig();
        }

        /// <summary>道具商店配置：开关 + 扫描游戏物品 + 列表编辑。</summary>
        private void DrawShopItemsConfig()
        {
            var s = HostPlugin.Settings;
            GUILayout.Space(Px(8));
            GUILayout.Label("— 道具商店（玩家用金币购买游戏物品）—", _label);
            BoolRow("启用道具商店", ref s.shopEnabled);

            // A null list is replaced before either button can add to it.
            if (s.shopItems == null) s.shopItems = new List<ShopItem>();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("扫描游戏物品（0_Items）", _btn, GUILayout.Width(Px(220))))
            {
                ScanShopItems();
            }
            if (GUILayout.Button("添加商品", _btn, GUILayout.Width(Px(120))))
            {
                // Manual items default to the Mushroom prefab at price 5. The id takes the current
                // tick count, so an add after a delete never repeats an existing id.
                s.shopItems.Add(new ShopItem { id = "item_" + DateTime.Now.Ticks, name = "新商品", item = "Mushroom", price = 5 });
                AutoSave();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label("物品名必须是 0_Items 下的预制体名；扫描一次最省事。", _small);

            // Walks backwards, silently dropping null entries without disturbing the indices still
            // to visit.
            for (int i = s.shopItems.Count - 1; i >= 0; i--)
            {
                var it = s.shopItems[i];
                if (it == null) { s.shopItems.RemoveAt(i); continue; }
                GUILayout.BeginHorizontal();
                // Display name is capped at 24 characters and prefab name at 40. Both only mark
                // the panel dirty.
                var newName = GUILayout.TextField(it.name ?? "", 24, GUILayout.Width(Px(150)));
                if (newName != it.name) { it.name = newName; _dirty = true; }
                var newItem = GUILayout.TextField(it.item ?? "", 40, GUILayout.Width(Px(170)));
                if (newItem != it.item) { it.item = newItem; _dirty = true; }
                GUILayout.Label("价", _small, GUILayout.Width(Px(30)));
                if (GUILayout.Button("-", _btn, GUILayout.Width(Px(26)))) { it.price = Mathf.Max(0, it.price - 1); AutoSave(); }
                GUILayout.Label(it.price.ToString(), _center, GUILayout.Width(Px(50)));
                if (GUILayout.Button("+", _btn, GUILayout.Width(Px(26)))) { it.price++; AutoSave(); }
                // Listing or unlisting an item commits through AutoSave.
                bool en = GUILayout.Toggle(it.enabled, it.enabled ? "上架" : "下架", _label, GUILayout.Width(Px(70)));
                if (en != it.enabled) { it.enabled = en; AutoSave(); }
                if (GUILayout.Button("删", _btn, GUILayout.Width(Px(40)))) { s.shopItems.RemoveAt(i); AutoSave(); GUILayout.EndHorizontal(); break; }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Loads every Item under Resources/0_Items and appends one entry for each prefab name not
        /// already used in an existing entry's item field. Repeated scans therefore add nothing
        /// twice and keep edited prices. New entries use the id prefab_ plus the name and price 5.
        /// The scan commits even when nothing was added, and any exception is only logged.
        /// </summary>
        private void ScanShopItems()
        {
            var s = HostPlugin.Settings;
            try
            {
                if (s.shopItems == null) s.shopItems = new List<ShopItem>();
                var found = Resources.LoadAll<Item>("0_Items");
                int added = 0;
                foreach (var item in found)
                {
                    if (item == null || string.IsNullOrEmpty(item.name)) continue;
                    bool exists = s.shopItems.Exists(x => x != null && x.item == item.name);
                    if (exists) continue;
                    s.shopItems.Add(new ShopItem { id = "prefab_" + item.name, name = item.name, item = item.name, price = 5 });
                    added++;
                }
                AutoSave();
                ToastUI("扫描完成：新增 " + added + " 个物品。");
            }
            catch (Exception e) { ToastUI("扫描失败：" + e.Message); }
        }

        /// <summary>特殊能力开关与定价。</summary>
        private void DrawSpecialConfig()
        {
            // Switches and prices for the special abilities, held in the same shared settings
            // object.
            var s = HostPlugin.Settings;
            GUILayout.Space(Px(8));
            GUILayout.Label("— 特殊能力（房主授权并扣费）—", _label);
            BoolRow("启用特殊能力页", ref s.specialEnabled);
            BoolRow("允许传送", ref s.specialTeleportEnabled);
            IntRow("传送价格", ref s.specialTeleportCost, 0, 999);
            BoolRow("允许飞行", ref s.specialFlyEnabled);
            IntRow("飞行价格", ref s.specialFlyCost, 0, 999);
            // Fly lasts 1..120 seconds and unlimited stamina 1..300, as enforced by IntRow.
            IntRow("飞行秒数", ref s.specialFlySeconds, 1, 120);
            BoolRow("允许无限体力", ref s.specialStaminaEnabled);
            IntRow("无限体力价格", ref s.specialStaminaCost, 0, 999);
            IntRow("无限体力秒数", ref s.specialStaminaSeconds, 1, 300);
            BoolRow("允许生成物品", ref s.specialSpawnItemEnabled);
            IntRow("生成物品价格", ref s.specialSpawnItemCost, 0, 999);
            GUILayout.Label("传送由房主代发 WarpPlayerRPC；飞行/无限体力由客户端执行。", _small);
        }

        // -------------------- 玩家 --------------------
        private void DrawPlayers()
        {
            // When HostAuthority.IsMaster is false, this tab shows only a notice.
            if (!HostAuthority.IsMaster) { GUILayout.Label("只有房主能看到玩家数据。", _label); return; }
            if (PhotonNetwork.PlayerList == null) return;
            GUILayout.Label("玩家数据只存在于本次主机内存，不写盘。", _small);
            // Rows are rebuilt from PlayerList on every pass. Balances come from HostAuthority's
            // per-actor state rather than the config, so these buttons never call AutoSave.
            foreach (var p in PhotonNetwork.PlayerList)
            {
                PeerState st = HostAuthority.Get(p.ActorNumber);
                GUILayout.BeginHorizontal();
                GUILayout.Label(p.NickName + " #" + p.ActorNumber, _label, GUILayout.Width(Px(240)));
                GUILayout.Label(st.coins + " 币", _label, GUILayout.Width(Px(90)));
                int actor = p.ActorNumber;
                if (GUILayout.Button("+1", _btn, GUILayout.Width(Px(46)))) HostAuthority.AdminAddCoins(actor, 1);
                if (GUILayout.Button("+10", _btn, GUILayout.Width(Px(50)))) HostAuthority.AdminAddCoins(actor, 10);
                // Passes a negative amount to AdminAddCoins.
                if (GUILayout.Button("-10", _btn, GUILayout.Width(Px(50)))) HostAuthority.AdminAddCoins(actor, -10);
                if (GUILayout.Button("清零", _btn, GUILayout.Width(Px(56)))) HostAuthority.AdminSetCoins(actor, 0);
                if (GUILayout.Button("重置每日", _btn, GUILayout.Width(Px(80)))) HostAuthority.ResetDaily(actor);
                GUILayout.EndHorizontal();
                // SteamID, credit and loan debt appear only once the peer has reported them.
                if (st.reported) GUILayout.Label("  SteamID " + Short(st.userId) + " · 信用 " + st.credit + " · 欠款 " + st.loanDebt, _small);
            }
        }

        /// <summary>
        /// Returns "-" for null or empty input; otherwise it keeps at most 16 characters and adds
        /// an ellipsis when longer. Example: a 17-character id keeps 16 and gains "…".
        /// </summary>
        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "-";
            return s.Length > 16 ? s.Substring(0, 16) + "…" : s;
        }

        // -------------------- 兑换码 --------------------
        private void DrawCodes()
        {
            var s = HostPlugin.Settings;
            GUILayout.Label("生成后把码发给玩家，玩家在客户端商店输入。码表不会下发给客户端。", _small);
            GUILayout.BeginHorizontal();
            GUILayout.Label("面额", _small, GUILayout.Width(Px(60)));
            // Face value steps by 10 within 1..99999. From 10, a -10 gives 1, and a +10 from there
            // gives 11.
            if (GUILayout.Button("-10", _btn, GUILayout.Width(Px(50)))) _codeValue = Mathf.Max(1, _codeValue - 10);
            GUILayout.Label(_codeValue.ToString(), _center, GUILayout.Width(Px(60)));
            if (GUILayout.Button("+10", _btn, GUILayout.Width(Px(50)))) _codeValue = Mathf.Min(99999, _codeValue + 10);
            if (GUILayout.Button("生成（1 次）", _btn, GUILayout.Width(Px(160))))
            {
                // The code is a fixed prefix plus the first 8 hex digits of a new GUID in upper
                // case. Each code is created with one use.
                string code = "PEAK-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                s.codes.Add(new RedeemCode { code = code, coins = _codeValue, uses = 1 });
                AutoSave();
                ToastUI("生成兑换码 " + code + "（" + _codeValue + " 币）");
            }
            GUILayout.EndHorizontal();
            // Listed newest first by walking backwards, which also stops RemoveAt from shifting
            // rows still to draw.
            if (s.codes != null)
            for (int i = s.codes.Count - 1; i >= 0; i--)
            {
                var c = s.codes[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(c.code + "   " + c.coins + " 币  剩 " + c.uses + " 次", _small, GUILayout.Width(Px(420)));
                if (GUILayout.Button("删除", _btn, GUILayout.Width(Px(70)))) { s.codes.RemoveAt(i); AutoSave(); }
                GUILayout.EndHorizontal();
            }
        }

        // -------------------- RPC --------------------
        private void DrawRpcs()
        {
            var s = HostPlugin.Settings;
            GUILayout.Label("高频同步 / 初始化链路已从列表移除，无法配置价格。", _small);
            BoolRow("所有 RPC 都收费", ref s.chargeAllRpc);
            IntRow("RPC 默认价", ref s.rpcDefaultPrice, 0, 999);
            GUILayout.BeginHorizontal();
            GUILayout.Label("搜索", _small, GUILayout.Width(Px(60)));
            _rpcFilter = GUILayout.TextField(_rpcFilter ?? "", 40, GUILayout.Width(Px(260)));
            GUILayout.EndHorizontal();
            // The search is trimmed and matched as a case-insensitive substring. An empty search
            // shows only RPCs priced above 0, while a search shows matches at any price, so
            // searching is the way to price an RPC that is still 0.
            string kw = (_rpcFilter ?? "").Trim().ToLowerInvariant();
            int shown = 0;
            foreach (var name in RpcNames)
            {
                // TryGetValue leaves cur at 0 for names without a price entry.
                s.rpcPrices.TryGetValue(name, out var cur);
                if (kw.Length > 0 && name.ToLowerInvariant().IndexOf(kw, StringComparison.Ordinal) < 0) continue;
                if (kw.Length == 0 && cur <= 0) continue;
                // At most 60 rows are drawn; the 61st match prints the overflow notice instead.
                if (shown >= 60) { GUILayout.Label("…结果过多，请用搜索。", _small); break; }
                shown++;
                GUILayout.BeginHorizontal();
                GUILayout.Label(name, _small, GUILayout.Width(Px(330)));
                if (GUILayout.Button("-", _btn, GUILayout.Width(Px(28)))) { s.rpcPrices[name] = Mathf.Max(0, cur - 1); AutoSave(); }
                GUILayout.Label(cur.ToString(), _center, GUILayout.Width(Px(46)));
                // "+" has no upper bound and creates the key if it is missing; "-" stops at 0.
                if (GUILayout.Button("+", _btn, GUILayout.Width(Px(28)))) { s.rpcPrices[name] = cur + 1; AutoSave(); }
                GUILayout.EndHorizontal();
            }
            if (shown == 0) GUILayout.Label("没有已定价的 RPC，输入名字搜索后可加价。", _small);
        }

        /// <summary>
        /// Returns the id after current in the config's pool order, wrapping round. A null or empty
        /// current counts as pool_net. An id not in the list gives IndexOf -1, so the result is the
        /// first pool. Example: ids a, b, c with current c gives index 2, then (2+1)%3 = 0, so a.
        /// With no pools, pool_net is the only choice.
        /// </summary>
        private static string NextPool(string current, HostConfig cfg)
        {
            var ids = new List<string>();
            if (cfg.pools != null)
                foreach (var p in cfg.pools) if (p != null) ids.Add(p.id);
            if (ids.Count == 0) ids.Add("pool_net");
            int i = ids.IndexOf(string.IsNullOrEmpty(current) ? "pool_net" : current);
            i = (i + 1) % ids.Count;
            return ids[i];
        }

        // -------------------- 任务 --------------------
        private void DrawQuests()
        {
            // Same pool preparation as the clips tab, because quests pick their pool through
            // NextPool.
            HostPlugin.EnsurePools();
            var s = HostPlugin.Settings;
            GUILayout.Label("任务页：玩家在客户端「任务」页点击开始，完成后由房主校验并发币。", _small);
            GUILayout.Label("kind：clip = 倒计时/网络短片；video = 本地视频。", _small);
            GUILayout.Space(Px(6));
            if (s.quests == null) s.quests = new List<QuestEntry>();
            for (int i = 0; i < s.quests.Count; i++)
            {
                var q = s.quests[i];
                GUILayout.BeginHorizontal();
                // Quest names are capped at 24 characters.
                q.name = Field(q.name, 24, 150);
                // Kind flips between clip and video; any other value becomes clip on click.
                if (GUILayout.Button(q.kind, _btn, GUILayout.Width(Px(56)))) { q.kind = q.kind == "clip" ? "video" : "clip"; AutoSave(); }
                if (GUILayout.Button(string.IsNullOrEmpty(q.pool) ? "pool_net" : q.pool, _btn, GUILayout.Width(Px(86)))) { q.pool = NextPool(q.pool, s); AutoSave(); }
                GUILayout.Label("时长", _small, GUILayout.Width(Px(36)));
                // Duration steps by 5 within 1..3600. Example: 3 goes to 1 on "-", and 3598 goes
                // to 3600 on "+". The reward below has a floor of 0 and no cap.
                if (GUILayout.Button("-", _btn, GUILayout.Width(Px(24)))) { q.seconds = Mathf.Max(1, q.seconds - 5); AutoSave(); }
                GUILayout.Label(q.seconds.ToString(), _center, GUILayout.Width(Px(44)));
                if (GUILayout.Button("+", _btn, GUILayout.Width(Px(24)))) { q.seconds = Mathf.Min(3600, q.seconds + 5); AutoSave(); }
                GUILayout.Label("奖励", _small, GUILayout.Width(Px(36)));
                if (GUILayout.Button("-", _btn, GUILayout.Width(Px(24)))) { q.coins = Mathf.Max(0, q.coins - 1); AutoSave(); }
                GUILayout.Label(q.coins.ToString(), _center, GUILayout.Width(Px(44)));
                if (GUILayout.Button("+", _btn, GUILayout.Width(Px(24)))) { q.coins++; AutoSave(); }
                bool qOn = GUILayout.Toggle(q.enabled, q.enabled ? "启用" : "停用", _label, GUILayout.Width(Px(70)));
                if (qOn != q.enabled) { q.enabled = qOn; AutoSave(); }
                if (GUILayout.Button("删", _btn, GUILayout.Width(Px(40)))) { s.quests.RemoveAt(i); AutoSave(); GUILayout.EndHorizontal(); break; }
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUILayout.Label("  id=" + q.id, _small, GUILayout.Width(Px(200)));
                GUILayout.Label("单任务冷却", _small, GUILayout.Width(Px(80)));
                // Per-quest cooldown moves in 5-second steps within 0..86400. A value of 0 falls
                // back to the global clip cooldown.
                if (GUILayout.Button("-5", _btn, GUILayout.Width(Px(40)))) { q.cooldownSeconds = Mathf.Max(0, q.cooldownSeconds - 5); AutoSave(); }
                GUILayout.Label(q.cooldownSeconds == 0 ? "全局" : q.cooldownSeconds.ToString(), _center, GUILayout.Width(Px(56)));
                if (GUILayout.Button("+5", _btn, GUILayout.Width(Px(40)))) { q.cooldownSeconds = Mathf.Min(86400, q.cooldownSeconds + 5); AutoSave(); }
                GUILayout.Label(q.cooldownSeconds == 0 ? "（0 = 用全局短片冷却）" : "秒", _small);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(Px(8));
            if (GUILayout.Button("添加任务", _btn, GUILayout.Width(Px(120))))
            {
                // The new quest's id takes the current tick count and its number the count plus one.
                // Defaults are a 15-second clip quest worth 3 coins, with idleSeconds 10.
                s.quests.Add(new QuestEntry { id = "quest_" + DateTime.Now.Ticks, name = "新任务 " + (s.quests.Count + 1), kind = "clip", seconds = 15, coins = 3, idleSeconds = 10 });
                AutoSave();
            }
        }

        // -------------------- 评价（收集与导出分开）--------------------
        /// <summary>评价只收集到主机内存；HostAuthority.ExportRatings 生成 CSV，两者互不依赖。</summary>
        private void DrawRatings()
        {
            if (!HostAuthority.IsMaster) { GUILayout.Label("只有房主能收集评价并导出。", _label); return; }
            // RatingCounts is indexed by score: 0 dislike, 1 okay, 2 like. The total is their sum.
            var counts = HostAuthority.RatingCounts();
            int total = counts[0] + counts[1] + counts[2];
            GUILayout.Label("本次开房共收到 " + total + " 条评价（只存在内存，可单独导出）。", _small);
            GUILayout.BeginHorizontal();
            GUILayout.Label("喜欢 " + counts[2], _label, GUILayout.Width(Px(120)));
            GUILayout.Label("还行 " + counts[1], _label, GUILayout.Width(Px(120)));
            GUILayout.Label("不喜欢 " + counts[0], _label, GUILayout.Width(Px(140)));
            GUILayout.EndHorizontal();
            GUILayout.Space(Px(6));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("导出 CSV", _btn, GUILayout.Width(Px(120)), GUILayout.Height(Px(32))))
            {
                // The export result is kept for display. A failure is caught and only logged, so
                // the previous result stays on screen.
                try { _lastRatingExport = HostAuthority.ExportRatings(); ToastUI("评价已导出：" + _lastRatingExport); }
                catch (Exception e) { ToastUI("导出失败：" + e.Message); }
            }
            if (GUILayout.Button("清空评价", _dim, GUILayout.Width(Px(120)), GUILayout.Height(Px(32))))
            { HostAuthority.ClearRatings(); ToastUI("评价已清空。"); }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_lastRatingExport)) GUILayout.Label("最近导出：" + _lastRatingExport, _small);

            GUILayout.Space(Px(8));
            if (total == 0) { GUILayout.Label("还没有评价。玩家关闭播放窗口时会看到评价选项。", _small); return; }
            GUILayout.Label("— 最近评价（最多 80 条）—", _label);
            int shown = 0;
            // Walks from the newest rating backwards and stops after 80 indices. shown advances
            // even for null entries, so nulls use up slots of the 80.
            for (int i = HostAuthority.Ratings.Count - 1; i >= 0 && shown < 80; i--, shown++)
            {
                var r = HostAuthority.Ratings[i];
                if (r == null) continue;
                // Any score other than 2 or 1 is shown as dislike.
                GUILayout.Label(r.when + "  " + r.nickname + "（#" + r.actor + "）  " + (r.score == 2 ? "喜欢" : (r.score == 1 ? "还行" : "不喜欢")) + "  " + r.poolId + "/" + r.clipId, _small);
            }
        }

        // -------------------- 小部件 --------------------
        private void IntRow(string label, ref int value, int min, int max)
        {
            // Draws label, minus, value and plus inside a tinted row box. Each button enforces
            // only the bound it moves toward, and the final clamp runs on every draw, so
            // out-of-range values from the config are pulled into range just by showing the row,
            // without a commit. Example: range 0..999 with 1200 stored shows and stores 999.
            GUILayout.BeginVertical(_row);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _small, GUILayout.Width(Px(240)));
            if (GUILayout.Button("-", _btn, GUILayout.Width(Px(28)))) { value = Mathf.Max(min, value - 1); AutoSave(); }
            // The label shows the clamped value even before the clamp below is applied.
            GUILayout.Label(Mathf.Clamp(value, min, max).ToString(), _center, GUILayout.Width(Px(56)));
            if (GUILayout.Button("+", _btn, GUILayout.Width(Px(28)))) { value = Mathf.Min(max, value + 1); AutoSave(); }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            value = Mathf.Clamp(value, min, max);
        }

        /// <summary>A settings text field: an edit marks the panel dirty for the next periodic save.</summary>
        private string Field(string value, int maxLength, float width)
        {
            string v = GUILayout.TextField(value ?? "", maxLength, GUILayout.Width(Px(width)));
            if (v != (value ?? "")) _dirty = true;
            return v;
        }

        private void BoolRow(string label, ref bool value)
        {
            // A change commits through AutoSave, and the toggle text switches between on and off
            // with the value.
            GUILayout.BeginVertical(_row);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _small, GUILayout.Width(Px(260)));
            var newVal = GUILayout.Toggle(value, value ? "开" : "关", _label, GUILayout.Width(Px(60)));
            if (newVal != value) { value = newVal; AutoSave(); }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
    }
}
