using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Loads a whole texture set: the user picks the albedo, and every map beside it whose name
    /// shares the albedo's stem (normal, roughness/gloss, metallic, AO, height, opacity) goes into
    /// its own channel of the selected submesh.
    /// </summary>
    public class ChannelMapSetLoader : MonoBehaviour
    {
        [Tooltip("Loads each file into its channel.")]
        public ChannelMapFileLoader fileLoader;
        [Tooltip("Classifies map files by their name suffix.")]
        public MegascansSuffixMap suffixMap;

        /// <summary>Asks for the albedo of a set and loads the set; returns how many maps went on.</summary>
        public int ChooseAndLoadSet()
        {
            var items = NativeDialogs.OpenFilePanel("Load PBR Set (pick the albedo)", ImageDialogFolder.Start(), ImageFileExtensions.Filters(), false);
            if (items == null || items.Count == 0 || !items[0].HasData) return 0;
            return LoadSet(items[0].Name);
        }

        int LoadSet(string albedoPath)
        {
            if (fileLoader == null) fileLoader = FindObjectOfType<ChannelMapFileLoader>();
            if (suffixMap == null) suffixMap = FindObjectOfType<MegascansSuffixMap>();
            if (fileLoader == null || suffixMap == null) { Debug.LogWarning("[ChannelMapSetLoader] loader or suffix table not wired."); return 0; }
            MegascansMapMatch picked = suffixMap.Match(albedoPath);
            string name = Path.GetFileNameWithoutExtension(albedoPath);
            string stem = picked.matched && name.Length > picked.suffix.Length
                ? name.Substring(0, name.Length - picked.suffix.Length).TrimEnd('_', '-', ' ', '.')
                : name;
            int loaded = 0;
            var done = new HashSet<PaintChannel>();
            foreach (string file in ImageFileExtensions.FilesIn(Path.GetDirectoryName(albedoPath) ?? ""))
            {
                if (!Path.GetFileName(file).StartsWith(stem, System.StringComparison.OrdinalIgnoreCase)) continue;
                MegascansMapMatch m = Path.GetFullPath(file) == Path.GetFullPath(albedoPath) ? null : suffixMap.Match(file);
                PaintChannel ch = m == null ? PaintChannel.Albedo : m.channel;
                if (m != null && (!m.matched || m.packed)) continue;
                if (!done.Add(ch)) continue;
                if (fileLoader.LoadFile(file, ch, m != null && m.invert, m != null && m.flipGreen)) loaded++;
            }
            if (!done.Contains(PaintChannel.Albedo) && fileLoader.LoadFile(albedoPath, PaintChannel.Albedo, false, false)) loaded++;
            Debug.Log("[ChannelMapSetLoader] set '" + stem + "': " + loaded + " map(s) loaded.");
            return loaded;
        }
    }
}
