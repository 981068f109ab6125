using System.IO;
using UnityEngine;

/// <summary>Where image file dialogs open, and the model importer they look at.</summary>
public static class ImageDialogFolder
{
    /// <summary>
    /// The texture start folder of the folder router; when it has none, the folder of the loaded
    /// model, since a model's textures usually sit next to it. "" lets the dialog choose.
    /// </summary>
    public static string Start()
    {
        string start = FolderRouter.Start(FolderPurpose.ImportTexture);
        if (!string.IsNullOrEmpty(start)) return start;
        ModelImporter importer = CurrentModelImporter();
        if (importer != null && !string.IsNullOrEmpty(importer.currentFilePath))
        {
            string dir = Path.GetDirectoryName(importer.currentFilePath);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) return dir;
        }
        return "";
    }

    /// <summary>The scene's model importer, or null when there is none.</summary>
    public static ModelImporter CurrentModelImporter()
    {
        return Object.FindObjectOfType<ModelImporter>();
    }
}
