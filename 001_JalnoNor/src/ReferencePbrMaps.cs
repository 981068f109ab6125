using System.Collections.Generic;
using UnityEngine;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;

/// <summary>
/// Generates and caches PBR maps (albedo/normal/height/rough/metallic/ao) for a
/// reference overlay so it can be projected through any model channel, not just
/// its photo. Built lazily on the first non-Photo channel request and rebuilt
/// whenever the reference image is replaced.
/// </summary>
public class ReferencePbrMaps : MonoBehaviour
{
    /// <summary>
    /// Long-edge downscale cap for the analysis pass (0 = full resolution). The recipe is
    /// resolution-dependent and all six maps must exist before anything is shown, so this
    /// cap controls how long the user waits. Lower = quicker turnaround, less detail.
    /// Set BEFORE the window assigns its texture; call Regenerate() after changing it on a
    /// live overlay.
    /// </summary>
    public int maxSize = 1024;

    public bool ditherOutput = true;
    public PhotoParams parameters = PhotoParams.AppDefault();

    public ReferenceImageWindow window;
    public StatusBarController statusBar;

    // Run stats (valid after an attempt).
    public bool generated;        // true = maps exist, false = attempted but produced nothing
    public bool generateAttempted;
    public int generatedWidth;
    public int generatedHeight;
    public float lastGenerateSeconds;
    public bool lastRunDownscaled;

    PhotoMapSet maps;
    readonly Dictionary<PaintChannel, Texture2D> cache = new Dictionary<PaintChannel, Texture2D>();

    /// <summary>
    /// Texture a channel should sample for this overlay. Every channel returns the
    /// matching generated map, falling back to the photo if generation produced nothing.
    /// </summary>
    public Texture2D GetTextureForChannel(PaintChannel ch)
    {
        if (window == null) return null;

        // The first request for any channel triggers the full synchronous generation; later calls
        // hit the cache.
        if (!generateAttempted) Generate();

        // A destroyed texture compares equal to null in Unity, so a stale entry is rebuilt rather
        // than returned.
        if (cache.TryGetValue(ch, out Texture2D cached) && cached != null) return cached;

        Texture2D t = BuildChannel(ch);
        // A null result is not cached, so a failed channel falls back to the photo and is retried
        // on every call.
        if (t == null) return window.texture;
        cache[ch] = t;
        return t;
    }

    /// <summary>
    /// Run the PBR pipeline on the window's reference image once.
    /// </summary>
    public void Generate()
    {
        if (window == null || window.texture == null) return;
        // Set before running, so a pipeline that returns null is not retried until
        // InvalidateSource clears the flag.
        if (generateAttempted) return;       // already ran this reference image
        generateAttempted = true;

        Report("Generating PBR maps for '" + window.texture.name + "'...");
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

        PhotoImageRGBA src = PhotoTextureBridge.FromTexture(window.texture);

        // Optional downscale for speed; same pipeline, smaller analysis resolution.
        int longEdge = src.w > src.h ? src.w : src.h;
        // Example: a 4000x3000 photo with maxSize 1024 is analysed at 1024x768; maxSize 0 never
        // downscales.
        lastRunDownscaled = maxSize > 0 && longEdge > maxSize;
        if (lastRunDownscaled) src = Downscale(src, maxSize);

        // Prepare (parameter setup + staging), then run the pipeline on the staged image.
        PhotoParams prepared;
        PhotoImageRGBA staged = PhotoPipeline.Prepare(src, parameters, out prepared);
        maps = PhotoPipeline.RunPrepared(staged, prepared);

        sw.Stop();
        lastGenerateSeconds = (float)sw.Elapsed.TotalSeconds;

        generated = maps != null;
        // The reported size comes from the height map, which is the analysis resolution and not
        // the photo's.
        generatedWidth = maps != null && maps.height != null ? maps.height.w : 0;
        generatedHeight = maps != null && maps.height != null ? maps.height.h : 0;

        if (!generated)
        {
            Report("PBR generation produced nothing for '" + window.texture.name + "'.");
            return;
        }

        Report("PBR maps ready for '" + window.texture.name + "' ("
            + generatedWidth + "x" + generatedHeight
            + ", " + lastGenerateSeconds.ToString("0.0") + "s"
            + (lastRunDownscaled ? ", scaled to " + maxSize : "") + ").");
    }

    /// <summary>
    /// Drop every cache keyed to the CURRENT source image: maps, channel textures, and the
    /// attempted flag. Pair with a REPLACED window.texture. The cache dictionary is keyed by
    /// PaintChannel, so old baked textures would otherwise keep serving the old image.
    /// </summary>
    public void InvalidateSource()
    {
        // Textures are destroyed before the flags reset, so the next request rebuilds from the new
        // source.
        FreeTextures();
        maps = null;
        generated = false;
        generateAttempted = false;
        generatedWidth = 0;
        generatedHeight = 0;
    }

    /// <summary>Force a rebuild for the current overlay image (e.g. after swapping images).</summary>
    public void Regenerate()
    {
        InvalidateSource();
        Generate();
    }

    /// <summary>Destroy the generated textures held in the cache.</summary>
    public void Free()
    {
        InvalidateSource();
    }

    void OnDestroy()
    {
        FreeTextures();
    }

    void FreeTextures()
    {
        foreach (KeyValuePair<PaintChannel, Texture2D> entry in cache)
        {
            // Only generated maps are cached; the window's own photo texture never is.
            if (entry.Value != null) Destroy(entry.Value);
        }
        cache.Clear();
    }

    Texture2D BuildChannel(PaintChannel ch)
    {
        if (maps == null) return null;

        string name = window.texture != null ? window.texture.name : "Reference";
        Texture2D t = null;

        switch (ch)
        {
            case PaintChannel.Albedo:
                t = PhotoTextureBridge.ToTexture(maps.albedo, name + " (albedo)", ditherOutput);
                break;
            case PaintChannel.Normal:
                t = PhotoTextureBridge.ToTexture(maps.normal, name + " (normal)", ditherOutput);
                break;
            case PaintChannel.Height:
                t = PhotoTextureBridge.GrayToTexture(maps.height, name + " (height)", ditherOutput);
                break;
            case PaintChannel.Rough:
                t = PhotoTextureBridge.GrayToTexture(maps.roughness, name + " (rough)", ditherOutput);
                break;
            case PaintChannel.Metallic:
                t = PhotoTextureBridge.GrayToTexture(maps.metallic, name + " (metallic)", ditherOutput);
                break;
            case PaintChannel.AO:
                t = PhotoTextureBridge.GrayToTexture(maps.ao, name + " (ao)", ditherOutput);
                break;
        }

        if (t == null) return null;

        // Inherit wrap/filter from the source so each channel tiles exactly like the
        // photo exemplar.
        if (window.texture != null)
        {
            t.wrapMode = window.texture.wrapMode;
            t.filterMode = window.texture.filterMode;
        }

        // The maps are computed on an opaque photo, but the exemplar may carry straight
        // alpha (transparent signage). Channel swaps must keep that alpha, or the layer
        // renders as a solid panel.
        ApplySourceAlpha(t);

        return t;
    }

    /// <summary>
    /// Graft the source photo's straight alpha onto a baked channel map (nearest-
    /// neighbor across any resolution difference). No-op when the source is fully
    /// opaque. RGB is untouched - straight alpha compose.
    /// </summary>
    public void ApplySourceAlpha(Texture2D dst)
    {
        if (dst == null || window == null || window.texture == null) return;

        Color32[] src = window.texture.GetPixels32();

        int sw = window.texture.width, sh = window.texture.height;
        if (sw < 1 || sh < 1) return;

        bool any = false;
        for (int i = 0; i < src.Length; i++)
        {
            // The scan stops at the first non-opaque pixel; a fully opaque source leaves dst
            // untouched and skips its pixel readback.
            if (src[i].a < 255) { any = true; break; }
        }
        if (!any) return;   // opaque source: skip the readback

        Color32[] outp = dst.GetPixels32();
        int dw = dst.width, dh = dst.height;
        for (int y = 0; y < dh; y++)
        {
            // Samples at pixel centres. Example: dh 512, sh 1024 gives y 0 mapped to sy 1. Equal
            // sizes copy one to one.
            int sy = dh == sh ? y : Mathf.Clamp((int)((y + 0.5f) * sh / dh), 0, sh - 1);
            for (int x = 0; x < dw; x++)
            {
                int sx = dw == sw ? x : Mathf.Clamp((int)((x + 0.5f) * sw / dw), 0, sw - 1);
                Color32 c = outp[y * dw + x];
                c.a = src[sy * sw + sx].a;
                outp[y * dw + x] = c;
            }
        }
        dst.SetPixels32(outp);
        // Upload without mipmap regeneration.
        dst.Apply(false);
    }

    // Long-edge downscale.
    static PhotoImageRGBA Downscale(PhotoImageRGBA src, int maxEdge)
    {
        if (maxEdge <= 0) return src;
        int longEdge = src.w > src.h ? src.w : src.h;
        // longEdge <= 0 guards the divide below for an empty image.
        if (longEdge <= maxEdge || longEdge <= 0) return src;

        double scale = (double)maxEdge / longEdge;
        // Each side is at least 1, so a very thin image keeps one pixel. Example: 4000x3000 at
        // 1024 gives 1024x768.
        int dw = System.Math.Max(1, (int)System.Math.Round(src.w * scale));
        int dh = System.Math.Max(1, (int)System.Math.Round(src.h * scale));

        return PhotoResample.ResizeRGBA(src, dw, dh);
    }

    // Progress message: always logged to the console, and shown on the status bar when present.
    void Report(string message)
    {
        Debug.Log("[ReferencePbrMaps] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
