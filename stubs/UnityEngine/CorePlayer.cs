// Stand-in for the Unity player: frame loop, main-thread SynchronizationContext, Time, Application, PlayerPrefs, Debug, Resources.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class StandInPlayer
    {
        sealed class Invocation { public MonoBehaviour owner; public string name; public MethodInfo method; public double due; public float repeat; public bool done; }
        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback call, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Environment.CurrentManagedThreadId == mainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Pump()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                    try { item.call(item.state); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly Dictionary<Type, PropertyInfo> isDone = new Dictionary<Type, PropertyInfo>();
        static LoopContext context;
        static int mainThread;
        static PosixSignalRegistration sigterm;

        public static int Run(string[] args)
        {
            Time.Begin();
            mainThread = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context = new LoopContext());
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; Application.RequestQuit(0); };
            sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Application.RequestQuit(0); });
            var boot = Assembly.GetEntryAssembly().GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(x => x.attribute != null)
                .OrderBy(x => x.attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0).ToList();
            foreach (var (method, _) in boot)
                try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); } catch (Exception e) { Debug.LogException(e); }
            while (true)
            {
                double start = Time.realtimeSinceStartupAsDouble;
                Time.NextFrame();
                Frame();
                if (Application.Quitting(out int code)) { Shutdown(); Console.Out.Flush(); Environment.Exit(code); return code; }
                Time.frameCount++;
                double rest = start + 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60) - Time.realtimeSinceStartupAsDouble;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        static bool Live(MonoBehaviour b) => b.enabledCalled && !b.destroyed;
        static void Frame()
        {
            int n = behaviours.Count;
            for (int i = 0; i < n; i++)
            {
                var b = behaviours[i];
                if (b.started || !Live(b)) continue;
                b.started = true;
                if (b.Call(b.type.Start) is IEnumerator routine) b.StartCoroutine(routine);
            }
            while (Time.fixedTimeD + Time.fixedDeltaTime <= Time.frameTime)
            {
                Time.fixedTimeD += Time.fixedDeltaTime; Time.inFixed = true;
                for (int i = 0; i < n; i++) { var b = behaviours[i]; if (b.type.FixedUpdate != null && b.started && Live(b)) b.Call(b.type.FixedUpdate); }
                Time.inFixed = false;
            }
            Each(n, t => t.Update);
            RunInvokes();
            RunRoutines(false);
            context.Pump();
            Each(n, t => t.LateUpdate);
            for (int i = 0; i < n; i++)
            {
                var b = behaviours[i];
                if (b.type.OnPostRender != null && b.started && Live(b) && b.GetComponent<Camera>() != null) b.Call(b.type.OnPostRender);
                if (b.type.OnGUI != null && b.started && Live(b)) { Event.current = new Event { type = EventType.Repaint }; b.Call(b.type.OnGUI); }
            }
            RunRoutines(true);
            Object.ProcessDestroys(false);
            lock (behaviours) behaviours.RemoveAll(b => b.destroyed);
            routines.RemoveAll(c => c.done);
            invokes.RemoveAll(v => v.done);
        }
        static void Each(int n, Func<ComponentType, MethodInfo> message)
        {
            for (int i = 0; i < n; i++) { var b = behaviours[i]; var m = message(b.type); if (m != null && b.started && Live(b)) b.Call(m); }
        }
        static void Shutdown()
        {
            foreach (var b in Object.AllLive<MonoBehaviour>()) if (b.awoken) b.Call(b.type.OnApplicationQuit);
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
            foreach (var g in Object.AllLive<GameObject>()) if (g.transform.parentRaw is null) Object.Kill(g);
            Object.ProcessDestroys(true);
            PlayerPrefs.Flush();
        }

        internal static void Track(MonoBehaviour m) { if (m.type.Loop) lock (behaviours) behaviours.Add(m); }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return null; }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) routines.Add(c);
            return c;
        }
        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in routines) if (ReferenceEquals(c.owner, owner) && (routine == null || c.stack.Contains(routine))) c.done = true;
        }
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); } catch (Exception e) { Debug.LogException(e, c.owner); c.done = true; return; }
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) c.done = true; continue; }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { c.stack.Push(nested); continue; }
                c.wait = y; c.frame = Time.frameCount;
                if (y is WaitForSeconds w) c.until = Time.frameTime + w.seconds;
                return;
            }
        }
        static bool Ready(Coroutine c, bool endOfFrame)
        {
            if (c.wait is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (c.wait)
            {
                case WaitForSeconds _: return Time.frameTime >= c.until;
                case Coroutine other: return other.done;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                case null: return Time.frameCount > c.frame;
            }
            PropertyInfo done;
            if (!isDone.TryGetValue(c.wait.GetType(), out done)) isDone[c.wait.GetType()] = done = c.wait.GetType().GetProperty("isDone", typeof(bool));
            return done != null ? (bool)done.GetValue(c.wait) : Time.frameCount > c.frame;
        }
        static void RunRoutines(bool endOfFrame)
        {
            int n = routines.Count;
            for (int i = 0; i < n; i++)
            {
                var c = routines[i];
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                bool ready;
                try { ready = Ready(c, endOfFrame); } catch (Exception e) { Debug.LogException(e, c.owner); c.done = true; continue; }
                if (ready) Step(c);
            }
        }

        internal static void Schedule(MonoBehaviour owner, string name, float time, float repeat)
        {
            var method = ComponentType.Find(owner.GetType(), name);
            if (method == null) { Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called."); return; }
            invokes.Add(new Invocation { owner = owner, name = name, method = method, due = Time.timeAsDouble + time, repeat = repeat });
        }
        internal static void CancelInvokes(MonoBehaviour owner, string name)
        {
            foreach (var v in invokes) if (ReferenceEquals(v.owner, owner) && (name == null || v.name == name)) v.done = true;
        }
        internal static bool IsInvoking(MonoBehaviour owner, string name) => invokes.Any(v => !v.done && ReferenceEquals(v.owner, owner) && (name == null || v.name == name));
        static void RunInvokes()
        {
            int n = invokes.Count;
            for (int i = 0; i < n; i++)
            {
                var v = invokes[i];
                if (v.done || Time.frameTime < v.due) continue;
                if (v.owner.destroyed) { v.done = true; continue; }
                if (v.repeat > 0) { v.due += v.repeat; if (v.due <= Time.frameTime) v.due = Time.frameTime + v.repeat; } else v.done = true;
                v.owner.Call(v.method);
            }
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        internal static double frameTime, fixedTimeD, unscaledFrameTime, frameDelta, unscaledDelta, lastReal = -1, smooth;
        internal static bool inFixed;
        internal static void Begin() { lastReal = realtimeSinceStartupAsDouble; }
        internal static void NextFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            unscaledDelta = frameCount == 0 ? fixedDeltaTime : now - lastReal; lastReal = now;
            frameDelta = Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            frameTime += frameDelta; unscaledFrameTime += unscaledDelta;
            smooth = frameCount == 0 ? frameDelta : smooth + (frameDelta - smooth) * .2;
        }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixed ? fixedTimeD : frameTime;
        public static float deltaTime => inFixed ? fixedDeltaTime : (float)frameDelta;
        public static float smoothDeltaTime => (float)smooth;
        public static float unscaledTime => (float)unscaledFrameTime;
        public static double unscaledTimeAsDouble => unscaledFrameTime;
        public static float unscaledDeltaTime => (float)unscaledDelta;
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float fixedTime => (float)fixedTimeD;
        public static double fixedTimeAsDouble => fixedTimeD;
        public static bool inFixedTimeStep => inFixed;
        public static float maximumDeltaTime { get; set; } = 1 / 3f;
        public static float timeScale { get; set; } = 1;
        public static float timeSinceLevelLoad => time;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1, WindowsEditor = 7, LinuxEditor = 16, OSXEditor = 0 }

    public static class Application
    {
        static volatile bool quitRequested;
        static int quitCode;
        static string dataDir;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string productName => Assembly.GetEntryAssembly()?.GetName().Name ?? "Lanvatix";
        public static string companyName => "Lanvatix";
        public static string version => "1.0";
        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
        public static string persistentDataPath
        {
            get
            {
                if (dataDir != null) return dataDir;
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                var dir = Path.Combine(config, "unity3d", companyName, productName);
                Directory.CreateDirectory(dir);
                return dataDir = dir;
            }
        }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => RequestQuit(exitCode);
        public static void OpenURL(string url) { }
        internal static void RequestQuit(int code) { quitCode = code; quitRequested = true; }
        internal static bool Quitting(out int code)
        {
            code = quitCode;
            if (!quitRequested) return false;
            quitRequested = false;
            bool allow = true;
            if (wantsToQuit != null)
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                    try { allow &= handler(); } catch (Exception e) { Debug.LogException(e); }
            return allow;
        }
        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public static class QualitySettings { public static int vSyncCount { get; set; } }

    public static class PlayerPrefs
    {
        static JObject data;
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
        static JObject Data
        {
            get
            {
                if (data == null) try { data = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject(); } catch (Exception) { data = new JObject(); }
                return data;
            }
        }
        static JValue Value(string key, JTokenType type, JTokenType other) => Data[key] is JValue v && (v.Type == type || v.Type == other) ? v : null;
        public static string GetString(string key, string defaultValue = "") { var v = Value(key, JTokenType.String, JTokenType.String); return v == null ? defaultValue : (string)v; }
        public static int GetInt(string key, int defaultValue = 0) { var v = Value(key, JTokenType.Integer, JTokenType.Integer); return v == null ? defaultValue : (int)v; }
        public static float GetFloat(string key, float defaultValue = 0) { var v = Value(key, JTokenType.Float, JTokenType.Integer); return v == null ? defaultValue : (float)v; }
        public static void SetString(string key, string value) => Data[key] = value ?? "";
        public static void SetInt(string key, int value) => Data[key] = value;
        public static void SetFloat(string key, float value) => Data[key] = value;
        public static bool HasKey(string key) => Data.ContainsKey(key);
        public static void DeleteKey(string key) => Data.Remove(key);
        public static void DeleteAll() => Data.RemoveAll();
        public static void Save() { var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, Data.ToString()); File.Move(tmp, FilePath, true); }
        internal static void Flush() { if (data != null) try { Save(); } catch (Exception e) { Debug.LogException(e); } }
    }

    public static class Debug
    {
        public static bool isDebugBuild => false;
        static void Write(object message) => Console.Out.WriteLine(message?.ToString() ?? "Null");
        public static void Log(object message) => Write(message);
        public static void Log(object message, Object context) => Write(message);
        public static void LogWarning(object message) => Write(message);
        public static void LogWarning(object message, Object context) => Write(message);
        public static void LogError(object message) => Write(message);
        public static void LogError(object message, Object context) => Write(message);
        public static void LogException(Exception exception) => Write(exception);
        public static void LogException(Exception exception, Object context) => Write(exception);
        public static void LogFormat(string format, params object[] args) => Write(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(string.Format(format, args));
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>();
    }
}
