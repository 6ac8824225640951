/*
 * Runs a delivery test on the sample project as a coroutine: it waits up to 90 seconds for scene
 * loading plus one more second, then checks the project name, 22 entities, and that both model
 * entities render at meter scale with supported shaders. With --studio-export-test it exports the
 * project and inspects the output folder. Otherwise it expects an exported player: play running,
 * the scene script logged, and edit mode leaving the document unchanged. A JSON result is written
 * before quitting with code 0 or 3.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class StudioDeliveryProbe : MonoBehaviour
    {
        int checks;

        void Check(bool value, string message)
        {
            checks++;
            if (!value) throw new Exception(message);
        }

        IEnumerator Start()
        {
            var app = GetComponent<StudioApp>();
            string error = "", export = "";
            yield return null;
            float deadline = Time.realtimeSinceStartup + 90;
            while (app.Scene.Loading > 0 && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSeconds(1);
            try
            {
                var p = app.Document.Project;
                Check(p.name == "Cloud Garden · Studio Demo", "Sample project opened");
                Check(p.entities.Count == 22, "All sample entities loaded");
                Check(app.Scene.Loading == 0, "All assets finished loading");
                var models = p.entities.Where(e => e.kind == "Model").ToArray();
                Check(models.Length == 2, "Both real Meshy models present");
                foreach (var model in models)
                {
                    var renderers = app.Scene.Objects[model.id].GetComponentsInChildren<Renderer>();
                    Check(renderers.Length > 0, "Model renders: " + model.name);
                    // Requires the model's local bounds to be taller than 3 units, which is the
                    // test's sign of meter scale.
                    Check(StudioScene.LocalBounds(
                        app.Scene.Objects[model.id].transform).size.y > 3f,
                        "Meter scale: " + model.name);
                    // Every material on every renderer must exist, have a supported shader, and
                    // not fall back to Unity's error shader.
                    foreach (var material in renderers.SelectMany(r => r.sharedMaterials))
                        Check(material && material.shader && material.shader.isSupported &&
                              material.shader.name != "Hidden/InternalErrorShader",
                            "Supported model shader: " + model.name);
                }

                if (GameApp.HasArg("--studio-export-test"))
                {
                    // ExportPlayable returns the export folder, and every file check below is
                    // relative to it.
                    export = app.ExportPlayable(false);
                    Check(File.Exists(Path.Combine(export, "LanvatixStudio.exe")),
                        "Export contains player");
                    Check(File.Exists(Path.Combine(export, "PLAY.cmd")),
                        "Export contains launch command");
                    // The exported scene file must equal a fresh encoding of the in-memory
                    // project, character for character.
                    Check(StudioDocument.Encode(p) ==
                        File.ReadAllText(Path.Combine(export, "project.nvscene")),
                        "Exported project matches editor");
                    // The settings file and the stored credential file must stay out of the
                    // exported folder.
                    Check(!File.Exists(Path.Combine(export, "settings.json")) &&
                        !File.Exists(Path.Combine(export, "meshy.dpapi")),
                        "Export excludes credentials");
                    foreach (var model in models)
                        Check(File.Exists(Path.Combine(export, "assets", model.asset)),
                            "Export includes model: " + model.name);
                }
                else
                {
                    // This branch expects play to be running already once loading ends.
                    Check(app.Playing, "Export starts play after models load");
                    Check(FindFirstObjectByType<CharacterController>() != null,
                        "Export creates playable character");
                    Check(app.Console.Any(line => line.Contains("Welcome to Cloud Garden")),
                        "Export executes scene script");
                    app.TogglePlay();
                    Check(!app.Playing, "Export can return to edit mode");
                    // Dirty must stay false, showing that playing did not alter the document.
                    Check(!app.Document.Dirty, "Play leaves exported scene unchanged");
                    Check(app.Document.Project.entities.Count == 22,
                        "Edit mode retains all objects");
                }
            }
            catch (Exception exception) { error = exception.ToString(); }
            // Built even after a failure, recording entity and model counts from the document as
            // it now stands.
            var result = new Result
            {
                passed = error == "",
                checks = checks,
                error = error,
                exportPath = export,
                entities = app.Document.Project.entities.Count,
                models = app.Document.Project.entities.Count(e => e.kind == "Model"),
                utc = DateTime.UtcNow.ToString("O")
            };
            StudioDocument.AtomicWrite(GameApp.Arg("--studio-test-output",
                Path.Combine(StudioServices.DataPath, "delivery-test.json")),
                JsonUtility.ToJson(result, true));
            Debug.Log("STUDIO_DELIVERY " + (result.passed ? "PASS" : "FAIL") + " " + checks + " " + error);
            Application.Quit(result.passed ? 0 : 3);
        }

        [Serializable]
        sealed class Result
        {
            public bool passed;
            public int checks;
            public int entities;
            public int models;
            public string error;
            public string exportPath;
            public string utc;
        }
    }
}
