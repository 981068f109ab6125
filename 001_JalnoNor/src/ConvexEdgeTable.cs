using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The convex (outward) edges of a mesh as UV bands: for every welded edge two triangles share
/// that bends outward, one band per side along that triangle's UV edge, with how far the edge
/// bends past flat (degrees between the face normals).
/// </summary>
public class ConvexEdgeTable
{
    /// <summary>One side of a convex edge in UV space.</summary>
    public class Band
    {
        public int submesh;
        public Vector2 uvA;
        public Vector2 uvB;
        public float deviation;
    }

    public Band[] bands = new Band[0];

    /// <summary>Builds the table of mesh (all triangle submeshes welded by position), or null when unreadable.</summary>
    public static ConvexEdgeTable Build(Mesh mesh)
    {
        if (mesh == null || !mesh.isReadable) return null;
        Vector3[] verts = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        if (verts.Length == 0 || uvs == null || uvs.Length != verts.Length) return null;
        float inv = 1f / Mathf.Max(mesh.bounds.extents.magnitude * 1e-5f, 1e-9f);
        var ids = new Dictionary<Vector3Int, int>();
        var weld = new int[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            var q = new Vector3Int(Mathf.RoundToInt(verts[i].x * inv), Mathf.RoundToInt(verts[i].y * inv), Mathf.RoundToInt(verts[i].z * inv));
            if (!ids.TryGetValue(q, out int id)) ids.Add(q, id = ids.Count);
            weld[i] = id;
        }
        var tris = new List<int>();
        var subOf = new List<int>();
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
            int[] st = mesh.GetTriangles(s);
            tris.AddRange(st);
            for (int i = 0; i < st.Length / 3; i++) subOf.Add(s);
        }
        var users = new Dictionary<long, List<int>>();
        for (int t = 0; t < subOf.Count; t++)
        {
            for (int k = 0; k < 3; k++)
            {
                int wa = weld[tris[t * 3 + k]], wb = weld[tris[t * 3 + (k + 1) % 3]];
                if (wa == wb) continue;
                long key = wa < wb ? ((long)wa << 32) | (uint)wb : ((long)wb << 32) | (uint)wa;
                if (!users.TryGetValue(key, out List<int> list)) users.Add(key, list = new List<int>(2));
                list.Add(t * 3 + k);
            }
        }
        var bands = new List<Band>();
        foreach (List<int> list in users.Values)
        {
            if (list.Count != 2) continue;
            int c0 = list[0], c1 = list[1];
            Vector3 n0 = Normal(verts, tris, c0 / 3), n1 = Normal(verts, tris, c1 / 3);
            Vector3 a = verts[tris[c0]];
            Vector3 far = (verts[tris[c1 / 3 * 3]] + verts[tris[c1 / 3 * 3 + 1]] + verts[tris[c1 / 3 * 3 + 2]]) / 3f;
            if (Vector3.Dot(n0, far - a) >= 0f) continue;
            float deviation = Mathf.Acos(Mathf.Clamp(Vector3.Dot(n0, n1), -1f, 1f)) * Mathf.Rad2Deg;
            foreach (int corner in list)
            {
                int t = corner / 3, k = corner % 3;
                bands.Add(new Band
                {
                    submesh = subOf[t], deviation = deviation,
                    uvA = uvs[tris[t * 3 + k]], uvB = uvs[tris[t * 3 + (k + 1) % 3]]
                });
            }
        }
        return new ConvexEdgeTable { bands = bands.ToArray() };
    }

    private static Vector3 Normal(Vector3[] verts, List<int> tris, int t)
    {
        return Vector3.Cross(verts[tris[t * 3 + 1]] - verts[tris[t * 3]], verts[tris[t * 3 + 2]] - verts[tris[t * 3]]).normalized;
    }
}
