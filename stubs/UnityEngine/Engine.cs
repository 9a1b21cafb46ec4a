// Stand-in for Unity's player loop, Time, Input, KeyCode, Screen and SceneManager, written for this project:
// only what the plugin, the game stand-in and the host call. Frames.Run drives the loop by hand.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        public const float FrameTime = 1f / 60f;
        public static bool Running { get; private set; }

        // One frame: time, input latch, Update, LateUpdate, OnGUI, then the destroys queued during the frame.
        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Running = true;
                try
                {
                    Time.Advance();
                    Input.Latch();
                    // Taken now, so components added during the frame start from the next one.
                    List<MonoBehaviour> behaviours = Object.AllComponents.OfType<MonoBehaviour>().ToList();
                    foreach (MonoBehaviour b in behaviours)
                    {
                        if (!Ticks(b)) continue;
                        if (!b._started) { b._started = true; Messages.Call(b, "Start"); }
                        if (Ticks(b)) Messages.Call(b, "Update");
                    }
                    foreach (MonoBehaviour b in behaviours) if (Ticks(b)) Messages.Call(b, "LateUpdate");
                    GUI.BeginFrame();
                    foreach (MonoBehaviour b in behaviours) if (Ticks(b)) Messages.Call(b, "OnGUI");
                    Object.FlushDestroys();
                }
                finally { Running = false; }
            }
        }

        static bool Ticks(MonoBehaviour b) => Object.Alive(b) && b._awoken && b.enabled && b.gameObject.activeInHierarchy;

        // Destroys every object and puts time, input, screen, scene and GUI back to their start.
        public static void Reset()
        {
            Running = false;
            Object.PendingDestroys.Clear();
            foreach (GameObject go in Object.AllObjects.ToArray())
                if (Object.Alive(go) && !go._dying && go.transform.parent == null) Object.DestroyNow(go);
            Object.AllObjects.Clear();
            Object.AllComponents.Clear();
            Time.Reset(); Input.Reset(); Screen.Reset(); SceneManagement.SceneManager.Reset(); GUI.Reset();
        }
    }

    // Unity's messages: found by name on the type and its bases at any access level, cached per type.
    internal static class Messages
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo[]> Cache = new Dictionary<(Type, string), MethodInfo[]>();

        static MethodInfo[] Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo[] found)) return found;
            var list = new List<MethodInfo>();
            for (Type t = type; t != null && list.Count == 0; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(Any))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) list.Add(m);
            list.Sort((a, b) => a.GetParameters().Length - b.GetParameters().Length);
            return Cache[(type, name)] = list.ToArray();
        }

        internal static void Call(Object target, string name) => Send(target, name, null, false);

        // Calls the method taking no parameter, or one the value fits; false when there is none.
        internal static bool Send(Object target, string name, object value, bool withValue = true)
        {
            foreach (MethodInfo m in Find(target.GetType(), name))
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 1 && !(withValue && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))))
                    continue;
                try { m.Invoke(target, ps.Length == 0 ? null : new[] { value }); }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException ?? e); }
                return true;
            }
            return false;
        }
    }

    public static class Time
    {
        static double _time, _unscaled;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime => Frames.FrameTime * timeScale;
        public static float unscaledDeltaTime => Frames.FrameTime;
        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float unscaledTime => (float)_unscaled;
        // The simulated clock, so runs are repeatable.

        internal static void Advance() { frameCount++; _time += deltaTime; _unscaled += unscaledDeltaTime; }
        internal static void Reset() { frameCount = 0; _time = _unscaled = 0; timeScale = 1f; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Was = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        static Vector2 _mouse;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition => new Vector3(_mouse.x, _mouse.y, 0f);

        // For the host: the state takes effect on the next frame's latch (held keys read at once).
        public static void SetKey(KeyCode key, bool down) { if (down) Held.Add(key); else Held.Remove(key); }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetMouse(Vector2 bottomLeftPixels) => _mouse = bottomLeftPixels;

        // Down: held now but not at the last latch.
        internal static void Latch()
        {
            Down.Clear();
            foreach (KeyCode k in Held) if (!Was.Contains(k)) Down.Add(k);
            Was.Clear();
            Was.UnionWith(Held);
        }

        internal static void Reset() { Held.Clear(); Was.Clear(); Down.Clear(); _mouse = default; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; private set; } = true;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreen = fullscreen;
        }

        internal static void Reset() => SetResolution(1920, 1080, true);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active = Make(0);

        static Scene Make(int index) => new Scene { buildIndex = index, name = "Scene " + index };

        public static Scene GetActiveScene() => _active;

        // Destroys every root not kept by DontDestroyOnLoad (at the end of the frame when inside one).
        public static void LoadScene(int sceneBuildIndex)
        {
            foreach (GameObject go in Object.AllObjects.ToArray())
                if (go.transform.parent == null && !go._keepOnLoad) Object.Destroy(go);
            _active = Make(sceneBuildIndex);
        }

        internal static void Reset() => _active = Make(0);
    }
}
