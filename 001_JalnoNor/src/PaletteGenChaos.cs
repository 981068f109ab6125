/*
 * Adds three palette generators in the Chaos category, each built with its sliders plus a generate
 * delegate. Every delegate reads slider values from p by key, draws starting conditions from
 * random, runs a dynamical system and maps its state to Oklch lightness, chroma and hue, returning
 * one color per requested count.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PaletteGenChaos
{
    public static void Register(List<PaletteGenerator> items)
    {
        var logistic = new PaletteGenerator(
            "logistic", "Logistic map", "Chaos",
            "x -> r x (1 - x). Below r = 3 it settles (one color). Between 3 and " +
            "3.57 it oscillates (2, 4, 8 colors). Past 3.57 it is chaotic. The r " +
            "slider is a dial from monochrome to noise.")
            .Param("r", "r", 2.5f, 4.0f, 0.005f, 3.55f)
            .Param("hue", "Hue anchor", 0f, 360f, 1f, 180f)
            .Param("count", "Colors", 3, 12, 1, 8);
        logistic.generate = (p, random) =>
            {
                float r = p["r"];
                float x = 0.3f + random.Next() * 0.4f;
                // 200 warm-up steps drop the transient so colors come from the long-run behavior;
                // at r = 2.5, x settles at 1 - 1/r = 0.6, giving every color lightness 0.65,
                // chroma 0.156 and hue anchor + 96.
                for (int i = 0; i < 200; i++) x = r * x * (1f - x);

                int n = (int)p["count"];
                var colors = new List<Color>();
                for (int i = 0; i < n; i++)
                {
                    // Advancing once per color makes the palette trace the orbit: a two-cycle
                    // alternates two colors, while chaos gives no repeats.
                    x = r * x * (1f - x);
                    colors.Add(PaletteColorMath.Oklch(
                        0.35f + x * 0.5f,
                        0.06f + x * 0.16f,
                        (p["hue"] + x * 160f) % 360f));
                }
                return colors;
            };
        items.Add(logistic);

        var lorenz = new PaletteGenerator(
            "lorenz", "Lorenz path", "Chaos",
            "Sample points along the Lorenz attractor. x drives hue, z drives " +
            "lightness, y drives chroma. Palettes from one wing feel related; " +
            "palettes that cross wings snap.")
            .Param("stride", "Steps between samples", 5f, 400f, 5f, 150f)
            .Param("count", "Colors", 3, 12, 1, 8);
        lorenz.generate = (p, random) =>
            {
                const float dt = 0.01f;
                float x = 1f + random.Next() * 5f;
                float y = 1f + random.Next() * 5f;
                float z = 20f + random.Next() * 5f;

                int stride = (int)p["stride"];
                int n = (int)p["count"];

                // The standard Lorenz constants sigma 10, rho 28 and beta 8/3.
                float sx = 10f, sy = 28f, sz = 8f / 3f;

                var colors = new List<Color>();

                // 500 explicit Euler steps of 0.01, five time units, carry the start onto the
                // attractor before any color is sampled.
                for (int i = 0; i < 500; i++)
                {
                    float dx = sx * (y - x);
                    float dy = x * (sy - z) - y;
                    float dz = x * y - sz * z;
                    x += dx * dt; y += dy * dt; z += dz * dt;
                }

                for (int i = 0; i < n; i++)
                {
                    for (int s = 0; s < stride; s++)
                    {
                        float dx = sx * (y - x);
                        float dy = x * (sy - z) - y;
                        float dz = x * y - sz * z;
                        x += dx * dt; y += dy * dt; z += dz * dt;
                    }
                    // x from -20 to 20 maps to hue 0 to 360 (x = 0 gives 180); hue is not wrapped
                    // here, which Oklch tolerates because it only uses its cosine and sine.
                    float hue = ((x + 20f) / 40f) * 360f;
                    // z from 5 to 50 maps to lightness 0.25 to 0.85, and |y| from 0 to 30 maps to
                    // chroma 0.05 to 0.25.
                    float lig = 0.25f + Mathf.Clamp01((z - 5f) / 45f) * 0.6f;
                    float chr = 0.05f + Mathf.Clamp01(Mathf.Abs(y) / 30f) * 0.20f;
                    colors.Add(PaletteColorMath.Oklch(lig, chr, hue));
                }
                return colors;
            };
        items.Add(lorenz);

        var rule30 = new PaletteGenerator(
            "rule30", "Rule 30 automaton", "Chaos",
            "Run a one-dimensional cellular automaton. Each row's density of " +
            "live cells sets lightness; the position of its leftmost live cell " +
            "sets hue. Rule 30 looks random, Rule 90 is a Sierpinski triangle, " +
            "Rule 110 is in between.")
            .Param("rule", "Rule", 0f, 255f, 1f, 30f)
            .Param("width", "Cells", 16f, 128f, 8f, 64f)
            .Param("count", "Colors", 3, 12, 1, 8);
        rule30.generate = (p, random) =>
            {
                int width = (int)p["width"];
                int rule = (int)p["rule"];
                int[] row = new int[width];
                for (int i = 0; i < width; i++) row[i] = random.Next() < 0.1f ? 1 : 0;
                // The center cell is forced live so the first row is never empty.
                row[width / 2] = 1;

                int n = (int)p["count"];
                var colors = new List<Color>();

                for (int g = 0; g < n; g++)
                {
                    // Four automaton generations pass between sampled rows.
                    for (int s = 0; s < 4; s++)
                    {
                        var next = new int[width];
                        for (int i = 0; i < width; i++)
                        {
                            // Index arithmetic wraps both edges, so the row behaves as a ring.
                            int l = row[(i - 1 + width) % width];
                            int c = row[i];
                            int r = row[(i + 1) % width];
                            // Left, center and right form a 3-bit index 0 to 7, and that bit of
                            // the rule number is the new state: for rule 30 (binary 00011110),
                            // neighborhood 100 is index 4 and bit 4 is 1.
                            int idx = (l << 2) | (c << 1) | r;
                            next[i] = (rule >> idx) & 1;
                        }
                        row = next;
                    }

                    int live = 0, first = -1, last = -1;
                    for (int i = 0; i < width; i++)
                    {
                        if (row[i] != 1) continue;
                        live++;
                        if (first < 0) first = i;
                        last = i;
                    }

                    float dens = live / (float)width;
                    // A row with no live cells falls back to hue 0, chroma 0.06 and lightness
                    // 0.30.
                    float hue = first < 0 ? 0f : (first / (float)width) * 360f;
                    float spread = first < 0 ? 0f : (last - first) / (float)width;

                    // Example at width 64: 16 live cells with the first at 8 and the last at 56
                    // give density 0.25, lightness 0.45, hue 45, spread 0.75 and chroma 0.195.
                    colors.Add(PaletteColorMath.Oklch(
                        0.30f + dens * 0.6f, 0.06f + spread * 0.18f, hue));
                }
                return colors;
            };
        items.Add(rule30);
    }
}
