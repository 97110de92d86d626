// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Time); not the real Unity engine.
// Plain semantics: destroyed objects equal null, AddComponent runs Awake, Instantiate clones hierarchies, lifecycle by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int s_nextId;
        int m_id = ++s_nextId;
        string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object exists) => !Dead(exists);
        public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>
        /// The object is destroyed at once here, with OnDisable and OnDestroy run inside this call.
        /// Unity delays the destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        /// <summary>
        /// The delay t is ignored and the object is destroyed at once. Unity waits t seconds first.
        /// </summary>
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform t) t.gameObject.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }
        /// <summary>
        /// Empty body: nothing is marked here. Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Clone(original, parent, false, (position, rotation));
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Clone(original, parent, worldPositionStays, null);

        static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? at) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.m_id = ++s_nextId;
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var root = CloneTree(src, map, pairs);
            root.name = src.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            var t = root.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldStays) { t.position = src.transform.position; t.rotation = src.transform.rotation; }
            }
            if (at.HasValue) { t.position = at.Value.pos; t.rotation = at.Value.rot; }
            root.OnActivationChanged(false);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform) { hideFlags = src.hideFlags };
            go.m_activeSelf = src.m_activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocal(src.transform);
            foreach (var c in src.m_components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var child in src.transform.m_children.ToArray())
                CloneTree(child.gameObject, map, pairs).transform.SetParent(go.transform, false);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            var type = from.GetType();
            if (!s_fields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != typeof(Component) && t != null; t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                s_fields[type] = fields = list.ToArray();
            }
            // Every instance field is copied here, private and non-serialized ones included, and
            // non-Object reference values such as lists are shared with the original. Unity copies
            // only serialized fields and gives the clone its own copies of serialized lists and
            // classes.
            foreach (var f in fields) f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A UnityEvent field comes out as a new empty event here, so the clone has no
                // listeners. Unity copies the event's persistent listeners to the clone.
                case UnityEventBase e: return Activator.CreateInstance(e.GetType(), true);
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    var copy = (Array)a.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                default: return v;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Find<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Find<T>(false).FirstOrDefault();

        static IEnumerable<T> Find<T>(bool inactive) where T : Object
        {
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !inactive && !go.activeInHierarchy) continue;
                if (go is T g) yield return g;
                foreach (var c in go.m_components.ToArray())
                    if (c is T tc && !c.m_destroyed) yield return tc;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            s_all.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when the tag is not defined in its
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            var was = activeInHierarchy;
            m_activeSelf = value;
            OnActivationChanged(was);
        }

        // Runs Awake/OnEnable (or OnDisable) over the subtree when its activeInHierarchy changed.
        internal void OnActivationChanged(bool wasActive)
        {
            var now = activeInHierarchy;
            if (now == wasActive) return;
            var objs = new List<GameObject>();
            Collect(objs);
            if (now)
            {
                foreach (var go in objs) if (go.activeInHierarchy) foreach (var c in go.m_components.ToArray()) if (!c.m_awoken) c.DoAwake();
                foreach (var go in objs) if (go.activeInHierarchy) foreach (var c in go.m_components.ToArray()) if (c is Behaviour b && b.m_awoken && b.enabled && !b.m_destroyed) Lifecycle.Call(b, "OnEnable");
            }
            else
            {
                objs.Clear();
                Collect(objs, true);
                foreach (var go in objs) foreach (var c in go.m_components.ToArray()) if (c is Behaviour b && b.m_awoken && b.enabled) Lifecycle.Call(b, "OnDisable");
            }
        }

        internal void Collect(List<GameObject> list, bool activeOnly = false)
        {
            list.Add(this);
            foreach (var c in m_transform.m_children.ToArray()) if (!activeOnly || c.gameObject.m_activeSelf) c.gameObject.Collect(list, activeOnly);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy)
            {
                c.DoAwake();
                if (c is Behaviour b && b.enabled && !b.m_destroyed) Lifecycle.Call(b, "OnEnable");
            }
            return c;
        }

        void ReplaceTransform(Transform t)
        {
            var old = m_transform;
            t.CopyLocal(old);
            t.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            foreach (var ch in old.m_children) { ch.m_parent = t; t.m_children.Add(ch); }
            old.m_children.Clear();
            m_components[m_components.IndexOf(old)] = t;
            t.m_gameObject = this;
            old.m_destroyed = true;
            m_transform = t;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.m_awoken && b.enabled && activeInHierarchy) Lifecycle.Call(b, "OnDisable");
            if (c.m_awoken) Lifecycle.Call(c, "OnDestroy");
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            foreach (var ch in m_transform.m_children.ToArray()) ch.gameObject.DestroyTree();
            var active = activeInHierarchy;
            foreach (var c in m_components.ToArray())
            {
                if (c is Transform) continue;
                if (active && c is Behaviour b && b.m_awoken && b.enabled) Lifecycle.Call(b, "OnDisable");
                if (c.m_awoken) Lifecycle.Call(c, "OnDestroy");
                c.m_destroyed = true;
            }
            m_transform.m_destroyed = true;
            m_destroyed = true;
            m_transform.m_parent?.m_children.Remove(m_transform);
            s_all.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => c is T && !c.m_destroyed).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var objs = new List<GameObject>();
            Collect(objs);
            return objs.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        }
        /// <summary>
        /// Every parent is searched here whatever its active state. Unity's overload without
        /// includeInactive returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Only an exact name match is tried here. Unity also accepts a slash-separated path and
        /// walks down the hierarchy to find it.
        /// </summary>
        public static GameObject Find(string name) => s_all.FirstOrDefault(g => !g.m_destroyed && g.activeInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        internal void DoAwake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            Lifecycle.Call(this, "Awake");
        }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && !m_destroyed && gameObject.activeInHierarchy) Lifecycle.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    // Calls the parameterless lifecycle methods (Awake, Start, Update, OnDestroy, OnEnable, OnDisable) by reflection, cached per type.
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_cache[(type, name)] = m;
        }

        internal static void Call(Component c, string name)
        {
            var m = Find(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error:Unity] " + c.GetType().Name + "." + name + ": " + e.InnerException); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Nothing here reads timeScale, so deltaTime and time are not scaled by it as they are in
        /// Unity.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    // Stand-in only (Unity has no such class): the host's frame loop with a fixed time step, so runs are repeatable.
    public static class EngineLoop
    {
        public const float StepSeconds = 0.02f;
        static double s_time;

        public static void Step()
        {
            s_time += StepSeconds;
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = (float)s_time;
            Time.deltaTime = StepSeconds;
            Time.frameCount++;
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.s_all.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.m_components) if (c is MonoBehaviour mb && mb.enabled && mb.m_awoken) list.Add(mb);
            foreach (var mb in list)
                if (!mb.m_started && mb.isActiveAndEnabled) { mb.m_started = true; Lifecycle.Call(mb, "Start"); }
            foreach (var mb in list)
                if (mb.isActiveAndEnabled) Lifecycle.Call(mb, "Update");
        }

        public static void Run(float seconds)
        {
            var end = s_time + seconds - StepSeconds / 2;
            while (s_time < end) Step();
        }

        public static void Reset()
        {
            foreach (var go in GameObject.s_all.ToArray()) if (go.transform.m_parent == null) Object.DestroyImmediate(go);
            foreach (var go in GameObject.s_all.ToArray()) Object.DestroyImmediate(go);
            GameObject.s_all.Clear();
            s_time = 0;
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = Time.deltaTime = 0;
            Time.frameCount = 0;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Every Scene gives the fixed name main here. Unity returns the name of the scene the handle
    /// refers to.
    /// </summary>
    public struct Scene { public string name => "main"; }
}
