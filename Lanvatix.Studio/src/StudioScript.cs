/*
 * Compiles a small line-based language of event blocks into a flat instruction list, then runs the
 * instructions for one event against a target transform. Compile checks the block structure, the
 * argument counts and the number ranges, and reports the source line in a FormatException. Run
 * goes through the instructions in source order, scaling rotate and move by dt in update blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Lanvatix.Studio
{
    public sealed class StudioScript
    {
        public sealed class Instruction { public string eventName; public string op; public Vector3 vector; public string text; }
        public readonly List<Instruction> Instructions = new List<Instruction>();
        public static StudioScript Compile(string source)
        {
            // Every line is counted, including blank lines and comments, so error numbers match
            // the source.
            StudioScript script = new StudioScript(); string current = null; int line = 0;
            foreach (string raw in (source ?? "").Replace("\r", "").Split('\n'))
            {
                line++; string text = raw.Trim(); if (text.Length == 0 || text.StartsWith("#")) continue;
                string[] w = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Blocks cannot nest, and only start, update and touch are accepted, for example
                // on touch.
                if (w[0] == "on") { if (current != null || w.Length != 2 || Array.IndexOf(new[] { "start", "update", "touch" }, w[1]) < 0) throw Error(line, "Expected on start, on update, or on touch outside a block."); current = w[1]; continue; }
                if (w[0] == "end") { if (w.Length != 1 || current == null) throw Error(line, "Unexpected end."); current = null; continue; }
                if (current == null) throw Error(line, "Commands must be inside an event block.");
                Instruction i = new Instruction { eventName = current, op = w[0] };
                switch (i.op)
                {
                    case "rotate": case "move": case "color": case "teleport":
                        if (w.Length != 4) throw Error(line, i.op + " needs three numbers.");
                        i.vector = new Vector3(Number(w[1], line), Number(w[2], line), Number(w[3], line)); break;
                    // Takes everything after the first four characters of the trimmed line, so
                    // inner spacing is kept: log followed by two spaces and hi gives a leading
                    // space before hi.
                    case "log": if (w.Length < 2) throw Error(line, "log needs a message."); i.text = text.Substring(4); break;
                    // These commands are rejected inside update blocks.
                    case "respawn": case "checkpoint": case "collect": if (w.Length != 1) throw Error(line, i.op + " does not take arguments."); if (current == "update") throw Error(line, i.op + " is only available on start or touch."); break;
                    default: throw Error(line, "Unknown command: " + i.op);
                }
                // The check runs after the add, so the 97th instruction, counted across all
                // blocks, raises the error.
                script.Instructions.Add(i); if (script.Instructions.Count > 96) throw Error(line, "Maximum 96 instructions.");
            }
            // Here, line holds the number of the last line.
            if (current != null) throw Error(line, "Missing end.");
            return script;
        }
        private static Exception Error(int line, string error) { return new FormatException("Line " + line + ": " + error); }
        private static float Number(string s, int line)
        {
            // Uses invariant culture, so 1.5 parses the same in any locale. NaN, infinities and
            // values beyond ±1000 are rejected: 1e3 passes, 1001 fails.
            if (!float.TryParse(s, NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out float v) || !StudioDocument.Finite(v) || Mathf.Abs(v) > 1000) throw Error(line, "Number must be finite and within +/-1000."); return v;
        }
        public void Run(string eventName, Transform target, StudioApp app, float dt)
        {
            foreach (Instruction i in Instructions)
            {
                // In update, rotate 90 0 0 turns the target 90 degrees per second; in start and
                // touch, each vector is applied once in full.
                if (i.eventName != eventName) continue; float scale = eventName == "update" ? dt : 1f;
                switch (i.op)
                {
                    case "rotate": target.Rotate(i.vector * scale, Space.Self); break;
                    case "move": target.Translate(i.vector * scale, Space.Self); break;
                    // Each component is clamped, so color 2 0.5 -1 gives (1, 0.5, 0).
                    case "color": app.Scene.Tint(target, new Color(Mathf.Clamp01(i.vector.x), Mathf.Clamp01(i.vector.y), Mathf.Clamp01(i.vector.z))); break;
                    case "teleport": app.Teleport(i.vector); break;
                    // In update, a log fires only on frames divisible by 120, and continue moves
                    // on to the next instruction.
                    case "log": if (eventName == "update" && Time.frameCount % 120 != 0) continue; app.Notify("[Script] " + i.text); break;
                    case "checkpoint": app.Checkpoint = target.position + Vector3.up * 2; app.Notify("Checkpoint reached"); break;
                    case "respawn": app.Teleport(app.Checkpoint); break;
                    // The target is deactivated, but the remaining instructions in this call still
                    // run.
                    case "collect": target.gameObject.SetActive(false); app.Collected++; app.Notify("Collected: " + app.Collected); break;
                }
            }
        }
    }
}
