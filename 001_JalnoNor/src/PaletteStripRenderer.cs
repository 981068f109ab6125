using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws a palette as the Palette Lab's swatch strip in one of a few layouts. Every painted pixel
/// records its palette index, so a click on the strip picks that colour (PaletteRaster.IndexAt).
/// </summary>
public static class PaletteStripRenderer
{
    /// <summary>The layouts, as stored in the preferences and listed in the dropdown.</summary>
    public static readonly string[] Names = { "honeycomb", "stripes", "blocks", "pebbles" };

    /// <summary>True for the layouts the spread slider changes (how far cells stray from the grid).</summary>
    public static bool UsesSpread(string layout)
    {
        return layout == "honeycomb" || layout == "pebbles";
    }

    /// <summary>Renders <paramref name="palette"/> into a new raster <paramref name="width"/> wide
    /// (a fifth as high). The same seed always gives the same picture.</summary>
    public static PaletteRaster Render(List<Color> palette, string layout, int seed, float spread, int width)
    {
        width = Mathf.Max(16, width);
        int height = Mathf.Max(24, width / 5);
        var r = new PaletteRaster(width, height);
        r.Clear(new Color(0.09f, 0.1f, 0.13f, 1f));
        int n = palette != null ? palette.Count : 0;
        if (n == 0) return r;
        var rng = new PaletteRng(seed);
        spread = Mathf.Clamp01(spread);

        switch (layout)
        {
            case "stripes":
                for (int i = 0; i < n; i++) r.FillRect(i * (float)width / n, 0f, (float)width / n, height, palette[i], i);
                break;
            case "blocks":
            {
                int rows = n > 8 ? 2 : 1;
                int cols = Mathf.CeilToInt(n / (float)rows);
                float cw = (float)width / cols, ch = (float)height / rows;
                for (int i = 0; i < n; i++) r.FillRect((i % cols) * cw + 1f, (i / cols) * ch + 1f, cw - 2f, ch - 2f, palette[i], i);
                break;
            }
            case "pebbles":
                for (int k = 0; k < n * 3; k++)
                {
                    int i = k % n;
                    float cx = ((i + 0.5f) / n + (rng.Next() - 0.5f) * spread / n * 2f) * width;
                    float cy = (0.5f + (rng.Next() - 0.5f) * spread) * height;
                    float rad = height * (0.18f + 0.14f * rng.Next());
                    r.FillEllipse(cx, cy, rad * 1.2f, rad, rng.Next() * 180f, palette[i], false, i);
                }
                break;
            default:
                Honeycomb(r, palette, rng, spread);
                break;
        }
        return r;
    }

    /// <summary>Hexagons in two offset rows, cells drawn in palette order; spread jitters the centres.</summary>
    private static void Honeycomb(PaletteRaster r, List<Color> palette, PaletteRng rng, float spread)
    {
        int n = palette.Count;
        float radius = r.height / 3.2f;
        float step = radius * 1.5f;
        int cols = Mathf.Max(1, Mathf.CeilToInt(r.width / step) + 1);
        var pts = new Vector2[6];
        for (int c = 0; c < cols; c++)
        {
            for (int row = 0; row < 2; row++)
            {
                int i = (c * 2 + row) % n;
                float cx = c * step + (rng.Next() - 0.5f) * spread * radius * 0.6f;
                float cy = (row == 0 ? 0.3f : 0.7f) * r.height + (c % 2 == 0 ? -0.1f : 0.1f) * r.height
                    + (rng.Next() - 0.5f) * spread * radius * 0.6f;
                for (int k = 0; k < 6; k++)
                {
                    float a = Mathf.Deg2Rad * (60f * k);
                    pts[k] = new Vector2(cx + Mathf.Cos(a) * radius * 0.95f, cy + Mathf.Sin(a) * radius * 0.95f);
                }
                r.FillPolygon(pts, palette[i], i);
            }
        }
    }
}
