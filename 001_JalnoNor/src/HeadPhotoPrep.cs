using UnityEngine;

/// <summary>
/// Prepares the head photo for the jar label: feathers its edges into transparency, lifts the
/// shadows for a backlit jar, and suggests how wide the printed photo should be.
/// </summary>
public class HeadPhotoPrep : MonoBehaviour
{
    [Tooltip("Feather width as a fraction of the photo's shorter side.")]
    public float featherFraction = 0.06f;
    [Tooltip("Gamma of the backlight curve; below 1 lifts the shadows.")]
    public float backlightGamma = 0.75f;

    /// <summary>Share of the jar's label arc the head's width should cover.</summary>
    const float ArcCoverage = 0.8f;

    /// <summary>A copy whose alpha fades to zero over the feather band at the borders.</summary>
    public Texture2D FeatherEdges(Texture2D src)
    {
        if (src == null) return null;
        int w = src.width, h = src.height;
        float band = Mathf.Max(1f, Mathf.Min(w, h) * featherFraction);
        Color32[] px = src.GetPixels32();
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            float d = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
            float f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(d / band));
            int i = y * w + x;
            px[i].a = (byte)Mathf.RoundToInt(px[i].a * f);
        }
        return Make(src, px, "_feathered");
    }

    /// <summary>A copy with each colour raised to the backlight gamma (shadows lifted).</summary>
    public Texture2D ApplyBacklightCurve(Texture2D src)
    {
        if (src == null) return null;
        byte[] lut = new byte[256];
        for (int i = 0; i < 256; i++) lut[i] = (byte)Mathf.RoundToInt(Mathf.Pow(i / 255f, backlightGamma) * 255f);
        Color32[] px = src.GetPixels32();
        for (int i = 0; i < px.Length; i++)
            px[i] = new Color32(lut[px[i].r], lut[px[i].g], lut[px[i].b], px[i].a);
        return Make(src, px, "_backlit");
    }

    /// <summary>
    /// Printed photo width in mm: the opaque subject's width share of the photo spread over the
    /// jar's label arc, so the head covers ArcCoverage of it.
    /// </summary>
    public static float SuggestPhotoWidthMm(Texture2D photo, HeadJarSpec jar)
    {
        if (photo == null || jar == null) return 0f;
        int w = photo.width, h = photo.height, minX = w, maxX = -1;
        Color32[] px = photo.GetPixels32();
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            if (px[y * w + x].a > 128) { if (x < minX) minX = x; if (x > maxX) maxX = x; }
        float subjectShare = maxX >= minX ? (maxX - minX + 1f) / w : 1f;
        return jar.ArcLengthMm * ArcCoverage / Mathf.Max(0.05f, subjectShare);
    }

    static Texture2D Make(Texture2D src, Color32[] px, string suffix)
    {
        var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + suffix };
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
