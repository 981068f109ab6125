/*
 * Builds a square with the surface builder and loads it as the current model, then keeps a square,
 * point-filtered copy of its painting at the export size. OpenIcon must run first; the copy is
 * only rebuilt while the importer's current model is still that square. Update rebuilds it at most
 * once per refresh interval while painting, and changing the size or mode rebuilds it at once.
 * Each rebuild samples the first painted texture, destroys every texture it was handed, reuses the
 * output texture when the size is unchanged, then raises OnIconChanged.
 */
using System;
using System.Collections.Generic;
using JalnoNor.IconBuilder;
using UnityEngine;

/// <summary>
/// The icon builder: loads a paintable square as the model, and while it is loaded keeps a
/// pixelized copy of the painting at the export size (hard = nearest texel, soft = box average)
/// for the preview window and the exporter.
/// </summary>
public class IconBuilderController : MonoBehaviour
{
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public LayeredTextureExporter layeredExporter;
    public StatusBarController statusBar;
    public IconSurfaceBuilder builder;
    public IconOptionBar optionBar;
    public IconPreviewWindow previewWindow;

    [Tooltip("Side of the exported icon in pixels.")]
    public int exportSize = IconBuilderMap.DefaultSize;
    [Tooltip("Hard: every icon pixel takes one canvas texel. Soft: the average of its block.")]
    public bool hardPixels = true;
    [Tooltip("Seconds between refreshes of the pixelized copy while painting.")]
    public float refreshInterval = 0.5f;

    public Texture2D lastPixelized { get; private set; }
    public int lastPixelizedSize { get; private set; }
    public bool lastPixelizedHard { get; private set; }

    /// <summary>Raised after the pixelized copy changed.</summary>
    public event Action OnIconChanged;

    private GameObject iconRoot;
    private float nextRefresh;

    public bool IsIconLoaded()
    {
        // Loading any other model makes this false, which stops the refreshes and the pixelizing.
        return iconRoot != null && appManager != null && appManager.modelImporter != null
            && appManager.modelImporter.currentModel == iconRoot;
    }

    public string ModeLabel()
    {
        return hardPixels ? "Pixel Hard" : "Pixel Soft";
    }

    /// <summary>Starts a new icon: the square replaces the current model and gets painted.</summary>
    public void OpenIcon()
    {
        if (builder == null || appManager == null) return;
        iconRoot = builder.BuildSurface();
        appManager.LoadRebuiltModel(iconRoot, null);
        if (statusBar != null) statusBar.SetStatus("Icon ready: paint on the square. " + exportSize + " x " + exportSize + ", " + ModeLabel() + ".");
        // Zero lets the first Update after painting starts refresh without waiting out an
        // interval.
        nextRefresh = 0f;
    }

    public void SetExportSize(int size)
    {
        // Keeps n positive for the block divisions in Pixelize.
        exportSize = Mathf.Clamp(size, 1, 4096);
        Pixelize();
    }

    public void SetHard(bool hard)
    {
        hardPixels = hard;
        Pixelize();
    }

    void Update()
    {
        // Unscaled time keeps the refresh running when the time scale is zero.
        if (Time.unscaledTime < nextRefresh || !IsIconLoaded() || paintEngine == null || !paintEngine.isPainting) return;
        nextRefresh = Time.unscaledTime + refreshInterval;
        Pixelize();
    }

    /// <summary>Rebuilds the pixelized copy from the square's painted composite.</summary>
    public void Pixelize()
    {
        if (!IsIconLoaded() || paintEngine == null) return;
        List<Texture2D> painted = paintEngine.GetPaintedTextures();
        if (painted.Count == 0) return;
        Texture2D source = painted[0];
        // Only the first texture is sampled; the rest are destroyed so they are not leaked.
        for (int i = 1; i < painted.Count; i++) Destroy(painted[i]);

        int n = exportSize, sw = source.width, sh = source.height;
        Color[] src = source.GetPixels();
        var dst = new Color[n * n];
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // Block bounds in canvas texels, e.g. sw 1024 and n 32 give x 3 the range 96..128.
                // The Max keeps each block at least one texel wide when n exceeds sw, e.g. sw 16
                // and n 32 give x 1 the range 0..1.
                int x0 = x * sw / n, x1 = Mathf.Max(x0 + 1, (x + 1) * sw / n);
                int y0 = y * sh / n, y1 = Mathf.Max(y0 + 1, (y + 1) * sh / n);
                if (hardPixels)
                {
                    // Hard mode takes the block's centre texel, 112 in the example above.
                    dst[y * n + x] = src[((y0 + y1) / 2) * sw + (x0 + x1) / 2];
                    continue;
                }
                Color sum = Color.clear;
                for (int yy = y0; yy < y1; yy++)
                    for (int xx = x0; xx < x1; xx++) sum += src[yy * sw + xx];
                dst[y * n + x] = sum / ((x1 - x0) * (y1 - y0));
            }
        }
        Destroy(source);

        // The icon is square, so comparing the width alone detects a size change.
        if (lastPixelized == null || lastPixelized.width != n)
        {
            if (lastPixelized != null) Destroy(lastPixelized);
            lastPixelized = new Texture2D(n, n, TextureFormat.RGBA32, false);
            lastPixelized.filterMode = FilterMode.Point;
            lastPixelized.name = "Icon " + n;
        }
        lastPixelized.SetPixels(dst);
        lastPixelized.Apply(false);
        lastPixelizedSize = n;
        lastPixelizedHard = hardPixels;
        OnIconChanged?.Invoke();
    }
}
