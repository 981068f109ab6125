using System;
using System.IO;

/// <summary>Makes a picked save path end in the extension of the format being written.</summary>
public static class SaveFileExtension
{
    /// <summary>
    /// The path with ".ext" appended unless it already ends in it (case ignored), e.g. ("a", "fbx")
    /// gives "a.fbx" and ("a.FBX", "fbx") stays "a.FBX".
    /// </summary>
    public static string Ensure(string path, string extension)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(extension)) return path;
        string ext = "." + extension.TrimStart('.');
        return string.Equals(Path.GetExtension(path), ext, StringComparison.OrdinalIgnoreCase) ? path : path + ext;
    }
}
