using UnityEngine;

////////////////////////////////////////////////////////////
/// <summary>
/// Detail-mode live preview synthesis for the reference window.
///
/// This builds the preview on the CPU: collapse each pixel to luminance, compare it
/// against the threshold, and fade the pixel's alpha by how far below the threshold
/// it sits. Pixels at or above the threshold become fully transparent.
///
/// Only the alpha channel is scaled for the pixels that are kept, so hue and chroma
/// are exact.
/// </summary>
public class ReferenceDetailExtractor : MonoBehaviour
{
    /// <summary>
    /// Reads texture, detailMode and detailThreshold from this window, and is told through
    /// OnDetailPreviewRebuilt after each rebuild.
    /// </summary>
    public ReferenceImageWindow window;
    public Texture2D previewTexture;
    public bool previewDirty;

    /// <summary>
    /// Parallel arrays of srcW * srcH entries; a null sourcePixels means the cache must be rebuilt
    /// from the window's texture.
    /// </summary>
    private Color32[] sourcePixels;
    private float[] lumGamma;
    private int srcW;
    private int srcH;

    [Tooltip("Minimum seconds between preview rebuilds, so dragging a slider does not rebuild every frame.")]
    public float rebuildInterval = 0.12f;

    [Tooltip("Largest edge the preview is built at. Full resolution is wasted on a feature detector, and the picker canvas is ~300px anyway.")]
    public int maxPreviewSize = 1024;

    /// <summary>
    /// Starts far in the past so the first dirty frame builds without waiting out the interval.
    /// </summary>
    private float lastBuildTime = -999f;

    private void Update()
    {
        if (!previewDirty) return;
        if (window == null || !window.detailMode) return;
        // A dirty flag that arrives inside the interval stays set, so the change is picked up on a
        // later frame rather than lost.
        if (Time.unscaledTime - lastBuildTime < rebuildInterval) return;

        BuildPreview();
    }

    public void MarkDirty()
    {
        previewDirty = true;
    }

    /// <summary>
    /// The reference was replaced. Drop the decoded copy, or the preview keeps showing
    /// the previous image for as long as detail mode stays on.
    /// </summary>
    public void InvalidateSource()
    {
        sourcePixels = null;
        lumGamma = null;
        previewDirty = true;
    }

    /// <summary>
    /// Fade every pixel by how far its luminance sits below the threshold; pixels at or
    /// above the threshold are made fully transparent.
    /// </summary>
    public void BuildPreview()
    {
        // Cleared first, so a MarkDirty during or after this build queues another one.
        previewDirty = false;
        lastBuildTime = Time.unscaledTime;

        if (window == null || window.texture == null) return;

        EnsureSource();
        if (sourcePixels == null) return;

        // Only touched on a resize, so dragging the threshold does not allocate a
        // new texture every rebuild.
        if (previewTexture == null || previewTexture.width != srcW || previewTexture.height != srcH)
        {
            if (previewTexture != null) Destroy(previewTexture);

            previewTexture = new Texture2D(srcW, srcH, TextureFormat.RGBA32, false);
            previewTexture.name = window.texture.name + " (detail preview)";
            previewTexture.wrapMode = window.texture.wrapMode;
            previewTexture.filterMode = window.texture.filterMode;
        }

        // Keeps the division below finite; a threshold of zero or less behaves like 0.0001, so
        // nearly every pixel drops out.
        float threshold = Mathf.Max(0.0001f, window.detailThreshold);

        Color32[] result = new Color32[sourcePixels.Length];
        for (int i = 0; i < sourcePixels.Length; i++)
        {
            // How far below the threshold it sits: 1 at black, reaching 0 at the
            // threshold. Anything at or above the threshold drops out entirely.
            float dim = 1f - lumGamma[i] / threshold;
            // Also catches luminance exactly at the threshold, e.g. threshold 0.5 and luminance
            // 0.5 gives dim 0.
            if (dim <= 0f)
            {
                result[i] = new Color32(0, 0, 0, 0);
                continue;
            }
            // Only guards the upper end; luminance is never negative, so dim already sits at or
            // below 1.
            if (dim > 1f) dim = 1f;

            Color32 px = sourcePixels[i];
            // Scales the source alpha, so a half-transparent pixel at black stays at its own
            // alpha, not 255.
            result[i] = new Color32(px.r, px.g, px.b, (byte)(dim * px.a));
        }

        previewTexture.SetPixels32(result);
        previewTexture.Apply(false);

        window.OnDetailPreviewRebuilt();
    }

    /// <summary>
    /// Decode and downsample the reference once, caching each pixel's luminance in the
    /// 0 to 1 range.
    /// </summary>
    private void EnsureSource()
    {
        if (sourcePixels != null) return;

        Texture2D src = window.texture;
        int srcFullW = Mathf.Max(1, src.width);
        int srcFullH = Mathf.Max(1, src.height);

        // Downsample by whole factors so the preview texture stays a reasonable size
        // even against a 4096 reference. Stepping over whole pixels is enough - this
        // is for reading the lighting, not for synthesis that gets projected.
        int step = 1;
        // Halves until the longer edge fits, with a floor of 64. Example: 4096 wide against 1024
        // gives step 4 and a 1024 preview.
        while (Mathf.Max(srcFullW, srcFullH) / step > Mathf.Max(64, maxPreviewSize))
            step *= 2;

        srcW = Mathf.Max(1, srcFullW / step);
        srcH = Mathf.Max(1, srcFullH / step);

        // Reads the full mip 0 once; the texture must be CPU-readable for this to succeed.
        Color32[] full = src.GetPixels32(0);

        sourcePixels = new Color32[srcW * srcH];
        lumGamma = new float[srcW * srcH];

        for (int y = 0; y < srcH; y++)
        {
            // Samples the top-left pixel of each step-by-step block, with no averaging.
            int srcRow = y * step * srcFullW;
            int dstRow = y * srcW;

            for (int x = 0; x < srcW; x++)
            {
                Color32 px = full[srcRow + x * step];
                sourcePixels[dstRow + x] = px;

                float r = px.r / 255f;
                float g = px.g / 255f;
                float b = px.b / 255f;
                // Rec. 709 weights applied to the stored gamma-encoded values, not linear light;
                // pure white gives 1.
                lumGamma[dstRow + x] = (0.2126f * r + 0.7152f * g + 0.0722f * b);
            }
        }
    }

    private void OnDestroy()
    {
        if (previewTexture != null)
        {
            // The preview is created in code, so it is destroyed here rather than left to leak.
            Destroy(previewTexture);
            previewTexture = null;
        }
    }
}
