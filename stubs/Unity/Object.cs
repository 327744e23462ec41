// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public struct EntityId
    {
        internal readonly int id;
        internal EntityId(int id) { this.id = id; }
        public override int GetHashCode() => id;
        public override bool Equals(object o) => o is EntityId e && e.id == id;
    }

    public class Object
    {
        static int next;
        internal int id = ++next;
        internal bool destroyed;
        string objectName = "";
        public string name
        {
            get => this is Component c ? c.gameObject?.name : objectName;
            set { if (this is Component c) c.gameObject.name = value; else objectName = value; }
        }
        public EntityId GetEntityId() => new(id);
        public static implicit operator bool(Object exists) => exists is { destroyed: false };
        public static bool operator ==(Object x, Object y) { bool a = x, b = y; return a || b ? ReferenceEquals(x, y) : true; }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0);
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.doomed.Add((obj, Time.time + t)); }

        public static T[] FindObjectsByType<T>() where T : Object => EngineLoop.Found<T>().ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => EngineLoop.Found<T>().FirstOrDefault();

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, false, position, rotation);

        static T Clone<T>(T original, Transform parent, bool stays, Vector3? position, Quaternion rotation) where T : Object
        {
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.id = ++next; copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = Copy(source, map);
            foreach (var (from, to) in map.ToArray()) if (from is Component c and not Transform) Serializer.CopyFields(c, to, map);
            root.name = source.name + "(Clone)";
            Transform t = root.transform, s = source.transform;
            if (position is Vector3 p) { t.SetParent(parent, false); t.SetPositionAndRotation(p, rotation); }
            else if (stays) { t.SetPositionAndRotation(s.position, s.rotation); t.localScale = s.lossyScale; t.SetParent(parent, true); }
            else t.SetParent(parent, false);
            if (!EngineLoop.loading) foreach (var g in root.Tree(true).ToList()) if (g.activeInHierarchy) foreach (var c in g.components.ToList()) (c as MonoBehaviour)?.Wake();
            return (T)map[original];
        }

        static GameObject Copy(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go;
            Transform s = source.transform, t = go.transform;
            map[s] = t;
            t.SetLocalPositionAndRotation(s.localPosition, s.localRotation); t.localScale = s.localScale;
            foreach (var c in source.components) if (c is not Transform) map[c] = go.Attach(c.GetType());
            foreach (Transform child in s) { Transform ct = Copy(child.gameObject, map).transform; ct.parentTransform = t; t.children.Add(ct); }
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelf_ = true;
        internal string sceneName = EngineLoop.ActiveScene;
        public Transform transform { get; }
        public int layer { get; set; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }
        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy => !destroyed && activeSelf_ && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new(transform.root.gameObject.sceneName);

        public void SetActive(bool value) { if (activeSelf_ != value) Rehome(() => activeSelf_ = value); }
        internal void Rehome(Action change)
        {
            var tree = Tree(true).ToList();
            bool[] was = tree.Select(g => g.activeInHierarchy).ToArray();
            change();
            if (EngineLoop.loading) return;
            for (int i = 0; i < tree.Count; i++) if (tree[i].activeInHierarchy != was[i]) tree[i].Toggled(!was[i]);
        }
        void Toggled(bool on)
        {
            foreach (var c in components.ToList())
                if (c is MonoBehaviour m && !m.destroyed)
                {
                    if (on) m.Wake();
                    else if (m.awoken && m.enabled) { m.Invoke("OnDisable"); m.StopAll(); }
                }
        }
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform) foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal Component Attach(Type type)
        {
            var c = (Component)EngineLoop.Create(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m) EngineLoop.behaviours.Add(m);
            if (c is Collider collider) Physics.Register(collider);
            return c;
        }
        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!components.Any(r.type.IsInstanceOfType)) AddComponent(r.type);
            var c = Attach(type);
            if (activeInHierarchy && !EngineLoop.loading) (c as MonoBehaviour)?.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components).OfType<T>().ToArray();

        /// <summary>
        /// Matches only an exact name, whereas Unity's Find also accepts a slash-separated
        /// hierarchy path.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!primitiveMeshes.TryGetValue(type, out Mesh mesh))
            {
                // Every primitive type gets an eight-corner box mesh with no triangles, so only
                // its bounds resemble Unity's real sphere or cylinder mesh.
                float h = type == PrimitiveType.Cylinder ? 1 : .5f;
                var corners = new Vector3[8];
                for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -.5f : .5f, (i & 2) == 0 ? -h : h, (i & 4) == 0 ? -.5f : .5f);
                primitiveMeshes[type] = mesh = new Mesh { name = type.ToString(), vertices = corners };
                mesh.RecalculateBounds();
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else { var capsule = go.AddComponent<CapsuleCollider>(); capsule.height = 2; capsule.radius = .5f; }
            return go;
        }
    }

    /// <summary>
    /// Only three values exist here, whereas Unity also has Capsule, Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        internal bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour m && m.awoken && gameObject.activeInHierarchy && !EngineLoop.loading) m.Invoke(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal void Wake()
        {
            if (destroyed) return;
            if (!awoken) { awoken = true; Invoke("Awake"); }
            if (on && !destroyed && gameObject.activeInHierarchy) Invoke("OnEnable");
        }
        internal bool Invoke(string message, params object[] args)
        {
            MethodInfo m = EngineLoop.Method(GetType(), message, args.Length);
            if (m == null) return false;
            try
            {
                object r = m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, m.GetParameters().Length == 0 ? null : args, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (Exception e) { Debug.Exception(e); }
            return true;
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            c.Step();
            if (!c.done) EngineLoop.coroutines.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        internal void StopAll() { foreach (var c in EngineLoop.coroutines) if (c.owner == this) c.done = true; }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal object wait;
        internal int frame;
        internal bool done;
        /// <summary>
        /// Any other yielded object counts as ready without waiting for a new frame, whereas Unity
        /// treats an unrecognised yield value like null and resumes on the next frame.
        /// </summary>
        internal bool Ready => wait switch
        {
            null => frame != Time.frameCount,
            WaitForSecondsRealtime r => Time.realtimeSinceStartup >= r.until,
            Coroutine c => c.done,
            AsyncOperation op => op.isDone,
            _ => true
        };
        internal void Step()
        {
            wait = null; frame = Time.frameCount;
            while (!done && stack.Count > 0)
            {
                IEnumerator e = stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.Exception(ex); break; }
                if (!more) { stack.Pop(); continue; }
                if (e.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = e.Current;
                if (wait is WaitForSecondsRealtime w) w.until = Time.realtimeSinceStartup + w.seconds;
                return;
            }
            done = true;
        }
    }

    public class AsyncOperation { public bool isDone { get; internal set; } }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds; internal float until;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }
}
