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
        sealed class Invocation { public MonoBehaviour owner; public MethodInfo method; public double due; public float repeat; public bool done; }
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
        static LoopContext context;
        static int mainThread;
        static PosixSignalRegistration sigterm;

        public static int Run(string[] args)
        {
            Time.Begin();
            mainThread = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context = new LoopContext());
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; Application.Quit(0); };
            sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Application.Quit(0); });
            var boot = Assembly.GetEntryAssembly().GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null).ToList();
            foreach (var method in boot)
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
            RunRoutines();
            context.Pump();
            Each(n, t => t.LateUpdate);
            for (int i = 0; i < n; i++)
            {
                var b = behaviours[i];
                if (b.type.OnPostRender != null && b.started && Live(b) && b.GetComponent<Camera>() != null) b.Call(b.type.OnPostRender);
                // OnGUI gets one call per frame here, with a Repaint event only, while Unity also
                // calls it for the Layout pass and for each input event.
                if (b.type.OnGUI != null && b.started && Live(b)) { Event.current = new Event { type = EventType.Repaint }; b.Call(b.type.OnGUI); }
            }
            foreach (var c in routines) if (c.owner.destroyed || !c.owner.go.activeInHierarchy) c.done = true;
            Object.ProcessDestroys();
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
            foreach (var g in Object.AllLive<GameObject>()) if (g.transform.parentRaw is null) Object.Kill(g);
            Object.ProcessDestroys();
            PlayerPrefs.Flush();
        }

        internal static void Track(MonoBehaviour m) { if (m.type.Loop) lock (behaviours) behaviours.Add(m); }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return; }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Step(c);
            if (!c.done) routines.Add(c);
        }
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); } catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) c.done = true; continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y; c.frame = Time.frameCount;
                if (y is WaitForSeconds w) c.until = Time.frameTime + w.seconds;
                return;
            }
        }
        static bool Ready(Coroutine c)
        {
            switch (c.wait)
            {
                case WaitForSeconds _: return Time.frameTime >= c.until;
                case WaitForSecondsRealtime realtime: return !realtime.keepWaiting;
                // A yielded null, or any value other than the two waits above, resumes once the
                // frame count has moved on. No yield here waits for the end of the current frame
                // or for the next fixed step, as some of Unity's yield instructions do.
                default: return Time.frameCount > c.frame;
            }
        }
        static void RunRoutines()
        {
            int n = routines.Count;
            for (int i = 0; i < n; i++)
            {
                var c = routines[i];
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.go.activeInHierarchy) { c.done = true; continue; }
                if (Ready(c)) Step(c);
            }
        }

        internal static void Schedule(MonoBehaviour owner, string name, float time, float repeat)
        {
            var method = ComponentType.Find(owner.GetType(), name);
            if (method == null) { Debug.LogError("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called."); return; }
            invokes.Add(new Invocation { owner = owner, method = method, due = Time.timeAsDouble + time, repeat = repeat });
        }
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
        internal static double frameTime, fixedTimeD, frameDelta, unscaledDelta, lastReal = -1;
        internal static bool inFixed;
        internal static void Begin() { lastReal = realtimeSinceStartupAsDouble; }
        internal static void NextFrame()
        {
            double now = realtimeSinceStartupAsDouble;
            unscaledDelta = frameCount == 0 ? fixedDeltaTime : now - lastReal; lastReal = now;
            frameDelta = Math.Min(unscaledDelta, 1 / 3f);
            frameTime += frameDelta;
        }
        internal static double timeAsDouble => inFixed ? fixedTimeD : frameTime;
        public static float deltaTime => inFixed ? fixedDeltaTime : (float)frameDelta;
        public static float unscaledDeltaTime => (float)unscaledDelta;
        /// <summary>
        /// The fixed step is always 0.02 seconds and has no setter, unlike Unity, where
        /// fixedDeltaTime has that default but can be changed.
        /// </summary>
        public static float fixedDeltaTime => .02f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        static volatile bool quitRequested;
        static int quitCode;
        static string dataDir;
        public static event Func<bool> wantsToQuit;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath
        {
            get
            {
                if (dataDir != null) return dataDir;
                var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                // The company folder is a fixed name and the product folder is the entry
                // assembly's name, where Unity takes both from the player settings.
                var dir = Path.Combine(config, "unity3d", "Lanvatix", Assembly.GetEntryAssembly()?.GetName().Name ?? "Lanvatix");
                Directory.CreateDirectory(dir);
                return dataDir = dir;
            }
        }
        public static void Quit(int exitCode) { quitCode = exitCode; quitRequested = true; }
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
        static JValue Value(string key, JTokenType type) => Data[key] is JValue v && v.Type == type ? v : null;
        public static string GetString(string key, string defaultValue) { var v = Value(key, JTokenType.String); return v == null ? defaultValue : (string)v; }
        public static int GetInt(string key, int defaultValue) { var v = Value(key, JTokenType.Integer); return v == null ? defaultValue : (int)v; }
        public static void SetString(string key, string value) => Data[key] = value ?? "";
        public static void SetInt(string key, int value) => Data[key] = value;
        public static void Save() { var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, Data.ToString()); File.Move(tmp, FilePath, true); }
        internal static void Flush() { if (data != null) try { Save(); } catch (Exception e) { Debug.LogException(e); } }
    }

    public static class Debug
    {
        /// <summary>
        /// Warnings, errors and exceptions print to standard output exactly like plain messages,
        /// with no log type or stack trace, unlike Unity, which tags each entry with its log type
        /// and adds a stack trace.
        /// </summary>
        static void Write(object message) => Console.Out.WriteLine(message?.ToString() ?? "Null");
        public static void Log(object message) => Write(message);
        public static void LogWarning(object message) => Write(message);
        public static void LogError(object message) => Write(message);
        public static void LogException(Exception exception) => Write(exception);
    }

    public static class Resources
    {
        /// <summary>
        /// Load always gives null in this stub, unlike Unity, which returns the asset stored at
        /// that path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>();
    }
}
