// Stand-in for Unity's serialization: JsonUtility (over System.Text.Json) and the field copy of Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    internal static class Serializer
    {
        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly object Skip = new();

        internal static bool Engine(Type t) => t.Assembly == typeof(Object).Assembly;
        internal static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        internal static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        internal static bool Composite(Type t) => (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false)) && !t.IsPrimitive && !t.IsEnum
            && t.Assembly != typeof(object).Assembly && !typeof(Object).IsAssignableFrom(t);

        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            return chain.SelectMany(t => t.GetFields(Declared));
        }
        // Unity's rule: public or [SerializeField] instance fields, not readonly, not [NonSerialized].
        internal static bool Serialized(FieldInfo f) => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField)));

        // Engine components keep all their state; the game's own types their serialized fields.
        internal static void CopyFields(Component from, object to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).on = b.on;
            foreach (var f in Fields(from.GetType()))
            {
                bool all = Engine(f.DeclaringType);
                if ((all || Serialized(f)) && Copy(f.GetValue(from), all, map, 0) is var v && v != Skip) f.SetValue(to, v);
            }
        }

        internal static IList Collection(Type t, Type element, List<object> items)
        {
            IList r = t.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(t);
            for (int i = 0; i < items.Count; i++) if (t.IsArray) r[i] = items[i]; else r.Add(items[i]);
            return r;
        }

        static object Copy(object v, bool all, Dictionary<object, object> map, int depth)
        {
            if (v is null) return all || depth == 0 ? null : Skip;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            Type t = v.GetType();
            if (Plain(t)) return v;
            if (Element(t) is Type e)
            {
                if (!all && !Plain(e) && !Composite(e) && !typeof(Object).IsAssignableFrom(e)) return Skip;
                return Collection(t, e, ((IEnumerable)v).Cast<object>().Select(x => Copy(x, all, map, depth + 1)).Select(x => x == Skip ? null : x).ToList());
            }
            if (Engine(t) && t.IsValueType) return v;
            if (Composite(t) && depth < 10)
            {
                object r = t.IsValueType ? v : EngineLoop.Create(t);
                foreach (var f in Fields(t).Where(Serialized)) if (Copy(f.GetValue(v), false, map, depth + 1) is var c && c != Skip) f.SetValue(r, c);
                return r;
            }
            return all ? v : Skip;
        }
    }

    public static class JsonUtility
    {
        static IEnumerable<FieldInfo> Fields(Type t) => Serializer.Fields(t).Where(f => Serializer.Serialized(f) && Serializable(f.FieldType));
        static bool Serializable(Type t) => Serializer.Plain(t) || (Serializer.Element(t) is Type e ? Serializer.Element(e) == null && Serializable(e) : Serializer.Composite(t));

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var s = new MemoryStream();
            using (var w = new Utf8JsonWriter(s, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                Write(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(s.ToArray());
        }

        static void Write(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t.IsEnum || t.IsPrimitive) w.WriteNumberValue(Convert.ToDecimal(v, CultureInfo.InvariantCulture));
            else if (Serializer.Element(t) is Type e)
            {
                w.WriteStartArray();
                if (v != null) foreach (var x in (IEnumerable)v) Write(w, x, e, depth + 1);
                w.WriteEndArray();
            }
            else
            {
                w.WriteStartObject();
                if (depth < 10) { v ??= EngineLoop.Create(t); foreach (var f in Fields(t)) { w.WritePropertyName(f.Name); Write(w, f.GetValue(v), f.FieldType, depth + 1); } }
                w.WriteEndObject();
            }
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return (T)Read(doc.RootElement, typeof(T), EngineLoop.Create(typeof(T)));
            }
        }

        static object Read(JsonElement e, Type t, object current)
        {
            JsonValueKind k = e.ValueKind;
            if (t == typeof(string)) return k == JsonValueKind.String ? e.GetString() : k == JsonValueKind.Null ? null : current;
            if (t == typeof(bool)) return k is JsonValueKind.True or JsonValueKind.False ? e.GetBoolean() : current;
            if (t.IsEnum || t.IsPrimitive)
            {
                if (k != JsonValueKind.Number) return current;
                object n = e.TryGetInt64(out long l) ? (object)l : e.GetDouble();
                return t.IsEnum ? Enum.ToObject(t, Convert.ToInt64(n)) : Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
            }
            if (Serializer.Element(t) is Type et)
            {
                if (k != JsonValueKind.Array) return current;
                return Serializer.Collection(t, et, e.EnumerateArray().Select(x => Read(x, et, et == typeof(string) ? null : EngineLoop.Create(et))).ToList());
            }
            if (k != JsonValueKind.Object) return current;
            object o = current ?? EngineLoop.Create(t);
            foreach (var f in Fields(t)) if (e.TryGetProperty(f.Name, out var v)) f.SetValue(o, Read(v, f.FieldType, f.GetValue(o)));
            return o;
        }
    }
}
