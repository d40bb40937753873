// Stand-in for the Unity engine's object model: objects, game objects, components and their
// lifecycle messages, enough for the plugins' own code to run. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // equality stays by reference, as collections need
    public class Object
    {
        static int _nextId = 1;
        // Every live object, assets included: what Resources.FindObjectsOfTypeAll sees.
        internal static readonly List<Object> Live = new List<Object>();

        internal bool _destroyed;
        int _id;
        string _name = "";

        public Object()
        {
            _id = _nextId++;
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => (object)o != null && !o._destroyed;

        // The game object an object stands on: itself, or a component's owner.
        static GameObject OwnerOf(Object o) => o as GameObject ?? (o as Component)?.gameObject;

        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            if (!la || !lb) return la == lb;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Takes effect at the end of the frame, or after t seconds of game time.
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Engine.QueueDestroy(obj, t);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = OwnerOf(target);
            if (go == null) return;
            // A child object here carries its whole root hierarchy into the kept scene, while
            // Unity acts only on root objects and logs a warning for a child.
            go.transform.root.gameObject.SetSceneRecursive(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            Object copy = Instantiate(original);
            GameObject go = OwnerOf(copy);
            if (go != null)
            {
                go.transform.position = position;
                go.transform.rotation = rotation;
            }
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.CloneGameObject(go);
            if (original is Component c) return Cloner.CloneGameObject(c.gameObject).GetComponent(c.GetType());
            // Objects other than game objects and components get a shallow copy of every field
            // here, so arrays and lists stay shared with the original, while Unity copies such an
            // object through serialization.
            var copy = (Object)original.MemberwiseClone();
            copy._id = _nextId++;
            copy.name = original.name + "(Clone)";
            Live.Add(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        // Scene objects only (assets are left out), active ones unless asked.
        static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (Object o in Live.ToArray())
            {
                if (!type.IsInstanceOfType(o) || !Alive(o)) continue;
                GameObject go = OwnerOf(o);
                if (go == null || !go.scene.IsValid()) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                found.Add(o);
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Scene _scene;
        bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            _scene = Engine.CreatingAssets ? default : SceneManager.GetActiveScene();
            Engine.AddComponentRaw(this, typeof(Transform));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)_components[0];
        public Scene scene => _scene;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        /// <summary>
        /// A destroyed game object reads as inactive here, while in Unity any use of a destroyed
        /// game object throws.
        /// </summary>
        public bool activeInHierarchy => _activeSelf && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetSceneRecursive(Scene s)
        {
            _scene = s;
            foreach (Transform child in transform._children) child.gameObject.SetSceneRecursive(s);
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActiveChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            Component c = Engine.AddComponentRaw(this, type);
            Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public Component GetComponent(string type) => _components.FirstOrDefault(c => c.GetType().Name == type && c);
        public T[] GetComponents<T>() => _components.Where(c => c is T && c).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(c => type.IsInstanceOfType(c) && c).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(this, type, includeInactive, found);
            return found.ToArray();
        }

        static void Collect(GameObject go, Type type, bool includeInactive, List<Component> found)
        {
            if (!go || (!includeInactive && !go.activeInHierarchy)) return;
            found.AddRange(go.GetComponents(type));
            foreach (Transform child in go.transform._children.ToArray()) Collect(child.gameObject, type, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        // Active game objects in loaded scenes only.
        public static GameObject Find(string name)
            => Engine.SceneObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
            => Engine.SceneObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Only a MeshRenderer with a Standard material is added here, while Unity's primitives
            // also get a MeshFilter holding the shape's mesh and a collider.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? ""; set { if (_gameObject != null) _gameObject.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject != null && _gameObject.activeInHierarchy && Engine.Awakened(this))
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stopped = true; }

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        Transform _parent;
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (p != null && gameObject.scene.handle != p.gameObject.scene.handle) gameObject.SetSceneRecursive(p.gameObject.scene);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool now = gameObject.activeInHierarchy;
            if (was != now) Engine.HierarchyActiveChanged(gameObject, now);
        }

        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
        }

        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    public abstract class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal object Waiting;
        internal float WaitUntil;
        internal bool Realtime;
        internal bool Stopped;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Frames.Push(routine); }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    // The wait starts when first asked and restarts once over, so one instance can be yielded again.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _time;
        float _until = -1f;

        public WaitForSecondsRealtime(float time) { _time = time; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + _time;
                bool wait = Time.realtimeSinceStartup < _until;
                if (!wait) _until = -1f;
                return wait;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress is only 0 or 1 here, while Unity reports values in between as an operation
        /// runs.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
    }
}
