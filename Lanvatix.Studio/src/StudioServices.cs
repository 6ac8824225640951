using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Lanvatix.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Lanvatix.Studio
{
    [Serializable]
    public sealed class StudioSettings
    {
        public string endpoint="http://127.0.0.1:17880";
        public string token="";
        public string lastProject="";
        public List<string>recentProjects=new List<string>();
    }
    [Serializable]
    public sealed class StudioAsset
    {
        public string hash,name,provider,taskId,prompt,createdUtc;
    }
    [Serializable]
    public sealed class StudioMeshyTask
    {
        public string id,name,prompt,mode;
        public int progress;
        public string status="PENDING",error="",asset="";
    }
    /// <summary>Local assets, Meshy and Lightsail clients.</summary>
    public sealed class StudioServices
    {
        /// <summary>
        /// Root of all local data. The --studio-data argument overrides the default
        /// Documents/LanvatixStudio folder, and the path is made absolute so prefix checks against
        /// it compare like with like.
        /// </summary>
        public static string DataPath { get { return Path.GetFullPath(GameApp.Arg("--studio-data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LanvatixStudio"))); } }
        public static string AssetsPath { get { return Path.Combine(DataPath, "assets"); } }
        public static string ProjectsPath { get { return Path.Combine(DataPath, "projects"); } }
        public StudioSettings Settings = new StudioSettings();
        public readonly List<StudioAsset> Assets = new List<StudioAsset>();
        public readonly List<StudioAsset> Icons = new List<StudioAsset>();
        public readonly List<StudioMeshyTask> Tasks = new List<StudioMeshyTask>();
        public List<JObject> CloudProjects = new List<JObject>();
        public List<JObject> Revisions = new List<JObject>();
        public readonly Dictionary<string, int> CloudVersions = new Dictionary<string, int>();
        public string MeshyKey = "";
        public string Status = "Local workspace ready";
        readonly StudioApp app;
        public bool Busy;
        const string MeshyEndpoint = "https://api.meshy.ai/openapi/v2/text-to-3d";

        public StudioServices(StudioApp owner)
        {
            app = owner;
            Directory.CreateDirectory(DataPath); Directory.CreateDirectory(ProjectsPath); Directory.CreateDirectory(AssetsPath);
            // Each file loads in isolation, so a broken file leaves that member at its default and
            // the rest still load. Status ends up holding the message of the last failure.
            void Load(Action read) { try { read(); } catch (Exception problem) { Status = "Settings: " + problem.Message; } }
            Load(() =>
            {
                var path = Path.Combine(DataPath, "settings.json");
                // JsonUtility replaces the whole settings object, so fields absent from the file
                // keep the defaults above.
                if (File.Exists(path)) Settings = JsonUtility.FromJson<StudioSettings>(File.ReadAllText(path));
            });
            void LoadList<T>(List<T> list, string file) { Load(() => { var path = Path.Combine(DataPath, file); if (File.Exists(path)) list.AddRange(JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path))); }); }
            LoadList(Assets, "library.json"); LoadList(Icons, "icons.json"); LoadList(Tasks, "meshy-tasks.json");
            Load(() =>
            {
                // Merged into the readonly dictionary instead of reassigning it. Duplicate keys in
                // the file resolve to the last value.
                if (File.Exists(Path.Combine(DataPath, "cloud-versions.json")))
                    foreach (var version in JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(Path.Combine(DataPath, "cloud-versions.json")))) CloudVersions[version.Key] = version.Value;
            });
            Load(() =>
            {
                // The environment variable takes precedence. The stored encrypted key is only read
                // when the variable is unset or empty.
                MeshyKey = Environment.GetEnvironmentVariable("MESHY_API_KEY") ?? "";
                if (string.IsNullOrEmpty(MeshyKey)) MeshyKey = ReadSecret();
            });
        }
        public void SaveSettings()
        {
            StudioDocument.AtomicWrite(Path.Combine(DataPath, "settings.json"), JsonUtility.ToJson(Settings, true));
            // An empty key leaves any previously stored secret file in place. A non-empty key is
            // trimmed before it is protected.
            if (!string.IsNullOrWhiteSpace(MeshyKey)) WriteSecret(MeshyKey.Trim());
            Status = "Settings saved on this computer";
        }

        public void RememberProject(string path)
        {
            // Drafts in the recovery folder never enter the recent list or become lastProject.
            if (string.IsNullOrEmpty(path) || StudioProjectHistory.IsRecovery(path)) return;
            Settings.recentProjects = StudioProjectHistory.Record(Settings, path);
            Settings.lastProject = Path.GetFullPath(path);
            StudioDocument.AtomicWrite(Path.Combine(DataPath, "settings.json"), JsonUtility.ToJson(Settings, true));
        }

        public static bool HasValidAsset(string hash)
        {
            if (!StudioDocument.SafeAsset(hash)) return false;
            var path = Path.Combine(AssetsPath, hash);
            if (!File.Exists(path)) return false;
            // Recomputes SHA-256 over the file contents. The name must be the lowercase hex digest
            // plus ".glb" for the file to count as valid, and an unreadable file counts as
            // invalid.
            try { using (var stream = File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create()) return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2"))) + ".glb" == hash; }
            catch (IOException) { return false; }
        }

        public static void WriteAsset(string hash, byte[] bytes)
        {
            if (!StudioDocument.SafeAsset(hash) || StudioDocument.AssetHash(bytes) != hash) throw new InvalidDataException("Asset hash mismatch.");
            // A unique temp name and CreateNew keep concurrent writers of the same hash from
            // sharing one temp file.
            string path = Path.Combine(AssetsPath, hash), temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // Replace or Move swaps the file in whole. The finally block only finds a temp
                // file if this step failed.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        static string ReadSecret()
        {
            var path = Path.Combine(DataPath, "meshy.dpapi");
            if (!File.Exists(path)) return "";
            // The file is hex pairs of the protected bytes written by WriteSecret. An odd trailing
            // character is ignored by the integer division.
            var hex = File.ReadAllText(path).Trim(); var raw = new byte[hex.Length / 2];
            for (var i = 0; i < raw.Length; i++) raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            // UTF-16 matches the encoding WriteSecret uses.
            return Encoding.Unicode.GetString(WindowsCredential.Unprotect(raw));
        }
        static void WriteSecret(string secret)
        {
            var protectedData = WindowsCredential.Protect(Encoding.Unicode.GetBytes(secret));
            StudioDocument.AtomicWrite(Path.Combine(DataPath, "meshy.dpapi"), string.Concat(protectedData.Select(b => b.ToString("x2"))));
        }
        public static void ValidateEndpoint(string endpoint)
        {
            Uri uri;
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) throw new ArgumentException("Invalid cloud endpoint.");
            // Plain HTTP is accepted only for loopback hosts. Anything else must be HTTPS.
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && (uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host == "[::1]"))) throw new ArgumentException("Cloud requires HTTPS or the local SSH tunnel.");
        }
        public static async Task<byte[]> Request(string url, string method, string token, byte[] body = null, string contentType = "application/json", int limit = 4 * 1024 * 1024, int timeout = 90, Action<ulong, ulong> progress = null, int idleTimeout = 0)
        {
            using (var request = new UnityWebRequest(url, method))
            {
                // Redirects are not followed, so the Authorization header only goes to the URL
                // given. LimitedDownload stops the transfer once the body would exceed limit
                // bytes.
                request.downloadHandler = new LimitedDownload(limit); request.timeout = timeout; request.redirectLimit = 0; request.useHttpContinue = false;
                if (body != null) { request.uploadHandler = new UploadHandlerRaw(body); request.SetRequestHeader("Content-Type", contentType); }
                if (!string.IsNullOrEmpty(token)) request.SetRequestHeader("Authorization", "Bearer " + token);
                var op = request.SendWebRequest(); var received = 0UL; var changedAt = Time.realtimeSinceStartup; var nextProgress = 0f;
                while (!op.isDone)
                {
                    await Task.Yield(); var now = Time.realtimeSinceStartup;
                    if (request.downloadedBytes != received) { received = request.downloadedBytes; changedAt = now; }
                    // Progress is reported at most every 0.15 s. total is 0 when Content-Length is
                    // missing or unparsable.
                    if (progress != null && now >= nextProgress) { nextProgress = now + .15f; ulong total; ulong.TryParse(request.GetResponseHeader("Content-Length"), out total); progress(received, total); }
                    // idleTimeout counts seconds since the last change in received bytes,
                    // independent of the overall timeout. 0 disables it.
                    if (idleTimeout > 0 && now - changedAt > idleTimeout) { request.Abort(); throw new IOException("下载暂时中断，请重试；已完成的地图资产会保留在本机。"); }
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    // Only JSON error bodies are echoed, cut to 350 characters. Otherwise Unity's
                    // error text is used.
                    var message = (request.GetResponseHeader("Content-Type") ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase) ? request.downloadHandler.text : "";
                    if (message.Length > 350) message = message.Substring(0, 350);
                    throw new IOException("HTTP " + request.responseCode + ": " + (string.IsNullOrWhiteSpace(message) ? request.error : message));
                }
                return request.downloadHandler.data;
            }
        }

        static void RequireCloudStorage() { throw new NotSupportedException("工程仅保存在本机，当前版本已关闭云端存储。"); }

        async Task<JObject> Cloud(string path, string method = "GET", JObject body = null)
        {
            RequireCloudStorage();
            ValidateEndpoint(Settings.endpoint);
            var bytes = body == null ? null : Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            var response = await Request(Settings.endpoint.TrimEnd('/') + "/v1/" + path, method, Settings.token, bytes);
            return JObject.Parse(Encoding.UTF8.GetString(response));
        }

        public async Task RefreshCloud()
        {
            var response = await Cloud("projects");
            CloudProjects = response["projects"].Select(p => (JObject)p).ToList();
            Status = "Lightsail connected · " + CloudProjects.Count + " projects";
        }

        public async Task SaveCloud(bool publish)
        {
            RequireCloudStorage();
            ValidateEndpoint(Settings.endpoint);
            if (app.Playing) throw new InvalidOperationException("Stop playtesting before publishing.");
            // The encode/decode round trip gives a detached copy, so edits made while awaiting
            // uploads don't change what is sent.
            var snapshot = StudioDocument.Decode(StudioDocument.Encode(app.Document.Project));
            foreach (var hash in snapshot.entities.Where(e => e.kind == "Model").Select(e => e.asset).Distinct())
            {
                var path = Path.Combine(AssetsPath, hash);
                if (!File.Exists(path)) throw new FileNotFoundException("A scene asset is missing: " + hash);
                var bytes = File.ReadAllBytes(path);
                if (StudioDocument.AssetHash(bytes) != hash) throw new IOException("Asset hash mismatch.");
                // Every referenced model is uploaded, and re-verified against its hash, before the
                // project that points at it.
                await Request(Settings.endpoint.TrimEnd('/') + "/v1/assets/" + hash, "PUT", Settings.token, bytes, "model/gltf-binary");
            }
            int expected;
            // 0 means this machine has never synced the project. The server receives this as the
            // revision the save is based on.
            var baseRevision = CloudVersions.TryGetValue(snapshot.id, out expected) ? expected : 0;
            var result = await Cloud("projects/" + snapshot.id, "PUT", new JObject { ["baseRevision"] = baseRevision, ["project"] = JObject.Parse(StudioDocument.Encode(snapshot)) });
            var next = (int)result["revision"];
            // The revision is only recorded after the PUT succeeded.
            CloudVersions[snapshot.id] = next; SaveVersions();
            if (publish) { await Cloud("projects/" + snapshot.id + "/publish", "POST", new JObject { ["revision"] = next }); Status = "Published " + snapshot.name + " · release " + next; app.Notify(Status); }
            else Status = "Cloud saved · revision " + next;
            await RefreshCloud(); Status = (publish?"Published release ":"Cloud saved revision ") + next + " · " + snapshot.name;
        }

        public async Task LoadCloud(string id, int revision = 0, bool released = false)
        {
            RequireCloudStorage();
            if (!StudioDocument.SafeId(id)) throw new ArgumentException("Invalid project ID.");
            if (app.Playing) throw new InvalidOperationException("Stop playtesting before opening a cloud project.");
            // Encoded snapshot used below to detect edits made while assets download.
            var current = StudioDocument.Encode(app.Document.Project);
            var response = await Cloud(released ? "published/" + id : "projects/" + id + (revision > 0 ? "/revisions/" + revision : ""));
            var project = StudioDocument.Decode(response["project"].ToString());
            foreach (var hash in project.entities.Where(e => e.kind == "Model").Select(e => e.asset).Distinct())
                if (!HasValidAsset(hash))
                {
                    var bytes = await Request(Settings.endpoint.TrimEnd('/') + "/v1/assets/" + hash, "GET", Settings.token, contentType: "application/json", limit: 64 * 1024 * 1024);
                    if (StudioDocument.AssetHash(bytes) != hash) throw new IOException("Downloaded asset hash mismatch.");
                    WriteAsset(hash, bytes);
                    // Write happens before registration, so the library never lists a hash without
                    // its file.
                    RegisterAsset(hash, "Cloud asset", "Cloud", "", "");
                }
            if (current != StudioDocument.Encode(app.Document.Project)) throw new IOException("Your scene changed during download. Downloaded assets are cached; open the cloud project again when ready.");
            if (app.Playing) throw new IOException("Playtesting started during download. Stop playtesting before opening the cloud project again.");
            // The current scene is kept as a draft before it is replaced.
            app.PreserveDraft();
            app.Document.Replace(project, null, false);
            CloudVersions[id] = (int)response["revision"]; SaveVersions();
            app.Document.Save(Path.Combine(ProjectsPath, project.id + ".nvscene"));
            app.Scene.Rebuild(project); app.FrameAll(); Status = "Loaded " + project.name + " · revision " + response["revision"] + app.RememberCurrentProject();
        }

        public async Task History()
        {
            var result = await Cloud("projects/" + app.Document.Project.id + "/revisions");
            Revisions = result["revisions"].Select(r => (JObject)r).ToList(); Status = "Revision history loaded";
        }

        public async Task CreateMeshy(string name, string prompt, string previewId = null)
        {
            if (string.IsNullOrWhiteSpace(MeshyKey)) throw new InvalidOperationException("Enter your Meshy API key in Settings.");
            if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || string.IsNullOrWhiteSpace(prompt) || prompt.Length > 800) throw new ArgumentException("Use an asset name and a prompt of 1–800 characters.");
            JObject body;
            if (previewId != null)
                body = new JObject { ["mode"] = "refine", ["preview_task_id"] = previewId, ["enable_pbr"] = true, ["target_formats"] = new JArray("glb") };
            else
                body = new JObject { ["mode"] = "preview", ["prompt"] = prompt, ["ai_model"] = "meshy-6", ["topology"] = "triangle", ["target_polycount"] = 2500, ["should_remesh"] = true, ["moderation"] = true, ["target_formats"] = new JArray("glb") };
            var result = await Request(MeshyEndpoint, "POST", MeshyKey, Encoding.UTF8.GetBytes(body.ToString()));
            var response = JObject.Parse(Encoding.UTF8.GetString(result));
            // Newest tasks go first. The task ID is whatever Meshy returned in "result".
            Tasks.Insert(0, new StudioMeshyTask { id = (string)response["result"], name = name, prompt = prompt, mode = previewId == null ? "preview" : "refine" });
            SaveTasks(); Status = "Meshy task submitted";
        }

        public async Task PollMeshy(StudioMeshyTask task, bool download = false)
        {
            // The ID is appended to the request path, so only letters, digits and hyphens up to
            // 100 characters are accepted.
            if (string.IsNullOrWhiteSpace(task.id) || task.id.Length > 100 || task.id.Any(c => !char.IsLetterOrDigit(c) && c != '-')) throw new ArgumentException("Invalid Meshy task ID.");
            var result = await Request(MeshyEndpoint + "/" + task.id, "GET", MeshyKey);
            var response = JObject.Parse(Encoding.UTF8.GetString(result));
            ApplyMeshyStatus(task, response); SaveTasks();
            Status = task.name + " · " + task.status + " " + task.progress + "%";
            if (download && task.status == "SUCCEEDED")
            {
                var url = (string)response["model_urls"]?["glb"];
                Uri glb;
                if (!Uri.TryCreate(url, UriKind.Absolute, out glb) || glb.Scheme != "https") throw new IOException("Meshy did not return a secure GLB download.");
                // No token is passed, so the Meshy key is never sent to the download host.
                var bytes = await Request(url, "GET", null, contentType: "application/json", limit: 64 * 1024 * 1024);
                task.asset = ImportBytes(bytes, task.name, "Meshy", task.id, task.prompt); SaveTasks();
                Status = "Meshy model imported: " + task.name;
            }
        }

        /// <summary>
        /// Missing progress reads as 0, and a missing task_error reads as an empty message.
        /// </summary>
        public static void ApplyMeshyStatus(StudioMeshyTask task, JObject response) { task.status = (string)response["status"]; task.progress = (int?)response["progress"] ?? 0; var error = response["task_error"] as JObject; task.error = (string)error?["message"] ?? ""; }

        public string ImportFile(string path)
        {
            if (!path.EndsWith(".glb", StringComparison.OrdinalIgnoreCase)) throw new IOException("Import a self-contained .glb file exported from Meshy or Blender.");
            // Size is checked before the whole file is read into memory.
            if (new FileInfo(path).Length > 64 * 1024 * 1024) throw new IOException("GLB limit is 64 MB.");
            return ImportBytes(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path), "Local GLB", "", "");
        }

        public string ImportIconFile(string path)
        {
            var file = new FileInfo(path);
            if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || file.Length > 4 * 1024 * 1024) throw new IOException("图标需要小于 4 MB 的 PNG。");
            var bytes = File.ReadAllBytes(path);
            // Checks the PNG signature start (byte 137, then "PNG"). 24 bytes is the minimum
            // needed to reach the width and height fields.
            if (bytes.Length < 24 || bytes[0] != 137 || Encoding.ASCII.GetString(bytes, 1, 3) != "PNG") throw new IOException("无效的 PNG 图标。");
            // Width and height are big-endian at offsets 16–23. For example, bytes 00 00 01 00
            // give 256. A top bit of 1 yields a negative int, which the range check rejects.
            var width = bytes[16] << 24 | bytes[17] << 16 | bytes[18] << 8 | bytes[19];
            var height = bytes[20] << 24 | bytes[21] << 16 | bytes[22] << 8 | bytes[23];
            if (width < 1 || height < 1 || width > 2048 || height > 2048) throw new IOException("图标最大 2048 × 2048。");
            // Icons reuse the content hash name with the extension swapped to .png.
            var hash = StudioDocument.AssetHash(bytes).Replace(".glb", ".png");
            File.WriteAllBytes(Path.Combine(AssetsPath, hash), bytes);
            // A re-imported identical icon keeps its first name and provider.
            if (!Icons.Any(i => i.hash == hash)) Icons.Add(new StudioAsset { hash = hash, name = Path.GetFileNameWithoutExtension(path), provider = "Local PNG" });
            StudioDocument.AtomicWrite(Path.Combine(DataPath, "icons.json"), JsonConvert.SerializeObject(Icons, Formatting.Indented));
            return hash;
        }

        /// <summary>
        /// Model entities plus defense assets, the latter only when defense is enabled. Each hash
        /// appears once.
        /// </summary>
        public static IEnumerable<string> ProjectAssets(StudioProject p) { return p.entities.Where(e => e.kind == "Model").Select(e => e.asset).Concat(p.defense != null && p.defense.enabled ? p.defense.Assets() : Enumerable.Empty<string>()).Distinct(); }

        public string ImportBytes(byte[] bytes, string name, string provider, string taskId, string prompt)
        {
            // GLB header: magic, version 2, and a declared total length equal to the byte count,
            // so truncated or padded files are rejected.
            if (bytes.Length < 20 || bytes.Length > 64 * 1024 * 1024 || Encoding.ASCII.GetString(bytes, 0, 4) != "glTF" || BitConverter.ToUInt32(bytes, 4) != 2 || BitConverter.ToUInt32(bytes, 8) != bytes.Length) throw new InvalidDataException("Expected a complete GLB 2.0 file under 64 MB.");
            var len = BitConverter.ToUInt32(bytes, 12);
            // The first chunk must be the JSON chunk, and its length at offset 12 must fit inside
            // the file after the 20-byte header.
            if (BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A || len > bytes.Length - 20) throw new InvalidDataException("Invalid GLB JSON chunk.");
            JObject json = JObject.Parse(Encoding.UTF8.GetString(bytes, 20, (int)len));
            foreach (var image in (json["buffers"] ?? new JArray()).Concat(json["images"] ?? new JArray()))
            {
                var uri = (string)image["uri"];
                // Only data: URIs are allowed. An entry with no uri (the embedded binary chunk)
                // passes.
                if (uri != null && !uri.StartsWith("data:", StringComparison.Ordinal)) throw new InvalidDataException("GLB must embed buffers and textures; external references are unsupported.");
            }
            var hash = StudioDocument.AssetHash(bytes); WriteAsset(hash, bytes); RegisterAsset(hash, name, provider, taskId, prompt);
            return hash;
        }

        void RegisterAsset(string hash, string name, string provider, string taskId, string prompt)
        {
            // An existing hash keeps its original metadata. The library file is still rewritten.
            if (!Assets.Exists(a => a.hash == hash)) Assets.Add(new StudioAsset { hash = hash, name = name, provider = provider, taskId = taskId, prompt = prompt, createdUtc = DateTime.UtcNow.ToString("O") });
            StudioDocument.AtomicWrite(Path.Combine(DataPath, "library.json"), JsonConvert.SerializeObject(Assets, Formatting.Indented));
        }
        public void SaveTasks() { StudioDocument.AtomicWrite(Path.Combine(DataPath, "meshy-tasks.json"), JsonConvert.SerializeObject(Tasks, Formatting.Indented)); }
        void SaveVersions() { StudioDocument.AtomicWrite(Path.Combine(DataPath, "cloud-versions.json"), JsonConvert.SerializeObject(CloudVersions, Formatting.Indented)); }
        sealed class LimitedDownload : DownloadHandlerScript
        {
            readonly int limit; readonly MemoryStream stream = new MemoryStream();
            public LimitedDownload(int max) : base(new byte[65536]) { limit = max; }
            /// <summary>
            /// Returning false makes Unity abort the request, so oversized bodies fail instead of
            /// growing without bound.
            /// </summary>
            protected override bool ReceiveData(byte[] data, int length) { if (data == null || stream.Length + length > limit) return false; stream.Write(data, 0, length); return true; }
            protected override byte[] GetData() { return stream.ToArray(); }
            protected override string GetText() { return Encoding.UTF8.GetString(stream.ToArray()); }
        }
    }
}
