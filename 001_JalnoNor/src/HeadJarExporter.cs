using System;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>Writes a laid-out sheet as JPEG pages next to the file name the user picks ("name.jpg", or "name-1.jpg", "name-2.jpg" ... when tiled).</summary>
public class HeadJarExporter : MonoBehaviour
{
    [Tooltip("JPEG quality, 1..100.")]
    public int jpegQuality = 95;

    public event Action<string> OnExportComplete;
    public event Action<string> OnExportError;

    /// <summary>Asks for a file name, then writes the pages. False when cancelled or a write failed.</summary>
    public bool ExportSheet(HeadJarSheetBuilder.Sheet sheet, string baseName)
    {
        if (sheet == null || sheet.pages == null || sheet.pages.Count == 0)
        {
            Error("There is no sheet to export.");
            return false;
        }
        ItemWithStream item = NativeDialogs.SaveFilePanel("Export Head In A Jar Sheet", FolderRouter.Start(FolderPurpose.ExportTexture), baseName, "jpg");
        if (item == null || !item.HasData) return false;
        string path = SaveFileExtension.Ensure(item.Name, "jpg");
        return WritePages(sheet, path);
    }

    /// <summary>Writes the pages to <paramref name="path"/> (numbered when there are several).</summary>
    public bool WritePages(HeadJarSheetBuilder.Sheet sheet, string path)
    {
        string dir = Path.GetDirectoryName(path) ?? "";
        string stem = Path.GetFileNameWithoutExtension(path);
        try
        {
            if (dir.Length > 0) Directory.CreateDirectory(dir);
            for (int i = 0; i < sheet.pages.Count; i++)
            {
                string file = sheet.pages.Count == 1 ? path : Path.Combine(dir, stem + "-" + (i + 1) + ".jpg");
                Texture2D page = TrialWatermark.MarkedCopyIfTrial(sheet.pages[i]);
                File.WriteAllBytes(file, page.EncodeToJPG(Mathf.Clamp(jpegQuality, 1, 100)));
                if (page != sheet.pages[i]) UnityEngine.Object.Destroy(page);
            }
        }
        catch (Exception ex)
        {
            Error("Could not write the sheet: " + ex.Message);
            return false;
        }
        FolderRouter.RecordUse(FolderPurpose.ExportTexture, path);
        string msg = sheet.pages.Count == 1 ? "Sheet saved: " + path : sheet.pages.Count + " pages saved next to " + path;
        Debug.Log("[HeadJarExporter] " + msg);
        if (OnExportComplete != null) OnExportComplete(msg);
        return true;
    }

    private void Error(string message)
    {
        Debug.LogWarning("[HeadJarExporter] " + message);
        if (OnExportError != null) OnExportError(message);
    }
}
