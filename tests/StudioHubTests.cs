/*
 * Runs the Studio Hub as a separate LanvatixStudio process and checks its HTTP and WebSocket API.
 * Coverage includes token-guarded asset and map publishing, room creation and joining up to a cap,
 * session-authenticated input and state, filtered realtime snapshots and leaving. A second test
 * starts two Studio clients in test roles against one Hub room and reads their JSON reports. Every
 * started process gets the same publish token through its environment, the Hub streams on the port
 * after its HTTP port, and each test deletes its temp folder at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanvatix.Studio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Lanvatix.Tests
{
    /// The Studio Hub as its own process, and two Studios playing one room through it.
    [Collection("StudioData")]
    public sealed class StudioHubTests
    {
        /// <summary>
        /// Every Studio receives this value through STUDIO_PUBLISH_TOKEN; publishing signed with
        /// any other token is refused with 403.
        /// </summary>
        const string Token = "hub-test-publish-token-0123456789abcdef";

        static Programs Studio(string home, params string[] args)
        {
            return new Programs("LanvatixStudio", home, info => info.Environment["STUDIO_PUBLISH_TOKEN"] = Token, args);
        }

        static Programs Hub(int port, string folder)
        {
            // Streaming uses port + 1, so the first test's WebSocket goes to 18101, and the two
            // tests' base ports must stay at least two apart.
            var hub = Studio(folder, "--hub-server", "--hub-port", port.ToString(), "--hub-stream-port", (port + 1).ToString(), "--hub-data", Path.Combine(folder, "hub"));
            // Waits up to 60 seconds for the ready marker and shows the collected output when it
            // never appears.
            Assert.True(hub.WaitForOutput("STUDIO_HUB_READY", 60), hub.Output);
            return hub;
        }

        static StringContent Json(object body) => new StringContent(body.ToString(), Encoding.UTF8, "application/json");

        static async Task<HttpResponseMessage> Send(HttpClient http, HttpMethod method, string path, HttpContent body = null, string bearer = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = body };
            // Omitting bearer sends no Authorization header at all; the tests use that to provoke
            // 401.
            if (bearer != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            return await http.SendAsync(request);
        }

        static async Task<JObject> Ok(Task<HttpResponseMessage> call)
        {
            var response = await call; string text = await response.Content.ReadAsStringAsync();
            // Status and body go into the assertion message, so a failing call shows what the Hub
            // answered.
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + text);
            return JObject.Parse(text);
        }

        /// Publishes the defense template with its art as a publisher would: each asset PUT, then the map POSTed; null when refused.
        static async Task<string> PublishTemplate(HttpClient http, string token)
        {
            // Imports go into this test process's Studio data, so the template's asset hashes
            // match the files read from AssetsPath below.
            var services = new StudioServices(null);
            // PNG files go through the icon importer; other files are imported as models named
            // under Defense /.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "DefenseArt")))
                if (file.EndsWith(".png")) services.ImportIconFile(file);
                else services.ImportBytes(File.ReadAllBytes(file), "Defense / " + Path.GetFileNameWithoutExtension(file), "Test", "", "");
            StudioProject project = DefenseTemplate.Create(services);
            // Every asset the project references is uploaded before the map, and the first refused
            // upload returns null without posting the map.
            foreach (string asset in StudioServices.ProjectAssets(project))
                if ((await Send(http, HttpMethod.Put, "/v1/assets/" + asset, new ByteArrayContent(File.ReadAllBytes(Path.Combine(StudioServices.AssetsPath, asset))), token)).StatusCode != HttpStatusCode.OK) return null;
            // The encoded project is wrapped under a project key, and the map is addressed by the
            // project's id.
            var body = new JObject { ["project"] = JObject.Parse(StudioDocument.Encode(project)) };
            var response = await Send(http, HttpMethod.Post, "/v1/maps/" + project.id, Json(body), token);
            return response.StatusCode == HttpStatusCode.OK ? project.id : null;
        }

        [Fact]
        public async Task HubServesAssetsMapsRoomsAndFilteredRealtimeSnapshots()
        {
            // HTTP on 18100 and realtime streaming on 18101.
            string folder = Programs.Folder(); using var hub = Hub(18100, folder);
            try
            {
                // UseProxy = false keeps these loopback calls away from any process proxy,
                // including MeshyRun's routing.
                using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:18100"), Timeout = TimeSpan.FromSeconds(20) };
                Assert.Equal("server", (string)(await Ok(http.GetAsync("/v1/health")))["authority"]);

                // A random suffix gives content whose hash no earlier run stored, so the 404
                // before upload is meaningful.
                byte[] asset = Encoding.UTF8.GetBytes("glTF test asset " + Guid.NewGuid());
                string name = StudioDocument.AssetHash(asset);
                // A wrong token is refused before anything is stored, which the following 404
                // confirms.
                Assert.Equal(HttpStatusCode.Forbidden, (await Send(http, HttpMethod.Put, "/v1/assets/" + name, new ByteArrayContent(asset), "wrong-token-0123456789abcdef0123456789")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/v1/assets/" + name)).StatusCode);
                await Ok(Send(http, HttpMethod.Put, "/v1/assets/" + name, new ByteArrayContent(asset), Token));
                Assert.Equal(asset, await http.GetByteArrayAsync("/v1/assets/" + name));

                // A wrong token makes the first asset PUT fail, so PublishTemplate returns null
                // before posting the map.
                Assert.Null(await PublishTemplate(http, "wrong-token-0123456789abcdef0123456789"));
                string map = await PublishTemplate(http, Token);
                Assert.NotNull(map);
                var maps = (JArray)(await Ok(http.GetAsync("/v1/maps")))["maps"];
                // The listing must show the published id with the template's name.
                Assert.Contains(maps, m => (string)m["id"] == map && (string)m["name"] == "星港守夜");

                // Creating a room also returns a session (token and player) for its creator, who
                // counts as the first player.
                var first = await Ok(Send(http, HttpMethod.Post, "/v1/rooms", Json(new JObject { ["map"] = map, ["name"] = "A" })));
                string room = (string)first["room"];
                var sessions = new[] { first }.ToList();
                // Three joins bring the room to four sessions, and the test expects a fifth join
                // to be refused with 409.
                for (int i = 0; i < 3; i++) sessions.Add(await Ok(Send(http, HttpMethod.Post, "/v1/rooms/" + room + "/join", Json(new JObject { ["name"] = "P" + i }))));
                Assert.Equal(HttpStatusCode.Conflict, (await Send(http, HttpMethod.Post, "/v1/rooms/" + room + "/join", Json(new JObject { ["name"] = "Late" }))).StatusCode);

                // An input with a command is applied by the room's simulation (upgrade event), a session is required.
                string token = (string)first["token"], player = (string)first["player"];
                // Sequence 1 with x = 1 is held movement, and the upgrade command carries its own
                // commandSequence.
                var input = new JObject { ["sequence"] = 1, ["x"] = 1, ["action"] = "upgrade", ["item"] = "damage1", ["commandSequence"] = 1 };
                // The same input without a session token is refused with 401.
                Assert.Equal(HttpStatusCode.Unauthorized, (await Send(http, HttpMethod.Post, "/v1/rooms/" + room + "/input", Json(input))).StatusCode);
                await Ok(Send(http, HttpMethod.Post, "/v1/rooms/" + room + "/input", Json(input), token));
                JObject state = null;
                // Polls state up to 40 times, 50 ms apart, until the simulation reports this
                // player's lastInput as 1.
                for (int i = 0; i < 40; i++)
                {
                    state = await Ok(Send(http, HttpMethod.Post, "/v1/rooms/" + room + "/state", Json(new JObject()), token));
                    if ((int)state["players"].First(p => (string)p["id"] == player)["lastInput"] == 1) break;
                    await Task.Delay(50);
                }
                var me = state["players"].First(p => (string)p["id"] == player);
                Assert.Equal(1, (int)me["lastInput"]);
                Assert.True((float)me["position"]["x"] > 0.05f, "held input moves the player");
                Assert.Contains("damage1", state["upgrades"].Select(u => (string)u));
                // The event id seen here is sent as lastEvent on the socket, so the snapshot
                // checked below must hold only later events.
                int seen = (int)state["eventId"];
                Assert.True(seen >= 1);

                // Realtime: a snapshot after the input only carries events newer than the lastEvent it sent.
                var second = sessions[1];
                using (var socket = new ClientWebSocket())
                {
                    // A null proxy keeps the WebSocket off the process proxy, like the HTTP
                    // client.
                    socket.Options.Proxy = null;
                    // The second session authenticates the socket with its bearer token in the
                    // handshake header.
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + (string)second["token"]);
                    // One 20 second budget covers connecting, sending and every receive.
                    using var cancel = new CancellationTokenSource(20_000);
                    await socket.ConnectAsync(new Uri("ws://127.0.0.1:18101/" + room), cancel.Token);
                    // A build command for a wall at (6, 0, 6); the loop below skips snapshots
                    // until one carries a build event.
                    var build = new JObject { ["sequence"] = 1, ["lastEvent"] = seen, ["action"] = "build", ["item"] = "wall", ["point"] = new JObject { ["x"] = 6, ["y"] = 0, ["z"] = 6 }, ["commandSequence"] = 1 };
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(build.ToString())), WebSocketMessageType.Text, true, cancel.Token);
                    JObject snapshot = null; var buffer = new byte[1 << 16];
                    while (snapshot == null)
                    {
                        using var message = new MemoryStream(); WebSocketReceiveResult result;
                        // A message can arrive in several frames, so frames are appended until
                        // EndOfMessage.
                        do { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token); message.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
                        Assert.Equal(WebSocketMessageType.Binary, result.MessageType);
                        // Snapshots arrive as binary frames that StudioWire.Expand turns back into
                        // JSON text.
                        var received = JObject.Parse(Encoding.UTF8.GetString(StudioWire.Expand(message.ToArray())));
                        if (received["events"].Any(e => (string)e["kind"] == "build")) snapshot = received;
                    }
                    Assert.All(snapshot["events"], e => Assert.True((int)e["id"] > seen));
                    // Only the wall has been built, so buildings holds exactly one entry.
                    Assert.Single(snapshot["buildings"]);
                    // A peer that breaks the protocol (binary input) is dropped; the room goes on.
                    await socket.SendAsync(new ArraySegment<byte>(new byte[] { 1 }), WebSocketMessageType.Binary, true, cancel.Token);
                    // Drains frames until the Hub's close frame arrives; the cancellation token
                    // bounds the wait.
                    while ((await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token)).MessageType != WebSocketMessageType.Close) { }
                }

                // After leave, the same token no longer grants state (401), and the room's player
                // count drops from four to three.
                await Ok(Send(http, HttpMethod.Post, "/v1/rooms/" + room + "/leave", Json(new JObject()), token));
                Assert.Equal(HttpStatusCode.Unauthorized, (await Send(http, HttpMethod.Post, "/v1/rooms/" + room + "/state", Json(new JObject()), token)).StatusCode);
                var rooms = (JArray)(await Ok(http.GetAsync("/v1/rooms")))["rooms"];
                Assert.Equal(3, (int)rooms.First(r => (string)r["id"] == room)["players"]);

                // Unknown routes must give 404 and malformed JSON 400.
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/v1/nothing-here")).StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync("/v1/rooms", new StringContent("{ not json", Encoding.UTF8, "application/json"))).StatusCode);
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public async Task TwoStudiosJoinOneHubRoomAndSeeEachOther()
        {
            // HTTP on 18102 and streaming on 18103, away from the first test's ports.
            string folder = Programs.Folder(); using var hub = Hub(18102, folder);
            Programs host = null, guest = null;
            try
            {
                // The map is published before either client starts.
                using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri("http://127.0.0.1:18102") })
                    Assert.NotNull(await PublishTemplate(http, Token));
                // Both clients share one coordination file path; each gets its own home, data
                // folder and report file.
                string coordination = Path.Combine(folder, "coordination.json");
                Programs Client(string role)
                {
                    string home = Path.Combine(folder, role); Directory.CreateDirectory(home);
                    return Studio(home, "--hub-test-role", role, "--hub-coordination", coordination, "--hub-url", "http://127.0.0.1:18102",
                        "--studio-data", Path.Combine(home, "data"), "--studio-test-output", Path.Combine(folder, role + ".json"));
                }
                host = Client("host"); guest = Client("guest");
                // The host gets up to 240 seconds, then the guest up to a further 60; -1 means the
                // process was killed at its timeout.
                Assert.NotEqual(-1, host.Exit(240));
                Assert.NotEqual(-1, guest.Exit(60));
                foreach (string role in new[] { "host", "guest" })
                {
                    string report = Path.Combine(folder, role + ".json");
                    Assert.True(File.Exists(report), role + " wrote no report");
                    var result = JObject.Parse(File.ReadAllText(report));
                    Assert.True((bool)result["passed"], role + ": " + result["error"]);
                    // Each report must show at least two players at once, the sign that both
                    // Studios met in the room.
                    Assert.True((int)result["maxPlayers"] >= 2);
                }
            }
            finally { host?.Dispose(); guest?.Dispose(); Directory.Delete(folder, true); }
        }
    }
}
