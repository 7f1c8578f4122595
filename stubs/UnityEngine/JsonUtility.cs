// Stand-in for the Unity engine: JsonUtility (Unity serialization rules: public/[SerializeField] fields, enums as numbers, no null for nested classes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> s_Stop = new HashSet<Type> { typeof(object), typeof(ValueType), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };
        static FieldInfo[] Fields(Type t)
        {
            if (s_Fields.TryGetValue(t, out var f)) return f;
            var chain = new List<Type>(); for (var x = t; x != null && !s_Stop.Contains(x); x = x.BaseType) chain.Insert(0, x);
            var l = new List<FieldInfo>();
            foreach (var x in chain) foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.IsNotSerialized && !fi.IsInitOnly && (fi.IsPublic || fi.IsDefined(typeof(SerializeField))) && Engine.Serializable(fi.FieldType)) l.Add(fi);
            return s_Fields[t] = l.ToArray();
        }
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType(); if (t.IsPrimitive || t == typeof(string) || t.IsArray || obj is IList) throw new ArgumentException("JsonUtility.ToJson does not support engine types or collections as the root; wrap them in a [Serializable] class.");
            var sb = new StringBuilder(); WriteObject(sb, obj, prettyPrint, 0); return sb.ToString();
        }
        static void Indent(StringBuilder sb, bool pretty, int level) { if (pretty) { sb.Append('\n'); sb.Append(' ', level * 4); } }
        static void WriteObject(StringBuilder sb, object obj, bool pretty, int level)
        {
            sb.Append('{'); bool first = true;
            foreach (var (name, value, type) in Members(obj))
            {
                if (!first) sb.Append(','); first = false; Indent(sb, pretty, level + 1);
                WriteString(sb, name); sb.Append(pretty ? ": " : ":"); WriteValue(sb, value, type, pretty, level + 1);
            }
            if (!first) Indent(sb, pretty, level); sb.Append('}');
        }
        static IEnumerable<(string, object, Type)> Members(object obj)
        {
            switch (obj)
            {
                case Rect r: yield return ("serializedVersion", "2", typeof(string)); yield return ("x", r.x, typeof(float)); yield return ("y", r.y, typeof(float)); yield return ("width", r.width, typeof(float)); yield return ("height", r.height, typeof(float)); yield break;
                case Bounds b: yield return ("m_Center", b.center, typeof(Vector3)); yield return ("m_Extent", b.extents, typeof(Vector3)); yield break;
                case LayerMask m: yield return ("serializedVersion", "2", typeof(string)); yield return ("m_Bits", (uint)m.value, typeof(uint)); yield break;
            }
            foreach (var f in Fields(obj.GetType())) yield return (f.Name, f.GetValue(obj), f.FieldType);
        }
        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int level)
        {
            if (typeof(Object).IsAssignableFrom(type)) { sb.Append("{\"instanceID\":").Append(v is Object o && o ? o.GetInstanceID() : 0).Append('}'); return; }
            if (type == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (type == typeof(float)) { sb.Append(Num((float)v)); return; }
            if (type == typeof(double)) { var d = (double)v; sb.Append(double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "0"); return; }
            if (type == typeof(char)) { sb.Append((int)(char)v); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0]; sb.Append('['); bool first = true;
                if (v is IEnumerable e) foreach (var x in e) { if (!first) sb.Append(','); first = false; Indent(sb, pretty, level + 1); WriteValue(sb, x, et, pretty, level + 1); }
                if (!first) Indent(sb, pretty, level); sb.Append(']'); return;
            }
            if (v == null) { try { v = Activator.CreateInstance(type, true); } catch (Exception) { sb.Append("{}"); return; } }
            if (level > 10) { sb.Append("{}"); return; }
            WriteObject(sb, v, pretty, level);
        }
        static string Num(float f) => float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : "0";
        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s) switch (c) { case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break; case '\n': sb.Append("\\n"); break; case '\r': sb.Append("\\r"); break; case '\t': sb.Append("\\t"); break; case '\b': sb.Append("\\b"); break; case '\f': sb.Append("\\f"); break; default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4")); else sb.Append(c); break; }
            sb.Append('"');
        }

        static readonly JsonDocumentOptions s_Opt = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var obj = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
            Overwrite(json, obj); return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return; Overwrite(json, objectToOverwrite);
        }
        static void Overwrite(string json, object obj)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, s_Opt); } catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc) { if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type."); Fill(doc.RootElement, obj, 0); }
        }
        static void Fill(JsonElement e, object obj, int depth)
        {
            // Bounds and LayerMask targets are left untouched, so their JSON is not read back,
            // unlike in Unity. A Rect field is rebuilt in Read before this point, but a Rect
            // passed as the root is not filled.
            if (obj is Rect || obj is Bounds || obj is LayerMask) return;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out var p)) continue;
                try { var cur = f.GetValue(obj); var v = Read(p, f.FieldType, cur, depth + 1); if (v != null || !f.FieldType.IsValueType) f.SetValue(obj, v); } catch (Exception x) when (x is FormatException || x is InvalidOperationException || x is OverflowException) { }
            }
        }
        static object Read(JsonElement p, Type t, object current, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t)) return current;
            if (t == typeof(string)) return p.ValueKind == JsonValueKind.String ? p.GetString() : p.ValueKind == JsonValueKind.Null ? current : p.GetRawText();
            if (t == typeof(bool)) return p.ValueKind == JsonValueKind.True ? true : p.ValueKind == JsonValueKind.False ? false : p.ValueKind == JsonValueKind.Number ? p.GetDouble() != 0 : current;
            if (t.IsEnum) { if (p.ValueKind == JsonValueKind.Number) return Enum.ToObject(t, p.GetInt64()); if (p.ValueKind == JsonValueKind.String && Enum.TryParse(t, p.GetString(), true, out var ev)) return ev; return current; }
            if (t.IsPrimitive)
            {
                double d; if (p.ValueKind == JsonValueKind.Number) d = p.GetDouble(); else if (p.ValueKind == JsonValueKind.String && double.TryParse(p.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ds)) d = ds; else return current;
                if (t == typeof(float)) return (float)d; if (t == typeof(double)) return d;
                if (t == typeof(long) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var l)) return l;
                if (t == typeof(ulong) && p.ValueKind == JsonValueKind.Number && p.TryGetUInt64(out var ul)) return ul;
                if (t == typeof(char)) return (char)(int)d;
                return Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
            }
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                if (p.ValueKind != JsonValueKind.Array) return current;
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0]; var items = new List<object>();
                foreach (var x in p.EnumerateArray()) items.Add(Read(x, et, Default(et), depth + 1) ?? Default(et));
                if (t.IsArray) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(t); foreach (var x in items) list.Add(x); return list;
            }
            if (p.ValueKind != JsonValueKind.Object || depth > 10) return current;
            if (t == typeof(Rect)) { float G(string n) => p.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0; return new Rect(G("x"), G("y"), G("width"), G("height")); }
            var target = current ?? (t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true));
            Fill(p, target, depth); return target;
        }
        static object Default(Type t) { if (t == typeof(string)) return ""; if (t.IsValueType) return Activator.CreateInstance(t); if (typeof(Object).IsAssignableFrom(t) || t.IsArray) return null; try { return Activator.CreateInstance(t, true); } catch (Exception) { return null; } }
    }
}
