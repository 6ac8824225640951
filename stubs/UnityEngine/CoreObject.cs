// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, coroutines and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        static readonly HashSet<Object> live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly List<Object> doomed = new List<Object>();
        readonly int id = Interlocked.Increment(ref lastId);
        string objectName = "";
        internal bool destroyed, dying;
        public Object() { lock (live) live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public static bool operator ==(Object a, Object b) { bool an = a is null || a.destroyed, bn = b is null || b.destroyed; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        internal void Release() { destroyed = true; lock (live) live.Remove(this); }
        internal virtual bool InScene(bool includeInactive) => true;
        internal static T[] AllLive<T>(bool includeInactive = true) where T : Object
        {
            var list = new List<T>();
            lock (live) foreach (var o in live) if (o is T t && !o.destroyed) list.Add(t);
            return list.Where(o => o.InScene(includeInactive)).OrderBy(o => o.id).ToArray();
        }

        public static void Destroy(Object obj) { if (!(obj is null)) lock (doomed) doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) => Kill(obj);
        internal static void ProcessDestroys()
        {
            while (true)
            {
                Object[] due;
                lock (doomed) { due = doomed.ToArray(); doomed.Clear(); }
                if (due.Length == 0) return;
                foreach (var o in due) Kill(o);
            }
        }
        internal static void Kill(Object o)
        {
            if (o is null || o.destroyed || o.dying) return;
            if (o is GameObject g) { g.transform.SetParentRaw(null); g.KillTree(); }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (o is Component c) c.Kill(true);
            else o.Release();
        }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var go = GameObject.CloneTree(original, map); go.name = original.name + "(Clone)";
            foreach (var made in map.Values) if (made is Component c && !(c is Transform)) GameObject.Remap(c, map);
            Transform from = original.transform, t = go.transform;
            if (parent is null || worldPositionStays) { Vector3 p = from.position, s = from.lossyScale; Quaternion r = from.rotation; t.SetParentRaw(parent); t.position = p; t.rotation = r; t.localScale = parent is null ? s : Transform.Div(s, parent.lossyScale); }
            else t.SetParentRaw(parent);
            GameObject.Refresh(go);
            return go;
        }

        public static T FindFirstObjectByType<T>() where T : Object => AllLive<T>(false).FirstOrDefault();
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform t;
        bool active = true;
        public GameObject(string name) { this.name = name; t = new Transform { go = this }; components.Add(t); }
        public Transform transform => t;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        internal int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (t.parentRaw is null || t.parentRaw.go.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; Refresh(this); }
        internal override bool InScene(bool includeInactive) => includeInactive || activeInHierarchy;

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (c is MonoBehaviour m) Refresh(m, activeInHierarchy);
            return c;
        }
        internal void Attach(Component c) { c.go = this; components.Add(c); if (c is MonoBehaviour m) StandInPlayer.Track(m); }

        public T GetComponent<T>() { foreach (var c in components) if (c is T found) return found; return default; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(list, includeInactive, ParentActive); return list.ToArray(); }
        bool ParentActive => t.parentRaw is null || t.parentRaw.go.activeInHierarchy;
        void Collect<T>(List<T> into, bool includeInactive, bool parentActive)
        {
            bool on = parentActive && active;
            if (!on && !includeInactive) return;
            foreach (var c in components) if (c is T found) into.Add(found);
            foreach (var child in t.children) child.go.Collect(into, includeInactive, on);
        }

        internal static void Refresh(GameObject g) => RefreshTree(g, g.ParentActive);
        static void RefreshTree(GameObject g, bool parentActive)
        {
            bool on = parentActive && g.active;
            for (int i = 0; i < g.components.Count; i++) if (g.components[i] is MonoBehaviour m) Refresh(m, on);
            for (int i = 0; i < g.t.children.Count; i++) RefreshTree(g.t.children[i].go, on);
        }
        internal static void Refresh(MonoBehaviour m, bool goActive)
        {
            if (m.destroyed) return;
            if (goActive && !m.awoken) { m.awoken = true; m.Call(m.type.Awake); }
            bool on = m.enabledRaw && !m.destroyed && m.go.activeInHierarchy;
            if (on && !m.enabledCalled) { m.enabledCalled = true; m.Call(m.type.OnEnable); }
            else if (!on) m.enabledCalled = false;
        }
        internal void KillTree()
        {
            dying = true;
            foreach (var child in t.children.ToArray()) child.go.KillTree();
            foreach (var c in components.ToArray()) c.Kill(false);
            Release();
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { active = source.active, tag = source.tag, layer = source.layer };
            map[source] = go; map[source.t] = go.t;
            go.t.SetLocal(source.t);
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                // Every instance field down to the MonoBehaviour base is copied by reference,
                // private unserialized ones included, and Remap only redirects fields that hold an
                // Object directly. Unity's Instantiate copies only serialized fields, gives lists
                // and arrays their own copies, and also remaps Object references inside them.
                foreach (var f in ComponentType.For(c.GetType()).Fields) f.SetValue(copy, f.GetValue(c));
                if (c is Behaviour b) ((Behaviour)copy).enabledRaw = b.enabledRaw;
                go.Attach(copy); map[c] = copy;
            }
            foreach (var child in source.t.children) CloneTree(child.go, map).t.SetParentRaw(go.t);
            return go;
        }
        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (var f in ComponentType.For(c.GetType()).Fields)
                if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
        }
    }

    // Per component type: message methods (private ones included), copied fields.
    internal sealed class ComponentType
    {
        static readonly Dictionary<Type, ComponentType> cache = new Dictionary<Type, ComponentType>();
        /// <summary>
        /// There is no OnDisable here, so a behaviour that is disabled, deactivated or destroyed
        /// never gets OnDisable as it would in Unity; only enabledCalled is reset.
        /// </summary>
        public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnPostRender, OnDestroy, OnApplicationQuit;
        public bool Loop;
        public FieldInfo[] Fields;
        public static ComponentType For(Type type) { lock (cache) { if (!cache.TryGetValue(type, out var info)) cache[type] = info = new ComponentType(type); return info; } }
        ComponentType(Type type)
        {
            if (typeof(MonoBehaviour).IsAssignableFrom(type))
                foreach (var f in typeof(ComponentType).GetFields()) if (f.FieldType == typeof(MethodInfo)) f.SetValue(this, Find(type, f.Name));
            Loop = Start != null || Update != null || FixedUpdate != null || LateUpdate != null || OnGUI != null || OnPostRender != null;
            var fields = new List<FieldInfo>();
            for (var k = type; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component); k = k.BaseType)
                fields.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            Fields = fields.ToArray();
        }
        internal static MethodInfo Find(Type type, string name)
        {
            for (var k = type; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
            {
                var m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name ?? ""; set { if (!(go is null)) go.name = value; } }
        internal override bool InScene(bool includeInactive) => includeInactive || go.activeInHierarchy;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var x = go.transform; !(x is null); x = x.parentRaw) if (x.go.activeInHierarchy) { var c = x.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        internal virtual void Kill(bool detach) { if (detach) go.components.Remove(this); Release(); }
    }

    public class Behaviour : Component
    {
        internal bool enabledRaw = true;
        public bool enabled
        {
            get => enabledRaw;
            set { if (enabledRaw == value) return; enabledRaw = value; if (this is MonoBehaviour m && !(go is null)) GameObject.Refresh(m, go.activeInHierarchy); }
        }
        internal bool isActiveAndEnabled => enabledRaw && !(go is null) && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledCalled, started;
        internal readonly ComponentType type;
        public MonoBehaviour() { type = ComponentType.For(GetType()); }
        internal object Call(MethodInfo method)
        {
            if (method == null) return null;
            try { return method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); return null; }
        }
        internal override void Kill(bool detach)
        {
            dying = true;
            enabledCalled = false;
            if (awoken) Call(type.OnDestroy);
            base.Kill(detach);
        }
        /// <summary>
        /// This returns void here, while Unity's StartCoroutine returns a Coroutine handle that can
        /// be yielded or passed to StopCoroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => StandInPlayer.StartCoroutine(this, routine);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StandInPlayer.Schedule(this, methodName, time, repeatRate);
    }

    public sealed class WaitForSeconds { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    internal sealed class Coroutine
    {
        internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait; internal double until; internal int frame; internal bool done;
    }
    public sealed class WaitForSecondsRealtime
    {
        readonly float waitTime;
        double until = -1;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        internal bool keepWaiting
        {
            get { double now = Time.realtimeSinceStartupAsDouble; if (until < 0) until = now + waitTime; if (now < until) return true; until = -1; return false; }
        }
    }

    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
}
