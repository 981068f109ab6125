using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// Where the texture factory and the pattern maker send a generated tile, and how they take an
/// image in: an image file from the open dialog, a PNG through the save dialog, the Textures
/// library, a reference window, or a new paint layer. Each sink receives a tile of its own.
/// </summary>
public static class GeneratedTileOutput
{
    /// <summary>An image picked with the open dialog, with its file name; null when cancelled or unreadable.</summary>
    public static Texture2D LoadFromDialog(string title, out string name)
    {
        name = null;
        IList<ItemWithStream> picked = NativeDialogs.OpenFilePanel(title, ImageDialogFolder.Start(), ImageFileExtensions.Filters(), false);
        if (picked == null || picked.Count == 0 || !picked[0].HasData) return null;
        string path = picked[0].Name;
        Texture2D tex = ImageFileLoader.Load(path);
        if (tex == null) { ImageLoadAlert.Failure(path); return null; }
        name = Path.GetFileNameWithoutExtension(path);
        return tex;
    }

    /// <summary>A readable RGBA32 copy of any texture (render textures read back), or null.</summary>
    public static Texture2D ReadableCopy(Texture source, string name)
    {
        if (source == null) return null;
        Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false) { name = name };
        if (source is Texture2D t2) copy.SetPixels32(t2.GetPixels32());
        else
        {
            RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0);
            Graphics.Blit(source, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
        }
        copy.wrapMode = TextureWrapMode.Repeat;
        copy.Apply();
        return copy;
    }

    /// <summary>The open reference windows that hold an image.</summary>
    public static List<ReferenceImageWindow> ReferenceWindows(ReferenceImageController references)
    {
        List<ReferenceImageWindow> list = new List<ReferenceImageWindow>();
        if (references == null) return list;
        foreach (ReferenceImageWindow w in references.windows)
            if (w != null && w.CurrentImageTexture() != null) list.Add(w);
        return list;
    }

    /// <summary>The title a reference window shows, or "Reference".</summary>
    public static string ReferenceName(ReferenceImageWindow w)
    {
        return w.titleLabel != null && !string.IsNullOrEmpty(w.titleLabel.text) ? w.titleLabel.text : "Reference";
    }

    /// <summary>Writes the tile as a PNG where the save dialog says; false when cancelled.</summary>
    public static bool SavePng(Texture2D tile, string defaultName, StatusBarController status)
    {
        if (tile == null) return false;
        ItemWithStream item = NativeDialogs.SaveFilePanel("Save PNG", "", defaultName, "png");
        if (item == null || !item.HasData) return false;
        string path = item.Name.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase) ? item.Name : item.Name + ".png";
        Texture2D marked = TrialWatermark.MarkedCopyIfTrial(tile);
        File.WriteAllBytes(path, marked.EncodeToPNG());
        if (marked != tile) UnityEngine.Object.Destroy(marked);
        Say(status, "Saved " + path);
        return true;
    }

    /// <summary>Adds the tile to the Textures library and selects it.</summary>
    public static void ToTextureLibrary(Texture2D tile, string name, TextureLibraryManager library, TexturesPanel panel)
    {
        if (tile == null || library == null) return;
        int index = library.AddTextureFromTexture(tile, name, false);
        if (index < 0) return;
        if (panel != null) panel.RefreshAndSelect(index);
        else library.SelectTexture(index);
    }

    /// <summary>Opens the tile in a new reference window (which keeps it).</summary>
    public static void ToReference(Texture2D tile, string name, ReferenceImageController references)
    {
        if (tile == null || references == null) return;
        references.AddReferenceFromTexture(tile, name);
    }

    /// <summary>Adds a new paint layer holding the tile across the UV square.</summary>
    public static void ToLayer(Texture2D tile, string name, LayerManager layers, StatusBarController status)
    {
        if (tile == null) return;
        if (layers == null || !layers.HasLayers()) { Say(status, "Load a model first - there is no layer to add to."); return; }
        layers.AddImageLayerUndoable(name, tile);
    }

    static void Say(StatusBarController status, string message)
    {
        if (status != null) status.SetStatus(message);
        else Debug.Log("[TileOutput] " + message);
    }
}
