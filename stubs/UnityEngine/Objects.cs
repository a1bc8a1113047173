// Stand-in for the Unity engine (UnityEngine): the object model — Object (with Unity's "fake null"
// for destroyed objects), GameObject, Component, Behaviour, MonoBehaviour, Transform, Rigidbody,
// Camera, HideFlags, Resources (plus the stand-in-only Resources.Register) and Debug.
// Everything lives in one scene; AddComponent runs Awake at once; Destroy is immediate (OnDestroy,
// then the object reads as null). Objects handed to Resources.Register are assets, as prefabs are
// in Unity: they are not in the player loop and FindObjectsOfType does not see them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Each GameObject registers itself with EngineLoop when built and owns a component list that
    /// starts with its Transform. Lookups walk that list and the Transform's child list. Destroying
    /// a GameObject destroys its children first, then its components in reverse order, then unlinks
    /// it. Resources keeps a list of registered paths that LoadAll filters by folder.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _instanceId = System.Threading.Interlocked.Decrement(ref _nextId); // runtime ids are negative, as in Unity
        private string _name = "";
        internal bool _destroyed;
        internal bool _dontDestroyOnLoad;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _instanceId;

        // ---- fake null: a destroyed object compares equal to null and converts to false
        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull && yNull) return ReferenceEquals(x, null) || ReferenceEquals(y, null) || ReferenceEquals(x, y);
            if (xNull || yNull) return false;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            return other is Object o && this == o;
        }
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- lifetime
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow(true);
        }
        /// <summary>Destroys after <paramref name="t"/> seconds of engine time.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t <= 0f) { Destroy(obj); return; }
            EngineLoop.DestroyLater(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNull(target)) return;
            // There is one scene and it is never unloaded; only the mark is kept.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go._dontDestroyOnLoad = true;
            target._dontDestroyOnLoad = true;
        }
        /// <summary>Marks the object destroyed; GameObject and Component add OnDestroy and unlinking.</summary>
        internal virtual void DestroyNow(bool sendOnDestroy) { _destroyed = true; }

        // ---- cloning
        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Transform t = (original as GameObject)?.transform ?? (original as Component)?.transform;
            return Instantiate(original, t != null ? t.position : Vector3.zero, t != null ? t.rotation : Quaternion.identity);
        }

        /// <summary>
        /// A GameObject or Component: a new GameObject with the original's name (no "(Clone)"), a new
        /// component of each of the original's component types (new instances: no field values are
        /// copied), then Awake on each; transform at position/rotation. Returns the matching object.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) throw new NotSupportedException("The engine stand-in instantiates GameObjects and components only.");
            // Only the original's own components are copied; child GameObjects are not cloned,
            // whereas Unity instantiates the whole hierarchy. A disabled Behaviour's clone starts
            // enabled, while Unity copies the enabled state.
            var clone = new GameObject(srcGo.name);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [srcGo] = clone, [srcGo.transform] = clone.transform };
            var made = new List<Component>();
            foreach (Component c in srcGo.ComponentList.ToArray())
            {
                if (c is Transform || IsNull(c)) continue;
                Component n = clone.CreateComponent(c.GetType());
                map[c] = n;
                made.Add(n);
            }
            clone._active = srcGo._active;
            foreach (Component n in made) EngineLoop.SendAwake(n);
            if (original is GameObject) return (T)(Object)clone;
            return map.TryGetValue(original, out Object mine) ? (T)mine : null;
        }

        // ---- finding
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T o in EngineLoop.SceneObjects<T>(false)) return o;
            return null;
        }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (T o in EngineLoop.SceneObjects<T>(includeInactive)) return o;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => new List<T>(EngineLoop.SceneObjects<T>(false)).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => new List<T>(EngineLoop.SceneObjects<T>(includeInactive)).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        internal bool _active = true;
        internal bool _isAsset;
        private readonly Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = new Transform();
            _transform._gameObject = this;
            ComponentList.Add(_transform);
            EngineLoop.RegisterGameObject(this);
            if (components != null) foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the affected
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        /// <summary>First live, active GameObject with that name.</summary>
        public static GameObject Find(string name)
        {
            // The whole name is compared, while Unity's GameObject.Find also takes a '/'-separated
            // path.
            foreach (GameObject go in EngineLoop.SceneObjects<GameObject>(false)) if (go.name == name) return go;
            return null;
        }

        // ---- components
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (componentType == typeof(Transform)) return _transform;
            Component c = CreateComponent(componentType);
            EngineLoop.SendAwake(c);
            return c;
        }

        internal Component CreateComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a concrete Component type");
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, nonPublic: true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { throw e.InnerException; }
            c._gameObject = this;
            ComponentList.Add(c);
            EngineLoop.RegisterComponent(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in ComponentList) if (!IsNull(c) && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in ComponentList) if (!IsNull(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in ComponentList) if (!IsNull(c) && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in _transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }
        private void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (Transform child in _transform.Children) child.gameObject.CollectInChildren(list, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive GameObjects on the parent chain are searched too, unlike Unity's
            // parameterless GetComponentInParent, which skips them.
            for (Transform t = _transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow(bool sendOnDestroy)
        {
            if (_destroyed) return;
            foreach (Transform child in new List<Transform>(_transform.Children)) child.gameObject.DestroyNow(sendOnDestroy);
            for (int i = ComponentList.Count - 1; i >= 0; i--)
            {
                Component c = ComponentList[i];
                if (c is Transform) continue;
                c.DestroyNow(sendOnDestroy);
            }
            _destroyed = true;
            _transform._destroyed = true;
            _transform.SetParent(null);
            EngineLoop.UnregisterGameObject(this);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _started;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => _gameObject != null ? _gameObject.GetComponent<T>() : default;
        public Component GetComponent(Type type) => _gameObject?.GetComponent(type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _gameObject != null ? _gameObject.GetComponents<T>() : new T[0];
        public T GetComponentInChildren<T>() => _gameObject != null ? _gameObject.GetComponentInChildren<T>() : default;
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject != null ? _gameObject.GetComponentInChildren<T>(includeInactive) : default;
        public T[] GetComponentsInChildren<T>() => _gameObject != null ? _gameObject.GetComponentsInChildren<T>() : new T[0];
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject != null ? _gameObject.GetComponentsInChildren<T>(includeInactive) : new T[0];
        public T GetComponentInParent<T>() => _gameObject != null ? _gameObject.GetComponentInParent<T>() : default;

        internal override void DestroyNow(bool sendOnDestroy)
        {
            // Destroying a Transform is silently ignored here, while Unity refuses it and logs an
            // error.
            if (_destroyed || this is Transform) return;
            if (sendOnDestroy) EngineLoop.SendMessage(this, "OnDestroy");
            _destroyed = true;
            _gameObject?.ComponentList.Remove(this);
            EngineLoop.UnregisterComponent(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property: setting it calls no OnEnable or OnDisable, as Unity does.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !_destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Position and rotation, world and local, with a parent chain (no scale).</summary>
    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>Direct child by name.</summary>
        public Transform Find(string n)
        {
            // Only a direct child's exact name matches, while Unity's Transform.Find also accepts
            // a '/'-separated path to deeper descendants.
            foreach (Transform c in Children) if (c.name == n) return c;
            return null;
        }
    }

    /// <summary>
    /// AddForce applies force / mass at once, like Unity's ForceMode.Impulse rather than its
    /// default ForceMode.Force, which scales by the fixed time step. It also moves kinematic
    /// bodies, which Unity leaves untouched.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>An instantaneous velocity change of force / mass (no physics step runs here).</summary>
        public void AddForce(Vector3 force) { linearVelocity += force / (mass > 0f ? mass : 1f); }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first live, enabled camera on an active GameObject (tags do not exist here).</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in EngineLoop.SceneObjects<Camera>(false)) if (c.enabled) return c;
                return null;
            }
        }
    }

    public static class Resources
    {
        private static readonly List<(string path, Object obj)> _registered = new List<(string, Object)>();

        /// <summary>
        /// Stand-in only: registers an asset under a Resources path (what the game's build would
        /// ship). A registered GameObject becomes an asset: out of the player loop and of
        /// FindObjectsOfType, like a prefab.
        /// </summary>
        public static void Register(string path, Object obj)
        {
            if (Object.IsNull(obj)) throw new ArgumentNullException(nameof(obj));
            _registered.Add((Norm(path), obj));
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go._isAsset = true;
        }

        /// <summary>
        /// Every registered object of type T under <paramref name="path"/> (that folder or below).
        /// For a registered GameObject, T may be a component type: its component is returned.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string p = Norm(path);
            var list = new List<T>();
            foreach (var (rp, obj) in _registered)
            {
                if (Object.IsNull(obj)) continue;
                if (p.Length > 0 && rp != p && !rp.StartsWith(p + "/", StringComparison.Ordinal)) continue;
                if (obj is T t) { list.Add(t); continue; }
                GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
                if (go != null && typeof(Component).IsAssignableFrom(typeof(T)))
                {
                    T c = go.GetComponent<T>();
                    if (c != null && !list.Contains(c)) list.Add(c);
                }
            }
            return list.ToArray();
        }
        public static Object[] LoadAll(string path) => LoadAll<Object>(path);

        internal static void Clear() => _registered.Clear();
        private static string Norm(string path) => (path ?? "").Replace('\\', '/').Trim('/');
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error  : Unity Log] " + message);
        /// <summary>
        /// Only the type name and message are written, with no stack trace, while Unity logs the
        /// full exception.
        /// </summary>
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Error  : Unity Log] " + exception?.GetType().Name + ": " + exception?.Message);
    }
}
