// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, coroutines and attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int lastId;
        static readonly HashSet<Object> live = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        static readonly List<(Object obj, double due)> doomed = new List<(Object, double)>();
        int id = Interlocked.Increment(ref lastId);
        string objectName = "";
        internal bool destroyed, dying;
        public Object() { lock (live) live.Add(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public static bool operator ==(Object a, Object b) { bool an = a is null || a.destroyed, bn = b is null || b.destroyed; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        internal void Release() { destroyed = true; lock (live) live.Remove(this); }
        internal virtual Object Duplicate()
        {
            var o = (Object)MemberwiseClone(); o.id = Interlocked.Increment(ref lastId); o.destroyed = o.dying = false;
            lock (live) live.Add(o); return o;
        }
        internal virtual bool InScene(bool includeInactive) => true;
        internal static T[] AllLive<T>(bool includeInactive = true) where T : Object
        {
            var list = new List<T>();
            lock (live) foreach (var o in live) if (o is T t && !o.destroyed) list.Add(t);
            return list.Where(o => o.InScene(includeInactive)).OrderBy(o => o.id).ToArray();
        }

        public static void Destroy(Object obj, float t = 0) { if (!(obj is null)) lock (doomed) doomed.Add((obj, Time.timeAsDouble + t)); }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Kill(obj);
        public static void DontDestroyOnLoad(Object target) { }
        internal static void ProcessDestroys(bool all)
        {
            while (true)
            {
                var due = new List<Object>();
                lock (doomed) { double now = Time.timeAsDouble; for (int i = doomed.Count - 1; i >= 0; i--) if (all || doomed[i].due <= now) { due.Add(doomed[i].obj); doomed.RemoveAt(i); } }
                if (due.Count == 0) return;
                for (int i = due.Count - 1; i >= 0; i--) Kill(due[i]);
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

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);
        static Object Clone(Object original, Transform parent, bool stays, Vector3? position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component)) { var copy = original.Duplicate(); copy.name = original.name + "(Clone)"; return copy; }
            var source = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var go = GameObject.CloneTree(source, map); go.name = source.name + "(Clone)";
            foreach (var made in map.Values) if (made is Component c && !(c is Transform)) GameObject.Remap(c, map);
            Transform from = source.transform, t = go.transform;
            if (position.HasValue) { t.SetParentRaw(parent); t.position = position.Value; t.rotation = rotation; }
            else if (parent is null || stays) { Vector3 p = from.position, s = from.lossyScale; Quaternion r = from.rotation; t.SetParentRaw(parent); t.position = p; t.rotation = r; t.localScale = parent is null ? s : Transform.Div(s, parent.lossyScale); }
            else t.SetParentRaw(parent);
            GameObject.Refresh(go);
            return original is Component ? map[original] : go;
        }

        public static T FindFirstObjectByType<T>() where T : Object => AllLive<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => AllLive<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => AllLive<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => AllLive<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => AllLive<T>(includeInactive);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => AllLive<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => AllLive<T>(inactive == FindObjectsInactive.Include);
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform t;
        bool active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; t = new Transform { go = this }; components.Add(t); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var type in components) AddComponent(type); }
        public Transform transform => t;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (t.parentRaw is null || t.parentRaw.go.activeInHierarchy);
        public void SetActive(bool value) { if (active == value) return; active = value; Refresh(this); }
        public bool CompareTag(string value) => tag == value;
        internal override bool InScene(bool includeInactive) => includeInactive || activeInHierarchy;

        public static GameObject Find(string name) => AllLive<GameObject>(false).FirstOrDefault(g => g.name == name);
        public static GameObject FindWithTag(string tag) => AllLive<GameObject>(false).FirstOrDefault(g => g.tag == tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return t;
            foreach (var need in ComponentType.For(type).Required) if (GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour m) Refresh(m, activeInHierarchy);
            return c;
        }
        internal void Attach(Component c) { c.go = this; components.Add(c); if (c is MonoBehaviour m) StandInPlayer.Track(m); }

        public T GetComponent<T>() { foreach (var c in components) if (c is T found) return found; return default; }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(list, includeInactive, ParentActive, true); return list.FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); Collect(list, includeInactive, ParentActive, false); return list.ToArray(); }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var x = t; !(x is null); x = x.parentRaw) if (includeInactive || x.go.activeInHierarchy) { var c = x.go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        bool ParentActive => t.parentRaw is null || t.parentRaw.go.activeInHierarchy;
        void Collect<T>(List<T> into, bool includeInactive, bool parentActive, bool first)
        {
            bool on = parentActive && active;
            if (!on && !includeInactive) return;
            foreach (var c in components) if (c is T found) { into.Add(found); if (first) return; }
            foreach (var child in t.children) { child.go.Collect(into, includeInactive, on, first); if (first && into.Count > 0) return; }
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
            else if (!on && m.enabledCalled) { m.enabledCalled = false; m.Call(m.type.OnDisable); }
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

    // Per component type: message methods (private ones included), copied fields, required components.
    internal sealed class ComponentType
    {
        static readonly Dictionary<Type, ComponentType> cache = new Dictionary<Type, ComponentType>();
        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnPostRender, OnDestroy, OnApplicationQuit;
        public bool Loop;
        public Type[] Required;
        public FieldInfo[] Fields;
        public static ComponentType For(Type type) { lock (cache) { if (!cache.TryGetValue(type, out var info)) cache[type] = info = new ComponentType(type); return info; } }
        ComponentType(Type type)
        {
            if (typeof(MonoBehaviour).IsAssignableFrom(type))
                foreach (var f in typeof(ComponentType).GetFields()) if (f.FieldType == typeof(MethodInfo)) f.SetValue(this, Find(type, f.Name));
            Loop = Start != null || Update != null || FixedUpdate != null || LateUpdate != null || OnGUI != null || OnPostRender != null;
            Required = type.GetCustomAttributes<RequireComponent>(true).SelectMany(r => new[] { r.m_Type0, r.m_Type1, r.m_Type2 }).Where(x => x != null).ToArray();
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
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string value) => go.CompareTag(value);
        internal override bool InScene(bool includeInactive) => includeInactive || go.activeInHierarchy;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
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
        public bool isActiveAndEnabled => enabledRaw && !(go is null) && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, enabledCalled, started;
        internal readonly ComponentType type;
        CancellationTokenSource cancel;
        public MonoBehaviour() { type = ComponentType.For(GetType()); }
        public bool useGUILayout { get; set; } = true;
        public CancellationToken destroyCancellationToken => (cancel ??= new CancellationTokenSource()).Token;
        public static void print(object message) => Debug.Log(message);
        internal object Call(MethodInfo method)
        {
            if (method == null) return null;
            try { return method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e, this); return null; }
        }
        internal override void Kill(bool detach)
        {
            dying = true;
            if (enabledCalled) { enabledCalled = false; Call(type.OnDisable); }
            if (awoken) Call(type.OnDestroy);
            cancel?.Cancel();
            base.Kill(detach);
        }
        public Coroutine StartCoroutine(IEnumerator routine) => StandInPlayer.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) => StandInPlayer.StopCoroutines(this, routine);
        public void StopAllCoroutines() => StandInPlayer.StopCoroutines(this, null);
        public void Invoke(string methodName, float time) => StandInPlayer.Schedule(this, methodName, time, 0);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StandInPlayer.Schedule(this, methodName, time, repeatRate);
        public void CancelInvoke() => StandInPlayer.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => StandInPlayer.CancelInvokes(this, methodName);
        public bool IsInvoking(string methodName) => StandInPlayer.IsInvoking(this, methodName);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait; internal double until; internal int frame; internal bool done;
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get { double now = Time.realtimeSinceStartupAsDouble; if (until < 0) until = now + waitTime; if (now < until) return true; until = -1; return false; }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> predicate; public WaitUntil(Func<bool> predicate) { this.predicate = predicate; } public override bool keepWaiting => !predicate(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> predicate; public WaitWhile(Func<bool> predicate) { this.predicate = predicate; } public override bool keepWaiting => predicate(); }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
}
