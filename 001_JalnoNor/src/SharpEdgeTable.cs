using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sharp edges of a triangle list: welded edges shared by two triangles whose normals part
/// by more than a threshold, kept by kind (convex or concave), with the direction a rounded bevel
/// would face at the edge (the mean of the two face normals). Edges sit in a grid for nearest
/// queries within a rim range.
/// </summary>
public class SharpEdgeTable
{
    /// <summary>One sharp edge: end points, the two face normals and the bevel peak direction.</summary>
    public class Edge
    {
        public Vector3 a;
        public Vector3 b;
        public Vector3 normalA;
        public Vector3 normalB;
        public Vector3 peak;
        public bool convex;
    }

    public List<Edge> edges = new List<Edge>();

    private float cellSize = 1f;
    private readonly Dictionary<Vector3Int, List<int>> cells = new Dictionary<Vector3Int, List<int>>();

    /// <summary>
    /// Finds the edges of tris (over verts, welded within weldEpsilon) bending more than
    /// thresholdDegrees; rimRange sizes the lookup grid.
    /// </summary>
    public static SharpEdgeTable Build(Vector3[] verts, int[] tris, float thresholdDegrees, bool convex, bool concave, float weldEpsilon, float rimRange)
    {
        var table = new SharpEdgeTable();
        float inv = 1f / Mathf.Max(weldEpsilon, 1e-9f);
        var weldIds = new Dictionary<Vector3Int, int>();
        var weld = new int[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            var q = new Vector3Int(Mathf.RoundToInt(verts[i].x * inv), Mathf.RoundToInt(verts[i].y * inv), Mathf.RoundToInt(verts[i].z * inv));
            if (!weldIds.TryGetValue(q, out int id)) weldIds.Add(q, id = weldIds.Count);
            weld[i] = id;
        }
        var users = new Dictionary<long, List<int>>();
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int wa = weld[tris[t + k]], wb = weld[tris[t + (k + 1) % 3]];
                if (wa == wb) continue;
                long key = wa < wb ? ((long)wa << 32) | (uint)wb : ((long)wb << 32) | (uint)wa;
                if (!users.TryGetValue(key, out List<int> list)) users.Add(key, list = new List<int>(2));
                list.Add(t * 4 + k);
            }
        }
        float cosLimit = Mathf.Cos(Mathf.Clamp(thresholdDegrees, 0f, 180f) * Mathf.Deg2Rad);
        foreach (List<int> list in users.Values)
        {
            if (list.Count != 2) continue;
            int t0 = list[0] / 4, k0 = list[0] % 4, t1 = list[1] / 4;
            Vector3 n0 = FaceNormal(verts, tris, t0), n1 = FaceNormal(verts, tris, t1);
            if (n0 == Vector3.zero || n1 == Vector3.zero || Vector3.Dot(n0, n1) > cosLimit) continue;
            Vector3 a = verts[tris[t0 + k0]], b = verts[tris[t0 + (k0 + 1) % 3]];
            Vector3 opposite = (verts[tris[t1]] + verts[tris[t1 + 1]] + verts[tris[t1 + 2]]) / 3f;
            bool isConvex = Vector3.Dot(n0, opposite - a) < 0f;
            if (isConvex ? !convex : !concave) continue;
            Vector3 peak = (n0 + n1).sqrMagnitude > 1e-12f ? (n0 + n1).normalized : n0;
            table.edges.Add(new Edge
            {
                a = a, b = b, normalA = n0, normalB = n1, peak = peak, convex = isConvex
            });
        }
        table.Index(rimRange);
        return table;
    }

    /// <summary>
    /// The nearest edge within range of point that borders a face with faceNormal: squared
    /// distance in bestSqr and its peak direction. False when there is none.
    /// </summary>
    public bool NearestPeak(Vector3 point, float range, Vector3 faceNormal, out float bestSqr, out Vector3 peak)
    {
        bestSqr = range * range;
        peak = faceNormal;
        bool found = false;
        Vector3Int lo = Cell(point - Vector3.one * range), hi = Cell(point + Vector3.one * range);
        for (int x = lo.x; x <= hi.x; x++)
            for (int y = lo.y; y <= hi.y; y++)
                for (int z = lo.z; z <= hi.z; z++)
                {
                    if (!cells.TryGetValue(new Vector3Int(x, y, z), out List<int> list)) continue;
                    foreach (int i in list)
                    {
                        Edge e = edges[i];
                        if (Vector3.Dot(e.normalA, faceNormal) < 0.999f && Vector3.Dot(e.normalB, faceNormal) < 0.999f) continue;
                        float d = RetopoMeshBuilder.PointSegmentDistanceSqr(point, e.a, e.b);
                        if (d > bestSqr) continue;
                        bestSqr = d;
                        peak = e.peak;
                        found = true;
                    }
                }
        return found;
    }

    private static Vector3 FaceNormal(Vector3[] verts, int[] tris, int t)
    {
        Vector3 n = Vector3.Cross(verts[tris[t + 1]] - verts[tris[t]], verts[tris[t + 2]] - verts[tris[t]]);
        return n.sqrMagnitude > 1e-30f ? n.normalized : Vector3.zero;
    }

    private void Index(float rimRange)
    {
        float total = 0f;
        foreach (Edge e in edges) total += (e.b - e.a).magnitude;
        cellSize = Mathf.Max(rimRange, edges.Count > 0 ? total / edges.Count : 1f, 1e-6f);
        for (int i = 0; i < edges.Count; i++)
        {
            Vector3 min = Vector3.Min(edges[i].a, edges[i].b), max = Vector3.Max(edges[i].a, edges[i].b);
            Vector3Int lo = Cell(min), hi = Cell(max);
            for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                    for (int z = lo.z; z <= hi.z; z++)
                    {
                        var key = new Vector3Int(x, y, z);
                        if (!cells.TryGetValue(key, out List<int> list)) cells.Add(key, list = new List<int>());
                        list.Add(i);
                    }
        }
    }

    private Vector3Int Cell(Vector3 p)
    {
        return new Vector3Int(Mathf.FloorToInt(p.x / cellSize), Mathf.FloorToInt(p.y / cellSize), Mathf.FloorToInt(p.z / cellSize));
    }
}
