using System;
using UnityEngine;

/// <summary>
/// Mutable RGBA pixel canvas the test map is composited into, plus the handful of
/// rasterizers that canvas needs. Top-left pixel origin with top-row-first rows;
/// rows are flipped when committing to the bottom-row-first texture.
/// Anti-aliased shapes blend source-over with alpha = coverage.
/// </summary>
public class UVTestMapCanvas
{
  public int size;
  public Color32[] pixels;

  public const int RotNone = 0;
  public const int RotDown = 90;
  public const int RotUp = 270;

  public UVTestMapCanvas(int size)
  {
    // At least one pixel, so the pixel array is never empty.
    this.size = Mathf.Max(1, size);
    this.pixels = new Color32[this.size * this.size];
  }

  public void Fill(Color32 c)
  {
    for (int i = 0; i < pixels.Length; i++)
    {
      pixels[i] = c;
    }
  }

  /// <summary>Fill the half-open rectangle [x0, x1) x [y0, y1), clipped.</summary>
  public void Rect(int x0, int y0, int x1, int y1, Color32 c)
  {
    if (x0 < 0) x0 = 0;
    if (y0 < 0) y0 = 0;
    if (x1 > size) x1 = size;
    if (y1 > size) y1 = size;
    // A rectangle that is empty after clipping, or inverted, draws nothing.
    if (x1 <= x0 || y1 <= y0) return;
    for (int y = y0; y < y1; y++)
    {
      int row = y * size;
      for (int x = x0; x < x1; x++)
      {
        pixels[row + x] = c;
      }
    }
  }

  public void HRule(int yBoundary, int x0, int x1, int width, Color32 c)
  {
    // Centres the rule on the boundary; an odd width puts the extra pixel below, e.g. width 3 at
    // 64 covers 63..65.
    int y0 = yBoundary - width / 2;
    Rect(x0, y0, x1, y0 + width, c);
  }

  public void VRule(int xBoundary, int y0, int y1, int width, Color32 c)
  {
    int x0 = xBoundary - width / 2;
    Rect(x0, y0, x0 + width, y1, c);
  }

  public void Blend(int x, int y, Color32 c, float a)
  {
    // Off-canvas pixels and zero coverage are ignored, so callers may draw past the edges.
    if (a <= 0f || x < 0 || y < 0 || x >= size || y >= size) return;
    if (a >= 1f)
    {
      pixels[y * size + x] = c;
      return;
    }
    int i = y * size + x;
    Color32 d = pixels[i];
    float inv = 1f - a;
    // Alpha is always written as 255, so the canvas stays opaque whatever it blends.
    pixels[i] = new Color32(
      (byte)Mathf.RoundToInt(d.r * inv + c.r * a),
      (byte)Mathf.RoundToInt(d.g * inv + c.g * a),
      (byte)Mathf.RoundToInt(d.b * inv + c.b * a),
      255);
  }

  /// <summary>
  /// Anti-aliased ring: coverage is the product of the distances inside the outer
  /// radius and outside the inner radius (outerRadius - width).
  /// </summary>
  public void Ring(
    float cx, float cy, float outerRadius, float width, Color32 c)
  {
    if (outerRadius <= 0f || width <= 0f) return;
    float innerRadius = outerRadius - width;

    // The box is padded by one pixel because the half-pixel soft edge can reach beyond the radius.
    int x0 = Mathf.FloorToInt(cx - outerRadius - 1f);
    int x1 = Mathf.CeilToInt(cx + outerRadius + 1f);
    int y0 = Mathf.FloorToInt(cy - outerRadius - 1f);
    int y1 = Mathf.CeilToInt(cy + outerRadius + 1f);

    for (int y = Mathf.Max(0, y0); y < Mathf.Min(size, y1); y++)
    {
      float py = y + 0.5f - cy;
      for (int x = Mathf.Max(0, x0); x < Mathf.Min(size, x1); x++)
      {
        float px = x + 0.5f - cx;
        float d = Mathf.Sqrt(px * px + py * py);
        // Each factor ramps over one pixel around its edge, e.g. a pixel centre at exactly the
        // outer radius gets 0.5.
        float coverage = Mathf.Clamp01(outerRadius - d + 0.5f) *
          Mathf.Clamp01(d - innerRadius + 0.5f);
        if (coverage > 0f)
        {
          Blend(x, y, c, coverage);
        }
      }
    }
  }

  /// <summary>
  /// Anti-aliased stroke from a to b: coverage from the distance of each pixel
  /// centre to the segment, so the ends are rounded. A zero-length segment
  /// draws a dot.
  /// </summary>
  public void Segment(
    float ax, float ay, float bx, float by, float width, Color32 c)
  {
    if (width <= 0f) return;
    float half = width * 0.5f;
    int x0 = Mathf.FloorToInt(Mathf.Min(ax, bx) - half) - 1;
    int x1 = Mathf.CeilToInt(Mathf.Max(ax, bx) + half) + 1;
    int y0 = Mathf.FloorToInt(Mathf.Min(ay, by) - half) - 1;
    int y1 = Mathf.CeilToInt(Mathf.Max(ay, by) + half) + 1;
    float dx = bx - ax, dy = by - ay;
    float lengthSq = dx * dx + dy * dy;

    for (int y = Mathf.Max(0, y0); y < Mathf.Min(size, y1); y++)
    {
      float py = y + 0.5f;
      for (int x = Mathf.Max(0, x0); x < Mathf.Min(size, x1); x++)
      {
        float px = x + 0.5f;
        // Projects the pixel centre onto the segment, clamped to the ends, which gives the rounded
        // caps.
        float t = lengthSq <= 0f
          ? 0f
          : Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / lengthSq);
        float ex = px - (ax + t * dx);
        float ey = py - (ay + t * dy);
        float d = Mathf.Sqrt(ex * ex + ey * ey);
        float coverage = Mathf.Clamp01(half - d + 0.5f);
        if (coverage > 0f)
        {
          Blend(x, y, c, coverage);
        }
      }
    }
  }

  /// <summary>
  /// Draw text from the 5 x 7 pixel font, every inked pixel scaled by the integer
  /// `scale`, glyphs advancing six columns. RotDown turns the text a quarter turn
  /// reading downward from (x, y); RotUp reads upward from (x, y); anything else
  /// draws upright with (x, y) at the top-left.
  /// </summary>
  public void Text(int x, int y, string text, int scale, Color32 c, int rotate)
  {
    if (string.IsNullOrEmpty(text) || scale < 1) return;
    int advance = 0;
    for (int i = 0; i < text.Length; i++)
    {
      string[] glyph = PixelFont5x7.Glyph(text[i]);
      if (glyph == null)
      {
        // Falls back to the upper-case glyph when the character has none of its own.
        glyph = PixelFont5x7.Glyph(char.ToUpperInvariant(text[i]));
      }
      if (glyph != null)
      {
        for (int row = 0; row < 7; row++)
        {
          string line = glyph[row];
          for (int col = 0; col < 5; col++)
          {
            // Rows shorter than five columns count as blank past their end.
            if (col >= line.Length || line[col] != '#') continue;
            int px, py;
            if (rotate == RotDown)
            {
              // Turning downward, glyph row 0 lands on the right, so row 6 is at x.
              px = x + (6 - row) * scale;
              py = y + advance + col * scale;
            }
            else if (rotate == RotUp)
            {
              px = x + row * scale;
              // Subtracts one extra scale so the cell at (x, y) is the one ending at y, reading
              // upward.
              py = y - advance - col * scale - scale;
            }
            else
            {
              px = x + advance + col * scale;
              py = y + row * scale;
            }
            Rect(px, py, px + scale, py + scale, c);
          }
        }
      }
      // Characters without a glyph still advance, leaving a gap.
      advance += 6 * scale;
    }
  }

  /// <summary>Draw Text upright, centred on a point.</summary>
  public void TextCentered(
    int cx, int cy, string text, int scale, Color32 c)
  {
    int width = TextWidth(text, scale);
    int height = TextHeight(scale);
    Text(cx - width / 2, cy - height / 2, text, scale, c, RotNone);
  }

  public static int TextWidth(string text, int scale)
  {
    return PixelFont5x7.MeasureColumns(text) * scale;
  }

  public static int TextHeight(int scale)
  {
    return 7 * scale;
  }

  /// <summary>
  /// Commit the canvas to a texture, creating or resizing it as needed. Rows are
  /// flipped in place because the texture stores its bottom row first.
  /// </summary>
  public Texture2D ApplyTo(Texture2D target, string name)
  {
    if (target == null)
    {
      target = new Texture2D(size, size, TextureFormat.RGBA32, false);
    }
    else if (target.width != size || target.height != size)
    {
      // If Reinitialize fails a new texture is returned instead, and the caller must keep the
      // returned one.
      if (!target.Reinitialize(size, size, TextureFormat.RGBA32, false))
      {
        target = new Texture2D(size, size, TextureFormat.RGBA32, false);
      }
    }

    var rowBuffer = new Color32[size];
    // An odd size leaves the middle row in place. The flip changes the canvas itself, so a canvas
    // must only be applied once.
    for (int y = 0; y < size / 2; y++)
    {
      int top = y * size;
      int bottom = (size - 1 - y) * size;
      Array.Copy(pixels, top, rowBuffer, 0, size);
      Array.Copy(pixels, bottom, pixels, top, size);
      Array.Copy(rowBuffer, 0, pixels, bottom, size);
    }

    target.SetPixels32(pixels);
    target.Apply(false);
    target.name = name;
    target.wrapMode = TextureWrapMode.Repeat;
    target.filterMode = FilterMode.Bilinear;
    return target;
  }
}
