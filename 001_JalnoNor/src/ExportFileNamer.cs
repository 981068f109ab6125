using System.Collections.Generic;
using System.Text;

/// <summary>
/// Builds export file names from the stem the user typed, a suffix and the mesh name. A stem of a
/// lone "_" names each file after its submesh instead.
/// </summary>
public static class ExportFileNamer
{
    /// <summary>True for the stem that asks for files named after their meshes ("_").</summary>
    public static bool IsMeshNamesStem(string stem)
    {
        return stem != null && stem.Trim() == "_";
    }

    /// <summary>
    /// The file name without extension. With a normal stem: stem + suffix ("Chair", "_Seat_albedo"
    /// gives "Chair_Seat_albedo"). With the mesh-names stem the submesh name in the suffix leads
    /// ("_Seat_albedo" gives "Seat_albedo"); a suffix without one gets the mesh name
    /// ("_albedo" with "Chair" gives "Chair_albedo").
    /// </summary>
    public static string Compose(string stem, string suffix, string meshName)
    {
        suffix = suffix ?? "";
        if (!IsMeshNamesStem(stem))
        {
            return TextureExporter.SanitizeFilename(string.IsNullOrEmpty(stem) ? "Texture" : stem) + suffix;
        }
        string rest = suffix.TrimStart('_');
        if (rest.IndexOf('_') > 0) return TextureExporter.SanitizeFilename(rest);
        string mesh = string.IsNullOrEmpty(meshName) ? "Texture" : meshName;
        return TextureExporter.SanitizeFilename(mesh) + suffix;
    }

    /// <summary>A submesh name made file-safe (spaces and path characters become '_'), or null when nothing is left.</summary>
    public static string MeshNamePart(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var sb = new StringBuilder(name.Length);
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        foreach (char c in name.Trim())
        {
            sb.Append(char.IsWhiteSpace(c) || System.Array.IndexOf(invalid, c) >= 0 || c == '/' || c == '\\' || c == ':' ? '_' : c);
        }
        string part = sb.ToString().Trim('_', '.');
        return part.Length > 0 ? part : null;
    }

    /// <summary>The name, or the name with the first free "_N" (from 2), claimed in <paramref name="seen"/>.</summary>
    public static string Uniquify(string name, HashSet<string> seen)
    {
        string candidate = name;
        for (int n = 2; seen.Contains(candidate); n++) candidate = name + "_" + n;
        seen.Add(candidate);
        return candidate;
    }
}
