using System;
using System.IO;

/// <summary>
/// Finds the file an OBJ or MTL names (a material library, a texture map). Names written on
/// another system are taken as they come: either slash, an absolute path from another machine,
/// or a different letter case.
/// </summary>
public static class ObjPathResolver
{
    /// <summary>
    /// The existing file the reference names: as written, then relative to primaryDir, then to
    /// fallbackDir, then its bare file name in either folder. Null when none exists.
    /// </summary>
    public static string Resolve(string primaryDir, string fallbackDir, string reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        string name = reference.Trim().Trim('"').Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (name.Length == 0) return null;
        try
        {
            if (Path.IsPathRooted(name) && File.Exists(name)) return Path.GetFullPath(name);
            string fileName = Path.GetFileName(name);
            foreach (string dir in new[] { primaryDir, fallbackDir })
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string relative = name.TrimStart(Path.DirectorySeparatorChar);
                // A drive-letter path from Windows is not rooted here; its tail may still be relative.
                int colon = relative.IndexOf(':');
                if (colon >= 0) relative = relative.Substring(colon + 1).TrimStart(Path.DirectorySeparatorChar);
                string candidate = Path.Combine(dir, relative);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                foreach (string file in Directory.GetFiles(dir))
                    if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase)) return Path.GetFullPath(file);
            }
        }
        catch (Exception)
        {
        }
        return null;
    }
}
