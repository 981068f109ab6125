using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Everything a downloaded material becomes once it is ready to use: one texture per channel.
///
/// <para>
/// A plain container - nothing here touches the filesystem or decodes anything. The textures
/// are constructed by ImageFileLoader inside OnlineMaterialDownloader.
/// </para>
/// </summary>
[System.Serializable]
public class OnlineMaterialSet
{
    public OnlineAsset asset;
    public string resolution = "";

    /// <summary>One texture per channel actually present. Missing channels are simply absent.</summary>
    public Dictionary<JalnoNor.PBR.PaintChannel, Texture2D> maps = new Dictionary<JalnoNor.PBR.PaintChannel, Texture2D>();

    public bool Has(JalnoNor.PBR.PaintChannel ch)
    {
        // A key holding a destroyed or null texture does not count as present.
        return maps != null && maps.ContainsKey(ch) && maps[ch] != null;
    }

    public Texture2D Map(JalnoNor.PBR.PaintChannel ch)
    {
        if (maps == null) return null;
        return maps.TryGetValue(ch, out Texture2D t) ? t : null;
    }

    public void Add(JalnoNor.PBR.PaintChannel ch, Texture2D tex)
    {
        // A null texture is ignored and never clears an existing channel.
        if (tex == null) return;

        if (maps == null) maps = new Dictionary<JalnoNor.PBR.PaintChannel, Texture2D>();

        // Replacing a channel must release the one it replaces, or retrying a single map leaks its GPU memory.
        if (maps.TryGetValue(ch, out Texture2D old) && old != null && old != tex)
            DestroyTexture(old);

        // Stored after the old one is gone, so the dictionary never holds a destroyed texture it
        // still owns.
        maps[ch] = tex;
    }

    public int Count
    {
        get
        {
            if (maps == null) return 0;
            int n = 0;
            // Counts non-null textures only, matching Has.
            foreach (KeyValuePair<JalnoNor.PBR.PaintChannel, Texture2D> kv in maps) if (kv.Value != null) n++;
            return n;
        }
    }

    /// <summary>Destroys every texture. Call when a download is abandoned part way, or when the panel is discarded.</summary>
    public void DestroyAll()
    {
        if (maps == null) return;
        foreach (KeyValuePair<JalnoNor.PBR.PaintChannel, Texture2D> kv in maps) DestroyTexture(kv.Value);
        // Cleared after destroying so no destroyed texture stays reachable from the set.
        maps.Clear();
    }

    private static void DestroyTexture(Texture2D t)
    {
        if (t == null) return;

        // Destroy is deferred in play mode; DestroyImmediate is needed in the editor, where
        // Destroy is not allowed.
        if (Application.isPlaying) Object.Destroy(t);
        else Object.DestroyImmediate(t);
    }
}
