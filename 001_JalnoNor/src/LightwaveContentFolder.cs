using System;
using System.IO;

/// <summary>Tells LightWave object files from other model files.</summary>
public static class LightwaveContentFolder
{
    /// <summary>True for a non-empty path ending in .lwo (any case).</summary>
    public static bool IsLwo(string path)
    {
        return !string.IsNullOrEmpty(path)
            && string.Equals(Path.GetExtension(path), ".lwo", StringComparison.OrdinalIgnoreCase);
    }
}
