/*
 * Keeps client-side predictions of shots that have been fired but not yet acknowledged, so shown
 * ammo and pending damage run ahead of the player state. Predict records a shot with its input
 * sequence, expiry and per-target damage. Observe discards shots once player.lastInput reaches
 * their sequence or they expire, and discards all of them when the weapon or alive state changes.
 * Trace finds the enemy a ray hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class StudioCombatFeedback
    {
        sealed class Shot
        {
            public int sequence;
            public float expires;
            public Dictionary<string, float> hits;
        }

        readonly List<Shot> shots = new List<Shot>();
        string weapon;
        bool alive;

        public int PendingShots { get { return shots.Count; } }

        public void Observe(DefenseActor player, float now)
        {
            if (weapon != player.spec || alive != player.hp > 0) shots.Clear();
            weapon = player.spec;
            alive = player.hp > 0;
            shots.RemoveAll(s => s.sequence <= player.lastInput || s.expires <= now);
        }

        public void Predict(int sequence, float now, float lifetime,
            Dictionary<string, float> hits)
        {
            // Beyond 64 pending shots, new predictions are dropped and no longer reduce Ammo.
            if (shots.Count >= 64) return;
            shots.Add(new Shot
            {
                sequence = sequence,
                expires = now + Mathf.Clamp(lifetime, .5f, 1.5f),
                hits = hits
            });
        }

        public int Ammo(DefenseActor player)
        {
            // Ammo 5 with 7 pending shots shows 0, not -2.
            return Mathf.Max(0, player.ammo - shots.Count);
        }

        public float PendingDamage(string id)
        {
            return shots.Sum(s => { float n; return s.hits.TryGetValue(id, out n) ? n : 0; });
        }

        public static DefenseActor Trace(DefenseSimulation sim, Vector3 origin, Vector3 direction,
            float range, Func<DefenseActor, Vector3> position)
        {
            // An enemy counts only when it is nearer along the ray than the distance ShotClearance
            // returns, and each hit lowers this bound, so the nearest enemy wins. An enemy with
            // scale 2 has radius 1.4, so a perpendicular offset of 1 is a hit.
            float best = sim.ShotClearance(origin, direction, range);
            DefenseActor target = null;
            var kinds = sim.Config.enemies;
            foreach (var enemy in sim.State.enemies.Where(e => e.hp > 0))
            {
                Vector3 delta = position(enemy) - origin;
                float along = Vector3.Dot(delta, direction);
                float radius = .7f * kinds.Find(v => v.id == enemy.spec).scale;
                if (along > 0 && along < best &&
                    (delta - direction * along).sqrMagnitude < radius * radius)
                {
                    target = enemy;
                    best = along;
                }
            }
            return target;
        }
    }
}
