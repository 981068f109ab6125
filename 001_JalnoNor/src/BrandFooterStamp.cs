using UnityEngine;

/// <summary>
/// Stamps JalnoNor branding on exported textures: a bar at the bottom edge
/// with 5x7 pixel glyphs (PixelFont5x7). The pixel scale grows with the image
/// width (scale = round(W / scaleReferenceWidth), at least minScale). It then
/// shrinks until the text fits the width and the bar fits maxBarHeightFraction
/// of the height.
/// </summary>
public class BrandFooterStamp : MonoBehaviour
{
    /// <summary>Brand string drawn at the bottom edge.</summary>
    public string brandText = "brandsite.example";

    /// <summary>Image width per unit of glyph pixel scale.</summary>
    public int scaleReferenceWidth = 512;

    /// <summary>Floor on the computed scale.</summary>
    public int minScale = 1;

    /// <summary>Glyph rows of bar padding above and below the text.</summary>
    public int padGlyphRows = 1;

    /// <summary>Bar fill.</summary>
    public Color32 barColor = new Color32(0, 0, 0, 255);

    /// <summary>Text color.</summary>
    public Color32 textColor = new Color32(255, 255, 255, 255);

    /// <summary>Center the text; false = left margin of sideMarginGlyphCols.</summary>
    public bool centered = true;

    /// <summary>Master switch for the stamping entry points.</summary>
    public bool enabledForExport = true;

    /// <summary>Fraction of the image height the bar may occupy.</summary>
    public float maxBarHeightFraction = 0.15f;

    /// <summary>Side margin in glyph columns.</summary>
    public int sideMarginGlyphCols = 2;

    /// <summary>Pixel-size multiplier for a WxH image; 0 when un-stampable.</summary>
    public int ScaleFor(int imageWidth, int imageHeight)
    {
        if (imageWidth < 1 || imageHeight < 1) return 0;
        // Width counts the text plus a margin on both sides, even when the text is centred.
        int textCols = PixelFont5x7.MeasureColumns(SafeText()) + sideMarginGlyphCols * 2;
        int barRows = PixelFont5x7.GLYPH_ROWS + Mathf.Max(0, padGlyphRows) * 2;
        if (textCols < 1 || barRows < 1) return 0;
        int reg = Mathf.Max(1, scaleReferenceWidth);
        // Example: a 2048-wide image with reference 512 starts at scale 4, before shrinking.
        int scale = Mathf.Max(Mathf.Max(1, minScale),
                              Mathf.RoundToInt(imageWidth / (float)reg));
        int maxBar = Mathf.Max(1, Mathf.FloorToInt(imageHeight *
                                          Mathf.Clamp01(maxBarHeightFraction)));
        // Shrink until the text fits the width and the bar fits the height cap.
        while (scale > 0 && (textCols * scale > imageWidth ||
                             barRows * scale > maxBar))
            scale--;
        return scale;
    }

    /// <summary>Bar height in pixels for a WxH image (0 when un-stampable).</summary>
    public int BarHeight(int imageWidth, int imageHeight)
    {
        int scale = ScaleFor(imageWidth, imageHeight);
        if (scale <= 0) return 0;
        return (PixelFont5x7.GLYPH_ROWS + Mathf.Max(0, padGlyphRows) * 2) * scale;
    }

    /// <summary>
    /// Stamps the brand bar and text onto the texture in place, in this order:
    /// read pixels, fill the bar, draw the text, then SetPixels32 and Apply. The
    /// bar overwrites the bottom BarHeight rows, so the size stays unchanged.
    /// </summary>
    public bool StampFooter(Texture2D tex)
    {
        if (!enabledForExport || tex == null) return false;
        int w = tex.width;
        int h = tex.height;
        int scale = ScaleFor(w, h);
        if (scale <= 0) return false;

        int pad = Mathf.Max(0, padGlyphRows);
        // Same formula as BarHeight, recomputed here with the scale already in hand.
        int barH = (PixelFont5x7.GLYPH_ROWS + pad * 2) * scale;

        Color32[] px;
        // The pixels are read before any change, so a texture that cannot be read is left
        // untouched.
        if (!ReadPixels(tex, out px)) return false;

        FillBottomBar(px, w, h, barH, barColor);
        DrawText(px, w, h, scale, pad);

        tex.SetPixels32(px);
        tex.Apply(false);
        return true;
    }

    /// <summary>
    /// Fills the same bottom bar with depthBarColor and draws no text.
    /// Used for the depth export.
    /// </summary>
    public bool StampDepthBar(Texture2D tex)
    {
        if (!enabledForExport || tex == null) return false;
        int w = tex.width;
        int h = tex.height;
        int barH = BarHeight(w, h);
        if (barH <= 0) return false;

        Color32[] px;
        if (!ReadPixels(tex, out px)) return false;

        FillBottomBar(px, w, h, barH, depthBarColor);

        tex.SetPixels32(px);
        tex.Apply(false);
        return true;
    }

    /// <summary>Depth-bar fill.</summary>
    public Color32 depthBarColor = new Color32(0, 0, 0, 255);

    string SafeText()
    {
        // An empty brand text falls back to the default, so measurement and drawing always see the
        // same non-empty string.
        return string.IsNullOrEmpty(brandText) ? "brandsite.example" : brandText;
    }

    /// <summary>GetPixels32 with a length guard. A texture that cannot be read
    /// (for example a non-readable import) makes this return false instead of
    /// throwing.</summary>
    static bool ReadPixels(Texture2D tex, out Color32[] px)
    {
        px = null;
        try
        {
            px = tex.GetPixels32();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[BrandFooterStamp] Could not read texture: " + e.Message);
            return false;
        }
        // A length mismatch also counts as failure, because the fill loops index by w*h.
        return px != null && px.Length == tex.width * tex.height;
    }

    /// <summary>Fills rows 0..barH-1, the bottom edge of the texture.</summary>
    static void FillBottomBar(Color32[] px, int w, int h, int barH, Color32 fill)
    {
        // Row 0 is the bottom of a Unity texture. Clamping keeps the bar inside the image.
        int y1 = Mathf.Clamp(barH, 0, h);
        for (int y = 0; y < y1; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
                px[row + x] = fill;
        }
    }

    /// <summary>
    /// Rasterizes the brand text inside the bar. The glyph rows occupy
    /// [pad*scale, (pad+7)*scale) in buffer space (y-up), with glyph row 0 at the
    /// top. Lit '#' cells are drawn in textColor; unlit cells keep the bar colour.
    /// </summary>
    void DrawText(Color32[] px, int w, int h, int scale, int pad)
    {
        string text = SafeText();
        int textCols = PixelFont5x7.MeasureColumns(text) * scale;
        // A negative centred offset, when the text is wider than the image, is pinned to 0.
        // Per-pixel clipping below drops whatever spills over.
        int left = centered ? (w - textCols) / 2 : sideMarginGlyphCols * scale;
        if (left < 0) left = 0;
        // Buffer row of the glyphs' top row.
        int capLeftY = pad * scale + PixelFont5x7.GLYPH_ROWS * scale - 1;

        for (int gi = 0; gi < text.Length; gi++)
        {
            string[] glyph = PixelFont5x7.Glyph(text[gi]);
            if (glyph == null) continue;
            // Each glyph advances GLYPH_COLS+1 cells, leaving one blank column between characters.
            int glyphLeft = left + gi * (PixelFont5x7.GLYPH_COLS + 1) * scale;
            for (int gr = 0; gr < PixelFont5x7.GLYPH_ROWS; gr++)
            {
                string lit = glyph[gr];
                for (int gc = 0; gc < PixelFont5x7.GLYPH_COLS; gc++)
                {
                    // Short glyph rows are treated as unlit past their end.
                    if (gc >= lit.Length || lit[gc] != '#') continue;
                    int sx = glyphLeft + gc * scale;
                    for (int sy = 0; sy < scale; sy++)
                    {
                        int y = capLeftY - (gr * scale + sy);
                        if (y < 0 || y >= h) continue;
                        int row = y * w;
                        for (int sx2 = 0; sx2 < scale; sx2++)
                        {
                            int x = sx + sx2;
                            if (x < 0 || x >= w) continue;
                            px[row + x] = textColor;
                        }
                    }
                }
            }
        }
    }
}
