using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Reads the UV layout of an OBJ file as a list of triangles, in face order, each polygon split
/// into a fan from its first corner. Positions and normals are not read.
/// </summary>
public class ObjUvReader
{
    /// <summary>The UVs of one triangle's three corners.</summary>
    public class TriUV
    {
        public Vector2 uv0;
        public Vector2 uv1;
        public Vector2 uv2;
    }

    /// <summary>False with a plain message when the file cannot be read or has no UVs.</summary>
    public static bool Read(string path, out List<TriUV> triangles, out string error)
    {
        triangles = new List<TriUV>();
        error = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            error = "OBJ file not found: " + path;
            return false;
        }
        var uvs = new List<Vector2>();
        var corner = new List<Vector2>();
        int lineNumber = 0;
        try
        {
            foreach (string raw in File.ReadLines(path))
            {
                lineNumber++;
                string line = raw.Trim();
                if (line.StartsWith("vt ", StringComparison.Ordinal) || line.StartsWith("vt\t", StringComparison.Ordinal))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    uvs.Add(new Vector2(Parse(p, 1), Parse(p, 2)));
                }
                else if (line.StartsWith("f ", StringComparison.Ordinal) || line.StartsWith("f\t", StringComparison.Ordinal))
                {
                    string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    corner.Clear();
                    for (int i = 1; i < p.Length; i++)
                    {
                        string[] idx = p[i].Split('/');
                        int vt;
                        if (idx.Length < 2 || !int.TryParse(idx[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out vt))
                        {
                            error = Path.GetFileName(path) + " has a face without UVs (line " + lineNumber + "). Both OBJs need UVs.";
                            return false;
                        }
                        vt = vt < 0 ? uvs.Count + vt : vt - 1;
                        if (vt < 0 || vt >= uvs.Count)
                        {
                            error = Path.GetFileName(path) + " names a UV that does not exist (line " + lineNumber + ").";
                            return false;
                        }
                        corner.Add(uvs[vt]);
                    }
                    for (int i = 1; i + 1 < corner.Count; i++)
                        triangles.Add(new TriUV { uv0 = corner[0], uv1 = corner[i], uv2 = corner[i + 1] });
                }
            }
        }
        catch (Exception e)
        {
            error = "Could not read " + Path.GetFileName(path) + ": " + e.Message;
            return false;
        }
        if (triangles.Count == 0)
        {
            error = Path.GetFileName(path) + " has no faces.";
            return false;
        }
        return true;
    }

    private static float Parse(string[] parts, int index)
    {
        float value;
        return index < parts.Length && float.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
    }
}
