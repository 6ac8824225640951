/*
 * Runs a co-op tower-defense match on the ground plane. The constructor turns a validated studio
 * project into world positions, spawn points, resource nodes and obstacles. Players then join,
 * send inputs and commands, and Tick advances the match in a fixed order. Input stores only the
 * latest held controls plus one-shot fire and reload pulses, which Tick consumes as it moves
 * players, fires weapons, mines, runs the wave clock, buildings and enemies, then removes the dead
 * and checks for win or loss. Gameplay actions go through Event, which appends to a capped list
 * and feeds data-driven rules via Trigger and ApplyEffect. Enemies follow grid A* paths, and
 * player shots are tested against enemy positions recorded at the time the shooter saw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class DefenseSimulation
    {
        /// <summary>
        /// Config is a separate copy of the project's defense settings, so later edits to the
        /// project do not reach a running match; State holds the live match data.
        /// </summary>
        public readonly DefenseConfig Config; public DefenseState State = new DefenseState();
        readonly Dictionary<string, DefenseInput> controls = new Dictionary<string, DefenseInput>();
        /// <summary>
        /// Last accepted input sequence per player; Input drops any packet whose sequence is not
        /// higher, so reordered or repeated packets are ignored.
        /// </summary>
        readonly Dictionary<string, int> sequences = new Dictionary<string, int>();
        /// <summary>
        /// One-shot fire and reload requests raised by Input and removed by the next Tick, so a tap
        /// shorter than one tick still fires or reloads once.
        /// </summary>
        readonly HashSet<string> firePulses = new HashSet<string>(), reloadPulses = new HashSet<string>();
        /// <summary>
        /// Time of each player's last successful mine, used to enforce Config.mineInterval.
        /// </summary>
        readonly Dictionary<string, float> mines = new Dictionary<string, float>();
        /// <summary>
        /// Per-enemy time at which Navigate next recomputes the path stored in paths.
        /// </summary>
        readonly Dictionary<string, float> pathTimes = new Dictionary<string, float>();
        readonly Dictionary<string, List<Vector3>> paths = new Dictionary<string, List<Vector3>>();
        /// <summary>
        /// Recent sampled positions per living enemy, used by Shoot to rewind targets to the time
        /// the shooter saw.
        /// </summary>
        readonly Dictionary<string, StudioSnapshotMotion> hitHistory = new Dictionary<string, StudioSnapshotMotion>();
        /// <summary>
        /// Obstacles as axis-aligned boxes: centre on the ground plus full width in x and z; the y
        /// of the size is unused.
        /// </summary>
        readonly List<(Vector3 p, Vector3 s)> obstacles = new List<(Vector3, Vector3)>();
        /// <summary>
        /// The fixed seed makes spawn jitter repeat the same sequence in every match.
        /// </summary>
        readonly List<Vector3> spawns = new List<Vector3>(); System.Random rng = new System.Random(7123);
        /// <summary>
        /// actorId numbers both buildings (b1, b2…) and enemies (e1, e2…) from one counter, so
        /// their ids never collide; ruleDepth limits nested rule triggering.
        /// </summary>
        readonly Vector3 playerSpawn; int actorId; bool rulesStarted; int ruleDepth;
        /// <summary>
        /// Per rule, the earliest State.time at which it may fire again; a Timer rule with no entry
        /// first waits rule.seconds.
        /// </summary>
        readonly Dictionary<string, float> ruleTimers = new Dictionary<string, float>();
        public DefenseSimulation(StudioProject project)
        {
            StudioDocument.Validate(project);
            // Serialising and parsing back gives a separate copy, which is then validated; the
            // wallet and stats start from each currency's and stat's initial value.
            Config = JsonUtility.FromJson<DefenseConfig>(JsonUtility.ToJson(project.defense));
            Config.Validate(); State.wallet = Config.currencies.Select(c => new GameValue { id = c.id, value = c.initial }).ToList();
            State.stats = Config.stats.Select(s => new GameValue { id = s.id, value = s.initial }).ToList();
            // resources mirrors the ore balance; Grant refreshes it after every change.
            State.resources = Resource("ore");
            // The first countdown is the first wave's delay, or zero when there are no waves.
            State.coreHp = State.coreMax = Config.coreHealth; State.countdown = Config.waves.Count > 0 ? Config.waves[0].delay : 0;
            // Prepare starts the wave countdown in Tick; Playing never enters a wave on its own.
            State.phase = Config.objectives.automaticWaves ? "Prepare" : "Playing";
            // All gameplay happens on the y = 0 plane, so every position is flattened.
            playerSpawn = project.spawn; playerSpawn.y = 0;
            // World position of an entity: its local TRS matrix is multiplied on the left by each
            // ancestor's TRS in turn, then applied to the origin.
            Vector3 World(StudioEntity entity)
            {
                Matrix4x4 m = Matrix4x4.TRS(entity.position, Quaternion.Euler(entity.rotation), entity.scale);
                string parent = entity.parent;
                while (!string.IsNullOrEmpty(parent))
                {
                    StudioEntity owner = project.entities.Find(v => v.id == parent);
                    m = Matrix4x4.TRS(owner.position, Quaternion.Euler(owner.rotation), owner.scale) * m;
                    parent = owner.parent;
                }
                return m.MultiplyPoint3x4(Vector3.zero);
            }
            // Hidden entities take no part in the match.
            foreach (StudioEntity e in project.entities.Where(e => e.visible))
            {
                Vector3 p = World(e); p.y = 0;
                if (e.gameRole == "Core") State.core = p;
                if (e.gameRole == "EnemySpawn") spawns.Add(p);
                // A resource node whose value is not a known currency id falls back to the first
                // currency.
                if (e.gameRole == "Resource") State.nodes.Add(new DefenseNode { position = p, amount = Config.nodeCapacity, resource = Config.currencies.Any(c => c.id == e.gameValue) ? e.gameValue : Config.currencies[0].id });
                // The obstacle footprint uses the absolute x and z scale and ignores rotation.
                if (e.gameRole == "Obstacle") obstacles.Add((p, new Vector3(Mathf.Abs(e.scale.x), 1, Mathf.Abs(e.scale.z))));
            }
            // Without spawn entities, enemies come from three fixed points at x = -24, x = 24 and
            // z = 24.
            if (spawns.Count == 0) spawns.AddRange(new[] { new Vector3(-24, 0, 0), new Vector3(24, 0, 0), new Vector3(0, 0, 24) });
            // The first configured weapon starts owned, and Join equips it.
            State.weapons.Add(Config.weapons[0].id);
        }
        /// <summary>
        /// Joining again with the same id returns the existing player unchanged; otherwise up to
        /// four players spawn one unit apart along x from the spawn point, holding the first weapon
        /// with a full magazine.
        /// </summary>
        public DefenseActor Join(string id, string name)
        {
            var old = State.players.Find(p => p.id == id); if (old != null) return old;
            if (State.players.Count >= 4) throw new InvalidOperationException("房间已满（4 人）。");
            DefenseWeapon weapon = Config.weapons[0]; DefenseActor player = new DefenseActor { id = id, type = "player", spec = weapon.id, name = name,
                position = playerSpawn + Vector3.right * State.players.Count, hp = Config.playerHealth, maxHp = Config.playerHealth, ammo = weapon.magazine };
            State.players.Add(player); return player;
        }
        /// <summary>
        /// Leave also forgets the input sequence, so a rejoining player starts numbering afresh;
        /// ClearInput keeps it.
        /// </summary>
        public void Leave(string id) { State.players.RemoveAll(p => p.id == id); controls.Remove(id); sequences.Remove(id); firePulses.Remove(id); reloadPulses.Remove(id); }
        public void ClearInput(string id) { controls.Remove(id); firePulses.Remove(id); reloadPulses.Remove(id); }
        public void Input(string id, DefenseInput input)
        {
            // Input for unknown players, or with any non-finite number, is dropped whole before
            // anything is stored.
            if (input == null || !State.players.Any(p => p.id == id)) return;
            foreach (float f in new[] { input.x, input.z, input.aimX, input.aimZ, input.clientTime, input.viewTime, input.point.x, input.point.y, input.point.z }) if (!StudioDocument.Finite(f)) return;
            // Movement axes are clamped to [-1, 1]; aim only needs a direction, so it is bounded
            // to ±100.
            input.x = Mathf.Clamp(input.x, -1, 1); input.z = Mathf.Clamp(input.z, -1, 1); input.aimX = Mathf.Clamp(input.aimX, -100, 100); input.aimZ = Mathf.Clamp(input.aimZ, -100, 100);
            if (sequences.TryGetValue(id, out int seen) && input.sequence <= seen) return;
            sequences[id] = input.sequence;
            var actor = State.players.Find(p=>p.id==id);
            // firePress and reloadPress are counters: only a value above the last one seen raises
            // a pulse, so a resent packet cannot fire twice.
            if(input.firePress>actor.lastFirePress){actor.lastFirePress=input.firePress;firePulses.Add(id);}
            if(input.reloadPress>actor.lastReloadPress){actor.lastReloadPress=input.reloadPress;reloadPulses.Add(id);}
            // Commands carry their own sequence, or the input sequence when commandSequence is 0
            // or less, and run at most once per value, at once rather than in Tick.
            if(!string.IsNullOrEmpty(input.action)){int command=input.commandSequence>0?input.commandSequence:input.sequence;if(command>actor.lastCommand){actor.lastCommand=command;Command(id,input.action,input.item,input.point);}}
            // Held fire raises a pulse only when it goes from released to pressed, compared with
            // the input stored before this one.
            if (input.fire && (!controls.TryGetValue(id, out DefenseInput previous) || !previous.fire)) firePulses.Add(id);
            // The action is cleared before storing, so the held input never replays the command.
            input.action=""; controls[id] = input;
        }
        /// <summary>
        /// Current value of a stat, or 0 when no such stat exists; callers use it as a fraction, so
        /// 0.25 means +25%.
        /// </summary>
        public float Bonus(string target) => State.stats.Find(s => s.id == target)?.value ?? 0;
        /// <summary>
        /// Returns true only when the command took effect; refusals with a reason also post a
        /// notice through Fail. Dead players and finished matches cannot act.
        /// </summary>
        public bool Command(string playerId, string action, string item = "", Vector3 point = default)
        {
            DefenseActor actor = State.players.Find(p => p.id == playerId);
            if (actor == null || actor.hp <= 0 || State.phase == "Won" || State.phase == "Lost") return false;
            if (action == "weapon")
            {
                DefenseWeapon weapon = Config.weapons.Find(v => v.id == item);
                if (weapon == null || actor.spec == item) return false;
                // Every prerequisite listed by the weapon must already be an unlocked upgrade.
                if (!GameplaySystems.Prerequisites(weapon.requires).All(id => State.upgrades.Contains(id))) return Fail("需要先完成道具前置科技");
                // A weapon is paid for once; switching back to an owned weapon is free.
                if (!State.weapons.Contains(item))
                {
                    if (!Pay(weapon.costResource, weapon.cost)) return Fail("资源不足");
                    State.weapons.Add(item);
                }
                // Equipping empties the magazine and starts that weapon's reload, so every switch
                // costs one reload time.
                actor.spec = item; actor.ammo = 0; actor.reloading = weapon.reload; actor.cooldown = 0.25f; Event("equip", weapon.name, actor.position, actor.position, "", ""); return true;
            }
            if (action == "upgrade")
            {
                DefenseUpgrade upgrade = Config.upgrades.Find(v => v.id == item);
                // Unknown, already bought and locked upgrades all get the same prerequisite
                // notice.
                if (upgrade == null || State.upgrades.Contains(item) || !GameplaySystems.Prerequisites(upgrade.requires).All(id => State.upgrades.Contains(id))) return Fail("需要先完成全部前置科技");
                if (!Pay(upgrade.costResource, upgrade.cost)) return Fail("资源不足");
                State.upgrades.Add(item);
                // AddStat is treated as ModifyStat.
                ApplyEffect(upgrade.effect=="AddStat"?"ModifyStat":upgrade.effect, upgrade.target, upgrade.amount, upgrade.name);
                Event("upgrade", upgrade.name, State.core, State.core, upgrade.id, ""); return true;
            }
            if (action == "repair")
            {
                // Repair costs 35 of the first currency and is refused without a notice at full
                // health.
                if (State.coreHp >= State.coreMax || !Pay(Config.currencies[0].id, 35)) return false;
                // Example: coreHp 900 of 1000 becomes min(1000, 1030) = 1000.
                State.coreHp = Mathf.Min(State.coreMax, State.coreHp + 130); Event("heal", "核心修复 +130", State.core, State.core, "", ""); return true;
            }
            if (action == "build")
            {
                DefenseBuild build = Config.buildings.Find(v => v.id == item); if (build == null) return false;
                if (!GameplaySystems.Prerequisites(build.requires).All(id => State.upgrades.Contains(id))) return Fail("需要先完成建筑前置科技");
                // Affordability is checked before placement, and payment happens only after both
                // checks pass.
                point = Snap(point); if (Resource(build.costResource) < build.cost) return Fail("资源不足");
                if (!CanBuild(point, build)) return Fail("此处无法建造：避开核心、入口、矿点和其他建筑");
                // The building's home is its placement point.
                Pay(build.costResource, build.cost); State.buildings.Add(new DefenseActor { id = "b" + (++actorId), type = "build", spec = build.id, name = build.name, position = point, home = point, hp = build.health, maxHp = build.health });
                State.built++; Event("build", build.name, point, point, build.id, ""); return true;
            }
            return false;
        }
        /// <summary>
        /// Notices raised by refusals carry no position.
        /// </summary>
        bool Fail(string text) { Event("notice", text, Vector3.zero, Vector3.zero); return false; }
        /// <summary>
        /// Rounds to the nearest even coordinate on the ground, e.g. (3.1, 5, 4.9) becomes (4, 0,
        /// 4); Mathf.Round sends exact halves to the even integer, so x = 1 gives 0 and x = 3 gives
        /// 4.
        /// </summary>
        public static Vector3 Snap(Vector3 p) => new Vector3(Mathf.Round(p.x / 2) * 2, 0, Mathf.Round(p.z / 2) * 2);
        /// <summary>
        /// Placement rules: fewer than 40 buildings, inside ±25, between 3 and buildRange from the
        /// core, clear of obstacles, at least both footprints plus 0.3 from every building
        /// (Defenders included), and away from players (1.3), spawns (3) and resource nodes (1.8).
        /// </summary>
        public bool CanBuild(Vector3 p, DefenseBuild b) => State.buildings.Count < 40 && Mathf.Abs(p.x) <= 25 && Mathf.Abs(p.z) <= 25
            && Vector3.Distance(p, State.core) <= Config.buildRange && Vector3.Distance(p, State.core) >= 3
            && Free(p, b.footprint, true) && !State.buildings.Any(v => Vector3.Distance(v.position, p) < b.footprint + Config.buildings.Find(x => x.id == v.spec).footprint + 0.3f)
            && !State.players.Any(v => Vector3.Distance(v.position, p) < 1.3f) && !spawns.Any(v => Vector3.Distance(v, p) < 3) && !State.nodes.Any(v => Vector3.Distance(v.position, p) < 1.8f);
        /// <summary>
        /// Whether a circle of the given radius fits at p: inside the ±27 arena, outside every
        /// obstacle box grown by the radius, and, when buildings is true, outside every
        /// non-Defender building circle; Defenders never block.
        /// </summary>
        bool Free(Vector3 p, float radius, bool buildings = true)
        {
            if (Mathf.Abs(p.x) > 27 || Mathf.Abs(p.z) > 27) return false;
            foreach (var o in obstacles) if (Mathf.Abs(p.x - o.p.x) < o.s.x * .5f + radius && Mathf.Abs(p.z - o.p.z) < o.s.z * .5f + radius) return false;
            if (buildings) foreach (DefenseActor b in State.buildings) { DefenseBuild s = Config.buildings.Find(v => v.id == b.spec); if (s.kind != "Defender" && Vector3.Distance(p, b.position) < s.footprint + radius) return false; }
            return true;
        }
        /// <summary>
        /// Tries the full step, then the x part alone, then the z part alone, so movers slide along
        /// walls; if none fits, the position stays.
        /// </summary>
        Vector3 Move(Vector3 position, Vector3 delta, float radius)
        {
            Vector3 candidate = position + delta;
            if (Free(candidate, radius)) return candidate;
            candidate = position + new Vector3(delta.x, 0, 0); if (Free(candidate, radius)) return candidate;
            candidate = position + new Vector3(0, 0, delta.z); return Free(candidate, radius) ? candidate : position;
        }
        /// <summary>
        /// Player movement step: input clamped to length 1, scaled by playerSpeed × (1 + Speed
        /// bonus) and a dt clamped to [0, 0.1], with a 0.45 body radius; Tick moves players through
        /// it too.
        /// </summary>
        public Vector3 PredictMovement(Vector3 position,float x,float z,float dt)
        {
            return Move(position,Vector3.ClampMagnitude(new Vector3(x,0,z),1)*Config.playerSpeed*(1+Bonus("Speed"))*Mathf.Clamp(dt,0,.1f),.45f);
        }
        /// <summary>
        /// Walks the ray in 0.5 steps from 0.9 out, testing a 0.05 radius against the arena edge
        /// and obstacles only, so buildings never stop shots. Returns the first blocked distance or
        /// range, e.g. range 3 samples 0.9, 1.4, 1.9, 2.4 and 2.9.
        /// </summary>
        public float ShotClearance(Vector3 origin,Vector3 direction,float range)
        {
            for(float distance=.9f;distance<range;distance+=.5f)if(!Free(origin+direction*distance,.05f,false))return distance;
            return range;
        }
        /// <summary>
        /// A rule or an enemy hit can end the match partway through a step, so the phase is checked
        /// again after rules, after cleanup and after WaveCompleted.
        /// </summary>
        public void Tick(float dt)
        {
            if (State.players.Count == 0 || State.phase == "Won" || State.phase == "Lost") return;
            // Positions are recorded before time advances, so history holds where enemies stood at
            // the start of each tick.
            RememberHitPositions();
            // Large frame gaps are capped at 0.1 s per step.
            dt = Mathf.Clamp(dt, 0, .1f); State.time += dt; TickRules();
            if (State.phase == "Won" || State.phase == "Lost") return;
            foreach (DefenseActor p in State.players)
            {
                // A player with no stored input stands still and holds fire.
                DefenseInput intent = controls.TryGetValue(p.id, out DefenseInput held) ? held : new DefenseInput();
                if (held!=null){p.lastInput=held.sequence;p.inputTime=held.clientTime;}
                // Pulses are consumed every tick, even for dead players, so presses made while
                // down do not fire after respawn.
                bool firePressed = firePulses.Remove(p.id), reloadPressed = reloadPulses.Remove(p.id);
                // Dead players wait out respawn and return at full health to the spawn point.
                if (p.hp <= 0) { p.respawn -= dt; if (p.respawn <= 0) { p.hp = p.maxHp; p.position = playerSpawn; Event("heal", p.name + " 已重返战场", p.position, p.position); } continue; }
                p.position = PredictMovement(p.position,intent.x,intent.z,dt);
                // Near-zero aim keeps the last direction.
                Vector3 aim = new Vector3(intent.aimX, 0, intent.aimZ); if (aim.sqrMagnitude > .01f) p.aim = aim.normalized;
                DefenseWeapon weapon = Config.weapons.Find(v => v.id == p.spec); p.cooldown -= dt;
                // While reloading nothing else happens; finishing refills the whole magazine.
                if (p.reloading > 0) { p.reloading -= dt; if (p.reloading <= 0) { p.ammo = weapon.magazine; Event("reloadDone", "", p.position, p.position); } }
                else
                {
                    // An empty magazine reloads on its own, and a reload request with a full
                    // magazine falls through to firing. Fire interval is divided by (1 +
                    // FireRate); pellets fan out 5 degrees apart around the aim, e.g. 3 pellets at
                    // -5, 0 and +5, each dealing damage × (1 + Damage bonus + 0.07 per level above
                    // 1).
                    if ((intent.reload || reloadPressed || p.ammo <= 0) && p.ammo < weapon.magazine) { p.reloading = weapon.reload; Event("reload", "", p.position, p.position); }
                    else if ((intent.fire || firePressed) && p.cooldown <= 0) { p.cooldown = weapon.interval / (1 + Bonus("FireRate")); p.ammo--; p.shots++; for (int i = 0; i < weapon.pellets; i++) { float spread = weapon.pellets == 1 ? 0 : (i - (weapon.pellets - 1) * .5f) * 5f; Shoot(p, Quaternion.Euler(0, spread, 0) * p.aim, weapon.range, weapon.damage * (1 + Bonus("Damage") + .07f * (State.level - 1)), false); } }
                }
                // Mining works at most once per mineInterval per player, and the timer resets only
                // when a node was actually mined.
                if (intent.mine && (!mines.TryGetValue(p.id, out float last) || State.time - last > Config.mineInterval))
                {
                    DefenseNode node = State.nodes.Where(v => v.amount > 0 && Vector3.Distance(p.position, v.position) < 3.2f).OrderBy(v => Vector3.Distance(p.position, v.position)).FirstOrDefault();
                    // Yield is mineYield × (1 + Mining bonus) rounded, but never more than the
                    // node has left.
                    if (node != null) { int amount = Mathf.Min(node.amount, Mathf.RoundToInt(Config.mineYield * (1 + Bonus("Mining")))); node.amount -= amount; Grant(node.resource, amount); State.gathered += amount; mines[p.id] = State.time; Event("mine", "+" + amount + " " + Config.currencies.Find(c => c.id == node.resource)?.name, node.position, p.position, node.resource); }
                }
            }
            // When the countdown runs out the current wave starts and its spawn counter resets.
            if (State.phase == "Prepare") { State.countdown -= dt; if (State.countdown <= 0) { State.phase = "Wave"; State.spawned = 0; State.spawnClock = 0; Event("wave", Config.waves[State.wave].name, State.core, State.core); } }
            // One enemy spawns per wave.interval until wave.count is reached; the first comes on
            // the tick the wave starts.
            if (State.phase == "Wave") { DefenseWave wave = Config.waves[State.wave]; State.spawnClock -= dt; if (State.spawned < wave.count && State.spawnClock <= 0) { Spawn(wave); State.spawned++; State.spawnClock = wave.interval; } }
            foreach (DefenseActor b in State.buildings.ToArray())
            {
                DefenseBuild spec = Config.buildings.Find(v => v.id == b.spec); b.cooldown -= dt;
                // Extractors grant round(damage) of their cost resource every interval.
                if (spec.kind == "Extractor" && b.cooldown <= 0) { Grant(spec.costResource, Mathf.RoundToInt(spec.damage)); State.gathered += Mathf.RoundToInt(spec.damage); b.cooldown = spec.interval; Event("mine", "自动采集 +" + spec.damage, b.position, b.position, spec.costResource); }
                DefenseActor target = State.enemies.Where(e => e.hp > 0 && Vector3.Distance(e.position, b.position) < spec.range).OrderBy(e => Vector3.Distance(e.position, b.position)).FirstOrDefault();
                // Walls and extractors search for a target but never attack.
                if (target == null || spec.kind == "Wall" || spec.kind == "Extractor") continue;
                b.aim = (target.position - b.position).normalized;
                // Defenders advance with a 0.2 radius only while the target is beyond the smaller
                // of 7 and 70% of their range.
                if (spec.kind == "Defender" && Vector3.Distance(target.position, b.position) > Mathf.Min(7, spec.range * .7f)) b.position = Move(b.position, b.aim * spec.moveSpeed * dt, .2f);
                // Building damage scales by (1 + Turret bonus).
                if (b.cooldown <= 0) { b.cooldown = spec.interval; Shoot(b, b.aim, spec.range, spec.damage * (1 + Bonus("Turret")), true); }
            }
            foreach (DefenseActor e in State.enemies.ToArray())
            {
                // Enemies killed earlier this tick are skipped until cleanup.
                if (e.hp <= 0) continue; DefenseEnemy spec = Config.enemies.Find(v => v.id == e.spec); e.cooldown -= dt;
                DefenseActor player = State.players.Where(p => p.hp > 0 && Vector3.Distance(p.position, e.position) < spec.aggro).OrderBy(p => Vector3.Distance(p.position, e.position)).FirstOrDefault();
                // A nearby building wins over a player: walls are noticed within 2.5, other
                // buildings within 5. Without either, the enemy heads for the core.
                DefenseActor wall = State.buildings.Where(b => Vector3.Distance(b.position, e.position) < (Config.buildings.Find(v => v.id == b.spec).kind == "Wall" ? 2.5f : 5)).OrderBy(b => Vector3.Distance(b.position, e.position)).FirstOrDefault() ?? player;
                Vector3 target = wall != null ? wall.position : State.core; Vector3 toward = target - e.position; toward.y = 0; e.aim = toward.normalized;
                // Flee enemies only back away from a nearby player and never attack.
                if (spec.ai == "Flee") { if(player!=null)e.position = Move(e.position, -(player.position - e.position).normalized * spec.speed * dt, .3f); continue; }
                // Patrollers with no player near circle 4 units around home, one lap every 2π /
                // 0.25 ≈ 25 s.
                if (spec.ai == "Patrol" && player == null) { Vector3 patrol = e.home + new Vector3(Mathf.Sin(State.time * .25f) * 4, 0, Mathf.Cos(State.time * .25f) * 4); e.position = Move(e.position, (patrol - e.position).normalized * spec.speed * dt, .3f); continue; }
                // Guards with no building or player near walk back home.
                if (spec.ai == "Guard" && wall == null) { e.position = Move(e.position, (e.home - e.position).normalized * spec.speed * dt, .3f); continue; }
                // Attack reach is range plus 1.6 against the core, or plus 0.4 against a building
                // or player.
                if (toward.magnitude > spec.range + (wall == null ? 1.6f : .4f))
                {
                    Vector3 flow = Navigate(e, target); Vector3 separation = Vector3.zero;
                    // Separation pushes away from enemies closer than √1.6 ≈ 1.26 with strength
                    // 0.45 divided by distance; the sum with the path direction is then clamped to
                    // length 1.
                    foreach (DefenseActor other in State.enemies) if (other != e) { Vector3 diff = e.position - other.position; float sq = diff.sqrMagnitude; if (sq > .001f && sq < 1.6f) separation += diff / sq * .45f; }
                    e.position = Move(e.position, Vector3.ClampMagnitude(flow + separation, 1) * spec.speed * dt, .3f);
                }
                else if (e.cooldown <= 0)
                {
                    // Damage grows 4% per completed wave, e.g. 1.2× at wave index 5.
                    e.cooldown = spec.interval; float damage = spec.damage * (1 + .04f * State.wave);
                    // Armor reduces damage only to players, dividing it by (1 + Armor). A player
                    // reaching 0 hp gets a 6 s respawn and costs the core 35; destroyed buildings
                    // are removed in cleanup.
                    if (wall == null) { State.coreHp -= damage; Event(spec.ranged ? "enemyShot" : "coreHit", "-" + Mathf.RoundToInt(damage), e.position, State.core); }
                    else { damage *= wall.type == "player" ? 1 / (1 + Bonus("Armor")) : 1; wall.hp -= damage; wall.hitAt = State.time; Event(spec.ranged ? "enemyShot" : "hit", "-" + Mathf.RoundToInt(damage), e.position, wall.position); if (wall.hp <= 0 && wall.type == "player") { wall.respawn = 6; State.coreHp -= 35; Event("death", wall.name + " 倒下，6 秒后重返战场", wall.position, wall.position); } }
                }
            }
            // Dead enemies drop their cached paths; their hit history is pruned at the next tick.
            foreach (DefenseActor e in State.enemies.Where(e => e.hp <= 0)) { paths.Remove(e.id); pathTimes.Remove(e.id); }
            State.enemies.RemoveAll(e => e.hp <= 0); State.buildings.RemoveAll(b => b.hp <= 0);
            if (State.phase == "Won" || State.phase == "Lost") return;
            // Losing the core ends the match only when the objective enables it; otherwise coreHp
            // may stay at or below zero.
            if (State.coreHp <= 0 && Config.objectives.loseCore) { State.coreHp = 0; State.phase = "Lost"; Event("end", "核心失守", State.core, State.core); return; }
            // A wave ends once all its enemies have spawned and none are left, rule-spawned ones
            // included.
            if (State.phase == "Wave" && State.spawned >= Config.waves[State.wave].count && State.enemies.Count == 0)
            {
                // The bonus is paid before the wave index grows, so WaveCompleted rules see the
                // new count.
                Grant(Config.currencies[0].id, Config.waves[State.wave].bonus);
                State.wave++;
                Trigger("WaveCompleted");
                if (State.phase == "Won" || State.phase == "Lost") return;
                // After the last wave the match is won or, without that objective, stays in
                // Playing with no more waves.
                if (State.wave >= Config.waves.Count) { State.phase = Config.objectives.winAfterWaves ? "Won" : "Playing"; Event("end", Config.objectives.winAfterWaves ? "所有裂隙已封闭" : "波次全部完成", State.core, State.core); }
                else { State.phase = "Prepare"; State.countdown = Config.waves[State.wave].delay; Event("notice", "波次完成，补给 +" + Config.waves[State.wave - 1].bonus, State.core, State.core); }
            }
        }
        /// <summary>
        /// Spawn points are cycled by State.spawned, which rule spawns leave unchanged, so those
        /// reuse one point. Health scales by wave.healthMultiplier and by 40% per extra player,
        /// e.g. 2.2× with four players; position jitter is up to ±0.5 per axis.
        /// </summary>
        void Spawn(DefenseWave wave)
        {
            DefenseEnemy spec = Config.enemies.Find(v => v.id == wave.enemy);
            Vector3 point = spawns[State.spawned % spawns.Count]; float health = spec.health * wave.healthMultiplier * (1 + .4f * (State.players.Count - 1));
            var item = new DefenseActor { id = "e" + (++actorId), type = "enemy", spec = spec.id, name = spec.name, hp = health, maxHp = health, position = point + new Vector3((float)rng.NextDouble() - .5f, 0, (float)rng.NextDouble() - .5f), home = point };
            State.enemies.Add(item); Event("spawn", spec.name, point, point);
        }
        /// <summary>
        /// Hits the living enemy whose circle (radius 0.7 × its scale) the ray meets nearest within
        /// range, then trims the shot at any obstacle and reports the trimmed end point.
        /// </summary>
        void Shoot(DefenseActor source, Vector3 direction, float range, float damage, bool turret)
        {
            Vector3 from = source.position, to = from + direction * range; DefenseActor target = null; float best = range;
            // Player shots use where enemies were at the input's viewTime, limited to the last
            // 0.75 s; turrets and inputs without a viewTime use the present.
            float replayTime=!turret&&controls.TryGetValue(source.id,out DefenseInput render)&&render.viewTime>0?Mathf.Clamp(render.viewTime,State.time-.75f,State.time):State.time;
            foreach (DefenseActor e in State.enemies.Where(e => e.hp > 0))
            {
                Vector3 position=e.position;
                // Enemies whose history starts after the replay time were not yet visible to the
                // shooter and cannot be hit; others use their recorded motion at that time, capped
                // at the newest sample.
                if(replayTime<State.time&&hitHistory.TryGetValue(e.id,out var motion)){if(replayTime<motion.FirstTime)continue;position=motion.Position(Mathf.Min(replayTime,motion.LastTime));}
                Vector3 diff = position - from; float along = Vector3.Dot(diff, direction); float r = .7f * Config.enemies.Find(v => v.id == e.spec).scale;
                // The point must lie ahead of the shooter, closer than the best hit so far, and
                // within r of the ray's line.
                if (along > 0 && along < best && (diff - direction * along).sqrMagnitude < r * r) { target = e; best = along; }
            }
            // An obstacle in front of the chosen enemy blocks the whole shot.
            float blocked=ShotClearance(from,direction,best);
            if(blocked<best){best=blocked;target=null;}
            to=from+direction*best;
            Event(turret ? "turretShot" : "shot", "", from, to, "", source.id);
            if (target == null) return;
            // Damage applies to the enemy's current hp even when the hit was found at a rewound
            // position.
            target.hp -= damage; target.hitAt = State.time; Event("damage", Mathf.RoundToInt(damage).ToString(), target.position, target.position, "", source.id);
            if (target.hp <= 0)
            {
                // The kill tally also goes to the shooting player or building.
                var enemy = Config.enemies.Find(v => v.id == target.spec); Grant(enemy.rewardResource, enemy.reward); State.xp += enemy.xp; State.kills++; source.kills++;
                Event("kill", "+" + enemy.reward, target.position, target.position, enemy.id);
                // Each level needs level × 90 xp and levels may chain, e.g. 200 xp at level 1
                // becomes level 2 with 110 left, short of 180. Each level pays 20 of the first
                // currency, gives every player +12 max hp and heals living ones by 40.
                while (State.xp >= State.level * 90) { State.xp -= State.level * 90; State.level++; Grant(Config.currencies[0].id, 20); foreach (DefenseActor player in State.players) { player.maxHp += 12; if (player.hp > 0) player.hp = Mathf.Min(player.maxHp, player.hp + 40); } Event("level", "等级提升 Lv." + State.level, State.core, State.core); }
            }
        }
        /// <summary>
        /// Returns a unit direction toward the next waypoint of a path rebuilt at most every 0.9 s,
        /// dropping waypoints closer than 0.7, or straight at the target when no path remains; a
        /// cached path keeps heading for the old target until the next rebuild.
        /// </summary>
        Vector3 Navigate(DefenseActor e, Vector3 target)
        {
            if (!pathTimes.TryGetValue(e.id, out float next) || State.time >= next) { pathTimes[e.id] = State.time + .9f; paths[e.id] = Path(e.position, target); }
            if (paths.TryGetValue(e.id, out List<Vector3> path) && path.Count > 0)
            {
                while (path.Count > 0 && Vector3.Distance(e.position, path[0]) < .7f) path.RemoveAt(0);
                if (path.Count > 0) return (path[0] - e.position).normalized;
            }
            return (target - e.position).normalized;
        }
        /// <summary>
        /// Drops history for enemies no longer present, then appends the current sample for each
        /// one.
        /// </summary>
        void RememberHitPositions()
        {
            var alive=new HashSet<string>(State.enemies.Select(e=>e.id));
            foreach(string id in hitHistory.Keys.Where(id=>!alive.Contains(id)).ToArray())hitHistory.Remove(id);
            foreach(DefenseActor enemy in State.enemies)
            {
                if(!hitHistory.TryGetValue(enemy.id,out var motion)){motion=new StudioSnapshotMotion();hitHistory[enemy.id]=motion;}
                motion.Add(State.time,enemy.position,enemy.aim);
            }
        }
        /// <summary>
        /// A* on a 1.5-unit grid with eight neighbours, diagonal cost 1.414 and straight-line
        /// distance as the estimate. The open list is scanned linearly and the search stops after
        /// 900 iterations; cells must fit a 0.35 radius, so buildings other than Defenders act as
        /// walls.
        /// </summary>
        List<Vector3> Path(Vector3 from, Vector3 to)
        {
            Vector2Int Cell(Vector3 v){return new Vector2Int(Mathf.RoundToInt(v.x/1.5f),Mathf.RoundToInt(v.z/1.5f));}
            Vector3 Point(Vector2Int v){return new Vector3(v.x*1.5f,0,v.y*1.5f);}
            Vector2Int start=Cell(from),goal=Cell(to);
            var open=new List<Vector2Int>{start};var cost=new Dictionary<Vector2Int,float>{[start]=0};var came=new Dictionary<Vector2Int,Vector2Int>();var closed=new HashSet<Vector2Int>();
            Vector2Int best=start;
            for(int n=0;n<900&&open.Count>0;n++)
            {
                int index=0;float score=float.MaxValue;
                for(int i=0;i<open.Count;i++){float value=cost[open[i]]+Vector2Int.Distance(open[i],goal);if(value<score){score=value;index=i;}}
                Vector2Int current=open[index];open.RemoveAt(index);
                // A cell can sit in open several times with different costs; only its first,
                // cheapest pop is expanded.
                if(!closed.Add(current))continue;
                // Coming within 1.5 cells of the goal counts as arrival, so a goal cell that is
                // itself blocked can still be reached.
                if(Vector2Int.Distance(current,goal)<1.5f){best=current;break;}
                for(int x=-1;x<=1;x++)for(int z=-1;z<=1;z++)
                {
                    if(x==0&&z==0)continue;Vector2Int next=current+new Vector2Int(x,z);
                    if(closed.Contains(next)||!Free(Point(next),.35f))continue;
                    // 斜向穿越时只要一侧被挡住就视为墙角，不让敌人穿过障碍角点
                    if(x!=0&&z!=0&&(!Free(Point(current+new Vector2Int(x,0)),.35f)||!Free(Point(current+new Vector2Int(0,z)),.35f)))continue;
                    float g=cost[current]+(x!=0&&z!=0?1.414f:1);
                    // Only strictly cheaper routes replace a cell's recorded cost.
                    if(cost.TryGetValue(next,out float old)&&g>=old)continue;
                    cost[next]=g;came[next]=current;open.Add(next);
                }
            }
            var result=new List<Vector3>();
            // Walks came back from the reached cell, leaving out the start. If the goal was never
            // reached, best is still start and the path is empty, so Navigate steers straight.
            while(best!=start&&came.ContainsKey(best)){result.Add(Point(best));best=came[best];}
            result.Reverse();return result;
        }
        /// <summary>
        /// Events get increasing ids and the list keeps the newest 96. Kinds kill, mine, build,
        /// upgrade, level and death also fire the matching rule trigger with subject, which is not
        /// stored in the event.
        /// </summary>
        void Event(string kind, string text, Vector3 from, Vector3 to, string subject = "", string actor = "") { State.events.Add(new DefenseEvent { id = ++State.eventId, kind = kind, text = text, from = from, to = to, time = State.time, actor = actor }); if (State.events.Count > 96) State.events.RemoveAt(0); string r=kind=="kill"?"EnemyDefeated":kind=="mine"?"ResourceGathered":kind=="build"?"BuildingPlaced":kind=="upgrade"?"TechUnlocked":kind=="level"?"PlayerLevelUp":kind=="death"?"PlayerDied":""; if(r!="")Trigger(r,subject); }
        /// <summary>
        /// Balance rounded to an integer, or 0 for an unknown currency.
        /// </summary>
        public int Resource(string id)=>Mathf.RoundToInt(State.wallet.Find(v=>v.id==id)?.value??0);
        public void Grant(string id, int amount)
        {
            GameValue value=State.wallet.Find(v=>v.id==id);
            if(value==null)return;
            // Balances stay within 0 to 1,000,000; unknown currencies are ignored.
            value.value=Mathf.Clamp(value.value+amount,0,1000000);
            State.resources=Resource("ore");
        }
        bool Pay(string id,int amount)
        {
            // Negative costs are refused, so a payment cannot add money.
            if(amount<0||Resource(id)<amount)return false;
            Grant(id,-amount);return true;
        }
        /// <summary>
        /// Value a rule condition reads: a named counter, a balance via resource_&lt;id&gt;
        /// (resource_ore reads ore), or a stat; anything else is 0.
        /// </summary>
        float Metric(string id)
        {
            switch(id)
            {
                case "kills":return State.kills;case "gathered":return State.gathered;case "built":return State.built;
                case "wave":return State.wave;case "level":return State.level;case "time":return State.time;
            }
            if(id.StartsWith("resource_",StringComparison.Ordinal))return Resource(id.Substring(9));
            return State.stats.Find(s=>s.id==id)?.value??0;
        }
        void TickRules()
        {
            // Start fires once, on the first ticked step; Timer rules are offered every tick and
            // filtered by their own timers.
            if(!rulesStarted){rulesStarted=true;Trigger("Start");}
            Trigger("Timer");
            GameObjectives o=Config.objectives;
            // Once time reaches a positive limit, the timeout effect is applied every tick while
            // the match runs; Win or Lose ends it at once.
            if(o.timeLimit>0&&State.time>=o.timeLimit&&o.timeout!="None"&&State.phase!="Won"&&State.phase!="Lost")
            {
                ApplyEffect(o.timeout,"",0,o.timeout=="Win"?"计时目标完成":"时间耗尽");
            }
        }
        void Trigger(string trigger,string subject="")
        {
            // Rule effects can raise events that trigger more rules; nesting deeper than 16 is cut
            // off.
            if(ruleDepth>=16)return;
            ruleDepth++;
            try
            {
                foreach(GameRule rule in Config.rules.Where(r=>r.trigger==trigger))
                {
                    // Once the match is won or lost no further rules run.
                    if(State.phase=="Won")break;
                    if(State.phase=="Lost")return;
                    if(rule.subject!=""&&rule.subject!=subject)continue;
                    if(rule.once&&State.firedRules.Contains(rule.id))continue;
                    // Timer rules first fire when time reaches rule.seconds, then every
                    // rule.seconds after their last firing.
                    if(trigger=="Timer"&&State.time<(ruleTimers.TryGetValue(rule.id,out float next)?next:rule.seconds))continue;
                    if(rule.conditionStat!=""&&!GameplaySystems.Compare(Metric(rule.conditionStat),rule.comparison,rule.threshold))continue;
                    if(rule.once)State.firedRules.Add(rule.id);
                    // Every firing restarts the rule's timer, whatever its trigger.
                    ruleTimers[rule.id]=State.time+rule.seconds;
                    ApplyEffect(rule.action,rule.target,rule.value,rule.message);
                }
            }finally{ruleDepth--;}
        }
        /// <summary>
        /// Each action name is checked separately; unknown names do nothing but still post the
        /// message. Win and Lose set the phase and post the message as an end event instead of a
        /// notice.
        /// </summary>
        void ApplyEffect(string action,string target,float value,string message)
        {
            if(action=="GrantResource")Grant(target,Mathf.RoundToInt(value));
            if(action=="ModifyStat")
            {
                GameValue s=State.stats.Find(v=>v.id==target);GameStat d=Config.stats.Find(v=>v.id==target);
                // Stat changes are clamped to the stat's configured min and max.
                if(s!=null&&d!=null)s.value=Mathf.Clamp(s.value+value,d.min,d.max);
            }
            if(action=="UnlockItem"&&!State.weapons.Contains(target))State.weapons.Add(target);
            if(action=="SpawnEnemy"&&State.enemies.Count<100)
            {
                // Spawns 1 to 10 enemies, never taking the total above 100.
                int count=Mathf.Clamp(Mathf.RoundToInt(value),1,10);
                for(int i=0;i<count&&State.enemies.Count<100;i++)Spawn(new DefenseWave{enemy=target,healthMultiplier=1});
            }
            // Dead players are not healed.
            if(action=="HealPlayers")foreach(DefenseActor p in State.players.Where(p=>p.hp>0))p.hp=Mathf.Min(p.maxHp,p.hp+value);
            if(action=="RestoreCore")State.coreHp=Mathf.Min(State.coreMax,State.coreHp+value);
            if(action=="Win"||action=="Lose")
            {
                State.phase=action=="Win"?"Won":"Lost";
                Event("end",message,State.core,State.core);return;
            }
            if(!string.IsNullOrEmpty(message))Event("notice",message,State.core,State.core);
        }
    }
}
