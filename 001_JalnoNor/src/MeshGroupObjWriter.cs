/*
 * Writes one submesh of a Unity mesh to an OBJ file and a sibling MTL, moving positions by a
 * caller-given matrix and normals by its inverse transpose. Used vertices are renumbered from 1,
 * and the same number is used for v, vt and vn. The polygonSizes list is walked in step with the
 * triangle list. For each entry, Outline tries to rebuild that many triangles' boundary loop, and
 * either one face or the separate triangles are emitted. Triangles beyond the sizes list are
 * written one by one. The two static counters describe only the most recent call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes one submesh as Wavefront OBJ with an MTL that maps the group's texture. Source
/// polygon sizes let consecutive triangles be written back as their original quads / n-gons;
/// a polygon whose triangles do not share their corner vertices (split by a UV seam) is written
/// as triangles. Unity's left-handed space is mirrored on X for OBJ, with the winding reversed.
/// </summary>
public static class MeshGroupObjWriter
{
    /// <summary>Quads / n-gons the last write kept whole.</summary>
    public static int LastPolygonCount { get; private set; }
    /// <summary>Source polygons the last write had to split into triangles.</summary>
    public static int LastSplitFaceCount { get; private set; }

    public static bool WriteObjWithMtl(Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal, string objPath,
                                       string baseName, string texFile, int[] polygonSizes)
    {
        // The counters are reset before validation, so a rejected call reports zero for both.
        LastPolygonCount = 0;
        LastSplitFaceCount = 0;
        if (mesh == null || submeshIndex < 0 || submeshIndex >= mesh.subMeshCount || string.IsNullOrEmpty(objPath)) return false;
        CultureInfo ci = CultureInfo.InvariantCulture;
        Vector3[] verts = mesh.vertices;
        Vector3[] normals = mesh.normals;
        List<Vector2> uvs = new List<Vector2>();
        mesh.GetUVs(0, uvs);
        int[] tris = mesh.GetTriangles(submeshIndex);
        // UVs or normals are written only when they cover every vertex. Otherwise that whole block
        // is skipped and Corner leaves its slot empty.
        bool hasUv = uvs.Count == verts.Length, hasN = normals != null && normals.Length == verts.Length;
        // The inverse transpose keeps normals perpendicular to surfaces under non-uniform scale.
        Matrix4x4 normalM = toRootLocal.inverse.transpose;

        // Only the vertices the submesh uses are written, renumbered from 1.
        Dictionary<int, int> remap = new Dictionary<int, int>();
        StringBuilder sb = new StringBuilder();
        sb.Append("# JalnoNor mesh group export\nmtllib ").Append(baseName).Append(".mtl\no ").Append(baseName).Append('\n');
        foreach (int v in tris)
        {
            if (remap.ContainsKey(v)) continue;
            // This number is the shared 1-based index that Corner later writes for position, UV
            // and normal alike.
            remap[v] = remap.Count + 1;
            Vector3 p = toRootLocal.MultiplyPoint3x4(verts[v]);
            // Negating X mirrors into OBJ's handedness. Face and the n-gon path write corners in
            // reverse to keep front faces facing out.
            sb.AppendFormat(ci, "v {0:0.######} {1:0.######} {2:0.######}\n", 0f - p.x, p.y, p.z);
        }
        if (hasUv) foreach (KeyValuePair<int, int> kv in remap) sb.AppendFormat(ci, "vt {0:0.######} {1:0.######}\n", uvs[kv.Key].x, uvs[kv.Key].y);
        if (hasN)
        {
            foreach (KeyValuePair<int, int> kv in remap)
            {
                Vector3 n = normalM.MultiplyVector(normals[kv.Key]).normalized;
                sb.AppendFormat(ci, "vn {0:0.######} {1:0.######} {2:0.######}\n", 0f - n.x, n.y, n.z);
            }
        }
        sb.Append("usemtl ").Append(baseName).Append("\ns off\n");

        int tri = 0, triCount = tris.Length / 3;
        int[] sizes = polygonSizes ?? Array.Empty<int>();
        for (int p = 0; p < sizes.Length && tri < triCount; p++)
        {
            // A source polygon of n corners covers n-2 triangles: a quad takes 2 and a pentagon 3.
            // Sizes under 3 still consume one triangle.
            int k = Mathf.Max(1, sizes[p] - 2);
            // Example: sizes [3,4] over 3 triangles. Triangle 0 is written alone, then the quad
            // claims triangles 1 and 2.
            if (sizes[p] < 4 || tri + k > triCount) { Face(sb, tris, tri, remap, hasUv, hasN); tri++; continue; }
            List<int> loop = Outline(tris, tri, k);
            // The loop must have exactly the source polygon's corner count. A run whose triangles
            // sit on duplicated seam vertices does not close and is written as triangles instead.
            if (loop != null && loop.Count == sizes[p])
            {
                sb.Append('f');
                for (int i = loop.Count - 1; i >= 0; i--) Corner(sb, remap[loop[i]], hasUv, hasN);
                sb.Append('\n');
                LastPolygonCount++;
            }
            else
            {
                for (int i = 0; i < k; i++) Face(sb, tris, tri + i, remap, hasUv, hasN);
                LastSplitFaceCount++;
            }
            tri += k;
        }
        // These triangles have no size entry, which is all of them when polygonSizes is null.
        for (; tri < triCount; tri++) Face(sb, tris, tri, remap, hasUv, hasN);

        try
        {
            File.WriteAllText(objPath, sb.ToString());
            string mtl = "newmtl " + baseName + "\nKa 1 1 1\nKd 1 1 1\nKs 0 0 0\nd 1\nillum 1\n"
                + (string.IsNullOrEmpty(texFile) ? "" : "map_Kd " + texFile + "\n");
            // The MTL goes beside the OBJ under the name the mtllib line refers to.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(objPath) ?? "", baseName + ".mtl"), mtl);
        }
        catch (Exception e)
        {
            Debug.LogError("[MeshGroupObjWriter] Write failed: " + e.Message);
            return false;
        }
        return true;
    }

    private static void Face(StringBuilder sb, int[] tris, int t, Dictionary<int, int> remap, bool hasUv, bool hasN)
    {
        sb.Append('f');
        for (int i = 2; i >= 0; i--) Corner(sb, remap[tris[t * 3 + i]], hasUv, hasN);
        sb.Append('\n');
    }

    private static void Corner(StringBuilder sb, int i, bool hasUv, bool hasN)
    {
        sb.Append(' ').Append(i);
        // The corner is written as "i", "i/i", "i//i" or "i/i/i", depending on which attributes
        // exist.
        if (hasUv || hasN) sb.Append('/').Append(hasUv ? i.ToString(CultureInfo.InvariantCulture) : "");
        if (hasN) sb.Append('/').Append(i);
    }

    /// <summary>
    /// Boundary loop (in triangle winding order) of k consecutive triangles from first, or null
    /// when their edges do not close into one loop over shared vertices.
    /// </summary>
    private static List<int> Outline(int[] tris, int first, int k)
    {
        Dictionary<long, int> edgeUse = new Dictionary<long, int>();
        List<KeyValuePair<int, int>> directed = new List<KeyValuePair<int, int>>();
        for (int t = first; t < first + k; t++)
        {
            for (int e = 0; e < 3; e++)
            {
                int a = tris[t * 3 + e], b = tris[t * 3 + (e + 1) % 3];
                // Undirected edge key: the smaller index goes in the high 32 bits. The uint cast
                // stops the low word sign-extending. Example: edge 5→2 gives (2<<32)|5.
                long key = ((long)Mathf.Min(a, b) << 32) | (uint)Mathf.Max(a, b);
                edgeUse[key] = edgeUse.TryGetValue(key, out int c) ? c + 1 : 1;
                directed.Add(new KeyValuePair<int, int>(a, b));
            }
        }
        Dictionary<int, int> next = new Dictionary<int, int>();
        foreach (KeyValuePair<int, int> d in directed)
        {
            long key = ((long)Mathf.Min(d.Key, d.Value) << 32) | (uint)Mathf.Max(d.Key, d.Value);
            // An edge used by two triangles is an inner diagonal, so only edges used once form the
            // outline.
            if (edgeUse[key] != 1) continue;
            // A vertex that starts two boundary edges cannot lie on a single simple loop.
            if (next.ContainsKey(d.Key)) return null;
            next[d.Key] = d.Value;
        }
        if (next.Count == 0) return null;
        List<int> loop = new List<int>();
        int start = tris[first * 3], cur = start;
        if (!next.ContainsKey(start)) return null;
        do
        {
            loop.Add(cur);
            // Stops at a dead end, or once the walk has more steps than boundary edges.
            if (!next.TryGetValue(cur, out cur) || loop.Count > next.Count) return null;
        }
        while (cur != start);
        // A shorter loop means some boundary edges were left over, forming more than one ring.
        return loop.Count == next.Count ? loop : null;
    }
}
