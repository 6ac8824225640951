/*
 * Holds the project being edited in the studio, with its save path, unsaved flag and selection,
 * and defines the checks a project must pass when it is read from text. Decode parses JSON and
 * passes the result to Validate, which throws InvalidDataException at the first broken rule, so a
 * caller gets either a checked project or an exception. Save encodes the project as indented JSON
 * and writes it through AtomicWrite, which replaces the target only after the new text is fully
 * written. AssetHash produces names of exactly the form that SafeAsset accepts for Model entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Lanvatix.Studio
{
    /// <summary>The open .nvscene document and the rules every project file must pass.</summary>
    public sealed class StudioDocument
    {
        /// <summary>
        /// Limits on entities per project, characters per script, and characters (not bytes) of
        /// project text: 16 × 1024 × 1024 = 16,777,216.
        /// </summary>
        public const int MaxEntities = 2000, MaxScript = 8000, MaxText = 16 * 1024 * 1024;
        /// <summary>
        /// Kind and behavior names are matched with case-sensitive string equality, so "cube" or a
        /// null value is rejected as unknown.
        /// </summary>
        static readonly string[] Kinds = { "Cube", "Sphere", "Cylinder", "Capsule", "Light", "Spawn", "Group", "Model", "Tree", "Rock", "Workbench", "Portal", "Crate", "Bench" };
        static readonly string[] Behaviors = { "None", "Kill", "Checkpoint", "Script" };

        public StudioProject Project = new StudioProject();
        public string FilePath;
        public bool Dirty;
        /// <summary>
        /// Replace clears this, so no selection carries over from one project to the next.
        /// </summary>
        public readonly List<string> Selection = new List<string>();

        public void Replace(StudioProject project, string path = null, bool dirty = true)
        {
            // A null or empty path leaves FilePath null; any other path is stored as an absolute
            // path.
            Project = project; FilePath = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path); Dirty = dirty; Selection.Clear();
        }

        public void Save(string path)
        {
            AtomicWrite(path, Encode(Project));
            // FilePath and Dirty change only after AtomicWrite returns, so a failed write leaves
            // both as they were.
            FilePath = Path.GetFullPath(path); Dirty = false;
        }

        /// <summary>
        /// The second argument asks JsonUtility for indented output.
        /// </summary>
        public static string Encode(StudioProject project) { return JsonUtility.ToJson(project, true); }

        public static StudioProject Decode(string text)
        {
            // Length is checked before parsing, so oversized text is refused unparsed; text that
            // is only whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxText) throw new InvalidDataException("Project file is empty or larger than 16 MB.");
            StudioProject project;
            // Any parser exception is rethrown as InvalidDataException, so callers need to catch
            // only that type.
            try { project = JsonUtility.FromJson<StudioProject>(text); }
            catch (Exception problem) { throw new InvalidDataException("Project file is not valid JSON: " + problem.Message); }
            if (project == null) throw new InvalidDataException("Project file holds no project.");
            Validate(project); return project;
        }

        public static void Validate(StudioProject project)
        {
            // Only schema 1 is accepted, and a null project fails here as well.
            if (project == null || project.schema != 1) throw new InvalidDataException("Unsupported project schema.");
            if (!SafeId(project.id)) throw new InvalidDataException("Invalid project ID.");
            if (string.IsNullOrWhiteSpace(project.name) || project.name.Length > 80) throw new InvalidDataException("Project name needs 1–80 characters.");
            if (!Finite(project.spawn)) throw new InvalidDataException("Spawn point must be finite.");
            if (project.entities == null || project.entities.Count > MaxEntities) throw new InvalidDataException("A project holds at most " + MaxEntities + " entities.");
            // The first pass collects every ID so that the second pass can resolve parents that
            // appear later in the list. A null entry, a malformed ID or a repeated ID all fail
            // with the same message.
            var byId = new Dictionary<string, StudioEntity>();
            foreach (var e in project.entities)
            {
                if (e == null || !SafeId(e.id) || byId.ContainsKey(e.id)) throw new InvalidDataException("Entity IDs must be unique letters, digits, '-' or '_'.");
                byId.Add(e.id, e);
            }
            foreach (var e in project.entities)
            {
                string where = "Entity " + e.id + ": ";
                // A name may be empty but not null.
                if (e.name == null || e.name.Length > 80) throw new InvalidDataException(where + "name is limited to 80 characters.");
                if (!Kinds.Contains(e.kind)) throw new InvalidDataException(where + "unknown kind " + e.kind + ".");
                // Only Model entities need a valid asset name; other kinds are not checked for
                // one.
                if (e.kind == "Model" && !SafeAsset(e.asset)) throw new InvalidDataException(where + "model asset must be a library hash.");
                // Every float of position, rotation, scale, color, speed and amplitude must be
                // neither NaN nor infinite.
                if (!Finite(e.position) || !Finite(e.rotation) || !Finite(e.scale) || !Finite(e.color.r) || !Finite(e.color.g) || !Finite(e.color.b) || !Finite(e.color.a) || !Finite(e.speed) || !Finite(e.amplitude))
                    throw new InvalidDataException(where + "numbers must be finite.");
                if (!Behaviors.Contains(e.behavior)) throw new InvalidDataException(where + "unknown behavior " + e.behavior + ".");
                if (!DefenseConfig.Roles.Contains(e.gameRole)) throw new InvalidDataException(where + "unknown gameplay role " + e.gameRole + ".");
                if (e.script != null && e.script.Length > MaxScript) throw new InvalidDataException(where + "script is limited to " + MaxScript + " characters.");
                var seen = new HashSet<string> { e.id };
                // Walks up the parent chain, recording each ID visited; an empty parent ends the
                // walk. The body checks that the parent exists before the update expression looks
                // it up, so byId[parent] never misses. Example: A has parent B and B has parent A;
                // seen starts {A}, B is added, the walk moves to A, which is already seen, so it
                // reports a cycle. An entity naming itself as parent fails on its first step.
                for (string parent = e.parent; !string.IsNullOrEmpty(parent); parent = byId[parent].parent)
                {
                    if (!byId.ContainsKey(parent)) throw new InvalidDataException(where + "parent " + parent + " does not exist.");
                    if (!seen.Add(parent)) throw new InvalidDataException(where + "parent chain forms a cycle.");
                }
            }
            // Gameplay settings are required and run their own Validate after all entity checks
            // pass.
            if (project.defense == null) throw new InvalidDataException("Project has no gameplay settings.");
            project.defense.Validate();
        }

        public static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }

        /// <summary>
        /// Accepts exactly 68 characters, 64 lowercase hex digits followed by ".glb", which is the
        /// shape AssetHash returns; uppercase hex or any path fails.
        /// </summary>
        public static bool SafeAsset(string s)
        {
            return s != null && s.Length == 64 + 4 && s.EndsWith(".glb", StringComparison.Ordinal) && s.Substring(0, 64).All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// Requires 1 to 64 ASCII letters, digits, '-' or '_'; "tree_01" passes, while "tree 01"
        /// and "" fail.
        /// </summary>
        public static bool SafeId(string s)
        {
            return !string.IsNullOrEmpty(s) && s.Length <= 64 && s.All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_');
        }

        public static string AssetHash(byte[] bytes)
        {
            // SHA-256 gives 32 bytes, each written as two lowercase hex digits, so the name is 64
            // characters plus ".glb".
            using (var sha = System.Security.Cryptography.SHA256.Create()) return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2"))) + ".glb";
        }

        /// <summary>
        /// Writes to a temporary file beside the target and then moves it over the target, so a
        /// reader sees either the old file or the complete new one.
        /// </summary>
        public static void AtomicWrite(string path, string text)
        {
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary name adds a 32-digit GUID in "N" format and stays in the target's
            // folder.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF-8 without a byte-order mark.
                var bytes = new UTF8Encoding(false).GetBytes(text);
                // CreateNew fails rather than overwrite an existing file of that name; Flush(true)
                // asks the OS to put the bytes on disk before the move.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // The overwrite flag replaces an existing target. If any step throws, the finally
                // block deletes the leftover temp file and the exception still propagates.
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
