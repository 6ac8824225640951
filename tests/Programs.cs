/*
 * Launches a built test program as a child process with HOME and XDG_CONFIG_HOME pointed at a
 * given folder, and collects its stdout and stderr into one shared buffer. On top of that it
 * offers polling waits, exit with a timeout, SIGTERM, a hard kill and reading of JSON reports.
 * Waits poll every 100 ms, and Dispose kills the process tree if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Lanvatix.Tests
{
    /// Starts a built program (Lanvatix or LanvatixStudio) with its own home folder and stops it when disposed.
    sealed class Programs : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Programs(string program, string home, params string[] args) : this(program, home, null, args) { }

        public Programs(string program, string home, Action<ProcessStartInfo> setup, params string[] args)
        {
            // A rooted path not ending in .dll is started directly; anything else runs through
            // dotnet, with a bare name resolved beside the test assembly, e.g. LanvatixStudio
            // becomes dotnet BaseDirectory/LanvatixStudio.dll.
            bool direct = Path.IsPathRooted(program) && !program.EndsWith(".dll");
            var info = new ProcessStartInfo(direct ? program : "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            if (!direct) info.ArgumentList.Add(program.EndsWith(".dll") ? program : Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            info.Environment["XDG_CONFIG_HOME"] = home;
            info.Environment["HOME"] = home;
            setup?.Invoke(info);
            process = Process.Start(info);
            // Both streams feed the same builder under a lock because the handlers run on other
            // threads while Output reads concurrently; null Data marks the end of a stream and is
            // skipped.
            DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += keep; process.ErrorDataReceived += keep;
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
        }

        public static string Folder() { return Directory.CreateTempSubdirectory("lanvatix-test-").FullName; }

        public string Output { get { lock (output) return output.ToString(); } }

        public bool Running { get { return !process.HasExited; } }

        public bool WaitFor(Func<bool> condition, int seconds) { return Until(condition, seconds); }

        public static bool Until(Func<bool> condition, int seconds)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition that is already true
            // returns true even with 0 seconds.
            while (!condition()) { if (DateTime.UtcNow > deadline) return false; Thread.Sleep(100); }
            return true;
        }

        public bool WaitForOutput(string text, int seconds) { return WaitFor(() => Output.Contains(text), seconds); }

        /// The exit code, or -1 when the program had to be killed after the timeout.
        public int Exit(int seconds)
        {
            // The timed wait can return before the redirected output is drained; the second,
            // untimed WaitForExit waits for the async readers to finish.
            if (!process.WaitForExit(seconds * 1000)) { process.Kill(true); return -1; }
            process.WaitForExit();
            return process.ExitCode;
        }

        /// Asks the program to quit as the system would (SIGTERM).
        public void Terminate() { kill(process.Id, 15); }

        /// <summary>
        /// Kills the whole tree and waits, so the caller continues only after the process is gone.
        /// </summary>
        public void Crash() { process.Kill(true); process.WaitForExit(); }

        /// <summary>
        /// A missing report becomes an object whose only key is missing, so callers reading passed
        /// get null instead of an exception.
        /// </summary>
        public static JObject Report(string path) { return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject { ["missing"] = path }; }

        public void Dispose()
        {
            // The kill is tried only while the process runs; an InvalidOperationException from the
            // process state is ignored, so Dispose still releases the handle.
            try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
            process.Dispose();
        }

        /// <summary>
        /// Calls libc kill directly, so signal 15 is delivered as SIGTERM; this needs a libc to
        /// load.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int signal);
    }
}
