using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using JalnoNor.Gltf;

/// <summary>
/// Minimal binary STL writer for the scaled-model export.
///
/// Units: STL has no in-file unit field, so the measurement scale is baked
/// into the vertex positions and the values are plain millimetres, which is
/// the convention every slicer assumes.
/// </summary>
public static class AlsavanStlWriter
{
    /// <summary>
    /// This is shared static state, so it holds the error from the most recent call only.
    /// </summary>
    public static string LastError = "";

    // Writes the given parts (in Unity space, with toRootLocal already carrying
    // the model-local transform) to `path`, scaled by `mmPerUnit`.  Returns the
    // triangle count, or <0 on failure - check LastError.
    public static int Write(string path, List<GlbExportPart> parts, float mmPerUnit)
    {
        LastError = "";
        if (string.IsNullOrEmpty(path))
        {
            LastError = "No file path.";
            return -1;
        }
        if (parts == null || parts.Count == 0)
        {
            LastError = "Nothing to write.";
            return -1;
        }
        // The negated test also rejects a NaN factor.
        if (!(mmPerUnit > 0f))
        {
            LastError = "The scale factor is not a positive number.";
            return -1;
        }

        try
        {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (BinaryWriter w = new BinaryWriter(fs))
            {
                // 80-byte header.  Declares the mm convention explicitly because
                // there is no other place for it in a binary STL.
                byte[] header = new byte[80];
                byte[] tag = Encoding.ASCII.GetBytes("JalnoNor Alsavan Adeptus - millimeters");
                // Tags longer than 80 bytes are cut off, and shorter ones are padded with zero
                // bytes.
                Array.Copy(tag, header, Mathf.Min(tag.Length, 80));
                w.Write(header);

                // The count field sits right after the header at byte 80 and is rewritten once the
                // loop knows the real total.
                long triCountPos = fs.Position;
                w.Write((uint)0); // placeholder, patched once we know the total

                int triCount = 0;
                for (int p = 0; p < parts.Count; p++)
                {
                    GlbExportPart part = parts[p];
                    if (part == null || part.mesh == null) continue;

                    Vector3[] verts = part.mesh.vertices;
                    // Triangles straight off the submesh's index buffer, or the
                    // whole mesh when the submesh index is out of range.
                    int[] tris = part.submeshIndex >= 0 && part.submeshIndex < part.mesh.subMeshCount
                        ? part.mesh.GetTriangles(part.submeshIndex)
                        : part.mesh.triangles;

                    Matrix4x4 M = part.toRootLocal;
                    // The i + 2 bound drops a trailing partial triangle when the index count is
                    // not a multiple of three.
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        // The model-local transform comes first and the mm factor second, so the
                        // factor scales the final positions.
                        Vector3 a = M.MultiplyPoint3x4(verts[tris[i]]) * mmPerUnit;
                        Vector3 b = M.MultiplyPoint3x4(verts[tris[i + 1]]) * mmPerUnit;
                        Vector3 c = M.MultiplyPoint3x4(verts[tris[i + 2]]) * mmPerUnit;
                        EmitTriangle(w, a, b, c);
                        triCount++;
                    }
                }

                // The seek comes back to the placeholder; disposing the writer then flushes the
                // file with the correct count.
                fs.Seek(triCountPos, SeekOrigin.Begin);
                w.Write((uint)triCount);
                return triCount;
            }
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return -1;
        }
    }

    // Unity is Y-up; slicers expect Z-up.  Swapping Y and Z stands the model
    // upright but mirrors it, so the winding is reversed (a, c, b) to keep the
    // faces pointing outward.
    static void EmitTriangle(BinaryWriter w, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 sa = Swap(a), sb = Swap(b), sc = Swap(c);

        // The normal is crossed in the same a, c, b order that is written, so it matches the
        // reversed winding.
        Vector3 n = Vector3.Cross(sc - sa, sb - sa);
        float len = n.magnitude;
        n = len > 1e-12f ? n / len : Vector3.zero;
        // Degenerate triangles get a zero normal.

        WriteVec(w, n);
        WriteVec(w, sa);
        WriteVec(w, sc);
        WriteVec(w, sb);
        // Each record is 12 floats plus 2 bytes, which is 50 bytes per triangle.
        w.Write((ushort)0); // no attribute byte count
    }

    static Vector3 Swap(Vector3 v)
    {
        return new Vector3(v.x, v.z, v.y);
    }

    static void WriteVec(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }
}
