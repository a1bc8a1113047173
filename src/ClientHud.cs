/*
 * Runs the client-side coin overlay as one Unity component: Update advances the wallet, config,
 * network and clip helpers each frame and applies per-frame charges for death, spectating and
 * distance, while OnGUI paints the corner HUD, banners, toasts and any modal windows in a fixed
 * stacking order. Window state such as the shop, clip, rating and transfer panels lives in private
 * flags that both loops read, so a flag set by a button in OnGUI takes effect on the next Update
 * and the next repaint. Purchases and claims go through ClientGate or ClientNet, and their
 * callback results come back as toasts. Clips follow a fixed sequence: a start call opens the clip
 * window, closing it opens the rating panel, and rating or skipping completes or aborts the clip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace PeakCoinMod
{
    /// <summary>
    /// Single-instance MonoBehaviour: the static members below all reach the live component through
    /// Instance and do nothing while it is null, so the component must be awake before any toast,
    /// recharge prompt or overlay query has an effect.
    /// </summary>
    public class ClientHud : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// second instance being destroyed cannot null out the live one.
        /// </summary>
        public static ClientHud Instance;

        /// <summary>
        /// Together with _scale this makes EnsureStyles a no-op until the effective scale changes
        /// by 0.01 or more, so styles are rebuilt only after a resolution or HUD-scale change.
        /// </summary>
        private static bool _stylesReady;
        /// <summary>
        /// Effective UI scale: the screen-height ratio times the HUD scale setting, as last used to
        /// build the styles; Px reads it for every pixel size.
        /// </summary>
        private static float _scale = 1f;
        /// <summary>
        /// Created once, on the first style build, with a size based on the scale at that moment;
        /// later rebuilds keep this font and only change fontSize on the styles.
        /// </summary>
        private static Font _font;
        private static GUIStyle _panel;
        private static GUIStyle _title;
        private static GUIStyle _label;
        private static GUIStyle _small;
        private static GUIStyle _btn;
        private static GUIStyle _dim;
        private static GUIStyle _center;
        /// <summary>
        /// Flat 1x1 colour textures used as backgrounds; each style rebuild assigns fresh ones.
        /// </summary>
        private static Texture2D _texPanel;
        private static Texture2D _texBtn;
        private static Texture2D _texHover;
        private static Texture2D _texActive;
        private static Texture2D _texDim;
        private static Texture2D _texAccent;

        /// <summary>
        /// Retry ceiling shared by quest and quota clip fetches: attempts are numbered from 0 and a
        /// retry is made only while the attempt is below this value, so with 3 at most four host
        /// requests are made (attempts 0 to 3) before the final failure toast.
        /// </summary>
        private const int MaxClipFetchRetry = 3;

        // ---------------------------------------------------------- gui system state

        private bool _open;
        /// <summary>
        /// Rating panel state; while true it is drawn above the clip window and it hides the debt
        /// lock and the transfer panel so only one modal takes input.
        /// </summary>
        private bool _ratingOpen;

        /// <summary>
        /// Selected shop tab, 0 to 8, matching the switch in DrawShop; any other value draws an
        /// empty scroll area.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Only used to write the ready log line once, on the first OnGUI pass while the mod is
        /// active.
        /// </summary>
        private bool _guiReady;
        /// <summary>
        /// One scroll position shared by every tab, so switching tabs keeps the previous scroll
        /// offset.
        /// </summary>
        private Vector2 _scroll;

        /// <summary>
        /// Clip window flags: _clipOpen shows DrawClip, _externalClip marks a clip started through
        /// BeginExternalClip whose end time Update keeps recomputing, and _clipFinished switches
        /// the close button from the no-reward variant to the claim variant.
        /// </summary>
        private bool _clipOpen;
        private bool _externalClip;
        private bool _clipFinished;
        /// <summary>
        /// Unscaled time at which the clip counts as watched; for external clips Update rewrites it
        /// every frame from ClipFlow's start time and duration.
        /// </summary>
        private float _clipEnd;
        /// <summary>
        /// Tab to return to after a clip; saved when a clip window opens and clamped when it is
        /// restored.
        /// </summary>
        private int _tabBeforeClip;
        /// <summary>
        /// Captured when the clip window closes: true makes FinishClipAfterRating call
        /// ClipFlow.Complete(true), false makes it call Abort.
        /// </summary>
        private bool _ratingSuccess;
        /// <summary>
        /// Clip id and pool copied from ClipFlow's context when the rating panel opens, so the
        /// rating sent to the host names the clip that was just closed.
        /// </summary>
        private string _ratingClipId = "";
        private string _ratingPool = "";

        /// <summary>
        /// One flag per banner slot (0 top-left, 1 bottom-left, 2 bottom-right); once paid, a slot
        /// stays hidden for the lifetime of this component because nothing here clears it.
        /// </summary>
        private readonly bool[] _bannerHidden = new bool[3];

        /// <summary>
        /// Active toasts in arrival order; Toast trims the list to six entries and Update drops
        /// expired ones.
        /// </summary>
        private readonly List<ToastEntry> _toasts = new List<ToastEntry>();

        // ------------------------------------------------------------------ shop state

        private bool _deathPaid;
        /// <summary>
        /// Dead state seen on the previous Update, used to detect the moment of death and the
        /// moment of revival.
        /// </summary>
        private bool _wasDead;
        /// <summary>
        /// Character being spectated on the previous charged frame; a change to a different
        /// non-null character triggers the switch fee, so it is reset to null whenever a new
        /// spectating period begins.
        /// </summary>
        private Character _lastSpec;
        /// <summary>
        /// Seconds spent spectating since the last per-minute charge; the remainder carries over
        /// after each charge.
        /// </summary>
        private float _specAccum;
        /// <summary>
        /// Metres moved since the last distance charge; reset to zero whenever billing is not
        /// active.
        /// </summary>
        private float _distAccum;
        /// <summary>
        /// Last sampled character centre, with Vector3.zero meaning "no sample yet", so the first
        /// frame after death or a reset only records a position and charges nothing.
        /// </summary>
        private Vector3 _lastPos;



        /// <summary>
        /// Actor number of the player chosen in the leaderboard; any value above zero shows the
        /// transfer panel, and -1 hides it.
        /// </summary>
        private int _transferTarget = -1;
        /// <summary>
        /// Amount shown in the transfer panel; it is kept between panels and kept at 1 or more by
        /// the minus buttons and the confirm step.
        /// </summary>
        private int _transferAmount = 10;






        /// <summary>
        /// Redeem-code text box contents, limited to 24 characters by the field and cleared only
        /// after a successful redeem.
        /// </summary>
        private string _codeInput = "";
        /// <summary>
        /// Nickname text box contents, limited to 18 characters by the field.
        /// </summary>
        private string _nickInput = "";
        /// <summary>
        /// Message from the latest lottery result, or "-" before the first draw.
        /// </summary>
        private string _lastLottery = "-";
        /// <summary>
        /// Time of the last successful stamina refill; starting far in the past means the first
        /// refill is never blocked by the cooldown.
        /// </summary>
        private float _lastStaminaRefill = -999f;
        /// <summary>
        /// Prefab name sent with the spawn ability; the player can edit it in the special tab.
        /// </summary>
        private string _specialItemName = "Mushroom";
        /// <summary>
        /// Time the clip cooldown started, set when a clip is abandoned or its reward claim fails;
        /// the low starting value lets the first clip start at once.
        /// </summary>
        private float _clipDeniedAt = -99f;











        // ------------------------------------------------------------------ core

        public static bool AnyOpen
        {
            get
            {
                // True while any overlay that needs the mouse is up: the shop, clip or rating
                // window, the debt lock, a network clip download, or the death curtain. Always
                // false while the mod is inactive or before the component exists.
                return Instance != null && ModRuntime.Active
                    && (Instance._open || Instance._clipOpen || Instance._ratingOpen || Instance.DebtLocked || BilibiliClipResolver.Busy || DeathCurtainVisible);
            }
        }

        /// <summary>
        /// Same condition as AnyOpen, exposed under a second name for callers that only care about
        /// showing the cursor.
        /// </summary>
        public static bool CursorNeeded { get { return AnyOpen; } }

        // True when the local player is dead and has not paid the death-screen fee.
        public static bool DeathCurtainVisible
        {
            // Requires config to be ready, so before the host sends config the curtain never
            // appears and nothing is charged for dying.
            get
            {
                if (Instance == null || !ClientConfig.Ready) return false;
                // Reading the game's character data can throw, for example between scenes; any
                // exception is treated as "no curtain" rather than blocking the screen.
                try
                {
                    Character c = Character.localCharacter;
                    // Passing out fully counts the same as death, so a knocked-out player also
                    // sees the curtain until the fee is paid.
                    return c != null && (c.data.dead || c.data.fullyPassedOut) && !Instance._deathPaid;
                }
                catch { return false; }
            }
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Per-frame driver: the wallet, config and network helpers tick even while the mod is
        /// inactive, and everything after the Active check (clip flow, effects, audio relay,
        /// banners, toasts, timers and charges) runs only while it is active. Any exception is
        /// logged and the frame is skipped, so one failure does not stop later frames.
        /// </summary>
        private void Update()
        {
            try
            {
                ClientWallet.Tick();
                ClientConfig.Tick();
                ClientNet.Tick();
                // Turning the mod off aborts a running clip, cancels a network fetch and closes
                // every window so no overlay or cursor lock is left behind; the early return also
                // stops death, spectate and distance charges.
                if (!ModRuntime.Active)
                {
                    if (ClipFlow.Busy) ClipFlow.Abort();
                    BilibiliClipResolver.Cancel();
                    _open = false;
                    _clipOpen = false;
                    _externalClip = false;
                    _ratingOpen = false;
                    return;
                }
                ClipFlow.Tick();
                SpecialEffects.Tick();
                ClipAudioRelay.Tick();
                BannerArt.Tick(Time.unscaledDeltaTime);

                // Toasts use unscaled time so they still expire when the game's time scale is
                // changed; the loop runs backwards so RemoveAt does not skip entries.
                float now = Time.unscaledTime;
                for (int i = _toasts.Count - 1; i >= 0; i--)
                {
                    if (_toasts[i].until < now) _toasts.RemoveAt(i);
                }

                // Only non-host players can open the panel with F1.
                if (!ModRuntime.IsHost && Input.GetKeyDown(KeyCode.F1))
                {
                    ToggleOpen();
                }

                // If an external clip ends, let the player decide to claim now;
                // a timeout does not claim automatically.
                if (_clipOpen && _externalClip && ClipFlow.Busy)
                {
                    // The end time is rebuilt every frame from ClipFlow's own start time and
                    // duration, with at least one second, so a replay or restart moves the
                    // deadline too. Example: StartedAt 100 and ActiveSeconds 30 give an end of
                    // 130.
                    _clipEnd = ClipFlow.StartedAt + Mathf.Max(1, ClipFlow.ActiveSeconds);
                    // When playback has ended, the window is marked finished only once the full
                    // duration has passed (playback done at 125, finished at 130). When playback
                    // has not reported an end, there is one extra second of grace, so it is marked
                    // finished at 131.
                    if (ClipFlow.Finished)
                    {
                        if (now >= _clipEnd) _clipFinished = true;
                    }
                    else if (now >= _clipEnd + 1f)
                    {
                        _clipFinished = true;
                    }
                }
                else if (_clipOpen && !_clipFinished && now >= _clipEnd)
                {
                    _clipFinished = true;
                }
                // The charge timers run after clip bookkeeping, and each one checks its own run
                // and death conditions.
                TickDeath(now);
                TickSpectate(Time.unscaledDeltaTime);
                TickDistance(Time.unscaledDeltaTime);
            }
            catch (Exception e)
            {
                ModContext.LogError.Invoke("[客户端] HUD Update 异常: " + e);
            }
        }

        /// <summary>
        /// Detects state changes. On the first frame of death it clears payment and spectate
        /// tracking, so the curtain appears and spectating starts fresh. On the first frame alive
        /// again it clears payment, so the next death needs a new payment. Frames with no change
        /// leave everything as it is.
        /// </summary>
        private void TickDeath(float now)
        {
            Character c = Character.localCharacter;
            bool dead = c != null && (c.data.dead || c.data.fullyPassedOut);
            if (dead && !_wasDead)
            {
                _deathPaid = false;
                _wasDead = true;
                _specAccum = 0f;
                _lastSpec = null;
            }
            else if (!dead) { if (_wasDead) _deathPaid = false; _wasDead = false; }
        }

        /// <summary>
        /// Spectate billing only runs after the curtain fee has been paid and while run billing is
        /// active. Time accrues only while the camera follows a character other than the local one.
        /// Switching from one watched character to another charges the switch fee once. Every 60
        /// accrued seconds charges one minute. Example: 61.5 seconds accrued gives one charge and
        /// leaves 1.5.
        /// </summary>
        private void TickSpectate(float dt)
        {
            if (!_wasDead || !_deathPaid) return;
            if (!ClientState.InRunCharging) return;
            Character spec = null;
            // The camera's spectate target is read inside try/catch so a failure while the camera
            // is not set up counts as "not spectating".
            try { spec = MainCameraMovement.specCharacter; } catch { spec = null; }
            if (spec != null && spec != Character.localCharacter)
            {
                if (_lastSpec != null && _lastSpec != spec)
                {
                    ClientGate.PayRequired(Reasons.SpectateSwitch, 0, "切换观战");
                }
                _lastSpec = spec;
                _specAccum += dt;
                if (_specAccum >= 60f)
                {
                    _specAccum -= 60f;
                    ClientGate.PayRequired(Reasons.Spectate, 0, "观战每分钟");
                }
            }
        }

        /// <summary>
        /// Charges one distance fee per configured step of travel while run billing is active and
        /// the player is alive. Leaving billing resets the accumulated metres. Death resets only
        /// the position sample, so progress toward the next step survives a death. The step is at
        /// least 10 metres, and 50 when no config exists. Example: step 50, 48 accrued, move 5: 53
        /// reaches the step, one charge is made and 3 carry over.
        /// </summary>
        private void TickDistance(float dt)
        {
            if (!ClientState.InRunCharging) { _distAccum = 0f; return; }
            Character c = Character.localCharacter;
            if (c == null || c.data.dead || c.data.fullyPassedOut) { _lastPos = Vector3.zero; return; }
            Vector3 cur = c.Center;
            // Vector3.zero doubles as the unset marker, so the first sample after a reset only
            // stores the position.
            if (_lastPos == Vector3.zero) { _lastPos = cur; return; }
            float d = Vector3.Distance(cur, _lastPos);
            _lastPos = cur;
            // A zero move, or a jump of more than 200 units in one frame, adds nothing, so a
            // sudden relocation is not billed as walking; the position still updates, so the next
            // frame measures from the new spot.
            if (d <= 0f || d > 200f) return;
            _distAccum += d;
            float step = Mathf.Max(10f, ClientConfig.Cfg != null ? ClientConfig.Cfg.distanceMeters : 50f);
            if (_distAccum >= step)
            {
                _distAccum -= step;
                ClientGate.TryCharge(Reasons.Distance, 0, "移动 " + Mathf.RoundToInt(step) + " 米");
            }
        }

        /// <summary>
        /// Ignored while the mod is inactive, so F1 or external callers cannot open the shop then.
        /// </summary>
        public void ToggleOpen()
        {
            if (!ModRuntime.Active) return;
            _open = !_open;
        }

        /// <summary>
        /// Empty text is dropped. The display time is at least one second. When a seventh toast
        /// arrives the oldest one is removed, and every toast is also written to the info log.
        /// </summary>
        public static void Toast(string text, float seconds)
        {
            if (Instance == null || string.IsNullOrEmpty(text)) return;
            Instance._toasts.Add(new ToastEntry { text = text, until = Time.unscaledTime + Mathf.Max(1f, seconds) });
            if (Instance._toasts.Count > 6) Instance._toasts.RemoveAt(0);
            ModContext.LogInfo.Invoke("[客户端] " + text);
        }

        // Opens the shop tab and tells the player how many coins are missing.
        public static void ShowRecharge(string label, int shortBy, int cost)
        {
            if (Instance == null) return;
            Instance._open = true;
            Instance._tab = 0;
            Toast("金币不足：「" + label + "」需要 " + cost + " 枚，还差 " + Mathf.Max(1, shortBy) + " 枚。", 6f);
        }

        private struct ToastEntry
        {
            public string text;
            public float until;
        }

        // ------------------------------------------------------------------ styles

        private static void EnsureStyles()
        {
            // Builds all styles for the current scale, and must be called from OnGUI because it
            // copies GUI.skin styles. The ratio is screen height over 1080, clamped to 0.7–2.5,
            // then multiplied by the HUD scale setting (at least 0.5). Example: a 1440-pixel
            // screen gives 1.333, and with HUD scale 1.2 the result is 1.6. A 720-pixel screen
            // gives 0.667, which is clamped to 0.7.
            float ratio = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            float scale = ratio * Mathf.Max(0.5f, ModContext.HudScale);
            if (_stylesReady && Mathf.Abs(scale - _scale) < 0.01f) return;
            _scale = scale;
            // Marked ready before the textures and styles are built, so a failure partway through
            // is not retried until the scale changes.
            _stylesReady = true;

            if (_font == null)
            {
                try
                {
                    // Tries the listed system fonts in order; if creation throws, the styles get a
                    // null font and fall back to the skin default.
                    _font = Font.CreateDynamicFontFromOSFont(new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "Arial" }, Mathf.RoundToInt(20 * scale));
                }
                catch { _font = null; }
            }

            // 缩放变化时重建：先销毁上一组贴图。
            foreach (Texture2D old in new[] { _texPanel, _texBtn, _texHover, _texActive, _texDim, _texAccent }) if (old != null) Destroy(old);
            _texPanel = MakeTex(new Color(0.06f, 0.07f, 0.10f, 0.96f));
            _texBtn = MakeTex(new Color(0.16f, 0.19f, 0.26f, 1f));
            _texHover = MakeTex(new Color(0.24f, 0.30f, 0.42f, 1f));
            _texActive = MakeTex(new Color(0.10f, 0.35f, 0.30f, 1f));
            _texDim = MakeTex(new Color(0, 0, 0, 0.72f));
            _texAccent = MakeTex(new Color(0.95f, 0.76f, 0.20f, 1f));

            // The panel copies the skin's box style but gets a flat background and no border, so
            // the 1x1 texture stretches evenly.
            _panel = new GUIStyle(GUI.skin.box);
            _panel.normal.background = _texPanel;
            _panel.border = new RectOffset(0, 0, 0, 0);
            _panel.padding = new RectOffset(Px(16), Px(16), Px(14), Px(14));
            _panel.font = _font;

            _title = new GUIStyle(GUI.skin.label);
            _title.font = _font;
            _title.fontSize = Mathf.RoundToInt(20 * scale);
            _title.fontStyle = FontStyle.Bold;
            _title.normal.textColor = new Color(1f, 0.86f, 0.35f);
            _title.clipping = TextClipping.Overflow;

            _label = new GUIStyle(GUI.skin.label);
            _label.font = _font;
            _label.fontSize = Mathf.RoundToInt(15 * scale);
            _label.normal.textColor = new Color(0.92f, 0.94f, 0.98f);
            _label.wordWrap = false;
            _label.clipping = TextClipping.Overflow;

            // Derived from _label, so it inherits the font and overflow clipping; it only changes
            // size and colour and turns on word wrap for long help text.
            _small = new GUIStyle(_label);
            _small.fontSize = Mathf.RoundToInt(12.5f * scale);
            _small.normal.textColor = new Color(0.72f, 0.77f, 0.87f);
            _small.wordWrap = true;

            // Used for the transfer amount so the number sits centred between the minus and plus
            // buttons.
            _center = new GUIStyle(_label);
            _center.alignment = TextAnchor.MiddleCenter;

            _btn = new GUIStyle(GUI.skin.button);
            _btn.font = _font;
            _btn.fontSize = Mathf.RoundToInt(14 * scale);
            _btn.normal.background = _texBtn;
            _btn.hover.background = _texHover;
            _btn.active.background = _texActive;
            _btn.normal.textColor = Color.white;
            _btn.hover.textColor = Color.white;
            _btn.active.textColor = Color.white;
            _btn.border = new RectOffset(0, 0, 0, 0);
            _btn.padding = new RectOffset(Px(8), Px(8), Px(5), Px(5));
            _btn.wordWrap = false;

            // Button style with greyed text, used for inactive tabs and for labels in place of
            // buttons (already unlocked, disabled by the host).
            _dim = new GUIStyle(_btn);
            _dim.normal.textColor = new Color(0.6f, 0.62f, 0.68f);
        }

        /// <summary>
        /// Converts a design pixel size to screen pixels using a scale of at least 1, so padding
        /// and boxes never shrink below their base size while fonts still do. Example: at scale
        /// 0.7, Px(16) stays 16 while the label font is 15 × 0.7 ≈ 11.
        /// </summary>
        private static int Px(float v)
        {
            return Mathf.RoundToInt(v * Mathf.Max(1f, _scale));
        }

        // Vertical-only scrolling: keeps Unity's mouse wheel support, but does not
        // draw a horizontal scrollbar at the bottom of the shop.
        private static Vector2 ScrollView(Vector2 position, params GUILayoutOption[] options)
        {
            // Passing GUIStyle.none for the horizontal bar and false for both always-show flags
            // gives a vertical-only scroll area that still takes the mouse wheel.
            return GUILayout.BeginScrollView(position, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, options);
        }

        /// <summary>
        /// HideAndDontSave keeps the texture out of the hierarchy and out of scene saving and
        /// unloading, so the styles keep their backgrounds across scene changes.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Resets GUI.color to white while drawing so an active tint (such as toast fading) does
        /// not change the texture's own colour, then restores the previous colour.
        /// </summary>
        private static void Fill(Rect r, Texture2D tex)
        {
            Color prev = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(r, tex);
            GUI.color = prev;
        }

        /// <summary>
        /// Tints Unity's white texture with the given colour, which allows any colour or alpha
        /// without creating a texture.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        // ------------------------------------------------------------------ drawing

        private void OnGUI()
        {
            if (!ModRuntime.Active) return;
            EnsureStyles();
            if (!_guiReady)
            {
                _guiReady = true;
                ModContext.LogInfo.Invoke("[客户端] HUD 已就绪（F1 商店）。");
            }

            DrawHud();
            DrawBanners();
            DrawToasts();
            // The debt lock steps aside while a clip or rating is open, otherwise it would cover
            // the clip that its own button starts.
            if (DebtLocked && !_clipOpen && !_ratingOpen)
            {
                DrawDebtLock();
            }
            if (_open) DrawShop();

            // Drawn after the shop, so the curtain hides the shop while unpaid.
            if (DeathCurtainVisible) DrawDeathCurtain();

            // _transferTarget above zero is the only condition for showing the panel; the rating
            // panel takes priority.
            if (_transferTarget > 0 && !_ratingOpen)
            {
                DrawTransferPanel();
            }

            DrawSpectatePanel();
            if (_clipOpen) DrawClip();

            if (_ratingOpen) DrawRating();

            if (BilibiliClipResolver.Busy) DrawNetClipProgress();
        }

        // Progress card while we are fetching a clip from the network (Bilibili).
        private void DrawNetClipProgress()
        {
            Fill(new Rect(0, 0, Screen.width, Screen.height), _texDim);
            float width = Px(460);
            float height = Px(170);
            Rect card = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            Fill(card, _texPanel);
            Fill(new Rect(card.x, card.y, card.width, Px(6)), _texAccent);
            GUILayout.BeginArea(new Rect(card.x + Px(24), card.y + Px(18), card.width - Px(48), card.height - Px(36)));
            GUILayout.Label("网络短片", _title);
            GUILayout.Label(BilibiliClipResolver.Status, _label);
            GUILayout.Space(Px(10));
            Rect bar = GUILayoutUtility.GetRect(card.width - Px(48), Px(16));
            Fill(bar, new Color(0.18f, 0.20f, 0.26f, 1f));
            Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(BilibiliClipResolver.Progress), bar.height), _texAccent);
            GUILayout.Label("从 B 站按 BV 拉取低清晰度视频（无需登录），完成后自动播放。", _small);
            GUILayout.EndArea();
        }

        // ------------------------------------------------------------------ debt lock

        private bool DebtLocked
        {
            // A MaxDebt of zero or less disables the lock entirely; otherwise it engages only
            // while run billing is active and debt has reached the ceiling, so leaving the run
            // also releases it.
            get { return ClientConfig.Ready && ClientState.InRunCharging && ClientConfig.MaxDebt > 0 && ClientWallet.Debt >= ClientConfig.MaxDebt; }
        }

        // Unclosable overlay that forces the player to earn or repay once they reach the debt ceiling.
        private void DrawDebtLock()
        {
            Fill(new Rect(0, 0, Screen.width, Screen.height), _texDim);

            float width = Px(520);
            float height = Px(230);
            Rect card = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            Fill(card, _texPanel);
            Fill(new Rect(card.x, card.y, card.width, Px(6)), _texAccent);

            GUILayout.BeginArea(new Rect(card.x + Px(24), card.y + Px(18), card.width - Px(48), card.height - Px(36)));
            GUILayout.Label("负债已达上限", _title);
            GUILayout.Label("当前负债 " + ClientWallet.Debt + " / " + ClientConfig.MaxDebt + "。", _label);
            GUILayout.Label("必须先付费（看短片赚金币或还款）才能继续，这个窗口不能关闭。", _small);
            GUILayout.Space(Px(10));

            if (GUILayout.Button("看短片赚金币", _btn, GUILayout.Height(Px(40))))
            {
                StartClip("debt");
            }
            if (GUILayout.Button("打开商店（兑换码 / 贷款 / 还债）", _btn, GUILayout.Height(Px(32))))
            {
                _open = true;
                // Tab 3 is DrawStatusTab, which holds the loan and repayment controls.
                _tab = 3;
            }
            if (ClientState.LoanDebt > 0 && GUILayout.Button("还款（欠款 " + ClientState.LoanDebt + "）", _btn, GUILayout.Height(Px(32))))
            {
                ClientNet.RepayLoan(0, (ok, coins, msg) => { Toast(msg, 4f); });
            }
            GUILayout.EndArea();
        }

        // ------------------------------------------------------------------ spectate

        private void DrawSpectatePanel()
        {
            if (!_deathPaid || !ClientConfig.Ready) return;
            Character spec = null;
            try { spec = MainCameraMovement.specCharacter; } catch { spec = null; }
            if (spec == null || spec == Character.localCharacter || spec.photonView == null) return;

            // A view with no owner yields actor -1, which is passed as-is to the roster lookups.
            int actor = spec.photonView.Owner != null ? spec.photonView.Owner.ActorNumber : -1;
            int coins = ClientRoster.GetCoins(actor);
            string name = ClientRoster.GetName(actor);

            float width = Px(380);
            Rect card = new Rect(Screen.width - width - Px(14), Px(14), width, Px(62));
            Fill(card, _texPanel);
            Fill(new Rect(card.x, card.y, Px(4), card.height), _texAccent);
            GUI.Label(new Rect(card.x + Px(12), card.y + Px(6), width - Px(24), Px(20)), "正在观战：" + name + "  #" + actor, _small);
            // A negative balance is also shown as its positive debt amount; for example -15 reads
            // as a debt of 15.
            GUI.Label(new Rect(card.x + Px(12), card.y + Px(26), width - Px(24), Px(26)), "其金币：" + coins + (coins < 0 ? "（负债 " + (-coins) + "）" : ""), _title);
        }

        // ------------------------------------------------------------------ corner hud

        private void DrawHud()
        {
            if (!ClientConfig.Ready)
            {
                Rect box0 = new Rect(Px(14), Px(14), Px(460), Px(62));
                Fill(box0, _texPanel);
                GUI.Label(new Rect(box0.x + Px(10), box0.y + Px(5), box0.width - Px(20), Px(18)), "状态：等待房主下发配置…（收费功能未启用）", _small);
                GUI.Label(new Rect(box0.x + Px(10), box0.y + Px(23), box0.width - Px(20), Px(16)), "F1 打开面板 · 进房后自动请求配置", _small);
                GUI.Label(new Rect(box0.x + Px(10), box0.y + Px(41), box0.width - Px(20), Px(16)), "未收到配置前不会收费，也不限制任何操作。", _small);
                return;
            }

            float lineCoins = Px(26);
            float lineLock = Px(20);
            float lineStatus = Px(18);
            float lineRules = Px(18);
            float pad = Px(12);

            float width = Px(500);
            float height = pad * 2 + lineCoins + lineLock + lineStatus + lineRules + Px(4);
            Rect box = new Rect(Px(14), Px(14), width, height);
            Fill(box, _texPanel);
            Fill(new Rect(box.x, box.y, Px(4), box.height), _texAccent);

            float x = box.x + pad;
            float y = box.y + pad;

            // Debt details are added to the coin line only when the balance is below zero.
            string coinLine = ClientWallet.Local.coins >= 0
                ? "金币 " + ClientWallet.Local.coins
                : "金币 " + ClientWallet.Local.coins + "（负债 " + ClientWallet.Debt + "/" + ClientConfig.MaxDebt + "）";
            GUI.Label(new Rect(x, y, width - pad * 2, lineCoins), coinLine, _title);
            y += lineCoins;

            GUI.Label(new Rect(x, y, width - pad * 2, lineLock), "体力 " + ClientWallet.StaminaPoints + "/100    " + LockLine(), _small);
            y += lineLock;

            GUI.Label(new Rect(x, y, width - pad * 2, lineStatus), StatusLine(), _small);
            y += lineStatus;

            HostConfig cfg = ClientConfig.Cfg;
            string rules = "信用分 " + ClientState.Credit;
            if (cfg != null && cfg.creditEnabled) rules += "（贷款门槛 " + cfg.creditMin + "）";
            if (ClientState.LoanDebt > 0)
            {
                int secs = ClientState.LoanSecondsLeft;
                // A negative LoanSecondsLeft means the due time has passed, so the overdue count
                // is shown instead of a countdown.
                rules += "   欠款 " + ClientState.LoanDebt + (secs >= 0 ? "（" + FormatSeconds(secs) + " 后到期）" : "（已逾期 " + ClientState.OverdueCount + " 次）");
            }
            GUI.Label(new Rect(x, y, width - pad * 2, lineRules), rules, _small);
            // Drawn in the same row as the rules text, against the right edge of the box.
            GUI.Label(new Rect(x + width - pad * 2 - Px(130), y, Px(130), lineRules), "F1 商店 · by jallaria", _small);
        }

        /// <summary>
        /// Turns seconds into m:ss with a zero-padded seconds part; negative input returns the
        /// overdue text. Example: 125 becomes "2:05" and 59 becomes "0:59".
        /// </summary>
        private static string FormatSeconds(int s)
        {
            if (s < 0) return "已逾期";
            int m = s / 60;
            int r = s % 60;
            return m + ":" + (r < 10 ? "0" : "") + r;
        }

        /// <summary>
        /// Checks run in priority order: the debt ceiling first, then host with self-billing off,
        /// airport or lobby, active billing, in run but not yet billing, and finally waiting for a
        /// run. The first match wins.
        /// </summary>
        private static string StatusLine()
        {
            if (ClientConfig.Cfg != null && ClientConfig.MaxDebt > 0 && ClientWallet.Debt >= ClientConfig.MaxDebt)
            {
                return "状态：负债已达上限，必须付费后才能继续";
            }
            if (!ClientState.BillingApplies) return "状态：房主（自身计费已关闭）";
            if (ClientState.InAirport) return "状态：机场 / 大厅 —— 不收费、不限制、不显示横幅";
            if (ClientState.InRunCharging) return "状态：局内计费中";
            if (ClientState.InRun) return "状态：局内（正在等待计费条件）";
            return "状态：等待进入局内";
        }

        /// <summary>
        /// With locks off it returns one fixed phrase; otherwise it shows a tick or cross for each
        /// of sprint, climb, rope and vine.
        /// </summary>
        private static string LockLine()
        {
            if (!ClientWallet.Locked) return "限制已关闭";
            return "疾跑" + (ClientWallet.SprintUnlocked ? "✓" : "✗")
                 + " 攀爬" + (ClientWallet.ClimbUnlocked ? "✓" : "✗")
                 + " 绳" + (ClientWallet.RopeUnlocked ? "✓" : "✗")
                 + " 藤" + (ClientWallet.VineUnlocked ? "✓" : "✗");
        }

        /// <summary>
        /// The newest toast is drawn lowest, and older ones stack upwards by one row height plus a
        /// 4-pixel gap. Each toast fades over its final second because alpha equals the seconds
        /// left, clamped to 1. Example: 0.4 seconds left draws at 40% opacity.
        /// </summary>
        private void DrawToasts()
        {
            float now = Time.unscaledTime;
            float h = Px(24);
            float y = Screen.height - Px(60);
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                ToastEntry t = _toasts[i];
                float left = t.until - now;
                if (left <= 0f) continue;
                float a = Mathf.Clamp01(left);
                Rect r = new Rect(Px(14), y, Px(640), h);
                Fill(r, new Color(0.05f, 0.05f, 0.08f, 0.85f * a));
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.Label(new Rect(r.x + Px(10), r.y + Px(3), r.width - Px(20), h - Px(6)), t.text, _small);
                GUI.color = prev;
                y -= h + Px(4);
            }
        }

        // ------------------------------------------------------------------ banners

        private void DrawBanners()
        {
            if (!ClientConfig.Ready) return;
            if (ClientState.IsHostPlayer || ClientConfig.Cfg == null || !ClientState.InRunCharging) return;

            float h = Px(Mathf.Max(40, ClientConfig.Cfg.bannerHeight));
            float w = h * Mathf.Max(1f, ClientConfig.Cfg.bannerAspect);
            float pad = Px(10);
            Rect[] slots =
            {
                new Rect(pad, pad, w, h),
                new Rect(pad, Screen.height - h - pad - Px(40), w, h),
                new Rect(Screen.width - w - pad, Screen.height - h - pad - Px(40), w, h)
            };
            for (int i = 0; i < 3; i++)
            {
                if (_bannerHidden[i]) continue;
                DrawOneBanner(i, slots[i], h);
            }
        }

        /// <summary>
        /// Draws the slot's downloaded art if it is available, otherwise a red placeholder titled
        /// with the configured text for that index. The hide button is drawn on top either way. The
        /// slot is hidden only when TryCharge reports success, so a failed charge leaves the banner
        /// showing.
        /// </summary>
        private void DrawOneBanner(int index, Rect rect, float h)
        {
            Texture2D tex = BannerArt.Get(index);
            if (tex != null)
            {
                GUI.DrawTexture(rect, tex, ScaleMode.ScaleToFit);
            }
            else
            {
                string text = "推荐位";
                if (ClientConfig.Cfg != null && ClientConfig.Cfg.bannerTexts != null && index < ClientConfig.Cfg.bannerTexts.Count) text = ClientConfig.Cfg.bannerTexts[index];
                Fill(rect, new Color(0.75f, 0.15f, 0.20f, 0.92f));
                GUI.Label(new Rect(rect.x + Px(12), rect.y + Px(10), rect.width - Px(24), Px(26)), text, _title);
                GUI.Label(new Rect(rect.x + Px(12), rect.y + Px(40), rect.width - Px(24), Px(36)), "横幅短片 " + (index + 1) + " · 可付费隐藏", _small);
            }

            Rect hideRect = new Rect(rect.xMax - Px(120), rect.yMax - Px(30), Px(112), Px(24));
            int hidePrice = ClientConfig.Price(Reasons.BannerHide, 0);
            if (GUI.Button(hideRect, "隐藏 " + hidePrice + " 币", _btn))
            {
                if (ClientGate.TryCharge(Reasons.BannerHide, 0, "隐藏横幅"))
                {
                    _bannerHidden[index] = true;
                    Toast("已隐藏横幅 " + (index + 1) + "。", 3f);
                }
            }
        }

        // ------------------------------------------------------------------ shop

        private void DrawShop()
        {
            float width = Px(700);
            float height = Px(700);
            Rect modal = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            Fill(new Rect(0, 0, Screen.width, Screen.height), _texDim);
            Fill(modal, _texPanel);

            GUILayout.BeginArea(new Rect(modal.x + Px(16), modal.y + Px(12), modal.width - Px(32), modal.height - Px(24)));
            GUILayout.BeginHorizontal();
            GUILayout.Label("PEAK 积分中心", _title, GUILayout.Width(Px(220)));
            GUILayout.FlexibleSpace();
            GUILayout.Label(ClientWallet.Local.coins >= 0 ? "余额 " + ClientWallet.Local.coins : "余额 " + ClientWallet.Local.coins + "（负债）", _label, GUILayout.Width(Px(220)));
            if (GUILayout.Button("关闭 [F1]", _btn, GUILayout.Width(Px(110)), GUILayout.Height(Px(30)))) _open = false;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Tab("商店", 0);
            Tab("抽奖", 1);
            Tab("兑换码", 2);
            Tab("我的", 3);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Tab("排行", 4);
            Tab("流水", 5);
            Tab("任务", 6);
            Tab("道具", 7);
            Tab("特殊能力", 8);
            GUILayout.EndHorizontal();
            GUILayout.Space(Px(6));

            if (!ClientConfig.Ready)
            {
                GUILayout.Label("尚未收到房主配置，无法购买。", _label);
                GUILayout.EndArea();
                return;
            }

            // The scroll view wraps only the selected tab body; the footer line below it stays
            // fixed.
            _scroll = ScrollView(_scroll);
            switch (_tab)
            {
                case 0: DrawShopTab(); break;
                case 1: DrawLotteryTab(); break;
                case 2: DrawRedeemTab(); break;
                case 3: DrawStatusTab(); break;
                case 4: DrawRankTab(); break;
                case 5: DrawHistoryTab(); break;
                case 6: DrawQuestTab(); break;
                case 7: DrawItemShopTab(); break;
                case 8: DrawSpecialTab(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.Label("作者 jallaria · 配置来源：房主 " + (ClientConfig.Cfg != null ? "v" + ClientConfig.Cfg.version : "-"), _small);
            GUILayout.EndArea();
        }

        /// <summary>
        /// The selected tab uses the normal button style and the others use the dimmed one;
        /// clicking only changes _tab, and the new body is drawn on the next GUI pass.
        /// </summary>
        private void Tab(string name, int index)
        {
            if (GUILayout.Button(name, _tab == index ? _btn : _dim, GUILayout.Width(Px(92)), GUILayout.Height(Px(28)))) _tab = index;
        }

        /// <summary>
        /// Shop body: unlock rows, stamina capacity and recovery controls, nickname purchase, clip
        /// earnings, and the death, spectate and movement fee list. All prices come from
        /// ClientConfig.Price, so they follow the host's config.
        /// </summary>
        private void DrawShopTab()
        {
            GUILayout.Label("— 解锁限制 —", _label);
            UnlockRow("疾跑", Reasons.UnlockSprint, ClientWallet.SprintUnlocked);
            UnlockRow("攀爬", Reasons.UnlockClimb, ClientWallet.ClimbUnlocked);
            UnlockRow("爬绳", Reasons.UnlockRope, ClientWallet.RopeUnlocked);
            UnlockRow("爬藤蔓", Reasons.UnlockVine, ClientWallet.VineUnlocked);
            GUILayout.BeginHorizontal();
            GUILayout.Label("体力上限 " + ClientWallet.StaminaPoints + "/100", _label, GUILayout.Width(Px(240)));
            // Once stamina is maxed the upgrade button becomes a dimmed "full" label.
            if (ClientWallet.StaminaMaxed) GUILayout.Label("已满", _dim, GUILayout.Width(Px(180)));
            else if (GUILayout.Button("+" + ClientConfig.StaminaPerUpgrade + "（" + ClientConfig.Price(Reasons.StaminaUpgrade, 0) + " 币）", _btn, GUILayout.Width(Px(180)))) ClientGate.TryUnlock(Reasons.StaminaUpgrade);
            GUILayout.EndHorizontal();
            HostConfig staminaCfg = ClientConfig.Cfg;
            GUILayout.Space(Px(6));
            GUILayout.Label("— 体力恢复 —", _label);
            if (!staminaCfg.staminaRegenLocked)
            {
                GUILayout.Label("房主未开启体力恢复限制：体力会正常自动恢复。", _small);
            }
            else
            {
                GUILayout.Label(ClientWallet.StaminaRegenUnlocked
                    ? "自动恢复：已解除限制（体力会正常恢复）"
                    : "自动恢复：已限制（不会自动回体力，需要付费回满或解除限制）", _small);
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("体力回满（" + staminaCfg.staminaRefillCost + " 币）", _label, GUILayout.Width(Px(240)));
            if (!staminaCfg.staminaRefillEnabled) GUILayout.Label("房主已关闭", _dim, GUILayout.Width(Px(180)));
            else if (GUILayout.Button("回满", _btn, GUILayout.Width(Px(180)))) RefillStamina();
            {
                float cd = Mathf.Max(0, staminaCfg.staminaRefillCooldownSeconds) - (Time.unscaledTime - _lastStaminaRefill);
                if (cd > 0f) GUILayout.Label("冷却 " + Mathf.CeilToInt(cd) + " 秒", _small);
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("解除恢复限制（" + staminaCfg.staminaRegenUnlockCost + " 币）", _label, GUILayout.Width(Px(240)));
            if (!staminaCfg.staminaRegenLocked) GUILayout.Label("未启用限制", _dim, GUILayout.Width(Px(180)));
            else if (!staminaCfg.staminaRegenUnlockEnabled) GUILayout.Label("房主已关闭", _dim, GUILayout.Width(Px(180)));
            else if (ClientWallet.StaminaRegenUnlocked) GUILayout.Label("已解除", _dim, GUILayout.Width(Px(180)));
            else if (GUILayout.Button("解除", _btn, GUILayout.Width(Px(180)))) ClientGate.TryUnlock(Reasons.UnlockStaminaRegen);
            GUILayout.EndHorizontal();
            // StaminaFraction is shown as a 0–100 figure rounded to the nearest whole number.
            GUILayout.Label("当前体力上限：" + Mathf.RoundToInt(ClientWallet.StaminaFraction * 100f) + "/100", _small);
            GUILayout.Space(Px(8));
            GUILayout.Label("— 特权 —", _label);
            GUILayout.BeginHorizontal();
            GUILayout.Label("修改小名（" + ClientConfig.Price(Reasons.Nickname, 0) + " 币）", _label, GUILayout.Width(Px(240)));
            // The text field caps input at 18 characters, and a null buffer is treated as empty.
            _nickInput = GUILayout.TextField(_nickInput ?? "", 18, GUILayout.Width(Px(200)));
            if (GUILayout.Button("购买", _btn, GUILayout.Width(Px(80)))) BuyNickname();
            GUILayout.EndHorizontal();

            GUILayout.Label("— 赚金币 —", _label);
            HostConfig cfg = ClientConfig.Cfg;
            GUILayout.Label("短片 " + cfg.clipSeconds + " 秒 · 最短 " + cfg.clipMinWatchSeconds + " 秒 · 每 " + cfg.clipSecondsPerCoin + " 秒 1 枚 · 最多计 " + cfg.clipMaxRewardSeconds + " 秒 · 冷却 " + cfg.clipCooldown + " 秒", _small);
            // The full-watch reward comes from the config's own ClipRewardFor for the configured
            // clip length.
            GUILayout.Label("完整观看可得 " + cfg.ClipRewardFor(cfg.clipSeconds) + " 枚", _small);
            if (GUILayout.Button("观看短片", _btn, GUILayout.Height(Px(36)))) StartClip("shop");
            GUILayout.Space(Px(8));
            GUILayout.Label("— 观战 / 死亡 —", _label);
            GUILayout.Label("死亡黑幕解锁：" + ClientConfig.Price(Reasons.DeathCurtain, 0) + " 币 · 观战每分钟：" + ClientConfig.Price(Reasons.Spectate, 0) + " 币 · 切换观战：" + ClientConfig.Price(Reasons.SpectateSwitch, 0) + " 币", _small);
            GUILayout.Label("移动收费：每 " + Mathf.RoundToInt(cfg.distanceMeters) + " 米 " + ClientConfig.Price(Reasons.Distance, 0) + " 币 · 每日扣费：" + cfg.dailyCost + " 币", _small);
        }

        /// <summary>
        /// The same reason string is used as the price key and as the unlock id, so a shop row's
        /// price and purchase always refer to the same entry.
        /// </summary>
        private void UnlockRow(string name, string reason, bool unlocked)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, _label, GUILayout.Width(Px(240)));
            if (unlocked) GUILayout.Label("已解锁", _dim, GUILayout.Width(Px(180)));
            else if (GUILayout.Button(ClientConfig.Price(reason, 0) + " 币解锁", _btn, GUILayout.Width(Px(180)))) ClientGate.TryUnlock(reason);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// All preconditions are checked before any charge: run billing, refill enabled, cooldown,
        /// and a living character. This way a refused refill costs nothing. Stamina is set to the
        /// character's maximum, and at least 0.01. The cooldown restarts only after a successful
        /// charge.
        /// </summary>
        private void RefillStamina()
        {
            HostConfig cfg = ClientConfig.Cfg;
            if (!ClientState.InRunCharging)
            {
                Toast("不在局内，无法回满体力。", 3f);
                return;
            }
            if (cfg == null || !cfg.staminaRefillEnabled)
            {
                Toast("房主没有开启体力回满。", 3f);
                return;
            }
            float cooldown = Mathf.Max(0, cfg.staminaRefillCooldownSeconds);
            if (Time.unscaledTime - _lastStaminaRefill < cooldown)
            {
                Toast("体力回满冷却中（还剩 " + Mathf.CeilToInt(cooldown - (Time.unscaledTime - _lastStaminaRefill)) + " 秒）。", 3f);
                return;
            }
            Character c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || c.data.fullyPassedOut)
            {
                Toast("当前状态不能回满体力。", 3f);
                return;
            }
            if (!ClientGate.TryCharge(Reasons.StaminaRefill, 0, "体力回满")) return;
            c.data.currentStamina = Mathf.Max(0.01f, c.GetMaxStamina());
            _lastStaminaRefill = Time.unscaledTime;
            Toast("体力已回满。", 3f);
        }

        /// <summary>
        /// The trimmed name must be at least 2 characters. The charge is made before the Photon
        /// nickname is set, and an exception from that setter is shown as a failure toast.
        /// </summary>
        private void BuyNickname()
        {
            string nick = (_nickInput ?? "").Trim();
            if (nick.Length < 2)
            {
                Toast("小名至少 2 个字符。", 3f);
                return;
            }
            if (!ClientGate.TryCharge(Reasons.Nickname, 0, "修改小名")) return;
            try
            {
                PhotonNetwork.NickName = nick;
                Toast("小名已改为 " + nick, 4f);
            }
            catch (Exception e)
            {
                Toast("修改失败：" + e.Message, 4f);
            }
        }

        /// <summary>
        /// Lists each configured prize with its weight, using kind plus value when a prize has no
        /// label. The draw itself happens on the host through ClientNet, and its callback stores
        /// the message for the "latest" line and shows a toast with the new balance.
        /// </summary>
        private void DrawLotteryTab()
        {
            HostConfig cfg = ClientConfig.Cfg;
            GUILayout.Label("单次抽奖 " + cfg.lotteryCost + " 币，可能抽到加币 / 物品 / 扣钱（负债）。", _small);
            GUILayout.Label("最近一次：" + _lastLottery, _label);
            GUILayout.Space(Px(8));
            foreach (PrizeEntry p in cfg.lotteryPrizes)
            {
                string name = string.IsNullOrEmpty(p.label) ? p.kind + " " + p.value : p.label;
                GUILayout.Label("· " + name + "（权重 " + p.weight + "）", _small);
            }
            GUILayout.Space(Px(10));
            if (GUILayout.Button("抽一次（" + cfg.lotteryCost + " 币）", _btn, GUILayout.Height(Px(40))))
            {
                ClientNet.PlayLottery((ok, coins, msg) => { _lastLottery = msg; Toast(msg + "（余额 " + coins + "）", 6f); });
            }
        }

        /// <summary>
        /// A blank or whitespace-only code sends nothing. The text box is cleared only when the
        /// host accepts the code, so a failed attempt can be corrected and resent.
        /// </summary>
        private void DrawRedeemTab()
        {
            GUILayout.Label("输入房主发给你的兑换码：", _label);
            GUILayout.BeginHorizontal();
            _codeInput = GUILayout.TextField(_codeInput ?? "", 24, GUILayout.Width(Px(320)));
            if (GUILayout.Button("兑换", _btn, GUILayout.Width(Px(100))))
            {
                string code = (_codeInput ?? "").Trim();
                if (code.Length > 0) ClientNet.Redeem(code, (ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 5f); if (ok) _codeInput = ""; });
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Account summary plus loan controls. With an open loan it offers partial and full
        /// repayment. Without one it previews the next loan using the same limits the labels state.
        /// </summary>
        private void DrawStatusTab()
        {
            GUILayout.Label("金币：" + ClientWallet.Local.coins, _label);
            GUILayout.Label("负债：" + ClientWallet.Debt + " / " + ClientConfig.MaxDebt, _label);
            GUILayout.Label("体力：" + ClientWallet.StaminaPoints + "/100", _label);
            GUILayout.Label(LockLine(), _small);
            GUILayout.Label("内容源：" + ClipFlow.Selected.Id + " · 看过 " + ClientWallet.Local.clipsWatched + " 次", _small);

            HostConfig cfg = ClientConfig.Cfg;
            GUILayout.Space(Px(8));
            GUILayout.Label("— 信用 / 贷款 —", _label);
            if (cfg.creditEnabled)
            {
                GUILayout.Label("信用分：" + ClientState.Credit + "（低于 " + cfg.creditMin + " 不能贷款，逾期会扣分）", _small);
            }
            if (ClientState.LoanDebt > 0)
            {
                int secs = ClientState.LoanSecondsLeft;
                GUILayout.Label("未还贷款：" + ClientState.LoanDebt + (secs >= 0 ? "，剩余 " + FormatSeconds(secs) : "，已逾期 " + ClientState.OverdueCount + " 次"), _label);
                GUILayout.BeginHorizontal();
                // The partial repay button pays up to 10. Example: a debt of 7 makes the button
                // pay 7.
                int part = Mathf.Min(10, ClientState.LoanDebt);
                if (GUILayout.Button("还 " + part, _btn, GUILayout.Width(Px(90)), GUILayout.Height(Px(32))))
                    ClientNet.RepayLoan(part, (ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 5f); });
                if (GUILayout.Button("还清（" + ClientState.LoanDebt + "）", _btn, GUILayout.Width(Px(170)), GUILayout.Height(Px(32))))
                    ClientNet.RepayLoan(0, (ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 5f); });
                GUILayout.EndHorizontal();
                GUILayout.Label("还款只能用现有金币，不能还成负债。", _small);
            }
            else
            {
                // Preview figures: amount at least 1, interest as a rounded percentage, term at
                // least 30 seconds. Example: 100 at 15% shows 15 interest and 115 due.
                int amount = Mathf.Max(1, cfg.loanAmount);
                int interest = Mathf.RoundToInt(amount * Mathf.Max(0, cfg.loanInterestPercent) / 100f);
                GUILayout.Label("可借 " + amount + "，到期应还 " + (amount + interest) + "（利息 " + interest + "），期限 " + Mathf.Max(30, cfg.loanTermSeconds) + " 秒。", _small);
                GUILayout.Label("同一时间只能有一笔贷款，必须先还清才能再借。", _small);
                if (GUILayout.Button("申请贷款", _btn, GUILayout.Height(Px(36))))
                {
                    ClientNet.RequestLoan((ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 5f); });
                }
            }
            GUILayout.Space(Px(8));
            GUILayout.Label("作者 jallaria · GUID " + ModContext.Guid, _small);
        }

        // ------------------------------------------------------------------ leaderboard and transfers

        private void DrawRankTab()
        {
            GUILayout.Label("资产排行榜（房主每 5 秒同步一次）", _label);
            GUILayout.Label("按金币从高到低排序；负数表示负债。点右侧按钮可向该玩家转账。", _small);
            GUILayout.Space(Px(6));
            var rows = ClientRoster.Sorted();
            if (rows.Count == 0)
            {
                GUILayout.Label("还没有同步到玩家数据。", _small);
                return;
            }
            int rank = 0;
            bool hostUi = ClientState.IsHostPlayer;
            foreach (var kv in rows)
            {
                rank++;
                bool isMe = PhotonNetwork.LocalPlayer != null && kv.Key == PhotonNetwork.LocalPlayer.ActorNumber;
                GUILayout.BeginHorizontal();
                GUILayout.Label("#" + rank, _label, GUILayout.Width(Px(48)));
                GUILayout.Label(ClientRoster.GetName(kv.Key) + (isMe ? "（我）" : ""), _label, GUILayout.Width(Px(190)));
                GUILayout.Label(kv.Value + " 币" + (kv.Value < 0 ? "（负债）" : ""), _label, GUILayout.Width(Px(150)));
                if (!isMe && !hostUi)
                {
                    if (GUILayout.Button("转账", _btn, GUILayout.Width(Px(60)))) { _transferTarget = kv.Key; _transferAmount = Mathf.Clamp(_transferAmount, 1, 9999); }
                    if (GUILayout.Button("转1", _btn, GUILayout.Width(Px(50)))) Transfer(kv.Key, 1);
                    if (GUILayout.Button("转5", _btn, GUILayout.Width(Px(50)))) Transfer(kv.Key, 5);
                    if (GUILayout.Button("转10", _btn, GUILayout.Width(Px(54)))) Transfer(kv.Key, 10);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(Px(8));
            GUILayout.Label("数据来源：房主内存账本，不落盘。", _small);
        }

        /// <summary>
        /// Minus buttons stop at 1 and plus buttons have no upper limit. On confirm the target is
        /// copied and the panel is closed before the request goes out, so the panel does not wait
        /// for the host's reply; the result arrives as a toast.
        /// </summary>
        private void DrawTransferPanel()
        {
            if (_transferTarget <= 0) return;
            float width = Px(460);
            float height = Px(190);
            Rect card = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            Fill(new Rect(0, 0, Screen.width, Screen.height), _texDim);
            Fill(card, _texPanel);
            GUILayout.BeginArea(new Rect(card.x + Px(18), card.y + Px(14), card.width - Px(36), card.height - Px(28)));
            GUILayout.Label("转账给 " + ClientRoster.GetName(_transferTarget), _title);
            GUILayout.Label("对方余额：" + ClientRoster.GetCoins(_transferTarget) + " · 我的余额：" + ClientWallet.Local.coins, _small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("-100", _btn, GUILayout.Width(Px(60)))) _transferAmount = Mathf.Max(1, _transferAmount - 100);
            if (GUILayout.Button("-10", _btn, GUILayout.Width(Px(54)))) _transferAmount = Mathf.Max(1, _transferAmount - 10);
            GUILayout.Label(_transferAmount.ToString(), _center, GUILayout.Width(Px(90)));
            if (GUILayout.Button("+10", _btn, GUILayout.Width(Px(54)))) _transferAmount += 10;
            if (GUILayout.Button("+100", _btn, GUILayout.Width(Px(60)))) _transferAmount += 100;
            GUILayout.EndHorizontal();
            GUILayout.Space(Px(8));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("确认转账", _btn, GUILayout.Height(Px(36))))
            {
                int target = _transferTarget;
                int amount = Mathf.Max(1, _transferAmount);
                _transferTarget = -1;
                Transfer(target, amount);
            }
            if (GUILayout.Button("取消", _dim, GUILayout.Height(Px(36)))) _transferTarget = -1;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Every transfer path, both the quick buttons and the confirmed panel, ends here; the
        /// host's reply message and the new balance are shown as a toast.
        /// </summary>
        private void Transfer(int target, int amount)
        {
            ClientNet.Transfer(target, amount, (ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 4f); });
        }

        // ------------------------------------------------------------------ history

        private void DrawHistoryTab()
        {
            GUILayout.Label(ClientHistory.Summary(), _label);
            GUILayout.Space(Px(6));
            GUILayout.Label("— 支出 TOP5 —", _label);
            var top = ClientHistory.TopSpending(5);
            if (top.Count == 0) GUILayout.Label("还没有支出记录。", _small);
            else foreach (var kv in top) GUILayout.Label(kv.Key + "：" + kv.Value + " 币", _small);
            GUILayout.Space(Px(8));
            GUILayout.Label("— 最近流水（最多 40 条）—", _label);
            var all = ClientHistory.Entries;
            if (all.Count == 0) GUILayout.Label("还没有记录。", _small);
            for (int i = all.Count - 1; i >= 0 && i >= all.Count - 40; i--)
            {
                GUILayout.Label(all[i].Format(), _small);
            }
        }

        // ------------------------------------------------------------------ quests

        private void DrawQuestTab()
        {
            HostConfig cfg = ClientConfig.Cfg;
            GUILayout.Label("任务奖励由房主配置；完成后自动提交校验并发币。", _small);
            if (cfg.quotaEnabled)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(ClientState.Quota >= 0
                    ? "剩余观看次数：" + ClientState.Quota + " / " + cfg.quotaMax
                    : "剩余观看次数：等待房主同步…", _label, GUILayout.Width(Px(320)));
                if (cfg.quotaRefillEnabled
                    && GUILayout.Button("看短片补充次数", _btn, GUILayout.Width(Px(160)), GUILayout.Height(Px(30))))
                    StartQuotaRefill();
                GUILayout.EndHorizontal();
                GUILayout.Label("观看次数用完后，可以看一条短片 +1 次（不发金币）。", _small);
            }
            GUILayout.Space(Px(6));
            if (cfg.quests == null || cfg.quests.Count == 0)
            {
                GUILayout.Label("房主还没有配置任何任务。", _small);
                return;
            }
            foreach (QuestEntry q in cfg.quests)
            {
                if (q == null || !q.enabled) continue;
                GUILayout.BeginHorizontal();
                GUILayout.Label(q.name, _label, GUILayout.Width(Px(170)));
                GUILayout.Label(KindLabel(q.kind) + " " + q.seconds + " 秒", _small, GUILayout.Width(Px(190)));
                GUILayout.Label(q.coins + " 币", _label, GUILayout.Width(Px(64)));
                GUILayout.Label(q.cooldownSeconds > 0 ? "冷却 " + q.cooldownSeconds + " 秒" : "冷却 全局", _small, GUILayout.Width(Px(90)));
                if (GUILayout.Button("开始", _btn, GUILayout.Width(Px(70)))) StartQuest(q);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Only "video" gets its own label; every other kind, including null, shows the generic
        /// clip label.
        /// </summary>
        private static string KindLabel(string kind)
        {
            if (kind == "video") return "视频短片";
            return "短片";
        }

        // Returns the manually updated archive for a configured content pool.
        private static string PoolArchive(string poolId)
        {
            if (!ClientConfig.Ready || ClientConfig.Cfg == null || ClientConfig.Cfg.pools == null) return null;
            foreach (ClipPool p in ClientConfig.Cfg.pools)
                if (p != null && p.id == poolId) return p.archive;
            return null;
        }

        /// <summary>
        /// Refuses to start while not in active run billing, or while a clip is playing or
        /// downloading, so only one clip flow runs at a time; otherwise it makes the first fetch
        /// attempt.
        /// </summary>
        private void StartQuest(QuestEntry quest)
        {
            if (!ClientState.InRunCharging) { Toast("尚未收到配置或不在局内。", 3f); return; }
            if (ClipFlow.Busy || BilibiliClipResolver.Busy)
            {
                Toast("短片正在播放或获取中，请稍候。", 3f);
                return;
            }
            StartQuestAttempt(quest, 0);
        }

        /// <summary>
        /// The required duration is the larger of the quest's and the clip's seconds, and at least
        /// 1; for example a 30-second quest with a 45-second clip needs 45. A clip whose video is
        /// permanently gone makes PlayPoolClip call the retry action, which fetches a new clip with
        /// the attempt count increased by one until MaxClipFetchRetry is reached.
        /// </summary>
        private void StartQuestAttempt(QuestEntry quest, int attempt)
        {
            // Always ask the host for a fresh link at watch time.
            ClientNet.RequestPoolClip(quest.pool, (info) =>
            {
                if (!info.ok) { Toast(info.msg, 4f); return; }
                int seconds = Mathf.Max(1, Mathf.Max(quest.seconds, info.seconds));
                PlayPoolClip(quest.pool, info, seconds, () =>
                {
                    RunQuestClip(quest, info.clipId, seconds, "video");
                }, () =>
                {
                    if (attempt < MaxClipFetchRetry) StartQuestAttempt(quest, attempt + 1);
                    else Toast("内容池里的视频多数已失效，请联系房主更新 pools.json。", 7f);
                });
            });
        }

        // Sets the one-shot provider override from a fresh link and plays.
        private void PlayPoolClip(string poolId, PoolClipInfo info, int seconds, Action onStarted, Action onRetry)
        {
            if (!string.IsNullOrEmpty(info.bvid))
            {
                int q = info.quality > 0 ? info.quality : (ClientConfig.Cfg != null ? ClientConfig.Cfg.networkClipQuality : 16);
                bool started = BilibiliClipResolver.TryBegin(info.bvid, q, (path) =>
                {
                    VideoClipProvider.OverrideFile = path;
                    VideoClipProvider.OverrideClipId = info.clipId;
                    VideoClipProvider.OverrideArchive = null;
                    VideoClipProvider.OverridePoolId = poolId;
                    VideoClipProvider.OverrideBvid = info.bvid ?? "";
                    VideoClipProvider.OverrideAspect = BilibiliClipResolver.LastAspect;
                    if (onStarted != null) onStarted();
                }, (err) =>
                {
                    if (BilibiliClipResolver.LastFailurePermanent)
                    {
                        // The host picked a deleted/private video: tell the host
                        // (report) and immediately switch to another clip.
                        Toast("该短片视频已失效，正在自动换一条…", 4f);
                        ClientNet.ReportClipInvalid(info.clipId, poolId, info.bvid);
                        if (onRetry != null) onRetry();
                    }
                    else
                    {
                        Toast("网络短片获取失败：" + err, 6f);
                    }
                });
                // TryBegin returns false when a fetch is already running; nothing is started or
                // retried in that case.
                if (!started) Toast("已有短片正在获取，请稍候。", 3f);
                return;
            }
            // Local clips carry their own file and archive with no video id; an aspect of 0 leaves
            // the player to choose its default ratio.
            VideoClipProvider.OverrideFile = info.file;
            VideoClipProvider.OverrideClipId = info.clipId;
            VideoClipProvider.OverrideArchive = info.archive;
            VideoClipProvider.OverridePoolId = poolId;
            VideoClipProvider.OverrideBvid = "";
            VideoClipProvider.OverrideAspect = 0f;
            if (onStarted != null) onStarted();
        }

        /// <summary>
        /// A running clip makes this return without a message; a running download gets a toast
        /// instead. Both checks keep to one clip flow at a time.
        /// </summary>
        private void StartQuotaRefill()
        {
            if (!ClientState.InRunCharging) { Toast("尚未收到配置或不在局内。", 3f); return; }
            if (ClipFlow.Busy) return;
            if (BilibiliClipResolver.Busy)
            {
                Toast("短片正在获取中，请稍候。", 3f);
                return;
            }
            StartQuotaRefillAttempt(0);
        }

        private void StartQuotaRefillAttempt(int attempt)
        {
            ClientNet.RequestPoolClip(PoolUtil.QuotaPoolId, (info) =>
            {
                if (!info.ok) { Toast(info.msg, 4f); return; }
                // Quota refills need a playable video: a clip with no video id is rejected when it
                // has no file or its file is an .html page.
                if (string.IsNullOrEmpty(info.bvid) && (string.IsNullOrEmpty(info.file) || info.file.EndsWith(".html", StringComparison.OrdinalIgnoreCase)))
                {
                    Toast("补充次数的内容池不是视频池，请房主改用视频池。", 5f);
                    return;
                }
                int seconds = Mathf.Max(1, info.seconds);
                PlayPoolClip(PoolUtil.QuotaPoolId, info, seconds, delegate ()
                {
                    ClipFlow.ContextClipId = info.clipId;
                    ClipFlow.ContextPool = "quota";
                    // The quota clip is shown with no coin reward. Only a completed watch sends
                    // ClaimQuota with the clip id. If Show refuses to start, every override field
                    // is cleared so a later clip does not pick up this file.
                    if (!ClipFlow.Show("quota", seconds, 0, 0, "video", delegate (bool ok)
                    {
                        if (!ok)
                        {
                            Toast("未看完短片，观看次数没有增加。", 4f);
                            return;
                        }
                        ClientNet.ClaimQuota(info.clipId, delegate (bool ok2, int coins, string msg)
                        {
                            Toast(msg, 5f);
                        });
                    }))
                    {
                        VideoClipProvider.OverrideFile = null;
                        VideoClipProvider.OverrideClipId = null;
                        VideoClipProvider.OverrideArchive = null;
                        VideoClipProvider.OverridePoolId = null;
                        VideoClipProvider.OverrideBvid = null;
                        VideoClipProvider.OverrideAspect = 0f;
                        Toast("没有可用的内容源。", 4f);
                    }
                }, delegate ()
                {
                    if (attempt < MaxClipFetchRetry) StartQuotaRefillAttempt(attempt + 1);
                    else Toast("补充次数失败：内容池里的视频多数已失效。", 7f);
                });
            });
        }

        /// <summary>
        /// Sets the rating context, then shows the clip. On completion it claims seconds equal to
        /// the larger of the quest minimum (at least 1) and the smaller of wall-clock time and
        /// watched time. Watched time is itself at least the required seconds. Example: quest 30,
        /// required 45, elapsed 50, LastWatched 40 gives watched 45 and claimed 45. The clip is
        /// marked as seen only when the host accepts and the id is not empty.
        /// </summary>
        private void RunQuestClip(QuestEntry quest, string clipId, int seconds, string provider)
        {
            ClipFlow.ContextClipId = clipId ?? "";
            ClipFlow.ContextPool = quest.pool ?? "";
            float startedAt = Time.unscaledTime;
            if (!ClipFlow.Show("quest", seconds, 0, 0, provider, delegate (bool ok)
            {
                if (!ok) { Toast("任务未完成，未发放奖励。", 4f); return; }
                int elapsed = Mathf.RoundToInt(Time.unscaledTime - startedAt);
                int watched = Mathf.Max(seconds, ClipFlow.LastWatched);
                int claimed = Mathf.Max(Mathf.Max(1, quest.seconds), Mathf.Min(elapsed, watched));
                ClientNet.ClaimQuest(quest.id, clipId, claimed, delegate (bool ok2, int coins, string msg)
                {
                    if (ok2 && !string.IsNullOrEmpty(clipId))
                    {
                        ClientWallet.MarkSeenClip(clipId);
                        ClientWallet.MarkSeenPoolClip(quest.pool, clipId);
                    }
                    Toast(msg + "（余额 " + coins + "）", 5f);
                });
            }))
            {
                // Show refused to start, so the override fields are cleared so they cannot leak
                // into the next clip.
                VideoClipProvider.OverrideFile = null;
                VideoClipProvider.OverrideClipId = null;
                VideoClipProvider.OverrideArchive = null;
                VideoClipProvider.OverridePoolId = null;
                VideoClipProvider.OverrideBvid = null;
                VideoClipProvider.OverrideAspect = 0f;
                Toast("任务无法启动（没有可用的内容源）。", 4f);
            }
        }

        // ------------------------------------------------------------------ item shop

        private void DrawItemShopTab()
        {
            HostConfig cfg = ClientConfig.Cfg;
            if (cfg == null) return;
            if (!cfg.shopEnabled) { GUILayout.Label("房主没有开启道具商店。", _label); return; }
            GUILayout.Label("购买后由房主直接把物品放进你的手里。", _small);
            GUILayout.Space(Px(6));
            if (cfg.shopItems == null || cfg.shopItems.Count == 0) { GUILayout.Label("房主还没有配置商品。", _small); return; }
            foreach (ShopItem it in cfg.shopItems)
            {
                if (it == null || !it.enabled) continue;
                GUILayout.BeginHorizontal();
                GUILayout.Label(it.name, _label, GUILayout.Width(Px(220)));
                GUILayout.Label(it.price + " 币", _label, GUILayout.Width(Px(90)));
                if (GUILayout.Button("购买", _btn, GUILayout.Width(Px(90)), GUILayout.Height(Px(30))))
                {
                    ClientNet.BuyItem(it.id, (ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 5f); });
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Each ability is shown only if the host enables it. The teleport list leaves out the
        /// local player and gives each button its own actor number. Fly and infinite stamina are
        /// applied locally only when the host confirms the purchase, for the durations in the
        /// config that was current when the button was clicked.
        /// </summary>
        private void DrawSpecialTab()
        {
            HostConfig cfg = ClientConfig.Cfg;
            if (cfg == null) return;
            if (!cfg.specialEnabled) { GUILayout.Label("房主没有开启特殊能力。", _label); return; }
            GUILayout.Label("所有操作由房主校验并扣费；传送由房主代发。", _small);
            GUILayout.Space(Px(6));
            if (cfg.specialTeleportEnabled)
            {
                GUILayout.Label("— 传送到玩家（" + cfg.specialTeleportCost + " 币）—", _label);
                if (PhotonNetwork.PlayerList != null)
                {
                    foreach (Photon.Realtime.Player p in PhotonNetwork.PlayerList)
                    {
                        if (p == null || PhotonNetwork.LocalPlayer == null || p.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) continue;
                        GUILayout.BeginHorizontal();
                        GUILayout.Label(p.NickName + " #" + p.ActorNumber, _small, GUILayout.Width(Px(260)));
                        int actor = p.ActorNumber;
                        if (GUILayout.Button("传送", _btn, GUILayout.Width(Px(90)), GUILayout.Height(Px(30))))
                        {
                            ClientNet.Special("teleport", actor, "", (ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 4f); });
                        }
                        GUILayout.EndHorizontal();
                    }
                }
            }
            if (cfg.specialFlyEnabled && GUILayout.Button("飞行 " + cfg.specialFlySeconds + " 秒（" + cfg.specialFlyCost + " 币）", _btn, GUILayout.Height(Px(34))))
            {
                ClientNet.Special("fly", 0, "", (ok, coins, msg) =>
                {
                    Toast(msg + "（余额 " + coins + "）", 4f);
                    if (ok) SpecialEffects.Fly(cfg.specialFlySeconds);
                });
            }
            if (cfg.specialStaminaEnabled && GUILayout.Button("无限体力 " + cfg.specialStaminaSeconds + " 秒（" + cfg.specialStaminaCost + " 币）", _btn, GUILayout.Height(Px(34))))
            {
                ClientNet.Special("stamina", 0, "", (ok, coins, msg) =>
                {
                    Toast(msg + "（余额 " + coins + "）", 4f);
                    if (ok) SpecialEffects.InfiniteStamina(cfg.specialStaminaSeconds);
                });
            }
            if (cfg.specialSpawnItemEnabled)
            {
                GUILayout.Label("— 生成物品（" + cfg.specialSpawnItemCost + " 币）—", _label);
                GUILayout.BeginHorizontal();
                GUILayout.Label("预制体名", _small, GUILayout.Width(Px(100)));
                // The prefab name field accepts up to 60 characters and is sent exactly as typed.
                _specialItemName = GUILayout.TextField(_specialItemName ?? "", 60, GUILayout.Width(Px(260)));
                if (GUILayout.Button("生成", _btn, GUILayout.Width(Px(90)), GUILayout.Height(Px(30))))
                {
                    ClientNet.Special("spawn", 0, _specialItemName, (ok, coins, msg) => { Toast(msg + "（余额 " + coins + "）", 5f); });
                }
                GUILayout.EndHorizontal();
                GUILayout.Label("例：Mushroom / Bandage / Flare / Lantern / Rope（房主可用 F2 扫描）。", _small);
            }
        }

        // ------------------------------------------------------------------ clips, ratings and split payout

        // Prominent 喜欢 / 还行 / 不喜欢 panel that appears right after a clip window is closed.
        private void DrawRating()
        {
            Fill(new Rect(0, 0, Screen.width, Screen.height), _texDim);
            float width = Px(460);
            float height = Px(250);
            Rect card = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            Fill(card, _texPanel);
            Fill(new Rect(card.x, card.y, card.width, Px(4)), _texAccent);
            GUILayout.BeginArea(new Rect(card.x + Px(20), card.y + Px(16), card.width - Px(40), card.height - Px(32)));
            GUILayout.Label("这条短片怎么样？", _title);
            if (!string.IsNullOrEmpty(_ratingClipId))
                GUILayout.Label("短片：" + _ratingPool + " / " + _ratingClipId, _small);
            GUILayout.Label(_ratingSuccess ? "已看完，评价后自动发放奖励。" : "提前关闭，本次不会发奖。", _small);
            GUILayout.Space(Px(8));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("不喜欢", _btn, GUILayout.Height(Px(40)))) Rate(0, "不喜欢");
            if (GUILayout.Button("还行", _btn, GUILayout.Height(Px(40)))) Rate(1, "还行");
            if (GUILayout.Button("喜欢", _btn, GUILayout.Height(Px(40)))) Rate(2, "喜欢");
            GUILayout.EndHorizontal();
            GUILayout.Space(Px(6));
            if (GUILayout.Button("跳过评价", _dim, GUILayout.Height(Px(28)))) FinishClipAfterRating();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Each score adds one count to a single slot of AddRating: like to the first, neutral to
        /// the second, dislike to the third. The score is then sent to the host for the captured
        /// clip and pool, and the clip is finished.
        /// </summary>
        private void Rate(int score, string label)
        {
            // score: 0 = dislike, 1 = neutral, 2 = like
            if (score == 0) ClientWallet.AddRating(0, 0, 1);
            else if (score == 1) ClientWallet.AddRating(0, 1, 0);
            else if (score == 2) ClientWallet.AddRating(1, 0, 0);
            ClientNet.Rate(_ratingClipId, _ratingPool, score);
            Toast("已记录评价：" + label + "。", 3f);
            FinishClipAfterRating();
        }

        // ------------------------------------------------------------------ death curtain

        // Full-screen black curtain shown after death until the fee is paid.
        private void DrawDeathCurtain()
        {
            Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.97f));

            float width = Px(520);
            float height = Px(260);
            Rect card = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            Fill(card, new Color(0.08f, 0.08f, 0.10f, 0.98f));
            Fill(new Rect(card.x, card.y, card.width, Px(4)), _texAccent);

            GUILayout.BeginArea(new Rect(card.x + Px(24), card.y + Px(20), card.width - Px(48), card.height - Px(40)));
            GUILayout.Label("你死了", _title);
            GUILayout.Space(Px(8));
            GUILayout.Label("黑幕遮住了你的屏幕，按键已被拦截。", _label);
            int price = ClientConfig.Price(Reasons.DeathCurtain, 0);
            GUILayout.Label("支付 " + price + " 币（可扣成负债）即可移除黑幕。", _small);
            GUILayout.Space(Px(12));
            if (GUILayout.Button("支付 " + price + " 币，移除黑幕", _btn, GUILayout.Height(Px(44))))
            {
                if (ClientGate.PayRequired(Reasons.DeathCurtain, 0, "移除死亡黑幕"))
                {
                    _deathPaid = true;
                    _lastSpec = null;
                    _specAccum = 0f;
                    Toast("黑幕已移除。观战将按分钟计费。", 5f);
                }
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// Needs config and no active clip. The cooldown is measured from the last abandoned or
        /// failed clip, not the last successful one. Example: clipCooldown 30 and a denial at time
        /// 100 block new clips until 130. A completed watch claims the reward; an abandoned one
        /// starts the cooldown, closes the clip window and reopens the shop.
        /// </summary>
        private void StartClip(string placement)
        {
            if (!ClientConfig.Ready) { Toast("尚未收到房主配置。", 3f); return; }
            if (ClipFlow.Busy) return;
            if (Time.unscaledTime - _clipDeniedAt < ClientConfig.Cfg.clipCooldown)
            {
                Toast("短片冷却中。", 2f);
                return;
            }

            // Plain shop clips have no specific clip id; the placement serves as the pool name for
            // the rating.
            ClipFlow.ContextClipId = "";
            ClipFlow.ContextPool = placement ?? "shop";
            bool started = ClipFlow.Show(placement, delegate (bool ok)
            {
                if (ok) ClaimClipReward();
                else
                {
                    _clipDeniedAt = Time.unscaledTime;
                    _clipOpen = false;
                    _open = true;
                    Toast("已放弃短片奖励。", 3f);
                }
            });
            if (!started) Toast("没有可用的内容源。", 4f);
        }

        // Externally played admin/network clips reuse the same clip window.
        public void BeginExternalClip()
        {
            _tabBeforeClip = _tab;
            _externalClip = true;
            _clipOpen = true;
            _open = false;
            _clipFinished = false;
            _clipEnd = Time.unscaledTime + Mathf.Max(1, ClipFlow.ActiveSeconds);
        }

        /// <summary>
        /// A call before the end time is ignored. Once it is past, the window is marked finished
        /// and the end is pinned to now, which makes the remaining-seconds display read 0.
        /// </summary>
        public void MarkClipFinished()
        {
            if (Time.unscaledTime >= _clipEnd)
            {
                _clipFinished = true;
                _clipEnd = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Clears the external clip without opening the rating panel and returns to the saved tab.
        /// </summary>
        public void EndExternalClip()
        {
            _externalClip = false;
            _clipOpen = false;
            RestoreShopAfterClip();
        }

        /// <summary>
        /// Reopens the shop on the tab saved when the clip began, clamped to 0–9.
        /// </summary>
        private void RestoreShopAfterClip()
        {
            _open = true;
            _tab = Mathf.Clamp(_tabBeforeClip, 0, 9);
        }

        // ------------------------------------------------------------------ built-in fallback clip

        public void BeginBuiltInClip(int seconds)
        {
            _tabBeforeClip = _tab;
            _clipOpen = true;
            _open = false;
            _clipFinished = false;
            _clipEnd = Time.unscaledTime + Mathf.Max(1, seconds);
        }

        /// <summary>
        /// Uses the same end-time check that Update runs for non-external clips.
        /// </summary>
        public void TickBuiltInClip()
        {
            if (_clipOpen && !_clipFinished && Time.unscaledTime >= _clipEnd) _clipFinished = true;
        }

        /// <summary>
        /// Resets all clip window flags and returns to the shop tab saved before the clip.
        /// </summary>
        public void CloseBuiltInClip()
        {
            _clipOpen = false;
            _clipFinished = false;
            _externalClip = false;
            RestoreShopAfterClip();
        }

        /// <summary>
        /// The card starts from the configured window size, limited to 86% by 80% of the screen.
        /// For a video clip it is instead fitted to the video. Example at 1920×1080 with width 720,
        /// scale 1 and 16:9: maxW = min(1728, 1152) = 1152, so height 648 exceeds the 594 cap,
        /// which gives 1056×594 plus 250 for the controls, or 844. The size is then clamped to 94%
        /// of the screen with a minimum height of 320.
        /// </summary>
        private void DrawClip()
        {
            Fill(new Rect(0, 0, Screen.width, Screen.height), _texDim);
            HostConfig cfg = ClientConfig.Cfg;
            if (cfg == null) return;

            float width = Mathf.Min(Screen.width * 0.86f, Px(cfg.windowWidth));
            float height = Mathf.Min(Screen.height * 0.80f, Px(cfg.windowHeight));

            // For creative (own-made video) clips, fit the card to the video window.
            IClipCreative creativeGuess = ClipFlow.Active as IClipCreative;
            if (creativeGuess != null && creativeGuess.Texture != null)
            {
                float aspect = creativeGuess.Aspect > 0.01f ? creativeGuess.Aspect : (16f / 9f);
                float maxW = Mathf.Min(Screen.width * 0.90f, Px(cfg.windowWidth) * 1.6f);
                float maxH = Screen.height * 0.55f;
                float w = maxW;
                float h = w / aspect;
                if (h > maxH)
                {
                    h = maxH;
                    w = h * aspect;
                }
                width = w;
                height = h + Px(250f); // video window + header/controls
            }

            // Final clamping + a sane minimum so the card and its buttons
            // never get squeezed out by a tiny video fit.
            width = Mathf.Min(width, Screen.width * 0.94f);
            height = Mathf.Min(height, Screen.height * 0.94f);
            height = Mathf.Max(height, Px(320));
            Rect card = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            Fill(card, _texPanel);
            Fill(new Rect(card.x, card.y, card.width, Px(6)), _texAccent);

            GUILayout.BeginArea(new Rect(card.x + Px(20), card.y + Px(16), card.width - Px(40), card.height - Px(32)));
            GUILayout.Label("短片 · 推荐内容", _title);
            if (_externalClip)
            {
                // Whole seconds left before the external clip counts as watched, rounded up and
                // never below 0.
                int secondsLeft = Mathf.Max(0, Mathf.CeilToInt(_clipEnd - Time.unscaledTime));
                string status;
                if (_clipFinished) status = "播放结束：可以重播，或关闭窗口（关闭后评价并领取）";
                else if (ClipFlow.Finished) status = "视频已播完，还需等待任务时长 " + secondsLeft + " 秒（提前关闭没有奖励）";
                else status = "短片播放中，剩余 " + secondsLeft + " 秒（可随时提前关闭，但没有奖励）";
                GUILayout.Label(status, _label);
            }
            GUILayout.Label(cfg.slogan, _label);
            GUILayout.Label(cfg.title, _small);
            GUILayout.Space(Px(8));

            IClipCreative creative = ClipFlow.Active as IClipCreative;
            if (creative != null && creative.Texture != null)
            {
                // The video fills the full width without cropping.
                Rect video = GUILayoutUtility.GetRect(card.width - Px(40), Mathf.Max(Px(120), card.height - Px(250)));
                Fill(video, Color.black);
                float aspect = creative.Aspect > 0.01f ? creative.Aspect : (16f / 9f);
                float dw = video.width;
                float dh = dw / aspect;
                if (dh > video.height)
                {
                    dh = video.height;
                    dw = dh * aspect;
                }
                GUI.DrawTexture(new Rect(video.x + (video.width - dw) * 0.5f, video.y + (video.height - dh) * 0.5f, dw, dh), creative.Texture, ScaleMode.StretchToFill);
            }
            else
            {
                // Clips without a texture get a countdown and a bar. Progress is measured against
                // the configured clip length, not the active clip's own length. Example: 10
                // seconds left of a configured 30 gives a bar two-thirds full.
                float remaining = Mathf.Max(0f, _clipEnd - Time.unscaledTime);
                if (!_clipFinished)
                {
                    GUILayout.Label("短片剩余 " + Mathf.CeilToInt(remaining) + " 秒", _label);
                    Rect bar = GUILayoutUtility.GetRect(card.width - Px(40), Px(14));
                    float baseDur = Mathf.Max(1f, cfg.clipSeconds);
                    float progress = Mathf.Clamp01(1f - remaining / baseDur);
                    Fill(bar, new Color(0.18f, 0.20f, 0.26f, 1f));
                    Fill(new Rect(bar.x, bar.y, bar.width * progress, bar.height), _texAccent);
                }
                else
                {
                    GUILayout.Label("短片播放完毕，可以关闭窗口领取金币了。", _label);
                }
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("音量 " + Mathf.RoundToInt(ClipFlow.Volume * 100f) + "%", _label, GUILayout.Width(Px(140)));
            // Volume changes in steps of 0.1 between 0 and 1, and each press sets VolumeTouched.
            if (GUILayout.Button("-", _btn, GUILayout.Width(Px(40)))) { ClipFlow.Volume = Mathf.Clamp01(ClipFlow.Volume - 0.1f); ClipFlow.VolumeTouched = true; }
            if (GUILayout.Button("+", _btn, GUILayout.Width(Px(40)))) { ClipFlow.Volume = Mathf.Clamp01(ClipFlow.Volume + 0.1f); ClipFlow.VolumeTouched = true; }
            // The external audio toggle exists only for external video clips. Turning it on
            // reverts the flag if ClipAudioRelay.Enable fails, so the button never shows "on"
            // without an active relay.
            if (_externalClip && ClipFlow.Active is VideoClipProvider)
            {
                if (GUILayout.Button(ClipFlow.ExternalAudio ? "外放：开" : "外放：关", ClipFlow.ExternalAudio ? _btn : _dim, GUILayout.Width(Px(120)), GUILayout.Height(Px(26))))
                {
                    ClipFlow.ExternalAudio = !ClipFlow.ExternalAudio;
                    if (ClipFlow.ExternalAudio)
                    {
                        if (!ClipAudioRelay.Enable()) ClipFlow.ExternalAudio = false;
                    }
                    else ClipAudioRelay.Disable();
                }
            }
            GUILayout.EndHorizontal();
            if (_externalClip && ClipFlow.Active is VideoClipProvider)
            {
                GUILayout.Label("外放：短片声音单独走 Photon 广播，不占用/不合并语音，按键说话也能听到。", _small);
            }

            GUILayout.BeginHorizontal();
            // Replay is offered only while an external clip is still busy; a failed replay asks
            // the player to close the window.
            if (_externalClip && ClipFlow.Busy && GUILayout.Button("重播", _btn, GUILayout.Width(Px(100)), GUILayout.Height(Px(40))))
            {
                if (!ClipFlow.ReplayCurrent()) Toast("重播失败，请关闭窗口。", 3f);
            }
            if (_clipFinished)
            {
                // The claim button's label shows the configured clipCoins amount.
                if (GUILayout.Button("关闭窗口并领取 " + cfg.clipCoins + " 枚金币", _btn, GUILayout.Height(Px(40)))) CloseClipWindow(true);
            }
            else
            {
                if (GUILayout.Button("提前关闭（不领奖）", _dim, GUILayout.Height(Px(40)))) CloseClipWindow(false);
            }
            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }

        /// <summary>
        /// Stops playback and closes the window, then always opens the rating panel. Whether the
        /// clip is completed or aborted is settled only when the rating panel is answered or
        /// skipped.
        /// </summary>
        private void CloseClipWindow(bool completed)
        {
            ClipFlow.StopPlayback();
            _clipOpen = false;
            _externalClip = false;
            // Always collect a rating (completed or not; it only rewards on completion).
            OpenRating(completed);
        }

        /// <summary>
        /// Takes the clip id and pool from ClipFlow's context at this moment, using empty strings
        /// in place of nulls.
        /// </summary>
        private void OpenRating(bool completed)
        {
            _ratingSuccess = completed;
            _ratingClipId = ClipFlow.ContextClipId ?? "";
            _ratingPool = ClipFlow.ContextPool ?? "";
            _ratingOpen = true;
        }

        /// <summary>
        /// Closes the rating panel. If ClipFlow is no longer busy nothing else happens; otherwise a
        /// watched clip is completed and an early-closed one is aborted.
        /// </summary>
        private void FinishClipAfterRating()
        {
            _ratingOpen = false;
            if (!ClipFlow.Busy) return;
            if (_ratingSuccess) ClipFlow.Complete(true);
            else ClipFlow.Abort();
        }

        /// <summary>
        /// Returns to the shop on the saved tab and claims the watched seconds (at least 0) from
        /// the host. A rejected claim starts the clip cooldown, the same as abandoning a clip.
        /// </summary>
        private void ClaimClipReward()
        {
            _clipOpen = false;
            _open = true;
            _tab = Mathf.Clamp(_tabBeforeClip, 0, 9);
            int watched = Mathf.Max(0, ClipFlow.LastWatched);
            ClientNet.ClaimClip(watched, delegate (bool ok, int balance, string msg)
            {
                if (ok) Toast("短片奖励到账：+" + ClientConfig.Cfg.ClipRewardFor(watched) + "（余额 " + balance + "）", 5f);
                else { _clipDeniedAt = Time.unscaledTime; Toast("领取失败：" + msg, 4f); }
            });
        }
    }
}
