/*
 * Small helpers used by the studio. StudioTemplates.Add appends a new entity to a project, and
 * StudioProjectHistory builds the recent-projects list and checks whether a path lies inside the
 * recovery folder. StudioHandle tags a scene object with an entity ID. StudioSnapshotMotion
 * buffers time-stamped position and aim samples for one actor and reads them back by linear
 * interpolation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Lanvatix.Studio
{
    public static class StudioTemplates
    {
        public static StudioEntity Add(StudioProject project, string name, string kind, Vector3 position, Vector3 scale, Color color, string parent)
        {
            // No id is set here; a null parent becomes "", which Validate treats as having no
            // parent.
            var e = new StudioEntity { name = name, kind = kind, position = position, scale = scale, color = color, parent = parent ?? "", script = "" };
            project.entities.Add(e); return e;
        }
    }

    /// <summary>Recent projects and the drafts folder.</summary>
    public static class StudioProjectHistory
    {
        public const int Limit = 10;
        /// <summary>
        /// When the separator is a backslash (Windows), paths compare case-insensitively; elsewhere
        /// they must match exactly.
        /// </summary>
        static readonly StringComparison PathCase = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        public static string RecoveryFolder { get { return Path.Combine(StudioServices.DataPath, "recovery"); } }

        public static bool IsRecovery(string path)
        {
            // Appending the separator means that the folder itself and a sibling such as
            // "recovery-old" do not match; only paths inside it do.
            return Path.GetFullPath(path).StartsWith(RecoveryFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, PathCase);
        }

        /// <summary>
        /// Returns a new list: path first (made absolute), then stored entries that are non-empty,
        /// still exist on disk and are not already listed, up to Limit in all. The settings are not
        /// changed. Example: new B with stored [A, B, C], where C is gone, gives [B, A].
        /// </summary>
        public static List<string> Record(StudioSettings settings, string path)
        {
            var result = new List<string> { Path.GetFullPath(path) };
            foreach (var old in settings.recentProjects ?? new List<string>())
            {
                if (result.Count >= Limit) break;
                if (string.IsNullOrEmpty(old) || !File.Exists(old) || result.Exists(p => string.Equals(p, old, PathCase))) continue;
                result.Add(old);
            }
            return result;
        }
    }

    /// <summary>Marks a scene object with the entity it shows.</summary>
    public sealed class StudioHandle : MonoBehaviour
    {
        public string Id;
    }

    /// <summary>A short, time-ordered history of one moving actor, sampled by time.</summary>
    public sealed class StudioSnapshotMotion
    {
        const float Window = 1.5f; const int MaxSamples = 64;
        readonly List<(float time, Vector3 position, Vector3 aim)> samples = new List<(float, Vector3, Vector3)>();
        public float FirstTime { get { return samples.Count == 0 ? 0 : samples[0].time; } }
        public float LastTime { get { return samples.Count == 0 ? 0 : samples[samples.Count - 1].time; } }

        public void Add(float time, Vector3 position, Vector3 aim)
        {
            // A sample older than the newest is ignored, and one at the same time replaces the
            // newest, so times stay strictly increasing and Sample never divides by zero.
            if (samples.Count > 0 && time < LastTime) return;
            if (samples.Count > 0 && time == LastTime) samples.RemoveAt(samples.Count - 1);
            // After appending, the oldest sample is dropped while there are more than 64, or while
            // the second sample is at least Window (1.5 s) older than the new one. This keeps at
            // least two samples and one at or before time − 1.5. Example: times 0, 1, 2, then Add
            // at 2.6; the second is 1 ≤ 1.1, so 0 goes; the next second is 2, so trimming stops.
            samples.Add((time, position, aim));
            while (samples.Count > MaxSamples || (samples.Count > 2 && samples[1].time <= time - Window)) samples.RemoveAt(0);
        }

        public Vector3 Position(float time) { return Sample(time, false); }
        public Vector3 Aim(float time) { return Sample(time, true); }

        /// <summary>
        /// Scans forward to the last sample at or before time. Before the first sample it returns
        /// the first, after the last it returns the last, and otherwise it interpolates. Example:
        /// position 0 at 1 s and 10 at 2 s, read at 1.25 s, gives t = 0.25 and a position of 2.5.
        /// With no samples it returns zero position and forward aim.
        /// </summary>
        Vector3 Sample(float time, bool aim)
        {
            if (samples.Count == 0) return aim ? Vector3.forward : Vector3.zero;
            int i = 0;
            while (i < samples.Count - 1 && samples[i + 1].time <= time) i++;
            var a = samples[i];
            if (i == samples.Count - 1 || time <= a.time) return aim ? a.aim : a.position;
            var b = samples[i + 1]; float t = (time - a.time) / (b.time - a.time);
            return aim ? Vector3.Lerp(a.aim, b.aim, t) : Vector3.Lerp(a.position, b.position, t);
        }
    }
}
