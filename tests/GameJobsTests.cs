/*
 * Runs the game end to end through Programs: each test starts servers, hosts or clients with
 * command-line options and a fresh home folder, then judges them by their output, exit code and
 * JSON report files. Home can seed a saved world before launch, Server blocks until the ready line
 * appears, and Client aims a program at a local port with a report path. Tests and running
 * programs coordinate through files: programs write markers such as ".ready", and the test writes
 * markers such as ".crashed" or numbered requests that a program answers with matching replies.
 * Every test uses its own ports.
 */
using System.IO;
using System.Linq;
using Lanvatix;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Lanvatix.Tests
{
    /// Each job of the worlds game run through the program with the project's own QA probes.
    public class GameJobsTests
    {
        const string Game = "Lanvatix";

        /// <summary>
        /// Makes a fresh home via Programs.Folder and, when a world is given, saves it as
        /// world-&lt;template&gt;.json in the save folder so the game launched on this home finds
        /// it; with null the home starts with no save.
        /// </summary>
        static string Home(WorldData saved = null)
        {
            var home = Programs.Folder();
            if (saved != null) WorldStore.Save(Path.Combine(SaveFolder(home), "world-" + saved.template + ".json"), saved);
            return home;
        }

        /// <summary>
        /// Tests read saves and metrics files from this folder three levels below the home, so it
        /// must match where the game writes them.
        /// </summary>
        static string SaveFolder(string home) { return Path.Combine(home, "unity3d", "Lanvatix", "Lanvatix"); }

        /// <summary>
        /// Builds count blocks with ids 1..count and nextId count + 1 on distinct cells: x = i % 49
        /// - 24 spans -24..24, z = i / 49 % 8 - 8 spans -8..-1, and y = i / 392 rises one layer
        /// every 49 * 8 blocks. For example i = 0 gives (-24, 0, -8), i = 49 gives (-24, 0, -7) and
        /// i = 392 gives (-24, 1, -8), so no two blocks share a cell for any count.
        /// </summary>
        static WorldData Saved(string name, int count, int template = 0)
        {
            var world = new WorldData { name = name, template = template, nextId = count + 1 };
            for (int i = 0; i < count; i++) world.blocks.Add(new BlockData { id = i + 1, x = i % 49 - 24, y = i / 392, z = i / 49 % 8 - 8 });
            return world;
        }

        /// <summary>
        /// Starts a dedicated server on the given template and port and fails with the captured
        /// output unless the ready line appears within 60 seconds; later steps rely on the server
        /// already accepting clients.
        /// </summary>
        static Programs Server(string home, int port, int template = 0)
        {
            var server = new Programs(Game, home, "--server", "--template", template.ToString(), "--port", port.ToString());
            Assert.True(server.WaitForOutput("LANVATIX_SERVER_READY", 60), server.Output);
            return server;
        }

        /// <summary>
        /// Each client gets its own fresh empty home and connects to the local server on port,
        /// writing its report to the given path; the extra args pick the scenario and its options.
        /// </summary>
        static Programs Client(int port, string report, params string[] args)
        {
            return new Programs(Game, Home(), new[] { "--connect", "127.0.0.1", "--port", port.ToString(), "--report", report }.Concat(args).ToArray());
        }

        /// <summary>
        /// Waits up to seconds for the program to end, then requires the report's "passed" field to
        /// be exactly true, so a missing or false field fails; the failure message carries the
        /// report and the program output.
        /// </summary>
        static void Passed(Programs program, string report, int seconds = 120)
        {
            program.Exit(seconds);
            Assert.True((bool?)Programs.Report(report)["passed"] == true, Programs.Report(report) + "\n" + program.Output);
        }

        [Fact]
        public void LobbyStartsAndKeepsRunning()
        {
            using var lobby = new Programs(Game, Home());
            // WaitFor returning false here means the lobby was still running after 4 seconds,
            // which is what the test wants.
            Assert.False(lobby.WaitFor(() => !lobby.Running, 4), lobby.Output);
            Assert.DoesNotContain("Exception", lobby.Output);
        }

        [Fact]
        public void TheLobbyProfileIsTheOneTheNextStartUses()
        {
            // Runs in-process: the profile goes in with surrounding spaces, angle brackets and
            // colour 9, and a later GameApp reads it back as "Ada" with colour 7, so the stored
            // name is trimmed and stripped of the brackets and colour 9 comes back as 7.
            new GameObject("Lobby").AddComponent<GameSession>().UpdateProfile("  <Ada>  ", 9);
            var next = new GameObject("Next start").AddComponent<GameApp>();
            Assert.Equal("Ada", next.Session.PlayerName);
            Assert.Equal(7, next.Session.AvatarColor);
        }

        [Fact]
        public void AnOptionWithoutItsValueKeepsTheDefaultAndAnUnknownTemplateIsBlankCanvasByName()
        {
            var home = Home();
            // "--metrics" is followed directly by "--port", so it gets no value; the ready line
            // shows the port was still read and unknown template 7 became 2, and the metrics file
            // appears under its default name in the save folder.
            using (var server = new Programs(Game, home, "--server", "--metrics", "--port", "18221", "--template", "7"))
            {
                Assert.True(server.WaitForOutput("LANVATIX_SERVER_READY port=18221 template=2", 60), server.Output);
                Assert.True(server.WaitFor(() => File.Exists(Path.Combine(SaveFolder(home), "engineering.json.metrics.json")), 10), server.Output);
            }
            // Hosting in-process with unknown template 7 must also fall back, giving the world
            // named "Blank Canvas"; Leave runs in finally so the session is left even when the
            // assertion fails.
            var host = new GameObject("Host").AddComponent<GameApp>().Session;
            Assert.True(host.Host(7, 18222, true), host.Status);
            try { Assert.Equal("Blank Canvas", host.World.name); } finally { host.Leave(); }
        }

        [Fact]
        public void ARoomOfSixteenRefusesTheSeventeenth()
        {
            var reports = Programs.Folder();
            using var server = Server(Home(), 18220);
            // Sixteen clients hold seats for 120 seconds; each writes "<report>.ready" once
            // seated, and the test waits up to 120 seconds for all sixteen before the seventeenth
            // tries to join.
            var holders = Enumerable.Range(0, 16).Select(i => Client(18220, Path.Combine(reports, "hold" + i), "--session-test", "hold", "--run-seconds", "120")).ToList();
            try
            {
                Assert.True(Programs.Until(() => Enumerable.Range(0, 16).All(i => File.Exists(Path.Combine(reports, "hold" + i) + ".ready")), 120), server.Output);
                string candidate = Path.Combine(reports, "candidate.json");
                // The seventeenth client must still pass its own scenario, and its report must
                // record the outcome "rejected".
                using var late = Client(18220, candidate, "--session-test", "candidate");
                Passed(late, candidate, 60);
                Assert.Equal("rejected", (string)Programs.Report(candidate)["outcome"]);
            }
            finally { holders.ForEach(h => h.Dispose()); }
        }

        [Fact]
        public void ObbyRunnerReachesEveryCheckpointAndObserverSeesIt()
        {
            var reports = Programs.Folder();
            using var server = Server(Home(), 18201, 1);
            // The observer starts before the runner so it is already connected while the runner
            // goes through the checkpoints; the runner gets 150 seconds, the observer, checked
            // afterwards, 30 more.
            using var observer = Client(18201, Path.Combine(reports, "observer.json"), "--obby-test", "observer");
            using var runner = Client(18201, Path.Combine(reports, "runner.json"), "--obby-test", "runner");
            Passed(runner, Path.Combine(reports, "runner.json"), 150);
            Passed(observer, Path.Combine(reports, "observer.json"), 30);
        }

        [Fact]
        public void BuildDeltasReachObserversAndMissedDeltasResync()
        {
            var reports = Programs.Folder();
            using var server = Server(Home(), 18203);
            string soak = Path.Combine(reports, "soak.json"), resync = Path.Combine(reports, "resync.json"), writer = Path.Combine(reports, "writer.json");
            using var soaker = Client(18203, soak, "--scenario", "soak", "--metrics", soak + ".metrics.json", "--input-load");
            using var resyncer = Client(18203, resync, "--scenario", "resync");
            // The writer starts only after both the soaker and the resyncer have written their
            // ".ready" files, so both are connected when its build change goes out.
            Assert.True(soaker.WaitFor(() => File.Exists(soak + ".ready") && File.Exists(resync + ".ready"), 60), soaker.Output);
            // One writer cycle; its report is checked first, then the two watchers get 30 seconds
            // each to finish.
            using var builder = Client(18203, writer, "--scenario", "writer", "--cycles", "1");
            Passed(builder, writer, 120);
            Passed(soaker, soak, 30);
            Passed(resyncer, resync, 30);
            // The soaker's metrics must show at least two players and a nonzero count of sent
            // inputs, the inputs coming from "--input-load".
            var metrics = Programs.Report(soak + ".metrics.json");
            Assert.True((int)metrics["players"] >= 2 && (int)metrics["inputsSent"] > 0, metrics.ToString());
        }

        [Fact]
        public void MalformedSpoofedAndFloodingTrafficIsRejected()
        {
            var report = Path.Combine(Programs.Folder(), "protocol.json");
            using var server = Server(Home(), 18205, 2);
            // Runs the client's protocol scenario against a template-2 server; the client's report
            // alone decides the result.
            using var client = Client(18205, report, "--protocol-test");
            Passed(client, report, 90);
        }

        [Fact]
        public void LeavingForAnotherRoomLeavesNothingBehind()
        {
            var report = Path.Combine(Programs.Folder(), "switch.json");
            // Two servers run at once with different saved worlds, 2 blocks in Room A and 3 in
            // Room B, so the client's report can tell which world it holds after moving to the
            // port given by "--next-port".
            using var first = Server(Home(Saved("Room A", 2)), 18207);
            using var second = Server(Home(Saved("Room B", 3)), 18208);
            using var client = Client(18207, report, "--session-test", "switch", "--next-port", "18208");
            Passed(client, report, 90);
        }

        [Fact]
        public void ServerCrashIsReportedAndTheRoomCanBeRejoined()
        {
            var report = Path.Combine(Programs.Folder(), "crash.json");
            var home = Home(Saved("Room B", 3));
            // Kept out of a using block because the test crashes and disposes it itself midway.
            var server = Server(home, 18210);
            using var client = Client(18210, report, "--session-test", "crash", "--next-port", "18210");
            // The steps are chained by marker files: the client writes ".crash-ready", the test
            // crashes the server and writes ".crashed", the client writes ".disconnected", the
            // test restarts a server on the same home and port and writes ".rejoin"; each step
            // waits for the one before.
            Assert.True(client.WaitFor(() => File.Exists(report + ".crash-ready"), 60), client.Output);
            server.Crash(); server.Dispose();
            File.WriteAllText(report + ".crashed", "");
            Assert.True(client.WaitFor(() => File.Exists(report + ".disconnected"), 30), client.Output);
            // The restarted server uses the same home, so it loads the same saved Room B world.
            using var restarted = Server(home, 18210);
            File.WriteAllText(report + ".rejoin", "");
            Passed(client, report, 60);
            // The report's "disconnectSeconds" must be under 15.
            Assert.True((float)Programs.Report(report)["disconnectSeconds"] < 15);
        }

        [Fact]
        public void HostRefusesPart769AndUndoRestoresTheSavedWorld()
        {
            var report = Path.Combine(Programs.Folder(), "capacity.json");
            // The host starts with a saved world already holding WorldRules.MaxBlocks blocks, so
            // the capacity scenario begins at the block limit.
            using var host = new Programs(Game, Home(Saved("Full", WorldRules.MaxBlocks)), "--host", "--port", "18212", "--scenario", "capacity", "--report", report);
            Passed(host, report, 90);
        }

        [Fact]
        public void HostRecoversItsWorldFromTheBackup()
        {
            var home = Home(Saved("Backed up", 4));
            var save = Path.Combine(SaveFolder(home), "world-0.json");
            // Moves the only save to its ".bak" name, so the host can get its world back only from
            // the backup.
            File.Move(save, save + ".bak");
            var report = Path.Combine(Programs.Folder(), "snapshot.json");
            using var host = new Programs(Game, home, "--host", "--port", "18213", "--scenario", "snapshot", "--expect-blocks", "4", "--report", report);
            Passed(host, report, 60);
            // Recovery must be logged and must also write the main save back with all 4 blocks.
            Assert.Contains("LANVATIX_SAVE_RECOVERED", host.Output);
            Assert.Equal(4, WorldStore.Load(save).blocks.Count);
        }

        [Fact]
        public void MaterialsStayStableAcrossTemplatesAndAvatars()
        {
            var report = Path.Combine(Programs.Folder(), "lifecycle.json");
            using var host = new Programs(Game, Home(), "--host", "--port", "18214", "--scenario", "lifecycle", "--report", report);
            Passed(host, report, 90);
        }

        [Fact]
        public void OneJumpPressTakesOffOnce()
        {
            // The test never creates the "not-yet-made" folder, so this passes only if the
            // report's parent folder is made when the report is written.
            var report = Path.Combine(Programs.Folder(), "not-yet-made", "jump.json");
            using var host = new Programs(Game, Home(), "--host", "--port", "18215", "--scenario", "jump-loss", "--report", report);
            Passed(host, report, 60);
        }

        [Fact]
        public void ClientsGetTheWorldSnapshotAndReconnectCleanly()
        {
            var reports = Programs.Folder();
            using var server = Server(Home(Saved("Snapshot", 5)), 18216);
            // The 5-block snapshot client is checked and exited before the reconnect client starts
            // on the same server.
            using var snapshot = Client(18216, Path.Combine(reports, "snapshot.json"), "--scenario", "snapshot", "--expect-blocks", "5");
            Passed(snapshot, Path.Combine(reports, "snapshot.json"), 60);
            using var reconnect = Client(18216, Path.Combine(reports, "reconnect.json"), "--scenario", "reconnect");
            Passed(reconnect, Path.Combine(reports, "reconnect.json"), 90);
        }

        /// <summary>
        /// Writes the request to "&lt;output&gt;.request-&lt;number&gt;.json" and waits up to 30
        /// seconds for "&lt;output&gt;.reply-&lt;number&gt;.json", returning it parsed; numbers
        /// must not repeat per output, since a reply already present with that number would be read
        /// at once.
        /// </summary>
        static JObject Ask(string output, int number, string request)
        {
            File.WriteAllText(output + ".request-" + number + ".json", request);
            string reply = output + ".reply-" + number + ".json";
            Assert.True(Programs.Until(() => File.Exists(reply), 30), "no reply to " + request);
            return Programs.Report(reply);
        }

        /// <summary>
        /// A place request for one block at y 0, z -9; the capital X is replaced with the x
        /// coordinate before sending, so Replace("X", "-2") places at x = -2.
        /// </summary>
        const string Place = "{\"operation\":\"build\",\"build\":{\"action\":\"place\",\"block\":{\"x\":X,\"y\":0,\"z\":-9,\"kind\":0,\"color\":1,\"rotation\":0}}}";

        [Fact]
        public void HostControlsGuestBuildingAutosavesSavesLoadsAndSavesBeforeQuitting()
        {
            var reports = Programs.Folder();
            string hostOut = Path.Combine(reports, "host"), guestOut = Path.Combine(reports, "guest");
            var home = Home();
            File.WriteAllText(hostOut + ".sent-1.json", "{}"); // left by an earlier run with the same report path
            using var host = new Programs(Game, home, "--host", "--port", "18218", "--collaboration-test", "--report", hostOut);
            Assert.True(host.WaitFor(() => File.Exists(hostOut + ".ready.json"), 60), host.Output);
            using var guest = Client(18218, guestOut, "--collaboration-test");
            Assert.True(guest.WaitFor(() => File.Exists(guestOut + ".ready.json"), 60), guest.Output);

            // The host turns guest building off, and its reply's world shows guestsCanBuild false.
            Assert.False((bool)Ask(hostOut, 1, "{\"operation\":\"permission\",\"allowed\":false}")["world"]["guestsCanBuild"]);
            // The guest's place is refused: its world stays empty, canBuild is false and the
            // status mentions that building is disabled.
            var refused = Ask(guestOut, 1, Place.Replace("X", "1"));
            Assert.Empty((JArray)refused["world"]["blocks"]);
            Assert.False((bool)refused["canBuild"]);
            Assert.Contains("disabled", (string)refused["status"]);
            // The host's own place at x = 2 still succeeds while guests are barred.
            Assert.Single((JArray)Ask(hostOut, 2, Place.Replace("X", "2"))["world"]["blocks"]);
            string save = Path.Combine(SaveFolder(home), "world-0.json");
            // Waits up to 35 seconds for an autosave holding that one block, a little above the 30
            // named in the message.
            Assert.True(Programs.Until(() => File.Exists(save) && WorldStore.Load(save).blocks.Count == 1, 35), "no autosave within 30 s");
            // After an explicit save, a second block makes two, and loading returns to the
            // one-block save, which the guest's sample then shows too.
            Assert.Contains("saved", (string)Ask(hostOut, 3, "{\"operation\":\"save\"}")["status"]);
            Assert.Equal(2, ((JArray)Ask(hostOut, 4, Place.Replace("X", "3"))["world"]["blocks"]).Count);
            Assert.Single((JArray)Ask(hostOut, 5, "{\"operation\":\"load\"}")["world"]["blocks"]);
            Assert.Single((JArray)Ask(guestOut, 2, "{\"operation\":\"sample\"}")["world"]["blocks"]);
            // A third place brings the world to two unsaved blocks; after Terminate the host must
            // exit with code 0 and leave both in the save on disk.
            Assert.Equal(2, ((JArray)Ask(hostOut, 6, Place.Replace("X", "-2"))["world"]["blocks"]).Count);
            host.Terminate();
            Assert.Equal(0, host.Exit(30));
            Assert.Equal(2, WorldStore.Load(save).blocks.Count);
        }
    }
}
