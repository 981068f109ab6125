using UnityEngine;

/// <summary>
/// Pulls white or black out of an imported reference image, live, while the background toggle is on.
///
/// Keying works in code on the reference texture itself, from a snapshot of the un-keyed pixels,
/// so the strength control stays non-destructive.
///
/// Keying math, per pixel with brightness/min/max in 0..1:
///   keyness  = white mode ? 1 - max : min
///   chroma:  keyness is raised to (max - min) * chromaWeight when that is larger, so colour
///            survives where the pure keyness is low.
///   k = (keyness - threshold) / softness   (k &lt;= 0 transparent, k &gt;= 1 unchanged)
///   out = (c - (1-k) * keyColor) / k, alpha = k * originalAlpha
///
/// The restore snapshot is taken once on first key application and shared by every keying.
/// A texture replaced from disk drops the snapshot so it cannot be stamped onto a fresh image.
/// </summary>
public class ReferenceBackgroundKeyer : MonoBehaviour
{
    public ReferenceImageWindow window;
    public float chromaWeight = 3f;
    public float softness = 0.16f;

    [Tooltip("Minimum seconds between keyed rebuilds, so fast slider callbacks are coalesced.")]
    public float rebuildInterval = 0.1f;

    public Color32[] originalPixels;
    public int originalWidth;
    public int originalHeight;
    public bool backupValid;

    public bool keyDirty;
    public int keyCount;
    /// <summary>
    /// Starts far in the past so the first dirty frame builds at once.
    /// </summary>
    float lastBuildTime = -999f;

    void Update()
    {
        if (!keyDirty)
            return;
        if (window == null || window.keyMode == ReferenceKeyMode.Off)
            return;
        // Unscaled time keeps the throttle working while timeScale is 0.
        if (Time.unscaledTime - lastBuildTime < rebuildInterval)
            return;
        ApplyNow();
    }

    /// <summary>Schedules a rebuild; Update coalesces every change since the last build.</summary>
    public void MarkDirty()
    {
        keyDirty = true;
    }

    /// <summary>Rebuilds the keyed pixels immediately from the snapshot.</summary>
    public void ApplyNow()
    {
        // Cleared before the early returns, so a missing texture does not retry every frame.
        keyDirty = false;
        lastBuildTime = Time.unscaledTime;
        if (window == null || window.texture == null)
            return;

        // Off restores the un-keyed pixels WITHOUT discarding the snapshot: flipping the toggle
        // back on must key the same base again.
        if (window.keyMode == ReferenceKeyMode.Off)
        {
            RestoreOriginal();
            return;
        }

        // Captured only once, so every key starts from the un-keyed pixels and never from an
        // earlier keyed result.
        CaptureBackup();
        if (!backupValid)
            return;

        bool white = window.keyMode == ReferenceKeyMode.White;
        float threshold = Mathf.Max(0f, window.keyThreshold);
        // The floor keeps the division below finite when softness is zero.
        float soft = Mathf.Max(0.0001f, softness);
        float chroma = Mathf.Max(0f, chromaWeight);
        float keyColour = white ? 1f : 0f;

        Color32[] src = originalPixels;
        Color32[] px = new Color32[src.Length];
        for (int i = 0; i < src.Length; i++)
        {
            Color32 c = src[i];
            float r = c.r / 255f;
            float g = c.g / 255f;
            float b = c.b / 255f;
            float max = r > g ? (r > b ? r : b) : (g > b ? g : b);
            float min = r < g ? (r < b ? r : b) : (g < b ? g : b);
            float sat = max - min;

            // For example, in white mode (0.95, 0.95, 0.9) has max 0.95 and keyness 0.05. Its
            // saturation bonus of 0.05 * 3 = 0.15 wins, so a tinted near-white is kept more.
            float keyness = white ? 1f - max : min;
            float bonus = sat * chroma;
            if (bonus > keyness) keyness = bonus;

            // For example, with threshold 0.1 and softness 0.16, a keyness of 0.18 gives k = 0.5.
            float k = (keyness - threshold) / soft;
            if (k <= 0f)
            {
                // Fully keyed pixels become transparent black.
                px[i] = new Color32(0, 0, 0, 0);
                continue;
            }
            if (k >= 1f)
            {
                px[i] = c;
                continue;
            }

            float keep = 1f - k;
            // Removes the key colour's share. In white mode 0.9 at k = 0.5 becomes (0.9 - 0.5) /
            // 0.5 = 0.8 with half alpha, and blending that over white gives back 0.9.
            r = (r - keep * keyColour) / k;
            g = (g - keep * keyColour) / k;
            b = (b - keep * keyColour) / k;
            px[i] = new Color32(ToByte(r), ToByte(g), ToByte(b),
                (byte)Mathf.RoundToInt(k * c.a));
        }

        WritePixels(px);
        keyCount++;
    }

    /// <summary>Puts back the un-keyed snapshot. Keeps it, so a toggle back on re-keys the same base.</summary>
    public void RestoreOriginal()
    {
        if (!backupValid || window == null || window.texture == null)
            return;
        // A snapshot of a different size must not be written over the current texture.
        if (window.texture.width != originalWidth || window.texture.height != originalHeight)
            return;
        WritePixels(originalPixels);
    }

    public void CaptureBackup()
    {
        if (backupValid)
            return;
        if (window == null || window.texture == null)
            return;
        originalWidth = window.texture.width;
        originalHeight = window.texture.height;
        originalPixels = window.texture.GetPixels32();
        backupValid = true;
    }

    /// <summary>
    /// The flip replaces the texture and its pixels in full, so a backup taken before one would
    /// stamp the WRONG orientation back on a restore or a re-key afterwards.
    /// </summary>
    public void FlipBackup(bool horizontal)
    {
        if (!backupValid)
            return;
        // The flip stays in snapshot dimensions; the pixels are row-major and w wide.
        int w = originalWidth, h = originalHeight;
        Color32[] src = originalPixels;
        Color32[] flipped = new Color32[src.Length];
        if (horizontal)
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                    flipped[row + x] = src[row + (w - 1 - x)];
            }
        }
        else
        {
            for (int y = 0; y < h; y++)
                System.Array.Copy(src, (h - 1 - y) * w, flipped, y * w, w);
        }
        originalPixels = flipped;
    }

    /// <summary>Called when the texture is replaced from disk: the next capture uses the new pixels.</summary>
    public void DiscardBackup()
    {
        originalPixels = null;
        backupValid = false;
    }

    /// <summary>Writes the pixels into the reference texture and lets the window refresh.</summary>
    void WritePixels(Color32[] px)
    {
        window.texture.SetPixels32(px);
        // Apply(false) uploads the pixels without regenerating mipmaps.
        window.texture.Apply(false);
        window.OnTexturePixelsChanged();
    }

    static byte ToByte(float v)
    {
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
    }
}
