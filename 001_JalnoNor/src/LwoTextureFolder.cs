using System.IO;
using UnityEngine;

/// <summary>
/// After a LightWave object imports, remembers the folder its image clips were found in as the
/// texture import folder, so the next texture dialog opens beside the object's images.
/// </summary>
public static class LwoTextureFolder
{
    public static void Learn(LwoDocument doc, string lwoPath)
    {
        if (doc == null) return;
        for (int i = 0; i < doc.clips.Count; i++)
        {
            LwoClip clip = doc.clips[i];
            string path = !string.IsNullOrEmpty(clip.resolvedPath) ? clip.resolvedPath
                : LwoMaterialBuilder.ResolveClipPath(clip.fileName, lwoPath);
            if (string.IsNullOrEmpty(path)) continue;
            string folder = Path.GetDirectoryName(path);
            FolderRouter.RecordUse(FolderPurpose.ImportTexture, folder);
            Debug.Log("[LwoTextureFolder] Texture folder of " + Path.GetFileName(lwoPath) + ": " + folder);
            return;
        }
    }
}
