using System.IO;

/// <summary>
/// What a model's submeshes are called in the panel, by the kind of model that
/// is loaded: surfaces for LightWave files, materials for the common
/// interchange formats, meshes otherwise.
/// </summary>
public static class MeshSectionTerminology
{
    /// <summary>The name the panel uses until a model is loaded.</summary>
    public static readonly string defaultTitle = "MESHES";

    public static string TitleForPath(string path)
    {
        // No path, or a file with no extension, keeps the generic "MESHES" title.
        if (string.IsNullOrEmpty(path)) return defaultTitle;
        string ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return defaultTitle;
        // Lower-cased first, so ".FBX" and ".fbx" give the same result.
        ext = ext.ToLowerInvariant();
        if (ext == ".lwo" || ext == ".lws") return "SURFACES";
        if (ext == ".fbx" || ext == ".obj" || ext == ".blend" ||
            ext == ".iavatar" || ext == ".ccproject" || ext == ".iprop")
            return "MATERIALS";
        return defaultTitle;
    }

    /// <summary>The singular noun, for tooltips and the notes under the buttons.</summary>
    public static string NounForPath(string path)
    {
        string title = TitleForPath(path);
        // Checks against the exact title strings TitleForPath returns, so any change there has to
        // be made here too.
        if (title == "SURFACES") return "surface";
        if (title == "MATERIALS") return "material";
        return "mesh";
    }

    /// <summary>The plural of <see cref="NounForPath"/>.</summary>
    public static string PluralForPath(string path)
    {
        string noun = NounForPath(path);
        // "mesh" is the only noun here whose plural isn't formed by adding "s".
        return noun == "mesh" ? "meshes" : noun + "s";
    }

    public static string HelpNoteForPath(string path)
    {
        string noun = NounForPath(path);
        string plural = PluralForPath(path);
        return "Toggle each " + noun + " visible or locked. Hidden " + plural +
               " can't be painted; locked " + plural + " stay visible but " +
               "reject paint. Ctrl+click a row to locate its " + noun + ": " +
               "it flashes and the camera moves to it.";
    }

    public static string ShowAllTooltipForPath(string path)
    {
        return "Make every " + NounForPath(path) + " visible";
    }

    public static string UnlockAllTooltipForPath(string path)
    {
        return "Unlock every " + NounForPath(path) + " so it can be painted";
    }
}
