/*
 * Automates a cloud-open test: it loads a cloud project, verifies its two model assets, corrupts
 * one cached file and confirms a reload repairs it, waits for scene loading, then starts play
 * during a further load and confirms that load fails with IOException while the play scene stays
 * unchanged. The first failing Check throws and ends the sequence, a JSON result is written and
 * the app quits with code 0 or 3.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class StudioCloudProbe : MonoBehaviour
    {
        int checks;

        /// <summary>
        /// The count goes up before the test, so a failed run's count includes the failing check.
        /// </summary>
        void Check(bool value, string message)
        {
            checks++;
            if (!value) throw new Exception(message);
        }

        /// <summary>
        /// Every exception is caught inside, so none escapes this async void method.
        /// </summary>
        async void Start()
        {
            var app = GetComponent<StudioApp>();
            // An empty error string is what marks the result as passed.
            string error = "";
            try
            {
                string id = GameApp.Arg("--studio-cloud-project", "b3ded1d0c1a846789bb4f8caa3bbee01");
                await app.Services.LoadCloud(id, 0, true);
                string[] hashes = app.Document.Project.entities
                    .Where(e => e.kind == "Model").Select(e => e.asset).Distinct().ToArray();
                Check(hashes.Length == 2, "Two published Meshy assets loaded");
                Check(hashes.All(StudioServices.HasValidAsset), "Downloaded assets verify");
                Check(new StudioServices(app).Settings.lastProject == app.Document.FilePath,
                    "Cloud open persists the recent project");

                // Three arbitrary bytes replace the first cached asset, so it fails HasValidAsset
                // until the reload rewrites it.
                File.WriteAllBytes(Path.Combine(StudioServices.AssetsPath, hashes[0]),
                    new byte[] { 1, 2, 3 });
                Check(!StudioServices.HasValidAsset(hashes[0]), "Deliberately corrupt isolated cache detected");
                await app.Services.LoadCloud(id, 0, true);
                Check(hashes.All(StudioServices.HasValidAsset), "Cloud reload repairs corrupt cache");

                // Waits frame by frame for at most 60 real seconds; on timeout the next check
                // fails rather than hanging.
                float deadline = Time.realtimeSinceStartup + 60;
                while (app.Scene.Loading > 0 && Time.realtimeSinceStartup < deadline)
                    await Task.Yield();
                Check(app.Scene.Loading == 0, "Cloud models ready");

                string before = StudioDocument.Encode(app.Document.Project);
                // Left unawaited so that play starts while this load is still in flight.
                Task pending = app.Services.LoadCloud(id, 0, true);
                app.TogglePlay();
                Check(app.Playing, "Play can start while a download is pending");
                bool rejected = false;
                try { await pending; }
                catch (IOException) { rejected = true; }
                Check(rejected, "Pending cloud load refuses to replace active play scene");
                Check(app.Playing && before == StudioDocument.Encode(app.Document.Project),
                    "Active play scene remains intact");
                app.TogglePlay();
                Check(!app.Playing, "Play stops after rejected cloud load");
            }
            catch (Exception exception) { error = exception.ToString(); }
            var result = new Result
            {
                passed = error == "",
                checks = checks,
                error = error,
                utc = DateTime.UtcNow.ToString("O")
            };
            StudioDocument.AtomicWrite(GameApp.Arg("--studio-test-output",
                Path.Combine(StudioServices.DataPath, "cloud-test.json")),
                JsonUtility.ToJson(result, true));
            Debug.Log("STUDIO_CLOUD_PROBE " + (result.passed ? "PASS" : "FAIL") + " " + error);
            Application.Quit(result.passed ? 0 : 3);
        }

        [Serializable]
        sealed class Result
        {
            public bool passed;
            public int checks;
            public string error;
            public string utc;
        }
    }
}
