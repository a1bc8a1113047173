// Stand-in for the Unity engine (UnityEngine): the player loop and the frame state — Time, Input and
// KeyCode, Screen (1920×1080), Cursor, SystemInfo, Application — plus the stand-in-only EngineLoop
// that the player program and the tests drive (one Step = one frame: Start for new components,
// Update, then one OnGUI pass; messages found by reflection, private ones included, as the engine
// does, and invoked through MethodInfo.Invoke so Harmony patches on them apply).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: the engine's player loop, driven by the player program and tests.</summary>
    public static class EngineLoop
    {
        private static readonly List<Component> _components = new List<Component>();
        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> _destroyLater = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly object[] NoArgs = new object[0];

        /// <summary>One frame of 1/30 s.</summary>
        public static void Step() => Step(1f / 30f);

        /// <summary>
        /// One frame: Time advances by <paramref name="dt"/>, pending key presses become this frame's,
        /// due delayed destroys run, then Start (once, for components not started yet), Update on every
        /// live enabled component (GameObject active) that declares it, then one OnGUI pass the same
        /// way. Components added during the step start next step. An exception thrown by a message is
        /// printed to stderr as one line and the loop goes on.
        /// </summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            RunDelayedDestroys();

            Component[] snapshot = _components.ToArray();
            foreach (Component c in snapshot)
            {
                if (c._started || !Eligible(c)) continue;
                c._started = true;
                Send(c, "Start", null, NoArgs);
            }
            foreach (Component c in snapshot)
                if (Eligible(c)) Send(c, "Update", null, NoArgs);

            ImGui.BeginPass();
            try
            {
                foreach (Component c in snapshot)
                {
                    if (!Eligible(c)) continue;
                    GUI.color = Color.white; // each script's OnGUI starts from the default tint
                    Send(c, "OnGUI", null, NoArgs);
                }
            }
            finally { ImGui.EndPass(); }
            Input.EndFrame();
        }

        /// <summary>Input.GetKeyDown(key) is true during the next Step only.</summary>
        public static void PressKey(KeyCode key) => Input.Press(key);

        /// <summary>In the next OnGUI pass the nth button/toggle whose text contains <paramref name="text"/> reports a click (a toggle flips).</summary>
        public static void QueueClick(string text, int nth = 1) => ImGui.QueueClick(text, nth);

        /// <summary>Clicks queued for the last pass that no button or toggle matched: the text, then " N" when N &gt; 1.</summary>
        public static IReadOnlyList<string> MissedClicks => ImGui.MissedClicks;

        /// <summary>The <paramref name="field"/>th (1-based) text field drawn in the next pass returns <paramref name="text"/>.</summary>
        public static void QueueText(int field, string text) => ImGui.QueueText(field, text);

        /// <summary>What the last OnGUI pass drew, in order: label → text; button → [text]; toggle → [x] text / [ ] text; text field → {N: value}.</summary>
        public static IReadOnlyList<string> Screen => ImGui.LastScreen;

        /// <summary>Calls OnApplicationFocus(focus) on every live component that declares it.</summary>
        public static void SendFocus(bool focus)
        {
            var args = new object[] { focus };
            foreach (Component c in _components.ToArray())
                if (Live(c)) Send(c, "OnApplicationFocus", new[] { typeof(bool) }, args);
        }

        /// <summary>Calls OnApplicationQuit on every live component that declares it.</summary>
        public static void SendQuit()
        {
            foreach (Component c in _components.ToArray())
                if (Live(c)) Send(c, "OnApplicationQuit", null, NoArgs);
        }

        /// <summary>
        /// For tests: destroys every GameObject and component (no OnDestroy), clears the queues,
        /// the screen, the Resources registrations and delayed destroys, and puts Input, Cursor and
        /// GUI state back to their defaults. Time keeps running, as it does in a real process.
        /// </summary>
        public static void Reset()
        {
            foreach (Component c in _components.ToArray()) c.DestroyNow(false);
            foreach (GameObject go in _gameObjects.ToArray()) go.DestroyNow(false);
            _components.Clear();
            _gameObjects.Clear();
            _destroyLater.Clear();
            Resources.Clear();
            Input.ResetState();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            ImGui.ResetState();
        }

        // ------------------------------------------------------------------ internals

        internal static void RegisterComponent(Component c) => _components.Add(c);
        internal static void UnregisterComponent(Component c) => _components.Remove(c);
        internal static void RegisterGameObject(GameObject go) => _gameObjects.Add(go);
        internal static void UnregisterGameObject(GameObject go) => _gameObjects.Remove(go);
        internal static void DestroyLater(Object obj, float at) => _destroyLater.Add((obj, at));

        internal static void SendAwake(Component c) => Send(c, "Awake", null, NoArgs);
        internal static void SendMessage(Component c, string method) => Send(c, method, null, NoArgs);

        /// <summary>Live scene objects of type T (GameObjects or components), in creation order; assets excluded.</summary>
        internal static IEnumerable<T> SceneObjects<T>(bool includeInactive) where T : Object
        {
            if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object))
                foreach (GameObject go in _gameObjects.ToArray())
                    if (!go._destroyed && !go._isAsset && (includeInactive || go.activeInHierarchy) && go is T t) yield return t;
            if (typeof(T) == typeof(GameObject)) yield break;
            foreach (Component c in _components.ToArray())
            {
                if (c._destroyed || c.gameObject == null || c.gameObject._isAsset) continue;
                if (!includeInactive && (!c.gameObject.activeInHierarchy || (c is Behaviour b && !b.enabled))) continue;
                if (c is T t) yield return t;
            }
        }

        private static bool Live(Component c) => !c._destroyed && c.gameObject != null && !c.gameObject._isAsset;

        private static bool Eligible(Component c) =>
            Live(c) && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);

        private static void RunDelayedDestroys()
        {
            if (_destroyLater.Count == 0) return;
            foreach (var entry in _destroyLater.ToArray())
            {
                if (entry.at > Time.time) continue;
                _destroyLater.Remove(entry);
                Object.Destroy(entry.obj);
            }
        }

        /// <summary>The most derived method of that name and parameter list, any visibility, cached per type.</summary>
        private static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            var key = (type, name);
            lock (_methods)
            {
                if (_methods.TryGetValue(key, out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, parameters ?? Type.EmptyTypes, null);
                    if (found != null) break;
                }
                _methods[key] = found;
                return found;
            }
        }

        private static void Send(Component c, string method, Type[] parameters, object[] args)
        {
            MethodInfo mi = Find(c.GetType(), method, parameters);
            if (mi == null) return;
            try { mi.Invoke(c, args); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Exception inner = e.InnerException;
                string msg = (inner.GetType().Name + ": " + inner.Message).Replace('\r', ' ').Replace('\n', ' ');
                Console.Error.WriteLine("[Error  : Unity Log] " + msg + " (in " + c.GetType().Name + "." + method + ")");
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        /// <summary>Scales time and deltaTime (not the unscaled ones).</summary>
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        /// <summary>True during the one frame after the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) { lock (_pending) return _down.Contains(key); }

        internal static void Press(KeyCode key) { lock (_pending) _pending.Add(key); }
        internal static void BeginFrame()
        {
            lock (_pending) { _down.Clear(); _down.UnionWith(_pending); _pending.Clear(); }
        }
        internal static void EndFrame() { lock (_pending) _down.Clear(); }
        internal static void ResetState() { lock (_pending) { _pending.Clear(); _down.Clear(); } }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106,
        K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116,
        U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287,
        F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static int maxTextureSize => 16384;
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }
}
