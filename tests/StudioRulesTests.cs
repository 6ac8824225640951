/*
 * Unit tests of the Studio rules, run in process: the defense simulation (waves, shop, placement,
 * rules, objectives, respawn), configuration and document validation, script compile and run, wire
 * compression, input edge counting, combat feedback, asset imports, settings and the editor app.
 * Game builds a minimal valid defense project that each simulation test adjusts. Play joins one
 * player, p1, and Run advances the simulation in fixed 0.1 second ticks. Tests that touch
 * StudioServices data go through StudioData first, which refuses to go on unless the data path
 * lies under the test HOME.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Lanvatix.Studio;
using UnityEngine;
using Xunit;

namespace Lanvatix.Tests
{
    /// The rules the Studio jobs rest on: gameplay simulation, project files, scripts, wire and input, asset library.
    [Collection("StudioData")]
    public class StudioRulesTests
    {
        /// StudioServices keeps its data in MyDocuments/LanvatixStudio; on Linux that is $HOME/Documents when it exists (a temp HOME, see MeshyRun.Install).
        static class StudioData
        {
            /// <summary>
            /// Computed once, on first use; reading Home is what triggers the check.
            /// </summary>
            public static readonly string Home = Create();
            static string Create()
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                // Throws from the static initializer when DataPath lies outside HOME, so these
                // tests stop before writing into a real user's documents.
                if (!StudioServices.DataPath.StartsWith(home, StringComparison.Ordinal)) throw new InvalidOperationException("Studio data is not under the test home: " + StudioServices.DataPath);
                return home;
            }
        }

        /// <summary>
        /// Reads StudioData.Home before creating services, so the home check runs first.
        /// </summary>
        static StudioServices Services() { Assert.NotNull(StudioData.Home); return new StudioServices(null); }

        /// <summary>
        /// An entity with only a role, a ground position and an empty script, used as a spawn
        /// point, resource or obstacle.
        /// </summary>
        static StudioEntity Role(string role, float x, float z) { return new StudioEntity { gameRole = role, position = new Vector3(x, 0, z), script = "" }; }

        /// A small valid game: one weapon, one enemy (never chases players), a turret, a two-step tech line, one wave.
        static StudioProject Game(Action<DefenseConfig> change = null, params StudioEntity[] entities)
        {
            // Ore starts at 100 (currency 0), a turret costs 20 and each upgrade 30; the tests
            // trace figures such as 100 - 30 = 70 from these.
            var p = new StudioProject { defense = new DefenseConfig { enabled = true } };
            var d = p.defense;
            d.weapons.Add(new DefenseWeapon());
            d.enemies.Add(new DefenseEnemy { aggro = 0 });
            d.buildings.Add(new DefenseBuild { cost = 20 });
            d.upgrades.Add(new DefenseUpgrade { id = "a", cost = 30 });
            d.upgrades.Add(new DefenseUpgrade { id = "b", requires = "a", cost = 30 });
            // One wave of one enemy after a 5 second countdown.
            d.waves.Add(new DefenseWave { count = 1, delay = 5 });
            d.currencies[0].initial = 100;
            // The change runs after the defaults, so a test can overwrite any of them.
            change?.Invoke(d); p.entities.AddRange(entities);
            return p;
        }

        static DefenseSimulation Play(StudioProject p) { var sim = new DefenseSimulation(p); sim.Join("p1", "Player"); return sim; }

        /// <summary>
        /// Ticks of 0.1 s until the given time is reached; the 0.001 slack stops float rounding
        /// from adding a tick, so 4.8 s is 48 ticks.
        /// </summary>
        static void Run(DefenseSimulation sim, float seconds) { for (float t = 0; t < seconds - .001f; t += .1f) sim.Tick(.1f); }

        [Fact]
        public void WaveWaitsForItsCountdownThenSpawns()
        {
            var sim = Play(Game());
            // 4.8 s is still inside the 5 s countdown; the next 0.4 s passes it.
            Run(sim, 4.8f);
            Assert.Equal("Prepare", sim.State.phase);
            Assert.Empty(sim.State.enemies);
            Run(sim, .4f);
            Assert.Equal("Wave", sim.State.phase);
            Assert.Single(sim.State.enemies);
        }

        [Fact]
        public void ShopEnforcesPrerequisitesAndPrices()
        {
            var sim = Play(Game());
            // b requires a, so it is refused and no ore is spent.
            Assert.False(sim.Command("p1", "upgrade", "b"));
            Assert.Equal(100, sim.Resource("ore"));
            Assert.True(sim.Command("p1", "upgrade", "a"));
            Assert.Equal(70, sim.Resource("ore"));
            // Upgrade a, with default values, gives a 0.25 Damage bonus.
            Assert.Equal(.25f, sim.Bonus("Damage"), 3);
            // A negative grant takes 50 of the 70, leaving 20, which is below b's cost of 30.
            sim.Grant("ore", -50);
            Assert.False(sim.Command("p1", "upgrade", "b"));
            Assert.Equal(20, sim.Resource("ore"));
            Assert.Equal(new[] { "a" }, sim.State.upgrades);
        }

        [Fact]
        public void PlacementRefusesOverlapAndOutOfRangeAtNoCost()
        {
            var sim = Play(Game());
            // The turret costs 20, so 100 - 20 = 80; the same spot again overlaps and x = 40 is
            // out of range, and neither refusal charges anything.
            Assert.True(sim.Command("p1", "build", "turret", new Vector3(6, 0, 0)));
            Assert.Equal(80, sim.Resource("ore"));
            Assert.False(sim.Command("p1", "build", "turret", new Vector3(6, 0, 0)));
            Assert.False(sim.Command("p1", "build", "turret", new Vector3(40, 0, 0)));
            Assert.Equal(80, sim.Resource("ore"));
            Assert.Single(sim.State.buildings);
        }

        [Fact]
        public void RulesFireOnGatheringAndBuilding()
        {
            var sim = Play(Game(d =>
            {
                // once = false lets this rule fire on every gather.
                d.rules.Add(new GameRule { id = "gather", trigger = "ResourceGathered", once = false, action = "ModifyStat", target = "Damage", value = 1, message = "" });
                d.rules.Add(new GameRule { id = "built", trigger = "BuildingPlaced", subject = "turret", action = "GrantResource", target = "ore", value = 50, message = "" });
            }, Role("Resource", 0, -6)));
            // Building costs 20 and the BuildingPlaced rule grants 50: 100 - 20 + 50 = 130, with
            // no Damage yet.
            Assert.True(sim.Command("p1", "build", "turret", new Vector3(6, 0, 0)));
            Assert.Equal(130, sim.Resource("ore"));
            Assert.Equal(0, sim.Bonus("Damage"));
            // One tick of mining next to the resource at (0, 0, -6) gathers 15 ore (130 to 145),
            // and the gather rule adds 1 Damage.
            sim.Input("p1", new DefenseInput { mine = true, sequence = 1 });
            sim.Tick(.1f);
            Assert.Equal(145, sim.Resource("ore"));
            Assert.Equal(1, sim.Bonus("Damage"));
        }

        [Fact]
        public void ObjectivesDecideTheEnd()
        {
            // With a 2 s time limit the game is still in Prepare at 1.5 s and Lost at 2.5 s.
            var timed = Play(Game(d => d.objectives.timeLimit = 2));
            Run(timed, 1.5f);
            Assert.Equal("Prepare", timed.State.phase);
            Run(timed, 1);
            Assert.Equal("Lost", timed.State.phase);

            // A core with 1 hp, one enemy spawning at x = 3 after 3 s and no defenses: within 6 s
            // coreHp falls to 0 and the game is lost.
            var overrun = Play(Game(d => { d.coreHealth = 1; d.waves[0].delay = 3; }, Role("EnemySpawn", 3, 0)));
            Run(overrun, 6);
            Assert.Equal("Lost", overrun.State.phase);
            Assert.Equal(0, overrun.State.coreHp);

            // A 10 hp enemy spawning at x = 10 against a turret at x = 6: the only wave is cleared
            // and the game is won on wave 1.
            var defended = Play(Game(d => { d.enemies[0].health = 10; d.waves[0].delay = 3; }, Role("EnemySpawn", 10, 0)));
            Assert.True(defended.Command("p1", "build", "turret", new Vector3(6, 0, 0)));
            Run(defended, 10);
            Assert.Equal("Won", defended.State.phase);
            Assert.Equal(1, defended.State.wave);
        }

        [Fact]
        public void ALevelUpLeavesAFallenPlayerWaitingToRespawn()
        {
            var sim = Play(Game(d => { d.enemies[0].health = 10; d.waves[0].delay = 3; }, Role("EnemySpawn", 10, 0)));
            Assert.True(sim.Command("p1", "build", "turret", new Vector3(6, 0, 0)));
            // The player is down with 6 s to respawn and xp is set to 80; 5 s of play reaches
            // level 2 but must not revive the player before the respawn time.
            var fallen = sim.State.players[0]; fallen.hp = 0; fallen.respawn = 6; sim.State.xp = 80;
            Run(sim, 5);
            Assert.Equal(2, sim.State.level);
            Assert.Equal(0, fallen.hp);
        }

        [Fact]
        public void GameplayValidationRefusesBrokenReferences()
        {
            // The unchanged game must validate; each Refused case breaks one reference and checks
            // a fragment of the error message.
            Game().defense.Validate();
            void Refused(string expected, Action<DefenseConfig> change) =>
                Assert.Contains(expected, Assert.Throws<InvalidDataException>(() => Game(change).defense.Validate()).Message);
            // a requiring b while b already requires a forms a cycle.
            Refused("循环", d => d.upgrades[0].requires = "b");
            Refused("科技前置 ID 不存在", d => d.upgrades[1].requires = "ghost");
            Refused("未知资源", d => d.buildings[0].costResource = "gold");
            Refused("规则动作目标不存在", d => d.rules.Add(new GameRule { id = "r", action = "SpawnEnemy", target = "ghost" }));
        }

        [Fact]
        public void ScriptCompileReportsErrorsWithLines()
        {
            // A line starting with # is a comment; the two event blocks with one command each
            // compile to 2 instructions.
            Assert.Equal(2, StudioScript.Compile("# spin\non start\nmove 1 2 3\nend\non touch\ncollect\nend").Instructions.Count);
            void Refused(string source, string expected) =>
                Assert.Contains(expected, Assert.Throws<FormatException>(() => StudioScript.Compile(source)).Message);
            Refused("move 1 2 3", "Line 1: Commands must be inside an event block.");
            Refused("on start\nmove 1 2\nend", "Line 2: move needs three numbers.");
            // A third number of 1001 is refused with the finite-number message.
            Refused("on start\nmove 1 2 1001\nend", "Line 2: Number must be finite");
            Refused("on update\ncollect\nend", "Line 2: collect is only available on start or touch.");
            Refused("on start\nfly\nend", "Unknown command: fly");
            Refused("on start\nlog hi", "Missing end.");
            // A second on line before end is refused.
            Refused("on start\non touch\nend", "Line 2: Expected on start");
        }

        [Fact]
        public void ScriptRunMovesScaledByFrameTimeAndSetsCheckpointAndCollects()
        {
            var target = new GameObject("scripted").transform;
            var script = StudioScript.Compile("on start\nmove 1 2 3\nend\non update\nmove 2 0 0\nend");
            // start applies the move as given; update scales it by the frame time, so move 2 0 0
            // at 0.5 s adds 1 to x: (1, 2, 3) becomes (2, 2, 3).
            script.Run("start", target, null, 0);
            Assert.Equal(new Vector3(1, 2, 3), target.position);
            script.Run("update", target, null, .5f);
            Assert.Equal(new Vector3(2, 2, 3), target.position);
            var app = new StudioApp();
            // The test expects checkpoint to store the target's position raised by 2 on y, (2, 2,
            // 3) becoming (2, 4, 3), and collect to count one and deactivate the object.
            StudioScript.Compile("on touch\ncheckpoint\ncollect\nend").Run("touch", target, app, 0);
            Assert.Equal(new Vector3(2, 4, 3), app.Checkpoint);
            Assert.Equal(1, app.Collected);
            Assert.False(target.gameObject.activeSelf);
        }

        static StudioProject Scene(params StudioEntity[] entities)
        {
            var p = new StudioProject(); p.entities.AddRange(entities); return p;
        }

        [Fact]
        public void DocumentValidationRefusesUnsafeProjects()
        {
            // A parent that exists validates; each refused scene breaks one rule: an asset path
            // leaving the assets folder, a parent cycle, a missing parent, a NaN position, an
            // unknown kind, a duplicate id, and an id containing a path.
            StudioDocument.Validate(Scene(new StudioEntity { id = "a" }, new StudioEntity { id = "b", parent = "a" }));
            void Refused(StudioProject p) => Assert.Throws<InvalidDataException>(() => StudioDocument.Validate(p));
            Refused(Scene(new StudioEntity { kind = "Model", asset = "../../settings.json" }));
            Refused(Scene(new StudioEntity { id = "a", parent = "b" }, new StudioEntity { id = "b", parent = "a" }));
            Refused(Scene(new StudioEntity { id = "a", parent = "missing" }));
            Refused(Scene(new StudioEntity { position = new Vector3(float.NaN, 0, 0) }));
            Refused(Scene(new StudioEntity { kind = "Teapot" }));
            Refused(Scene(new StudioEntity { id = "same" }, new StudioEntity { id = "same" }));
            Refused(Scene(new StudioEntity { id = "../x" }));
        }

        [Fact]
        public void DocumentRoundTripsAndDecodeRefusesBadFiles()
        {
            var p = DefenseTemplate.Create();
            var group = StudioTemplates.Add(p, "Group", "Group", Vector3.one, Vector3.one, Color.red, "");
            StudioTemplates.Add(p, "Child", "Sphere", new Vector3(.5f, -1.25f, 3), new Vector3(2, 2, 2), Color.blue, group.id).script = "on start\nlog hi\nend";
            // Re-encoding the decoded project must give the same text, so the round trip keeps
            // everything Encode writes.
            string text = StudioDocument.Encode(p);
            var back = StudioDocument.Decode(text);
            Assert.Equal(text, StudioDocument.Encode(back));
            Assert.Equal(p.entities.Count, back.entities.Count);
            Assert.Equal(group.id, back.entities.Last().parent);
            Assert.Equal(p.defense.waves.Count, back.defense.waves.Count);

            Assert.Throws<InvalidDataException>(() => StudioDocument.Decode("{ not json"));
            // One character over MaxText is refused.
            Assert.Throws<InvalidDataException>(() => StudioDocument.Decode(new string(' ', StudioDocument.MaxText + 1)));
            // Swapping the group's kind for an unknown one fails on decode.
            Assert.Throws<InvalidDataException>(() => StudioDocument.Decode(text.Replace("\"Group\"", "\"Teapot\"")));
            back.defense.waves[0].enemy = "ghost";
            // A wave naming an enemy that does not exist also fails on decode, so Decode runs the
            // gameplay validation as well.
            Assert.Throws<InvalidDataException>(() => StudioDocument.Decode(StudioDocument.Encode(back)));
        }

        [Fact]
        public void WireExpandsWhatItCompressesWithinItsLimit()
        {
            // 2000 small JSON objects make a repetitive payload to round-trip.
            var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 2000).Select(i => "{\"tick\":" + i + "}")));
            Assert.Equal(data, StudioWire.Expand(StudioWire.Compress(data)));
            // A payload of 1 MiB plus one byte is refused on expansion.
            Assert.Throws<IOException>(() => StudioWire.Expand(StudioWire.Compress(new byte[1024 * 1024 + 1])));
        }

        [Fact]
        public void InputEdgesCountPressesNotHeldFrames()
        {
            var edges = new StudioInputEdges(); DefenseInput last = null;
            // fire goes pressed, held, released, pressed, giving 2 presses; reload goes pressed
            // then held, giving 1. The last captured input carries the counts.
            foreach (var (fire, reload) in new[] { (true, false), (true, false), (false, true), (true, true), (false, false) })
                edges.Capture(last = new DefenseInput { fire = fire, reload = reload });
            Assert.Equal(2, last.firePress);
            Assert.Equal(1, last.reloadPress);
        }

        [Fact]
        public void CombatFeedbackClearsAcknowledgedShotsAndTraceStopsAtObstacles()
        {
            var feedback = new StudioCombatFeedback();
            var player = new DefenseActor { spec = "pulse", hp = 10, ammo = 10 };
            feedback.Observe(player, 0);
            // Three predicted shots from 10 rounds show 7 before the server confirms any of them.
            for (int i = 1; i <= 3; i++) feedback.Predict(i, 0, 1, new System.Collections.Generic.Dictionary<string, float>());
            Assert.Equal(7, feedback.Ammo(player));
            // The server now acknowledges input 2, so shots 1 and 2 clear; one stays pending and
            // ammo reads the server's 10 minus 1, i.e. 9.
            player.lastInput = 2; feedback.Observe(player, .1f);
            Assert.Equal(1, feedback.PendingShots);
            Assert.Equal(9, feedback.Ammo(player));
            // A second later the last pending shot is dropped even though input 3 was never
            // acknowledged.
            feedback.Observe(player, 1.1f);
            Assert.Equal(0, feedback.PendingShots);
            feedback.Predict(4, 1.1f, 1, new System.Collections.Generic.Dictionary<string, float>());
            // Switching the weapon spec clears the shot predicted just before.
            player.spec = "scatter"; feedback.Observe(player, 1.2f);
            Assert.Equal(0, feedback.PendingShots);

            DefenseActor Target(StudioProject p)
            {
                var sim = new DefenseSimulation(p);
                sim.State.enemies.Add(new DefenseActor { id = "e1", spec = "crawler", hp = 10, position = new Vector3(10, 0, 0) });
                // Traces 20 units along +x from the origin toward an enemy at x = 10.
                return StudioCombatFeedback.Trace(sim, Vector3.zero, Vector3.right, 20, e => e.position);
            }
            Assert.Equal("e1", Target(Game())?.id);
            // An obstacle entity at x = 5 stops the trace before the enemy, so no target is
            // returned.
            Assert.Null(Target(Game(null, Role("Obstacle", 5, 0))));
        }

        static byte[] Glb(string json)
        {
            // Pads the JSON with spaces to a multiple of 4 bytes; 61 characters become 64.
            var chunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) / 4 * 4));
            // A 12-byte header (magic, version 2, total length), then one chunk header (length,
            // type), then the chunk; 20 bytes precede the data.
            var glb = new byte[20 + chunk.Length];
            Encoding.ASCII.GetBytes("glTF").CopyTo(glb, 0);
            BitConverter.GetBytes(2u).CopyTo(glb, 4); BitConverter.GetBytes((uint)glb.Length).CopyTo(glb, 8);
            BitConverter.GetBytes((uint)chunk.Length).CopyTo(glb, 12); BitConverter.GetBytes(0x4E4F534Au).CopyTo(glb, 16);
            chunk.CopyTo(glb, 20); return glb;
        }

        static string Png(int width, int height, string folder)
        {
            // Writes only the signature and the IHDR length, type, width and height; the rest of
            // the 33 bytes stays zero.
            var bytes = new byte[33];
            new byte[] { 137, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
            // Width and height are stored big-endian, as PNG requires.
            bytes[16] = (byte)(width >> 24); bytes[17] = (byte)(width >> 16); bytes[18] = (byte)(width >> 8); bytes[19] = (byte)width;
            bytes[20] = (byte)(height >> 24); bytes[21] = (byte)(height >> 16); bytes[22] = (byte)(height >> 8); bytes[23] = (byte)height;
            string path = Path.Combine(folder, "icon-" + width + "x" + height + ".png"); File.WriteAllBytes(path, bytes); return path;
        }

        [Fact]
        public void ImportsAcceptOnlySelfContainedGlbAndSmallPngAndCacheByHash()
        {
            var services = Services();
            Assert.Throws<InvalidDataException>(() => services.ImportBytes(Encoding.ASCII.GetBytes("this is not a binary glTF file"), "x", "Local GLB", "", ""));
            // A buffer pointing at a separate file is refused with a message that mentions
            // external.
            var external = Glb("{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":4,\"uri\":\"model.bin\"}]}");
            Assert.Contains("external", Assert.Throws<InvalidDataException>(() => services.ImportBytes(external, "x", "Local GLB", "", "")).Message);

            // A buffer embedded as a data URI keeps the GLB self-contained, so this one imports.
            var glb = Glb("{\"asset\":{\"version\":\"2.0\"},\"buffers\":[{\"byteLength\":4,\"uri\":\"data:application/octet-stream;base64,AAAAAA==\"}]}");
            string hash = services.ImportBytes(glb, "cube", "Local GLB", "", "");
            // The returned name is the content hash, and the stored file holds exactly the
            // imported bytes.
            Assert.Equal(StudioDocument.AssetHash(glb), hash);
            Assert.Equal(glb, File.ReadAllBytes(Path.Combine(StudioServices.AssetsPath, hash)));
            Assert.True(StudioServices.HasValidAsset(hash));
            // Flipping the last bit of the stored file must make HasValidAsset report it invalid.
            glb[glb.Length - 1] ^= 1; File.WriteAllBytes(Path.Combine(StudioServices.AssetsPath, hash), glb);
            Assert.False(StudioServices.HasValidAsset(hash));

            string folder = Path.Combine(StudioData.Home, "icons"); Directory.CreateDirectory(folder);
            string notPng = Path.Combine(folder, "fake.png"); File.WriteAllText(notPng, "GIF89a and then some more bytes here");
            // Non-PNG bytes and a 4096 x 16 icon are refused with IOException; a 64 x 64 icon
            // imports, and its returned name passes SafeIcon.
            Assert.Throws<IOException>(() => services.ImportIconFile(notPng));
            Assert.Throws<IOException>(() => services.ImportIconFile(Png(4096, 16, folder)));
            Assert.True(DefenseConfig.SafeIcon(services.ImportIconFile(Png(64, 64, folder))));
        }

        [Fact]
        public void SettingsKeepTheEndpointAndTheMeshyKeyProtectedForTheUser()
        {
            var services = Services();
            services.Settings.endpoint = "https://studio.example.test"; services.MeshyKey = "msy-secret-key";
            services.SaveSettings();
            // The key file must not hold the key as plain text.
            Assert.DoesNotContain("msy-secret-key", File.ReadAllText(Path.Combine(StudioServices.DataPath, "meshy.dpapi")));
            // Keeps the current library text, or an empty list when there is none, so it can be
            // restored.
            string library = Path.Combine(StudioServices.DataPath, "library.json"), kept = File.Exists(library) ? File.ReadAllText(library) : "[]";
            // Breaking library.json while the services reopen shows that settings and the key
            // still load with a corrupt library.
            File.WriteAllText(library, "[{ broken");
            var reopened = Services();
            File.WriteAllText(library, kept);
            Assert.Equal("msy-secret-key", reopened.MeshyKey);
            Assert.Equal("https://studio.example.test", reopened.Settings.endpoint);
        }

        [Fact]
        public void OpeningAProjectKeepsADraftOfUnsavedWorkAndPutsTheFileFirstInRecentProjects()
        {
            Assert.NotNull(StudioData.Home);
            var app = new GameObject("Studio").AddComponent<StudioApp>();
            var unsaved = app.Document.Project;
            // Dirty marks the project as unsaved, which is what should make Open keep a recovery
            // draft of it.
            unsaved.entities.Add(new StudioEntity { name = "unsaved" }); app.Document.Dirty = true;
            string file = Path.Combine(StudioData.Home, "opened.nvscene");
            File.WriteAllText(file, StudioDocument.Encode(new StudioProject { name = "Opened" }));
            app.Open(file);
            // Exactly one draft, named with the unsaved project's id and a suffix, must be in the
            // recovery folder.
            Assert.Single(Directory.GetFiles(StudioProjectHistory.RecoveryFolder, unsaved.id + "-*.nvscene"));
            Assert.Equal("Opened", app.Document.Project.name);
            // The recent list stores the full path of the opened file.
            Assert.Equal(Path.GetFullPath(file), app.Services.Settings.recentProjects[0]);
        }

        [Fact]
        public async System.Threading.Tasks.Task SceneBoundsTakeInEveryObjectAndAFailedModelLoadIsTriedAgain()
        {
            Assert.NotNull(StudioData.Home);
            var app = new GameObject("Studio").AddComponent<StudioApp>();
            var project = new StudioProject();
            project.entities.Add(new StudioEntity());
            // A group at x = 30 must widen the scene bounds like any other object.
            project.entities.Add(new StudioEntity { kind = "Group", position = new Vector3(30, 0, 0) });
            app.Open(project, null);
            Assert.True(app.Scene.Bounds(app.Scene.Objects.Keys).max.x >= 30);

            // Takes the first asset in the shared test library and moves its file away.
            string hash = app.Services.Assets[0].hash, file = Path.Combine(StudioServices.AssetsPath, hash);
            // With the file gone the load throws FileNotFoundException; once it is back, the same
            // hash must load, so the failure is not remembered.
            File.Move(file, file + ".away");
            await Assert.ThrowsAsync<FileNotFoundException>(() => app.Scene.InstantiateAsset(hash, app.Scene.transform));
            File.Move(file + ".away", file);
            Assert.NotNull(await app.Scene.InstantiateAsset(hash, app.Scene.transform));
        }
    }
}
