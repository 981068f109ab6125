using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The brush's texture library: the app's built-in textures, the user's textures read from the
/// library folders at start-up, and textures added while working. Selecting one makes it the
/// pattern the brush paints through.
/// </summary>
public class TextureLibraryManager : MonoBehaviour
{
    [Tooltip("Brush settings whose pattern texture the selection drives.")]
    public DecalSettings decalSettings;

    [Tooltip("Folder under Application.persistentDataPath where saved library textures are written and read.")]
    public string libraryFolderName = "Textures";

    [Tooltip("More folders whose images are listed in the library.")]
    public List<string> extraFolders = new List<string>();

    /// <summary>Every texture in the library, in list order.</summary>
    public List<Texture2D> textures = new List<Texture2D>();

    /// <summary>The textures the app itself provides; they are never written to disk.</summary>
    public List<Texture2D> builtIns = new List<Texture2D>();

    /// <summary>Index into textures of the selected texture, or -1.</summary>
    public int selectedIndex = -1;

    /// <summary>The folder saved textures are written to.</summary>
    public string LibraryFolder
    {
        get { return Path.Combine(Application.persistentDataPath, libraryFolderName); }
    }

    private void Start()
    {
        var folders = new List<string> { LibraryFolder };
        folders.AddRange(extraFolders);
        foreach (string folder in folders)
        {
            foreach (string file in ImageFileExtensions.FilesIn(folder))
            {
                Texture2D tex = ImageFileLoader.Load(file);
                if (tex != null) textures.Add(tex);
            }
        }
    }

    public void AddBuiltInTexture(Texture2D texture)
    {
        if (texture == null) return;
        if (!builtIns.Contains(texture)) builtIns.Add(texture);
        if (!textures.Contains(texture)) textures.Add(texture);
    }

    public bool IsBuiltIn(Texture2D texture)
    {
        return texture != null && builtIns.Contains(texture);
    }

    /// <summary>
    /// Adds a copy of source (the caller keeps and may destroy the source). With
    /// saveToLibraryFolder the copy is also written as a PNG to the library folder so it is there
    /// next time. Returns its index, or -1 when the pixels cannot be read.
    /// </summary>
    public int AddTextureFromTexture(Texture2D source, string textureName, bool saveToLibraryFolder)
    {
        if (source == null) return -1;
        Texture2D copy;
        try
        {
            copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
            copy.SetPixels32(source.GetPixels32());
            copy.Apply(true);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TextureLibraryManager] Could not read the texture: " + e.Message);
            return -1;
        }
        copy.name = string.IsNullOrEmpty(textureName) ? "Texture" : textureName;
        copy.wrapMode = TextureWrapMode.Repeat;
        textures.Add(copy);
        if (saveToLibraryFolder) SavePng(LibraryFolder, copy);
        return textures.Count - 1;
    }

    /// <summary>Makes the texture at index the brush pattern.</summary>
    public void SelectTexture(int index)
    {
        if (index < 0 || index >= textures.Count) return;
        selectedIndex = index;
        if (decalSettings != null) decalSettings.patternTexture = textures[index];
    }

    /// <summary>Drops the selection and the brush pattern.</summary>
    public void ClearTexture()
    {
        selectedIndex = -1;
        if (decalSettings != null) decalSettings.patternTexture = null;
    }

    /// <summary>
    /// Shows a texture still being made (the Brush Builder's pad) as the pattern without adding it;
    /// null goes back to the selected library texture.
    /// </summary>
    public void ApplyLiveTexture(Texture2D live)
    {
        if (decalSettings == null) return;
        decalSettings.patternTexture = live != null ? live
            : selectedIndex >= 0 && selectedIndex < textures.Count ? textures[selectedIndex] : null;
    }

    /// <summary>Writes the texture as a PNG named after it into folder, numbering the name when taken.</summary>
    internal static void SavePng(string folder, Texture2D texture)
    {
        try
        {
            Directory.CreateDirectory(folder);
            string safe = string.Join("_", texture.name.Split(Path.GetInvalidFileNameChars()));
            string path = Path.Combine(folder, safe + ".png");
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, safe + " " + n + ".png");
            File.WriteAllBytes(path, texture.EncodeToPNG());
            Debug.Log("[TextureLibraryManager] Saved " + path);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TextureLibraryManager] Could not save " + texture.name + ": " + e.Message);
        }
    }
}
