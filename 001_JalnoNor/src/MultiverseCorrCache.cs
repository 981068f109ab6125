using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Correspondence maps of the Multiverse brush, one per target sub-mesh: per texel the UV on the foreign
/// reference mesh it maps to. An entry remembers the sub-mesh's vertex count when it was baked; once the
/// target changes (re-import, hidden or removed sub-mesh) the cache reports itself stale.
/// </summary>
public class MultiverseCorrCache : MonoBehaviour
{
    /// <summary>Why the cache is stale; empty when it is valid.</summary>
    public string staleReason = "";

    class Entry
    {
        public Texture2D map;
        public int vertexCount;
    }

    readonly Dictionary<PaintManager, Entry> entries = new Dictionary<PaintManager, Entry>();

    /// <summary>Stores the map baked for <paramref name="pm"/> (the cache owns it).</summary>
    public void Store(PaintManager pm, Texture2D map)
    {
        if (pm == null || map == null) return;
        Entry e;
        if (entries.TryGetValue(pm, out e) && e.map != null && e.map != map) Destroy(e.map);
        Mesh mesh = PaintEngine.GetPaintManagerMesh(pm);
        entries[pm] = new Entry { map = map, vertexCount = mesh != null ? mesh.vertexCount : 0 };
        staleReason = "";
    }

    /// <summary>The map of a sub-mesh, or null when none is cached or the cache is stale.</summary>
    public Texture GetOrNull(PaintManager pm)
    {
        Entry e;
        if (pm == null || IsStale() || !entries.TryGetValue(pm, out e)) return null;
        return e.map;
    }

    public bool IsStale()
    {
        return !string.IsNullOrEmpty(staleReason);
    }

    /// <summary>Marks the cache stale when a cached target left the paint engine or its mesh changed.</summary>
    public void ValidateAgainst(PaintEngine engine)
    {
        if (engine == null) return;
        foreach (KeyValuePair<PaintManager, Entry> kv in entries)
        {
            if (kv.Key == null || !engine.activePaintManagers.Contains(kv.Key))
            {
                staleReason = "The model changed since the correspondence was baked";
                return;
            }
            Mesh mesh = PaintEngine.GetPaintManagerMesh(kv.Key);
            if (mesh == null || mesh.vertexCount != kv.Value.vertexCount)
            {
                staleReason = "The mesh changed since the correspondence was baked";
                return;
            }
        }
    }

    void OnDestroy()
    {
        foreach (Entry e in entries.Values) if (e.map != null) Destroy(e.map);
        entries.Clear();
    }
}
