/*
 * Runs a defense session either wholly on this machine or as a client of a hub. Offline, each
 * frame builds an input from the keyboard and mouse or from a bot, then feeds it to the local
 * DefenseSimulation and ticks it. Online, each input gets the next sequence number and any queued
 * command, a shot is predicted for instant feedback, and the input is stored as unacknowledged
 * before SendInput passes it on. ApplySnapshot swaps in server state and extends per-actor motion
 * histories. Draw replays unacknowledged inputs on the server position of the local player, draws
 * other actors at a buffered past time, and keeps one GameObject per actor id. Update does nothing
 * until Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lanvatix.Studio
{
    /// Plays a gameplay project: local simulation offline, or inputs to the hub and its snapshots online.
    public sealed class DefenseRuntime : MonoBehaviour
    {
        /// <summary>
        /// Pairs a spawned object with the spec it was built from, so Draw can rebuild it when an
        /// actor's spec changes.
        /// </summary>
        sealed class View { public GameObject go; public string spec; }
        public DefenseSimulation Simulation;
        /// <summary>
        /// PlayerId picks the local player out of State.players. Initialize resets it to "local".
        /// </summary>
        public string PlayerId = "local", NetworkStatus = "";
        public bool AutoPilot, Online;
        public Action<DefenseInput> SendInput;
        public Action LeaveOnline;
        public DefenseState RemoteState;
        /// <summary>
        /// Times are seconds of Time.realtimeSinceStartup and durations are milliseconds.
        /// RemoteBufferMs is how far behind the newest snapshot remote actors are drawn.
        /// </summary>
        public float SnapshotReceivedAt, RoundTripMs, RemoteBufferMs = 100, SmoothedFrameMs = 16;
        public int InputSentCount;
        public DefenseState State => Simulation?.State;
        public DefenseActor Player => State?.players.Find(p => p.id == PlayerId);
        /// The server time being drawn (sent as viewTime, replayed by the server for hit checks).
        public float RemoteRenderTime => RemoteState == null ? 0 : RemoteState.time + (Time.realtimeSinceStartup - SnapshotReceivedAt) - RemoteBufferMs / 1000f;
        /// <summary>
        /// Motion histories keyed by actor id. Only ApplySnapshot adds to them or removes from
        /// them.
        /// </summary>
        readonly Dictionary<string, StudioSnapshotMotion> motions = new();
        readonly Dictionary<string, View> views = new();
        /// <summary>
        /// Inputs sent online that the server has not yet confirmed through player.lastInput. Each
        /// keeps its frame time and move axes so Draw can replay it.
        /// </summary>
        readonly List<(int sequence, float dt, float x, float z)> unacknowledged = new();
        readonly StudioCombatFeedback feedback = new StudioCombatFeedback();
        readonly HashSet<string> failedModels = new();
        StudioApp app;
        int sequence;
        /// <summary>
        /// jitter is a smoothed value in ms. lastArrived and lastServerTime belong to the previous
        /// snapshot.
        /// </summary>
        float nextPurchase, shotCooldown, jitter, lastArrived, lastServerTime;
        /// <summary>
        /// Holds one pending online command, and an empty action means there is none. drawn is
        /// where the local player is rendered, and it is also the origin for aim and shot traces.
        /// </summary>
        string action = "", item = ""; Vector3 point, drawn;

        public void Initialize(StudioApp owner, StudioProject project)
        {
            // Each call builds a new simulation from the project, joins the local player and
            // starts drawing at its spawn position.
            app = owner; Simulation = new DefenseSimulation(project); PlayerId = "local";
            drawn = Simulation.Join(PlayerId, "工程师").position;
        }
        public void Command(string action, string item = "", Vector3 point = default)
        {
            // Offline, a command is applied at once. Online, only the last command before the next
            // Update is sent, because a later call overwrites an earlier one.
            if (!Online) { Simulation.Command(PlayerId, action, item, point); return; }
            this.action = action; this.item = item; this.point = point;
        }
        public void ApplySnapshot(DefenseState state, float arrived)
        {
            if (RemoteState != null)
            {
                // Jitter compares the client's arrival gap with the server's time gap. Example:
                // arrivals 0.06 s apart for snapshots 0.05 s apart give 10 ms, and the smoothed
                // value moves 10% of the way toward it.
                jitter = Mathf.Lerp(jitter, Mathf.Abs((arrived - lastArrived) - (state.time - lastServerTime)) * 1000f, .1f);
                // Example: with a 16 ms frame and 10 ms jitter the buffer is 50 + 16 + 20 = 86 ms,
                // kept within 50 to 200.
                RemoteBufferMs = Mathf.Clamp(50 + SmoothedFrameMs + 2 * jitter, 50, 200);
            }
            lastArrived = arrived; lastServerTime = state.time;
            // The snapshot replaces the simulation state wholesale, so State, Player and the HUD
            // all read server data from here on.
            RemoteState = state; SnapshotReceivedAt = arrived; Simulation.State = state;
            var actors = state.players.Concat(state.enemies).Concat(state.buildings).ToList();
            // Histories of actors missing from this snapshot are dropped. ToArray is needed
            // because the dictionary is changed inside the loop.
            foreach (var gone in motions.Keys.Except(actors.Select(a => a.id)).ToArray()) motions.Remove(gone);
            foreach (var actor in actors)
            {
                if (!motions.TryGetValue(actor.id, out var motion)) motions[actor.id] = motion = new StudioSnapshotMotion();
                motion.Add(state.time, actor.position, actor.aim);
            }
            var player = Player;
            // The server echoes the player's inputTime. The first measurement is used as it is,
            // and later ones are blended in at 10%.
            if (player != null && player.inputTime > 0 && arrived >= player.inputTime)
                RoundTripMs = RoundTripMs <= 0 ? (arrived - player.inputTime) * 1000f : Mathf.Lerp(RoundTripMs, (arrived - player.inputTime) * 1000f, .1f);
        }

        void Update()
        {
            // Frame time is smoothed even before a simulation exists, because ApplySnapshot sizes
            // the buffer from it.
            SmoothedFrameMs = Mathf.Lerp(SmoothedFrameMs, Time.unscaledDeltaTime * 1000f, .1f);
            if (Simulation == null) return;
            float dt = Time.deltaTime, now = Time.realtimeSinceStartup;
            var player = Player;
            if (player != null)
            {
                // sequence goes up once per frame that has a player, whether the input comes from
                // the bot or the keys.
                var input = AutoPilot ? DefenseProbe.Bot(Simulation, player, ++sequence) : Keys(player, ++sequence);
                if (!Online)
                {
                    // The bot buys at most once every 2 seconds of real time, and only offline.
                    if (AutoPilot && now >= nextPurchase) { nextPurchase = now + 2; DefenseProbe.BuyForBot(Simulation, player); }
                    Simulation.Input(PlayerId, input); Simulation.Tick(dt);
                }
                else
                {
                    // The pending command rides on this frame's input and is then cleared, so it
                    // is sent only once.
                    if (action != "") { input.action = action; input.item = item; input.point = point; action = ""; }
                    PredictShot(player, input, now, dt);
                    // The input is recorded before it is sent so that Draw can replay it until the
                    // server acknowledges its sequence.
                    unacknowledged.Add((input.sequence, dt, input.x, input.z));
                    SendInput?.Invoke(input);
                }
            }
            Draw(dt);
        }
        DefenseInput Keys(DefenseActor player, int sequence)
        {
            // Each axis is −1, 0 or 1. A diagonal yields x = z = 1 and is not normalized here.
            var input = new DefenseInput { sequence = sequence, fire = Input.GetMouseButton(0), reload = Input.GetKey(KeyCode.R), mine = Input.GetKey(KeyCode.E),
                x = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0), z = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0) };
            var camera = Camera.main;
            if (camera != null)
            {
                Ray ray = camera.ScreenPointToRay(Input.mousePosition);
                // The mouse ray is cut at the ground plane y = 0, which only works for rays
                // pointing down. Aim is taken relative to the drawn player position, not the
                // server one.
                if (ray.direction.y < -.001f) { Vector3 aim = ray.origin - ray.direction * (ray.origin.y / ray.direction.y) - drawn; input.aimX = aim.x; input.aimZ = aim.z; }
            }
            return input;
        }
        void PredictShot(DefenseActor player, DefenseInput input, float now, float dt)
        {
            // Cooldown counts down on every frame, whether or not the trigger is held.
            feedback.Observe(player, now); shotCooldown -= dt;
            var weapon = Simulation.Config.weapons.Find(w => w.id == player.spec);
            if (!input.fire || weapon == null || shotCooldown > 0 || player.hp <= 0 || player.reloading > 0 || feedback.Ammo(player) <= 0) return;
            // Example: an interval of 0.5 s with a FireRate bonus of 0.25 gives 0.4 s between
            // predicted shots.
            shotCooldown = weapon.interval / (1 + Simulation.Bonus("FireRate"));
            Vector3 aim = new Vector3(input.aimX, 0, input.aimZ); aim = aim.sqrMagnitude > .01f ? aim.normalized : player.aim;
            // Example: base damage 10, a Damage bonus of 0.2 and level 3 give 10 × (1 + 0.2 +
            // 0.14) = 13.4.
            float damage = weapon.damage * (1 + Simulation.Bonus("Damage") + .07f * (State.level - 1));
            var hits = new Dictionary<string, float>();
            for (int i = 0; i < weapon.pellets; i++)
            {
                // Pellets are fanned 5° apart around the aim. For 3 pellets that is −5°, 0° and
                // +5°.
                float spread = weapon.pellets == 1 ? 0 : (i - (weapon.pellets - 1) * .5f) * 5f;
                var target = StudioCombatFeedback.Trace(Simulation, drawn, Quaternion.Euler(0, spread, 0) * aim, weapon.range, Drawn);
                // Several pellets hitting the same target add their damage together.
                if (target != null) hits[target.id] = (hits.TryGetValue(target.id, out float sum) ? sum : 0) + damage;
            }
            // Predicted hits are kept for one round trip plus 0.3 s, waiting for the server to
            // confirm them.
            feedback.Predict(input.sequence, now, RoundTripMs / 1000f + .3f, hits);
        }
        Vector3 Drawn(DefenseActor actor)
        {
            if (actor.id == PlayerId) return drawn;
            // Remote actors are drawn at RemoteRenderTime from their history. Offline, or without
            // a history, the raw state position is used.
            return Online && RemoteState != null && motions.TryGetValue(actor.id, out var motion) ? motion.Position(RemoteRenderTime) : actor.position;
        }

        void Draw(float dt)
        {
            var player = Player;
            if (player != null)
            {
                if (!Online) drawn = player.position;
                else
                {
                    // Inputs at or below the server's lastInput are already included in
                    // player.position. At most the newest 120 are kept.
                    unacknowledged.RemoveAll(u => u.sequence <= player.lastInput);
                    if (unacknowledged.Count > 120) unacknowledged.RemoveRange(0, unacknowledged.Count - 120);
                    Vector3 predicted = player.position;
                    // Predicted position is the server position plus every unconfirmed move
                    // replayed in order. No replay happens while the player is dead.
                    if (player.hp > 0) foreach (var u in unacknowledged) predicted = Simulation.PredictMovement(predicted, u.x, u.z, u.dt);
                    // An error over 4 units snaps the player into place. Smaller errors ease in at
                    // a rate that does not depend on frame rate, for example about 27% of the gap
                    // at dt = 0.016.
                    drawn = Vector3.Distance(drawn, predicted) > 4 ? predicted : Vector3.Lerp(drawn, predicted, 1 - Mathf.Exp(-20 * dt));
                }
            }
            var actors = State.players.Concat(State.enemies).Concat(State.buildings).ToList();
            // Objects of actors that have gone from the state are destroyed along with their
            // entries.
            foreach (var gone in views.Keys.Except(actors.Select(a => a.id)).ToArray()) { Destroy(views[gone].go); views.Remove(gone); }
            foreach (var actor in actors)
            {
                if (!views.TryGetValue(actor.id, out var view) || view.spec != actor.spec)
                {
                    if (view != null) Destroy(view.go);
                    views[actor.id] = view = Create(actor);
                }
                // Dead actors keep their object but are hidden.
                view.go.SetActive(actor.hp > 0);
                view.go.transform.position = Drawn(actor);
                // Remote aim is interpolated the same way as remote position. It is flattened so
                // that rotation stays level.
                Vector3 aim = Online && actor.id != PlayerId && motions.TryGetValue(actor.id, out var motion) ? motion.Aim(RemoteRenderTime) : actor.aim; aim.y = 0;
                if (aim.sqrMagnitude > .01f) view.go.transform.rotation = Quaternion.LookRotation(aim);
            }
            var camera = Camera.main;
            if (camera != null && player != null)
            {
                // The camera eases toward a point 15 up and 11 behind the drawn player.
                camera.transform.position = Vector3.Lerp(camera.transform.position, drawn + new Vector3(0, 15, -11), 1 - Mathf.Exp(-6 * dt));
                camera.transform.LookAt(drawn + Vector3.up);
            }
        }
        View Create(DefenseActor actor)
        {
            // Objects are parented to the runtime, so destroying the runtime also removes every
            // spawned view.
            var go = new GameObject(actor.type + " " + actor.name); go.transform.SetParent(transform, false);
            var config = Simulation.Config;
            if (actor.type == "player")
            {
                // The local player's capsule is tinted differently from other players'.
                Shape(go.transform, PrimitiveType.Capsule, actor.id == PlayerId ? new Color(.3f, .7f, 1f) : new Color(.4f, 1f, .6f), 1);
                var weapon = config.weapons.Find(w => w.id == actor.spec);
                if (weapon != null && weapon.model != "") Model(weapon.model, go.transform, weapon.modelOffset + new Vector3(.45f, 1.1f, .4f), weapon.modelRotation, weapon.modelScale, null, null);
            }
            else if (actor.type == "enemy")
            {
                var enemy = config.enemies.Find(e => e.id == actor.spec);
                go.transform.localScale = Vector3.one * (enemy?.scale ?? 1);
                Color color = enemy?.color ?? Color.red;
                // The fallback shape is built when there is no model, or when loading the model
                // fails.
                Action fallback = () => Shape(go.transform, PrimitiveType.Sphere, color, .5f);
                if (enemy != null && enemy.model != "") Model(enemy.model, go.transform, Vector3.zero, Vector3.zero, 1, color, fallback); else fallback();
            }
            else
            {
                var build = config.buildings.Find(b => b.id == actor.spec);
                Action fallback = () => Shape(go.transform, PrimitiveType.Cube, new Color(.55f, .6f, .7f), .5f);
                if (build != null && build.model != "") Model(build.model, go.transform, Vector3.zero, Vector3.zero, 1, null, fallback); else fallback();
            }
            return new View { go = go, spec = actor.spec };
        }
        void Shape(Transform parent, PrimitiveType type, Color color, float lift)
        {
            var shape = GameObject.CreatePrimitive(type);
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame.
            var collider = shape.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
            shape.transform.SetParent(parent, false); shape.transform.localPosition = Vector3.up * lift;
            shape.GetComponent<Renderer>().sharedMaterial = app.Scene.Material(color);
        }
        async void Model(string asset, Transform parent, Vector3 offset, Vector3 euler, float scale, Color? tint, Action fallback)
        {
            // An asset that failed before goes straight to the fallback without retrying.
            if (failedModels.Contains(asset)) { fallback?.Invoke(); return; }
            try
            {
                var model = await app.Scene.InstantiateAsset(asset, parent);
                if (model == null) return;
                model.transform.localPosition = offset; model.transform.localEulerAngles = euler; model.transform.localScale = Vector3.one * scale;
                if (tint.HasValue) app.Scene.Tint(model.transform, tint.Value);
            }
            catch (Exception e)
            {
                // The error is reported only on the asset's first failure.
                if (failedModels.Add(asset)) app.Notify("Model error: " + e.Message);
                // After the await, the parent may have been destroyed, for example when play
                // stops, so no fallback is built then.
                if (parent != null) fallback?.Invoke();
            }
        }
        void OnGUI()
        {
            if (Simulation == null) return;
            var s = State; var p = Player;
            // The displayed wave number is capped at the wave count so the HUD never goes past the
            // last wave.
            GUI.Label(new Rect(16, 16, 800, 24), $"{s.phase}  ·  波次 {Mathf.Min(s.wave + 1, Simulation.Config.waves.Count)}/{Simulation.Config.waves.Count}  ·  核心 {Mathf.RoundToInt(s.coreHp)}/{Mathf.RoundToInt(s.coreMax)}  ·  {Simulation.Config.resourceName} {s.resources}  ·  Lv.{s.level}");
            // Online, ammo comes from the predicted feedback rather than the snapshot.
            if (p != null) GUI.Label(new Rect(16, 40, 800, 24), $"HP {Mathf.RoundToInt(p.hp)}/{Mathf.RoundToInt(p.maxHp)}  ·  弹药 {(Online ? feedback.Ammo(p) : p.ammo)}{(p.reloading > 0 ? "  ·  换弹中" : "")}");
            if (Online) GUI.Label(new Rect(16, 64, 800, 24), NetworkStatus);
        }
    }
}
