/*
 * Converts a retopo builder into Wavefront OBJ text and writes it to disk. Positions are written
 * at the given lift, then one normal per vertex, then faces that refer to both by the same 1-based
 * index, with quads kept as quads. The results are exposed through static fields, LastError and
 * the triangle and quad counts. Each Write resets these fields, so they describe only the most
 * recent call for every caller. The whole text is built in memory before the file is written.
 */
using System.IO;
using System.Text;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

public static class RetopoObjWriter
{
    public static string LastError = "";
    public static int LastQuadCount;
    public static int LastTriangleCount;

    public static bool Write(RetopoMeshBuilder builder, float lift, string objPath)
    {
        LastQuadCount = LastTriangleCount = 0;
        LastError = "";

        if (builder == null)
        {
            LastError = "No retopo mesh.";
            return false;
        }
        if (builder.FaceCount == 0 || builder.VertexCount == 0)
        {
            LastError = "The retopo mesh is empty - build a face first.";
            return false;
        }
        if (string.IsNullOrEmpty(objPath))
        {
            LastError = "No file path.";
            return false;
        }

        // The invariant culture keeps '.' as the decimal separator in whatever locale the app
        // runs.
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Rough starting capacity: about 64 characters per vertex and 24 per face.
        StringBuilder sb = new StringBuilder(
            builder.VertexCount * 64 + builder.FaceCount * 24);

        sb.Append("# JalnoNor - Retopo export\n");
        sb.Append("# ").Append(builder.VertexCount).Append(" vertices, ")
          .Append(builder.FaceCount).Append(" faces, lift ")
          .Append(lift.ToString("0.0000", inv)).Append('\n');
        sb.Append("o RetopoMesh\n");

        for (int i = 0; i < builder.VertexCount; i++)
        {
            Vector3 p = builder.vertices[i].Displayed(lift);

            // The "R" round-trip format writes floats so they read back to the same value.
            sb.Append("v ").Append(p.x.ToString("R", inv)).Append(' ')
              .Append(p.y.ToString("R", inv)).Append(' ')
              .Append(p.z.ToString("R", inv)).Append('\n');
        }

        for (int i = 0; i < builder.VertexCount; i++)
        {
            Vector3 n = builder.vertices[i].normal;
            sb.Append("vn ").Append(n.x.ToString("R", inv)).Append(' ')
              .Append(n.y.ToString("R", inv)).Append(' ')
              .Append(n.z.ToString("R", inv)).Append('\n');
        }

        for (int f = 0; f < builder.FaceCount; f++)
        {
            int[] idx = builder.faces[f].indices;
            // Faces with fewer than three indices are skipped and not counted.
            if (idx == null || idx.Length < 3) continue;

            sb.Append('f');
            for (int i = 0; i < idx.Length; i++)
            {
                // OBJ indices start at 1, so vertex 0 is written as "1//1": position and normal,
                // with no texture coordinate.
                int v = idx[i] + 1;
                sb.Append(' ').Append(v).Append("//").Append(v);
            }
            sb.Append('\n');

            if (idx.Length == 4) LastQuadCount++;
            else if (idx.Length == 3) LastTriangleCount++;
        }

        // Errors while writing, such as a bad path or missing permission, are caught. The message
        // is stored in LastError and the method returns false.
        try
        {
            File.WriteAllText(objPath, sb.ToString());
            return true;
        }
        catch (System.Exception e)
        {
            LastError = e.Message;
            Debug.LogError("[RetopoObjWriter] Failed to write '" + objPath + "': " + e.Message);
            return false;
        }
    }
}
