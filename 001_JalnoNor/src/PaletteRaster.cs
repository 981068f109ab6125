using UnityEngine;

// CPU texture raster for the palette generator: these ARE the recipe's source
// pixels, generated on the CPU and uploaded via SetPixels.
public class PaletteRaster
{
    public int width, height;
    /// <summary>
    /// Rows are stored top-down here; ToTexture flips them, so every drawing call takes y growing
    /// downward.
    /// </summary>
    public Color[] pixels;   // W*H, row 0 = TOP of motif (Unity rows bottom-up at upload)
    public int[]   indexMap; // motif approximation: palette index per pixel, -1 = none
    public float[] coverage; // per-pixel painted fraction, valid between BeginLayer and CompositePremultiplied

    public PaletteRaster(int w, int h)
    {
        width = w; height = h;
        pixels  = new Color[w * h];
        indexMap = new int[w * h];
        // Starting every entry at -1 means a pixel nothing has stamped reports no palette entry
        // from IndexAt.
        for (int i = 0; i < indexMap.Length; i++) indexMap[i] = -1;
    }

    public void BeginLayer()
    {
        // Opaque black is the layer's base, so a layer's colour values are effectively
        // premultiplied by its coverage, which CompositePremultiplied relies on.
        Clear(new Color(0f, 0f, 0f, 1f));
        // A fresh zeroed array per layer, so coverage from an earlier layer never leaks into the
        // next composite.
        coverage = new float[width * height];
    }

    public void Clear(Color c)
    {
        for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
    }

    // Explicit column hit map: the bar is divided into P equal column bands and
    // every row maps identically, one palette index per column. The rendered
    // texture is untouched; the map drives hit-testing.
    public void StampHitColumns(int paletteCount)
    {
        // Guards the division and a Min of -1 for an empty palette; the existing map is left as it
        // was.
        if (paletteCount <= 0) return;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                indexMap[y * width + x] = Mathf.Min(paletteCount - 1, x * paletteCount / width);
    }

    public void BlendPixel(int x, int y, Color src, int index)
    {
        // Out-of-bounds and fully transparent sources are ignored, so callers may draw partly
        // off-raster without clipping first.
        if (x < 0 || y < 0 || x >= width || y >= height || src.a <= 0f) return;
        int i = y * width + x;
        Color dst = pixels[i];
        float a = src.a;
        pixels[i] = new Color(src.r * a + dst.r * (1f - a),
                              src.g * a + dst.g * (1f - a),
                              src.b * a + dst.b * (1f - a), 1f);
        // Coverage accumulates like alpha over alpha: two 0.5 hits give 0.75, and it never exceeds
        // 1 while inputs stay in 0..1.
        if (coverage != null) coverage[i] = a + coverage[i] * (1f - a);
        // Only strokes more than a quarter opaque claim the pixel for picking, so faint edges keep
        // the index underneath; -1 never overwrites.
        if (index >= 0 && a > 0.25f) indexMap[i] = index;
    }

    // Additive/screen lighting: no hit-index stamping (a light only brightens
    // what is already there, never re-classifies it).
    public void ScreenPixel(int x, int y, Color src)
    {
        if (x < 0 || y < 0 || x >= width || y >= height || src.a <= 0f) return;
        int i = y * width + x;
        Color d = pixels[i];
        float r = src.r * src.a, g = src.g * src.a, b = src.b * src.a;
        // Screen formula 1-(1-d)(1-s), with source pre-scaled by its alpha; coverage is not
        // touched.
        pixels[i] = new Color(d.r + r - d.r * r, d.g + g - d.g * g, d.b + b - d.b * b, 1f);
    }

    // offsets/colors piecewise interpolation (radial/linear → generic t ramp)
    public static Color SampleStops(float[] offsets, Color[] colors, float t)
    {
        if (offsets == null || offsets.Length == 0) return Color.clear;
        // Values before the first stop clamp to the first colour and values past the last stop to
        // the last; offsets must be ascending and colors at least as long.
        if (t <= offsets[0]) return colors[0];
        for (int i = 1; i < offsets.Length; i++)
            if (t <= offsets[i])
            {
                float span = offsets[i] - offsets[i - 1];
                // A zero-width span (two stops at one offset) jumps straight to the later colour,
                // giving a hard edge.
                float f = span <= 0f ? 1f : (t - offsets[i - 1]) / span;
                return Color.Lerp(colors[i - 1], colors[i], f);
            }
        return colors[colors.Length - 1];
    }

    public void FillRect(float x, float y, float w, float h, Color c, int index)
    {
        int x0 = Mathf.Max(0, Mathf.FloorToInt(x)), y0 = Mathf.Max(0, Mathf.FloorToInt(y));
        // Ceil on the far edge means a fractional rect covers any pixel it touches, at full
        // strength.
        int x1 = Mathf.Min(width, Mathf.CeilToInt(x + w)), y1 = Mathf.Min(height, Mathf.CeilToInt(y + h));
        for (int py = y0; py < y1; py++)
            for (int px = x0; px < x1; px++)
                BlendPixel(px, py, c, index);
    }

    // Linear gradient quad: t from projection on the gradient line (objectBoundingBox semantics).
    public void FillRectLinear(float x, float y, float w, float h, float[] offsets, Color[] colors,
                               float x1n, float y1n, float x2n, float y2n, int index)
    {
        int x0 = Mathf.Max(0, Mathf.FloorToInt(x)), y0 = Mathf.Max(0, Mathf.FloorToInt(y));
        int x1 = Mathf.Min(width, Mathf.CeilToInt(x + w)), y1 = Mathf.Min(height, Mathf.CeilToInt(y + h));
        float dx = x2n - x1n, dy = y2n - y1n, len2 = dx * dx + dy * dy;
        // A degenerate gradient line (both ends equal) avoids dividing by zero; t then collapses
        // to 0.
        if (len2 <= 0f) len2 = 1f;
        for (int py = y0; py < y1; py++)
        {
            // u and v are pixel-centre positions normalised to the rect, so the gradient ends are
            // given in 0..1 of the box, not pixels.
            float v = h <= 0f ? 0f : (py + 0.5f - y) / h;
            for (int px = x0; px < x1; px++)
            {
                float u = w <= 0f ? 0f : (px + 0.5f - x) / w;
                // t is the projection of (u,v) onto the gradient vector divided by its squared
                // length, e.g. ends (0,0)-(1,0) give t = u.
                float t = Mathf.Clamp01((((u - x1n) * dx) + ((v - y1n) * dy)) / len2);
                BlendPixel(px, py, SampleStops(offsets, colors, t), index);
            }
        }
    }

    // Even-odd scanline fill — arbitrary polygons incl. even-odd holes.
    public void FillPolygon(Vector2[] pts, Color c, int index)
    {
        if (pts == null || pts.Length < 3) return;
        float minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < pts.Length; i++)
        {
            if (pts[i].y < minY) minY = pts[i].y;
            if (pts[i].y > maxY) maxY = pts[i].y;
        }
        int sy = Mathf.Max(0, Mathf.FloorToInt(minY)), ey = Mathf.Min(height - 1, Mathf.CeilToInt(maxY));
        float[] xs = new float[pts.Length];
        for (int py = sy; py <= ey; py++)
        {
            float scan = py + 0.5f;
            int n = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % pts.Length];
                // The half-open test counts a vertex exactly on the scan line once, keeping
                // crossings paired; horizontal edges never match and so never divide by zero.
                if ((a.y <= scan && b.y > scan) || (b.y <= scan && a.y > scan))
                    xs[n++] = a.x + (scan - a.y) / (b.y - a.y) * (b.x - a.x);
            }
            for (int i = 1; i < n; i++) // small insertion sort
            {
                float v = xs[i]; int j = i - 1;
                while (j >= 0 && xs[j] > v) { xs[j + 1] = xs[j]; j--; }
                xs[j + 1] = v;
            }
            // Spans are filled between alternating crossings, which is what makes overlapping
            // parts form even-odd holes.
            for (int i = 0; i + 1 < n; i += 2)
            {
                // Rounded span ends are inclusive, so a span can light one pixel on each side
                // beyond the exact edge.
                int ax = Mathf.Max(0, Mathf.RoundToInt(xs[i]));
                int bx = Mathf.Min(width - 1, Mathf.RoundToInt(xs[i + 1]));
                for (int px = ax; px <= bx; px++) BlendPixel(px, py, c, index);
            }
        }
    }

    // Radial gradient ellipse, rotated about its center. (fx,fy) is the focal
    // point in [0,1] local ellipse square — the gradient ramps from that point
    // toward the rim, so the direction u = p_local - focal, and t = clamp01(
    // |u| / dist(focal, boundary along u)). With focal at center this is the
    // symmetric ramp; an off-center focal gives directional side-lighting.
    // boundary dist solves |focal + s*u_hat| = 1 for s: s = -b + sqrt(b²-c),
    // b = u_hat·focal, c = |focal|²-1.
    public void FillEllipseRadial(float cx, float cy, float rx, float ry, float rotDeg,
                                  float[] offsets, Color[] colors, float fxn, float fyn,
                                  bool screen, int index)
    {
        if (rx <= 0f || ry <= 0f) return;
        // The negated angle maps screen points back into the unrotated ellipse frame.
        float rad = -rotDeg * Mathf.Deg2Rad;
        float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
        float maxR = Mathf.Max(rx, ry);
        // The box uses the larger radius so any rotation stays inside it.
        int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - maxR)), x1 = Mathf.Min(width - 1, Mathf.CeilToInt(cx + maxR));
        int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - maxR)), y1 = Mathf.Min(height - 1, Mathf.CeilToInt(cy + maxR));
        // Focal point moves from 0..1 into the -1..1 unit-disc space of lx, ly; 0.5 maps to the
        // centre.
        float bfx = (fxn - 0.5f) * 2f, bfy = (fyn - 0.5f) * 2f;
        for (int py = y0; py <= y1; py++)
            for (int px = x0; px <= x1; px++)
            {
                float dx = px + 0.5f - cx, dy = py + 0.5f - cy;
                float lx = (dx * cos - dy * sin) / rx, ly = (dx * sin + dy * cos) / ry;
                // Pixels outside the unit disc are outside the ellipse and are skipped.
                if (lx * lx + ly * ly > 1f) continue;
                float ux = lx - bfx, uy = ly - bfy;
                float d = Mathf.Sqrt(ux * ux + uy * uy);
                float t;
                if (d < 1f / 100000f) t = 0f; // focal point: innermost stop
                else
                {
                    float dirx = ux / d, diry = uy / d;
                    float b = bfx * dirx + bfy * diry;
                    float fsq = bfx * bfx + bfy * bfy - 1f;
                    // Clamping the discriminant at 0 keeps Sqrt finite when rounding pushes it
                    // slightly negative, e.g. a focal on the rim.
                    float s = -b + Mathf.Sqrt(Mathf.Max(0f, b * b - fsq));
                    // A near-zero boundary distance is treated as the rim to avoid a blow-up in d
                    // / s.
                    t = s <= 1f / 100000f ? 1f : Mathf.Clamp01(d / s);
                }
                Color c = SampleStops(offsets, colors, t);
                if (screen) ScreenPixel(px, py, c);
                else BlendPixel(px, py, c, index);
            }
    }

    public void FillEllipse(float cx, float cy, float rx, float ry, float rotDeg, Color c, bool screen, int index)
    {
        // Two equal stops make the ramp a solid colour, so the radial path doubles as a plain
        // rotated ellipse fill.
        FillEllipseRadial(cx, cy, rx, ry, rotDeg, new float[] { 0f, 1f }, new Color[] { c, c }, 0.5f, 0.5f, screen, index);
    }

    public void FillRoundedVBar(float x, float y, float w, float h, float[] offsets, Color[] colors)
    {
        // Caps are semicircles only when h is at least w; shorter bars get overlapping cap tests.
        float rr = w * 0.5f; // corner radius = half the bar width
        int x0 = Mathf.Max(0, Mathf.FloorToInt(x)), x1 = Mathf.Min(width - 1, Mathf.CeilToInt(x + w) - 1);
        int y0 = Mathf.Max(0, Mathf.FloorToInt(y)), y1 = Mathf.Min(height - 1, Mathf.CeilToInt(y + h));
        for (int py = y0; py <= y1; py++)
        {
            float v = h <= 0f ? 0f : Mathf.Clamp01((py + 0.5f - y) / h);
            Color col = SampleStops(offsets, colors, v);
            for (int px = x0; px <= x1; px++)
            {
                float fx = px + 0.5f - x, fy = py + 0.5f - y;
                bool out_ = false;
                if (fy < rr)
                { float cx = fx - rr, cy = fy - rr; out_ = cx * cx + cy * cy > rr * rr; }
                else if (fy > h - rr)
                { float cx = fx - rr, cy = fy - (h - rr); out_ = cx * cx + cy * cy > rr * rr; }
                // -1 keeps the bar out of the hit map; StampHitColumns supplies hit-testing
                // instead.
                if (!out_) BlendPixel(px, py, col, -1);
            }
        }
    }

    // Separable box blur approximating gaussian stdDev over the whole raster.
    // Three box passes ~= gaussian.
    public void Blur(float stdDeviation)
    {
        // Radius is at least 1, so even a zero deviation still blurs.
        int r = Mathf.Max(1, Mathf.RoundToInt(stdDeviation));
        // Colour and alpha handling are separate: the colour passes write opaque pixels and leave
        // alpha at 1.
        for (int pass = 0; pass < 3; pass++) { BoxBlurH(r); BoxBlurV(r); }
        if (coverage != null) // same kernel spreads the coverage
            for (int pass = 0; pass < 3; pass++) BoxBlurCoverage(r);
    }

    private void BoxBlurCoverage(int r)
    {
        // Reading from a copy keeps the running sum from using already-blurred values.
        float[] src = (float[])coverage.Clone();
        float inv = 1f / (2 * r + 1);
        for (int y = 0; y < height; y++)
        {
            int row = y * width;
            float s = 0f;
            // Edge samples are clamped, repeating the border pixel rather than darkening toward
            // zero.
            for (int k = -r; k <= r; k++) s += src[row + Mathf.Clamp(k, 0, width - 1)];
            for (int x = 0; x < width; x++)
            {
                coverage[row + x] = s * inv;
                // Sliding window: add the entering sample, drop the leaving one, so each row costs
                // O(width) for any radius.
                s += src[row + Mathf.Clamp(x + r + 1, 0, width - 1)] - src[row + Mathf.Clamp(x - r, 0, width - 1)];
            }
        }
        src = (float[])coverage.Clone(); // vertical pass from the H-blurred source, not a half-overwritten double-blur
        for (int x = 0; x < width; x++)
        {
            float s = 0f;
            for (int k = -r; k <= r; k++) s += src[Mathf.Clamp(k, 0, height - 1) * width + x];
            for (int y = 0; y < height; y++)
            {
                coverage[y * width + x] = s * inv;
                s += src[Mathf.Clamp(y + r + 1, 0, height - 1) * width + x] - src[Mathf.Clamp(y - r, 0, height - 1) * width + x];
            }
        }
    }

    private void BoxBlurH(int r)
    {
        Color[] src = (Color[])pixels.Clone();
        float inv = 1f / (2 * r + 1);
        for (int y = 0; y < height; y++)
        {
            int row = y * width;
            float sr = 0f, sgc = 0f, sb = 0f;
            for (int k = -r; k <= r; k++) { Color c = src[row + Mathf.Clamp(k, 0, width - 1)]; sr += c.r; sgc += c.g; sb += c.b; }
            for (int x = 0; x < width; x++)
            {
                pixels[row + x] = new Color(sr * inv, sgc * inv, sb * inv, 1f);
                Color a = src[row + Mathf.Clamp(x + r + 1, 0, width - 1)], b = src[row + Mathf.Clamp(x - r, 0, width - 1)];
                sr += a.r - b.r; sgc += a.g - b.g; sb += a.b - b.b;
            }
        }
    }

    private void BoxBlurV(int r)
    {
        Color[] src = (Color[])pixels.Clone();
        float inv = 1f / (2 * r + 1);
        for (int x = 0; x < width; x++)
        {
            float sr = 0f, sgc = 0f, sb = 0f;
            for (int k = -r; k <= r; k++) { Color c = src[Mathf.Clamp(k, 0, height - 1) * width + x]; sr += c.r; sgc += c.g; sb += c.b; }
            for (int y = 0; y < height; y++)
            {
                pixels[y * width + x] = new Color(sr * inv, sgc * inv, sb * inv, 1f);
                Color a = src[Mathf.Clamp(y + r + 1, 0, height - 1) * width + x], b = src[Mathf.Clamp(y - r, 0, height - 1) * width + x];
                sr += a.r - b.r; sgc += a.g - b.g; sb += a.b - b.b;
            }
        }
    }

    // Partial-coverage layer OVER an existing one using the layer's recorded
    // coverage: true premultiplied source-over (src + dst*(1-srcA)), so texels
    // with fractional coverage blend smoothly instead of banding. screen
    // (highlight) uses dst + src - dst*src.
    public void CompositePremultiplied(PaletteRaster layer, bool screen)
    {
        for (int i = 0; i < pixels.Length; i++)
        {
            // Without recorded coverage the layer counts as fully opaque.
            float a = layer.coverage != null ? layer.coverage[i] : 1f;
            Color src = layer.pixels[i], dst = pixels[i];
            // Screen mode ignores coverage entirely; the black base of an unpainted texel leaves
            // dst unchanged.
            if (screen)
                pixels[i] = new Color(dst.r + src.r - dst.r * src.r, dst.g + src.g - dst.g * src.g, dst.b + src.b - dst.b * src.b, 1f);
            else if (a > 0f)
                pixels[i] = new Color(src.r + dst.r * (1f - a), src.g + dst.g * (1f - a), src.b + dst.b * (1f - a), 1f);
        }
    }

    // Vertical gradient polygon (even-odd): t runs top to bottom over the
    // POLYGON's own bbox height, so the ramp spans the shape rather than the
    // whole raster.
    public void FillPolygonV(Vector2[] pts, float[] offsets, Color[] colors, int index)
    {
        if (pts == null || pts.Length < 3) return;
        float minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < pts.Length; i++)
        {
            if (pts[i].y < minY) minY = pts[i].y;
            if (pts[i].y > maxY) maxY = pts[i].y;
        }
        // A minimum height avoids dividing by zero for a flat polygon.
        float bodyH = Mathf.Max(0.001f, maxY - minY);
        int sy = Mathf.Max(0, Mathf.FloorToInt(minY)), ey = Mathf.Min(height - 1, Mathf.CeilToInt(maxY));
        float[] xs = new float[pts.Length];
        for (int py = sy; py <= ey; py++)
        {
            float scan = py + 0.5f;
            // One colour per scan line, since t depends only on y.
            Color col = SampleStops(offsets, colors, Mathf.Clamp01((scan - minY) / bodyH));
            int n = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % pts.Length];
                if ((a.y <= scan && b.y > scan) || (b.y <= scan && a.y > scan))
                    xs[n++] = a.x + (scan - a.y) / (b.y - a.y) * (b.x - a.x);
            }
            for (int i = 1; i < n; i++)
            {
                float v = xs[i]; int j = i - 1;
                while (j >= 0 && xs[j] > v) { xs[j + 1] = xs[j]; j--; }
                xs[j + 1] = v;
            }
            for (int i = 0; i + 1 < n; i += 2)
            {
                int ax = Mathf.Max(0, Mathf.RoundToInt(xs[i]));
                int bx = Mathf.Min(width - 1, Mathf.RoundToInt(xs[i + 1]));
                for (int px = ax; px <= bx; px++) BlendPixel(px, py, col, index);
            }
        }
    }

    // Domain warp: each pixel takes the color found at a Perlin-displaced
    // offset from itself. Clone-based, not in-place.
    public void DomainWarp(float baseFreqX, float baseFreqY, float scale, float seed)
    {
        Color[] src = (Color[])pixels.Clone();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float nx = Mathf.PerlinNoise(x * baseFreqX + seed, y * baseFreqY + seed) - 0.5f;
                // Distinct offsets for the second sample decorrelate the y displacement from the x
                // one.
                float ny = Mathf.PerlinNoise(x * baseFreqX + seed + 37.7f, y * baseFreqY + seed + 91.3f) - 0.5f;
                // Noise minus 0.5 lies roughly in -0.5..0.5, so displacement spans about ±scale
                // pixels; sampling is clamped at the border.
                int sx = Mathf.Clamp(Mathf.RoundToInt(x + nx * 2f * scale), 0, width - 1);
                int sy = Mathf.Clamp(Mathf.RoundToInt(y + ny * 2f * scale), 0, height - 1);
                pixels[y * width + x] = src[sy * width + sx];
            }
    }

    // Perlin ridge caustics: |noise-0.5| fold brightens sharp ridges over the
    // whole raster, without touching the hit map.
    public void AddCausticRidges(float baseFreqX, float baseFreqY, float seed, float strength)
    {
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float n = Mathf.PerlinNoise(x * baseFreqX + seed, y * baseFreqY + seed);
                // Perlin output around 0.5 scores 1 and anything 0.25 or more away scores 0 or
                // less, which is skipped.
                float ridge = 1f - Mathf.Abs(n - 0.5f) * 4f; // 1 at the fold, 0 far from it
                if (ridge <= 0f) continue;
                // The sixth power narrows ridges to thin lines; strength 1 at a fold lifts each
                // channel by 1, capped at 1.
                float boost = Mathf.Pow(ridge, 6f) * strength;
                int i = y * width + x;
                Color c = pixels[i];
                pixels[i] = new Color(Mathf.Min(1f, c.r + boost), Mathf.Min(1f, c.g + boost), Mathf.Min(1f, c.b + boost), 1f);
            }
    }

    // Tiny 5x3 pixel font — stamps text into the raster itself in its own
    // color. Five rows from the top down, 3 bits each with bit 2 leftmost, so
    // (rows[row] >> (2-col)) & 1 indexes them. Unknown characters are blank.
    private static int[] Glyph(char c)
    {
        switch (c)
        {
            case 'l': return new int[] { 4, 4, 4, 4, 6 };
            case 'i': return new int[] { 2, 0, 2, 2, 2 };
            case 'n': return new int[] { 0, 6, 5, 5, 5 };
            case 'e': return new int[] { 0, 2, 5, 6, 3 };
            case 'a': return new int[] { 0, 3, 5, 5, 3 };
            case 'r': return new int[] { 0, 5, 6, 4, 4 };
            case 'o': return new int[] { 0, 2, 5, 5, 2 };
            case 'g': return new int[] { 0, 3, 5, 3, 6 };
            case 'x': return new int[] { 0, 5, 2, 2, 5 };
            case 'p': return new int[] { 0, 6, 5, 6, 4 };
            default:  return new int[] { 0, 0, 0, 0, 0 };
        }
    }

    public void DrawTinyText(string text, int x, int y, Color c)
    {
        int cx = x;
        for (int i = 0; i < text.Length; i++)
        {
            int[] rows = Glyph(text[i]);
            for (int r = 0; r < 5; r++)
                for (int col = 0; col < 3; col++)
                    if (((rows[r] >> (2 - col)) & 1) != 0) BlendPixel(cx + col, y + r, c, -1);
            // Three pixel columns plus one of spacing per character.
            cx += 4;
        }
    }

    // Upload helper — rows bottom-up for Unity.
    public Texture2D ToTexture(Texture2D reuse)
    {
        Texture2D t = reuse;
        // The passed texture is reused only when the size matches; otherwise a new one is made and
        // the caller must keep the returned instance.
        if (t == null || t.width != width || t.height != height)
        {
            t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
        }
        Color[] flipped = new Color[pixels.Length];
        for (int y = 0; y < height; y++)
            System.Array.Copy(pixels, y * width, flipped, (height - 1 - y) * width, width);
        t.SetPixels(flipped);
        // No mipmaps are generated, and the CPU copy stays readable.
        t.Apply(false);
        return t;
    }

    public int IndexAt(int x, int y)
    {
        if (x < 0 || y < 0 || x >= width || y >= height) return -1;
        return indexMap[y * width + x];
    }
}
