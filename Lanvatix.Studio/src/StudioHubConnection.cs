/*
 * Keeps a running DefenseRuntime in step with a realtime room over a WebSocket, and runs an
 * automated two-client check of that path. Attach swaps the local player for the session player,
 * hooks the runtime's input and leave callbacks, and starts Run on a background task, which
 * connects and runs the Receive and Send loops. Receive queues decoded snapshots. Accept is called
 * with each local input: it applies only the newest snapshot and passes one JSON input to Send
 * through the outbound field. Stop cancels everything and posts a leave request. StudioHubProbe
 * drives two clients through one room and writes a result file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Lanvatix.Studio
{
    /// Connects the local runtime to a realtime room, applies the newest server snapshot
    /// and sends inputs at a fixed rate or immediately when a button or move vector changes.
    public sealed class StudioHubConnection
    {
        /// <summary>
        /// Inputs go out on this tick, about 30 per second, or at once when a tracked input
        /// changes.
        /// </summary>
        private const float SendInterval = 1f / 30f;

        public readonly string endpoint;
        public readonly string room;
        public readonly string player;
        public readonly string token;
        private readonly string streamOverride;
        /// <summary>
        /// started (Stopwatch seconds) and clockOrigin (Unity realtime) are taken together in
        /// Attach. Receive adds the Stopwatch delta to clockOrigin, so background arrival times
        /// match Time.realtimeSinceStartup without calling Unity off the main thread.
        /// </summary>
        private double started;
        private float clockOrigin;
        private DefenseRuntime runtime;
        private ClientWebSocket socket;
        /// <summary>
        /// Holds only the newest serialized input not yet sent: Accept overwrites it and Send takes
        /// it with Interlocked.Exchange, so an unsent older input is replaced rather than queued.
        /// </summary>
        private string outbound;
        /// <summary>
        /// Both flags are volatile because the background connection task and the main-thread
        /// Accept and Stop read and write them.
        /// </summary>
        private volatile bool stopped;
        private volatile bool connected;
        /// <summary>
        /// Numbers each queued action; snapshots report the player's lastCommand, which is compared
        /// against these numbers.
        /// </summary>
        private int commandSequence;
        private float nextSend;
        private float nextStatus;
        private DefenseInput previous;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly ConcurrentQueue<Snapshot> incoming = new ConcurrentQueue<Snapshot>();
        private readonly StudioInputEdges edges = new StudioInputEdges();
        /// <summary>
        /// Discrete actions wait here until a snapshot acknowledges their sequence; the head is
        /// copied into every outgoing input.
        /// </summary>
        private readonly Queue<DefenseInput> actions = new Queue<DefenseInput>();
        private string status = "连接实时房间…";

        /// <summary>
        /// A room, player or token key missing from session casts to null. A non-empty
        /// --hub-stream-url replaces the computed socket address in Run.
        /// </summary>
        public StudioHubConnection(string url, JObject session)
        {
            endpoint = url;
            room = (string)session["room"];
            player = (string)session["player"];
            token = (string)session["token"];
            streamOverride = GameApp.Arg("--hub-stream-url", "");
        }

        /// <summary>
        /// Must run before inputs arrive, since Accept uses runtime. The offline player is removed
        /// and the session player joined under the same id the server uses.
        /// </summary>
        public void Attach(DefenseRuntime game)
        {
            runtime = game;
            runtime.Online = true;
            runtime.Simulation.Leave(runtime.PlayerId);
            runtime.PlayerId = player;
            runtime.Simulation.Join(player, "工程师");
            started = (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
            clockOrigin = Time.realtimeSinceStartup;
            runtime.SendInput = Accept;
            runtime.LeaveOnline = Stop;
            Task.Run(Run);
        }

        private void Accept(DefenseInput input)
        {
            // Draining the whole queue and keeping the last entry means a slow frame applies one
            // current state instead of replaying stale ones.
            Snapshot latest = null;
            while (incoming.TryDequeue(out var arrived)) latest = arrived;
            if (latest != null)
            {
                try
                {
                    var state = JsonUtility.FromJson<DefenseState>(Encoding.UTF8.GetString(latest.data));
                    runtime.ApplySnapshot(state, latest.arrived);
                    if (runtime.Player != null)
                    {
                        var completed = runtime.Player.lastCommand;
                        while (actions.Count > 0 && actions.Peek().commandSequence <= completed) actions.Dequeue();
                    }
                }
                catch
                {
                    status = "实时状态无效，连接已停止";
                    socket?.Abort();
                }
            }
            edges.Capture(input);
            if (!string.IsNullOrEmpty(input.action))
            {
                // At most 32 pending actions; further ones are dropped while full. Clearing
                // input.action leaves the queue as the only carrier of the action.
                if (actions.Count < 32)
                {
                    actions.Enqueue(new DefenseInput
                    {
                        action = input.action,
                        item = input.item,
                        point = input.point,
                        commandSequence = ++commandSequence
                    });
                }
                input.action = "";
            }
            var renderedTime = Time.realtimeSinceStartup;
            // Only fire, reload, mine and the x/z move axes trigger an immediate send; actions
            // ride on the next send.
            var changed = previous == null ||
                previous.fire != input.fire || previous.reload != input.reload ||
                previous.mine != input.mine || previous.x != input.x || previous.z != input.z;
            previous = input;
            // nextSend restarts from now, so a change-triggered send at t pushes the next timed
            // send to t + 1/30 s.
            if (connected && (renderedTime >= nextSend || changed))
            {
                nextSend = renderedTime + SendInterval;
                input.clientTime = renderedTime;
                // viewTime is 0 until a remote state exists.
                input.viewTime = runtime.RemoteState != null ? runtime.RemoteRenderTime : 0f;
                input.lastEvent = runtime.RemoteState?.eventId ?? 0;
                // The oldest unacknowledged action repeats in every send until a snapshot confirms
                // it, so a lost message is retried automatically.
                if (actions.Count > 0)
                {
                    var command = actions.Peek();
                    input.action = command.action;
                    input.item = command.item;
                    input.point = command.point;
                    input.commandSequence = command.commandSequence;
                }
                // If Send has not yet taken the previous payload, it is discarded here;
                // InputSentCount still counts it.
                Interlocked.Exchange(ref outbound, JsonUtility.ToJson(input));
                runtime.InputSentCount++;
            }
            // The status line refreshes every 0.4 s. FPS uses SmoothedFrameMs clamped to at least
            // 1 ms, e.g. 16.7 ms gives 60.
            if (renderedTime >= nextStatus)
            {
                nextStatus = renderedTime + 0.4f;
                runtime.NetworkStatus = connected
                    ? $"专用服务器  ·  确认 {Mathf.RoundToInt(runtime.RoundTripMs)} ms  ·  缓冲 {Mathf.RoundToInt(runtime.RemoteBufferMs)} ms  ·  {Mathf.RoundToInt(1000f / Mathf.Max(1f, runtime.SmoothedFrameMs))} FPS"
                    : status;
                // More than one second without a snapshot while connected replaces the metrics
                // with the stall message.
                if (connected && runtime.RemoteState != null &&
                    renderedTime - runtime.SnapshotReceivedAt > 1f)
                    runtime.NetworkStatus = "网络数据暂时中断，正在恢复…";
            }
        }

        /// <summary>
        /// failures counts every ended cycle, including connections that succeeded and later
        /// dropped, so the loop gives up after four, waiting 500 ms between attempts.
        /// </summary>
        private async Task Run()
        {
            var failures = 0;
            while (!stopped && failures < 4)
            {
                // Per-connection token linked to lifetime: Stop cancels it, and the finally block
                // cancels just this cycle's loops.
                using var cycle = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                try
                {
                    socket = new ClientWebSocket();
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
                    var builder = new UriBuilder(endpoint);
                    // https maps to wss; any other scheme, including http, maps to ws.
                    builder.Scheme = builder.Scheme == "https" ? "wss" : "ws";
                    // An endpoint path of /api with room R gives /api/realtime/R.
                    builder.Path = builder.Path.TrimEnd('/') + "/realtime/" + room;
                    if (builder.Host == "127.0.0.1" || builder.Host == "localhost")
                    {
                        // For local hosts the socket uses the next port and path /R, e.g. port
                        // 8080 becomes 8081.
                        builder.Port += 1;
                        builder.Path = "/" + room;
                    }
                    // A stream override bypasses both rules and only appends /room.
                    var destination = streamOverride == "" ? builder.Uri : new Uri(streamOverride.TrimEnd('/') + "/" + room);
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cycle.Token))
                    {
                        // The 8 s connect timeout is linked to cycle, so Stop also cancels a
                        // pending connect.
                        timeout.CancelAfter(8_000);
                        await socket.ConnectAsync(destination, timeout.Token).ConfigureAwait(false);
                    }
                    connected = true;
                    status = "实时房间已连接";
                    var receive = Receive(socket, cycle.Token);
                    var send = Send(socket, cycle.Token);
                    // WhenAny completes when either loop ends; awaiting that task rethrows its
                    // exception into the catch. A close frame ends Receive normally and goes
                    // straight to finally.
                    await (await Task.WhenAny(receive, send).ConfigureAwait(false)).ConfigureAwait(false);
                }
                catch
                {
                    if (!stopped) status = "实时连接恢复中…";
                }
                finally
                {
                    // Clearing connected stops Accept from publishing. Cancelling cycle ends
                    // whichever loop is still running before the socket is released.
                    connected = false;
                    cycle.Cancel();
                    socket?.Abort();
                    socket?.Dispose();
                }
                if (stopped) break;
                failures++;
                // Stop cancels this delay, which breaks out of the retry loop.
                try { await Task.Delay(500, lifetime.Token).ConfigureAwait(false); }
                catch { break; }
            }
            if (!stopped) status = "实时连接已断开，F5 返回大厅后重试";
        }

        /// <summary>
        /// Polls outbound every 2 ms; each SendAsync is awaited, so only one send is in flight on
        /// the socket.
        /// </summary>
        private async Task Send(ClientWebSocket transport, CancellationToken cancel)
        {
            while (!cancel.IsCancellationRequested)
            {
                var payload = Interlocked.Exchange(ref outbound, null);
                if (payload != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(payload);
                    await transport.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel).ConfigureAwait(false);
                }
                await Task.Delay(2, cancel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reassembles fragmented messages. Binary messages are gzip-expanded and text is kept
        /// as-is. Entries beyond the two newest are dropped before enqueueing, so the queue stays
        /// short.
        /// </summary>
        private async Task Receive(ClientWebSocket transport, CancellationToken cancel)
        {
            var buffer = new byte[16 * 1024];
            while (!cancel.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await transport.ReceiveAsync(new ArraySegment<byte>(buffer), cancel).ConfigureAwait(false);
                    // A close frame returns normally, which Run treats as the end of this
                    // connection.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    // Checked before writing, so a message over 1 MiB throws and ends the cycle.
                    if (message.Length + result.Count > 1024L * 1024L) throw new IOException("Snapshot too large");
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                var bytes = message.ToArray();
                if (result.MessageType == WebSocketMessageType.Binary)
                    bytes = StudioWire.Expand(bytes);
                var arrived = clockOrigin + (float)((double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency - started);
                while (incoming.Count >= 2) incoming.TryDequeue(out _);
                incoming.Enqueue(new Snapshot { data = bytes, arrived = arrived });
            }
        }

        /// <summary>
        /// Reached through runtime.LeaveOnline. The stopped flag makes repeat calls no-ops;
        /// cancelling lifetime ends Run and its retries. The leave request has a 3 s timeout and
        /// its errors are ignored.
        /// </summary>
        public async void Stop()
        {
            if (stopped) return;
            stopped = true;
            lifetime.Cancel();
            socket?.Abort();
            try { await StudioServices.Request(endpoint + "/v1/rooms/" + room + "/leave", "POST", token, Encoding.UTF8.GetBytes("{}"), timeout: 3); }
            catch { }
        }

        /// <summary>
        /// Raw snapshot bytes plus arrival time on the Unity realtime clock.
        /// </summary>
        private sealed class Snapshot
        {
            public byte[] data;
            public float arrived;
        }
    }

    public sealed class StudioHubProbe : MonoBehaviour
    {
        /// <summary>
        /// The host finds the map by name, opens a room and writes room and map to the coordination
        /// file. The other role waits up to 900 s for that file, then joins the same room. Both run
        /// autopilot for 38 s and check the outcome. The run exits with code 0 on success or 3 on
        /// failure.
        /// </summary>
        private async void Start()
        {
            var app = GetComponent<StudioApp>();
            int checks = 0, peers = 0; string error = "", room = "", map = "";
            float elapsed = 0, joinSeconds = 0;
            var original = StudioDocument.Encode(app.Document.Project);
            JObject result;
            try
            {
                var coordination = GameApp.Arg("--hub-coordination", "");
                var host = GameApp.Arg("--hub-test-role", "host") == "host";
                app.HubName = host ? "Unity Alpha" : "Unity Bravo";
                await app.RefreshHub();
                if (host)
                {
                    var payload = await StudioServices.Request(app.HubEndpoint + "/v1/maps", "GET", null);
                    var document = JObject.Parse(Encoding.UTF8.GetString(payload));
                    map = (string)document["maps"].First(m => (string)m["name"] == "星港守夜")["id"];
                    var joinStarted = Time.realtimeSinceStartup;
                    await app.JoinHub(map, null);
                    joinSeconds = Time.realtimeSinceStartup - joinStarted;
                    room = app.HubRoomId;
                    StudioDocument.AtomicWrite(coordination, new JObject { ["room"] = room, ["map"] = map }.ToString());
                }
                else
                {
                    var deadline = Time.realtimeSinceStartup + 900f;
                    while (!File.Exists(coordination) && Time.realtimeSinceStartup < deadline) await Task.Delay(200);
                    var values = JObject.Parse(File.ReadAllText(coordination));
                    map = (string)values["map"]; room = (string)values["room"];
                    await app.RefreshHub();
                    await app.JoinHub(map, room);
                }
                Ensure(app.Defense != null && app.Defense.Online, "Universal client starts an online map", ref checks);
                app.Defense.AutoPilot = true;
                var testStarted = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - testStarted < 38f)
                {
                    await Task.Delay(200);
                    var state = app.Defense.State;
                    // Peers are counted only once authoritative state exists, keeping the highest
                    // player count seen.
                    if (app.Defense.RemoteState != null) peers = Mathf.Max(peers, state.players.Count);
                    elapsed = state.time;
                    // Re-issued on each 200 ms sample until a building appears.
                    if (host && state.resources >= 60 && state.buildings.Count == 0)
                        app.Defense.Command("build", "turret", new Vector3(6, 0, 6));
                }
                Ensure(app.Defense.RemoteState != null, "Authoritative snapshots received", ref checks);
                Ensure(peers >= 2, "Two Unity clients observe one another", ref checks);
                Ensure(elapsed > 20f, "Server clock progresses through preparation and combat", ref checks);
                Ensure(app.Scene.Loading == 0, "Downloaded map assets loaded", ref checks);
                Ensure(app.Defense.State.events.Any(e => e.kind == "shot" || e.kind == "turretShot") || app.Defense.State.kills > 0, "Network shooting has visible event feedback", ref checks);
                // Leaving play must restore the authoring document to the encoding captured at the
                // start.
                app.TogglePlay();
                Ensure(StudioDocument.Encode(app.Document.Project) == original, "Leaving a map restores the local authoring document", ref checks);
            }
            catch (Exception exception) { error = exception.ToString(); }
            result = new JObject { ["passed"] = error == "", ["checks"] = checks, ["maxPlayers"] = peers, ["serverSeconds"] = elapsed, ["joinSeconds"] = joinSeconds, ["room"] = room, ["map"] = map, ["error"] = error, ["utc"] = DateTime.UtcNow.ToString("o") };
            StudioDocument.AtomicWrite(GameApp.Arg("--studio-test-output", Path.Combine(StudioServices.DataPath, "hub-client-result.json")), result.ToString());
            Debug.Log("STUDIO_HUB_PROBE " + (error == "" ? "PASS" : "FAIL"));
            if (!GameApp.HasArg("--studio-keep-open")) Application.Quit(error == "" ? 0 : 3);
        }

        /// <summary>
        /// checks is incremented before testing, so a failing check is included in the count.
        /// </summary>
        private static void Ensure(bool condition, string message, ref int checks)
        {
            checks++;
            if (!condition) throw new Exception(message);
        }
    }
}
