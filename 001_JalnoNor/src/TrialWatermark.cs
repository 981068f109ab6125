using UnityEngine;

/// <summary>
/// Marks exported images while this copy is not registered. RegistrationManager alone decides: with
/// no registration manager to ask, the copy counts as unregistered and the mark goes on.
/// </summary>
public class TrialWatermark : MonoBehaviour
{
    [Tooltip("Says whether this copy is registered.")]
    public RegistrationManager registration;

    // Fixed on purpose: the mark has no setting that could turn it down or off.
    private const string text = "JALNONOR TRIAL";
    private const float strength = 0.45f;

    // 5x7 glyphs, one row of 5 bits per byte, top row first.
    private static readonly string Letters = "JALNORTI";
    private static readonly byte[][] Glyphs =
    {
        new byte[] { 0x07, 0x02, 0x02, 0x02, 0x02, 0x12, 0x0C },
        new byte[] { 0x0E, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x11 },
        new byte[] { 0x10, 0x10, 0x10, 0x10, 0x10, 0x10, 0x1F },
        new byte[] { 0x11, 0x19, 0x15, 0x13, 0x11, 0x11, 0x11 },
        new byte[] { 0x0E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E },
        new byte[] { 0x1E, 0x11, 0x11, 0x1E, 0x14, 0x12, 0x11 },
        new byte[] { 0x1F, 0x04, 0x04, 0x04, 0x04, 0x04, 0x04 },
        new byte[] { 0x0E, 0x04, 0x04, 0x04, 0x04, 0x04, 0x0E },
    };

    /// <summary>True unless RegistrationManager says this copy is registered.</summary>
    public bool ShouldWatermark()
    {
        return registration == null || !registration.IsRegistered();
    }

    /// <summary>
    /// For exporters without a TrialWatermark reference: a marked copy of tex while the scene's TrialWatermark
    /// says this copy is unregistered, else tex itself. The caller destroys a copy it was given.
    /// </summary>
    public static Texture2D MarkedCopyIfTrial(Texture2D tex)
    {
        TrialWatermark mark = FindObjectOfType<TrialWatermark>(true);
        if (tex == null || mark == null || !mark.ShouldWatermark()) return tex;
        var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        copy.SetPixels32(tex.GetPixels32());
        mark.ApplyWatermark(copy);
        return copy;
    }

    /// <summary>Marks the texture only when ShouldWatermark says so.</summary>
    public void ApplyIfTrial(Texture2D tex)
    {
        if (ShouldWatermark()) ApplyWatermark(tex);
    }

    /// <summary>
    /// Draws the mark into the texture's own pixels: the text in rows across the whole image,
    /// light with a dark shadow so it shows on any colour, and applies it.
    /// </summary>
    public void ApplyWatermark(Texture2D tex)
    {
        if (tex == null) return;
        int w = tex.width, h = tex.height;
        Color32[] px = tex.GetPixels32();
        // Scale so a row of text spans about half the image width.
        int cols = text.Length * 6;
        int s = Mathf.Max(1, Mathf.RoundToInt(w * 0.5f / cols));
        int lineW = cols * s, lineH = 7 * s;
        int stepY = Mathf.Max(lineH * 3, h / 4);
        int row = 0;
        for (int oy = stepY / 3; oy < h; oy += stepY, row++)
        {
            int start = (row % 2 == 0 ? 0 : lineW / 2) - lineW;
            for (int ox = start; ox < w; ox += lineW + 6 * s)
            {
                DrawLine(px, w, h, ox + s, oy - s, s, new Color32(0, 0, 0, 255));
                DrawLine(px, w, h, ox, oy, s, new Color32(255, 255, 255, 255));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
    }

    // One copy of the text with its lower left at (x0, y0); y runs up.
    private void DrawLine(Color32[] px, int w, int h, int x0, int y0, int s, Color32 ink)
    {
        for (int c = 0; c < text.Length; c++)
        {
            int g = Letters.IndexOf(char.ToUpperInvariant(text[c]));
            if (g < 0) continue;
            for (int gy = 0; gy < 7; gy++)
            {
                for (int gx = 0; gx < 5; gx++)
                {
                    if ((Glyphs[g][gy] & (0x10 >> gx)) == 0) continue;
                    int bx = x0 + (c * 6 + gx) * s, by = y0 + (6 - gy) * s;
                    for (int yy = by; yy < by + s; yy++)
                    {
                        if (yy < 0 || yy >= h) continue;
                        for (int xx = bx; xx < bx + s; xx++)
                        {
                            if (xx < 0 || xx >= w) continue;
                            int i = yy * w + xx;
                            px[i] = Color32.Lerp(px[i], new Color32(ink.r, ink.g, ink.b, px[i].a), strength);
                        }
                    }
                }
            }
        }
    }
}
