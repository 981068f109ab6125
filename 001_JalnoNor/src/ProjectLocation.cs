using System.IO;

/// <summary>
/// A saved project's location as the lists show it: a packed file (.mpaintz / .mpaint), a
/// project folder, or a folder's manifest (project.smp).
/// </summary>
public static class ProjectLocation
{
    /// <summary>True when the file or folder is still on disk.</summary>
    public static bool Exists(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return File.Exists(path) || Directory.Exists(path);
    }

    /// <summary>The name shown for a location: the file name without its extension; for a
    /// manifest or a folder, the folder's name.</summary>
    public static string DisplayName(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        string trimmed = path.TrimEnd('/', '\\');
        if (string.Equals(Path.GetFileName(trimmed), ProjectPaths.ManifestFileName, System.StringComparison.OrdinalIgnoreCase))
            trimmed = Path.GetDirectoryName(trimmed) ?? trimmed;
        string name = Path.GetFileNameWithoutExtension(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}
