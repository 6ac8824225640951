/*
 * Defines the serializable records for currencies, stats, rules and objectives, plus the name
 * tables and checks that keep a defense config consistent. GameplaySystems lists the accepted
 * trigger, action, tech-effect, metric and comparison names, and Validate checks a DefenseConfig
 * against those tables and against its own ids, throwing InvalidDataException at the first
 * violation. Prerequisites and Compare are small helpers for parsing requirement text and
 * evaluating rule conditions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace Lanvatix.Studio
{
    /// <summary>
    /// The defaults describe the primary ore currency; validation requires initial within 0 to
    /// 100000 and a non-blank name.
    /// </summary>
    [System.Serializable]
    public sealed class GameCurrency
    {
        public string id = "ore", name = "晶矿";
        public int initial = 100;
    }
    /// <summary>
    /// Validation requires finite values with min &lt;= initial &lt;= max; an id may not equal a
    /// metric name or start with resource_.
    /// </summary>
    [System.Serializable]
    public sealed class GameStat
    {
        public string id = "Research", name = "研究等级";
        public float initial, min = 0, max = 10000F;
    }
    [System.Serializable]
    public sealed class GameValue
    {
        public string id;
        public float value;
    }
    /// <summary>
    /// A rule pairs one trigger with one action; subject filters which item fires it, and
    /// conditionStat with comparison and threshold gates it.
    /// </summary>
    [System.Serializable]
    public sealed class GameRule
    {
        /// <summary>
        /// Every string field here is non-null by default, which the subject and message checks in
        /// Validate rely on.
        /// </summary>
        public string id = "rule", name = "新规则", trigger = "Timer", subject = "", conditionStat = "", comparison = ">=", action = "Message", target = "", message = "事件触发";
        public float seconds = 60, threshold = 1, value = 1;
        public bool once = true;
    }
    [System.Serializable]
    public sealed class GameObjectives
    {
        public bool automaticWaves = true, winAfterWaves = true, loseCore = true;
        public float timeLimit = 0; public string timeout = "Lose", goalDescription = "保护能源核心，完成全部波次。";
    }
    public static class GameplaySystems
    {
        /// <summary>
        /// Validate accepts only these exact, case-sensitive strings in rule triggers; the lists
        /// below play the same role for actions, tech effects, metrics and comparisons.
        /// </summary>
        public static readonly string[] Triggers = new[] { "Start", "Timer", "EnemyDefeated", "ResourceGathered", "BuildingPlaced", "TechUnlocked", "WaveCompleted", "PlayerLevelUp", "PlayerDied" };
        public static readonly string[] Actions = new[] { "Message", "GrantResource", "ModifyStat", "UnlockItem", "SpawnEnemy", "HealPlayers", "RestoreCore", "Win", "Lose" };
        public static readonly string[] TechEffects = new[] { "AddStat", "UnlockItem", "GrantResource", "HealPlayers", "RestoreCore" };
        public static readonly string[] Metrics = new[] { "kills", "gathered", "built", "wave", "level", "time" };
        public static readonly string[] Comparisons = new[] { ">=", "<=", "==", ">", "<" };
        /// <summary>
        /// Returns a fresh list on each call, six stats with initial 0 and max 20, so callers may
        /// change it freely.
        /// </summary>
        public static List<GameStat> StandardStats() { return new[] { "Damage", "FireRate", "Armor", "Mining", "Turret", "Speed" }.Select(id => new GameStat { id = id, name = id + " 加成", initial = 0, max = 20 }).ToList(); }
        /// <summary>
        /// Splits on ASCII comma, full-width comma and space and drops blanks and repeats, so "a，a
        /// b" gives [a, b] and null gives an empty array.
        /// </summary>
        public static string[] Prerequisites(string text) { return (text ?? "").Split(new[] { ',', '，', ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray(); }
        /// <summary>
        /// Any operator other than the four inequalities, including "==", is treated as equality
        /// within 0.001, so Compare(1.0005, "==", 1) is true.
        /// </summary>
        public static bool Compare(float a, string op, float b) { return op == ">=" ? a >= b : op == "<=" ? a <= b : op == ">" ? a > b : op == "<" ? a < b : Mathf.Abs(a - b) < .001F; }
        public static void Validate(DefenseConfig config)
        {
            // Ids must be unique only within one category, non-blank, at most 40 characters, using
            // letters, digits or underscores; char.IsLetterOrDigit also accepts non-Latin letters.
            void Ids(IEnumerable<string> values) { var list = values.ToList(); if (list.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 40 || s.Any(c => !char.IsLetterOrDigit(c) && c != '_')) || list.Count != list.Distinct().Count()) throw new InvalidDataException("同类系统 ID 必须唯一，仅字母、数字和下划线。"); }
            // Requires between 1 and 12 currencies, at most 64 stats and at most 100 rules.
            if (config.currencies == null || config.stats == null || config.rules == null || config.objectives == null || config.currencies.Count < 1 || config.currencies.Count > 12 || config.stats.Count > 64 || config.rules.Count > 100) throw new InvalidDataException("资源、数值或规则数量超出限制。");
            if (config.currencies.Any(c => c == null) || config.stats.Any(s => s == null) || config.rules.Any(r => r == null)) throw new InvalidDataException("资源、数值与事件记录不可为空。");
            Ids(config.currencies.Select(c => c.id)); Ids(config.stats.Select(c => c.id)); Ids(config.rules.Select(c => c.id));
            // Rule conditions resolve metric names, stat ids and resource_ plus a currency id in
            // one namespace, so a clashing stat id would be ambiguous.
            if (config.stats.Any(s => Metrics.Contains(s.id) || s.id.StartsWith("resource_", System.StringComparison.Ordinal))) throw new InvalidDataException("数值 ID 与内置指标冲突。");
            if (config.enemies.Any(e => !new[] { "Chase", "Guard", "Patrol", "Flee" }.Contains(e.ai))) throw new InvalidDataException("未知 AI 行为。");
            bool Currency(string id) { return config.currencies.Any(c => c.id == id); }
            foreach (var currency in config.currencies) if (currency.initial < 0 || currency.initial > 100000 || string.IsNullOrWhiteSpace(currency.name)) throw new InvalidDataException("资源初值或名称无效。");
            foreach (var stat in config.stats) if (!StudioDocument.Finite(stat.initial) || !StudioDocument.Finite(stat.min) || !StudioDocument.Finite(stat.max) || stat.min > stat.max || stat.initial < stat.min || stat.initial > stat.max) throw new InvalidDataException("数值字典的初值必须位于上下限之间。");
            // Costs and rewards from all four item lists must name an existing currency; a null
            // cost resource also fails here.
            foreach (var r in config.weapons.Select(w => w.costResource).Concat(config.buildings.Select(b => b.costResource)).Concat(config.upgrades.Select(t => t.costResource)).Concat(config.enemies.Select(e => e.rewardResource))) if (!Currency(r)) throw new InvalidDataException("价格或奖励引用未知资源：" + r);
            foreach (var tech in config.upgrades)
            {
                if (!TechEffects.Contains(tech.effect)) throw new InvalidDataException("科技效果无效。");
                if (tech.effect == "AddStat" && !config.stats.Any(s => s.id == tech.target)) throw new InvalidDataException("科技引用未知数值：" + tech.target);
                if (tech.effect == "UnlockItem" && !config.weapons.Any(w => w.id == tech.target)) throw new InvalidDataException("科技解锁的道具不存在。");
                if (tech.effect == "GrantResource" && !Currency(tech.target)) throw new InvalidDataException("科技奖励资源不存在。");
            }
            foreach (var rule in config.rules)
            {
                if (rule.subject == null || rule.subject.Length > 40) throw new InvalidDataException("事件对象筛选最多 40 字符。");
                // The subject is checked against ids only for these four triggers; for any other
                // trigger a non-empty subject is accepted unchecked.
                if (rule.subject != "" && ((rule.trigger == "BuildingPlaced" && !config.buildings.Any(b => b.id == rule.subject)) || (rule.trigger == "TechUnlocked" && !config.upgrades.Any(t => t.id == rule.subject)) || (rule.trigger == "EnemyDefeated" && !config.enemies.Any(e => e.id == rule.subject)) || (rule.trigger == "ResourceGathered" && !Currency(rule.subject)))) throw new InvalidDataException("事件对象筛选引用不存在的 ID。");
                // Seconds must lie in 0.1 to 86400 for every rule, not only Timer rules, so the
                // default of 60 always passes.
                if (!Triggers.Contains(rule.trigger) || !Actions.Contains(rule.action) || !Comparisons.Contains(rule.comparison) || !StudioDocument.Finite(rule.seconds) || rule.seconds < .1F || rule.seconds > 86400F || !StudioDocument.Finite(rule.threshold) || !StudioDocument.Finite(rule.value) || Mathf.Abs(rule.value) > 100000F || rule.message == null || rule.message.Length > 240) throw new InvalidDataException("事件规则数值或类型无效。");
                // For example "resource_ore" passes when a currency has id ore; an empty
                // conditionStat means no condition.
                if (rule.conditionStat != "" && !Metrics.Contains(rule.conditionStat) && !config.stats.Any(s => s.id == rule.conditionStat) && !config.currencies.Any(c => "resource_" + c.id == rule.conditionStat)) throw new InvalidDataException("规则条件引用未知数值：" + rule.conditionStat);
                // Because && binds tighter than ||, each action is paired with its own lookup;
                // other actions need no target.
                if (rule.action == "ModifyStat" && !config.stats.Any(s => s.id == rule.target) || rule.action == "GrantResource" && !Currency(rule.target) || rule.action == "UnlockItem" && !config.weapons.Any(w => w.id == rule.target) || rule.action == "SpawnEnemy" && !config.enemies.Any(e => e.id == rule.target)) throw new InvalidDataException("规则动作目标不存在：" + rule.target);
            }
            // timeLimit may be 0 and up to 86400, and timeout must be Win, Lose or None.
            if (!StudioDocument.Finite(config.objectives.timeLimit) || config.objectives.timeLimit < 0 || config.objectives.timeLimit > 86400F || !new[] { "Win", "Lose", "None" }.Contains(config.objectives.timeout)) throw new InvalidDataException("计时目标无效。");
        }
    }
}
