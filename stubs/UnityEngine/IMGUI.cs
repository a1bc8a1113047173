// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI — GUI, GUILayout, GUILayoutOption,
// GUILayoutUtility, GUIStyle, GUIStyleState, GUISkin, Font and the GUI enums. There is no geometry
// and no pixels: each OnGUI pass records the text of every label, button, toggle and text field
// drawn (EngineLoop.Screen), and the clicks and text entries queued through EngineLoop are handed
// to the matching controls in the next pass. Layout groups are no-ops.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The recorder behind EngineLoop's screen, click and text queues.</summary>
    internal static class ImGui
    {
        private sealed class Click { public string Text; public int Nth; public int Seen; public bool Hit; }

        private static readonly object _lock = new object();
        private static List<Click> _pendingClicks = new List<Click>();
        private static Dictionary<int, string> _pendingTexts = new Dictionary<int, string>();
        private static List<Click> _clicks = new List<Click>();
        private static Dictionary<int, string> _texts = new Dictionary<int, string>();
        private static List<string> _current;
        private static int _fields;
        private static IReadOnlyList<string> _lastScreen = new string[0];
        private static IReadOnlyList<string> _missed = new string[0];

        internal static bool InPass => _current != null;
        internal static IReadOnlyList<string> LastScreen { get { lock (_lock) return _lastScreen; } }
        internal static IReadOnlyList<string> MissedClicks { get { lock (_lock) return _missed; } }

        internal static void QueueClick(string text, int nth)
        {
            lock (_lock) _pendingClicks.Add(new Click { Text = text ?? "", Nth = Math.Max(1, nth) });
        }
        internal static void QueueText(int field, string text)
        {
            lock (_lock) _pendingTexts[field] = text ?? "";
        }

        internal static void BeginPass()
        {
            lock (_lock)
            {
                _clicks = _pendingClicks; _pendingClicks = new List<Click>();
                _texts = _pendingTexts; _pendingTexts = new Dictionary<int, string>();
            }
            _current = new List<string>();
            _fields = 0;
            GUI.color = Color.white;
        }

        internal static void EndPass()
        {
            var missed = new List<string>();
            foreach (Click c in _clicks) if (!c.Hit) missed.Add(c.Nth > 1 ? c.Text + " " + c.Nth : c.Text);
            lock (_lock)
            {
                _lastScreen = _current.AsReadOnly();
                _missed = missed.AsReadOnly();
            }
            _current = null;
            _clicks = new List<Click>();
            _texts = new Dictionary<int, string>();
        }

        internal static void ResetState()
        {
            lock (_lock)
            {
                _pendingClicks = new List<Click>();
                _pendingTexts = new Dictionary<int, string>();
                _lastScreen = new string[0];
                _missed = new string[0];
            }
            _clicks = new List<Click>();
            _texts = new Dictionary<int, string>();
            _current = null;
            GUI.color = Color.white;
            GUI.skin = null;
        }

        internal static void Label(string text)
        {
            // An empty label draws nothing readable, so it is not recorded.
            if (_current != null && !string.IsNullOrEmpty(text)) _current.Add(text);
        }

        /// <summary>
        /// Unity's button returns true when the mouse is released over it. Here it returns true
        /// when a queued click's text is found inside its label and this is the nth label in the
        /// pass that contains that text. It is recorded as [text] whether clicked or not. For
        /// example, with QueueClick("Join", 2), the first "[Join A]" gives false and the second
        /// "[Join B]" gives true. Each queued click hits at most once.
        /// </summary>
        internal static bool Button(string text)
        {
            if (_current == null) return false;
            _current.Add("[" + (text ?? "") + "]");
            return Clicked(text ?? "");
        }

        /// <summary>
        /// Unity flips a toggle when the user clicks it with the mouse. Here it flips only when a
        /// queued click matches its text, as a button does. Outside a pass the value comes back
        /// unchanged.
        /// </summary>
        internal static bool Toggle(bool value, string text)
        {
            if (_current == null) return value;
            _current.Add((value ? "[x] " : "[ ] ") + (text ?? ""));
            return Clicked(text ?? "") ? !value : value;
        }

        /// <summary>
        /// Unity's text field takes keystrokes into the focused field. Here the nth field drawn in
        /// a pass (counted from 1 in each pass) takes the whole string queued for n, cut to
        /// maxLength when that is positive. Every other field returns the text passed in. For
        /// example, QueueText(2, "abc") with maxLength 2 makes the second field return "ab".
        /// </summary>
        internal static string TextField(string text, int maxLength)
        {
            string value = text ?? "";
            if (_current == null) return value;
            int n = ++_fields;
            if (_texts.TryGetValue(n, out string typed))
            {
                value = typed;
                if (maxLength > 0 && value.Length > maxLength) value = value.Substring(0, maxLength);
            }
            _current.Add("{" + n + ": " + value + "}");
            return value;
        }

        private static bool Clicked(string text)
        {
            bool clicked = false;
            foreach (Click c in _clicks)
            {
                if (c.Hit || text.IndexOf(c.Text, StringComparison.Ordinal) < 0) continue;
                c.Seen++;
                if (c.Seen == c.Nth) { c.Hit = true; clicked = true; }
            }
            return clicked;
        }
    }

    public static class GUI
    {
        private static GUISkin _skin;

        /// <summary>Tint for everything drawn; white at the start of each pass.</summary>
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// When the skin is unset or null, this gives a skin from CreateDefault whose styles carry
        /// names, alignment, padding and margins but no fonts or textures, not Unity's built-in
        /// skin.
        /// </summary>
        public static GUISkin skin
        {
            get => _skin ??= GUISkin.CreateDefault();
            set => _skin = value;
        }

        public static void Label(Rect position, string text) => ImGui.Label(text);
        public static void Label(Rect position, string text, GUIStyle style) => ImGui.Label(text);
        public static bool Button(Rect position, string text) => ImGui.Button(text);
        public static bool Button(Rect position, string text, GUIStyle style) => ImGui.Button(text);
        public static bool Toggle(Rect position, bool value, string text) => ImGui.Toggle(value, text);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => ImGui.Toggle(value, text);
        public static string TextField(Rect position, string text) => ImGui.TextField(text, 0);
        public static string TextField(Rect position, string text, int maxLength) => ImGui.TextField(text, maxLength);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => ImGui.TextField(text, maxLength);
        /// <summary>
        /// A texture is neither drawn nor recorded here, unlike Unity, which draws it in the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Kind.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Kind.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => ImGui.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => ImGui.Label(text);
        public static bool Button(string text, params GUILayoutOption[] options) => ImGui.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => ImGui.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => ImGui.Toggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => ImGui.Toggle(value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => ImGui.TextField(text, 0);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => ImGui.TextField(text, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => ImGui.TextField(text, 0);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => ImGui.TextField(text, maxLength);

        /// <summary>
        /// Unity's layout places controls in rows, columns, areas and spaces. Here spacing and
        /// every Begin/End group do nothing, and controls are recorded only in the order they are
        /// drawn.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        /// <summary>Nothing scrolls here: the position comes back unchanged and every control inside is recorded.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        /// <summary>No layout runs: a rect of the asked size at the origin.</summary>
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8,
    }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        private static GUIStyle _none;

        public GUIStyle() { }
        /// <summary>A deep copy of <paramref name="other"/> (its states and offsets are copied too).</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => _none ??= new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle scrollView { get; set; }

        internal static GUISkin CreateDefault()
        {
            GUIStyle S(string n, TextAnchor a, bool wrap)
            {
                var s = new GUIStyle { name = n, alignment = a, wordWrap = wrap, fontSize = 0 };
                s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
                s.padding = new RectOffset(6, 6, 3, 3);
                s.margin = new RectOffset(4, 4, 4, 4);
                return s;
            }
            return new GUISkin
            {
                name = "GameSkin",
                box = S("box", TextAnchor.UpperCenter, true),
                label = S("label", TextAnchor.UpperLeft, true),
                textField = S("textfield", TextAnchor.UpperLeft, false),
                textArea = S("textarea", TextAnchor.UpperLeft, true),
                button = S("button", TextAnchor.MiddleCenter, false),
                toggle = S("toggle", TextAnchor.UpperLeft, false),
                window = S("window", TextAnchor.UpperCenter, false),
                horizontalScrollbar = S("horizontalscrollbar", TextAnchor.UpperLeft, false),
                verticalScrollbar = S("verticalscrollbar", TextAnchor.UpperLeft, false),
                scrollView = S("scrollview", TextAnchor.UpperLeft, false),
            };
        }
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public string[] fontNames { get; set; } = new string[0];
        public int fontSize { get; private set; }
        public bool dynamic => true;

        /// <summary>A dynamic font naming the OS fonts (no glyphs are rendered here).</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            var names = fontnames ?? new string[0];
            return new Font(names.Length > 0 ? names[0] : "") { fontNames = (string[])names.Clone(), fontSize = size };
        }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) =>
            CreateDynamicFontFromOSFont(new[] { fontname }, size);
    }
}
