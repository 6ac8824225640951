/*
 * Runs an end-to-end self-test of the defense game and the editor, then writes a JSON report and
 * may quit. Start is a coroutine that loads or builds a project and checks basic rules on a
 * DefenseSimulation. It then drives a six-wave playthrough with Bot inputs and BuyForBot purchases
 * and runs a second, expedition project. Last, it checks play mode and export in the editor. A
 * shared error string gates each stage: after a failure the remaining checks are skipped, but the
 * report is still written.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class DefenseProbe : MonoBehaviour
    {
        /// <summary>
        /// Serialized with JsonUtility; passed is true only when no stage recorded an error.
        /// </summary>
        [Serializable]
        sealed class Report { public bool passed; public int checks; public int kills; public int level; public int wave; public float seconds; public float coreHp; public float expeditionSeconds; public string phase; public string expeditionPhase; public string error; public string exportPath; public string utc; }
        public static DefenseInput Bot(DefenseSimulation sim, DefenseActor player, int sequence)
        {
            DefenseState s = sim.State; DefenseInput input = new DefenseInput { sequence = sequence };
            DefenseActor enemy = s.enemies.OrderBy(e => Vector3.Distance(e.position, player.position)).FirstOrDefault();
            if (enemy != null)
            {
                Vector3 d = enemy.position - player.position; input.aimX = d.x; input.aimZ = d.z; input.fire = true;
                // Kites the nearest enemy. Under 5 units it backs away, over 18 it closes in, and
                // between those it strafes: the cross product with up gives a horizontal
                // perpendicular. Example: an enemy 3 units ahead yields a move straight back.
                float dist = d.magnitude; Vector3 move = dist < 5f ? -d.normalized : dist > 18f ? d.normalized : Vector3.Cross(d.normalized, Vector3.up);
                input.x = move.x; input.z = move.z;
            }
            else
            {
                // With no enemies, the bot heads for the closest node that still has stock; once
                // every node is empty it returns to a point 6 units behind the core.
                DefenseNode n = s.nodes.Where(x => x.amount > 0).OrderBy(x => Vector3.Distance(x.position, player.position)).FirstOrDefault();
                if (n != null)
                {
                    // Within 2 units it stops moving but keeps mining.
                    Vector3 d = n.position - player.position; input.x = d.magnitude > 2f ? d.normalized.x : 0f; input.z = d.magnitude > 2f ? d.normalized.z : 0f;
                    input.mine = true;
                }
                else { Vector3 p = s.core + Vector3.back * 6f - player.position; input.x = p.normalized.x; input.z = p.normalized.z; }
            }
            return input;
        }
        public static void BuyForBot(DefenseSimulation sim, DefenseActor player)
        {
            // Only the first unowned upgrade in this list is attempted per call, and the loop
            // breaks whether or not Command accepts it. An unaffordable or locked upgrade
            // therefore blocks later entries until it succeeds.
            string[] order = { "mining", "damage1", "turrets", "damage2", "cadence", "turrets2", "armor" };
            foreach (string u in order) if (!sim.State.upgrades.Contains(u)) { sim.Command(player.id, "upgrade", u); break; }
            if (sim.State.resources > 75 && sim.State.buildings.Count < 10)
            {
                Vector3[] spots = { new Vector3(-6,0,-4), new Vector3(6,0,-4), new Vector3(-6,0,4), new Vector3(6,0,4), new Vector3(0,0,8), new Vector3(8,0,0), new Vector3(-8,0,0), new Vector3(0,0,-8), new Vector3(4,0,8), new Vector3(-4,0,8) };
                // Spots are tried in order and the loop stops at the first placement Command
                // accepts.
                foreach (Vector3 p in spots) if (sim.Command(player.id, "build", "turret", p)) break;
            }
            if (sim.State.coreHp < sim.State.coreMax * .5f) sim.Command(player.id, "repair");
        }
        IEnumerator Start()
        {
            StudioApp app = GetComponent<StudioApp>(); string error = "", export = ""; int checks = 0; DefenseSimulation sim = null; DefenseSimulation expedition = null;
            // Counts every evaluated check; a false one throws so the surrounding catch records
            // its message as the error.
            Action<bool, string> check = (v, m) => { checks++; if (!v) throw new Exception(m); };
            try {
                string projectArg = GameApp.Arg("--defense-project", ""); StudioProject p = string.IsNullOrEmpty(projectArg)
                    ? DefenseTemplate.Create(app.Services) : StudioDocument.Decode(File.ReadAllText(projectArg));
                app.Document.Replace(p); app.FrameAll(); app.Document.Save(Path.Combine(StudioServices.ProjectsPath, "Starhold.nvscene"));
                check(p.defense.enabled, "Game template enabled");
                check(p.defense.weapons.Count == 2, "Two configurable weapons");
                check(p.defense.Assets().Count() >= 10, "Custom models and icons linked");
                // The simulation is built from the encoded-then-decoded copy, so the playthrough
                // also exercises persisted data.
                StudioProject reopened = StudioDocument.Decode(StudioDocument.Encode(p));
                check(reopened.defense.waves.Count == 6, "All waves survive save/reopen");
                sim = new DefenseSimulation(reopened);
                DefenseActor player = sim.Join("bot", "QA Engineer");
                // A freshly joined player cannot buy damage2, which the bot's own order places
                // after damage1.
                check(!sim.Command(player.id, "upgrade", "damage2"), "Upgrade prerequisites enforced");
                check(sim.Command(player.id, "build", "wall", new Vector3(6, 0, 6)), "Build a wall using resources");
                // The count is captured after the first wall succeeds, so the rejected duplicate
                // must leave resources unchanged.
                int before = sim.State.resources;
                check(!sim.Command(player.id, "build", "wall", new Vector3(6, 0, 6)), "Overlapping placement rejected");
                check(sim.State.resources == before, "Rejected placement costs nothing");
                // One 0.05 s tick must spawn nothing while more than 20 seconds of countdown
                // remain.
                int enemies = sim.State.enemies.Count; sim.Tick(0.05f);
                check(sim.State.enemies.Count == enemies && sim.State.countdown > 20, "Wave waits for countdown");
            } catch (Exception ex) { error = ex.ToString(); }
            if (error == "")
            {
                DefenseActor player = sim.State.players[0];
                // At most 22000 steps of 0.05 s, which is 1100 simulated seconds, ending early on
                // Won or Lost.
                for (int step = 0; step < 22000 && sim.State.phase != "Won" && sim.State.phase != "Lost"; step++)
                {
                    // The bot shops every 40 steps, or every 2 simulated seconds. A yield cannot
                    // sit inside a try with a catch, so the yield is kept outside it.
                    try { sim.Input(player.id, Bot(sim, player, step + 1)); if (step % 40 == 0) BuyForBot(sim, player); sim.Tick(0.05f); } catch (Exception ex) { error = ex.ToString(); break; }
                    // Hands a frame back to Unity every 150 steps so the editor keeps rendering.
                    if (step % 150 == 0) yield return null;
                }
                try {
                    check(sim.State.kills > 20, "Weapon and defenders defeat enemies"); check(sim.State.level > 1, "Experience produces RPG levels");
                    // The failure message carries the reached phase and wave for diagnosis.
                    check(sim.State.upgrades.Count > 2, "Shop upgrades work"); check(sim.State.phase == "Won", "Six-wave bot playthrough reaches victory: " + sim.State.phase + " wave " + sim.State.wave);
                } catch (Exception ex) { error = ex.ToString(); }
            }
            if (error == "")
            {
                try {
                    string projectArg = GameApp.Arg("--expedition-project", "");
                    StudioProject crystal = string.IsNullOrEmpty(projectArg)
                        ? DefenseTemplate.CreateExpedition(app.Services) : StudioDocument.Decode(File.ReadAllText(projectArg));
                    StudioDocument.AtomicWrite(Path.Combine(StudioServices.ProjectsPath, "CrystalExpedition.nvscene"), StudioDocument.Encode(crystal));
                    expedition = new DefenseSimulation(crystal); DefenseActor player = expedition.Join("explorer", "QA Explorer");
                    // Up to 3600 steps (180 simulated seconds), continuing only while the phase
                    // stays "Playing".
                    for (int step = 0; step < 3600 && expedition.State.phase == "Playing"; step++)
                    {
                        expedition.Input(player.id, Bot(expedition, player, step + 1)); expedition.Tick(.05f);
                        if (step % 20 == 0)
                        {
                            // Every 20 steps (1 s) each unowned tech is attempted; all three must
                            // end up owned.
                            foreach (string u in new[] { "mining", "logistics", "automation" }) if (!expedition.State.upgrades.Contains(u)) expedition.Command(player.id, "upgrade", u);
                            // Once the Logistics bonus reaches 2, it retries the same extractor
                            // spot on each pass.
                            if (expedition.Bonus("Logistics") >= 2) expedition.Command(player.id, "build", "extractor", new Vector3(6, 0, 6));
                        }
                    }
                    check(expedition.State.phase == "Won", "Non-defense expedition reaches rule-based victory");
                    check(expedition.State.gathered > 100, "Custom resource loop uses real gathering");
                    check(expedition.State.upgrades.Count == 3, "Multi-parent technology path completed");
                    check(expedition.State.wave == 0, "No automatic defense waves required");
                } catch (Exception ex) { error = ex.ToString(); }
            }
            // Waits up to 60 real seconds for scene loading, even after an earlier failure.
            float deadline = Time.realtimeSinceStartup + 60; while (app.Scene.Loading > 0 && Time.realtimeSinceStartup < deadline) yield return null;
            if (error == "") {
                try {
                    // TogglePlay enters play mode; AutoPilot lets the runtime drive the player
                    // during the 2-second wait below.
                    check(app.Scene.Loading == 0, "World models loaded"); app.TogglePlay(); check(app.Defense != null, "Editor launches game runtime"); app.Defense.AutoPilot = true;
                } catch (Exception ex) { error = ex.ToString(); }
            }
            yield return new WaitForSeconds(2);
            if (error == "") {
                try {
                    check(app.Defense.Player != null, "Player rendered by game runtime");
                    // The project is encoded before the second TogglePlay leaves play mode, so any
                    // change made during gameplay would show up as a differing string.
                    string beforeProject = StudioDocument.Encode(app.Document.Project); app.TogglePlay();
                    check(StudioDocument.Encode(app.Document.Project) == beforeProject, "Gameplay does not change authoring project");
                    export = app.ExportPlayable(false); check(StudioServices.ProjectAssets(app.Document.Project).All(a => File.Exists(Path.Combine(export, "assets", a))), "Export packages weapon, enemy, building models and icons");
                } catch (Exception ex) { error = ex.ToString(); }
            }
            // Null-conditionals let the report be written even when a simulation was never
            // created, with zeros in its place.
            Report report = new Report { passed = error == "", checks = checks, error = error, exportPath = export, phase = sim?.State.phase, kills = sim?.State.kills ?? 0, level = sim?.State.level ?? 0, wave = sim?.State.wave ?? 0, seconds = sim?.State.time ?? 0, coreHp = sim?.State.coreHp ?? 0, expeditionPhase = expedition?.State.phase, expeditionSeconds = expedition?.State.time ?? 0, utc = DateTime.UtcNow.ToString("o") };
            StudioDocument.AtomicWrite(GameApp.Arg("--studio-test-output", Path.Combine(StudioServices.DataPath, "defense-result.json")), JsonUtility.ToJson(report, true));
            // Exits with code 0 on pass and 3 on failure unless --studio-keep-open is given.
            Debug.Log("DEFENSE_PROBE " + (report.passed ? "PASS" : "FAIL") + " " + error); if (!GameApp.HasArg("--studio-keep-open")) Application.Quit(report.passed ? 0 : 3);
        }
    }
}
