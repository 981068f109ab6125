using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Gem tool's region: from the clicked triangle it grows across edge neighbours (vertices
/// welded by position) whose face normal stays within the angle of the seed's normal, and
/// returns the region's triangles per submesh with the edges that lie inside the region.
/// </summary>
public static class GemRegion
{
    /// <summary>A resolved region.</summary>
    public class Result
    {
        public Mesh mesh;
        public Renderer renderer;
        public Transform transform;
        public int submeshCount;
        /// <summary>Per submesh, the region's triangles as vertex-index triples.</summary>
        public List<int>[] triangleIndicesPerSubmesh;
        /// <summary>Per submesh, edges (packed vertex pair) shared by two region triangles; the others bound the region.</summary>
        public HashSet<long>[] interiorEdgesPerSubmesh;
        public int TriangleCount;
    }

    private class Adjacency
    {
        public int[] tris;
        public int[] submeshOf;
        public Vector3[] normals;
        public Dictionary<long, List<int>> edgeTris = new Dictionary<long, List<int>>();
        public int[] weld;
    }

    private static Mesh cacheMesh;
    private static float cacheEps = -1f;
    private static Adjacency cache;

    public static void ClearCache()
    {
        cacheMesh = null;
        cache = null;
    }

    public static long EdgeKey(int a, int b)
    {
        return ((long)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
    }

    public static Result Resolve(RaycastHit hit, float maxAngleDegrees, float weldEpsilon)
    {
        if (hit.collider == null || hit.triangleIndex < 0) return null;
        MeshCollider mc = hit.collider as MeshCollider;
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        Mesh mesh = mc != null && mc.sharedMesh != null ? mc.sharedMesh : (mf != null ? mf.sharedMesh : null);
        if (mesh == null) return null;
        Adjacency adj = Build(mesh, weldEpsilon);
        int triCount = adj.tris.Length / 3;
        if (hit.triangleIndex >= triCount) return null;

        float cosLimit = Mathf.Cos(Mathf.Clamp(maxAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);
        Vector3 seedN = adj.normals[hit.triangleIndex];
        bool[] inRegion = new bool[triCount];
        Queue<int> queue = new Queue<int>();
        inRegion[hit.triangleIndex] = true;
        queue.Enqueue(hit.triangleIndex);
        Result r = new Result
        {
            mesh = mesh,
            renderer = hit.collider.GetComponent<Renderer>(),
            transform = hit.collider.transform,
            submeshCount = mesh.subMeshCount,
            triangleIndicesPerSubmesh = new List<int>[mesh.subMeshCount],
            interiorEdgesPerSubmesh = new HashSet<long>[mesh.subMeshCount]
        };
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            r.triangleIndicesPerSubmesh[s] = new List<int>();
            r.interiorEdgesPerSubmesh[s] = new HashSet<long>();
        }
        while (queue.Count > 0)
        {
            int t = queue.Dequeue();
            r.TriangleCount++;
            int sm = adj.submeshOf[t];
            for (int k = 0; k < 3; k++) r.triangleIndicesPerSubmesh[sm].Add(adj.tris[t * 3 + k]);
            for (int e = 0; e < 3; e++)
            {
                List<int> around;
                if (!adj.edgeTris.TryGetValue(WeldedEdge(adj, t, e), out around)) continue;
                foreach (int o in around)
                {
                    if (o == t || inRegion[o] || Vector3.Dot(adj.normals[o], seedN) < cosLimit) continue;
                    inRegion[o] = true;
                    queue.Enqueue(o);
                }
            }
        }
        // An edge is interior when its welded edge is shared by two region triangles.
        for (int t = 0; t < triCount; t++)
        {
            if (!inRegion[t]) continue;
            for (int e = 0; e < 3; e++)
            {
                int shared = 0;
                foreach (int o in adj.edgeTris[WeldedEdge(adj, t, e)]) if (inRegion[o]) shared++;
                if (shared >= 2)
                    r.interiorEdgesPerSubmesh[adj.submeshOf[t]].Add(EdgeKey(adj.tris[t * 3 + e], adj.tris[t * 3 + (e + 1) % 3]));
            }
        }
        return r;
    }

    private static long WeldedEdge(Adjacency adj, int t, int e)
    {
        return EdgeKey(adj.weld[adj.tris[t * 3 + e]], adj.weld[adj.tris[t * 3 + (e + 1) % 3]]);
    }

    private static Adjacency Build(Mesh mesh, float eps)
    {
        if (cache != null && cacheMesh == mesh && Mathf.Approximately(cacheEps, eps)) return cache;
        Adjacency adj = new Adjacency();
        Vector3[] v = mesh.vertices;
        adj.weld = new int[v.Length];
        Dictionary<Vector3Int, int> cells = new Dictionary<Vector3Int, int>();
        Dictionary<Vector3, int> exact = new Dictionary<Vector3, int>();
        for (int i = 0; i < v.Length; i++)
        {
            int id;
            if (eps > 0f)
            {
                Vector3Int c = new Vector3Int(Mathf.RoundToInt(v[i].x / eps), Mathf.RoundToInt(v[i].y / eps), Mathf.RoundToInt(v[i].z / eps));
                if (!cells.TryGetValue(c, out id)) cells[c] = id = i;
            }
            else if (!exact.TryGetValue(v[i], out id)) exact[v[i]] = id = i;
            adj.weld[i] = id;
        }
        List<int> all = new List<int>();
        List<int> owner = new List<int>();
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            int[] st = mesh.GetTriangles(s);
            all.AddRange(st);
            for (int k = 0; k < st.Length / 3; k++) owner.Add(s);
        }
        adj.tris = all.ToArray();
        adj.submeshOf = owner.ToArray();
        adj.normals = new Vector3[owner.Count];
        for (int t = 0; t < owner.Count; t++)
        {
            Vector3 a = v[adj.tris[t * 3]], b = v[adj.tris[t * 3 + 1]], c = v[adj.tris[t * 3 + 2]];
            adj.normals[t] = Vector3.Cross(b - a, c - a).normalized;
            for (int e = 0; e < 3; e++)
            {
                long key = WeldedEdge(adj, t, e);
                if (!adj.edgeTris.TryGetValue(key, out List<int> list)) adj.edgeTris[key] = list = new List<int>();
                list.Add(t);
            }
        }
        cacheMesh = mesh;
        cacheEps = eps;
        cache = adj;
        return adj;
    }
}
