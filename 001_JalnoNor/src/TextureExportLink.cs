using System.IO;
using UnityEngine;

// “Update texture on Save” — remembers the export folder, file stem and options of a texture
// export so a later save can overwrite that file. Can be restored from a project file.
public class TextureExportLink : MonoBehaviour
{
    public bool armed;
    public string folder = "";
    public string stem = "";
    public bool allSubmeshes = true;
    public bool merge = true;
    public TextureFileFormat format = TextureFileFormat.Png;
    public bool fromProject;

    // True when armed with both a folder and a stem.
    public bool HasTarget()
    {
        // Armed alone is not enough: an empty folder or stem means no target.
        return armed && !string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(stem);
    }

    // Remembers the export target and options; the short overload uses PNG.
    public void Arm(string exportFolder, string exportStem, bool optAllSubmeshes, bool optMerge)
    {
        Arm(exportFolder, exportStem, optAllSubmeshes, optMerge, TextureFileFormat.Png);
    }

    public void Arm(string exportFolder, string exportStem, bool optAllSubmeshes, bool optMerge, TextureFileFormat exportFormat)
    {
        armed = true;
        // Null arguments become empty strings, so a null folder or stem leaves the link armed but
        // with HasTarget false.
        folder = exportFolder ?? "";
        stem = exportStem ?? "";
        allSubmeshes = optAllSubmeshes;
        merge = optMerge;
        format = exportFormat;
        // A fresh export is never marked as project-restored.
        fromProject = false;
    }

    // Restores the link stored in a project file.
    public void RestoreFromProject(bool wasLinked, string exportFolder, string exportStem, bool optAllSubmeshes, bool optMerge)
    {
        RestoreFromProject(wasLinked, exportFolder, exportStem, optAllSubmeshes, optMerge, TextureFileFormat.Png);
    }

    public void RestoreFromProject(bool wasLinked, string exportFolder, string exportStem, bool optAllSubmeshes, bool optMerge, TextureFileFormat exportFormat)
    {
        // Clears first, so an unlinked or incomplete stored link leaves no stale target from
        // before.
        Clear();
        // Unlike Arm, an empty folder or stem here leaves the link disarmed.
        if (!wasLinked || string.IsNullOrEmpty(exportFolder) || string.IsNullOrEmpty(exportStem))
            return;
        armed = true;
        folder = exportFolder;
        stem = exportStem;
        allSubmeshes = optAllSubmeshes;
        merge = optMerge;
        format = exportFormat;
        fromProject = true;
    }

    public void Clear()
    {
        // allSubmeshes and merge are left as they were; only target, format and origin reset.
        armed = false;
        folder = "";
        stem = "";
        format = TextureFileFormat.Png;
        fromProject = false;
    }

    public void ClearForNewSession()
    {
        Clear();
    }

    // Display file name of the remembered target: `<mesh name>.<ext>` for the mesh-names stem,
    // otherwise the sanitized stem plus extension. Empty when no target is remembered.
    public string TargetFileName()
    {
        if (!HasTarget()) return "";
        // Extension comes from the remembered format, e.g. Png gives ".png".
        string ext = "." + TextureFileFormats.Extension(format);
        // The mesh-names stem yields one file per mesh, so only a placeholder name can be shown.
        return ExportFileNamer.IsMeshNamesStem(stem)
            ? "<mesh name>" + ext
            : TextureExporter.SanitizeFilename(stem) + ext;
    }

    // Full path of `TargetFileName` under the remembered folder; empty when no target.
    public string TargetFullPath()
    {
        if (!HasTarget()) return "";
        // Holds the "<mesh name>" placeholder for the mesh-names stem, so it is not a real file
        // path then.
        return Path.Combine(folder, TargetFileName());
    }
}
