// Stand-in for the Unity engine's player loop: the frame, time, input, lifecycle messages,
// coroutines, Invoke and deferred Destroy. The host drives it one frame at a time. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Runs one frame per Step: it advances the clock, sends Start to awake behaviours not yet
    /// started, moves rigid bodies, sends Update, runs due Invokes and coroutines, sends
    /// LateUpdate, then performs due destroys. Shared sets record which components got Awake and
    /// Start, so each of those is sent once. Asset objects, which are in no valid scene, are
    /// skipped throughout.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Every Step advances time by exactly this, unlike Unity, where the frame time varies.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        // While set, new game objects are assets: in no scene, never updated, sent no messages.
        public static bool CreatingAssets;

        static readonly HashSet<Component> _awake = new HashSet<Component>();
        static readonly HashSet<Component> _started = new HashSet<Component>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour owner, string method, float at)> _invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        internal static bool Awakened(Component c) => _awake.Contains(c);

        static bool IsAsset(GameObject go) => !go.scene.IsValid();

        internal static IEnumerable<GameObject> SceneObjects()
            => Object.Live.OfType<GameObject>().Where(g => !g._destroyed && g.scene.IsValid()).ToArray();

        internal static Component AddComponentRaw(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = go;
            go._components.Add(c);
            return c;
        }

        // Awake then OnEnable at once, as AddComponent does on an active object.
        internal static void Awaken(Component c)
        {
            if (IsAsset(c.gameObject) || !c.gameObject.activeInHierarchy || !_awake.Add(c)) return;
            Send(c, "Awake");
            if (c is Behaviour b && b._enabled && !c._destroyed) Send(c, "OnEnable");
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            if (IsAsset(go)) return;
            foreach (Component c in go._components.ToArray())
            {
                if (active)
                {
                    if (!_awake.Contains(c)) Awaken(c);
                    else if (c is Behaviour b && b._enabled) Send(c, "OnEnable");
                }
                else if (_awake.Contains(c))
                {
                    if (c is Behaviour b && b._enabled) Send(c, "OnDisable");
                    StopCoroutines(c as MonoBehaviour);
                }
            }
            foreach (Transform child in go.transform._children.ToArray())
                if (child.gameObject.activeSelf) HierarchyActiveChanged(child.gameObject, active);
        }

        static MethodInfo FindMethod(Type type, string name)
        {
            var key = (type, name);
            if (_methods.TryGetValue(key, out MethodInfo mi)) return mi;
            for (Type t = type; t != null && mi == null; t = t.BaseType)
                mi = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
            return _methods[key] = mi;
        }

        // Calls a message method through reflection, so a Harmony patch on it runs too.
        internal static void Send(Component c, string message)
        {
            MethodInfo mi = FindMethod(c.GetType(), message);
            if (mi == null) return;
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        }

        internal static void LogException(Exception e) => Debug.LogError(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);

        public static void Step()
        {
            Time.Advance(FrameTime);

            foreach (Behaviour b in LiveBehaviours())
                if (!_started.Contains(b) && b.isActiveAndEnabled && _awake.Contains(b) && _started.Add(b)) Send(b, "Start");

            // Moves bodies by velocity once per frame, with no gravity, collisions or FixedUpdate
            // message, unlike Unity's fixed-step physics.
            foreach (Rigidbody2D rb in Object.Live.OfType<Rigidbody2D>().ToArray())
                if (rb && rb.simulated && !rb.isKinematic && rb.gameObject.activeInHierarchy && !IsAsset(rb.gameObject))
                    rb.transform.position += (Vector3)(rb.velocity * Time.deltaTime);

            foreach (Behaviour b in LiveBehaviours())
                if (b && b.isActiveAndEnabled && _started.Contains(b)) Send(b, "Update");

            RunInvokes();
            RunCoroutines();

            foreach (Behaviour b in LiveBehaviours())
                if (b && b.isActiveAndEnabled && _started.Contains(b)) Send(b, "LateUpdate");

            RunDestroyQueue();
            Input.EndFrame();
        }

        static Behaviour[] LiveBehaviours() => Object.Live.OfType<MonoBehaviour>().Where(b => !b._destroyed && !IsAsset(b.gameObject)).ToArray();

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (!owner.gameObject.activeInHierarchy) return co;
            _coroutines.Add(co);
            Advance(co);
            return co;
        }

        static void StopCoroutines(MonoBehaviour owner)
        {
            if (owner == null) return;
            foreach (Coroutine co in _coroutines)
                if (ReferenceEquals(co.Owner, owner)) co.Stopped = true;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                if (co.Stopped || !co.Owner || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; continue; }
                if (Ready(co)) Advance(co);
            }
            _coroutines.RemoveAll(c => c.Done);
        }

        static bool Ready(Coroutine co)
        {
            switch (co.Waiting)
            {
                case WaitForSeconds _: return Time.time >= co.WaitUntil;
                case Coroutine inner: return inner.Done;
                case AsyncOperation op: return op.isDone;
                default: return Time.frameCount >= (int)co.WaitUntil;
            }
        }

        // Runs the routine up to its next yield, entering nested routines at once.
        static void Advance(Coroutine co)
        {
            while (co.Frames.Count > 0)
            {
                IEnumerator top = co.Frames.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { LogException(e); co.Done = true; return; }
                if (!more)
                {
                    co.Frames.Pop();
                    continue;
                }
                object y = top.Current;
                co.Waiting = y;
                switch (y)
                {
                    case WaitForSeconds w:
                        co.WaitUntil = Time.time + w.Seconds;
                        return;
                    case Coroutine _:
                    case AsyncOperation _:
                        return;
                    case IEnumerator nested:
                        co.Frames.Push(nested);
                        continue;
                    default:
                        // Any other yielded value, WaitForEndOfFrame included, resumes in the next
                        // Step, unlike Unity, which resumes WaitForEndOfFrame at the end of the
                        // same frame.
                        co.WaitUntil = Time.frameCount + 1;
                        return;
                }
            }
            co.Done = true;
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float delay)
            => _invokes.Add((owner, method, Time.time + delay));

        // Runs even on a disabled component, as the engine does.
        static void RunInvokes()
        {
            foreach (var inv in _invokes.ToArray())
            {
                if (!inv.owner) { _invokes.Remove(inv); continue; }
                if (Time.time < inv.at) continue;
                _invokes.Remove(inv);
                Send(inv.owner, inv.method);
            }
        }

        // ---- Destroy ----

        internal static void QueueDestroy(Object obj, float delay) => _destroyQueue.Add((obj, Time.time + delay));

        static void RunDestroyQueue()
        {
            foreach (var d in _destroyQueue.ToArray())
            {
                if (d.at > Time.time) continue;
                _destroyQueue.Remove(d);
                if (d.obj) DestroyNow(d.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                bool active = go.activeInHierarchy;
                foreach (Component c in go._components.ToArray()) DestroyComponent(c, active);
                go.transform.parent?._children.Remove(go.transform);
            }
            else if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
                return;
            }
            else if (obj is Component c)
            {
                DestroyComponent(c, c.gameObject.activeInHierarchy);
                c.gameObject._components.Remove(c);
            }
            obj._destroyed = true;
            Object.Live.Remove(obj);
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (_awake.Remove(c))
            {
                if (active && c is Behaviour b && b._enabled) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            _started.Remove(c);
            c._destroyed = true;
            Object.Live.Remove(c);
        }

        // ---- Scenes ----

        // Destroys the active scene's objects (not DontDestroyOnLoad ones), then raises the events.
        internal static void LoadScene(string name)
        {
            Scene old = SceneManager.GetActiveScene();
            // Old objects go at once, within this call, unlike Unity, whose LoadScene finishes in
            // the next frame.
            foreach (GameObject go in SceneObjects())
                if (go && go.scene.handle == old.handle && go.transform.parent == null) DestroyNow(go);
            SceneManager.Activate(name);
        }
    }
}
