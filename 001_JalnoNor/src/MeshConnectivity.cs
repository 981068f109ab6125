/*
 * Welds vertices either by exact position or by a rounded grid of cell size weldEpsilon, then
 * gives every triangle of every sub-mesh one global index in sub-mesh order. Build groups those
 * triangles into connected components with a union-find over shared welded edges or shared welded
 * vertices. Build must run first: it fills the Components object whose weld maps, flat index
 * arrays and triangle lookup are then read by FindTriangle and AngleLimitedRegion.
 * AngleLimitedRegion floods outward from a seed triangle across welded edges, keeping neighbours
 * whose normals stay close to the seed's.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MeshConnectivity
{
    // Sub-mesh agnostic connectivity over one or many sub-meshes. Shared geometry is welded by
    // position alone, so connected components can cross the seams between sub-meshes.
    // One shared indexing is produced so a vertex index, a weld ID and a flood-fill tag all agree.
    public class Components
    {
        /// <summary>
        /// Count of whole triangles over all non-null sub-meshes; globalSub and globalLocal map
        /// each global index back to its sub-mesh and its triangle within that sub-mesh.
        /// </summary>
        public int globalCount;
        public int[] globalSub;
        public int[] globalLocal;
        /// <summary>
        /// Dense component labels 0..componentCount-1, numbered in order of first appearance by
        /// global index.
        /// </summary>
        public int[] labelByGlobal;
        public int componentCount;

        public UnityEngine.Vector3[] verts;
        public int[][] subTris;

        /// <summary>
        /// Only the map matching this flag is filled by Build, so WeldOf must consult the same one.
        /// </summary>
        public bool exactWeld;
        public float weldEpsilon;
        public Dictionary<Vector3, int> exactWeldMap;
        public Dictionary<(int, int, int), int> quantWeldMap;
        /// <summary>
        /// Keyed by sorted weld IDs, so corner order and winding do not matter; when two triangles
        /// share all three welds, the later global index wins.
        /// </summary>
        public Dictionary<(int, int, int), int> triLookup;

        // Weld ID for a point, or -1 if that point is not part of this mesh.
        public int WeldOf(Vector3 p)
        {
            if (exactWeld)
            {
                return exactWeldMap.TryGetValue(p, out int id) ? id : -1;
            }
            // Points in the same rounded cell share an ID: with eps 0.01, x = 0.004 rounds to 0
            // but x = 0.006 rounds to 1, so two close points straddling a rounding boundary do not
            // weld.
            return quantWeldMap.TryGetValue(MeshConnectivity.QuantCoord(p, weldEpsilon), out int qid) ? qid : -1;
        }

        // Exact 3-corner match first. Falls back to centroid distance when no exact match is found.
        public int FindTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            int ia = WeldOf(a), ib = WeldOf(b), ic = WeldOf(c);
            // The direct lookup is tried only when all three corners resolve to weld IDs.
            if (ia >= 0 && ib >= 0 && ic >= 0 && triLookup.TryGetValue(MeshConnectivity.SortTriple(ia, ib, ic), out int direct))
            {
                return direct;
            }
            return FindNearestTriangle((a + b + c) / 3f);
        }

        // Brute-force centroid-distance fallback.
        int FindNearestTriangle(Vector3 centroid)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            // Counts triangles in the same order and with the same null skipping as Build, so
            // offset equals the global index.
            int offset = 0;
            for (int s = 0; s < subTris.Length; s++)
            {
                int[] tris = subTris[s];
                if (tris == null) continue;
                for (int t = 0; t < tris.Length; t += 3)
                {
                    float d = ((verts[tris[t]] + verts[tris[t + 1]] + verts[tris[t + 2]]) / 3f - centroid).sqrMagnitude;
                    // Strict comparison keeps the earliest triangle on ties; best stays -1 only
                    // when there are no triangles.
                    if (d < bestDist) { bestDist = d; best = offset; }
                    offset++;
                }
            }
            return best;
        }
    }

    public static Components Build(Vector3[] verts, int[][] subTris, float weldEpsilon, bool connectByEdge)
    {
        var c = new Components
        {
            verts = verts,
            subTris = subTris,
            weldEpsilon = weldEpsilon,
            exactWeld = weldEpsilon <= 0f
        };

        // Null input yields an empty result with globalCount and componentCount both zero.
        if (verts == null || subTris == null)
        {
            c.globalSub = new int[0];
            c.globalLocal = new int[0];
            c.labelByGlobal = new int[0];
            c.triLookup = new Dictionary<(int, int, int), int>();
            return c;
        }

        // Maps each raw vertex index to a weld ID; IDs are dense and assigned in first-seen order
        // because each new ID is the map's current Count.
        int[] pointWeld = new int[verts.Length];
        if (c.exactWeld)
        {
            c.exactWeldMap = new Dictionary<Vector3, int>();
            for (int i = 0; i < verts.Length; i++)
            {
                if (!c.exactWeldMap.TryGetValue(verts[i], out int id))
                {
                    id = c.exactWeldMap.Count;
                    c.exactWeldMap[verts[i]] = id;
                }
                pointWeld[i] = id;
            }
        }
        else
        {
            c.quantWeldMap = new Dictionary<(int, int, int), int>();
            for (int i = 0; i < verts.Length; i++)
            {
                var q = QuantCoord(verts[i], weldEpsilon);
                if (!c.quantWeldMap.TryGetValue(q, out int id))
                {
                    id = c.quantWeldMap.Count;
                    c.quantWeldMap[q] = id;
                }
                pointWeld[i] = id;
            }
        }

        // Integer division drops any trailing indices that do not form a whole triangle.
        int total = 0;
        for (int s = 0; s < subTris.Length; s++)
        {
            if (subTris[s] != null) total += subTris[s].Length / 3;
        }

        c.globalCount = total;
        c.globalSub = new int[total];
        c.globalLocal = new int[total];
        var gA = new int[total];
        var gB = new int[total];
        var gC = new int[total];
        c.triLookup = new Dictionary<(int, int, int), int>();

        int g = 0;
        for (int s = 0; s < subTris.Length; s++)
        {
            var tris = subTris[s];
            if (tris == null) continue;
            int tc = tris.Length / 3;
            for (int t = 0; t < tc; t++)
            {
                int wa = pointWeld[tris[t * 3]];
                int wb = pointWeld[tris[t * 3 + 1]];
                int wc = pointWeld[tris[t * 3 + 2]];
                c.globalSub[g] = s;
                c.globalLocal[g] = t;
                gA[g] = wa;
                gB[g] = wb;
                gC[g] = wc;
                c.triLookup[SortTriple(wa, wb, wc)] = g;
                g++;
            }
        }

        // Union-find over triangles, each starting as its own root.
        var parent = new int[total];
        for (int i = 0; i < total; i++) parent[i] = i;

        // Edge mode joins triangles only when they share two welded corners; vertex mode joins
        // them on one, so two triangles touching at a single tip form one component in vertex mode
        // and two in edge mode.
        if (connectByEdge)
        {
            // Each later triangle on an edge is unioned with the first one seen, so three
            // triangles on one edge all end up joined.
            var firstByEdge = new Dictionary<(int, int), int>();
            for (int i = 0; i < total; i++)
            {
                AddEdge(firstByEdge, parent, gA[i], gB[i], i);
                AddEdge(firstByEdge, parent, gB[i], gC[i], i);
                AddEdge(firstByEdge, parent, gC[i], gA[i], i);
            }
        }
        else
        {
            var firstByVertex = new Dictionary<int, int>();
            for (int i = 0; i < total; i++)
            {
                AddVert(firstByVertex, parent, gA[i], i);
                AddVert(firstByVertex, parent, gB[i], i);
                AddVert(firstByVertex, parent, gC[i], i);
            }
        }

        // Roots are renumbered densely: roots 5, 5, 2 for triangles 0, 1, 2 become labels 0, 0, 1.
        c.labelByGlobal = new int[total];
        var remap = new Dictionary<int, int>();
        int next = 0;
        for (int i = 0; i < total; i++)
        {
            int r = Find(parent, i);
            if (!remap.TryGetValue(r, out int label))
            {
                label = next++;
                remap[r] = label;
            }
            c.labelByGlobal[i] = label;
        }
        c.componentCount = next;

        return c;
    }

    static void AddEdge(Dictionary<(int, int), int> first, int[] parent, int u, int v, int tri)
    {
        // An edge collapsed by welding is skipped, so a triangle whose corners all weld together
        // has no edges and stays alone in edge mode.
        if (u == v) return;
        // Ordering the key makes (3,7) and (7,3) the same edge.
        var key = u < v ? (u, v) : (v, u);
        if (first.TryGetValue(key, out int existing)) Union(parent, tri, existing);
        else first[key] = tri;
    }

    static void AddVert(Dictionary<int, int> first, int[] parent, int w, int tri)
    {
        if (first.TryGetValue(w, out int existing)) Union(parent, tri, existing);
        else first[w] = tri;
    }

    static int Find(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving: each visited node is pointed at its grandparent, shortening later
            // searches.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }
        return i;
    }

    static void Union(int[] parent, int a, int b)
    {
        int ra = Find(parent, a);
        int rb = Find(parent, b);
        // No rank is kept; a's root is simply hung under b's root.
        if (ra != rb) parent[ra] = rb;
    }

    // Edge-adjacency flood fill from a seed triangle: the region grows across shared edges to
    // triangles whose normal lies within maxAngleCos of the seed's normal. seedGlobalTri is a
    // flat index over all sub-meshes.
    public static bool[] AngleLimitedRegion(Components c, int seedGlobalTri, float maxAngleCos)
    {
        if (c == null || c.globalCount == 0 || c.verts == null || c.subTris == null) return null;
        if (seedGlobalTri < 0 || seedGlobalTri >= c.globalCount) return null;

        int total = c.globalCount;
        Vector3[] verts = c.verts;
        var weldA = new int[total];
        var weldB = new int[total];
        var weldC = new int[total];
        Vector3[] normal = new Vector3[total];
        for (int g = 0; g < total; g++)
        {
            // Weld IDs are looked up again from positions; they match Build's because the maps
            // were filled from these same vertices.
            int[] sub = c.subTris[c.globalSub[g]];
            int baseIdx = c.globalLocal[g] * 3;
            int ia = sub[baseIdx], ib = sub[baseIdx + 1], ic = sub[baseIdx + 2];
            weldA[g] = c.WeldOf(verts[ia]); weldB[g] = c.WeldOf(verts[ib]); weldC[g] = c.WeldOf(verts[ic]);
            // The normal follows winding order; a degenerate triangle normalizes to the zero
            // vector, giving a dot product of 0, so it joins only when maxAngleCos is at most 0.
            normal[g] = Vector3.Cross(verts[ib] - verts[ia], verts[ic] - verts[ia]).normalized;
        }

        var edgeTris = new Dictionary<(int, int), List<int>>();
        for (int g = 0; g < total; g++)
        {
            AddEdgeTri(edgeTris, weldA[g], weldB[g], g);
            AddEdgeTri(edgeTris, weldB[g], weldC[g], g);
            AddEdgeTri(edgeTris, weldC[g], weldA[g], g);
        }

        // Every candidate is compared with the seed's normal, not its neighbour's, so the region
        // cannot drift around a gentle curve: with maxAngleCos = 0.866 (about 30°), nothing tilted
        // more than that from the seed is taken.
        Vector3 seedN = normal[seedGlobalTri];
        var region = new bool[total];
        // Marking before enqueueing ensures each triangle enters the queue at most once.
        region[seedGlobalTri] = true;
        var queue = new Queue<int>();
        queue.Enqueue(seedGlobalTri);

        while (queue.Count > 0)
        {
            int tri = queue.Dequeue();
            GrowAcrossEdge(edgeTris, region, normal, seedN, maxAngleCos, queue, weldA[tri], weldB[tri]);
            GrowAcrossEdge(edgeTris, region, normal, seedN, maxAngleCos, queue, weldB[tri], weldC[tri]);
            GrowAcrossEdge(edgeTris, region, normal, seedN, maxAngleCos, queue, weldC[tri], weldA[tri]);
        }
        return region;
    }

    static void AddEdgeTri(Dictionary<(int, int), List<int>> edgeTris, int u, int v, int tri)
    {
        if (u == v) return;
        var key = u < v ? (u, v) : (v, u);
        if (!edgeTris.TryGetValue(key, out var list))
        {
            // Capacity 2 fits the usual case of an edge shared by two triangles; non-manifold
            // edges simply grow the list.
            list = new List<int>(2);
            edgeTris[key] = list;
        }
        list.Add(tri);
    }

    // Grow across one edge of an already-region triangle to its unregioned, small-enough-angle
    // neighbour(s). Failing the angle threshold just means not crossing this edge.
    static void GrowAcrossEdge(Dictionary<(int, int), List<int>> edgeTris, bool[] region, Vector3[] normal,
        Vector3 seedN, float maxAngleCos, Queue<int> queue, int u, int v)
    {
        if (u == v) return;
        var key = u < v ? (u, v) : (v, u);
        if (!edgeTris.TryGetValue(key, out var list)) return;
        for (int k = 0; k < list.Count; k++)
        {
            int nt = list[k];
            if (region[nt]) continue;
            // An exactly equal dot product is accepted; a flipped neighbour with dot -1 passes
            // only when maxAngleCos is -1 or less.
            if (Vector3.Dot(seedN, normal[nt]) < maxAngleCos) continue;
            region[nt] = true;
            queue.Enqueue(nt);
        }
    }

    static (int, int, int) QuantCoord(Vector3 p, float eps)
    {
        // Called only when weldEpsilon is positive, because Build picks exact welding for zero or
        // negative values.
        float s = 1f / eps;
        return (Mathf.RoundToInt(p.x * s), Mathf.RoundToInt(p.y * s), Mathf.RoundToInt(p.z * s));
    }

    static (int, int, int) SortTriple(int a, int b, int c)
    {
        // Three compare-swaps sort any order: (5,2,3) becomes (2,5,3), then (2,3,5), and the last
        // check leaves it unchanged.
        if (a > b) { int t = a; a = b; b = t; }
        if (b > c) { int t = b; b = c; c = t; }
        if (a > b) { int t = a; a = b; b = t; }
        return (a, b, c);
    }
}
