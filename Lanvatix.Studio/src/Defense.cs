/*
 * Serializable data shapes for the defense game: a per-tick input frame, actors (players, enemies
 * and buildings share one type), resource nodes, events and the match state that holds lists of
 * each. The types carry no logic; the probe in this document fills a DefenseInput each tick and
 * reads DefenseState fields such as phase, resources, kills and upgrades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Lanvatix.Studio
{
    [Serializable]
    public sealed class DefenseInput
    {
        /// <summary>
        /// Bot writes x/z as a unit or zero movement direction and aimX/aimZ as a raw, unnormalized
        /// vector toward the target.
        /// </summary>
        public float x; public float z; public float aimX; public float aimZ; public float clientTime; public float viewTime;
        /// <summary>
        /// Bot sets sequence to step + 1, so it rises by one each tick.
        /// </summary>
        public bool fire; public bool mine; public bool reload; public int sequence; public int lastEvent;
        public string action = ""; public string item = ""; public Vector3 point; public int commandSequence;
        public int firePress; public int reloadPress;
    }
    [Serializable]
    public sealed class DefenseActor { public string id, type, spec, name; public Vector3 position, home, aim = Vector3.forward;
        public float hp, maxHp, cooldown, reloading, respawn, hitAt, inputTime; public int ammo, shots, kills, lastInput, lastCommand, lastFirePress, lastReloadPress; }
    [Serializable]
    public sealed class DefenseNode { public Vector3 position; public int amount; public string resource = "ore"; }
    [Serializable]
    public sealed class DefenseEvent { public int id; public string kind, text, actor; public Vector3 from, to; public float time; }
    [Serializable]
    public sealed class DefenseState
    {
        /// <summary>
        /// Phase starts as "Prepare"; the probe compares it against the literal strings "Playing",
        /// "Won" and "Lost", so spelling matters.
        /// </summary>
        public string phase = "Prepare"; public int level = 1, wave, spawned, resources, xp, kills, eventId, gathered, built; public float time, countdown, spawnClock, coreHp, coreMax;
        public Vector3 core;
        public List<DefenseActor> players = new List<DefenseActor>(), enemies = new List<DefenseActor>(), buildings = new List<DefenseActor>();
        public List<DefenseNode> nodes = new List<DefenseNode>();
        public List<string> upgrades = new List<string>(), weapons = new List<string>();
        public List<DefenseEvent> events = new List<DefenseEvent>();
        public List<GameValue> wallet = new List<GameValue>(), stats = new List<GameValue>();
        public List<string> firedRules = new List<string>();
    }
}
