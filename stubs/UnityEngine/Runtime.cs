// Stand-in for the Unity engine's Time, Input, Debug, Resources, scenes, events and attributes:
// what the plugins call, with a fixed frame step so runs repeat. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>
        /// Time moves only when the host calls this with its fixed step, so realtimeSinceStartup
        /// advances by that step just as unscaledTime does, unlike Unity, where it follows the wall
        /// clock whether or not frames run.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            time += deltaTime;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    // Holds one frame's input; the host sets it before the frame and it clears after.
    public static class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        static readonly HashSet<string> _buttonsDown = new HashSet<string>();
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) => _held.Contains(key) || _down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        /// <summary>
        /// GetButtonDown and GetAxisRaw accept any name and give false or 0 when it was not set
        /// this frame, unlike Unity, which throws an ArgumentException for a button or axis its
        /// input manager does not define.
        /// </summary>
        public static bool GetButtonDown(string buttonName) => _buttonsDown.Contains(buttonName);
        public static float GetAxisRaw(string axisName) => _axes.TryGetValue(axisName, out float v) ? v : 0f;

        public static void SetKeys(IEnumerable<KeyCode> held, KeyCode pressed)
        {
            foreach (KeyCode k in held) _held.Add(k);
            _down.Add(pressed);
        }

        public static void PressButton(string buttonName) => _buttonsDown.Add(buttonName);
        public static void SetAxis(string axisName, float value) => _axes[axisName] = value;

        internal static void EndFrame()
        {
            _held.Clear();
            _down.Clear();
            _buttonsDown.Clear();
            _axes.Clear();
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    // Prints in BepInEx's console form, source "Unity Log".
    public static class Debug
    {
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);

        static void Write(string level, object message) => Console.WriteLine($"[{level,-7}:{"Unity Log",10}] {message}");
    }

    public static class Resources
    {
        // Every live object of the type: assets, inactive objects and components included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o).ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(o => type.IsInstanceOfType(o) && o).ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int _handle;
        internal string _name;

        public int handle => _handle;
        public string name => _name;
        public bool IsValid() => _handle != 0;

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object obj) => obj is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        static int _nextHandle = 2;
        static Scene _active = new Scene { _handle = 1, _name = "Boot" };
        internal static readonly Scene DontDestroyScene = new Scene { _handle = -1, _name = "DontDestroyOnLoad" };

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);

        internal static void Activate(string name)
        {
            Scene old = _active;
            _active = new Scene { _handle = _nextHandle++, _name = name };
            activeSceneChanged?.Invoke(old, _active);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
