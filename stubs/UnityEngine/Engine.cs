// Stand-in for Unity's player loop, Time, Input, Debug, Application and Screen. `Engine` is the stand-in's
// own handle (not a Unity type): the example and the tests step frames with it and set the input a frame
// reads. Each frame: the input and Steam's callbacks, Start for new behaviours, Update, LateUpdate, then the
// frame's Destroy calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives this stub's frame loop: Step advances Time, snapshots Input, pumps Rewired and Steam,
    /// then sends messages by reflection to behaviours drawn from the shared objects list, and
    /// Reconcile and Wake send Awake, OnEnable and OnDisable after activation changes; each message
    /// lookup is cached per type and name.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown out of Unity messages; Unity logs them and goes on, so does this.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            Rewired.ReInput.BeginFrame();
            Steamworks.SteamAPI.RunCallbacks();
            foreach (MonoBehaviour b in LiveBehaviours())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                Send(b, "Start");
            }
            // No FixedUpdate is ever sent in this stub, unlike Unity, which calls it at
            // fixedDeltaTime steps.
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.isActiveAndEnabled && !b.destroyed) Send(b, "Update");
            foreach (MonoBehaviour b in LiveBehaviours()) if (b.isActiveAndEnabled && !b.destroyed) Send(b, "LateUpdate");
            FlushDestroyed();
        }

        /// <summary>Runs <paramref name="count"/> frames.</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Step(deltaTime);
        }

        /// <summary>What Application.Quit leads to: OnApplicationQuit on every live behaviour.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in LiveBehaviours()) Send(b, "OnApplicationQuit");
            Application.isQuitting = true;
        }

        public static void FlushDestroyed()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) if (!o.destroyed) o.DestroyNow();
            }
        }

        private static List<MonoBehaviour> LiveBehaviours() =>
            objects.ToArray().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.awoken && b.enabled).ToList();

        internal static IEnumerable<Object> Live(bool includeInactive) =>
            objects.ToArray().Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => new Object[] { g }.Concat(g.components.Where(c => !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled))));

        /// <summary>Behaviours of a hierarchy that are awake, enabled and active now.</summary>
        internal static HashSet<Behaviour> ActiveBehaviours(GameObject root) =>
            new HashSet<Behaviour>(root.Walk(false).SelectMany(g => g.components.OfType<Behaviour>())
                .Where(b => b.enabled && (!(b is MonoBehaviour m) || m.awoken)));

        /// <summary>After an activation change: Awake for behaviours active for the first time, and
        /// OnEnable / OnDisable for those whose state changed.</summary>
        internal static void Reconcile(GameObject root, HashSet<Behaviour> before)
        {
            var now = ActiveBehaviours(root);
            foreach (Behaviour b in before) if (!now.Contains(b) && !b.destroyed) Send(b, "OnDisable");
            foreach (GameObject g in root.Walk(false).ToList())
                foreach (Component c in g.components.ToArray())
                {
                    if (c is MonoBehaviour m && !m.awoken) Wake(c);
                    else if (c is Behaviour b && b.enabled && !before.Contains(b)) Send(b, "OnEnable");
                }
        }

        /// <summary>Awake, then OnEnable when enabled, for a component whose object is active.</summary>
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour m) || m.awoken || c.destroyed) return;
            m.awoken = true;
            Send(m, "Awake");
            if (m.enabled && !m.destroyed && m.gameObject.activeInHierarchy) Send(m, "OnEnable");
        }

        internal static void Send(Component target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Exceptions.Add(e.InnerException);
                Debug.LogException(e.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message), out MethodInfo m)) return m;
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[(type, message)] = m;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        /// <summary>
        /// smoothDeltaTime is just deltaTime here, unlike Unity, which smooths it over frames, and
        /// realtimeSinceStartup below advances only by stepped frame time, not by wall-clock time.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    /// <summary>The keys and mouse a run holds; Set* are the stand-in's own calls for the run.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> previous = new HashSet<KeyCode>();
        private static HashSet<KeyCode> frameHeld = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static string inputString { get; private set; } = "";
        public static bool mousePresent => true;
        public static bool anyKey => frameHeld.Count > 0;
        public static bool anyKeyDown => frameHeld.Any(k => !previous.Contains(k));

        public static void SetKey(KeyCode key, bool down) { if (down) held.Add(key); else held.Remove(key); }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetMousePosition(Vector3 position) => mousePosition = position;
        public static void SetScroll(Vector2 delta) => mouseScrollDelta = delta;
        public static void SetAxis(string name, float value) => axes[name] = value;
        public static void ReleaseAll() { held.Clear(); axes.Clear(); }

        internal static void BeginFrame()
        {
            previous = frameHeld;
            frameHeld = new HashSet<KeyCode>(held);
        }

        public static bool GetKey(KeyCode key) => frameHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => frameHeld.Contains(key) && !previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !frameHeld.Contains(key) && previous.Contains(key);
        /// <summary>
        /// A name that is not a KeyCode member gives false in this stub, unlike Unity, which throws
        /// ArgumentException.
        /// </summary>
        public static bool GetKey(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKey(k);
        public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode k) && GetKeyDown(k);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis never set reads 0 here and values come back unsmoothed, so GetAxisRaw matches
        /// GetAxis; Unity smooths GetAxis and throws for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string name) => axes.TryGetValue(name, out float v) ? v : 0f;
        public static float GetAxisRaw(string name) => GetAxis(name);
        /// <summary>
        /// Virtual buttons always read false in this stub, unlike Unity, which reports the
        /// configured button.
        /// </summary>
        public static bool GetButton(string name) => false;
        public static bool GetButtonDown(string name) => false;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity:Warning] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.WriteLine("[Unity:Error] " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.WriteLine("[Unity:Exception] " + exception);
        public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13, WindowsEditor = 7 }
    public enum SystemLanguage { English = 10, German = 15, French = 14, Russian = 30, Spanish = 34, Unknown = 43 }

    public static class Application
    {
        public static bool isQuitting { get; internal set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused { get; set; } = true;
        public static string dataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(Environment.CurrentDirectory, "Saves");
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static int targetFrameRate { get; set; } = 60;

        /// <summary>The URLs a run asked to open, in order; nothing is opened.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) => OpenedUrls.Add(url);
        public static void Quit() => Engine.Quit();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        /// <summary>
        /// Screen.dpi is fixed at 96 here, unlike Unity, which reports the display's value.
        /// </summary>
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }
}
