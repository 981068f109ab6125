/*
 * Adds four palette generators in the Fractals category. Each generate delegate reads its sliders
 * from p by key, uses random for starting points, picks or hue offsets, and turns successive steps
 * of a fractal process into Oklch colors, one per requested count. The processes are a Julia
 * orbit, stops on a line scored by Mandelbrot escape time, hue intervals surviving Cantor removal,
 * and a rewritten string.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class PaletteGenFractals
{
    public static void Register(List<PaletteGenerator> items)
    {
        var julia = new PaletteGenerator(
            "julia", "Julia orbit", "Fractals",
            "Iterate z = z*z + c and read each orbit point as a color: angle " +
            "becomes hue, distance from origin becomes chroma, step number " +
            "becomes lightness. Points that spiral give smooth ramps; points " +
            "that bounce give jumpy palettes.")
            .Param("cre", "c real", -1.0f, 1.0f, 0.01f, -0.4f)
            .Param("cim", "c imaginary", -1.0f, 1.0f, 0.01f, 0.6f)
            .Param("count", "Colors", 3, 12, 1, 8);
        julia.generate = (p, random) =>
            {
                float x = (random.Next() - 0.5f) * 0.6f;
                float y = (random.Next() - 0.5f) * 0.6f;
                float cr = p["cre"];
                float ci = p["cim"];

                int n = (int)p["count"];
                var colors = new List<Color>();

                for (int i = 0; i < n; i++)
                {
                    float nx = x * x - y * y + cr;
                    float ny = 2f * x * y + ci;
                    x = nx;
                    y = ny;

                    float mag = Mathf.Sqrt(x * x + y * y);
                    // Pull the orbit back toward the origin once it passes
                    // the escape radius.
                    if (mag > 4f)
                    {
                        // Uniform scaling keeps the angle, so hue is unaffected; only chroma and
                        // later iterates change.
                        x *= 0.1f;
                        y *= 0.1f;
                        mag *= 0.1f;
                    }

                    float hue = (Mathf.Atan2(y, x) * Mathf.Rad2Deg + 360f) % 360f;
                    // Chroma follows magnitude at 0.15 per unit, held to 0.03 to 0.25, so
                    // magnitude 1 gives 0.15.
                    float chr = Mathf.Clamp(mag * 0.15f, 0.03f, 0.25f);
                    // Lightness rises linearly with step, independent of the orbit: with 8 colors
                    // it is 0.30 for the first and 0.85 for the last.
                    float lig = 0.30f + 0.55f * (i / Mathf.Max(1, n - 1f));
                    colors.Add(PaletteColorMath.Oklch(lig, chr, hue));
                }
                return colors;
            };
        items.Add(julia);

        var mandel = new PaletteGenerator(
            "mandel", "Mandelbrot edge scan", "Fractals",
            "Walk a straight line across the Mandelbrot boundary. Escape speed " +
            "at each stop picks lightness, and hue rotates by the golden angle " +
            "every time escape time jumps. The palette inherits the boundary's " +
            "roughness.")
            .Param("zoom", "Zoom", 1f, 60f, 1f, 3f)
            .Param("count", "Colors", 3, 12, 1, 8);
        mandel.generate = (p, random) =>
            {
                // Start point near the set's boundary, with a little jitter.
                float cx0 = -0.72f + (random.Next() - 0.5f) * 0.02f;
                float cy0 = 0.22f + (random.Next() - 0.5f) * 0.02f;
                // Higher zoom shortens the scanned segment: zoom 3 gives a span of about 0.083.
                float span = 0.25f / p["zoom"];
                int n = (int)p["count"];

                var colors = new List<Color>();
                float hue = random.Next() * 360f;
                // Starting at -1 makes the first stop always rotate the hue once.
                int lastIter = -1;

                for (int s = 0; s < n; s++)
                {
                    float t = s / Mathf.Max(1f, n - 1f);
                    // As t runs from 0 to 1, the real part crosses the full span centered on cx0
                    // while the imaginary part moves over 0.4 of the span centered on cy0, giving
                    // a slanted line.
                    float cr = cx0 - span * 0.5f + t * span;
                    float ci = cy0 + (t - 0.5f) * span * 0.4f;

                    float zr = 0f, zi = 0f;
                    const int maxIter = 200;
                    int iter = 0;
                    // A point escapes when |z| reaches 4 (squared 16); reaching 200 steps counts
                    // as inside.
                    while (iter < maxIter && zr * zr + zi * zi < 16f)
                    {
                        float nr = zr * zr - zi * zi + cr;
                        zi = 2f * zr * zi + ci;
                        zr = nr;
                        iter++;
                    }

                    // Smooth escape count.
                    float mu = iter;
                    if (iter < maxIter)
                    {
                        float mag = Mathf.Sqrt(zr * zr + zi * zi);
                        // Fractional escape count: escaping at magnitude 16 gives log(log 16) /
                        // log 2 of about 1.47, so mu is iter minus about 0.47.
                        mu = iter + 1f - Mathf.Log(Mathf.Log(Mathf.Max(1.0001f, mag))) / Mathf.Log(2f);
                    }

                    // Rotate hue on each change of escape time, so the seam
                    // between stable and fast regions is visible.
                    if (iter != lastIter) hue = (hue + 137.508f) % 360f;
                    lastIter = iter;

                    // Inside points get a fixed dark, nearly gray color; others cycle lightness
                    // every 12 escape units and chroma every 5, so mu 18 gives lightness 0.625 and
                    // chroma 0.172.
                    float lig = iter >= maxIter ? 0.15f : 0.35f + 0.55f * (mu % 12f / 12f);
                    float chr = iter >= maxIter ? 0.02f : 0.10f + 0.12f * (mu % 5f / 5f);
                    colors.Add(PaletteColorMath.Oklch(lig, chr, hue));
                }
                return colors;
            };
        items.Add(mandel);

        var cantor = new PaletteGenerator(
            "cantor", "Cantor gaps", "Fractals",
            "Take the hue wheel, remove the middle third, then the middle third " +
            "of what remains, and so on. Colors are sampled only from what " +
            "survives. The result is a palette defined by what it refuses.")
            .Param("depth", "Removal depth", 1, 5, 1, 3)
            .Param("offset", "Wheel offset", 0f, 360f, 1f, 0f)
            .Param("count", "Colors", 3, 12, 1, 8);
        cantor.generate = (p, random) =>
            {
                int depth = (int)p["depth"];
                var intervals = new List<Vector2> { new Vector2(0f, 1f) };
                // Each level splits every interval into its outer thirds, doubling the count:
                // depth 3 leaves 8 intervals of length 1/27 each.
                for (int d = 0; d < depth; d++)
                {
                    var next = new List<Vector2>();
                    for (int k = 0; k < intervals.Count; k++)
                    {
                        float a = intervals[k].x, b = intervals[k].y;
                        float third = (b - a) / 3f;
                        next.Add(new Vector2(a, a + third));
                        next.Add(new Vector2(b - third, b));
                    }
                    intervals = next;
                }

                int n = (int)p["count"];
                var colors = new List<Color>();
                for (int i = 0; i < n; i++)
                {
                    // Picks a random surviving interval; Min keeps the index in range if the
                    // scaled draw reaches the count.
                    var iv = intervals[Mathf.Min(intervals.Count - 1, (int)(random.Next() * intervals.Count))];
                    // Hue is drawn inside that interval, scaled to degrees and rotated by the
                    // offset, then wrapped by modulo 360.
                    float hue = ((iv.x + random.Next() * (iv.y - iv.x)) * 360f + p["offset"]) % 360f;

                    // Alternate between dark and light branches so the palette
                    // has the full range.
                    float lig = 0.45f + 0.40f * (i % 2 == 0 ? random.Next() * 0.5f : 0.5f + random.Next() * 0.5f);
                    // For draws between 0 and 1, even positions get lightness 0.45 to 0.65, odd
                    // ones 0.65 to 0.85, and chroma spans 0.12 to 0.22.
                    colors.Add(PaletteColorMath.Oklch(lig, 0.12f + random.Next() * 0.10f, hue));
                }
                return colors;
            };
        items.Add(cantor);

        var lsystem = new PaletteGenerator(
            "lsystem", "L-system growth", "Fractals",
            "A rewriting rule (A -> AB, B -> A) grows a string. Each letter " +
            "nudges hue and lightness in its own direction, so the palette " +
            "carries the self-similar rhythm of the string.")
            .Param("gens", "Generations", 2, 8, 1, 5)
            .Param("turn", "Hue turn per A", 5f, 90f, 1f, 33f)
            .Param("count", "Colors", 3, 12, 1, 8);
        lsystem.generate = (p, random) =>
            {
                string s = "A";
                int gens = (int)p["gens"];
                // Each generation rewrites A to AB and B to A, so lengths follow the Fibonacci
                // numbers 1, 2, 3, 5, 8, reaching 13 after 5 generations and 55 after 8.
                for (int g = 0; g < gens; g++)
                {
                    var sb = new StringBuilder();
                    for (int i = 0; i < s.Length; i++) sb.Append(s[i] == 'A' ? "AB" : "A");
                    s = sb.ToString();
                }

                int n = (int)p["count"];
                var colors = new List<Color>();

                float hue = random.Next() * 360f;
                float lig = 0.5f;
                float chr = 0.14f;

                // The string is cut into n chunks of integer length and letters past them go
                // unused: 13 letters and 8 colors give stride 1, reading only the first 8.
                int stride = Mathf.Max(1, s.Length / n);
                for (int i = 0; i < n; i++)
                {
                    int start = i * stride;
                    // When the string is shorter than n, later chunks are empty, so the state
                    // stays put and the color repeats.
                    int end = Mathf.Min(start + stride, s.Length);

                    for (int j = start; j < end; j++)
                    {
                        // hue, lig and chr carry over between chunks, so each color continues from
                        // the drift of the previous one.
                        if (s[j] == 'A') { hue += p["turn"]; lig += 0.04f; }
                        else { hue -= p["turn"] * 0.6f; lig -= 0.07f; chr += 0.01f; }
                    }

                    // Clamping writes back into the running state, so a long run of one letter
                    // cannot push it beyond the range for later colors.
                    lig = Mathf.Clamp(lig, 0.25f, 0.9f);
                    chr = Mathf.Clamp(chr, 0.05f, 0.25f);
                    // The double modulo maps a negative running hue into 0 to 360.
                    colors.Add(PaletteColorMath.Oklch(lig, chr, ((hue % 360f) + 360f) % 360f));
                }
                return colors;
            };
        items.Add(lsystem);
    }
}
