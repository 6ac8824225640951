/*
 * Holds the editable settings for a defense game mode (weapons, enemies, buildings, upgrades and
 * waves) as serializable records with defaults, and checks them before use. The DefenseConfig
 * constructor sets the scalar defaults and empty record lists. Assets gathers the model and icon
 * references, and Validate, when enabled, stops at the first bad value by throwing
 * InvalidDataException. Validate works in a set order: scalars, list sizes and null records, id
 * uniqueness, per-record ranges, the upgrade prerequisite graph, cross-references from waves,
 * weapons and buildings, and finally GameplaySystems.Validate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Lanvatix.Studio
{
    /// <summary>
    /// cost has no initializer, so it starts at 0, and Validate accepts 0 for weapons. requires is
    /// parsed by GameplaySystems.Prerequisites and must name upgrade ids.
    /// </summary>
    [Serializable] public sealed class DefenseWeapon {
        public string id = "pulse", name = "脉冲卡宾枪", model = "", icon = "";
        public string costResource = "ore", requires = "";
        public float damage = 22, interval = .18f, range = 24, reload = 1.25f, recoil = .16f, sway = .04f;
        public int magazine = 24, pellets = 1, cost;
        public Vector3 modelRotation, modelOffset;
        public float modelScale = 1, reloadAngle = 38;
    }
    [Serializable] public sealed class DefenseEnemy {
        public string id = "crawler", name = "裂隙爬虫", model = "", icon = "", rewardResource = "ore", ai = "Chase";
        public float health = 65, speed = 2.8f, damage = 8, interval = 1.1f, range = 1.6f, aggro = 7, scale = 1;
        public int reward = 12, xp = 15;
        public bool ranged;
        public Color color = new Color(.9f, .25f, .42f);
    }
    /// <summary>
    /// kind must match an entry of DefenseConfig.BuildKinds exactly. moveSpeed starts at 0, which
    /// Validate accepts (range 0–10).
    /// </summary>
    [Serializable] public sealed class DefenseBuild {
        public string id = "turret", name = "哨戒炮塔", kind = "Turret", model = "", icon = "";
        public string costResource = "ore", requires = "";
        public int cost = 60;
        public float health = 160, damage = 16, range = 13, interval = .65f, footprint = 1.2f, moveSpeed;
    }
    [Serializable] public sealed class DefenseUpgrade {
        public string id = "damage1", name = "强化电容 I", target = "Damage", requires = "";
        public string description = "所有手持武器伤害 +25%";
        public string costResource = "ore", effect = "AddStat";
        public int cost = 45;
        public float amount = .25f;
    }
    /// <summary>
    /// Waves have no id. A wave points at an enemy through the enemy field, which must equal some
    /// DefenseEnemy.id.
    /// </summary>
    [Serializable] public sealed class DefenseWave { public string name = "试探", enemy = "crawler"; public int count = 8, bonus = 30; public float delay = 22, interval = 1.5f, healthMultiplier = 1; }

    [Serializable] public sealed class DefenseConfig {
        public bool enabled;
        public static readonly string[] Roles = { "", "Core", "EnemySpawn", "Resource", "Shop", "Obstacle" };
        /// <summary>
        /// Validate checks building kinds with Contains, an exact case-sensitive string match, so
        /// "turret" would be rejected.
        /// </summary>
        public static readonly string[] BuildKinds = { "Wall", "Turret", "Defender", "Extractor" };
        public static readonly string[] UpgradeTargets = { "Damage", "FireRate", "Armor", "Mining", "Turret", "Speed", "CoreRepair" };
        public string title, resourceName; public float playerHealth, playerSpeed, coreHealth, buildRange, mineInterval;
        public int startingResources, mineYield, nodeCapacity;
        public List<DefenseWeapon> weapons; public List<DefenseEnemy> enemies; public List<DefenseBuild> buildings;
        public List<DefenseUpgrade> upgrades; public List<DefenseWave> waves;
        public List<GameCurrency> currencies; public List<GameStat> stats; public List<GameRule> rules; public GameObjectives objectives;
        public DefenseConfig() {
            title = "星港守夜"; resourceName = "晶矿";
            playerHealth = 120; playerSpeed = 7; coreHealth = 650; buildRange = 19; mineInterval = .65f;
            startingResources = 100; mineYield = 15; nodeCapacity = 180;
            weapons = new List<DefenseWeapon>(); enemies = new List<DefenseEnemy>(); buildings = new List<DefenseBuild>();
            upgrades = new List<DefenseUpgrade>(); waves = new List<DefenseWave>();
            currencies = new List<GameCurrency> { new GameCurrency() }; stats = GameplaySystems.StandardStats(); rules = new List<GameRule>(); objectives = new GameObjectives();
        }
        /// <summary>
        /// Only weapons, enemies and buildings carry art, so upgrades add nothing here. Null and
        /// empty references are dropped, and Distinct lists a model shared by two enemies once.
        /// </summary>
        public IEnumerable<string> Assets() {
            return weapons.SelectMany(w => new[] { w.model, w.icon }).Concat(enemies.SelectMany(e => new[] { e.model, e.icon }))
                .Concat(buildings.SelectMany(b => new[] { b.model, b.icon })).Where(s => !string.IsNullOrEmpty(s)).Distinct();
        }
        /// <summary>
        /// Accepts exactly 68 characters: 64 lowercase hex digits followed by ".png". A name of 64
        /// 'a' characters plus ".png" passes, while an uppercase hex digit or ".PNG" fails.
        /// </summary>
        public static bool SafeIcon(string s) { return s != null && s.Length == 64 + 4 && s.EndsWith(".png", StringComparison.Ordinal) && s.Substring(0, 64).All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        /// <summary>
        /// Both bounds are inclusive, and non-finite values (NaN, infinity) fail via
        /// StudioDocument.Finite. Int fields are passed through the implicit int-to-float
        /// conversion.
        /// </summary>
        static void Range(float f, float min, float max, string label) {
            if (!StudioDocument.Finite(f) || f < min || f > max) throw new InvalidDataException(label + " 超出范围 " + min + "–" + max);
        }
        /// <summary>
        /// char.IsLetterOrDigit accepts Unicode letters and digits, not just ASCII, and null or
        /// blank ids fail.
        /// </summary>
        static void Id(string s) {
            if (string.IsNullOrWhiteSpace(s) || s.Length > 40 || s.Any(c => !char.IsLetterOrDigit(c) && c != '_'))
                throw new InvalidDataException("玩法 ID 仅使用字母、数字或下划线，最多 40 字符。");
        }
        static void Named(string name) { if (string.IsNullOrWhiteSpace(name) || name.Length > 80) throw new InvalidDataException("名称需要 1–80 字符。"); }
        static void Art(string model, string icon) {
            if ((!string.IsNullOrEmpty(model) && !StudioDocument.SafeAsset(model)) || (!string.IsNullOrEmpty(icon) && !SafeIcon(icon)))
                throw new InvalidDataException("模型或图标引用无效，请从资源库导入。");
        }
        /// <summary>
        /// The duplicate check runs before the per-id format check, so two null ids report
        /// duplication rather than an invalid id.
        /// </summary>
        static void Unique(IEnumerable<string> ids) {
            var ordered = ids.ToList(); if (ordered.Distinct().Count() != ordered.Count) throw new InvalidDataException("同一列表中的 ID 不可重复。"); foreach (var id in ordered) Id(id);
        }
        public void Validate() {
            // A disabled config passes without any checks, even with null lists.
            if (!enabled) return;
            Named(title); Named(resourceName);
            Range(playerHealth, 1, 100000, "玩家生命"); Range(playerSpeed, 1, 20, "玩家速度"); Range(coreHealth, 1, 1000000, "核心生命"); Range(buildRange, 2, 40, "建造范围");
            Range(mineInterval, .1f, 10, "采集间隔"); Range(startingResources, 0, 100000, "初始资源"); Range(mineYield, 1, 1000, "采集数量"); Range(nodeCapacity, 1, 100000, "矿点储量");
            // && binds tighter than ||, so the wave clause reads (automaticWaves && Count < 1) ||
            // Count > 50. Zero waves is allowed only when objectives exist and automaticWaves is
            // false. A null objectives counts as automatic. Buildings and upgrades may be empty.
            if (weapons == null || enemies == null || buildings == null || upgrades == null || waves == null || weapons.Count < 1 || weapons.Count > 20 || enemies.Count < 1 || enemies.Count > 20 || buildings.Count > 20 || upgrades.Count > 50 || ((objectives?.automaticWaves ?? true) && waves.Count < 1 || waves.Count > 50))
                throw new InvalidDataException("玩法列表数量不合法。");
            // Null records are rejected here, before any member of a record is read below.
            if (weapons.Any(w => w == null) || enemies.Any(e => e == null) || buildings.Any(b => b == null) || upgrades.Any(u => u == null) || waves.Any(w => w == null)) throw new InvalidDataException("玩法记录不可为空。");
            Unique(weapons.Select(w => w.id)); Unique(enemies.Select(e => e.id)); Unique(buildings.Select(b => b.id)); Unique(upgrades.Select(u => u.id));
            foreach (var w in weapons) {
                Named(w.name); Art(w.model, w.icon); Range(w.damage, .1f, 10000, "伤害"); Range(w.interval, .04f, 10, "射击间隔"); Range(w.range, 1, 70, "射程"); Range(w.reload, .1f, 20, "换弹时长");
                Range(w.magazine, 1, 999, "弹匣"); Range(w.pellets, 1, 12, "弹丸数量"); Range(w.cost, 0, 100000, "售价"); Range(w.recoil, 0, 1, "后坐动画"); Range(w.sway, 0, .3f, "摆动动画"); Range(w.reloadAngle, 0, 180, "换弹角度"); Range(w.modelScale, .01f, 10, "道具模型缩放");
                foreach (var f in new[] { w.modelOffset.x, w.modelOffset.y, w.modelOffset.z, w.modelRotation.x, w.modelRotation.y, w.modelRotation.z }) Range(f, -360, 360, "道具变换");
            }
            foreach (var e in enemies) {
                Named(e.name); Art(e.model, e.icon); Range(e.health, 1, 100000, "怪物生命"); Range(e.speed, .1f, 12, "怪物速度"); Range(e.damage, 0, 10000, "怪物伤害"); Range(e.interval, .1f, 20, "攻击间隔"); Range(e.range, 1, 30, "攻击距离"); Range(e.aggro, 0, 40, "仇恨范围"); Range(e.scale, .1f, 5, "模型缩放"); Range(e.reward, 0, 10000, "资源奖励"); Range(e.xp, 0, 10000, "经验奖励");
            }
            foreach (var b in buildings) {
                Named(b.name); Art(b.model, b.icon); if (!BuildKinds.Contains(b.kind)) throw new InvalidDataException("未知建筑类型。");
                Range(b.cost, 1, 100000, "造价"); Range(b.health, 1, 100000, "建筑生命"); Range(b.damage, 0, 10000, "建筑伤害"); Range(b.range, 1, 40, "建筑射程"); Range(b.interval, .1f, 30, "建筑间隔"); Range(b.moveSpeed, 0, 10, "守卫移动速度"); Range(b.footprint, .4f, 3, "占地半径");
            }
            foreach (var u in upgrades) {
                Named(u.name); Range(u.cost, 1, 100000, "升级价格"); Range(u.amount, 0, 10000, "升级数值");
                if (u.description == null || u.description.Length > 240) throw new InvalidDataException("升级描述最多 240 字符。");
                // Depth-first walk over prerequisites. visiting holds the current path and
                // completed holds finished nodes. If A requires B and B requires A, visiting A
                // then B reaches A again, Add returns false, and a cycle is reported. Both sets
                // are rebuilt for each upgrade, so shared prerequisites are walked again from
                // every upgrade.
                var visiting = new HashSet<string>(); var completed = new HashSet<string>(); Action<string> visit = null;
                visit = id => {
                    if (completed.Contains(id)) return; if (!visiting.Add(id)) throw new InvalidDataException("科技树存在循环。");
                    // Find takes the first match, which is unambiguous because Unique already
                    // rejected duplicate upgrade ids.
                    var node = upgrades.Find(x => x.id == id); if (node == null) throw new InvalidDataException("科技前置 ID 不存在：" + id);
                    foreach (var r in GameplaySystems.Prerequisites(node.requires)) visit(r);
                    visiting.Remove(id); completed.Add(id);
                };
                visit(u.id);
            }
            // The enemy lookup is a case-sensitive match against enemy ids, which are already
            // confirmed unique and well-formed.
            foreach (var w in waves) { Named(w.name); if (!enemies.Any(e => e.id == w.enemy)) throw new InvalidDataException("波次引用未知怪物：" + w.enemy); Range(w.count, 1, 100, "怪物数量"); Range(w.delay, 3, 300, "准备倒计时"); Range(w.interval, .2f, 20, "生成间隔"); Range(w.healthMultiplier, .1f, 20, "波次生命倍率"); Range(w.bonus, 0, 10000, "波次奖励"); }
            // The upgrades' own requires were checked by the walk above. Here, weapon and building
            // prerequisites only need to name an existing upgrade, with no cycle check.
            foreach (var id in weapons.SelectMany(w => GameplaySystems.Prerequisites(w.requires)).Concat(buildings.SelectMany(b => GameplaySystems.Prerequisites(b.requires)))) {
                if (!upgrades.Any(t => t.id == id)) throw new InvalidDataException("道具或建筑引用未知前置科技：" + id);
            }
            // weapons[0] acts as the starting weapon and must have no prerequisites. Indexing it
            // depends on the earlier rule that weapons has at least one entry.
            if (GameplaySystems.Prerequisites(weapons[0].requires).Length > 0) throw new InvalidDataException("初始道具不能依赖未研究的科技。");
            // Runs last, so the shared gameplay checks only ever see lists that have passed every
            // check above.
            GameplaySystems.Validate(this);
        }
    }
}
