// Stand-in for the Unity engine (UnityEngine.Resources, TextAsset, Font): assets read from a Resources folder on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>Text or binary file contents loaded as an asset.</summary>
    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            _bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        internal TextAsset(byte[] bytes)
        {
            _bytes = bytes ?? Array.Empty<byte>();
        }

        public string text => Encoding.UTF8.GetString(_bytes).TrimStart('\uFEFF');
        public byte[] bytes => (byte[])_bytes.Clone();

        public override string ToString() => text;
    }

    /// <summary>A font asset (no glyphs are rasterized; the file path is kept).</summary>
    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        /// <summary>The font file this asset was loaded from, if any.</summary>
        internal string FilePath { get; set; }
    }

    /// <summary>Loads assets from the Resources folder: UNITY_RESOURCES_PATH, else AppContext.BaseDirectory/Resources.</summary>
    public static class Resources
    {
        private static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".psd", ".gif", ".hdr" };
        private static readonly string[] FontExt = { ".ttf", ".otf", ".ttc" };
        private static readonly Dictionary<string, Object> Cache = new Dictionary<string, Object>();

        /// <summary>The folder Resources paths are relative to, or null when there is none.</summary>
        internal static string Root
        {
            get
            {
                // Unity loads Resources assets from data built into the player. This stub reads
                // loose files from the folder named by UNITY_RESOURCES_PATH, or else from a
                // Resources folder next to the app. When neither exists, every Load returns null.
                string env = Environment.GetEnvironmentVariable("UNITY_RESOURCES_PATH");
                if (!string.IsNullOrEmpty(env))
                {
                    return env;
                }
                string dir = Path.Combine(AppContext.BaseDirectory, "Resources");
                return Directory.Exists(dir) ? dir : null;
            }
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        /// <summary>The asset at path (without extension) as the given type, or null when missing or not readable as that type.</summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            string root = Root;
            if (root == null || string.IsNullOrEmpty(path))
            {
                return null;
            }
            string rel = path.Replace('\\', '/').Trim('/');
            string dir = Path.Combine(root, Path.GetDirectoryName(rel) ?? string.Empty);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string stem = Path.GetFileName(rel);
            foreach (string file in Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal))
            {
                Object asset = LoadFile(file, systemTypeInstance);
                if (asset is object)
                {
                    return asset;
                }
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).OfType<T>().ToArray();

        /// <summary>Every asset of the type in the folder at path (and its subfolders).</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string root = Root;
            string dir = root == null ? null : Path.Combine(root, (path ?? string.Empty).Replace('\\', '/').Trim('/'));
            if (dir == null || !Directory.Exists(dir))
            {
                return Array.Empty<Object>();
            }
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".meta")).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => LoadFile(f, systemTypeInstance)).Where(o => o is object).ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        /// <summary>Forgets a loaded asset so the next Load reads the file again.</summary>
        public static void UnloadAsset(Object assetToUnload)
        {
            // Only the cache entry is dropped, so the object stays usable and a later Load builds
            // a new one from disk. Unity instead frees the asset's memory.
            foreach (string key in Cache.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).Select(kv => kv.Key).ToList())
            {
                Cache.Remove(key);
            }
        }

        private static Object LoadFile(string file, Type type)
        {
            string key = type.FullName + "|" + Path.GetFullPath(file);
            if (Cache.TryGetValue(key, out Object cached) && cached)
            {
                return cached;
            }
            Object asset = Read(file, type);
            if (asset is object)
            {
                if (!(asset is Shader))
                {
                    asset.name = Path.GetFileNameWithoutExtension(file);
                }
                Cache[key] = asset;
            }
            return asset;
        }

        private static Object Read(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ImageExt.Contains(ext) && type.IsAssignableFrom(typeof(Texture2D)))
            {
                var tex = new Texture2D(2, 2);
                return tex.LoadImage(File.ReadAllBytes(file)) ? tex : null;
            }
            if (FontExt.Contains(ext) && type.IsAssignableFrom(typeof(Font)))
            {
                // The font keeps only its file path and has no glyph or metric data, unlike a font
                // imported by Unity.
                return new Font { FilePath = file };
            }
            if (ext == ".shader" && type.IsAssignableFrom(typeof(Shader)))
            {
                Match m = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
                return m.Success ? Shader.Find(m.Groups[1].Value) : null;
            }
            MethodInfo loader = type.GetMethod("LoadFromFile", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (loader != null && typeof(Object).IsAssignableFrom(loader.ReturnType))
            {
                return loader.Invoke(null, new object[] { file }) as Object;
            }
            // Any file that is not an image or a font loads as a TextAsset. Unity imports only
            // recognized text and binary extensions as TextAsset.
            if (type.IsAssignableFrom(typeof(TextAsset)) && !ImageExt.Contains(ext) && !FontExt.Contains(ext))
            {
                return new TextAsset(File.ReadAllBytes(file));
            }
            return null;
        }
    }
}
