/*
 * Runs the built LanvatixStudio in its test modes on a copy of the cloud-garden demo, then checks
 * the JSON report each run writes together with the program's log. Coverage includes exporting a
 * player and running the exported launcher, script errors during play, reopening the recent
 * project, the defense game test and the cloud storage switch. Each test works in its own temp
 * folder and deletes it at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanvatix.Tests
{
    public class StudioPlayTests
    {
        /// <summary>
        /// CallerFilePath resolves to this source file at compile time, so the demo is found in
        /// data/cloud-garden beside it whatever the working directory is.
        /// </summary>
        static string Garden([CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source), "data", "cloud-garden");

        // A temp home and --studio-data holding the demo's assets; returns the folder.
        static string Workspace()
        {
            // The folder also serves as the program's HOME through Programs; assets go to
            // data/assets and the scene to the folder root.
            string root = Path.Combine(Path.GetTempPath(), "studio-play-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "data", "assets"));
            foreach (var file in Directory.GetFiles(Path.Combine(Garden(), "assets"))) File.Copy(file, Path.Combine(root, "data", "assets", Path.GetFileName(file)));
            File.Copy(Path.Combine(Garden(), "project.nvscene"), Path.Combine(root, "project.nvscene"));
            return root;
        }

        static (JObject report, string log) Run(string root, string program, params string[] args)
        {
            // The fixed report name is deleted first, so a report left by an earlier run in this
            // folder cannot pass a run that wrote none.
            string output = Path.Combine(root, "r.json");
            File.Delete(output);
            using var studio = new Programs(program, root, args.Concat(new[] { "--studio-test-output", output }).ToArray());
            // Exit's -1 on timeout is not checked here; a killed run shows up as a missing or
            // failing report.
            studio.Exit(120);
            var report = Programs.Report(output);
            // A missing report has no passed key, so the cast yields null and the assertion fails,
            // printing the report and the program output.
            Assert.True((bool?)report["passed"] == true, report + "\n" + studio.Output);
            return (report, studio.Output);
        }

        const string Studio = "LanvatixStudio";

        [Fact]
        public void ExportedPlayerStartsInPlayAndRunsBehaviours()
        {
            string root = Workspace();
            try
            {
                var (report, _) = Run(root, Studio, "--studio-data", Path.Combine(root, "data"), "--studio-project", Path.Combine(root, "project.nvscene"), "--studio-delivery-test", "--studio-export-test");
                // The export path comes from the report; an exported player must not carry the
                // editor's settings.json.
                string export = (string)report["exportPath"];
                Assert.False(File.Exists(Path.Combine(export, "settings.json")));
                // PLAY.cmd uses CRLF lines, and exactly one of them must start with start.
                string line = File.ReadAllText(Path.Combine(export, "PLAY.cmd")).Split("\r\n").Single(l => l.StartsWith("start "));
                // Splits the start line into quoted or bare words, strips the quotes and expands
                // %~dp0 to the export folder; Skip(2) drops the first two words, leaving the
                // program path and its arguments.
                var words = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"').Replace("%~dp0", export + Path.DirectorySeparatorChar)).Skip(2).ToArray();
                // Run hands the path to Programs, which starts it directly or through dotnet
                // depending on its .dll ending.
                var (_, log) = Run(root, words[0], words.Skip(1).Concat(new[] { "--studio-delivery-test" }).ToArray());
                // The three log lines must appear in this order; IndexOf gives -1 for a missing
                // line, which the first check catches.
                int gate = log.IndexOf("Sky gate opened"), checkpoint = log.IndexOf("Checkpoint reached: Cloud checkpoint"), back = log.IndexOf("Back at the checkpoint");
                Assert.True(gate >= 0 && checkpoint > gate && back > checkpoint, "Touch script, Checkpoint and Kill back to the checkpoint:\n" + log);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void BrokenScriptIsReportedAndPlayGoesOn()
        {
            string root = Workspace(), path = Path.Combine(root, "project.nvscene");
            try
            {
                var project = JObject.Parse(File.ReadAllText(path));
                // Replaces the crystal's script with one whose second line uses a command the
                // language lacks; the run must still pass and log that line number.
                project["entities"].First(e => (string)e["id"] == "crystal")["script"] = "on update\nspin 0 90 0\nend";
                File.WriteAllText(path, project.ToString());
                var (_, log) = Run(root, Studio, "--studio-data", Path.Combine(root, "data"), "--studio-project", path, "--studio-play", "--studio-delivery-test");
                Assert.Contains("Script error in Spinning crystal: Line 2: Unknown command: spin", log);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ReopensTheLastProjectFromTheRecentList()
        {
            string root = Workspace(), data = Path.Combine(root, "data");
            try
            {
                Run(root, Studio, "--studio-data", data, "--studio-project", Path.Combine(root, "project.nvscene"), "--studio-delivery-test", "--studio-export-test");
                var settings = JObject.Parse(File.ReadAllText(Path.Combine(data, "settings.json")));
                // The first run must record the opened project as the most recent entry; the
                // second run passes no project and still has to pass.
                Assert.Equal(Path.Combine(root, "project.nvscene"), (string)settings["recentProjects"][0]);
                Run(root, Studio, "--studio-data", data, "--studio-delivery-test", "--studio-export-test");
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void DefenseGamesAreWonPlayedInTheEditorAndExported()
        {
            string root = Programs.Folder();
            try { Run(root, Studio, "--studio-data", Path.Combine(root, "data"), "--defense-test"); }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void CloudStorageSaysItIsSwitchedOff()
        {
            string root = Programs.Folder(), output = Path.Combine(root, "cloud.json");
            // The outcome is read from the report's error field, which must contain the
            // switched-off message.
            using (var studio = new Programs(Studio, root, "--studio-data", Path.Combine(root, "data"), "--studio-cloud-test", "--studio-test-output", output)) studio.Exit(60);
            Assert.Contains("关闭云端存储", (string)Programs.Report(output)["error"]);
            Directory.Delete(root, true);
        }
    }
}
