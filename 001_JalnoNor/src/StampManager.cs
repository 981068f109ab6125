using System.Collections.Generic;
using System.IO;
using TriLibCore.SFB;
using UnityEngine;

/// <summary>
/// The stamp (brush tip) library: built-in tips, the tips saved to the library folder, imported
/// image and .abr tips, the active stamp, and the per-stamp colour / luminance-mask state.
/// Selecting a stamp hands its texture to DecalSettings, which every dab reads.
/// </summary>
public class StampManager : MonoBehaviour
{
    [Tooltip("Brush settings the active stamp is handed to.")]
    public DecalSettings decalSettings;
    [Tooltip("Paint engine (the stamp panels reset its colour to white for image stamps).")]
    public PaintEngine paintEngine;
    [Tooltip("Size of the generated built-in tips, pixels.")]
    public int builtInSize = 128;
    [Tooltip("Folder under Application.persistentDataPath where tips saved to the library are written and read.")]
    public string libraryFolderName = "Brushes";

    /// <summary>Every stamp texture, built-in first, then the saved tips, then imported ones in import order.</summary>
    public List<Texture2D> stampTextures = new List<Texture2D>();
    /// <summary>Per stamp: paint with the image's own colours instead of tinting its shape.</summary>
    public List<bool> stampPreserveColor = new List<bool>();
    /// <summary>Index of the active stamp; -1 paints the plain round brush.</summary>
    public int currentStampIndex = -1;
    /// <summary>Files the last dialog load imported.</summary>
    public int lastImportCount;
    /// <summary>True while stamp mode is armed (a stamp tip paints instead of the round brush).</summary>
    public bool stampMode;

    // Original colour pixels of stamps turned into luminance masks, so they can be restored.
    private readonly Dictionary<Texture2D, Color32[]> colorOriginals = new Dictionary<Texture2D, Color32[]>();
    private readonly Dictionary<Texture2D, bool> colorOriginalPreserve = new Dictionary<Texture2D, bool>();
    private Texture2D liveTip;

    /// <summary>The folder saved tips are written to.</summary>
    public string LibraryFolder
    {
        get { return Path.Combine(Application.persistentDataPath, libraryFolderName); }
    }

    /// <summary>
    /// Builds the built-in tips (soft round, hard round, square, speckle) and reads the tips saved in
    /// the library folder, when the library is empty.
    /// </summary>
    public void LoadStampTextures()
    {
        if (stampTextures.Count > 0) return;
        int n = Mathf.Max(8, builtInSize);
        AddBuiltIn("Soft Round", n, (x, y) => Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y)));
        AddBuiltIn("Hard Round", n, (x, y) => x * x + y * y <= 1f ? 1f : 0f);
        AddBuiltIn("Square", n, (x, y) => Mathf.Abs(x) <= 0.9f && Mathf.Abs(y) <= 0.9f ? 1f : 0f);
        System.Random rng = new System.Random(7);
        AddBuiltIn("Speckle", n, (x, y) => x * x + y * y <= 1f && rng.NextDouble() < 0.25 ? 1f : 0f);
        foreach (string file in ImageFileExtensions.FilesIn(LibraryFolder))
        {
            Texture2D tex = ImageFileLoader.Load(file);
            if (tex == null) continue;
            AddImageStampFromTexture(tex, Path.GetFileNameWithoutExtension(file), false);
            Destroy(tex);
        }
    }

    private void AddBuiltIn(string name, int n, System.Func<float, float, float> coverage)
    {
        Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
        Color32[] px = new Color32[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float a = coverage((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f);
                px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
            }
        }
        t.SetPixels32(px);
        t.Apply();
        stampTextures.Add(t);
        stampPreserveColor.Add(false);
    }

    /// <summary>
    /// Adds a copy of source (the caller may destroy its texture) as a new stamp and returns its
    /// index, or -1 when source is null or unreadable. With saveToLibraryFolder the copy is also
    /// written as a PNG to the library folder so it is there next time.
    /// </summary>
    public int AddImageStampFromTexture(Texture2D source, string stampName, bool preserveColor, bool saveToLibraryFolder = false)
    {
        if (source == null) return -1;
        Color32[] px;
        try { px = source.GetPixels32(); }
        catch (System.Exception e)
        {
            Debug.LogWarning("[StampManager] Stamp source is not readable: " + e.Message);
            return -1;
        }
        Texture2D copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        copy.name = string.IsNullOrEmpty(stampName) ? "Stamp " + (stampTextures.Count + 1) : stampName;
        copy.wrapMode = TextureWrapMode.Clamp;
        copy.SetPixels32(px);
        copy.Apply();
        stampTextures.Add(copy);
        stampPreserveColor.Add(preserveColor);
        Debug.Log("[StampManager] Added stamp '" + copy.name + "' (" + copy.width + "x" + copy.height + ") at " + (stampTextures.Count - 1) + ".");
        if (saveToLibraryFolder) TextureLibraryManager.SavePng(LibraryFolder, copy);
        return stampTextures.Count - 1;
    }

    /// <summary>Makes stamp index the active tip and hands it to the brush settings.</summary>
    public void SelectStamp(int index)
    {
        if (index < 0 || index >= stampTextures.Count || stampTextures[index] == null) return;
        currentStampIndex = index;
        stampMode = true;
        ApplyToSettings();
    }

    /// <summary>No stamp: the brush paints its plain round tip.</summary>
    public void ClearStamp()
    {
        currentStampIndex = -1;
        ApplyToSettings();
    }

    public void SetStampMode(bool on)
    {
        stampMode = on;
        if (!on) liveTip = null;
        ApplyToSettings();
    }

    /// <summary>Paints with a tip that is still being edited (Brush Builder); null returns to the active stamp.</summary>
    public void ApplyLiveBrushTip(Texture2D tip)
    {
        liveTip = tip;
        ApplyToSettings();
    }

    private void ApplyToSettings()
    {
        if (decalSettings == null) decalSettings = FindObjectOfType<DecalSettings>(true);
        if (decalSettings == null) return;
        if (liveTip != null)
        {
            decalSettings.texture = liveTip;
            decalSettings.preserveTextureColor = false;
            return;
        }
        bool has = stampMode && currentStampIndex >= 0 && currentStampIndex < stampTextures.Count;
        decalSettings.texture = has ? stampTextures[currentStampIndex] : null;
        decalSettings.preserveTextureColor = has && currentStampIndex < stampPreserveColor.Count
            && stampPreserveColor[currentStampIndex];
    }

    public bool IsLuminanceMask(int index)
    {
        return Valid(index) && colorOriginals.ContainsKey(stampTextures[index]);
    }

    /// <summary>
    /// Turns a colour stamp into a white tip whose alpha is LuminanceAlpha's mask of the image (the
    /// mark direction taken from its border).
    /// </summary>
    public bool ConvertToLuminanceMask(int index)
    {
        if (!Valid(index) || IsLuminanceMask(index)) return false;
        Texture2D t = stampTextures[index];
        Texture2D mask = LuminanceAlpha.BuildMaskAuto(t, t.name);
        if (mask == null) return false;
        colorOriginals[t] = t.GetPixels32();
        colorOriginalPreserve[t] = stampPreserveColor[index];
        t.SetPixels32(mask.GetPixels32());
        t.Apply();
        Destroy(mask);
        stampPreserveColor[index] = false;
        ApplyToSettings();
        return true;
    }

    /// <summary>Undoes ConvertToLuminanceMask: the stamp gets its colour pixels back.</summary>
    public bool RestoreColorStamp(int index)
    {
        if (!IsLuminanceMask(index)) return false;
        Texture2D t = stampTextures[index];
        t.SetPixels32(colorOriginals[t]);
        t.Apply();
        colorOriginals.Remove(t);
        stampPreserveColor[index] = colorOriginalPreserve[t];
        colorOriginalPreserve.Remove(t);
        ApplyToSettings();
        return true;
    }

    /// <summary>Flips a tip's coverage (alpha); colour image stamps are refused.</summary>
    public bool InvertStamp(int index)
    {
        if (!Valid(index) || stampPreserveColor[index]) return false;
        Texture2D t = stampTextures[index];
        Color32[] px = t.GetPixels32();
        for (int i = 0; i < px.Length; i++) px[i].a = (byte)(255 - px[i].a);
        t.SetPixels32(px);
        t.Apply();
        return true;
    }

    /// <summary>Opens a file dialog for images; every picked file becomes a colour stamp. Returns the first new index or -1.</summary>
    public int LoadImageStampFromDialog()
    {
        lastImportCount = 0;
        ExtensionFilter[] filters = { new ExtensionFilter("Images", "png", "jpg", "jpeg", "tga", "bmp"), new ExtensionFilter("All Files", "*") };
        IList<ItemWithStream> picked = NativeDialogs.OpenFilePanel("Load Brush Image", ImageDialogFolder.Start(), filters, true);
        if (picked == null) return -1;
        int first = -1;
        foreach (ItemWithStream item in picked)
        {
            if (item == null || string.IsNullOrEmpty(item.Name) || !File.Exists(item.Name)) continue;
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!tex.LoadImage(File.ReadAllBytes(item.Name)))
            {
                Debug.LogWarning("[StampManager] Could not read image " + item.Name);
                Destroy(tex);
                continue;
            }
            int idx = AddImageStampFromTexture(tex, Path.GetFileNameWithoutExtension(item.Name), true);
            Destroy(tex);
            if (idx < 0) continue;
            lastImportCount++;
            if (first < 0) first = idx;
        }
        return first;
    }

    private bool Valid(int index)
    {
        return index >= 0 && index < stampTextures.Count && stampTextures[index] != null
            && index < stampPreserveColor.Count;
    }
}
