// Stand-in for UnityEngine.JsonUtility with Unity's rules: public and [SerializeField] fields of
// [Serializable] types, lists and arrays, enums as numbers, no dictionaries or properties,
// field initialisers kept for absent keys, ArgumentException on malformed text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Any type is created here, including MonoBehaviour or ScriptableObject types, and
            // then filled from the JSON; Unity's JsonUtility.FromJson rejects types derived from
            // UnityEngine.Object with an ArgumentException instead of creating an instance.
            var target = Activator.CreateInstance(type, true);
            Overwrite(json, target);
            return target;
        }

        private static void Overwrite(string json, object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, target);
            }
        }

        // Base class fields first, each class in declaration order.
        private static IEnumerable<FieldInfo> Fields(Type t) =>
            StandIn.World.SerializedFields(t).GroupBy(f => f.DeclaringType).Reverse().SelectMany(g => g);

        private static bool IsList(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
        private static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        private static bool Supported(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || typeof(Object).IsAssignableFrom(t)
            || (IsList(t) && !IsList(ElementType(t)) && Supported(ElementType(t)))
            || (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericTypeDefinition && !typeof(IDictionary).IsAssignableFrom(t) && !t.IsAbstract);

        private static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!Supported(f.FieldType) || depth > 10) continue;
                if (!first) sb.Append(',');
                first = false;
                if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 4);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (pretty && !first) sb.Append('\n').Append(' ', depth * 4);
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, inv).ToString(inv)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", inv)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", inv)); return; }
            if (t.IsPrimitive || t == typeof(decimal)) { sb.Append(Convert.ToString(v, inv)); return; }
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object o && o != null ? o.GetInstanceID() : 0).Append('}'); return; }
            if (IsList(t))
            {
                var et = ElementType(t);
                sb.Append('[');
                int i = 0;
                if (v != null)
                    foreach (var item in (IEnumerable)v)
                    {
                        if (i++ > 0) sb.Append(',');
                        if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 4);
                        WriteValue(sb, item, et, pretty, depth + 1);
                    }
                if (pretty && i > 0) sb.Append('\n').Append(' ', depth * 4);
                sb.Append(']');
                return;
            }
            WriteObject(sb, v ?? Activator.CreateInstance(t, true), pretty, depth);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private static void ReadInto(JsonElement e, object target)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (!Supported(f.FieldType) || typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                if (!e.TryGetProperty(f.Name, out var v)) continue;
                f.SetValue(target, Read(v, f.FieldType, f.GetValue(target)));
            }
        }

        private static object Read(JsonElement v, Type t, object current)
        {
            var inv = CultureInfo.InvariantCulture;
            try
            {
                if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? "" : v.GetRawText();
                if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
                if (t.IsEnum) return Enum.ToObject(t, v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0);
                if (t.IsPrimitive || t == typeof(decimal))
                {
                    double d = v.ValueKind == JsonValueKind.Number ? v.GetDouble() : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, inv, out var p) ? p : 0;
                    if (t == typeof(float)) return (float)d;
                    if (t == typeof(double)) return d;
                    if (t == typeof(decimal)) return v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : (decimal)d;
                    if (t == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)) return l;
                    if (t == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out var ul)) return ul;
                    return Convert.ChangeType(Math.Truncate(d), t, inv);
                }
                if (IsList(t))
                {
                    var et = ElementType(t);
                    var items = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => Read(x, et, null)).ToList() : new List<object>();
                    if (t.IsArray)
                    {
                        var arr = Array.CreateInstance(et, items.Count);
                        for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                        return arr;
                    }
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var item in items) list.Add(item);
                    return list;
                }
                var obj = current ?? Activator.CreateInstance(t, true);
                if (v.ValueKind == JsonValueKind.Object) ReadInto(v, obj);
                return obj;
            }
            catch (Exception ex) when (!(ex is ArgumentException))
            {
                throw new ArgumentException("JSON value does not fit " + t.Name + ": " + ex.Message, ex);
            }
        }
    }
}
