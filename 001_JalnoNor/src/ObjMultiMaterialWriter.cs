/*
 * Writes a set of mesh parts as one OBJ file with a material group per part. The material library
 * is written first, either with blank albedo images or as a plain library here. That step settles
 * the final material names, and each part's usemtl line uses the name at that part's index. The
 * OBJ text for all parts is built in memory by AppendPart, with a running vertex offset so that
 * each part's face indices follow the vertices already written. The file is then written in one
 * go. The static counters are reset on every Write and summed over the parts.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Writes several mesh parts as one right-handed Wavefront OBJ (X mirrored, winding reversed) with
/// a usemtl group per part, and its .mtl.
/// </summary>
public static class ObjMultiMaterialWriter
{
    /// <summary>Faces written as quads or n-gons by the last write.</summary>
    public static int LastPolygonCount { get; private set; }

    /// <summary>Polygons the last write had to cut into triangles at a UV seam.</summary>
    public static int LastSplitFaceCount { get; private set; }

    /// <summary>
    /// Writes the OBJ, the .mtl and (with <paramref name="writeAlbedoPng"/>) a blank albedo PNG per
    /// part that the caller can paint over; <paramref name="result"/> says where everything went.
    /// </summary>
    public static bool Write(List<ObjExportPart> parts, string objPath, bool writeAlbedoPng, out ObjMultiMaterialWriteResult result)
    {
        // Cleared before any early return, so a failed call never reports the previous write's
        // counts.
        result = null;
        LastPolygonCount = 0;
        LastSplitFaceCount = 0;
        if (parts == null || parts.Count == 0 || string.IsNullOrEmpty(objPath)) return false;

        var rawNames = new List<string>();
        var resolutions = new List<int>();
        foreach (var part in parts)
        {
            rawNames.Add(part.materialName);
            resolutions.Add(part.resolution);
        }
        string mtlFile;
        List<string> names;
        List<string> albedos = new List<string>();
        if (writeAlbedoPng)
        {
            // `names` comes back in part order, and the loop below uses names[i] for part i.
            if (!ObjMultiMaterialMtlWriter.WriteBlankLibrary(objPath, rawNames, resolutions, out mtlFile, out names, out albedos)) return false;
        }
        else if (!WritePlainLibrary(objPath, rawNames, out mtlFile, out names))
        {
            return false;
        }

        // Starts with 64K characters of capacity to cut regrowth on large meshes.
        var sb = new StringBuilder(1 << 16);
        sb.Append("# JalnoNor export\n");
        sb.Append("mtllib ").Append(mtlFile).Append('\n');
        // OBJ indices run across the whole file. Example: if part 0 writes 8 vertices, part 1's
        // faces are indexed after those 8.
        int offset = 0;
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            // The group name and the material name are both the final library name for this part.
            offset += AppendPart(sb, part.mesh, part.submeshIndex, part.toRootLocal, names[i], names[i], part.polygonSizes, offset, out int polygons, out int split);
            LastPolygonCount += polygons;
            LastSplitFaceCount += split;
        }
        try
        {
            File.WriteAllText(objPath, sb.ToString());
        }
        catch (System.Exception e)
        {
            Debug.LogError("[ObjMultiMaterialWriter] Failed to write '" + objPath + "': " + e.Message);
            return false;
        }
        // The .mtl path is built the same way as in the library writers, next to the OBJ.
        result = new ObjMultiMaterialWriteResult
        {
            objPath = objPath,
            mtlPath = Path.Combine(Path.GetDirectoryName(objPath) ?? "", mtlFile),
            materialNames = names,
            albedoPaths = albedos
        };
        return true;
    }

    /// <summary>
    /// Appends one part: a group, its v/vt/vn lines (only the vertices its triangles use, moved by
    /// <paramref name="toRootLocal"/>), the usemtl line and its faces, indexed after
    /// <paramref name="indexOffset"/> earlier vertices. Returns the number of vertices written.
    /// </summary>
    public static int AppendPart(StringBuilder sb, Mesh mesh, int submeshIndex, Matrix4x4 toRootLocal, string groupName,
        string materialName, int[] polygonSizes, int indexOffset, out int polygonCount, out int splitFaceCount)
    {
        polygonCount = 0;
        splitFaceCount = 0;
        if (mesh == null) return 0;
        // A submesh index out of range, including a negative one, exports every triangle of the
        // mesh.
        int[] tris = submeshIndex >= 0 && submeshIndex < mesh.subMeshCount ? mesh.GetTriangles(submeshIndex) : mesh.triangles;
        if (tris.Length == 0) return 0;
        Vector3[] verts = mesh.vertices;
        Vector3[] normals = mesh.normals;
        Vector2[] uvs = mesh.uv;
        // UVs and normals are written only when there is exactly one per vertex; otherwise the
        // face lines are told to leave out vt or vn.
        bool hasUv = uvs.Length == verts.Length;
        bool hasNormals = normals.Length == verts.Length;
        // Maps each mesh vertex to its position in first-use order. Example: triangles {5,2,5,7}
        // give used = [5,2,7] and remap 5→0, 2→1, 7→2, so vertices the part does not use are never
        // written.
        var remap = new Dictionary<int, int>();
        var used = new List<int>();
        foreach (int t in tris)
        {
            if (remap.ContainsKey(t)) continue;
            remap[t] = used.Count;
            used.Add(t);
        }
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The inverse transpose keeps normals perpendicular to the surface when the transform
        // scales unevenly.
        Matrix4x4 normalMatrix = toRootLocal.inverse.transpose;
        sb.Append("g ").Append(groupName).Append('\n');
        foreach (int v in used)
        {
            Vector3 p = toRootLocal.MultiplyPoint3x4(verts[v]);
            // X is negated to mirror into a right-handed space. The "R" format in the invariant
            // culture writes a '.' decimal point with round-trip precision.
            sb.Append("v ").Append((-p.x).ToString("R", inv)).Append(' ').Append(p.y.ToString("R", inv)).Append(' ').Append(p.z.ToString("R", inv)).Append('\n');
        }
        if (hasUv)
        {
            foreach (int v in used)
            {
                sb.Append("vt ").Append(uvs[v].x.ToString("R", inv)).Append(' ').Append(uvs[v].y.ToString("R", inv)).Append('\n');
            }
        }
        if (hasNormals)
        {
            foreach (int v in used)
            {
                // Normals are renormalised after the matrix, which can change their length, and X
                // is negated to match the mirrored positions.
                Vector3 n = normalMatrix.MultiplyVector(normals[v]).normalized;
                sb.Append("vn ").Append((-n.x).ToString("R", inv)).Append(' ').Append(n.y.ToString("R", inv)).Append(' ').Append(n.z.ToString("R", inv)).Append('\n');
            }
        }
        if (!string.IsNullOrEmpty(materialName)) sb.Append("usemtl ").Append(materialName).Append('\n');
        polygonCount = ObjFaceLines.Append(sb, tris, polygonSizes, remap, indexOffset, true, hasUv, hasNormals, out splitFaceCount);
        // Returns the count of vertices actually written, not the mesh's vertex count, so the
        // caller's offset stays in step with the file.
        return used.Count;
    }

    static bool WritePlainLibrary(string objPath, List<string> rawNames, out string mtlFile, out List<string> names)
    {
        string objBase = Path.GetFileNameWithoutExtension(objPath);
        // The library takes its file name from the OBJ's base name, so each OBJ gets its own .mtl.
        mtlFile = ObjNameSanitizer.FileBase(objBase) + ".mtl";
        names = new List<string>();
        var sb = new StringBuilder("# JalnoNor export\n");
        for (int i = 0; i < rawNames.Count; i++)
        {
            string name = ObjNameSanitizer.MaterialName(rawNames[i], objBase + "_" + (i + 1));
            // Clashing names get a numeric suffix, counting up from 2 until the name is unused, so
            // every usemtl name is unique.
            for (int n = 2; names.Contains(name); n++) name = ObjNameSanitizer.MaterialName(rawNames[i], objBase) + "_" + n;
            names.Add(name);
            // Each material is an opaque white diffuse with no ambient colour, using illumination
            // model 1.
            sb.Append("newmtl ").Append(name).Append("\nKa 0 0 0\nKd 1 1 1\nd 1\nillum 1\n\n");
        }
        try
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(objPath) ?? "", mtlFile), sb.ToString());
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError("[ObjMultiMaterialWriter] Failed to write the material library: " + e.Message);
            // Cleared so that a failed call leaves no file name to reference.
            mtlFile = null;
            return false;
        }
    }
}
