using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the Art Critic: one Analyze takes the snapshot, measures the lit and the paint-only shots
/// (value range, where the weight is, local contrast, edges) and turns the two readings into
/// findings. The measuring is plain arithmetic over the snapshot's pixels.
/// </summary>
public class ArtCriticController : MonoBehaviour
{
    [Tooltip("Takes the lit and paint-only snapshots.")]
    public ArtCriticCapture capture;

    [Tooltip("Told the measured 5th and 95th percentiles, which the range expander stretches from.")]
    public ArtCriticOverlay overlay;

    /// <summary>Fewest model pixels a reading needs to mean anything.</summary>
    public const int MinSamples = 200;
    private const int Bins = 100;
    private const int MassWidth = 30;      // value points of the band the mass is looked for in
    private const float EdgeStep = 6f;     // points per pixel that make an edge
    private const float HardStep = 20f;    // points per pixel that make it hard

    public ArtCriticReading lit = new ArtCriticReading();
    public ArtCriticReading albedo = new ArtCriticReading();
    public List<ArtCriticFinding> findings = new List<ArtCriticFinding>();
    public string attribution = "";

    /// <summary>True once an analysis has finished, whatever it found.</summary>
    public bool hasRun;

    public event Action OnAnalyzed;

    public void Analyze()
    {
        string error = "Nothing to take a snapshot with.";
        if (capture != null && capture.Capture(out error))
        {
            lit = Measure(capture.litShot, "the lit view");
            albedo = capture.albedoShot != null ? Measure(capture.albedoShot, "the paint alone") : Invalid("There is no paint-only snapshot.");
        }
        else
        {
            lit = Invalid(error);
            albedo = Invalid(error);
        }
        findings = ArtCriticFindings.Build(lit, albedo);
        attribution = ArtCriticFindings.Attribution(lit, albedo);
        hasRun = true;
        if (overlay != null && lit.valid) overlay.SetMeasuredRange(lit.p05 / 100f, lit.p95 / 100f);
        Debug.Log("[ArtCritic] " + (lit.valid ? "Range " + Mathf.RoundToInt(lit.effectiveRange) + " points, " + findings.Count + " findings." : lit.invalidReason));
        if (OnAnalyzed != null) OnAnalyzed();
    }

    private static ArtCriticReading Invalid(string reason)
    {
        ArtCriticReading r = new ArtCriticReading();
        r.valid = false;
        r.invalidReason = reason;
        return r;
    }

    /// <summary>
    /// Measures one snapshot. Pixels with alpha above one half are the model; values are
    /// perceptual lightness (CIE L*, 0..100) of each pixel's colour.
    /// </summary>
    public static ArtCriticReading Measure(Texture2D shot, string label)
    {
        if (shot == null) return Invalid("There is no snapshot to measure.");
        int w = shot.width, h = shot.height;
        Color32[] px = shot.GetPixels32();
        float[] val = new float[w * h];
        bool[] model = new bool[w * h];
        ArtCriticReading r = new ArtCriticReading();
        r.sourceLabel = label;
        r.binCount = Bins;
        r.histogram = new int[Bins];
        int n = 0;
        for (int i = 0; i < px.Length; i++)
        {
            if (px[i].a < 128) continue;
            model[i] = true;
            val[i] = Lightness(px[i]);
            r.histogram[Mathf.Clamp((int)val[i], 0, Bins - 1)]++;
            n++;
        }
        r.sampleCount = n;
        r.coverage = n / (float)Mathf.Max(1, w * h);
        if (n < MinSamples) return Invalid("The model barely shows in this snapshot (" + n + " pixels), so there is nothing to measure. Frame it larger and analyze again.");

        r.p05 = Percentile(r.histogram, n, 0.05f);
        r.median = Percentile(r.histogram, n, 0.5f);
        r.p95 = Percentile(r.histogram, n, 0.95f);
        r.effectiveRange = r.p95 - r.p05;
        r.rangeWord = r.effectiveRange < 20f ? "very compressed" : r.effectiveRange < 30f ? "compressed"
            : r.effectiveRange < 50f ? "moderate" : r.effectiveRange < 70f ? "full" : "very wide";

        int shadow = 0, high = 0;
        for (int b = 0; b < Bins; b++)
        {
            if (b < 33) shadow += r.histogram[b];
            else if (b >= 66) high += r.histogram[b];
        }
        r.shadowPct = 100f * shadow / n;
        r.highPct = 100f * high / n;
        r.midPct = 100f - r.shadowPct - r.highPct;

        // The fullest MassWidth-point band, trimmed to the values actually in it.
        int best = -1, bestStart = 0, sum = 0;
        for (int b = 0; b < Bins; b++)
        {
            sum += r.histogram[b];
            if (b >= MassWidth) sum -= r.histogram[b - MassWidth];
            if (b >= MassWidth - 1 && sum > best) { best = sum; bestStart = b - MassWidth + 1; }
        }
        int lo = bestStart, hi = bestStart + MassWidth - 1;
        while (lo < hi && r.histogram[lo] == 0) lo++;
        while (hi > lo && r.histogram[hi] == 0) hi--;
        r.massLow = lo;
        r.massHigh = hi + 1;
        r.massPct = 100f * best / n;

        MeasureCells(r, val, model, w, h);
        MeasureEdges(r, val, model, w, h);
        r.valid = true;
        r.invalidReason = "";
        return r;
    }

    // Perceptual lightness of an sRGB pixel.
    private static float Lightness(Color32 c)
    {
        float y = 0.2126f * Linear(c.r) + 0.7152f * Linear(c.g) + 0.0722f * Linear(c.b);
        float f = y > 0.008856f ? Mathf.Pow(y, 1f / 3f) : 7.787f * y + 16f / 116f;
        return Mathf.Clamp(116f * f - 16f, 0f, 100f);
    }

    private static float Linear(byte v)
    {
        float s = v / 255f;
        return s <= 0.04045f ? s / 12.92f : Mathf.Pow((s + 0.055f) / 1.055f, 2.4f);
    }

    // The value below which share of the samples fall, at the centre of its bin.
    private static float Percentile(int[] hist, int n, float share)
    {
        float target = share * n;
        int acc = 0;
        for (int b = 0; b < hist.Length; b++)
        {
            acc += hist[b];
            if (acc >= target) return b + 0.5f;
        }
        return hist.Length - 0.5f;
    }

    // Local contrast: the 10th-90th percentile spread of value in each patch that is mostly model.
    private static void MeasureCells(ArtCriticReading r, float[] val, bool[] model, int w, int h)
    {
        int cell = Mathf.Max(4, Mathf.Max(w, h) / 24);
        float total = 0f;
        int cells = 0;
        r.flattestContrast = float.MaxValue;
        List<float> vs = new List<float>();
        for (int cy = 0; cy + cell <= h; cy += cell)
        {
            for (int cx = 0; cx + cell <= w; cx += cell)
            {
                vs.Clear();
                for (int y = cy; y < cy + cell; y++)
                    for (int x = cx; x < cx + cell; x++)
                        if (model[y * w + x]) vs.Add(val[y * w + x]);
                if (vs.Count < cell * cell * 0.6f) continue;
                vs.Sort();
                float spread = vs[(int)(vs.Count * 0.9f)] - vs[(int)(vs.Count * 0.1f)];
                float fx = (cx + cell * 0.5f) / w, fy = (cy + cell * 0.5f) / h;
                total += spread;
                cells++;
                if (spread < r.flattestContrast) { r.flattestContrast = spread; r.flattestX = fx; r.flattestY = fy; }
                if (spread > r.focalContrast) { r.focalContrast = spread; r.focalX = fx; r.focalY = fy; }
            }
        }
        if (cells == 0) { r.flattestContrast = 0f; return; }
        r.meanLocalContrast = total / cells;
        r.focalWhere = r.focalContrast > 0f ? Where(r.focalX, r.focalY) : "";
    }

    // Where a point of the frame is, in words; y runs up from the bottom.
    private static string Where(float x, float y)
    {
        string v = y > 2f / 3f ? "top" : y < 1f / 3f ? "bottom" : "";
        string hz = x < 1f / 3f ? "left" : x > 2f / 3f ? "right" : "";
        if (v.Length == 0 && hz.Length == 0) return "near the centre of the frame";
        return "toward the " + (v + " " + hz).Trim() + " of the frame";
    }

    // Sobel steps of value inside the model (the silhouette is not an edge of the paint).
    private static void MeasureEdges(ArtCriticReading r, float[] val, bool[] model, int w, int h)
    {
        int inner = 0, edges = 0, hard = 0;
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                if (!model[i] || !model[i - 1] || !model[i + 1] || !model[i - w] || !model[i + w]
                    || !model[i - w - 1] || !model[i - w + 1] || !model[i + w - 1] || !model[i + w + 1]) continue;
                inner++;
                float gx = (val[i - w + 1] + 2f * val[i + 1] + val[i + w + 1]) - (val[i - w - 1] + 2f * val[i - 1] + val[i + w - 1]);
                float gy = (val[i + w - 1] + 2f * val[i + w] + val[i + w + 1]) - (val[i - w - 1] + 2f * val[i - w] + val[i - w + 1]);
                float g = Mathf.Sqrt(gx * gx + gy * gy) * 0.25f;
                if (g < EdgeStep) continue;
                edges++;
                if (g >= HardStep) hard++;
            }
        }
        r.edgePct = inner > 0 ? 100f * edges / inner : 0f;
        r.hardEdgePct = edges > 0 ? 100f * hard / edges : 0f;
    }
}
