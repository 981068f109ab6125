// Stand-in for the Unity engine (UnityEngine.JsonUtility): JSON of serializable fields via reflection, with Unity's field rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Serializes the fields Unity would: public or [SerializeField], not static, readonly or [NonSerialized];
    /// of primitive, string, enum (as int), [Serializable] class/struct, or array / List of those.
    /// Engine object references are left out; null strings write "", null lists [] and null classes their defaults.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            if (IsLeaf(obj.GetType()) || IsList(obj.GetType()))
            {
                return "{}";
            }
            WriteObject(sb, obj, obj.GetType(), prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            object target = Activator.CreateInstance(type, true);
            using (JsonDocument doc = Parse(json))
            {
                ReadInto(doc.RootElement, ref target, type, 0);
            }
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            using JsonDocument doc = Parse(json);
            object target = objectToOverwrite;
            ReadInto(doc.RootElement, ref target, objectToOverwrite.GetType(), 0);
        }

        private static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>Serialized fields of a type, base class fields first.</summary>
        private static FieldInfo[] SerializedFields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    chain.Insert(0, t);
                }
                var fields = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
                        {
                            continue;
                        }
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                        {
                            continue;
                        }
                        if (IsSerializableType(f.FieldType, true))
                        {
                            fields.Add(f);
                        }
                    }
                }
                FieldInfo[] result = fields.ToArray();
                FieldCache[type] = result;
                return result;
            }
        }

        private static bool IsLeaf(Type t) => t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal);

        private static bool IsList(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        private static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        private static bool IsSerializableType(Type t, bool allowList)
        {
            if (IsLeaf(t))
            {
                return true;
            }
            if (IsList(t))
            {
                return allowList && (!t.IsArray || t.GetArrayRank() == 1) && IsSerializableType(ElementType(t), false);
            }
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t))
            {
                return false;
            }
            return t.IsSerializable && !typeof(IDictionary).IsAssignableFrom(t);
        }

        private static void WriteObject(StringBuilder sb, object obj, Type type, bool pretty, int depth)
        {
            if (obj == null)
            {
                obj = Activator.CreateInstance(type, true);
            }
            FieldInfo[] fields = depth > MaxDepth ? Array.Empty<FieldInfo>() : SerializedFields(type);
            sb.Append('{');
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, fields[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, fields[i].GetValue(obj), fields[i].FieldType, pretty, depth + 1);
            }
            if (fields.Length > 0)
            {
                NewLine(sb, pretty, depth);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            if (type == typeof(string))
            {
                WriteString(sb, (string)value ?? string.Empty);
            }
            else if (type == typeof(bool))
            {
                sb.Append((bool)value ? "true" : "false");
            }
            else if (type.IsEnum)
            {
                sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (type == typeof(float))
            {
                sb.Append(FormatReal(((float)value).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type == typeof(double))
            {
                sb.Append(FormatReal(((double)value).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type == typeof(char))
            {
                sb.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (IsLeaf(type))
            {
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (IsList(type))
            {
                Type elementType = ElementType(type);
                var list = (IList)value;
                sb.Append('[');
                int count = list?.Count ?? 0;
                for (int i = 0; i < count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    NewLine(sb, pretty, depth + 1);
                    WriteValue(sb, list[i], elementType, pretty, depth + 1);
                }
                if (count > 0)
                {
                    NewLine(sb, pretty, depth);
                }
                sb.Append(']');
            }
            else
            {
                WriteObject(sb, value, type, pretty, depth);
            }
        }

        private static string FormatReal(string s)
        {
            if (s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0)
            {
                s += ".0";
            }
            return s;
        }

        private static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty)
            {
                sb.Append('\n').Append(' ', depth * 4);
            }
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
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>Overwrites the fields of <paramref name="target"/> that the JSON object names; others keep their values.</summary>
        private static void ReadInto(JsonElement json, ref object target, Type type, int depth)
        {
            if (json.ValueKind != JsonValueKind.Object || depth > MaxDepth)
            {
                return;
            }
            foreach (FieldInfo f in SerializedFields(type))
            {
                if (json.TryGetProperty(f.Name, out JsonElement value))
                {
                    object current = f.GetValue(target);
                    if (TryRead(value, f.FieldType, current, depth + 1, out object result))
                    {
                        f.SetValue(target, result);
                    }
                }
            }
        }

        private static bool TryRead(JsonElement json, Type type, object current, int depth, out object result)
        {
            result = null;
            try
            {
                if (type == typeof(string))
                {
                    if (json.ValueKind == JsonValueKind.String)
                    {
                        result = json.GetString();
                        return true;
                    }
                    if (json.ValueKind == JsonValueKind.Number || json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False)
                    {
                        result = json.GetRawText();
                        return true;
                    }
                    return false;
                }
                if (type == typeof(bool))
                {
                    if (json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False)
                    {
                        result = json.GetBoolean();
                        return true;
                    }
                    if (json.ValueKind == JsonValueKind.Number)
                    {
                        result = json.GetDouble() != 0.0;
                        return true;
                    }
                    return false;
                }
                if (type.IsEnum)
                {
                    if (json.ValueKind == JsonValueKind.Number)
                    {
                        result = Enum.ToObject(type, json.GetInt64());
                        return true;
                    }
                    if (json.ValueKind == JsonValueKind.String && Enum.TryParse(type, json.GetString(), true, out object parsed))
                    {
                        result = parsed;
                        return true;
                    }
                    return false;
                }
                if (IsLeaf(type))
                {
                    if (json.ValueKind != JsonValueKind.Number)
                    {
                        return false;
                    }
                    if (type == typeof(char))
                    {
                        result = (char)json.GetInt32();
                    }
                    else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                    {
                        result = Convert.ChangeType(json.GetDouble(), type, CultureInfo.InvariantCulture);
                    }
                    else if (json.TryGetInt64(out long l))
                    {
                        result = Convert.ChangeType(l, type, CultureInfo.InvariantCulture);
                    }
                    else if (type == typeof(ulong))
                    {
                        result = json.GetUInt64();
                    }
                    else
                    {
                        result = Convert.ChangeType(Math.Truncate(json.GetDouble()), type, CultureInfo.InvariantCulture);
                    }
                    return true;
                }
                if (IsList(type))
                {
                    if (json.ValueKind != JsonValueKind.Array)
                    {
                        return false;
                    }
                    Type elementType = ElementType(type);
                    var items = new List<object>();
                    IList old = current as IList;
                    int index = 0;
                    foreach (JsonElement item in json.EnumerateArray())
                    {
                        object existing = old != null && index < old.Count ? old[index] : null;
                        items.Add(TryRead(item, elementType, existing, depth, out object element) ? element : DefaultOf(elementType));
                        index++;
                    }
                    IList list;
                    if (type.IsArray)
                    {
                        list = Array.CreateInstance(elementType, items.Count);
                        for (int i = 0; i < items.Count; i++)
                        {
                            list[i] = items[i];
                        }
                    }
                    else
                    {
                        list = (IList)Activator.CreateInstance(type);
                        foreach (object item in items)
                        {
                            list.Add(item);
                        }
                    }
                    result = list;
                    return true;
                }
                if (json.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }
                object target = current ?? Activator.CreateInstance(type, true);
                ReadInto(json, ref target, type, depth);
                result = target;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is InvalidOperationException)
            {
                return false;
            }
        }

        private static object DefaultOf(Type type)
        {
            if (type == typeof(string))
            {
                return string.Empty;
            }
            return type.IsValueType ? Activator.CreateInstance(type) : (IsList(type) ? null : Activator.CreateInstance(type, true));
        }
    }
}
