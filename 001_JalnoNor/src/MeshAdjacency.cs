using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Triangle adjacency of a mesh in object space: triangles in mesh order (submeshes one after
/// another, as RaycastHit.triangleIndex counts them), linked across edges whose end points weld
/// together (a grid of 1e-5 of the largest bounds axis), so UV and normal seams do not cut it.
/// </summary>
public class MeshAdjacency
{
    public Mesh sourceMesh { get; private set; }
    public Vector3[] vertices { get; private set; }
    public Vector2[] uv { get; private set; }
    /// <summary>Three vertex indices per triangle.</summary>
    public int[] triangles { get; private set; }
    public int triangleCount { get; private set; }
    public int[] triangleSubmesh { get; private set; }
    /// <summary>Unit face normals from the winding (not yet oriented to a viewer).</summary>
    public Vector3[] faceNormals { get; private set; }
    public Vector3[] faceCentroids { get; private set; }
    /// <summary>Distance from each centroid to its farthest corner.</summary>
    public float[] faceRadii { get; private set; }
    public int[] neighborCount { get; private set; }
    public int weldedVertexCount { get; private set; }
    /// <summary>Welded edges used by one triangle only.</summary>
    public int openEdgeCount { get; private set; }
    /// <summary>Welded edges used by three or more triangles.</summary>
    public int nonManifoldEdgeCount { get; private set; }

    private int[] neighborStart;
    private int[] neighbors;

    /// <summary>The k-th neighbour of triangle t (k below neighborCount[t]).</summary>
    public int GetNeighbor(int t, int k)
    {
        return neighbors[neighborStart[t] + k];
    }

    /// <summary>Builds the tables; false when the mesh is null, unreadable or has no triangles.</summary>
    public bool Build(Mesh mesh)
    {
        if (mesh == null || !mesh.isReadable) return false;
        Vector3[] verts = mesh.vertices;
        var tris = new List<int>();
        var subOf = new List<int>();
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            int[] st = mesh.GetTriangles(s);
            tris.AddRange(st);
            for (int i = 0; i < st.Length / 3; i++) subOf.Add(s);
        }
        if (verts == null || verts.Length == 0 || tris.Count < 3) return false;

        sourceMesh = mesh;
        vertices = verts;
        Vector2[] meshUv = mesh.uv;
        uv = meshUv != null && meshUv.Length == verts.Length ? meshUv : null;
        triangles = tris.ToArray();
        triangleSubmesh = subOf.ToArray();
        triangleCount = triangles.Length / 3;

        int[] weld = WeldIds(mesh.bounds, verts, out int weldCount);
        weldedVertexCount = weldCount;

        faceNormals = new Vector3[triangleCount];
        faceCentroids = new Vector3[triangleCount];
        faceRadii = new float[triangleCount];
        var users = new Dictionary<long, List<int>>();
        for (int t = 0; t < triangleCount; t++)
        {
            Vector3 a = verts[triangles[t * 3]], b = verts[triangles[t * 3 + 1]], c = verts[triangles[t * 3 + 2]];
            faceNormals[t] = Vector3.Cross(b - a, c - a).normalized;
            Vector3 centroid = (a + b + c) / 3f;
            faceCentroids[t] = centroid;
            faceRadii[t] = Mathf.Sqrt(Mathf.Max((a - centroid).sqrMagnitude, Mathf.Max((b - centroid).sqrMagnitude, (c - centroid).sqrMagnitude)));
            for (int k = 0; k < 3; k++)
            {
                int wa = weld[triangles[t * 3 + k]], wb = weld[triangles[t * 3 + (k + 1) % 3]];
                if (wa == wb) continue;
                long key = EdgeKey(wa, wb);
                if (!users.TryGetValue(key, out List<int> list)) users.Add(key, list = new List<int>(2));
                if (!list.Contains(t)) list.Add(t);
            }
        }

        var perTri = new List<int>[triangleCount];
        openEdgeCount = 0;
        nonManifoldEdgeCount = 0;
        foreach (List<int> list in users.Values)
        {
            if (list.Count == 1) openEdgeCount++;
            else if (list.Count > 2) nonManifoldEdgeCount++;
            for (int i = 0; i < list.Count; i++)
            {
                for (int j = 0; j < list.Count; j++)
                {
                    if (i == j) continue;
                    List<int> own = perTri[list[i]] ?? (perTri[list[i]] = new List<int>(3));
                    if (!own.Contains(list[j])) own.Add(list[j]);
                }
            }
        }
        neighborCount = new int[triangleCount];
        neighborStart = new int[triangleCount];
        var flat = new List<int>(triangleCount * 3);
        for (int t = 0; t < triangleCount; t++)
        {
            neighborStart[t] = flat.Count;
            if (perTri[t] != null) flat.AddRange(perTri[t]);
            neighborCount[t] = flat.Count - neighborStart[t];
        }
        neighbors = flat.ToArray();
        return true;
    }

    /// <summary>Weld id per vertex: positions on the same grid cell (1e-5 of the largest bounds axis) share an id.</summary>
    private static int[] WeldIds(Bounds bounds, Vector3[] verts, out int count)
    {
        float extent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        if (extent <= 1e-6f) extent = 1f;
        float invCell = 1f / (extent * 1e-5f);
        var welder = new Dictionary<(long, long, long), int>(verts.Length);
        var ids = new int[verts.Length];
        count = 0;
        for (int i = 0; i < verts.Length; i++)
        {
            Vector3 v = verts[i];
            long qx = (long)Mathf.Round(v.x * invCell);
            long qy = (long)Mathf.Round(v.y * invCell);
            long qz = (long)Mathf.Round(v.z * invCell);
            var key = (qx, qy, qz);
            if (!welder.TryGetValue(key, out int id)) welder.Add(key, id = count++);
            ids[i] = id;
        }
        return ids;
    }

    private static long EdgeKey(int a, int b)
    {
        long lo = a < b ? a : b, hi = a < b ? b : a;
        return (lo << 32) | (uint)hi;
    }
}
