/*
 * Decodes network payloads into typed commands and world updates, and rate-limits incoming
 * messages. Read takes a length-prefixed string from a Netcode buffer, and Parse turns that JSON
 * into one known message type. Every field is looked up with an exact JSON token type, and any
 * range rule that fails makes the result null. The helper readers throw InvalidDataException, and
 * Parse catches it, so callers only ever check for null. MessageBudget is a separate token bucket
 * that each sender can hold to cap its message rate.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Lanvatix {
public static class MessageCodec {
    /// <summary>
    /// Needs at least the 4-byte length prefix. The limit of two bytes per character matches the
    /// non-one-byte string read done afterwards.
    /// </summary>
    public static bool ReadString(FastBufferReader reader, int maxChars, out string value) {
        value = null;
        if (maxChars < 0 || reader.Length - reader.Position < 4) return false;
        int start = reader.Position;
        uint length;
        reader.ReadValueSafe(out length);
        // Check the wire length before allocating.
        if (length > maxChars || length > (uint)((reader.Length - reader.Position) / 2)) return false;
        // Rewinds to the prefix, because ReadValueSafe for strings reads the length itself.
        reader.Seek(start);
        reader.ReadValueSafe(out value, false);
        return true;
    }

    /// <summary>
    /// The whole remaining payload must fit in maxBytes and be used up exactly. The character limit
    /// subtracts the 4-byte prefix and halves the rest; for example, maxBytes 1028 allows 512
    /// characters.
    /// </summary>
    public static T Read<T>(FastBufferReader reader, int maxBytes) where T : class {
        int remaining = reader.Length - reader.Position;
        string json;
        if (maxBytes < 4 || remaining > maxBytes || !ReadString(reader, (maxBytes - 4) / 2, out json) ||
            reader.Position != reader.Length) return null;
        return Parse<T>(json);
    }

    public static T Parse<T>(string json) where T : class {
        // Also rejects empty input before any parsing, which gives a hard upper bound on what the
        // JSON reader sees.
        if (string.IsNullOrEmpty(json) || json.Length > 131072) return null;
        try {
            using var stringReader = new StringReader(json);
            // DateParseHandling.None keeps date-like text as String tokens so String() still
            // accepts it, and MaxDepth limits nesting.
            using var reader = new JsonTextReader(stringReader) { MaxDepth = 16, DateParseHandling = DateParseHandling.None };
            // Loading a JObject rejects a top-level array or scalar, and a repeated key throws
            // instead of silently taking one of the values.
            var source = JObject.Load(reader, new JsonLoadSettings {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
            if (reader.Read()) return null; // one JSON value, nothing trailing
            object value;
            // The branch is chosen by the requested type, not by anything in the JSON, so the same
            // text can be valid for one T and null for another.
            if (typeof(T) == typeof(InputCommand)) {
                value = new InputCommand {
                    x = Number(source, "x"), z = Number(source, "z"),
                    yaw = Number(source, "yaw"),
                    jump = Boolean(source, "jump"), sprint = Boolean(source, "sprint")
                };
                // jumpSequence is optional. When it is missing the field keeps its default, but
                // when it is present it must be a non-negative integer in uint range.
                if (source["jumpSequence"] != null) ((InputCommand)value).jumpSequence = Unsigned(source, "jumpSequence");
            } else if (typeof(T) == typeof(BuildCommand)) {
                var commandValue = new BuildCommand { action = String(source, "action", 16) };
                // place needs a block object with no id, delete needs a positive id, undo and
                // respawn carry no data, and any other action string is rejected.
                switch (commandValue.action) {
                    case "place":
                        commandValue.block = Block((JObject)Require(source, "block", JTokenType.Object), false);
                        if (!WorldRules.ValidBlock(commandValue.block)) return null;
                        break;
                    case "delete":
                        commandValue.id = Integer(source, "id");
                        if (commandValue.id < 1) return null;
                        break;
                    case "undo":
                    case "respawn":
                        break;
                    default: return null;
                }
                value = commandValue;
            } else if (typeof(T) == typeof(ProfileCommand)) {
                var profile = new ProfileCommand { name = String(source, "name", 128), color = Integer(source, "color") };
                if (profile.color < 0 || profile.color >= WorldRules.ColorCount) return null;
                value = profile;
            } else if (typeof(T) == typeof(ChatLine)) {
                var chat = new ChatLine { text = String(source, "text", 120) };
                // A missing or explicit null name leaves chat.name unset. Any other non-string
                // value throws.
                if (source["name"] != null && source["name"].Type != JTokenType.Null) chat.name = String(source, "name", 20);
                value = chat;
            } else if (typeof(T) == typeof(Notice)) {
                value = new Notice { text = String(source, "text", 512) };
            } else if (typeof(T) == typeof(WorldData)) {
                value = WorldStore.FromObject(source);
            } else if (typeof(T) == typeof(WorldDelta)) {
                var delta = new WorldDelta {
                    baseRevision = Integer(source, "baseRevision"), revision = Integer(source, "revision"),
                    nextId = Integer(source, "nextId"), removedId = Integer(source, "removedId"),
                    hasAdded = Boolean(source, "hasAdded")
                };
                // Each delta must advance the revision by exactly one. Excluding int.MaxValue
                // keeps baseRevision + 1 from overflowing; for example, base 7 needs revision 8.
                if (delta.baseRevision < 0 || delta.baseRevision == int.MaxValue ||
                    delta.revision != delta.baseRevision + 1 || delta.nextId < 1 ||
                    delta.nextId > WorldRules.MaxNextId || delta.removedId < 0) return null;
                // A delta either adds or removes, never both. An added block's id must lie in [1,
                // nextId), so nextId 5 allows ids 1 to 4. Without an addition, removedId must be
                // positive.
                if (delta.hasAdded) {
                    delta.added = Block((JObject)Require(source, "added", JTokenType.Object), true);
                    if (delta.removedId != 0 || !WorldRules.ValidBlock(delta.added) ||
                        delta.added.id < 1 || delta.added.id >= delta.nextId) return null;
                } else if (delta.removedId <= 0) return null;
                value = delta;
            } else return null;
            return value as T;
        } catch (Exception exception) when (exception is JsonException || exception is InvalidDataException ||
                                           exception is OverflowException || exception is ArgumentException) {
            return null;
        }
    }

    /// <summary>
    /// Incoming place commands skip the id, which stays 0, while world deltas must carry one.
    /// </summary>
    static BlockData Block(JObject source, bool requireId) {
        return new BlockData {
            id = requireId ? Integer(source, "id") : 0,
            x = Integer(source, "x"), y = Integer(source, "y"), z = Integer(source, "z"),
            kind = Integer(source, "kind"), color = Integer(source, "color"),
            rotation = Integer(source, "rotation")
        };
    }

    /// <summary>
    /// A missing field, or one with the wrong JSON token type, throws. Parse turns this into a null
    /// message.
    /// </summary>
    static JToken Require(JObject source, string field, JTokenType type) {
        JToken value = source[field];
        if (value == null || value.Type != type) throw new InvalidDataException("Invalid message field: " + field);
        return value;
    }
    static int Integer(JObject source, string field) { return (int)Require(source, field, JTokenType.Integer); }
    /// <summary>
    /// A negative integer or one above uint.MaxValue fails in the cast.
    /// </summary>
    static uint Unsigned(JObject source, string field) { return (uint)Require(source, field, JTokenType.Integer); }
    static bool Boolean(JObject source, string field) { return (bool)Require(source, field, JTokenType.Boolean); }
    static string String(JObject source, string field, int max) {
        string value = (string)Require(source, field, JTokenType.String);
        if (value.Length > max) throw new InvalidDataException("Message text is too long.");
        return value;
    }
    /// <summary>
    /// Accepts both integer and float tokens. Any value that WorldRules.Finite rejects after
    /// conversion to float throws.
    /// </summary>
    static float Number(JObject source, string field) {
        JToken token = source[field];
        if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) throw new InvalidDataException("Invalid number.");
        float value = (float)token;
        if (!WorldRules.Finite(value)) throw new InvalidDataException("Non-finite number.");
        return value;
    }
}

/// <summary>
/// A token bucket that allows bursts of up to 120 messages and refills at 90 per second. For
/// example, an empty bucket regains 45 tokens after half a second.
/// </summary>
public sealed class MessageBudget {
    public const double Capacity = 120, PerSecond = 90;
    double tokens = Capacity;
    double last = double.NaN;

    public bool Allow(double now) {
        // A non-finite timestamp is refused without touching the stored state.
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        // The first call only records the time, because the bucket starts full. Elapsed time below
        // zero counts as zero.
        if (!double.IsNaN(last)) tokens = Math.Min(Capacity, tokens + Math.Max(0, now - last) * PerSecond);
        // last never moves backwards, so after the clock steps back the same interval cannot be
        // credited twice.
        last = double.IsNaN(last) ? now : Math.Max(last, now);
        if (tokens < 1) return false;
        tokens -= 1;
        return true;
    }
}
}
