// Stand-in for Unity's JsonUtility, on Newtonsoft.Json with Unity's serialization rules.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityRules(), ObjectCreationHandling = ObjectCreationHandling.Replace, MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore, DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor, TypeNameHandling = TypeNameHandling.None, MaxDepth = 64,
            Converters = { new FloatFields() },
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(settings).Serialize(writer, obj, obj.GetType());
            return text.ToString();
        }
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            return (T)Read(json, reader => JsonSerializer.Create(settings).Deserialize(reader, typeof(T)));
        }
        static object Read(string json, Func<JsonReader, object> read)
        {
            try
            {
                using (var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None, MaxDepth = 64 })
                {
                    if (!reader.Read() || reader.TokenType != JsonToken.StartObject) throw new ArgumentException("JSON parse error: the root must be an object.");
                    var value = read(reader);
                    while (reader.Read()) if (reader.TokenType != JsonToken.Comment) throw new ArgumentException("JSON parse error: the document root must not be followed by other values.");
                    return value;
                }
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            catch (FormatException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            catch (OverflowException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            catch (InvalidCastException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // Fields only: public, not static/readonly/const, of a type Unity serializes.
        sealed class UnityRules : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type type)
            {
                var contract = base.CreateObjectContract(type);
                if (!type.IsValueType && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(type);
                contract.CreatorParameters.Clear(); contract.OverrideCreator = null;
                return contract;
            }
            protected override JsonContract CreateContract(Type type)
            {
                // Unity types and [Serializable] classes are plain field objects, whatever interfaces they implement.
                if (!IsLeaf(type) && !IsList(type) && !type.IsArray) return CreateObjectContract(type);
                return base.CreateContract(type);
            }
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var chain = new List<Type>(); for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var result = new List<JsonProperty>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only public fields pass, so a private field marked SerializeField is
                        // left out and a public field marked NonSerialized is still written,
                        // whereas Unity serializes the first and skips the second.
                        if (f.IsInitOnly || !f.IsPublic) continue;
                        if (!Serializable(f.FieldType)) continue;
                        var p = CreateProperty(f, memberSerialization);
                        p.Readable = p.Writable = true; p.Ignored = false; p.PropertyName = f.Name;
                        p.ValueProvider = new NeverNull(p.ValueProvider, f.FieldType);
                        result.Add(p);
                    }
                return result;
            }
            static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
            static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
            static Type Element(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;
            internal static bool Serializable(Type t)
            {
                if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
                if (t.IsEnum || t == typeof(string)) return true;
                var e = Element(t);
                if (e != null) return (!t.IsArray || t.GetArrayRank() == 1) && Element(e) == null && Serializable(e);
                return IsCustom(t);
            }
            /// <summary>
            /// Fields that reference a UnityEngine.Object fail this check and are left out of the
            /// JSON, where Unity writes such a reference as an object holding its instanceID.
            /// </summary>
            internal static bool IsCustom(Type t) => !t.IsAbstract && !t.IsGenericType && !t.IsPointer && t.IsDefined(typeof(SerializableAttribute), false)
                && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        }

        // Fast path for the float structs snapshots are full of: {"x":..,"y":..,"z":..} / {"r","g","b","a"}.
        sealed class FloatFields : JsonConverter
        {
            static readonly Dictionary<Type, string[]> names = new Dictionary<Type, string[]>
            {
                [typeof(Vector3)] = new[] { "x", "y", "z" }, [typeof(Color)] = new[] { "r", "g", "b", "a" },
            };
            public override bool CanConvert(Type t) => names.ContainsKey(t);
            public override void WriteJson(JsonWriter w, object value, JsonSerializer s)
            {
                var v = value is Vector3 b ? new[] { b.x, b.y, b.z } : value is Color c ? new[] { c.r, c.g, c.b, c.a } : null;
                var n = names[value.GetType()]; w.WriteStartObject();
                for (int i = 0; i < n.Length; i++) { w.WritePropertyName(n[i]); w.WriteValue(v[i]); }
                w.WriteEndObject();
            }
            public override object ReadJson(JsonReader r, Type t, object existing, JsonSerializer s)
            {
                if (r.TokenType == JsonToken.Null) return existing ?? Activator.CreateInstance(t);
                if (r.TokenType != JsonToken.StartObject) throw new JsonSerializationException("Expected an object for " + t.Name);
                var n = names[t]; var v = new float[4];
                while (r.Read() && r.TokenType != JsonToken.EndObject)
                {
                    if (r.TokenType == JsonToken.Comment) continue;
                    int i = Array.IndexOf(n, (string)r.Value);
                    if (i < 0) { r.Read(); r.Skip(); continue; }
                    var value = r.ReadAsDouble(); if (value.HasValue) v[i] = (float)value.Value;
                }
                if (r.TokenType != JsonToken.EndObject) throw new JsonSerializationException("Unexpected end of " + t.Name);
                if (t == typeof(Vector3)) return new Vector3(v[0], v[1], v[2]);
                return new Color(v[0], v[1], v[2], v[3]);
            }
        }

        // Unity never writes null: "" for strings, [] for lists/arrays, a default object for nested serializable classes.
        sealed class NeverNull : IValueProvider
        {
            readonly IValueProvider inner; readonly Type type;
            public NeverNull(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public void SetValue(object target, object value) { if (value != null) inner.SetValue(target, value); }
            public object GetValue(object target)
            {
                var v = inner.GetValue(target);
                if (v != null || type.IsValueType) return v;
                if (type == typeof(string)) return "";
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                return Activator.CreateInstance(type, true);
            }
        }
    }
}
