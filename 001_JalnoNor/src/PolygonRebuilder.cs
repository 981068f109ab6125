using System.Collections.Generic;

/// <summary>
/// Turns triangles back into the polygons they were cut from: each polygon of n corners owns
/// the next n - 2 triangles, and its corner ring is the loop of their edges used only once.
/// </summary>
public static class PolygonRebuilder
{
    /// <summary>
    /// Returns the polygons' corners back to back (sizes in outSizes), or null when sizes do not
    /// cover tris. A polygon whose triangles do not close into one simple loop is written as its
    /// triangles, counted in splitFaces.
    /// </summary>
    public static int[] Rebuild(int[] tris, int[] sizes, out int[] outSizes, out int splitFaces)
    {
        outSizes = null;
        splitFaces = 0;
        if (tris == null || sizes == null) return null;
        int needed = 0;
        foreach (int n in sizes)
        {
            if (n < 3) return null;
            needed += (n - 2) * 3;
        }
        if (needed != tris.Length) return null;

        var corners = new List<int>(tris.Length);
        var counts = new List<int>(sizes.Length);
        int cursor = 0;
        foreach (int n in sizes)
        {
            int count = (n - 2) * 3;
            List<int> ring = n == 3 ? null : Ring(tris, cursor, count, n);
            if (n == 3 || ring == null)
            {
                if (n > 3) splitFaces++;
                for (int i = 0; i < count; i++) corners.Add(tris[cursor + i]);
                for (int i = 0; i < count / 3; i++) counts.Add(3);
            }
            else
            {
                corners.AddRange(ring);
                counts.Add(n);
            }
            cursor += count;
        }
        outSizes = counts.ToArray();
        return corners.ToArray();
    }

    /// <summary>The boundary loop of the triangles in the winding of the first one, or null.</summary>
    private static List<int> Ring(int[] tris, int start, int count, int n)
    {
        var directed = new Dictionary<long, int>();
        for (int i = 0; i < count; i += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = tris[start + i + k], b = tris[start + i + (k + 1) % 3];
                if (a == b) return null;
                long key = Key(a, b);
                if (directed.ContainsKey(key)) return null;
                directed[key] = a;
            }
        }
        var next = new Dictionary<int, int>();
        foreach (KeyValuePair<long, int> e in directed)
        {
            int a = e.Value, b = (int)(e.Key & 0xffffffffL);
            if (directed.ContainsKey(Key(b, a))) continue;
            if (next.ContainsKey(a)) return null;
            next[a] = b;
        }
        if (next.Count != n) return null;
        int first = tris[start];
        if (!next.ContainsKey(first)) return null;
        var ring = new List<int>(n);
        int v = first;
        do
        {
            ring.Add(v);
            if (!next.TryGetValue(v, out v) || ring.Count > n) return null;
        }
        while (v != first);
        return ring.Count == n ? ring : null;
    }

    private static long Key(int a, int b) => ((long)a << 32) | (uint)b;
}
