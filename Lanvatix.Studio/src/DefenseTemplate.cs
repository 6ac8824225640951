/*
 * Builds ready-made sample projects for the defense game mode: a base-defense arena and an
 * expedition variant derived from it. Create fills a new project's defense config with weapons,
 * enemies, buildings, upgrades and waves, then lays out the scene through Entity, passing one
 * BuildState by reference so every helper reads the same services and writes into the same
 * project. CreateExpedition calls Create and rewrites the objectives, currencies, upgrades, rules
 * and building list on the result. Both run StudioDocument.Validate only after every edit, so only
 * the finished project is checked.
 */
using System.Linq;
using UnityEngine;
namespace Lanvatix.Studio
{
    public static class DefenseTemplate
    {
        /// <summary>
        /// Bundles the optional services used for asset lookups with the project under
        /// construction, so the helpers need a single extra argument.
        /// </summary>
        private struct BuildState { public StudioServices services; public StudioProject project; }
        /// <summary>
        /// Reuses the full arena from Create and reshapes it into a timed gathering scenario, so
        /// any content Create adds also appears here unless it is cleared or filtered below.
        /// </summary>
        public static StudioProject CreateExpedition(StudioServices services = null)
        {
            var p = Create(services);
            p.name = "晶矿远征 · 采集科技建造";
            var d = p.defense;
            d.title = "晶矿远征";
            // Waves, wave victory and core loss are turned off, so the 180-second limit with
            // timeout Lose and the Win rule below are what end this scenario.
            d.objectives = new GameObjectives { automaticWaves = false, winAfterWaves = false, loseCore = false, timeLimit = 180, timeout = "Lose", goalDescription = "180 秒内采集矿物，研究开采与物流，再建造收集站以完成远征。" };
            // Indexes the first currency directly, so the config must already hold at least one
            // currency at this point.
            d.waves.Clear(); d.mineInterval = 1.2F; d.mineYield = 8; d.nodeCapacity = 240; d.currencies[0].initial = 20;
            // Adding research before the upgrades and rules that name it keeps every reference
            // resolvable when validation runs at the end.
            d.currencies.Add(new GameCurrency { id = "research", name = "研究点", initial = 0 });
            d.stats.Add(new GameStat { id = "Logistics", name = "物流等级", max = 10 });
            d.upgrades.Clear();
            d.upgrades.Add(new DefenseUpgrade { id = "mining", name = "共振开采", target = "Mining", cost = 60, amount = .5F, description = "开采收益 +50%，采集科技分支" });
            // Paid in research rather than the default currency; since research_on_mine grants 1
            // research per gather event, buying this takes 12 gathers.
            d.upgrades.Add(new DefenseUpgrade { id = "logistics", name = "物流控制", target = "Logistics", cost = 12, costResource = "research", amount = 1, description = "消耗研究点，解锁运输科技分支" });
            // The requires text is split on commas by GameplaySystems.Prerequisites, giving the
            // two ids mining and logistics.
            d.upgrades.Add(new DefenseUpgrade { id = "automation", name = "远征自动化", target = "Logistics", requires = "mining,logistics", cost = 160, amount = 1, description = "同时需要共振开采与物流控制，科技等级提升" });
            d.rules.Add(new GameRule { id = "research_on_mine", name = "采矿产生研究点", trigger = "ResourceGathered", once = false, action = "GrantResource", target = "research", value = 1, message = "研究点 +1" });
            d.rules.Add(new GameRule { id = "start_brief", name = "任务简报", trigger = "Start", action = "Message", message = d.objectives.goalDescription });
            // Fires when an extractor is placed and wins only if Logistics is at least 2; the
            // logistics and automation upgrades each target Logistics with amount 1.
            d.rules.Add(new GameRule { id = "expedition_goal", name = "物流达标且完成建设", trigger = "BuildingPlaced", subject = "extractor", conditionStat = "Logistics", comparison = ">=", threshold = 2, action = "Win", message = "远征完成：科技、采矿与自动建设验证成功" });
            // SpawnEnemy targets must match an enemy id, so validation rejects the project unless
            // some enemy carries the id crawler.
            d.rules.Add(new GameRule { id = "late_patrol", name = "60 秒后野生守卫", trigger = "Timer", seconds = 60, action = "SpawnEnemy", target = "crawler", value = 3, message = "野生守卫进入区域，注意绕行" });
            d.enemies[0].ai = "Patrol"; d.enemies[0].damage = 5; d.enemies[0].aggro = 4;
            // Keeps only Extractor and Wall kinds, dropping the Defender among others; Create adds
            // an Extractor, so Find returns a building and the cost assignment cannot hit null.
            d.buildings = d.buildings.Where(b => b.kind == "Extractor" || b.kind == "Wall").ToList(); d.buildings.Find(b => b.kind == "Extractor").cost = 100;
            StudioDocument.Validate(p); return p;
        }
        /// <summary>
        /// Services may be null; every model and icon lookup then yields an empty hash and each
        /// entity falls back to its primitive shape.
        /// </summary>
        public static StudioProject Create(StudioServices services = null)
        {
            var state = new BuildState { services = services, project = new StudioProject { name = "星港守夜 · 防御 RPG", spawn = new Vector3(0, 0, -5), defense = new DefenseConfig { enabled = true } } };
            var d = state.project.defense;
            // Left mostly at DefenseWeapon defaults; only visuals and a 180-degree Y turn of the
            // model are set.
            d.weapons.Add(new DefenseWeapon { model = Model("carbine", ref state), icon = Icon("carbine", ref state), modelRotation = new Vector3(0, 180, 0) });
            d.weapons.Add(new DefenseWeapon { id = "scatter", name = "裂光散射炮", model = Model("scatter", ref state), icon = Icon("scatter", ref state), damage = 19, interval = .7F, range = 15, magazine = 8, pellets = 5, reload = 1.65F, recoil = .28F, cost = 90 });
            d.enemies.Add(new DefenseEnemy { model = Model("crawler", ref state), icon = Icon("crawler", ref state) });
            d.enemies.Add(new DefenseEnemy { id = "spitter", name = "晶刺投射者", model = Model("spitter", ref state), icon = Icon("spitter", ref state), health = 95, speed = 1.9F, damage = 12, interval = 1.6F, range = 7, aggro = 12, ranged = true, reward = 18, xp = 22, color = new Color(.7F, .3F, 1) });
            // Reuses the crawler model and icon, told apart by a 1.6 scale and an orange tint.
            d.enemies.Add(new DefenseEnemy { id = "brute", name = "裂隙重装者", model = Model("crawler", ref state), icon = Icon("crawler", ref state), health = 380, speed = 1.3F, damage = 28, interval = 1.5F, range = 1.8F, aggro = 5, scale = 1.6F, reward = 40, xp = 60, color = new Color(1, .35F, .1F) });
            d.buildings.Add(new DefenseBuild { id = "wall", name = "合金路障", kind = "Wall", model = Model("wall", ref state), icon = Icon("wall", ref state), health = 350, damage = 0, cost = 25, footprint = .9F });
            d.buildings.Add(new DefenseBuild { model = Model("turret", ref state), icon = Icon("turret", ref state) });
            d.buildings.Add(new DefenseBuild { id = "defender", name = "巡游防御者", kind = "Defender", model = Model("defender", ref state), icon = Icon("defender", ref state), cost = 95, health = 130, damage = 21, range = 15, interval = .75F, moveSpeed = 3, footprint = .7F });
            d.buildings.Add(new DefenseBuild { id = "extractor", name = "晶矿收集站", kind = "Extractor", model = Model("extractor", ref state), icon = Icon("extractor", ref state), cost = 65, health = 100, damage = 8, interval = 6, range = 1, footprint = 1 });
            d.upgrades.Add(new DefenseUpgrade());
            d.upgrades.Add(new DefenseUpgrade { id = "damage2", name = "强化电容 II", requires = "damage1", cost = 95, amount = .4F, description = "伤害再提升 40%，需强化电容 I" });
            d.upgrades.Add(new DefenseUpgrade { id = "cadence", name = "高速循环", target = "FireRate", cost = 70, amount = .3F, description = "所有枪械射速 +30%" });
            d.upgrades.Add(new DefenseUpgrade { id = "mining", name = "共振采集", target = "Mining", cost = 40, amount = .6F, description = "每次采矿收益 +60%" });
            d.upgrades.Add(new DefenseUpgrade { id = "turrets", name = "防御网络 I", target = "Turret", cost = 65, amount = .4F, description = "炮塔和守卫伤害 +40%" });
            d.upgrades.Add(new DefenseUpgrade { id = "turrets2", name = "防御网络 II", target = "Turret", requires = "turrets", cost = 110, amount = .6F, description = "防御单位伤害再提升 60%" });
            d.upgrades.Add(new DefenseUpgrade { id = "armor", name = "复合护甲", target = "Armor", cost = 50, amount = .5F, description = "降低玩家承受伤害" });
            d.upgrades.Add(new DefenseUpgrade { id = "speed", name = "机动外骨骼", target = "Speed", cost = 50, amount = .2F, description = "移动速度 +20%" });
            // Waves without an enemy field keep the DefenseWave default enemy; healthMultiplier is
            // set only on the waves that scale enemy health.
            d.waves.Add(new DefenseWave { name = "01 / 初次接触", count = 8, delay = 28, interval = 1.8F, bonus = 40 }); d.waves.Add(new DefenseWave { name = "02 / 裂隙潮涌", count = 14, delay = 20, interval = 1.15F, healthMultiplier = 1.15F, bonus = 50 });
            d.waves.Add(new DefenseWave { name = "03 / 远程威胁", enemy = "spitter", count = 10, delay = 22, interval = 1.8F, bonus = 65 });
            d.waves.Add(new DefenseWave { name = "04 / 重装来袭", enemy = "brute", count = 6, delay = 22, interval = 2.6F, bonus = 80 });
            d.waves.Add(new DefenseWave { name = "05 / 裂隙风暴", count = 27, delay = 22, interval = .7F, healthMultiplier = 1.8F, bonus = 100 }); d.waves.Add(new DefenseWave { name = "06 / 最后的守夜", enemy = "brute", count = 12, delay = 25, interval = 2.2F, healthMultiplier = 1.5F, bonus = 150 });
            var dark = new Color(.09F, .16F, .22F); var panel = new Color(.19F, .29F, .34F); var teal = new Color(.2F, .85F, .72F); var amber = new Color(1, .58F, .22F);
            // The 0.8-high slab centred at y -0.45 has its top at -0.05, and its 56 width gives a
            // half-extent of 28.
            Entity("Arena / 星港平台", "Cube", new Vector3(0, -.45F, 0), new Vector3(56, .8F, 56), dark, "", "", ref state);
            // Seven strips per axis spaced 8 apart, so i = 3 is centred at 24 and with half-length
            // 3.9 reaches 27.9, just inside the platform edge; the two sets differ by 0.002 in
            // height so their crossing tops are not coplanar.
            for (int i = -3; i <= 3; i++) { Entity("Walkway E " + i, "Cube", new Vector3(i * 8, -.015F, 0), new Vector3(7.8F, .08F, 3.8F), panel, "", "", ref state); Entity("Walkway N " + i, "Cube", new Vector3(0, -.013F, i * 8), new Vector3(3.8F, .08F, 7.8F), panel, "", "", ref state); }
            // Uses the core model when found, otherwise a teal cylinder; the Core role marks the
            // objective entity.
            Entity("核心 / 防守目标", "Cylinder", Vector3.zero, new Vector3(2, 1.5F, 2), teal, "Core", Model("core", ref state), ref state);
            Entity("核心基座", "Cylinder", new Vector3(0, -.02F, 0), new Vector3(5, .15F, 5), panel, "", "", ref state);
            Entity("补给商店", "Cube", new Vector3(-3, 0, -5), Vector3.one, amber, "Shop", Model("shop", ref state), ref state);
            // Angles step by a quarter turn, so i = 1 puts a spawn rift at about (0, 0, 25);
            // crystal nodes sit on radius 10 offset by 0.65 rad and cover on radius 19 offset by
            // 0.55 rad, so they never line up with the rifts. Rifts have collision disabled.
            for (int i = 0; i < 4; i++) { var a = i * Mathf.PI * .5F; Entity("裂隙入口 " + (i + 1), "Cylinder", new Vector3(Mathf.Cos(a) * 25, 0, Mathf.Sin(a) * 25), new Vector3(2, .12F, 2), new Color(.8F, .2F, .45F), "EnemySpawn", "", ref state).collision = false; Entity("晶矿矿点 " + (i + 1), "Rock", new Vector3(Mathf.Cos(a + .65F) * 10, 0, Mathf.Sin(a + .65F) * 10), Vector3.one, teal, "Resource", Model("crystal", ref state), ref state); Entity("装甲掩体 " + (i + 1), "Cube", new Vector3(Mathf.Cos(a + .55F) * 19, 0, Mathf.Sin(a + .55F) * 19), new Vector3(3, 2.5F, 3), panel, "Obstacle", "", ref state); }
            // Radius 35 at an offset of 0.78 rad lands near (24.9, 24.6), inside the 28
            // half-extent of the platform, close to its corners.
            for (int i = 0; i < 4; i++) { var a = i * Mathf.PI * .5F; Entity("边界光柱 " + i, "Cylinder", new Vector3(Mathf.Cos(a + .78F) * 35, 1, Mathf.Sin(a + .78F) * 35), new Vector3(.3F, 2, .3F), teal, "", "", ref state); }
            StudioDocument.Validate(state.project); return state.project;
        }
        /// <summary>
        /// Model assets are looked up by the name prefixed with "Defense / "; a null service or
        /// missing asset yields an empty string, not null.
        /// </summary>
        private static string Model(string name, ref BuildState state) { return state.services?.Assets.FirstOrDefault(a => a.name == "Defense / " + name)?.hash ?? ""; }
        /// <summary>
        /// Icons are matched by bare name with no prefix, unlike Model.
        /// </summary>
        private static string Icon(string name, ref BuildState state) { return state.services?.Icons.FirstOrDefault(a => a.name == name)?.hash ?? ""; }
        /// <summary>
        /// A non-empty model hash switches the entity to the "Model" kind with that asset; an empty
        /// one keeps the primitive shape given in kind.
        /// </summary>
        private static StudioEntity Entity(string name, string kind, Vector3 pos, Vector3 size, Color color, string role, string model, ref BuildState state)
        {
            var e = StudioTemplates.Add(state.project, name, string.IsNullOrEmpty(model) ? kind : "Model", pos, size, color, "");
            e.gameRole = role; e.asset = model;
            return e;
        }
    }
}
