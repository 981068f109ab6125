// Stand-in for the Unity engine (UnityEngine.PlayerPrefs): key/value settings kept in prefs.json under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Persistent settings; every change is written to disk at once so a restart reads it back.</summary>
    public static class PlayerPrefs
    {
        private static readonly object Gate = new object();
        private static Dictionary<string, object> values = new Dictionary<string, object>();
        private static string loadedFrom;

        /// <summary>File the settings live in.</summary>
        public static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? string.Empty);
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => GetString(key, string.Empty);
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public static bool HasKey(string key)
        {
            lock (Gate)
            {
                EnsureLoaded();
                return values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (Gate)
            {
                EnsureLoaded();
                if (values.Remove(key))
                {
                    Write();
                }
            }
        }

        public static void DeleteAll()
        {
            lock (Gate)
            {
                EnsureLoaded();
                values.Clear();
                Write();
            }
        }

        public static void Save()
        {
            lock (Gate)
            {
                EnsureLoaded();
                Write();
            }
        }

        private static void Set(string key, object value)
        {
            lock (Gate)
            {
                EnsureLoaded();
                values[key] = value;
                // Each Set rewrites the whole of prefs.json at once, through a temporary file that
                // then replaces it. Unity instead keeps changes in memory and writes them only
                // when Save is called or the application quits.
                Write();
            }
        }

        /// <summary>Stored value when it has type T (as Unity: a key stored as another type gives the default).</summary>
        private static T Get<T>(string key, T defaultValue)
        {
            lock (Gate)
            {
                EnsureLoaded();
                return values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
            }
        }

        /// <summary>Loads the file on first use and again whenever persistentDataPath points elsewhere.</summary>
        private static void EnsureLoaded()
        {
            string path = FilePath;
            if (path == loadedFrom)
            {
                return;
            }
            loadedFrom = path;
            values = new Dictionary<string, object>();
            if (!File.Exists(path))
            {
                return;
            }
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    string type = p.Value.GetProperty("type").GetString();
                    JsonElement v = p.Value.GetProperty("value");
                    if (type == "int")
                    {
                        values[p.Name] = v.GetInt32();
                    }
                    else if (type == "float")
                    {
                        values[p.Name] = float.Parse(v.GetString(), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        values[p.Name] = v.GetString();
                    }
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is KeyNotFoundException || e is FormatException || e is InvalidOperationException)
            {
                Console.Error.WriteLine("[PlayerPrefs] Could not read " + path + ": " + e.Message);
            }
        }

        private static void Write()
        {
            string path = loadedFrom;
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (KeyValuePair<string, object> kv in values)
                {
                    w.WriteStartObject(kv.Key);
                    switch (kv.Value)
                    {
                        case int i:
                            w.WriteString("type", "int");
                            w.WriteNumber("value", i);
                            break;
                        case float f:
                            w.WriteString("type", "float");
                            w.WriteString("value", f.ToString("R", CultureInfo.InvariantCulture));
                            break;
                        default:
                            w.WriteString("type", "string");
                            w.WriteString("value", (string)kv.Value);
                            break;
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, stream.ToArray());
            File.Move(tmp, path, true);
        }
    }
}
