using System.Collections.Generic;
using UnityEngine;

/// <summary>Texel density of a set of triangles: how many texture pixels one world unit spans.</summary>
public static class GemTexelDensity
{
    /// <summary>The mesh's vertices in world space.</summary>
    public static Vector3[] WorldVerts(Mesh mesh, Transform transform)
    {
        Vector3[] v = mesh.vertices;
        if (transform != null) for (int i = 0; i < v.Length; i++) v[i] = transform.TransformPoint(v[i]);
        return v;
    }

    /// <summary>
    /// sqrt(texture pixel area / world area) over the triangles (vertex-index triples); 0 when the
    /// triangles have no world or UV area.
    /// </summary>
    public static float TexelsPerWorldUnit(List<int> tris, Vector3[] worldVerts, List<Vector2> uvs, int texWidth, int texHeight)
    {
        double world = 0, texels = 0;
        for (int t = 0; t + 2 < tris.Count; t += 3)
        {
            int a = tris[t], b = tris[t + 1], c = tris[t + 2];
            if (a >= worldVerts.Length || b >= worldVerts.Length || c >= worldVerts.Length || a >= uvs.Count || b >= uvs.Count || c >= uvs.Count) continue;
            world += Vector3.Cross(worldVerts[b] - worldVerts[a], worldVerts[c] - worldVerts[a]).magnitude * 0.5;
            Vector2 e1 = uvs[b] - uvs[a], e2 = uvs[c] - uvs[a];
            texels += System.Math.Abs(e1.x * e2.y - e1.y * e2.x) * 0.5 * texWidth * texHeight;
        }
        return world > 1e-12 && texels > 0 ? (float)System.Math.Sqrt(texels / world) : 0f;
    }
}
