using System.Collections.Generic;
using UnityEngine;

/*
 * Paints an IdealTexelScanner result over the model - every polygon in the colour of its band.
 *
 * The fill is LayerManager.FillComponentSolid: every triangle of a set, coloured the same way,
 * on the active layer. The gradient is one such fill per band, over a clean base that covers
 * the rest of the model's surface.
 *
 * UNDO: undo recording is switched off while the fill runs.
 */
public class IdealTexelsPainter : MonoBehaviour
{
    /// <summary>
    /// Must match the length of the scanner's lastBandCounts, which is 11.
    /// </summary>
    const int BandCount = 11;
    /// <summary>
    /// The middle band, used as the on-target count; bands below it are stretched and bands above
    /// it are wasteful.
    /// </summary>
    const int OnTargetBand = 5;

    [Tooltip("The measurement itself.")]
    public IdealTexelScanner scanner;

    [Tooltip("Owns the Ideal Texels layer and the fill.")]
    public LayerManager layerManager;

    [Tooltip("Undo recording is paused on it while the fill runs.")]
    public PaintEngine paintEngine;

    [Tooltip("Used to collect the model's paintable meshes for the clean base.")]
    public ModelImporter modelImporter;

    [Tooltip("The live alpha control passed to the fill.")]
    public ModelOpacityController opacity;
    [Range(0f, 1f)] public float transparentAlpha = 1f;

    [Tooltip("Where the verdict is printed. Without it, messages go to the log.")]
    public StatusBarController statusBar;

    /// <summary>True while an analysis is running.</summary>
    public bool Busy { get; private set; }

    /// <summary>
    /// Button 1's handler. Returns true when a layer was painted.
    /// </summary>
    public bool Analyze()
    {
        if (Busy)
        {
            Say("Ideal Texels is still working - wait for it to finish.");
            return false;
        }
        if (scanner == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Ideal Texels needs a model with paint layers. Load a model first.");
            return false;
        }
        if (!(scanner.unitsPerMetre > 0f))
        {
            Say("Ideal Texels needs a model scale above zero - drag the ruler to match one meter on the model.");
            return false;
        }
        if (!(scanner.targetTexelsPerMetre > 0f))
        {
            Say("Ideal Texels needs a target above zero.");
            return false;
        }

        // Busy is cleared in the outer finally, so an exception still lets the next call through.
        Busy = true;
        try
        {
            Say("Ideal Texels: measuring every polygon against "
                + Mathf.RoundToInt(scanner.targetTexelsPerMetre)
                + " texels per meter...");

            List<IdealTexelBands> bands = scanner.Scan();
            // Both checks are needed: a renderer can be in the results while lastMeasured still
            // counts real triangles.
            if (bands.Count == 0 || scanner.lastMeasured == 0)
            {
                Say(scanner.lastNoCanvas
                    ? "Ideal Texels: no paint canvas to measure against on this model."
                    : "Ideal Texels: nothing measurable - the model has no UV area.");
                return false;
            }

            // The layer is made active only after the scan succeeds, so a failed scan adds no
            // empty layer.
            if (!IdealTexelsLayerRule.Ensure(layerManager))
            {
                Say("Ideal Texels measured the model but could not make an \"Ideal Texels\" layer.");
                return false;
            }

            /*
             * THE BASE BEFORE THE BANDS: the parts of the model without a measured triangle
             * get the clean colour first, then the bands are painted over the measured ones.
             */
            bool wasRecording = paintEngine != null;
            // Recording stays off across both fills and is turned back on in the finally even if a
            // fill throws.
            if (wasRecording) paintEngine.SetUndoRecordingEnabled(false);
            try
            {
                PaintCleanBase(bands);
                PaintBands(bands);
            }
            finally
            {
                if (wasRecording) paintEngine.SetUndoRecordingEnabled(true);
            }

            if (OnAnalyzed != null)
                OnAnalyzed(scanner.targetTexelsPerMetre, scanner.lastAverageTexelsPerMetre);

            Say(Verdict());
            return true;
        }
        finally
        {
            Busy = false;
        }
    }

    /*
     * Fires after each successful Analyze, with the target and the measured area-weighted
     * average, both in texels per metre.
     */
    public event System.Action<float, float> OnAnalyzed;

    /// <summary>
    /// The verdict, in the user's own terms: the average against the target, and the share of
    /// polygons on target, stretched and wasteful.
    /// </summary>
    public string Verdict()
    {
        if (scanner == null || scanner.lastMeasured == 0) return "Ideal Texels: nothing measured.";
        int on = scanner.lastBandCounts[OnTargetBand];

        // Example: 30 on target out of 120 measured gives 25; the three rounded shares need not
        // add up to 100.
        int pctOn = Mathf.RoundToInt(100f * on / scanner.lastMeasured);
        int stretched = 0, wasted = 0;
        for (int b = 0; b < BandCount; b++)
        {
            if (b < OnTargetBand) stretched += scanner.lastBandCounts[b];
            else if (b > OnTargetBand) wasted += scanner.lastBandCounts[b];
        }
        int pctStretched = Mathf.RoundToInt(100f * stretched / scanner.lastMeasured);
        int pctWasted = Mathf.RoundToInt(100f * wasted / scanner.lastMeasured);

        string avg = Round(scanner.lastAverageTexelsPerMetre);
        string target = Mathf.RoundToInt(scanner.targetTexelsPerMetre).ToString();
        string skipped = scanner.lastSkipped > 0
            ? "  (" + scanner.lastSkipped + " unmeasurable polygons painted white)" : "";

        return "Ideal Texels: " + avg + " texels per meter on average against a target of " + target
            + ". " + pctOn + "% of polygons are on target, " + pctStretched
            + "% stretched (warm), " + pctWasted + "% wasteful (cool)." + skipped;
    }

    /*
     * The band colours, painted after the clean base.
     */
    void PaintBands(List<IdealTexelBands> bands)
    {
        // Outermost bands first, the on-target band last, so where triangles share texels
        // the bands closer to the target are written over the extremes.
        for (int i = OnTargetBand; i >= 0; i--)
        {
            // With i from 5 down to 0 the order is 0,10, 1,9, 2,8, 3,7, 4,6, then 5 once.
            PaintOneBand(bands, OnTargetBand - i);
            if (i != 0) PaintOneBand(bands, OnTargetBand + i);
        }
    }

    void PaintOneBand(List<IdealTexelBands> bands, int band)
    {
        if (band < 0 || band >= BandCount) return;
        Color color = IdealTexelRamp.Band(band);
        for (int i = 0; i < bands.Count; i++)
        {
            IdealTexelBands b = bands[i];
            if (b == null || b.TriangleCount(band) == 0) continue;
            // Each fill paints on whichever layer is active, which Ensure has just set to the
            // Ideal Texels layer.
            layerManager.FillComponentSolid(b.renderer, b.mesh, b.TrianglesFor(band), color, opacity, transparentAlpha, false);
        }
    }

    /// <summary>
    /// THE CLEAN BASE - every triangle of each paintable mesh that no band holds gets the
    /// clean colour, so only the measured polygons carry the ramp's colours.
    /// </summary>
    void PaintCleanBase(List<IdealTexelBands> bands)
    {
        if (layerManager == null) return;

        // The target list is collected again with the same call the scanner uses, so the base
        // covers the same meshes the scan measured.
        List<PaintDiagnosisTargets.Entry> targets = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (targets == null || targets.Count == 0) return;

        List<List<int>[]> sets = new List<List<int>[]>();
        for (int i = 0; i < targets.Count; i++)
        {
            PaintDiagnosisTargets.Entry entry = targets[i];
            if (entry == null || entry.renderer == null || entry.mesh == null) continue;

            // The list is reused for each entry; a renderer with no bands leaves it empty, so its
            // whole mesh gets the clean colour.
            sets.Clear();
            IdealTexelBands match = FindBands(bands, entry.renderer);
            if (match != null)
                for (int band = 0; band < BandCount; band++) sets.Add(match.TrianglesFor(band));

            List<int>[] base_ = DiagnosisCleanFill.Complement(entry.mesh, entry.mesh.subMeshCount, sets);
            if (base_ != null) layerManager.FillComponentSolid(entry.renderer, entry.mesh, base_,
                DiagnosisCleanFill.CleanColor, opacity, transparentAlpha, false);
        }
    }

    /// <summary>The same renderer's band set, null when it carries no ramp triangle at all.</summary>
    static IdealTexelBands FindBands(List<IdealTexelBands> bands, Renderer rend)
    {
        if (bands == null) return null;
        for (int i = 0; i < bands.Count; i++)
            if (bands[i] != null && bands[i].renderer == rend) return bands[i];
        return null;
    }

    static string Round(float v)
    {
        // Example: 1234.6 prints as 1235, 42.37 as 42.4, 3.456 as 3.46.
        if (v >= 100f) return Mathf.RoundToInt(v).ToString();
        if (v >= 10f)  return v.ToString("0.0");
        return v.ToString("0.00");
    }

    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
        else Debug.Log(message);
    }
}
