/*
 * Runs as a scripted client that joins a session, drives its own avatar only through submitted
 * input, and checks the server's progress and rewards. The runner path tests that a build is
 * refused, walks through every checkpoint via midpoints, makes one deliberate fall at checkpoint
 * 2, and checks that completion survives repeated respawns, then posts a chat marker. The observer
 * path watches the other avatars' replicated progress until that marker arrives. Update records
 * position samples tagged with the current phase. Finish writes the report, sets failed so the
 * calling coroutines stop, and quits with an exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Lanvatix {
/// Real client-input trial with JSON phase frames. Selected by
/// --obby-test runner or observer.
public sealed class ObbyProbe : MonoBehaviour {
    /// <summary>
    /// One sample of the local avatar's position and progress, stamped with seconds since start and
    /// the current phase label.
    /// </summary>
    [Serializable] sealed class Frame { public float time, x, y, z; public int checkpoint, coins; public string phase; }
    /// <summary>
    /// Serialized with JsonUtility into the report file. It holds the verdict, the final progress,
    /// counters and all sampled frames.
    /// </summary>
    [Serializable] sealed class Result {
        public bool passed, finished; public string detail, status;
        public int checkpoint, coins, jumps, falls; public float seconds;
        public List<Frame> frames;
    }

    GameSession session;
    readonly List<Frame> frames = new List<Frame>();
    string output, phase = "joining";
    float started, nextSample;
    int jumps, falls;
    /// <summary>
    /// Set by Finish on failure. The caller checks it after each nested coroutine, because a yield
    /// break inside MoveTo only ends MoveTo itself.
    /// </summary>
    bool failed;
    /// <summary>
    /// Reads through LocalAvatar without a null check, so it is only used after the join wait has
    /// found an avatar.
    /// </summary>
    PlayerData Player { get { return session.LocalAvatar.Data; } }

    IEnumerator Start() {
        session = GameApp.Instance.Session;
        started = Time.realtimeSinceStartup;
        // The report goes to the --report path or to obby.json in persistent data, and its
        // directory is created up front so Finish can write it.
        output = GameApp.Arg("--report", Path.Combine(Application.persistentDataPath, "obby.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
        float deadline = Time.realtimeSinceStartup + 25;
        // Waits up to 25 seconds for a connection and an avatar. A non-host client must also have
        // received at least one world.
        while (!session.Connected || session.LocalAvatar == null || (!session.IsServer && session.ReceivedWorlds == 0)) {
            if (Time.realtimeSinceStartup > deadline) { Finish(false, "Join timeout"); yield break; }
            yield return null;
        }
        if (session.World.template != 1 || session.CanBuild) {
            Finish(false, "Obby template or build permission incorrect"); yield break;
        }
        if (GameApp.Arg("--obby-test", "runner") == "observer") { yield return Observe(); yield break; }

        // A build attempt that must be refused: afterwards the world has to be empty, still at
        // revision 0, and show the disabled-building status.
        session.SubmitBuild(new BuildCommand { action = "place", block = new BlockData { x = 1, z = -12 } });
        yield return new WaitForSeconds(0.5f);
        if (session.World.blocks.Count != 0 || session.World.revision != 0 ||
            !session.Status.Contains("Building is disabled")) { Finish(false, "Obby accepted a build command"); yield break; }

        yield return MoveTo(WorldView.Checkpoints[0], false);
        if (failed) yield break;
        // Each leg jumps to the midpoint between consecutive checkpoints and then to the
        // checkpoint itself. Reaching checkpoint n must award 10 coins per checkpoint, so
        // checkpoint 3 means 30 coins.
        for (int checkpoint = 1; checkpoint < WorldView.Checkpoints.Length; checkpoint++) {
            phase = "jump to midpoint " + checkpoint;
            yield return MoveTo((WorldView.Checkpoints[checkpoint - 1] + WorldView.Checkpoints[checkpoint]) * 0.5f, true);
            if (failed) yield break;
            phase = "jump to checkpoint " + checkpoint;
            yield return MoveTo(WorldView.Checkpoints[checkpoint], true);
            if (failed) yield break;
            yield return new WaitForSeconds(0.25f);
            if (Player.checkpoint != checkpoint || Player.coins != checkpoint * 10) {
                Finish(false, "Checkpoint/reward mismatch at " + checkpoint); yield break;
            }
            // After checkpoint 2 the probe falls off on purpose, is respawned there, and walks
            // back to the center before the next leg.
            if (checkpoint == 2) { yield return FallAndRecover(checkpoint); if (failed) yield break;
                phase = "return to checkpoint center"; yield return MoveTo(WorldView.Checkpoints[checkpoint], false);
                if (failed) yield break; }
        }
        if (!Player.finished || Player.coins != 50 || !session.Status.Contains("50 session coins earned in total")) {
            Finish(false, "Completion reward or displayed total incorrect"); yield break;
        }
        phase = "completion and repeated respawn";
        // Three respawns 0.4 seconds apart must leave checkpoint 5, 50 coins and the finished flag
        // unchanged.
        for (int i = 0; i < 3; i++) {
            session.SubmitBuild(new BuildCommand { action = "respawn" });
            yield return new WaitForSeconds(0.4f);
        }
        if (Player.checkpoint != 5 || Player.coins != 50 || !Player.finished) {
            Finish(false, "Respawn changed completed progress or duplicated rewards"); yield break;
        }
        // This chat text is what ends the observer's wait loop.
        session.SubmitChat("OBBY_DONE");
        yield return new WaitForSeconds(1);
        Finish(true, "Normal movement/jumps reached all five checkpoints; fall recovery and repeat respawn preserved 50 coins");
    }

    /// <summary>
    /// Steers toward the goal at about 30 Hz for up to 9 seconds. It counts as arrived once it is
    /// within 0.22 horizontally and 0.14 vertically while grounded, with a zero input held for 0.25
    /// seconds. A jump is sent only when grounded, when the goal is more than 0.15 higher, and when
    /// 0.65 seconds have passed since the last jump. The horizontal input is clamped to length 0.2
    /// to 1, so an offset of 3 gives a unit vector and 0.5 gives 0.5. Below 0.12 the input is zero.
    /// </summary>
    IEnumerator MoveTo(Vector3 goal, bool jump) {
        yield return new WaitForSecondsRealtime(1f / 30f);
        float deadline = Time.realtimeSinceStartup + 9, nextJump = 0, settled = 0;
        while (Time.realtimeSinceStartup < deadline) {
            if (!session.Connected) { Finish(false, "Disconnected during " + phase); yield break; }
            Vector3 position = Player.position, delta = goal - position; delta.y = 0;
            bool grounded = Grounded(position);
            if (delta.magnitude < 0.22f && Mathf.Abs(position.y - goal.y) < 0.14f && grounded) {
                session.SubmitInput(new InputCommand()); settled += 1f / 30f;
                if (settled >= 0.25f) yield break;
            } else {
                settled = 0;
                bool wantsJump = jump && grounded && goal.y - position.y > 0.15f && Time.realtimeSinceStartup >= nextJump;
                if (wantsJump) { jumps++; nextJump = Time.realtimeSinceStartup + 0.65f; }
                Vector3 move = delta.magnitude < 0.12f ? Vector3.zero : delta.normalized * Mathf.Clamp(delta.magnitude, 0.2f, 1);
                session.SubmitInput(new InputCommand { x = move.x, z = move.z, jump = wantsJump });
            }
            // Ending up more than 3 units below the goal counts as falling off the course.
            if (position.y < goal.y - 3f) { Finish(false, "Fell off route during " + phase); yield break; }
            yield return new WaitForSecondsRealtime(1f / 30f);
        }
        Finish(false, "Movement timeout during " + phase + " at " + Player.position + " goal " + goal);
    }

    /// <summary>
    /// Casts from 0.15 above the feet down 0.3 units, ignoring triggers. The hit must lie within
    /// 0.1 of the avatar's y.
    /// </summary>
    bool Grounded(Vector3 position) {
        const float probe = 0.15f, tolerance = 0.1f;
        return Physics.Raycast(position + Vector3.up * probe, Vector3.down, out RaycastHit hit,
                               probe * 2, Physics.AllLayers, QueryTriggerInteraction.Ignore) &&
               Mathf.Abs(position.y - hit.point.y) < tolerance;
    }

    /// <summary>
    /// Walks in the -x direction until y drops below -6 and then stops sending input. It then waits
    /// for the server to lift the avatar back to within 0.1 of the checkpoint height. Checkpoint,
    /// coins and a horizontal distance of at most 2.1 are all checked 0.3 seconds later. Each wait
    /// has its own 8-second limit.
    /// </summary>
    IEnumerator FallAndRecover(int checkpoint) {
        phase = "deliberate fall";
        const float maximumSeconds = 8;
        float deadline = Time.realtimeSinceStartup + maximumSeconds;
        while (Player.position.y > -6f) {
            if (Time.realtimeSinceStartup > deadline) { Finish(false, "Did not fall using normal movement"); yield break; }
            session.SubmitInput(new InputCommand { x = -1 });
            yield return new WaitForSecondsRealtime(1f / 30f);
        }
        falls++;
        session.SubmitInput(new InputCommand());
        phase = "await automatic respawn";
        deadline = Time.realtimeSinceStartup + maximumSeconds;
        while (Player.position.y < WorldView.Checkpoints[checkpoint].y - 0.1f) {
            if (Time.realtimeSinceStartup > deadline) { Finish(false, "Automatic respawn timed out"); yield break; }
            yield return null;
        }
        yield return new WaitForSeconds(0.3f);
        Vector3 delta = Player.position - WorldView.Checkpoints[checkpoint]; delta.y = 0;
        if (Player.checkpoint != checkpoint || Player.coins != checkpoint * 10 || delta.magnitude > 2.1f) {
            Finish(false, "Fall recovery lost checkpoint or duplicated reward");
        }
    }

    IEnumerator Observe() {
        phase = "observe runner"; float deadline = Time.realtimeSinceStartup + 120; int highest = 0; bool sawCompletion = false;
        // Each frame, every remote avatar must keep coins equal to 10 times its checkpoint and
        // must not drop below highest. highest is then overwritten with that avatar's checkpoint.
        while (!session.Chat.Any(c => c.text == "OBBY_DONE")) {
            if (Time.realtimeSinceStartup > deadline || !session.Connected) { Finish(false, "Observer timeout/disconnect"); yield break; }
            foreach (AvatarView avatar in session.Avatars.Values) {
                if (avatar.Data.id == session.LocalId) continue;
                PlayerData data = avatar.Data;
                if (data.checkpoint < highest || data.coins != data.checkpoint * 10) { Finish(false, "Observed progress regressed or reward mismatch"); yield break; }
                highest = data.checkpoint; sawCompletion |= data.finished && data.checkpoint == 5 && data.coins == 50;
            }
            yield return null;
        }
        // Passes only if a finished avatar with checkpoint 5 and 50 coins was seen, and highest
        // ended at 5.
        Finish(sawCompletion && highest == 5, "Remote roster replicated all checkpoint progress and completion");
    }

    void Update() {
        // Samples every 0.1 seconds, with a limit of 2500 frames (about 250 seconds of data).
        if (session == null || session.LocalAvatar == null || Time.realtimeSinceStartup < nextSample || frames.Count >= 2500) return;
        nextSample = Time.realtimeSinceStartup + 0.1f; PlayerData player = Player;
        frames.Add(new Frame { time = Time.realtimeSinceStartup - started, x = player.position.x, y = player.position.y,
            z = player.position.z, checkpoint = player.checkpoint, coins = player.coins, phase = phase });
    }

    void Finish(bool passed, string detail) {
        failed = !passed;
        // LocalAvatar can still be null on a join timeout, and then the progress fields are
        // reported as zero and false.
        PlayerData local = session.LocalAvatar?.Data;
        var result = new Result { passed = passed, detail = detail, status = session.Status,
            checkpoint = local != null ? local.checkpoint : 0, coins = local != null ? local.coins : 0,
            finished = local != null && local.finished, jumps = jumps, falls = falls,
            seconds = Time.realtimeSinceStartup - started, frames = frames };
        File.WriteAllText(output, JsonUtility.ToJson(result, true));
        Debug.Log("LANVATIX_OBBY " + (passed ? "PASS " : "FAIL ") + detail);
        // Exit code 0 means pass and 3 means fail.
        Application.Quit(passed ? 0 : 3);
    }
}
}
