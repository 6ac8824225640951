/*
 * Hosts the editor and its play modes. Boot either starts a hub server or this app. Awake creates
 * services, imports bundled art, sets up the scene and camera, and opens a project from the
 * command line or the settings. The OnGUI panel sends every action through Call, which uses
 * Services.Busy so that only one action runs at a time and reports errors to the console.
 * TogglePlay starts a DefenseRuntime on a copy of the project, or spawns a character whose
 * movement, script events and touch reactions Update drives. ExportPlayable copies the player
 * folder plus project assets. JoinHub downloads a hub map and its missing assets, then starts an
 * online runtime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Lanvatix.Studio
{
    /// <summary>The Studio: open document, scene, play mode, export and the hub client.</summary>
    public sealed class StudioApp : MonoBehaviour
    {
        /// <summary>
        /// One entity with a behavior during character play. touching holds last frame's overlap,
        /// so a touch reaction fires only when contact begins.
        /// </summary>
        sealed class Actor { public StudioEntity entity; public Transform target; public StudioScript script; public bool touching; }
        public StudioServices Services;
        public StudioDocument Document;
        public StudioScene Scene;
        public DefenseRuntime Defense;
        public bool Playing;
        /// <summary>
        /// Notify keeps this to its newest 200 lines.
        /// </summary>
        public readonly List<string> Console = new List<string>();
        public Vector3 Checkpoint;
        public int Collected;
        /// <summary>
        /// Defaults to the OS user name, or "Player" when that is blank.
        /// </summary>
        public string HubName = string.IsNullOrWhiteSpace(Environment.UserName) ? "Player" : Environment.UserName;
        public string HubEndpoint = GameApp.Arg("--hub-url", "http://127.0.0.1:17881");
        public string HubRoomId = "", HubStatus = "";
        public JArray HubMaps = new JArray(), HubRooms = new JArray();
        readonly List<Actor> actors = new List<Actor>();
        Camera view;
        CharacterController character;
        float yaw, fall;
        bool autoPlay;
        const float PanelWidth = 380;
        Vector2 scroll;
        string projectPath = "", assetPath = "", meshyName = "", meshyPrompt = "";

        /// <summary>
        /// Runs on load without being called. With --hub-server the process becomes a hub server
        /// and the studio never starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            if (GameApp.HasArg("--hub-server")) new GameObject("Studio Hub").AddComponent<StudioHubServer>();
            else new GameObject("Lanvatix Studio").AddComponent<StudioApp>();
        }

        void Awake()
        {
            Services = new StudioServices(this);
            ImportDefenseArt();
            Document = new StudioDocument();
            Scene = new GameObject("Studio scene").AddComponent<StudioScene>();
            Scene.Initialize(this);
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            view = camera.AddComponent<Camera>();
            camera.AddComponent<StudioGrid>().App = this;
            // The command-line project wins. Otherwise the last project is used when its file
            // still exists. A file that fails to decode leaves an empty project and a console
            // message.
            string path = GameApp.Arg("--studio-project", "");
            if (path == "" && File.Exists(Services.Settings.lastProject ?? "")) path = Services.Settings.lastProject;
            try { if (path != "") { Document.Replace(StudioDocument.Decode(File.ReadAllText(path)), path, false); RememberCurrentProject(); } }
            catch (Exception e) { Notify("Could not open " + path + ": " + e.Message); Document.Replace(new StudioProject(), null, false); }
            Scene.Rebuild(Document.Project);
            FrameAll();
            projectPath = Document.FilePath ?? "";
            autoPlay = GameApp.HasArg("--studio-play");
            // Each test flag attaches its probe to this object.
            if (GameApp.HasArg("--defense-test")) gameObject.AddComponent<DefenseProbe>();
            if (GameApp.HasArg("--studio-cloud-test")) gameObject.AddComponent<StudioCloudProbe>();
            if (GameApp.HasArg("--studio-delivery-test")) gameObject.AddComponent<StudioDeliveryProbe>();
            if (GameApp.HasArg("--hub-test-role")) gameObject.AddComponent<StudioHubProbe>();
        }

        void ImportDefenseArt()
        {
            // Bundled .glb files become models named "Defense / " plus the file name, and .png
            // files become icons. Each is skipped if one of that name already exists. A failure is
            // reported per file, so one bad file does not stop the rest.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "DefenseArt")))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                try
                {
                    if (file.EndsWith(".glb") && !Services.Assets.Any(a => a.name == "Defense / " + name)) Services.ImportBytes(File.ReadAllBytes(file), "Defense / " + name, "Lanvatix Studio", "", "");
                    if (file.EndsWith(".png") && !Services.Icons.Any(i => i.name == name)) Services.ImportIconFile(file);
                }
                catch (Exception e) { Notify("Defense art " + name + ": " + e.Message); }
            }
        }

        public void Notify(string text)
        {
            Console.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + text);
            if (Console.Count > 200) Console.RemoveAt(0);
            Debug.Log(text);
        }

        public void FrameAll()
        {
            var bounds = Scene.Bounds(Scene.Objects.Keys);
            var look = Quaternion.Euler(30, 0, 0);
            // The camera pitches 30° down and backs off max(8, 2.2 × extents). For extents of
            // magnitude 5 that is 11 units.
            view.transform.SetPositionAndRotation(bounds.center - look * Vector3.forward * Mathf.Max(8, bounds.extents.magnitude * 2.2f), look);
        }

        public void PreserveDraft()
        {
            var p = Document.Project;
            // A recovery copy is written when the document is dirty, or when it has never been
            // saved and has entities. A clean saved project and a clean empty draft are skipped.
            if (!Document.Dirty && (Document.FilePath != null || p.entities.Count == 0)) return;
            // The file name joins the project id with a UTC timestamp, so repeated drafts of one
            // project do not overwrite each other unless written in the same second.
            StudioDocument.AtomicWrite(Path.Combine(StudioProjectHistory.RecoveryFolder, p.id + "-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + ".nvscene"), StudioDocument.Encode(p));
        }

        public void Open(string path) { Open(StudioDocument.Decode(File.ReadAllText(path)), path); }

        public void Open(StudioProject project, string path)
        {
            // The draft is saved before the document is replaced, so unsaved work survives opening
            // another project.
            PreserveDraft();
            Document.Replace(project, path, false);
            Scene.Rebuild(project); FrameAll();
            projectPath = Document.FilePath ?? "";
            Services.Status = (path == null ? "New project: " : "Opened ") + project.name + RememberCurrentProject();
        }

        public string RememberCurrentProject()
        {
            // Returns an empty string on success so callers can append the result directly to a
            // status line.
            try { Services.RememberProject(Document.FilePath); return ""; }
            catch (Exception e) { return " · recent projects not saved: " + e.Message; }
        }

        public string ExportPlayable(bool reveal)
        {
            if (Playing) throw new InvalidOperationException("Stop playtesting before exporting.");
            var p = Document.Project;
            // Every run of non-alphanumeric characters becomes one hyphen, with none at the ends.
            // For example, "My Game! 2" becomes "My-Game-2".
            string name = string.Join("-", new string(p.name.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // An empty name or one over 60 characters falls back to the project id.
            string exports = Path.Combine(StudioServices.DataPath, "exports"), folder = Path.Combine(exports, name.Length == 0 || name.Length > 60 ? p.id : name);
            // An earlier export with the same folder name is deleted first.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // Full paths are used because CopyPlayer compares them exactly against directories it
            // walks.
            var skip = new[] { exports, StudioServices.AssetsPath, StudioServices.ProjectsPath, StudioProjectHistory.RecoveryFolder }.Select(Path.GetFullPath).ToArray();
            CopyPlayer(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar), folder, skip);
            string exe = Path.Combine(folder, "LanvatixStudio.exe"), host = Path.Combine(AppContext.BaseDirectory, "LanvatixStudio");
            // If the copied build has no LanvatixStudio.exe, one is made from the host binary, or
            // from the dll when there is no host.
            if (!File.Exists(exe)) File.Copy(File.Exists(host) ? host : Path.Combine(AppContext.BaseDirectory, "LanvatixStudio.dll"), exe);
            // The launcher points the data folder and project at the export folder and starts play
            // right away.
            File.WriteAllText(Path.Combine(folder, "PLAY.cmd"), "@echo off\r\ncd /d \"%~dp0\"\r\nstart \"\" \"%~dp0LanvatixStudio.exe\" --studio-data \"%~dp0.\" --studio-project \"%~dp0project.nvscene\" --studio-play\r\n");
            StudioDocument.AtomicWrite(Path.Combine(folder, "project.nvscene"), StudioDocument.Encode(p));
            Directory.CreateDirectory(Path.Combine(folder, "assets"));
            foreach (var asset in StudioServices.ProjectAssets(p))
            {
                string source = Path.Combine(StudioServices.AssetsPath, asset);
                // A missing asset throws, and the caller reports it. Files already copied stay in
                // the folder.
                if (!File.Exists(source)) throw new FileNotFoundException("A scene asset is missing: " + asset);
                File.Copy(source, Path.Combine(folder, "assets", asset));
            }
            Notify("Exported playable build: " + folder);
            if (reveal) try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); } catch (Exception e) { Notify("Open the folder yourself: " + e.Message); }
            return folder;
        }

        static void CopyPlayer(string from, string to, string[] skip)
        {
            Directory.CreateDirectory(to);
            // When the data folder itself is copied, only binaries, runtime json files and
            // extensionless files are taken.
            bool data = from == Path.GetFullPath(StudioServices.DataPath).TrimEnd(Path.DirectorySeparatorChar);
            foreach (var file in Directory.GetFiles(from))
            {
                string name = Path.GetFileName(file);
                if (data && !(name.EndsWith(".dll") || name.EndsWith(".exe") || name.EndsWith(".pdb") || name.EndsWith(".deps.json") || name.EndsWith(".runtimeconfig.json") || !Path.HasExtension(name))) continue;
                File.Copy(file, Path.Combine(to, name));
            }
            foreach (var dir in Directory.GetDirectories(from))
                if (!skip.Contains(dir)) CopyPlayer(dir, Path.Combine(to, Path.GetFileName(dir)), skip);
        }

        public void TogglePlay()
        {
            if (Playing) { StopPlay(); return; }
            var project = Document.Project;
            Playing = true;
            Scene.Rebuild(project);
            // Defense projects run on a copy made by an encode and decode round trip, so play does
            // not change the open document.
            if (project.defense != null && project.defense.enabled)
            {
                Defense = new GameObject("Gameplay runtime").AddComponent<DefenseRuntime>();
                Defense.Initialize(this, StudioDocument.Decode(StudioDocument.Encode(project)));
                return;
            }
            character = new GameObject("Player").AddComponent<CharacterController>();
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // The capsule's collider is removed so that only the CharacterController collides.
            var collider = body.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
            body.transform.SetParent(character.transform, false);
            body.GetComponent<Renderer>().sharedMaterial = Scene.Material(new Color(.96f, .62f, .25f));
            character.transform.position = Checkpoint = project.spawn;
            Collected = 0; fall = 0; yaw = 0;
            // Syncs transforms so that physics sees the spawn position before the first Move.
            Physics.SyncTransforms();
            // Only entities with a behavior other than None that have a scene object become
            // actors.
            foreach (var e in project.entities.Where(e => e.behavior != "None" && Scene.Objects.ContainsKey(e.id)))
            {
                var actor = new Actor { entity = e, target = Scene.Objects[e.id].transform };
                // A script that fails to compile stays null, but the actor is still added and
                // simply runs no events.
                if (e.behavior == "Script")
                    try { actor.script = StudioScript.Compile(e.script); }
                    catch (Exception problem) { Notify("Script error in " + e.name + ": " + problem.Message); }
                actors.Add(actor);
            }
            // The loop runs over a copy so it survives changes to actors made during a script
            // call.
            foreach (var actor in actors.ToArray()) Run(actor, "start", 0);
        }

        void StopPlay()
        {
            // The hub is left before the runtime is destroyed, and only if the session was online.
            if (Defense != null) { if (Defense.Online) Defense.LeaveOnline?.Invoke(); Destroy(Defense.gameObject); Defense = null; }
            if (character != null) Destroy(character.gameObject);
            character = null; actors.Clear(); Playing = false; HubRoomId = "";
            Scene.Rebuild(Document.Project);
            FrameAll();
        }

        public void Teleport(Vector3 position)
        {
            if (character == null) return;
            // The controller is disabled while its transform is moved, because an enabled
            // CharacterController can overwrite a direct position change.
            character.enabled = false; character.transform.position = position; character.enabled = true;
            fall = 0; Physics.SyncTransforms();
        }

        void Run(Actor actor, string eventName, float dt)
        {
            // A null script is skipped. That covers a failed compile and a script disabled by an
            // earlier runtime error in this session.
            if (actor.script == null) return;
            try { actor.script.Run(eventName, actor.target, this, dt); }
            catch (Exception problem) { actor.script = null; Notify("Script error in " + actor.entity.name + ": " + problem.Message); }
        }

        void Update()
        {
            // Autoplay waits until no scene asset is still loading, then fires only once.
            if (autoPlay && Scene.Loading == 0) { autoPlay = false; if (!Playing) TogglePlay(); }
            if (Input.GetKeyDown(KeyCode.F5)) TogglePlay();
            // Clicks over the panel are ignored. Any other click clears the selection and selects
            // the handle that was hit, if any.
            if (!Playing && Input.GetMouseButtonDown(0) && Input.mousePosition.x > PanelWidth + 16)
            {
                Document.Selection.Clear();
                if (Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, 1000f) && hit.collider.GetComponentInParent<StudioHandle>() is StudioHandle handle) Document.Selection.Add(handle.Id);
            }
            // The rest applies only to character play. Defense play has no character.
            if (character == null) return;
            float dt = Time.deltaTime;
            if (Input.GetMouseButton(1)) yaw += Input.GetAxis("Mouse X") * 3;
            float x = (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1 : 0) - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1 : 0);
            float z = (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1 : 0) - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1 : 0);
            // Input is clamped so diagonals are not faster. Speed is 5, or 9 while Shift is held,
            // and it is rotated by the camera yaw.
            var move = Quaternion.Euler(0, yaw, 0) * Vector3.ClampMagnitude(new Vector3(x, 0, z), 1) * (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 9 : 5);
            if (move.sqrMagnitude > .01f) character.transform.rotation = Quaternion.LookRotation(move);
            // On the ground, a small downward speed keeps the controller grounded, or Space jumps
            // at 7.5. In the air, gravity removes 20 per second.
            if (character.isGrounded) fall = Input.GetKeyDown(KeyCode.Space) ? 7.5f : -1; else fall -= 20 * dt;
            character.Move((move + Vector3.up * fall) * dt);
            // Falling below y = −50 returns the player to the checkpoint.
            if (character.transform.position.y < -50) Teleport(Checkpoint);
            foreach (var actor in actors.ToArray())
            {
                Run(actor, "update", dt);
                var collider = actor.target.GetComponent<Collider>();
                // Contact needs an enabled collider on an active object whose bounding box
                // overlaps the character's.
                bool touching = collider != null && collider.enabled && actor.target.gameObject.activeInHierarchy && collider.bounds.Intersects(character.bounds);
                if (touching && !actor.touching)
                {
                    // On first contact, Kill sends the player back, Script gets "touch", and any
                    // other behavior sets the checkpoint 2 units above the object. The message
                    // appears only when the checkpoint changes.
                    if (actor.entity.behavior == "Kill") Teleport(Checkpoint);
                    else if (actor.entity.behavior == "Script") Run(actor, "touch", 0);
                    else if (Checkpoint != actor.target.position + Vector3.up * 2) { Checkpoint = actor.target.position + Vector3.up * 2; Notify("Checkpoint reached: " + actor.entity.name); }
                }
                actor.touching = touching;
            }
            var look = Quaternion.Euler(20, yaw, 0);
            // Third-person camera: 7 units back along the yaw, tilted 20°, aimed from 1.5 above
            // the character.
            view.transform.SetPositionAndRotation(character.transform.position + Vector3.up * 1.5f - look * Vector3.forward * 7, look);
        }

        void OnGUI()
        {
            GUILayout.BeginArea(new Rect(8, 8, PanelWidth, Screen.height - 16));
            // While playing, only a Stop button is shown.
            if (Playing) { if (GUILayout.Button("Stop")) Call(TogglePlay); GUILayout.EndArea(); return; }
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label("Project · " + Document.Project.name);
            projectPath = GUILayout.TextField(projectPath);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("New")) Call(() => Open(new StudioProject(), null));
            if (GUILayout.Button("New defense")) Call(() => Open(DefenseTemplate.Create(Services), null));
            if (GUILayout.Button("New expedition")) Call(() => Open(DefenseTemplate.CreateExpedition(Services), null));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Open")) Call(() => Open(projectPath));
            // Without a path, the project is saved as its id in the projects folder, and the field
            // then shows the path used.
            if (GUILayout.Button("Save")) Call(() => { Document.Save(projectPath != "" ? projectPath : Path.Combine(StudioServices.ProjectsPath, Document.Project.id + ".nvscene")); projectPath = Document.FilePath; Services.Status = "Saved " + projectPath + RememberCurrentProject(); });
            GUILayout.EndHorizontal();
            foreach (var recent in Services.Settings.recentProjects.ToArray())
                if (GUILayout.Button(recent)) Call(() => Open(recent));
            GUILayout.Label("Play");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Play")) Call(TogglePlay);
            if (GUILayout.Button("Export")) Call(() => ExportPlayable(true));
            GUILayout.EndHorizontal();
            GUILayout.Label("Assets · " + Services.Assets.Count + " models · " + Services.Icons.Count + " icons");
            assetPath = GUILayout.TextField(assetPath);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Import model")) Call(() => { Services.ImportFile(assetPath); Services.Status = "Model imported: " + Path.GetFileName(assetPath); });
            if (GUILayout.Button("Import icon")) Call(() => { Services.ImportIconFile(assetPath); Services.Status = "Icon imported: " + Path.GetFileName(assetPath); });
            GUILayout.EndHorizontal();
            GUILayout.Label("Meshy · name and prompt");
            meshyName = GUILayout.TextField(meshyName);
            meshyPrompt = GUILayout.TextField(meshyPrompt);
            if (GUILayout.Button("Generate")) Call(() => Services.CreateMeshy(meshyName, meshyPrompt));
            foreach (var task in Services.Tasks.ToArray())
            {
                GUILayout.Label(task.name + " · " + task.mode + " · " + task.status + " " + task.progress + "% " + task.error);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Refresh")) Call(() => Services.PollMeshy(task));
                if (task.status == "SUCCEEDED" && GUILayout.Button("Download")) Call(() => Services.PollMeshy(task, true));
                if (task.status == "SUCCEEDED" && task.mode == "preview" && GUILayout.Button("Refine")) Call(() => Services.CreateMeshy(task.name, task.prompt, task.id));
                GUILayout.EndHorizontal();
            }
            GUILayout.Label("Settings · endpoint, token, Meshy key");
            Services.Settings.endpoint = GUILayout.TextField(Services.Settings.endpoint);
            Services.Settings.token = GUILayout.PasswordField(Services.Settings.token, '*');
            Services.MeshyKey = GUILayout.PasswordField(Services.MeshyKey, '*');
            if (GUILayout.Button("Save settings")) Call(Services.SaveSettings);
            GUILayout.Label("Cloud");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Refresh")) Call(Services.RefreshCloud);
            if (GUILayout.Button("Save")) Call(() => Services.SaveCloud(false));
            if (GUILayout.Button("Publish")) Call(() => Services.SaveCloud(true));
            if (GUILayout.Button("History")) Call(Services.History);
            GUILayout.EndHorizontal();
            foreach (var cloud in Services.CloudProjects.ToArray())
                if (GUILayout.Button("Open " + ((string)cloud["name"] ?? (string)cloud["id"]))) Call(() => Services.LoadCloud((string)cloud["id"]));
            GUILayout.Label("Hub · name and endpoint");
            HubName = GUILayout.TextField(HubName);
            HubEndpoint = GUILayout.TextField(HubEndpoint);
            if (GUILayout.Button("Refresh")) Call(RefreshHub);
            foreach (var map in HubMaps.ToArray())
                if (GUILayout.Button("Join " + map["name"])) Call(() => JoinHub((string)map["id"], null));
            foreach (var room in HubRooms.ToArray())
                if (GUILayout.Button("Join " + room["name"] + " · " + room["players"] + " players")) Call(() => JoinHub((string)room["map"], (string)room["id"]));
            GUILayout.Label(HubStatus);
            GUILayout.Label(Services.Status + (Services.Busy ? " · working" : ""));
            GUILayout.Label(string.Join("\n", Console.Skip(Math.Max(0, Console.Count - 6))));
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Wraps a synchronous action so that it shares the Busy guard and error reporting.
        /// </summary>
        void Call(Action call) { Call(() => { call(); return Task.CompletedTask; }); }

        async void Call(Func<Task> call)
        {
            // A call made while another is running is dropped, not queued.
            if (Services.Busy) return;
            Services.Busy = true;
            try { await call(); }
            catch (Exception e) { Notify(e.Message); }
            finally { Services.Busy = false; }
        }

        public async Task RefreshHub()
        {
            // Rooms are fetched only after the maps request succeeds. The status line is set only
            // when both succeed.
            HubMaps = (JArray)(await Hub("/v1/maps", "GET", null))["maps"];
            HubRooms = (JArray)(await Hub("/v1/rooms", "GET", null))["rooms"];
            HubStatus = "Studio Hub · " + HubMaps.Count + " maps · " + HubRooms.Count + " rooms";
        }

        async Task<JObject> Hub(string path, string method, JObject body)
        {
            var reply = await StudioServices.Request(HubEndpoint + path, method, null, body == null ? null : Encoding.UTF8.GetBytes(body.ToString()));
            return JObject.Parse(Encoding.UTF8.GetString(reply));
        }

        public async Task JoinHub(string map, string room)
        {
            // With no room, a new room is created on the map. Otherwise the named room is joined.
            var session = room == null ? await Hub("/v1/rooms", "POST", new JObject { ["map"] = map, ["name"] = HubName })
                : await Hub("/v1/rooms/" + room + "/join", "POST", new JObject { ["name"] = HubName });
            HubStatus = "Downloading " + map;
            // The map is fetched at the exact revision the session reports.
            var text = await StudioServices.Request(HubEndpoint + "/v1/maps/" + (string)session["map"] + "/" + (int)session["revision"], "GET", null);
            var project = StudioDocument.Decode(Encoding.UTF8.GetString(text));
            foreach (var asset in StudioServices.ProjectAssets(project))
            {
                bool icon = asset.EndsWith(".png");
                // Icons are skipped when the file exists. Models are skipped only when
                // HasValidAsset accepts them.
                if (icon ? File.Exists(Path.Combine(StudioServices.AssetsPath, asset)) : StudioServices.HasValidAsset(asset)) continue;
                // Each asset download is capped at 64 MiB.
                var bytes = await StudioServices.Request(HubEndpoint + "/v1/assets/" + asset, "GET", null, limit: 64 * 1024 * 1024);
                if (!icon) { StudioServices.WriteAsset(asset, bytes); continue; }
                // An icon whose content hash does not match its file name aborts the join before
                // anything is written.
                if (StudioDocument.AssetHash(bytes).Replace(".glb", ".png") != asset) throw new IOException("Downloaded icon hash mismatch.");
                File.WriteAllBytes(Path.Combine(StudioServices.AssetsPath, asset), bytes);
            }
            // Any current play session is stopped before the online one starts.
            if (Playing) TogglePlay();
            Playing = true;
            Scene.Rebuild(project);
            Defense = new GameObject("Gameplay runtime").AddComponent<DefenseRuntime>();
            // The downloaded project is used directly. No copy is needed since it is not the open
            // document.
            Defense.Initialize(this, project);
            new StudioHubConnection(HubEndpoint, session).Attach(Defense);
            HubRoomId = (string)session["room"];
            HubStatus = "Online · " + project.defense.title;
        }
    }
}
