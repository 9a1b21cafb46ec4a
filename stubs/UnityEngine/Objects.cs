// Stand-in for Unity's object model (Object, GameObject, Component, Transform, MonoBehaviour, Camera, Debug, ...),
// written for this project: only what the plugin, the game stand-in and the host call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, NotEditable = 8, DontSave = 52, HideAndDontSave = 61 }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int _lastId;
        // Every live GameObject and Component, in creation order (the frame loop and the finds walk these).
        internal static readonly List<GameObject> AllObjects = new List<GameObject>();
        internal static readonly List<Component> AllComponents = new List<Component>();
        internal static readonly List<Object> PendingDestroys = new List<Object>();

        readonly int _id = ++_lastId;
        string _name = "";
        internal bool _destroyed, _dying;

        public HideFlags hideFlags { get; set; }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => _name;
        internal virtual void SetName(string value) => _name = value ?? "";
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool Alive(Object o) => (object)o != null && !o._destroyed;

        // A destroyed object compares equal to null, as in Unity; ?. and ?? still see the reference.
        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null) return !Alive(b);
            if ((object)b == null) return !Alive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj._dying) return;
            // Unity always puts off destruction until the end of the current frame's update; this
            // stub destroys at once when Frames.Running is false and only queues the object while
            // a frame runs.
            if (!Frames.Running) DestroyNow(obj);
            else if (!PendingDestroys.Contains(obj)) PendingDestroys.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.Kill();
            else obj._destroyed = true;
        }

        internal static void FlushDestroys()
        {
            while (PendingDestroys.Count > 0)
            {
                Object o = PendingDestroys[0];
                PendingDestroys.RemoveAt(0);
                if (Alive(o) && !o._dying) DestroyNow(o);
            }
        }

        // Marks the root of the object's hierarchy; SceneManager.LoadScene keeps marked roots.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Alive(go)) go.transform.root.gameObject._keepOnLoad = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] found = FindObjectsByType<T>(FindObjectsSortMode.None);
            return found.Length > 0 ? found[0] : null;
        }

        // Live components (and GameObjects) on active objects; the lists are in creation order, which is id order.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored, so both modes give creation order here; in Unity, InstanceID
            // sorts by instance id and None leaves the order unspecified.
            var found = new List<T>();
            if (typeof(T).IsAssignableFrom(typeof(GameObject)))
                foreach (GameObject go in AllObjects)
                    if (Alive(go) && go.activeInHierarchy && go is T t) found.Add(t);
            foreach (Component c in AllComponents)
                if (c is T t && Alive(c) && c.gameObject.activeInHierarchy) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject Building;   // lets a component's constructor see its object
        internal readonly List<Component> _components = new List<Component>();
        internal bool _keepOnLoad;
        bool _activeSelf = true;
        int _layer;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AllObjects.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public int layer { get => _layer; set => _layer = value >= 0 && value < 32 ? value : throw new ArgumentException("layer must be 0..31"); }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (activeInHierarchy) WakeTree();
        }

        // Awake runs once a component's object is active (at once when added to an active object).
        internal void WakeTree()
        {
            if (!Alive(this) || !activeInHierarchy) return;
            foreach (Component c in _components.ToArray())
                if (!c._awoken && Alive(c)) { c._awoken = true; if (c is MonoBehaviour) Messages.Call(c, "Awake"); }
            foreach (Transform child in transform._children.ToArray()) child.gameObject.WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (!typeof(Component).IsAssignableFrom(componentType) || typeof(Transform).IsAssignableFrom(componentType))
                throw new ArgumentException("AddComponent: cannot add " + componentType);
            // Canvases and graphics live on RectTransforms; Unity swaps the plain Transform for one.
            if ((componentType == typeof(Canvas) || typeof(UI.Graphic).IsAssignableFrom(componentType)) && !(transform is RectTransform))
                transform.BecomeRect();
            if (typeof(UI.Graphic).IsAssignableFrom(componentType) && GetComponent<CanvasRenderer>() == null)
                Attach(typeof(CanvasRenderer));
            Component c = Attach(componentType);
            WakeTree();
            return c;
        }

        internal Component Attach(Type type)
        {
            GameObject before = Building;
            Building = this;
            Component c;
            // Activator runs the whole constructor chain (BepInEx's plugin base reads its attributes there).
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Building = before; }
            c._gameObject = this;
            _components.Add(c);
            AllComponents.Add(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T t && Alive(c)) return t;
            return default;
        }

        internal T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components) if (c is T t && Alive(c)) list.Add(t);
            return list.ToArray();
        }

        // Self first, then children depth first; inactive objects are skipped unless asked for.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform._children.Count; i++)
                found = transform._children[i].gameObject.GetComponentInChildren<T>(includeInactive);
            return found;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            T found = default;
            for (Transform t = transform; found == null && t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found = t.gameObject.GetComponent<T>();
            return found;
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (Component c in _components.ToArray())
                    if (c is MonoBehaviour && Alive(c) && Messages.Send(c, methodName, value)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        internal void Kill()
        {
            var tree = new List<GameObject>();
            Collect(tree);
            foreach (GameObject go in tree) go._dying = true;
            foreach (GameObject go in tree)
                foreach (Component c in go._components.ToArray())
                    if (c._awoken && c is MonoBehaviour && !c._destroyed) Messages.Call(c, "OnDestroy");
            transform.parent?._children.Remove(transform);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go._components) { c._destroyed = true; AllComponents.Remove(c); }
                go._destroyed = true;
                AllObjects.Remove(go);
            }
        }

        void Collect(List<GameObject> into)
        {
            into.Add(this);
            foreach (Transform child in transform._children) child.gameObject.Collect(into);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject = GameObject.Building;
        internal bool _awoken;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        internal override string GetName() => _gameObject != null ? _gameObject.name : base.GetName();
        internal override void SetName(string value) { if (_gameObject != null) _gameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => _gameObject.SendMessage(methodName, value, options);

        internal void Kill()
        {
            if (this is Transform) { Debug.LogError("Can't destroy the Transform of " + name + "; destroy its GameObject."); return; }
            _dying = true;
            if (_awoken && this is MonoBehaviour) Messages.Call(this, "OnDestroy");
            _gameObject._components.Remove(this);
            AllComponents.Remove(this);
            _destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && Alive(this) && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Messages.Call(so, "Awake");
            return so;
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }

        // No scale: world = parent.position + parent.rotation * local.
        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _parent.rotation * _localPosition;
            set => _localPosition = _parent == null ? value : Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == _parent) return;
            for (Transform t = parent; t != null; t = t._parent)
                if (t == this) { Debug.LogError("SetParent: a transform cannot be its own ancestor"); return; }
            Vector3 p = position;
            Quaternion r = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
            gameObject.WakeTree();
        }

        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Replaces this Transform on its object with a RectTransform in the same place of the hierarchy.
        internal void BecomeRect()
        {
            GameObject go = gameObject;
            var rt = new RectTransform { _gameObject = go, _parent = _parent, _children = _children };
            rt._localPosition = _localPosition;
            rt._localRotation = _localRotation;
            rt._awoken = _awoken;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = rt;
            foreach (Transform child in _children) child._parent = rt;
            go._components[0] = rt;
            AllComponents[AllComponents.IndexOf(this)] = rt;
            _destroyed = true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity returns the first enabled camera tagged MainCamera; this stub checks no tag and
        /// takes the first enabled camera on an active object, in creation order.
        /// </summary>
        public static Camera main => Array.Find(FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.enabled);
    }

    public sealed class Coroutine { }

    public static class Debug
    {
        // The host listens here to print the log; without a listener lines go to the console.
        public static event Action<string> Written;

        public static void Log(object message) => Write(Text(message));
        /// <summary>
        /// Unity leaves the message text as given and marks warnings and errors by log type; this
        /// stub has a single text line, so it prefixes "Warning: " or "Error: " to it.
        /// </summary>
        public static void LogWarning(object message) => Write("Warning: " + Text(message));
        public static void LogError(object message) => Write("Error: " + Text(message));

        static string Text(object message) => message == null ? "Null" : message.ToString();

        static void Write(string line) { if (Written != null) Written(line); else Console.WriteLine(line); }
    }
}
