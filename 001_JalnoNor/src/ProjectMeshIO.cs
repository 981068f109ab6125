using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Reads and writes the mesh part of a project: one OBJ per submesh on save,
/// and a rebuilt model from those OBJ files on load.
/// </summary>
public static class ProjectMeshIO
{
    /// <summary>
    /// Number of polygons written by the last <see cref="WriteSubmeshObj"/>.
    /// </summary>
    public static int LastPolygonCount;

    /// <summary>
    /// How many faces the last <see cref="WriteSubmeshObj"/> had to cut into
    /// triangles when writing them out.
    /// </summary>
    public static int LastSplitFaceCount;

    /// <summary>
    /// Writes one mesh submesh as a self-contained Wavefront OBJ.
    ///
    /// <paramref name="toRootLocal"/> moves the positions into the project
    /// root's local space; normals follow through its inverse transpose.
    /// Only the vertices referenced by this submesh's triangles are kept.
    /// UVs are written with their raw V, no flip.
    /// </summary>
    public static bool WriteSubmeshObj(Mesh mesh, int submeshIndex,
        Matrix4x4 toRootLocal, string objPath,
        string mtlLibFileName = null, string materialName = null,
        bool rightHandedObj = false, int[] polygonSizes = null)
    {
        // Both counters are reset before any early return, so a failed call leaves them at zero
        // rather than at the previous call's values.
        LastPolygonCount = 0;
        LastSplitFaceCount = 0;
        if (mesh == null) return false;
        if (submeshIndex < 0 || submeshIndex >= mesh.subMeshCount) return false;

        Vector3[] verts = mesh.vertices;
        Vector2[] uvs = mesh.uv;
        Vector3[] normals = mesh.normals;

        // Triangle indices of this submesh.
        int[] submeshTris = mesh.GetTriangles(submeshIndex);
        // A submesh with no triangles writes no file at all and reports false.
        if (submeshTris.Length == 0) return false;

        // UVs and normals are written only when there is exactly one per vertex; a partial array
        // is dropped rather than indexed out of range.
        bool hasUv = uvs != null && uvs.Length == verts.Length;
        bool hasNormals = normals != null && normals.Length == verts.Length;

        // Inverse transpose carries the normals through any non-uniform
        // scale in the transform.
        Matrix4x4 normalMatrix = toRootLocal.inverse.transpose;

        // Only the vertices this submesh actually uses, in order of first use.
        var remap = new Dictionary<int, int>(submeshTris.Length);
        // Each source vertex gets a new 0-based index in order of first use, e.g. triangles
        // 7,3,7,9 give 7->0, 3->1, 9->2, and the v, vt and vn lines below follow that same order.
        var used = new List<int>();
        for (int i = 0; i < submeshTris.Length; i++)
        {
            int src = submeshTris[i];
            if (!remap.ContainsKey(src))
            {
                remap[src] = used.Count;
                used.Add(src);
            }
        }

        // The mtllib and usemtl lines are written only when both the library file name and the
        // material name are given.
        bool wrote = !string.IsNullOrEmpty(mtlLibFileName)
                  && !string.IsNullOrEmpty(materialName);

        // Capacity is a rough guess of 48 chars per vertex block and 12 per index; it only avoids
        // regrowth and does not limit the output.
        var sb = new System.Text.StringBuilder(used.Count * 48 + submeshTris.Length * 12);
        sb.Append("# JalnoNor project submesh ").Append(submeshIndex).Append('\n');
        if (wrote) sb.Append("mtllib ").Append(mtlLibFileName).Append('\n');

        // Invariant culture keeps a '.' decimal separator on every locale, and "R" round-trips
        // each float exactly.
        CultureInfo inv = CultureInfo.InvariantCulture;

        for (int k = 0; k < used.Count; k++)
        {
            Vector3 p = toRootLocal.MultiplyPoint3x4(verts[used[k]]);
            // Mirror X for a right-handed OBJ.
            if (rightHandedObj) p.x = -p.x;
            sb.Append("v ").Append(p.x.ToString("R", inv)).Append(' ')
              .Append(p.y.ToString("R", inv)).Append(' ')
              .Append(p.z.ToString("R", inv)).Append('\n');
        }
        if (hasUv)
        {
            for (int k = 0; k < used.Count; k++)
            {
                Vector2 t = uvs[used[k]];
                // Raw V, no flip.
                sb.Append("vt ").Append(t.x.ToString("R", inv)).Append(' ')
                  .Append(t.y.ToString("R", inv)).Append('\n');
            }
        }
        if (hasNormals)
        {
            for (int k = 0; k < used.Count; k++)
            {
                Vector3 nn = normalMatrix.MultiplyVector(normals[used[k]]).normalized;
                // Mirrors the position.x flip above.
                if (rightHandedObj) nn.x = -nn.x;
                sb.Append("vn ").Append(nn.x.ToString("R", inv)).Append(' ')
                  .Append(nn.y.ToString("R", inv)).Append(' ')
                  .Append(nn.z.ToString("R", inv)).Append('\n');
            }
        }

        // usemtl comes after all vertex data and before the first face, so every face in this file
        // uses the one material.
        if (wrote) sb.Append("usemtl ").Append(materialName).Append('\n');

        // With `polygonSizes` present the faces are written as those
        // original polygons rather than one face per mesh triangle.
        LastPolygonCount = ObjFaceLines.Append(sb, submeshTris, polygonSizes, remap,
                                               0, rightHandedObj, hasUv, hasNormals,
                                               out int splitFaceCount);
        // The counts are set from the face data even if the file write below fails.
        LastSplitFaceCount = splitFaceCount;

        try
        {
            // WriteAllText overwrites any existing file at objPath.
            File.WriteAllText(objPath, sb.ToString());
            return true;
        }
        catch (System.Exception ex)
        {
            // A write failure is logged and reported as false, never thrown.
            Debug.LogError($"[ProjectMeshIO] Failed to write '{objPath}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the model from the submesh OBJ files sitting in the project
    /// folder. Returns null when nothing could be loaded.
    /// </summary>
    public static GameObject BuildModel(string projectDir, List<string> baseNames, string rootName)
    {
        // The root is created before any part loads and destroyed again if none load.
        GameObject root = new GameObject(string.IsNullOrEmpty(rootName) ? "RestoredModel" : rootName);
        int count = 0;

        int n = baseNames != null ? baseNames.Count : 0;
        for (int i = 0; i < n; i++)
        {
            string baseName = baseNames[i];
            // Each base name maps to "<baseName>.obj" in projectDir; a missing file is skipped,
            // not treated as an error.
            string objPath = ProjectPaths.SubmeshObjPathNamed(projectDir, baseName);
            if (!File.Exists(objPath))
            {
                Debug.LogWarning($"[ProjectMeshIO] Missing submesh file: {objPath}");
                continue;
            }

            // Loaded without axis conversion.
            GameObject part = FastObjImporter.Load(objPath, null, false,
                FastObjImporter.AxisConversion.None, false);
            if (part == null) continue;

            part.name = baseName;
            // Each part's local transform is reset to identity, so the positions stored in the
            // OBJ, already in root-local space, are used as they are.
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = Vector3.zero;
            part.transform.localRotation = Quaternion.identity;
            part.transform.localScale = Vector3.one;
            count++;
        }

        if (count == 0)
        {
            // When nothing loads, the empty root is removed so the caller gets null and no stray
            // object stays in the scene.
            Object.Destroy(root);
            return null;
        }
        return root;
    }

    /// <summary>
    /// Path-based sibling of <see cref="BuildModel"/>: loads each OBJ directly
    /// off disk and puts it under a new root, in the same order
    /// <paramref name="objPaths"/>/<paramref name="names"/> are given.
    /// Returns null when nothing could be loaded.
    /// </summary>
    public static GameObject BuildModelFromObjPaths(List<string> objPaths,
        List<string> names, string rootName, bool rightHandedObj = false)
    {
        // A right-handed file gets the right-handed conversion on load, mirroring the X flip
        // applied when writing.
        FastObjImporter.AxisConversion axisConversion = rightHandedObj
            ? FastObjImporter.AxisConversion.FlipX
            : FastObjImporter.AxisConversion.None;
        GameObject root = new GameObject(string.IsNullOrEmpty(rootName) ? "RebuiltModel" : rootName);
        int count = 0;

        int n = objPaths != null ? objPaths.Count : 0;
        for (int i = 0; i < n; i++)
        {
            string objPath = objPaths[i];
            if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath))
            {
                Debug.LogWarning($"[ProjectMeshIO] Missing rebuilt submesh file: {objPath}");
                continue;
            }

            GameObject part = FastObjImporter.Load(objPath, null, false,
                axisConversion, false);
            if (part == null) continue;

            // A missing, short or empty names list falls back to "submesh<i>", keeping the index
            // of the path list.
            string partName = (names != null && i < names.Count && !string.IsNullOrEmpty(names[i]))
                ? names[i]
                : $"submesh{i}";
            part.name = partName;
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = Vector3.zero;
            part.transform.localRotation = Quaternion.identity;
            part.transform.localScale = Vector3.one;
            count++;
        }

        if (count == 0)
        {
            Object.Destroy(root);
            return null;
        }
        return root;
    }
}
