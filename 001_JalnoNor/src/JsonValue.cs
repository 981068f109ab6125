using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// A read-only view of a parsed JSON document for the catalogue and corpus readers: objects,
/// arrays and scalars, with lookups that give null or a default instead of throwing.
/// </summary>
public class JsonValue
{
    private readonly JsonNode node;

    /// <summary>Why the last Parse gave null; empty after a good parse.</summary>
    public static string LastError { get; private set; } = "";

    private JsonValue(JsonNode node)
    {
        this.node = node;
    }

    /// <summary>The document's root, or null (with LastError set) when the text is not JSON.</summary>
    public static JsonValue Parse(string json)
    {
        LastError = "";
        if (string.IsNullOrEmpty(json)) { LastError = "The text was empty."; return null; }
        try
        {
            JsonNode root = JsonNode.Parse(json, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (root == null) { LastError = "The text holds only null."; return null; }
            return new JsonValue(root);
        }
        catch (JsonException e)
        {
            LastError = e.Message;
            return null;
        }
    }

    public bool IsObject { get { return node is JsonObject; } }
    public bool IsArray { get { return node is JsonArray; } }

    /// <summary>The number of items of an array or members of an object; 0 for a scalar.</summary>
    public int Count
    {
        get
        {
            if (node is JsonArray a) return a.Count;
            if (node is JsonObject o) return o.Count;
            return 0;
        }
    }

    /// <summary>The member's value, or null when this is not an object, the member is missing or null.</summary>
    public JsonValue Member(string key)
    {
        if (!(node is JsonObject o) || key == null) return null;
        JsonNode v;
        return o.TryGetPropertyValue(key, out v) && v != null ? new JsonValue(v) : null;
    }

    /// <summary>Like Member, but an exact match wins and otherwise the first key equal ignoring case.</summary>
    public JsonValue MemberIgnoreCase(string key)
    {
        JsonValue exact = Member(key);
        if (exact != null || !(node is JsonObject o) || key == null) return exact;
        foreach (KeyValuePair<string, JsonNode> kv in o)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value != null ? new JsonValue(kv.Value) : null;
        }
        return null;
    }

    public bool HasIgnoreCase(string key)
    {
        if (!(node is JsonObject o) || key == null) return false;
        foreach (KeyValuePair<string, JsonNode> kv in o)
        {
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>An object's keys in document order; empty for anything else.</summary>
    public List<string> Keys()
    {
        List<string> keys = new List<string>();
        if (node is JsonObject o) foreach (KeyValuePair<string, JsonNode> kv in o) keys.Add(kv.Key);
        return keys;
    }

    /// <summary>The array item at index, or null when out of range or not an array.</summary>
    public JsonValue At(int index)
    {
        if (!(node is JsonArray a) || index < 0 || index >= a.Count || a[index] == null) return null;
        return new JsonValue(a[index]);
    }

    /// <summary>The member as text (numbers and booleans as written); def when missing, null, or an object/array.</summary>
    public string Str(string key, string def)
    {
        JsonValue v = Member(key);
        if (v == null || !(v.node is System.Text.Json.Nodes.JsonValue s)) return def;
        return s.GetValueKind() == JsonValueKind.String ? s.GetValue<string>() : s.ToJsonString();
    }

    /// <summary>The member as a whole number; def when missing or not a number.</summary>
    public long Long(string key, long def)
    {
        JsonValue v = Member(key);
        if (v == null || !(v.node is System.Text.Json.Nodes.JsonValue s)) return def;
        if (s.GetValueKind() == JsonValueKind.Number)
        {
            long l;
            if (s.TryGetValue(out l)) return l;
            double d;
            if (s.TryGetValue(out d)) return (long)d;
        }
        if (s.GetValueKind() == JsonValueKind.String)
        {
            long l;
            if (long.TryParse(s.GetValue<string>(), out l)) return l;
        }
        return def;
    }

    /// <summary>The string items of an array member; empty when missing. Non-string items are skipped.</summary>
    public List<string> StringArray(string key)
    {
        List<string> list = new List<string>();
        JsonValue v = Member(key);
        if (v == null || !(v.node is JsonArray a)) return list;
        for (int i = 0; i < a.Count; i++)
        {
            if (a[i] is System.Text.Json.Nodes.JsonValue s && s.GetValueKind() == JsonValueKind.String) list.Add(s.GetValue<string>());
        }
        return list;
    }
}
