using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Finds UV faces that share texels: whether the triangle under the cursor overlaps other
/// triangles of its submesh in UV0 (touching edges do not count).
/// </summary>
public class UvOverlapDetector : MonoBehaviour
{
    /// <summary>Outcome of a query.</summary>
    public class Result
    {
        /// <summary>True when no answer could be given (no UVs, bad triangle).</summary>
        public bool unknown;
        /// <summary>Number of other faces overlapping (up to the cap).</summary>
        public int count;
        /// <summary>The count stopped at the cap; there may be more.</summary>
        public bool capped;
        public bool Overlaps => count > 0;
    }

    [Tooltip("Most overlapping faces counted per query.")]
    public int maxCount = 99;

    private Mesh cachedMesh;
    private int[] cachedTris;
    private readonly List<Vector2> cachedUvs = new List<Vector2>();

    /// <summary>Overlap of triangle triangleIndex (mesh-wide index) with the other triangles of its submesh.</summary>
    public Result Query(Mesh mesh, int triangleIndex)
    {
        Result r = new Result();
        if (mesh == null || triangleIndex < 0) { r.unknown = true; return r; }
        if (mesh != cachedMesh)
        {
            cachedMesh = mesh;
            cachedTris = mesh.triangles;
            cachedUvs.Clear();
            mesh.GetUVs(0, cachedUvs);
        }
        int t = triangleIndex * 3;
        if (cachedUvs.Count == 0 || t + 2 >= cachedTris.Length) { r.unknown = true; return r; }
        int start = 0, end = cachedTris.Length;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            UnityEngine.Rendering.SubMeshDescriptor d = mesh.GetSubMesh(s);
            if (t >= d.indexStart && t < d.indexStart + d.indexCount) { start = d.indexStart; end = d.indexStart + d.indexCount; break; }
        }
        Vector2 a0 = cachedUvs[cachedTris[t]], a1 = cachedUvs[cachedTris[t + 1]], a2 = cachedUvs[cachedTris[t + 2]];
        for (int o = start; o + 2 < end; o += 3)
        {
            if (o == t) continue;
            if (!TrianglesOverlap(a0, a1, a2, cachedUvs[cachedTris[o]], cachedUvs[cachedTris[o + 1]], cachedUvs[cachedTris[o + 2]])) continue;
            if (r.count >= maxCount) { r.capped = true; break; }
            r.count++;
        }
        return r;
    }

    /// <summary>
    /// True when two 2D triangles overlap with positive area (separating-axis test; triangles that
    /// only touch along an edge or at a corner do not overlap).
    /// </summary>
    public static bool TrianglesOverlap(Vector2 a0, Vector2 a1, Vector2 a2, Vector2 b0, Vector2 b1, Vector2 b2)
    {
        Vector2[] a = { a0, a1, a2 };
        Vector2[] b = { b0, b1, b2 };
        if (Mathf.Abs(Cross(a1 - a0, a2 - a0)) < 1e-12f || Mathf.Abs(Cross(b1 - b0, b2 - b0)) < 1e-12f) return false;
        return !Separated(a, b) && !Separated(b, a);
    }

    private static bool Separated(Vector2[] p, Vector2[] q)
    {
        const float eps = 1e-7f;
        for (int i = 0; i < 3; i++)
        {
            Vector2 e = p[(i + 1) % 3] - p[i];
            Vector2 n = new Vector2(-e.y, e.x);
            float pMin = float.MaxValue, pMax = float.MinValue, qMin = float.MaxValue, qMax = float.MinValue;
            for (int k = 0; k < 3; k++)
            {
                float dp = Vector2.Dot(n, p[k]);
                float dq = Vector2.Dot(n, q[k]);
                pMin = Mathf.Min(pMin, dp); pMax = Mathf.Max(pMax, dp);
                qMin = Mathf.Min(qMin, dq); qMax = Mathf.Max(qMax, dq);
            }
            float scale = eps * Mathf.Max(1e-6f, n.magnitude);
            if (pMax <= qMin + scale || qMax <= pMin + scale) return true;
        }
        return false;
    }

    private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
}
