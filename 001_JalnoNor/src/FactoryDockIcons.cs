using UnityEngine;

/// <summary>
/// Procedural texture and pattern icons for the Factory dock. Each icon is loaded from
/// Resources first; the drawn texture is a fallback used when no asset is present.
/// </summary>
public static class FactoryDockIcons
{
    /// <summary>
    /// Cached fallbacks: each is drawn once per domain and reused, so repeated calls allocate no
    /// new textures.
    /// </summary>
    static Texture2D patternFallback;
    static Texture2D textureFallback;

    /// <summary>3×3 grid of square outlines (white on clear, to tint at draw time).</summary>
    public static Texture2D PatternFactoryIcon()
    {
        var loaded = Resources.Load<Texture2D>("Icons/patternfactory");
        if (loaded != null)
        {
            return loaded;
        }
        if (patternFallback != null)
        {
            return patternFallback;
        }
        const int size = 64;
        var px = NewCanvas(size);
        const int cell = 16;
        const int gap = 4;
        // Centers the 3×3 grid: 3 cells of 16 plus 2 gaps of 4 span 56 pixels, so origin = (64 −
        // 56) / 2 = 4.
        int origin = (size - (cell * 3 + gap * 2)) / 2;
        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                int x = origin + col * (cell + gap);
                int y = origin + row * (cell + gap);
                // Thickness 2 becomes half-width 1 in Rect, so each stroke is 3 pixels wide.
                Rect(px, size, x, y, x + cell - 1, y + cell - 1, 2);
            }
        }
        patternFallback = Bake(px, size);
        return patternFallback;
    }

    /// <summary>Framed tile filled with scattered dots (white on clear, to tint at draw time).</summary>
    public static Texture2D TextureFactoryIcon()
    {
        var loaded = Resources.Load<Texture2D>("Icons/texturefactory");
        if (loaded != null)
        {
            return loaded;
        }
        if (textureFallback != null)
        {
            return textureFallback;
        }
        const int size = 64;
        var px = NewCanvas(size);
        Rect(px, size, 10, 10, 53, 53, 3);       // pattern tile
        // Dots are scattered inside the tile from a fixed seed so the icon is stable.
        var rng = new System.Random(20260909);
        // Even iterations add a second pixel to the right, giving a mix of 1- and 2-pixel dots.
        for (int i = 0; i < 90; i++)
        {
            // Centers fall in 17..46, inside the frame whose inner edge is near 12..51, so dots
            // never touch the border.
            int cx = 17 + rng.Next(30);
            int cy = 17 + rng.Next(30);
            Dot(px, size, cx, cy);
            if ((i & 1) == 0)
            {
                Dot(px, size, cx + 1, cy);
            }
        }
        textureFallback = Bake(px, size);
        return textureFallback;
    }

    static Color32[] NewCanvas(int size)
    {
        return new Color32[size * size];
    }

    static void Dot(Color32[] px, int size, int x, int y)
    {
        if (x < 0 || x >= size || y < 0 || y >= size) return;
        // Flips y so that y = 0 is the top row; Texture2D pixel arrays start at the bottom row.
        px[(size - 1 - y) * size + x] = new Color32(255, 255, 255, 255);
    }

    static void Line(Color32[] px, int size, int x0, int y0, int x1, int y1, int halfW)
    {
        int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
        for (int s = 0; s <= steps; s++)
        {
            // Max(1, steps) avoids dividing by zero when both endpoints coincide; that case draws
            // one square.
            int cx = x0 + (x1 - x0) * s / Mathf.Max(1, steps);
            int cy = y0 + (y1 - y0) * s / Mathf.Max(1, steps);
            for (int dy = -halfW; dy <= halfW; dy++)
            {
                for (int dx = -halfW; dx <= halfW; dx++)
                {
                    Dot(px, size, cx + dx, cy + dy);
                }
            }
        }
    }

    // Rect outline (tile frame).
    static void Rect(Color32[] px, int size, int x0, int y0, int x1, int y1, int thickness)
    {
        // Odd thicknesses round down: 3 gives half 1, so the stroke is 3 pixels; 1 gives half 0, a
        // single pixel.
        int half = Mathf.Max(0, thickness / 2);
        Line(px, size, x0, y0, x1, y0, half);
        Line(px, size, x0, y1, x1, y1, half);
        Line(px, size, x0, y0, x0, y1, half);
        Line(px, size, x1, y0, x1, y1, half);
    }

    static Texture2D Bake(Color32[] px, int size)
    {
        // No mipmaps; the canvas starts fully transparent (Color32 default is 0,0,0,0), so only
        // drawn pixels show.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }
}
