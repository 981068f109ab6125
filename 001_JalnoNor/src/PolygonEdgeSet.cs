using System.Collections.Generic;

/// <summary>
/// The edges of an imported mesh's original polygons (quads, n-gons) per submesh, as undirected
/// vertex-index pairs, recorded before triangulation adds its diagonals.
/// </summary>
public class PolygonEdgeSet
{
    private readonly List<HashSet<long>> submeshEdges = new List<HashSet<long>>();
    private int quadCount;
    private int ngonCount;

    /// <summary>Polygons counted with CountPolygon.</summary>
    public int polygonCount { get; private set; }

    /// <summary>Grows the per-submesh lists to at least count.</summary>
    public void EnsureSubmeshCount(int count)
    {
        while (submeshEdges.Count < count) submeshEdges.Add(new HashSet<long>());
    }

    /// <summary>Counts one source polygon of the given corner count.</summary>
    public void CountPolygon(int corners)
    {
        polygonCount++;
        if (corners == 4) quadCount++;
        else if (corners > 4) ngonCount++;
    }

    /// <summary>Records the edge a-b (either direction) on submesh; degenerate edges are ignored.</summary>
    public void AddEdge(int submesh, int a, int b)
    {
        if (a == b || submesh < 0) return;
        EnsureSubmeshCount(submesh + 1);
        submeshEdges[submesh].Add(Key(a, b));
    }

    /// <summary>Keeps only the submeshes listed, renumbered in list order (as the built mesh's submeshes).</summary>
    public void Compact(List<int> keptSubmeshes)
    {
        var kept = new List<HashSet<long>>(keptSubmeshes.Count);
        foreach (int s in keptSubmeshes) kept.Add(s >= 0 && s < submeshEdges.Count ? submeshEdges[s] : new HashSet<long>());
        submeshEdges.Clear();
        submeshEdges.AddRange(kept);
    }

    /// <summary>The edges of submesh as vertex pairs, flattened (a0, b0, a1, b1, ...).</summary>
    public int[] EdgesOf(int submesh)
    {
        if (submesh < 0 || submesh >= submeshEdges.Count) return new int[0];
        var flat = new int[submeshEdges[submesh].Count * 2];
        int i = 0;
        foreach (long key in submeshEdges[submesh])
        {
            flat[i++] = (int)(key >> 32);
            flat[i++] = (int)(key & 0xffffffffL);
        }
        return flat;
    }

    /// <summary>One-line summary for the import log.</summary>
    public string Describe()
    {
        int edges = 0;
        foreach (HashSet<long> s in submeshEdges) edges += s.Count;
        return polygonCount + " polygons (" + quadCount + " quads, " + ngonCount + " n-gons), " + edges
            + " polygon edges over " + submeshEdges.Count + " submesh(es)";
    }

    private static long Key(int a, int b)
    {
        if (a > b) { int t = a; a = b; b = t; }
        return ((long)a << 32) | (uint)b;
    }
}
