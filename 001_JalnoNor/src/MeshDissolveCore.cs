using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Triangle-set operations over a mesh's welded connectivity, used to dissolve painted triangles
/// into flat patches: face normals, edge neighbours, gap closing, angle-limited flood and islands.
/// Triangles are the global (all-submesh) indices of MeshConnectivity.Components.
/// </summary>
public static class MeshDissolveCore
{
    /// <summary>Per-triangle data built once per mesh.</summary>
    public class Topology
    {
        public MeshConnectivity.Components c;
        /// <summary>Global triangle index per submesh and local triangle.</summary>
        public int[][] globalOf;
        /// <summary>Unit face normal per global triangle.</summary>
        public Vector3[] normal;
        /// <summary>Area per global triangle.</summary>
        public float[] area;
        /// <summary>Edge neighbours (welded) per global triangle.</summary>
        public int[][] neighbours;
    }

    public static Topology BuildTopology(MeshConnectivity.Components c)
    {
        int n = c.globalCount;
        var topo = new Topology { c = c, normal = new Vector3[n], area = new float[n], neighbours = new int[n][] };
        topo.globalOf = new int[c.subTris.Length][];
        for (int s = 0; s < c.subTris.Length; s++) topo.globalOf[s] = new int[c.subTris[s] == null ? 0 : c.subTris[s].Length / 3];
        var edgeTris = new Dictionary<long, List<int>>();
        var weld = new int[3];
        for (int g = 0; g < n; g++)
        {
            topo.globalOf[c.globalSub[g]][c.globalLocal[g]] = g;
            Vector3 a = Corner(topo, g, 0), b = Corner(topo, g, 1), d = Corner(topo, g, 2);
            Vector3 cross = Vector3.Cross(b - a, d - a);
            topo.area[g] = cross.magnitude * 0.5f;
            topo.normal[g] = cross.normalized;
            for (int k = 0; k < 3; k++) weld[k] = c.WeldOf(Corner(topo, g, k));
            for (int k = 0; k < 3; k++)
            {
                int wa = weld[k], wb = weld[(k + 1) % 3];
                if (wa < 0 || wb < 0 || wa == wb) continue;
                long key = wa < wb ? ((long)wa << 32) | (uint)wb : ((long)wb << 32) | (uint)wa;
                if (!edgeTris.TryGetValue(key, out List<int> list)) edgeTris.Add(key, list = new List<int>(2));
                list.Add(g);
            }
        }
        var lists = new List<int>[n];
        foreach (List<int> list in edgeTris.Values)
        {
            foreach (int x in list)
            {
                foreach (int y in list)
                {
                    if (x == y) continue;
                    List<int> own = lists[x] ?? (lists[x] = new List<int>(3));
                    if (!own.Contains(y)) own.Add(y);
                }
            }
        }
        for (int g = 0; g < n; g++) topo.neighbours[g] = lists[g] != null ? lists[g].ToArray() : new int[0];
        return topo;
    }

    /// <summary>Corner k (0..2) of global triangle t, in mesh space.</summary>
    public static Vector3 Corner(Topology topo, int t, int k)
    {
        MeshConnectivity.Components c = topo.c;
        return c.verts[c.subTris[c.globalSub[t]][c.globalLocal[t] * 3 + k]];
    }

    /// <summary>Area-weighted mean normal of the set (up when empty).</summary>
    public static Vector3 RegionNormal(Topology topo, HashSet<int> set)
    {
        Vector3 sum = Vector3.zero;
        foreach (int t in set) sum += topo.normal[t] * topo.area[t];
        return sum.sqrMagnitude > 1e-20f ? sum.normalized : Vector3.up;
    }

    /// <summary>Area-weighted mean of the set's triangle centroids.</summary>
    public static Vector3 RegionCentre(Topology topo, HashSet<int> set)
    {
        Vector3 sum = Vector3.zero;
        float weight = 0f;
        foreach (int t in set)
        {
            float w = Mathf.Max(topo.area[t], 1e-12f);
            sum += (Corner(topo, t, 0) + Corner(topo, t, 1) + Corner(topo, t, 2)) / 3f * w;
            weight += w;
        }
        return weight > 0f ? sum / weight : Vector3.zero;
    }

    /// <summary>
    /// The set plus, over the given number of passes, every outside triangle with two or more
    /// neighbours in it that faces within maxAngleDegrees of normal (fills the holes a brush leaves).
    /// </summary>
    public static HashSet<int> CloseGaps(Topology topo, HashSet<int> set, int passes, Vector3 normal, float maxAngleDegrees)
    {
        var result = new HashSet<int>(set);
        float cos = Mathf.Cos(Mathf.Clamp(maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
        var added = new List<int>();
        for (int pass = 0; pass < passes; pass++)
        {
            added.Clear();
            foreach (int t in result)
            {
                foreach (int nb in topo.neighbours[t])
                {
                    if (result.Contains(nb) || added.Contains(nb) || Vector3.Dot(topo.normal[nb], normal) < cos) continue;
                    int inside = 0;
                    foreach (int x in topo.neighbours[nb]) if (result.Contains(x)) inside++;
                    if (inside >= 2) added.Add(nb);
                }
            }
            if (added.Count == 0) break;
            result.UnionWith(added);
        }
        return result;
    }

    /// <summary>
    /// Grows from seeds across edges, skipping blocked triangles; a triangle joins when it is within
    /// floodAngleDegrees of normal and within stepAngleDegrees of the triangle it is reached from.
    /// Returns the seeds and everything reached.
    /// </summary>
    public static HashSet<int> Flood(Topology topo, HashSet<int> seeds, HashSet<int> blocked, Vector3 normal, float floodAngleDegrees, float stepAngleDegrees)
    {
        float cosFlood = Mathf.Cos(Mathf.Clamp(floodAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
        float cosStep = Mathf.Cos(Mathf.Clamp(stepAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
        var result = new HashSet<int>(seeds);
        var queue = new Queue<int>(seeds);
        while (queue.Count > 0)
        {
            int t = queue.Dequeue();
            foreach (int nb in topo.neighbours[t])
            {
                if (result.Contains(nb) || (blocked != null && blocked.Contains(nb))) continue;
                if (Vector3.Dot(topo.normal[nb], normal) < cosFlood || Vector3.Dot(topo.normal[nb], topo.normal[t]) < cosStep) continue;
                result.Add(nb);
                queue.Enqueue(nb);
            }
        }
        return result;
    }

    /// <summary>The edge-connected pieces of the set.</summary>
    public static List<HashSet<int>> Islands(Topology topo, HashSet<int> set)
    {
        var islands = new List<HashSet<int>>();
        var seen = new HashSet<int>();
        foreach (int start in set)
        {
            if (!seen.Add(start)) continue;
            var island = new HashSet<int> { start };
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                foreach (int nb in topo.neighbours[queue.Dequeue()])
                {
                    if (!set.Contains(nb) || !seen.Add(nb)) continue;
                    island.Add(nb);
                    queue.Enqueue(nb);
                }
            }
            islands.Add(island);
        }
        return islands;
    }

    /// <summary>
    /// The outline of the set: its loops of welded edges used by one member only, each in
    /// winding order as mesh-space points, longest first.
    /// </summary>
    public static List<List<Vector3>> BoundaryLoops(Topology topo, HashSet<int> set)
    {
        var next = new Dictionary<int, int>();
        var pos = new Dictionary<int, Vector3>();
        var directed = new HashSet<long>();
        foreach (int t in set)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = topo.c.WeldOf(Corner(topo, t, k)), b = topo.c.WeldOf(Corner(topo, t, (k + 1) % 3));
                if (a != b) directed.Add(((long)a << 32) | (uint)b);
            }
        }
        foreach (int t in set)
        {
            for (int k = 0; k < 3; k++)
            {
                Vector3 pa = Corner(topo, t, k), pb = Corner(topo, t, (k + 1) % 3);
                int a = topo.c.WeldOf(pa), b = topo.c.WeldOf(pb);
                if (a == b || directed.Contains(((long)b << 32) | (uint)a)) continue;
                next[a] = b;
                pos[a] = pa;
            }
        }
        var loops = new List<List<Vector3>>();
        var used = new HashSet<int>();
        foreach (int start in next.Keys)
        {
            if (used.Contains(start)) continue;
            var loop = new List<Vector3>();
            int v = start;
            while (used.Add(v) && next.ContainsKey(v))
            {
                loop.Add(pos[v]);
                v = next[v];
            }
            if (loop.Count >= 3) loops.Add(loop);
        }
        loops.Sort((x, y) => y.Count.CompareTo(x.Count));
        return loops;
    }
}
