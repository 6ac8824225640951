/*
 * Runs a local hub that serves published maps and assets over HTTP and hosts multiplayer rooms
 * whose simulations run on Unity's main thread. The listener and websocket threads only buffer
 * requests and messages into concurrent queues. Update then drains a bounded number of them each
 * frame, so room, session and simulation state is only changed from the main thread. Each frame
 * handles up to 16 HTTP requests and 128 realtime packets, steps every room at a fixed 30 Hz,
 * broadcasts compressed snapshots at 30 Hz, and expires idle sessions and empty rooms. Awake loads
 * the publish token and opens both listeners; OnDestroy sets closing so the accept loop and the
 * enqueue paths stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Fleck;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class StudioHubServer : MonoBehaviour
    {
        /// <summary>
        /// One player in a room. The token is the bearer secret checked both by the HTTP room
        /// routes and by the websocket handshake. seen is the clock time of the player's last
        /// activity; it drives input clearing after 0.8 s and removal after 20 s.
        /// </summary>
        sealed class Session
        {
            public string token, id, name;
            public float seen;
        }
        /// <summary>
        /// The Fleck callback threads only write closed, which is why it is volatile. The other
        /// fields are set and read on the main thread.
        /// </summary>
        sealed class RealtimePeer
        {
            public IWebSocketConnection socket;
            public Room room;
            public Session session;
            public volatile bool closed;
            public Task sending;
            /// <summary>
            /// Highest event id the client reported, clamped to the simulation's current id, used
            /// to trim events from broadcast snapshots.
            /// </summary>
            public int afterEvent;
            /// <summary>
            /// Counts messages within the one-second window that starts at packetWindow, for the
            /// 120-per-second limit.
            /// </summary>
            public int packets;
            public float packetWindow;
            public float sendingAt;
        }
        sealed class RealtimePacket
        {
            public RealtimePeer peer;
            public string text;
            /// <summary>
            /// True for the packet queued when a connection opens; such a packet has no text.
            /// </summary>
            public bool open;
        }
        sealed class Pending
        {
            public HttpListenerContext context;
            public byte[] body;
        }
        sealed class Room
        {
            public string id, map, name; public int revision;
            public DefenseSimulation sim;
            public List<Session> sessions = new();
            /// <summary>
            /// Last clock time the room had at least one session; the room is dropped 60 s after
            /// this.
            /// </summary>
            public float emptyAt;
        }
        ConcurrentQueue<Pending> queue = new();
        ConcurrentQueue<RealtimePacket> realtimeQueue = new();
        /// <summary>
        /// Touched only on the main thread, by DrainRealtime, BroadcastRealtime and StopRealtime.
        /// </summary>
        readonly List<RealtimePeer> realtimePeers = new();
        Dictionary<string, Room> rooms = new();
        WebSocketServer realtimeServer;
        HttpListener listener;
        string data, token;
        /// <summary>
        /// clock is unscaled seconds summed since start. accumulator holds time not yet consumed by
        /// fixed 1/30 s ticks. nextSnapshot is the clock time of the next broadcast.
        /// </summary>
        float clock, accumulator, nextSnapshot;
        /// <summary>
        /// Incremented for each created room and appended to its display name.
        /// </summary>
        int serial;
        bool closing;

        /// <summary>
        /// Binds the websocket server to loopback on the port given by --hub-stream-port, or 17882
        /// by default.
        /// </summary>
        void StartRealtime()
        {
            FleckLog.Level = LogLevel.Error;
            realtimeServer = new WebSocketServer("ws://127.0.0.1:" + GameApp.Arg("--hub-stream-port", "17882"), true);
            // Disabling Nagle's algorithm lets small snapshot frames go out without coalescing
            // delay.
            realtimeServer.ListenerSocket.NoDelay = true;
            // These callbacks run on Fleck's threads, so they only set closed or queue work for
            // the main thread.
            realtimeServer.Start(socket =>
            {
                var peer = new RealtimePeer { socket = socket };
                socket.OnOpen = () => EnqueueRealtime(peer, null, true);
                socket.OnMessage = message =>
                {
                    // Text over 8192 characters closes the connection without being queued.
                    if (message.Length > 8192) { peer.closed = true; socket.Close(); return; }
                    EnqueueRealtime(peer, message, false);
                };
                socket.OnBinary = bytes =>
                {
                    peer.closed = true; socket.Close();
                };
                socket.OnClose = () => peer.closed = true;
                socket.OnError = _ => peer.closed = true;
            });
        }
        /// <summary>
        /// Called from socket threads. When shutting down or when 512 packets are already waiting,
        /// the sender is closed rather than letting the queue grow.
        /// </summary>
        void EnqueueRealtime(RealtimePeer peer, string text, bool open)
        {
            if (closing || realtimeQueue.Count >= 512) { peer.closed = true; peer.socket.Close(); return; }
            realtimeQueue.Enqueue(new RealtimePacket { peer = peer, text = text, open = open });
        }
        /// <summary>
        /// Applies at most 128 queued packets per frame, then sweeps every peer, removing closed
        /// ones and clearing their input.
        /// </summary>
        void DrainRealtime()
        {
            for (int n = 0; n < 128 && realtimeQueue.TryDequeue(out var packet); n++)
            {
                var peer = packet.peer; if (peer.closed) continue;
                try
                {
                    if (packet.open)
                    {
                        // The room id is the last path segment, e.g. "/rooms/abc/" gives "abc".
                        string roomId = peer.socket.ConnectionInfo.Path.Trim('/').Split('/').Last();
                        // If the handshake has no Authorization header this is null, and no
                        // session can match it below.
                        string bearer = peer.socket.ConnectionInfo.Headers.FirstOrDefault(h => h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)).Value;
                        if (!rooms.TryGetValue(roomId, out var room)) throw new IOException("Unknown room");
                        var session = room.sessions.Find(s => bearer == "Bearer " + s.token);
                        if (session == null) throw new IOException("Session required");
                        // A new connection for the same session replaces older ones. They are
                        // marked closed here and removed by the sweep below; the new peer is not
                        // in the list yet, so it is untouched.
                        foreach (var old in realtimePeers.Where(p => p.session == session)) { old.closed = true; old.socket.Close(); }
                        // The rate window starts at open, so the first second of input is counted
                        // from the handshake.
                        peer.room = room; peer.session = session; peer.packetWindow = clock; realtimePeers.Add(peer);
                        continue;
                    }
                    // Once a session has left or expired, any further message from its connection
                    // ends that connection.
                    if (peer.session == null || !peer.room.sessions.Contains(peer.session)) throw new IOException("Session ended");
                    // For example, the 121st message inside the same second throws and closes the
                    // peer.
                    if (clock - peer.packetWindow >= 1) { peer.packetWindow = clock; peer.packets = 0; }
                    if (++peer.packets > 120) throw new IOException("Input rate exceeded");
                    // A parse failure here, or any exception from the simulation, reaches the
                    // catch and closes the peer.
                    var input = JsonUtility.FromJson<DefenseInput>(packet.text);
                    // For example, lastEvent 500 while the simulation's eventId is 40 becomes 40,
                    // and a negative value becomes 0.
                    peer.afterEvent = Mathf.Clamp(input.lastEvent, 0, peer.room.sim.State.eventId);
                    // Refreshing seen keeps the session alive and stops the 0.8 s check in Update
                    // from clearing its input.
                    peer.session.seen = clock;
                    peer.room.sim.Input(peer.session.id, input);
                }
                catch
                {
                    peer.closed = true; peer.socket.Close();
                }
            }
            // Iterates over a copy because closed peers are removed from the list inside the loop.
            foreach (var peer in realtimePeers.ToArray())
            {
                // A send still pending after 3 s, or a failed one, marks the peer as stalled and
                // closes it.
                if (peer.sending != null && ((!peer.sending.IsCompleted && clock - peer.sendingAt > 3) || peer.sending.IsFaulted)) peer.closed = true;
                if (peer.session != null && !peer.room.sessions.Contains(peer.session)) peer.closed = true;
                if (peer.closed)
                {
                    // Input is cleared only if no other open peer serves the same session, so
                    // replacing a connection does not drop the player's current input.
                    if (peer.session != null && !realtimePeers.Any(p => p != peer && !p.closed && p.session == peer.session)) peer.room.sim.ClearInput(peer.session.id);
                    peer.socket.Close(); realtimePeers.Remove(peer);
                }
            }
        }
        /// <summary>
        /// Paced by nextSnapshot advancing 1/30 s at a time. If it has fallen more than one
        /// interval behind, e.g. after a stall, it jumps to clock + rate instead of sending a burst
        /// of catch-up frames.
        /// </summary>
        void BroadcastRealtime()
        {
            const float rate = 1 / 30f;
            if (clock < nextSnapshot) return;
            nextSnapshot += rate;
            if (nextSnapshot < clock - rate) nextSnapshot = clock + rate;
            foreach (var group in realtimePeers.Where(p => !p.closed).GroupBy(p => p.room))
            {
                // One snapshot per room, trimmed to events after the smallest afterEvent among its
                // peers, so every peer still gets events it has not acknowledged; peers further
                // ahead receive some again.
                var bytes = StudioWire.Compress(Snapshot(group.Key.sim.State, group.Min(p => p.afterEvent)));
                // A peer whose previous send has not finished skips this snapshot instead of
                // queueing another one.
                foreach (var peer in group)
                    if (peer.sending == null || peer.sending.IsCompleted)
                    {
                        try { peer.sendingAt = clock; peer.sending = peer.socket.Send(bytes); } catch { peer.closed = true; }
                    }
            }
        }
        void StopRealtime()
        {
            foreach (var peer in realtimePeers) { peer.closed = true; peer.socket.Close(); }
            realtimeServer?.Dispose();
        }
        /// <summary>
        /// runInBackground and a 30 fps target keep the simulation ticking while the window is
        /// unfocused.
        /// </summary>
        void Awake()
        {
            Application.runInBackground = true; Application.targetFrameRate = 30; QualitySettings.vSyncCount = 0;
            data = GameApp.Arg("--hub-data", Path.Combine(Application.persistentDataPath, "StudioHub"));
            Directory.CreateDirectory(data); Directory.CreateDirectory(Path.Combine(data, "maps")); Directory.CreateDirectory(Path.Combine(data, "assets"));
            string tokenFile = GameApp.Arg("--hub-token-file", "");
            // A token file given by --hub-token-file takes precedence over the
            // STUDIO_PUBLISH_TOKEN environment variable, and its contents are trimmed.
            token = string.IsNullOrEmpty(tokenFile) ? Environment.GetEnvironmentVariable("STUDIO_PUBLISH_TOKEN") : File.ReadAllText(tokenFile).Trim();
            // Throwing here stops startup before either listener opens.
            if (string.IsNullOrEmpty(token) || token.Length < 32) throw new InvalidOperationException("A publish token of at least 32 characters is required.");
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + GameApp.Arg("--hub-port", "17881") + "/");
            listener.Start();
            StartRealtime();
            // Listen is not awaited; it keeps running as a background accept loop.
            Listen(); Debug.Log("STUDIO_HUB_READY authoritative simulation / local bind");
        }
        /// <summary>
        /// Each context is handed to Read without awaiting, so a slow upload does not hold up
        /// accepting the next request.
        /// </summary>
        async Task Listen()
        {
            while (!closing) try { var context = await listener.GetContextAsync().ConfigureAwait(false); _ = Read(context); }
                catch (Exception e) { if (!closing) Debug.LogWarning(e.Message); }
        }
        /// <summary>
        /// Runs off the main thread and only buffers the body. The size limit is 64 MiB for asset
        /// routes, 16 KiB for room routes and 4 MiB otherwise.
        /// </summary>
        async Task Read(HttpListenerContext context)
        {
            try
            {
                // Refuse excess work before buffering large bodies.
                if (queue.Count > 128) { Reply(context, 503, new JObject { ["error"] = "Server busy" }); return; }
                long limit = context.Request.Url.AbsolutePath.StartsWith("/v1/assets/") ? 64L*1024*1024
                    : context.Request.Url.AbsolutePath.StartsWith("/v1/rooms/") ? 16L*1024 : 4L*1024*1024;
                // The declared length is checked first. The loop below also counts the bytes
                // actually read, because a request may not declare its length.
                if (context.Request.ContentLength64 > limit) throw new IOException("Request too large");
                using var stream = new MemoryStream();
                var buffer = new byte[65536]; int count;
                while ((count = await context.Request.InputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    if (stream.Length + count > limit) throw new IOException("Request too large");
                    stream.Write(buffer, 0, count);
                }
                queue.Enqueue(new Pending { context = context, body = stream.ToArray() });
            }
            catch { Reply(context, 400, new JObject { ["error"] = "Invalid request body" }); }
        }
        /// <summary>
        /// The order is: HTTP work, realtime input, simulation ticks, broadcast, expiry. This way,
        /// input arriving this frame is applied before the ticks that use it.
        /// </summary>
        void Update()
        {
            clock += Time.unscaledDeltaTime;
            // Capping each frame's contribution at 0.2 s limits a long stall to 6 catch-up ticks
            // (0.2 / (1/30)).
            accumulator += Mathf.Min(Time.unscaledDeltaTime, .2f);
            for (int i = 0; i < 16 && queue.TryDequeue(out var work); i++) Handle(work);
            DrainRealtime();
            while (accumulator >= 1 / 30f)
            {
                accumulator -= 1 / 30f;
                foreach (var room in rooms.Values)
                {
                    // Sessions silent for more than 0.8 s have their input cleared before every
                    // tick, so a disconnected player stops acting.
                    foreach (var session in room.sessions) if (clock - session.seen > .8f) room.sim.ClearInput(session.id);
                    room.sim.Tick(1 / 30f);
                }
            }
            BroadcastRealtime();
            foreach (var room in rooms.Values.ToArray())
            {
                // Sessions silent for 20 s leave the simulation. A room without sessions is
                // removed once 60 s have passed since emptyAt.
                foreach (var expired in room.sessions.Where(s => clock - s.seen > 20).ToArray()) { room.sim.Leave(expired.id); room.sessions.Remove(expired); }
                if (room.sessions.Count > 0) room.emptyAt = clock;
                else if (clock - room.emptyAt > 60) rooms.Remove(room.id);
            }
        }
        /// <summary>
        /// Routes one buffered request on the main thread. IOException and
        /// InvalidOperationException messages are returned with status 400, other exceptions give a
        /// generic 400, and UnauthorizedAccessException from RequirePublisher gives 403.
        /// </summary>
        void Handle(Pending work)
        {
            var context = work.context;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string method = context.Request.HttpMethod;
                // Asset bodies stay raw binary; an empty body becomes an empty JObject.
                var body = work.body.Length > 0 && !path.StartsWith("/v1/assets/") ? JObject.Parse(Encoding.UTF8.GetString(work.body)) : new JObject();

                if (path == "/v1/health")
                {
                    Reply(context, 200, new JObject
                {
                    ["service"] = "Lanvatix Studio Hub", ["version"] = "0.4.3", ["rooms"] = rooms.Count,
                    ["authority"] = "server", ["realtime"] = "websocket", ["snapshotHz"] = 30
                });
                    return;
                }

                if (segments.Length == 3 && segments[0] == "v1" && segments[1] == "assets")
                {
                    string asset = segments[2];
                    // The asset name must pass at least one of the two checks.
                    if (!StudioDocument.SafeAsset(asset) && !DefenseConfig.SafeIcon(asset)) throw new IOException("Invalid asset ID");
                    string file = Path.Combine(data, "assets", asset);
                    if (method == "GET")
                    {
                        if (!File.Exists(file)) { Reply(context, 404, new JObject { ["error"] = "Asset not found" }); return; }
                        ReplyBytes(context, 200, File.ReadAllBytes(file), asset.EndsWith("png") ? "image/png" : "model/gltf-binary");
                        return;
                    }
                    if (method != "PUT") throw new IOException("Method not supported");
                    RequirePublisher(context);
                    // Assets are content-addressed: the name must equal the hash of the uploaded
                    // bytes, with the ".glb" suffix swapped for ".png" on image uploads.
                    string hash = StudioDocument.AssetHash(work.body);
                    if (asset.EndsWith(".png")) hash = hash.Replace(".glb", ".png");
                    if (hash != asset) throw new IOException("Asset hash mismatch");
                    // An existing file is left as is, since a matching name means matching
                    // content. New files are refused if the folder would exceed 1 GiB.
                    if (!File.Exists(file))
                    {
                        long stored = new DirectoryInfo(Path.Combine(data, "assets")).EnumerateFiles().Sum(f => f.Length);
                        if (stored + work.body.Length > 1024L*1024*1024) throw new IOException("Asset storage quota reached");
                        File.WriteAllBytes(file, work.body);
                    }
                    Reply(context, 200, new JObject { ["ok"] = true });
                    return;
                }

                if (path == "/v1/maps" && method == "GET")
                {
                    var maps = new JArray();
                    // Only the latest summary of each map is listed.
                    foreach (string file in Directory.GetFiles(Path.Combine(data, "maps"), "*-latest.json")) maps.Add(JObject.Parse(File.ReadAllText(file)));
                    Reply(context, 200, new JObject { ["maps"] = maps });
                    return;
                }
                if (segments.Length >= 3 && segments[1] == "maps")
                {
                    string id = segments[2];
                    if (!StudioDocument.SafeId(id)) throw new IOException("Invalid map ID");
                    string latest = Path.Combine(data, "maps", id + "-latest.json");
                    if (method == "POST" && segments.Length == 3)
                    {
                        RequirePublisher(context);
                        var project = StudioDocument.Decode(body["project"].ToString());
                        if (project.id != id || project.defense?.enabled != true) throw new IOException("Publish a map with gameplay systems enabled");
                        foreach (string asset in StudioServices.ProjectAssets(project)) if (!File.Exists(Path.Combine(data, "assets", asset))) throw new IOException("Map has missing assets");
                        // At most 30 maps can be published, but republishing an existing map is
                        // still allowed at the limit.
                        if (Directory.GetFiles(Path.Combine(data, "maps"), "*-latest.json").Length >= 30 && !File.Exists(latest)) throw new IOException("Map limit reached");
                        // The revision is one more than the current latest summary, or 1 for a new
                        // map.
                        int revision = File.Exists(latest) ? (int)JObject.Parse(File.ReadAllText(latest))["revision"] + 1 : 1;
                        var summary = new JObject { ["id"] = id, ["revision"] = revision, ["name"] = project.defense.title,
                            ["description"] = (string)body["description"] ?? project.defense.objectives.goalDescription, ["players"] = 4,
                            ["waves"] = project.defense.waves.Count, ["mode"] = project.defense.objectives.automaticWaves ? "波次挑战" : "自定义目标", ["publishedUtc"] = DateTime.UtcNow.ToString("o"), ["icon"] = project.defense.weapons[0].icon };
                        if (((string)summary["description"]).Length > 300) throw new IOException("Description is too long");
                        // The scene is written before the summary, so the latest summary never
                        // names a revision that is not yet on disk.
                        StudioDocument.AtomicWrite(Path.Combine(data, "maps", id + "-" + revision + ".nvscene"), StudioDocument.Encode(project));
                        StudioDocument.AtomicWrite(latest, summary.ToString());
                        Reply(context, 200, summary);
                        return;
                    }
                    if (method != "GET") throw new IOException("Method not supported");
                    if (!File.Exists(latest)) { Reply(context, 404, new JObject { ["error"] = "Map not found" }); return; }
                    // A fourth segment selects an explicit revision; otherwise the latest revision
                    // is used.
                    int selected = segments.Length > 3 ? int.Parse(segments[3]) : (int)JObject.Parse(File.ReadAllText(latest))["revision"];
                    ReplyBytes(context, 200, File.ReadAllBytes(Path.Combine(data, "maps", id + "-" + selected + ".nvscene")), "application/json");
                    return;
                }

                if (path == "/v1/rooms" && method == "GET")
                {
                    Reply(context, 200, new JObject { ["rooms"] = new JArray(rooms.Values.Select(r => new JObject
                    {
                        ["id"] = r.id, ["map"] = r.map, ["revision"] = r.revision, ["name"] = r.name, ["players"] = r.sessions.Count,
                        ["phase"] = r.sim.State.phase, ["wave"] = r.sim.State.wave + 1
                    })) });
                    return;
                }
                // At most 8 rooms. A new room loads the map's latest revision, and its creator is
                // joined immediately.
                if (path == "/v1/rooms" && method == "POST")
                {
                    if (rooms.Count >= 8) { Reply(context, 429, new JObject { ["error"] = "All room slots are occupied" }); return; }
                    string id = (string)body["map"]; if (!StudioDocument.SafeId(id)) throw new IOException("Invalid map ID");
                    var summary = JObject.Parse(File.ReadAllText(Path.Combine(data, "maps", id + "-latest.json")));
                    int revision = (int)summary["revision"];
                    var project = StudioDocument.Decode(File.ReadAllText(Path.Combine(data, "maps", id + "-" + revision + ".nvscene")));
                    var created = new Room { id = Guid.NewGuid().ToString("N"), map = id, revision = revision,
                        name = (string)summary["name"] + " #" + (++serial), sim = new DefenseSimulation(project), emptyAt = clock };
                    rooms.Add(created.id, created);
                    Join(context, created, (string)body["name"]);
                    return;
                }
                // Apart from join, room routes need the bearer token of a session in that room.
                if (segments.Length == 4 && segments[1] == "rooms" && rooms.TryGetValue(segments[2], out var room))
                {
                    if (method != "POST") throw new IOException("Method not supported");
                    if (segments[3] == "join") { Join(context, room, (string)body["name"]); return; }
                    string bearer = context.Request.Headers["Authorization"] ?? "";
                    var session = room.sessions.Find(s => bearer == "Bearer " + s.token);
                    if (session == null) { Reply(context, 401, new JObject { ["error"] = "Room session required" }); return; }
                    session.seen = clock;
                    if (segments[3] == "leave") { room.sim.Leave(session.id); room.sessions.Remove(session); Reply(context, 200, new JObject { ["ok"] = true }); return; }
                    if (segments[3] == "input")
                    {
                        var input = JsonUtility.FromJson<DefenseInput>(body.ToString());
                        room.sim.Input(session.id, input);
                        // The HTTP input route replies with a snapshot holding only events after
                        // the client's lastEvent.
                        ReplyBytes(context, 200, Snapshot(room.sim.State, input.lastEvent), "application/json");
                        return;
                    }
                    if (segments[3] == "state") { ReplyBytes(context, 200, Encoding.UTF8.GetBytes(JsonUtility.ToJson(room.sim.State)), "application/json"); return; }
                }
                Reply(context, 404, new JObject { ["error"] = "Route not found" });
            }
            catch (UnauthorizedAccessException) { Reply(context, 403, new JObject { ["error"] = "Publisher authorization required" }); }
            catch (Exception e) { Reply(context, 400, new JObject { ["error"] = e is IOException || e is InvalidOperationException ? e.Message : "Invalid request" }); }
        }
        /// <summary>
        /// Swaps in a filtered event list only while serializing, and the finally block restores
        /// the full list even if serialization throws. For example, with event ids 3, 4 and 5 and
        /// afterEvent 4, only event 5 is sent.
        /// </summary>
        static byte[] Snapshot(DefenseState state, int afterEvent)
        {
            var all = state.events;
            try
            {
                state.events = all.Where(e => e.id > afterEvent).ToList();
                return Encoding.UTF8.GetBytes(JsonUtility.ToJson(state));
            }
            finally { state.events = all; }
        }
        /// <summary>
        /// Refuses a room with 4 sessions or a finished game. It strips control characters and
        /// angle brackets from the name, falling back to "Guest", and issues a token from 32 random
        /// bytes.
        /// </summary>
        void Join(HttpListenerContext context, Room room, string name)
        {
            if (room.sessions.Count >= 4 || room.sim.State.phase == "Won" || room.sim.State.phase == "Lost") { Reply(context, 409, new JObject { ["error"] = "Room is full or finished" }); return; }
            name = new string((name ?? "Guest").Where(ch => !char.IsControl(ch) && ch != '<' && ch != '>').ToArray()).Trim();
            if (name == "") name = "Guest";
            var bytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var session = new Session { id = Guid.NewGuid().ToString("N"), token = Convert.ToBase64String(bytes), name = name, seen = clock };
            room.sessions.Add(session); room.sim.Join(session.id, name);
            Reply(context, 200, new JObject { ["room"] = room.id, ["map"] = room.map, ["revision"] = room.revision, ["player"] = session.id, ["token"] = session.token, ["name"] = name });
        }
        /// <summary>
        /// Compares the whole Authorization header with "Bearer " plus the publish token loaded in
        /// Awake.
        /// </summary>
        void RequirePublisher(HttpListenerContext context) { if (context.Request.Headers["Authorization"] != "Bearer " + token) throw new UnauthorizedAccessException(); }
        static void Reply(HttpListenerContext c, int status, JObject body) => ReplyBytes(c, status, Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None)), "application/json");
        /// <summary>
        /// async void, so callers do not wait for the write. Any failure aborts the response
        /// instead of throwing.
        /// </summary>
        static async void ReplyBytes(HttpListenerContext c, int status, byte[] bytes, string type)
        {
            try { c.Response.StatusCode = status; c.Response.ContentType = type; c.Response.ContentLength64 = bytes.Length; await c.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length); c.Response.Close(); }
            catch { try { c.Response.Abort(); } catch {} }
        }
        /// <summary>
        /// Setting closing first makes Listen and EnqueueRealtime stop taking work while the
        /// listeners shut down.
        /// </summary>
        void OnDestroy() { closing = true; StopRealtime(); try { listener?.Stop(); listener?.Close(); } catch {} }
    }
}
