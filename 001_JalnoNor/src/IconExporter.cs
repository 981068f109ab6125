using System.IO;
using UnityEngine;

/// <summary>Writes the pixelized icon of the <see cref="IconBuilderController"/> as a PNG at its export size.</summary>
public class IconExporter : MonoBehaviour
{
    [Tooltip("The icon builder whose pixelized copy is written.")]
    public IconBuilderController icon;
    [Tooltip("Used for file-name cleaning.")]
    public TextureExporter textureExporter;
    [Tooltip("Shows the result.")]
    public StatusBarController statusBar;

    /// <summary>The file name an export with this stem writes, e.g. "Sword_icon_64.png".</summary>
    public string PlannedFileName(string stem)
    {
        int size = icon != null ? icon.exportSize : 0;
        return TextureExporter.SanitizeFilename(string.IsNullOrEmpty(stem) ? "Icon" : stem) + "_icon_" + size + ".png";
    }

    /// <summary>Writes the icon into <paramref name="folder"/>; false when there is no icon or the write fails.</summary>
    public bool ExportTo(string folder, string stem)
    {
        if (icon == null || !icon.IsIconLoaded()) return Report("No icon is loaded.", false);
        icon.Pixelize();
        Texture2D tex = icon.lastPixelized;
        if (tex == null) return Report("The icon has no paint yet.", false);
        string path = Path.Combine(folder, PlannedFileName(stem));
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(path, tex.EncodeToPNG());
        }
        catch (System.Exception e)
        {
            return Report("Icon export failed: " + e.Message, false);
        }
        return Report("Exported icon " + Path.GetFileName(path) + " (" + tex.width + " x " + tex.height + ").", true);
    }

    bool Report(string message, bool ok)
    {
        if (ok) Debug.Log("[IconExporter] " + message);
        else Debug.LogWarning("[IconExporter] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
        return ok;
    }
}
