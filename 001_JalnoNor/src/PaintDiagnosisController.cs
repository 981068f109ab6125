using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// PaintDiagnosisController - the Diagnosis block's scans.
//
//   PAINT ISSUES   one scan classifies every polygon, then the Diagnosis layer is filled with the
//                  clean colour and only the flagged polygons are filled in their warning colour.
//                  Re-running replaces the previous result.
//   CLEAR          whitens the Diagnosis layer and removes the overlay from the mesh.
//   PAINT HIDDEN   a slower scan for faces that cannot be seen; it reports when done, and a
//                  second press cancels it.
//   PAINT UNLIT    the same kind of scan for faces light does not reach.
//   PAINT UNPAINTED  marks the polygons no paint layer touches, in green, and whitens the rest.
//
// Bad geometry found by Paint Issues is also marked on the mesh (DiagnosisMeshOverlay). The normal
// map checks (NormalMapDiagnosisBaker, NormalNoiseDiagnosisBaker) paint the Diagnosis layer.

public class PaintDiagnosisController : MonoBehaviour
{
    public const string DiagnosisLayerName = "Diagnosis";

    public LayerManager layerManager;
    public PaintEngine paintEngine;
    public ModelOpacityController opacity;
    public StatusBarController statusBar;
    public PaintIssueScanner issueScanner;
    public PaintHiddenScanner hiddenScanner;
    public PaintUnlitScanner unlitScanner;
    public PaintUnpaintedScanner unpaintedScanner;
    public PaintTexelDensityScanner densityScanner;
    public NormalMapDiagnosisBaker normalMapBaker;
    public NormalNoiseDiagnosisBaker normalNoiseBaker;
    public DiagnosisMeshOverlay meshOverlay;
    public ModelImporter modelImporter;

    // Passed to every clean-base and warning fill (the texel density bands fill without it).
    public bool seamFix = true;

    // Overlay alpha, forwarded to every fill.
    public float transparentAlpha = 1f;
    public int[] lastCounts = new int[PaintIssueColors.Count];

    // Fires on every published count, with an int[PaintIssueColors.Count] keyed by PaintIssueKind.
    // Subscribers should copy if they want to keep the data past their next read.
    public event Action<int[]> OnCounts;

    /// <summary>
    /// Only the two slow scanners count; the one-shot scans finish inside their call, so they never
    /// leave this true.
    /// </summary>
    public bool Busy => (hiddenScanner != null && hiddenScanner.running) || (unlitScanner != null && unlitScanner.running);

    void OnEnable() { Subscribe(); }
    void OnDisable()
    {
        if (hiddenScanner != null) hiddenScanner.OnComplete -= HandleHiddenComplete;
        if (unlitScanner != null) unlitScanner.OnComplete -= HandleUnlitComplete;
        if (paintEngine != null) paintEngine.AfterUndoRedo -= HandleUndoRedo;
    }

    public void Initialize() { Subscribe(); }

    void Subscribe()
    {
        // Removing before adding keeps exactly one handler even when both OnEnable and Initialize
        // subscribe.
        if (hiddenScanner != null) { hiddenScanner.OnComplete -= HandleHiddenComplete; hiddenScanner.OnComplete += HandleHiddenComplete; }
        if (unlitScanner != null) { unlitScanner.OnComplete -= HandleUnlitComplete; unlitScanner.OnComplete += HandleUnlitComplete; }

        // Undo and redo drop the mesh markings, which would no longer match the model.
        if (paintEngine != null)
        {
            paintEngine.AfterUndoRedo -= HandleUndoRedo;
            paintEngine.AfterUndoRedo += HandleUndoRedo;
        }
    }

    void HandleUndoRedo()
    {
        // With no mesh markings there is nothing stale to drop, so the counts from paint-only
        // results survive undo and redo.
        if (meshOverlay == null || !meshOverlay.HasOverlays) return;
        // ClearCounts removes the overlay and publishes zero counts in one step.
        ClearCounts();
    }

    // ================================ SCANS ================================

    // PAINT ISSUES - one scan classifies every polygon for every kind at once. The Diagnosis layer
    // is filled with the clean colour first, so nothing is left wearing a warning colour that no
    // longer applies, and bad geometry is also marked on the mesh.
    public void RunPaintIssues()
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (issueScanner == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Issues needs a model with paint layers. Load a model first.");
            return;
        }

        Say("Paint Issues: checking every polygon...");
        List<PaintIssueTarget> targets = issueScanner.Scan();
        int[] counts = Tally(targets);
        // Only the kinds in IssuesPaintOrder are summed, so a kind the scanner tallies but this
        // palette does not paint never raises the total.
        int total = Total(counts, PaintIssueColors.IssuesPaintOrder);

        // Zero readable meshes means NOTHING HAS BEEN CHECKED - it must not be announced as a
        // clean bill of health, and there is no geometry for it to mark.
        if (issueScanner.lastMeshCount == 0)
        {
            ClearCounts();
            Say("Paint Issues: no readable geometry to check.");
            return;
        }

        // CREATE BEFORE CLEARING: never strip the board's old markings and then fail to put
        // the result anywhere.
        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say(total == 0
                ? "Paint Issues: no problems found, but could not make a Diagnosis layer to show it on."
                : "Paint Issues found " + total + " polygons but could not make a Diagnosis layer.");
            return;
        }
        // The clean base clears the mesh overlay, so ShowMeshOverlay has to come after it or the
        // new markings would be wiped straight away.
        PaintCleanBase(targets, PaintIssueColors.IssuesPaintOrder);
        PaintAll(targets, PaintIssueColors.IssuesPaintOrder);
        // ClearCounts would remove these markings, so nothing here may call it after this point.
        ShowMeshOverlay(targets);
        PublishCounts(counts);

        string overlapNote = issueScanner.lastOverlapSkipped ? "  (UV overlap check skipped - mesh too heavy)" : "";
        // OverlayNote is added only to the issues message; when the total is zero any leftover
        // overlay was already cleared by the clean base.
        Say(total == 0
            ? "Paint Issues: no problems found on " + issueScanner.lastMeshCount + " mesh(es) - the model is painted white on the Diagnosis layer." + overlapNote
            : "Paint Issues: " + Describe(counts, PaintIssueColors.IssuesPaintOrder) + " painted on the Diagnosis layer, everything else white." + overlapNote + OverlayNote());
    }

    // Paint Flipped Normals - the Paint Issues scan, showing only flipped normals.
    public void RunPaintFlippedNormals()
    {
        RunSingleIssue(PaintIssueKind.FlippedNormal, "Paint Flipped Normals", "faces whose winding disagrees with their normals",
            "no face disagrees with its own normals (see the caution - this check cannot see anything on a mesh whose normals were rebuilt from its winding)");
    }

    // Paint One-Sided Polygons - the Paint Issues scan, showing only polygons on an edge that is
    // not shared by exactly two faces.
    public void RunPaintOneSided()
    {
        RunSingleIssue(PaintIssueKind.NonManifold, "Paint One-Sided Polygons", "polygons on a one-sided or shared edge", "every edge is shared by exactly two faces - the surface is closed");
    }

    // The shared body of one-kind runs.
    void RunSingleIssue(PaintIssueKind kind, string label, string found, string clean)
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (issueScanner == null || layerManager == null || !layerManager.HasLayers())
        {
            Say(label + " needs a model with paint layers. Load a model first.");
            return;
        }

        Say(label + ": checking every polygon...");
        List<PaintIssueTarget> targets = issueScanner.Scan();
        int[] counts = Tally(targets);
        // The count is read before the mesh check but only used in the final message.
        int count = counts[(int)kind];

        // Zero readable meshes means NOTHING WAS CHECKED - say so as its own kind of message.
        if (issueScanner.lastMeshCount == 0)
        {
            ClearCounts();
            Say(label + ": no readable geometry to check.");
            return;
        }
        // CREATE BEFORE CLEARING - same reason as Paint Issues.
        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say(label + " checked the model but could not make a Diagnosis layer to show it on.");
            return;
        }
        // A single-kind order means the clean base keeps only this kind's triangles out, so every
        // other flagged polygon is painted clean.
        PaintIssueKind[] kinds = { kind };
        PaintCleanBase(targets, kinds);
        // No mesh overlay is shown for a single-kind run, even though Paint Issues would mark bad
        // geometry on the mesh.
        PaintAll(targets, kinds);
        PublishCounts(counts);

        Say(count == 0
            ? label + ": " + clean + " - the model is painted white on the Diagnosis layer."
            : label + ": " + count + " " + found + ", marked " + PaintIssueColors.Label(kind).ToLower() + " on the Diagnosis layer.");
    }

    // CLEAR - whitens the Diagnosis layer between scans and removes the overlay from the
    // mesh. Paint Issues already clears the layer before each repaint, so nothing needs pressing
    // there.
    public void RunClear()
    {
        if (Busy) { Say("A diagnosis scan is still running - wait for it to finish, then Clear."); return; }

        // Read before Clear, since Clear resets HasOverlays and the message needs the earlier
        // state.
        bool hadOverlays = meshOverlay != null && meshOverlay.HasOverlays;
        if (meshOverlay != null) meshOverlay.Clear();

        int diag = DiagnosisLayerRule.Find(layerManager);
        bool whitened = false;
        if (diag >= 0 && layerManager != null)
        {
            // Reveal comes before the fill so the whitened layer is not left hidden.
            DiagnosisLayerRule.Reveal(layerManager, diag);
            layerManager.FillLayer(diag, DiagnosisCleanFill.CleanColor, opacity, transparentAlpha);
            whitened = true;
        }

        ClearCounts();
        if (whitened && hadOverlays) Say("Cleared: the Diagnosis layer is white again and the mesh markings are gone.");
        else if (whitened) Say("Cleared: the Diagnosis layer is white again. Delete the layer to remove it entirely.");
        else if (hadOverlays) Say("Cleared: the mesh markings are gone. There was no Diagnosis layer to whiten.");
        else Say("Nothing to clear - there is no Diagnosis layer and no mesh markings.");
    }

    // Mesh markings (DiagnosisMeshOverlay), not paint anyone could drag off the model.
    // ClearCounts removes them.
    void ShowMeshOverlay(List<PaintIssueTarget> targets)
    {
        if (meshOverlay == null) return;
        meshOverlay.Show(targets);
    }

    void ClearMeshOverlay()
    {
        if (meshOverlay == null) return;
        meshOverlay.Clear();
    }

    // The note Paint Issues adds when faces are marked on the mesh; blank when there are none.
    string OverlayNote()
    {
        if (meshOverlay == null || !meshOverlay.HasOverlays) return "";
        string note = "  Bad geometry and no-UV faces are marked ON THE MESH (they hold no paint) - Clear removes them.";
        // lastUnplaceable is only reported when some overlay was placed; with none, the note is
        // blank even if faces could not be placed.
        if (meshOverlay.lastUnplaceable > 0) note += "  (" + meshOverlay.lastUnplaceable + " could not be placed - broken vertex positions.)";
        return note;
    }

    // PAINT HIDDEN - starts the hidden-face scan; pressing it while the scan runs is the CANCEL.
    // Results land in HandleHiddenComplete.
    public void RunPaintHidden()
    {
        if (hiddenScanner == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Hidden needs a model with paint layers. Load a model first.");
            return;
        }
        // The running check comes before Busy, so a second press cancels this scan rather than
        // being refused as another scan in progress.
        if (hiddenScanner.running) { hiddenScanner.Cancel(); Say("Paint Hidden: cancelling..."); return; }
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        hiddenScanner.BeginScan();
    }

    /// <summary>
    /// Called when the hidden scanner finishes; the layer is created only now, since the scan could
    /// run a long time before any result exists.
    /// </summary>
    void HandleHiddenComplete(List<PaintIssueTarget> targets, string message)
    {
        int[] counts = Tally(targets);
        // Partial is filled before fully hidden, so a triangle listed under both ends up in the
        // hidden colour.
        PaintIssueKind[] order = { PaintIssueKind.HiddenPartial, PaintIssueKind.Hidden };
        int hidden = counts[(int)PaintIssueKind.Hidden];
        int partial = counts[(int)PaintIssueKind.HiddenPartial];
        // The counts tallied above are thrown away here and zeros published, so the board never
        // shows numbers without marks behind them.
        if (!EnsureDiagnosisLayer()) { ClearCounts(); Say(message + " Could not make a Diagnosis layer to mark them on."); return; }
        PaintCleanBase(targets, order);
        PaintAll(targets, order);
        PublishCounts(counts);
        Say(hidden == 0 && partial == 0
            ? message + " The model is painted white on the Diagnosis layer - every face can be seen."
            : message + " Marked on the Diagnosis layer, everything fully visible white.");
    }

    // PAINT UNLIT - starts the unlit-face scan; pressing it while the scan runs is the CANCEL.
    // Results land in HandleUnlitComplete.
    public void RunPaintUnlit()
    {
        if (unlitScanner == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Unlit needs a model with paint layers. Load a model first.");
            return;
        }
        // Same order as Paint Hidden: the cancel is checked before Busy, or a running unlit scan
        // could never be cancelled from its own button.
        if (unlitScanner.running) { unlitScanner.Cancel(); Say("Paint Unlit: cancelling..."); return; }
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        unlitScanner.BeginScan();
    }

    void HandleUnlitComplete(List<PaintIssueTarget> targets, string message)
    {
        int[] counts = Tally(targets);
        int unlit = counts[(int)PaintIssueKind.Unlit];
        PaintIssueKind[] order = { PaintIssueKind.Unlit };
        if (!EnsureDiagnosisLayer()) { ClearCounts(); Say(message + " Could not make a Diagnosis layer to mark them on."); return; }
        PaintCleanBase(targets, order);
        PaintAll(targets, order);
        PublishCounts(counts);
        Say(unlit == 0
            ? message + " The model is painted white on the Diagnosis layer - light reaches all of it."
            : message + " Marked on the Diagnosis layer, everything lit white.");
    }

    // PAINT UNPAINTED - an inverted view of the layer stack: the Diagnosis layer reports
    // only the polygons NO paint layer touches.
    public void RunPaintUnpainted()
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (unpaintedScanner == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Unpainted needs a model with paint layers. Load a model first.");
            return;
        }

        Say("Paint Unpainted: reading the layer stack...");
        List<PaintIssueTarget> targets = unpaintedScanner.Scan();
        int[] counts = Tally(targets);
        int unpainted = counts[(int)PaintIssueKind.Unpainted];

        // A model that was never painted on is "every polygon unpainted" - a true
        // answer but a useless one. Say so instead of handing back a whole-model fill.
        if (unpaintedScanner.lastLayersCounted == 0)
        {
            ClearCounts();
            Say("Paint Unpainted: nothing has been painted yet, so there is nothing to compare against.");
            return;
        }

        // CREATE BEFORE CLEARING - same reason as Paint Issues: do not strip the old
        // markings and then have nowhere to put the result.
        PaintIssueKind[] order = { PaintIssueKind.Unpainted };
        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say(unpainted == 0
                ? "Paint Unpainted: every polygon has paint on it, but could not make a Diagnosis layer to show it on."
                : "Paint Unpainted found " + unpainted + " polygons but could not make a Diagnosis layer.");
            return;
        }
        PaintCleanBase(targets, order);
        PaintAll(targets, order);
        PublishCounts(counts);

        Say(unpainted == 0
            ? "Paint Unpainted: every polygon has paint on it - the model is painted white on the Diagnosis layer."
            : "Paint Unpainted: " + unpainted + " polygons have never been painted on. Marked in green, everything painted white.");
    }

    // ============================ TEXEL DENSITY ============================

    // Paint Texel Density - how much texture canvas each polygon gets, banded as eight colours:
    // blue where a polygon gets little, red where it gets much. The scanner does the measuring
    // and the triangle split; every band goes through FillComponentSolid like the other checks.
    public void RunPaintTexelDensity()
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (densityScanner == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Texel Density needs a model with paint layers. Load a model first.");
            return;
        }

        Say("Paint Texel Density: measuring every polygon...");
        List<PaintDensityBands> bands = densityScanner.Scan();
        // A list with entries but nothing measured still reports and clears; lastNoCanvas picks
        // which of the two reasons is given.
        if (bands.Count == 0 || densityScanner.lastMeasured == 0)
        {
            ClearCounts();
            Say(densityScanner.lastNoCanvas
                ? "Paint Texel Density: no paint canvas to measure against on this model."
                : "Paint Texel Density: nothing measurable - the model has no UV area.");
            return;
        }

        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say("Paint Texel Density measured the model but could not make a Diagnosis layer.");
            return;
        }

        // Undo recording is off for the whole fill, so the bands don't enter as separate
        // undo steps.
        bool wasRecording = paintEngine != null;
        if (wasRecording) paintEngine.SetUndoRecordingEnabled(false);
        try
        {
            // The clean base goes first so the bands land on top of it; each band then only adds
            // its own triangles.
            PaintCleanBaseForBands(bands);
            PaintBands(bands);
        }
        finally
        {
            if (wasRecording) paintEngine.SetUndoRecordingEnabled(true);
        }

        // The board's counter table speaks issue kinds, not bands, so nothing is tallied.
        PublishCounts(new int[PaintIssueColors.Count]);
        PublishDensityRange(densityScanner.lastMinDensity, densityScanner.lastMaxDensity);

        string skipped = densityScanner.lastSkipped > 0
            ? "  (" + densityScanner.lastSkipped + " unmeasurable polygons left unpainted)"
            : "";
        Say("Paint Texel Density: " + densityScanner.lastMeasured + " polygons, " +
            Round(densityScanner.lastMinDensity) + " to " + Round(densityScanner.lastMaxDensity) +
            " texels per unit (blue low, red high)." + skipped);
    }

    // One fill per band across every target.
    void PaintBands(List<PaintDensityBands> bands)
    {
        // The band count of eight is fixed here and in PaintCleanBaseForBands; the ramp and the
        // scanner's bands must agree with it.
        for (int band = 0; band < 8; band++)
        {
            Color colour = PaintDensityRamp.Band(band);
            for (int e = 0; e < bands.Count; e++)
            {
                PaintDensityBands entry = bands[e];
                if (entry == null || entry.TriangleCount(band) == 0) continue;
                // The last argument is false here, so bands are filled without seamFix, unlike the
                // issue fills.
                layerManager.FillComponentSolid(entry.renderer, entry.mesh,
                    entry.TrianglesFor(band), colour, opacity, transparentAlpha, false);
            }
        }
    }

    // The clean colour everywhere no band covers.
    void PaintCleanBaseForBands(List<PaintDensityBands> bands)
    {
        // Density output is paint only, so any mesh markings from an earlier Paint Issues run are
        // removed.
        ClearMeshOverlay();
        if (layerManager == null) return;

        List<PaintDiagnosisTargets.Entry> entries = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (entries == null || entries.Count == 0) return;

        List<List<int>[]> banded = new List<List<int>[]>();
        for (int e = 0; e < entries.Count; e++)
        {
            PaintDiagnosisTargets.Entry entry = entries[e];
            if (entry == null || entry.renderer == null || entry.mesh == null) continue;

            // The scratch list is cleared per entry; a renderer with no bands gets an empty list,
            // so its whole mesh is filled clean.
            banded.Clear();
            PaintDensityBands bd = FindBands(bands, entry.renderer);
            if (bd != null)
            {
                for (int band = 0; band < 8; band++)
                    banded.Add(bd.TrianglesFor(band));
            }

            // A null complement skips the entry, leaving whatever was on that part of the layer
            // before.
            List<int>[] rest = DiagnosisCleanFill.Complement(entry.mesh, entry.mesh.subMeshCount, banded);
            if (rest == null) continue;
            layerManager.FillComponentSolid(entry.renderer, entry.mesh, rest,
                DiagnosisCleanFill.CleanColor, opacity, transparentAlpha, false);
        }
    }

    static PaintDensityBands FindBands(List<PaintDensityBands> bands, Renderer rend)
    {
        if (bands == null) return null;
        for (int i = 0; i < bands.Count; i++)
            if (bands[i] != null && bands[i].renderer == rend) return bands[i];
        return null;
    }

    // Three or four significant figures; whole numbers once the range is large.
    static string Round(float v)
    {
        // Examples: 123.6 shows as 124, 45.67 as 45.7, 3.456 as 3.46.
        if (v >= 100f) return Mathf.RoundToInt(v).ToString();
        if (v >= 10f) return v.ToString("0.0");
        return v.ToString("0.00");
    }

    // ================================ NORMALS ================================

    // PAINT NORMAL MAP FAULTS - decodes every texel of each normal map and asks whether it is a
    // usable direction (see NormalMapDiagnosisBaker): texels that are not normal data are BROKEN,
    // texels that point into the surface are INVERTED.
    public void RunPaintNormalMapFaults()
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (normalMapBaker == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Normal Map Faults needs a model with paint layers. Load a model first.");
            return;
        }

        Say("Paint Normal Map Faults: decoding every texel of the normal map...");
        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say("Paint Normal Map Faults could not make a Diagnosis layer to paint on.");
            return;
        }

        // The result is paint on the Diagnosis layer; drop the mesh markings first.
        ClearMeshOverlay();

        // A false return means no paintable submesh; counts are zeroed so the board does not keep
        // the previous result.
        if (!normalMapBaker.BakeFaults())
        {
            ClearCounts();
            Say("Paint Normal Map Faults: nothing to check - no paintable submesh.");
            return;
        }

        int[] counts = new int[PaintIssueColors.Count];
        counts[(int)PaintIssueKind.NormalMapBroken] = normalMapBaker.lastBrokenTexels;
        counts[(int)PaintIssueKind.NormalMapInverted] = normalMapBaker.lastInvertedTexels;
        PublishCounts(counts);

        int bad = normalMapBaker.lastBrokenTexels + normalMapBaker.lastInvertedTexels;
        string ignored = normalMapBaker.lastNoMapSubmeshes > 0
            ? "  (" + normalMapBaker.lastNoMapSubmeshes + " submesh(es) came with no normal map - nothing to check there, painted white.)"
            : "";

        // A model with no normal map anywhere has nothing to check - say so instead of issuing
        // a clean bill of health.
        if (normalMapBaker.lastNoMapSubmeshes == normalMapBaker.lastBakedSubmeshes)
        {
            Say("Paint Normal Map Faults: this model imported with no normal map at all, so there is nothing to check. The Diagnosis layer is white.");
            return;
        }

        if (bad == 0)
        {
            Say("Paint Normal Map Faults: every one of " + normalMapBaker.lastMappedTexels +
                " texels decodes to a valid outward normal - the model is painted white on the Diagnosis layer." + ignored);
        }
        else
        {
            Say("Paint Normal Map Faults: " + bad + " of " + normalMapBaker.lastMappedTexels + " texels are invalid (" +
                normalMapBaker.lastBrokenTexels + " not normal data, " + normalMapBaker.lastInvertedTexels +
                " pointing into the surface), marked on the Diagnosis layer, everything valid white." + ignored);
        }
    }

    // PAINT NORMAL DIRECTIONS - colours the model by where the normal map says each texel faces:
    // green up, yellow level, red down.
    public void RunPaintNormalDirections()
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (normalMapBaker == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Normal Directions needs a model with paint layers. Load a model first.");
            return;
        }

        Say("Paint Normal Directions: decoding every texel of the normal map...");
        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say("Paint Normal Directions could not make a Diagnosis layer to paint on.");
            return;
        }

        // Paint-it-all block: no marks on the mesh.
        ClearMeshOverlay();

        if (!normalMapBaker.BakeDirections())
        {
            ClearCounts();
            Say("Paint Normal Directions: nothing to paint - no paintable submesh.");
            return;
        }

        PublishCounts(new int[PaintIssueColors.Count]);

        string ignored = normalMapBaker.lastNoMapSubmeshes > 0
            ? "  (" + normalMapBaker.lastNoMapSubmeshes + " submesh(es) have no normal map - their colors are the geometry normals alone.)"
            : "";
        // Max with 1 keeps the percentages at zero instead of dividing by zero when no texel was
        // mapped.
        int mapped = Mathf.Max(1, normalMapBaker.lastMappedTexels);
        // Example: 300 up of 1200 mapped texels gives 25%; up and down need not add to 100 since
        // level texels are in neither.
        int up = Mathf.RoundToInt(100f * normalMapBaker.lastUpTexels / mapped);
        int down = Mathf.RoundToInt(100f * normalMapBaker.lastDownTexels / mapped);
        Say("Paint Normal Directions: green points up, yellow level, red down. " +
            up + "% of texels point above the horizon, " + down + "% below." + ignored);
    }

    // PAINT SURFACE DIRECTIONS - the same colours from the geometry normals alone, normal map
    // ignored. Wherever this and Paint Normal Directions differ is what the normal map changed.
    public void RunPaintSurfaceDirections()
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (normalMapBaker == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Surface Directions needs a model with paint layers. Load a model first.");
            return;
        }

        Say("Paint Surface Directions: reading the geometry normals...");
        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say("Paint Surface Directions could not make a Diagnosis layer to paint on.");
            return;
        }

        ClearMeshOverlay();

        if (!normalMapBaker.BakeSurfaceDirections())
        {
            ClearCounts();
            Say("Paint Surface Directions: nothing to paint - no paintable submesh.");
            return;
        }

        PublishCounts(new int[PaintIssueColors.Count]);

        // Same guard as Normal Directions: no mapped texels gives 0% up and 0% down.
        int mapped = Mathf.Max(1, normalMapBaker.lastMappedTexels);
        int up = Mathf.RoundToInt(100f * normalMapBaker.lastUpTexels / mapped);
        int down = Mathf.RoundToInt(100f * normalMapBaker.lastDownTexels / mapped);
        Say("Paint Surface Directions: the geometry alone, normal map ignored - green points up, yellow level, red down. " +
            up + "% of texels point above the horizon, " + down + "% below. " +
            "Compare with Normal Directions: what differs is the map's doing.");
    }

    // PAINT NORMAL NOISE - how much each texel of the normal map disagrees with its neighbours
    // (see NormalNoiseDiagnosisBaker).
    public void RunPaintNormalNoise()
    {
        if (Busy) { Say("Another diagnosis scan is still running - wait for it to finish."); return; }
        if (normalNoiseBaker == null || layerManager == null || !layerManager.HasLayers())
        {
            Say("Paint Normal Noise needs a model with paint layers. Load a model first.");
            return;
        }

        Say("Paint Normal Noise: comparing every texel of the normal map with its neighbors...");
        if (!EnsureDiagnosisLayer())
        {
            ClearCounts();
            Say("Paint Normal Noise could not make a Diagnosis layer to paint on.");
            return;
        }

        // MESH-FIRST, same reason as the fault check.
        ClearMeshOverlay();

        if (!normalNoiseBaker.BakeNoise())
        {
            ClearCounts();
            Say("Paint Normal Noise: nothing to paint - no paintable submesh.");
            return;
        }

        // The board's counter table speaks issue kinds only, so nothing is credited: the
        // result is the Diagnosis layer itself.
        PublishCounts(new int[PaintIssueColors.Count]);

        string ignored = normalNoiseBaker.lastNoMapSubmeshes > 0
            ? "  (" + normalNoiseBaker.lastNoMapSubmeshes + " submesh(es) came with no normal map - nothing to measure there, painted white.)"
            : "";
        string shrunk = normalNoiseBaker.lastShrunkSubmeshes > 0
            ? "  (" + normalNoiseBaker.lastShrunkSubmeshes + " map(s) were bigger than " + normalNoiseBaker.maxResolution + " and measured smaller, so the real noise is HIGHER than shown.)"
            : "";

        // A model with no normal map has nothing to measure - say so rather than report a
        // clean result.
        if (normalNoiseBaker.lastNoMapSubmeshes == normalNoiseBaker.lastBakedSubmeshes)
        {
            Say("Paint Normal Noise: this model imported with no normal map at all, so there is no grain to measure. The Diagnosis layer is white.");
            return;
        }

        if (normalNoiseBaker.lastNoisyTexels == 0)
        {
            Say("Paint Normal Noise: smooth - no texel disagrees with its neighbors by " +
                Mathf.RoundToInt(normalNoiseBaker.reportDegrees) + " degrees or more (worst " +
                normalNoiseBaker.lastWorstDegrees.ToString("0.0") + "). The model is painted white on the Diagnosis layer." + ignored + shrunk);
        }
        else
        {
            Say("Paint Normal Noise: " + normalNoiseBaker.lastNoisyTexels + " of " + normalNoiseBaker.lastComparedTexels +
                " texels disagree with their neighbors by " + Mathf.RoundToInt(normalNoiseBaker.reportDegrees) +
                " degrees or more (worst " + normalNoiseBaker.lastWorstDegrees.ToString("0.0") +
                "). Amber and red is grain specular will show as sparkle - usually texture compression, and re-importing the map uncompressed fixes it." + ignored + shrunk);
        }
    }

    // ============================ SHARED BODY ============================

    // Makes sure the Diagnosis layer exists (see DiagnosisLayerRule).
    public bool EnsureDiagnosisLayer()
    {
        return DiagnosisLayerRule.Ensure(layerManager);
    }

    // Fill every submesh of every paintable target with the clean colour, except the
    // triangles of the given kinds on the matching scanned target. A missing target or
    // no kinds means the whole target gets the clean colour.
    void PaintCleanBase(List<PaintIssueTarget> marked, PaintIssueKind[] kinds)
    {
        // Every clean base means a paint-it-all scan; no mesh marks for any diagnosis.
        ClearMeshOverlay();

        if (layerManager == null) return;

        List<PaintDiagnosisTargets.Entry> entries = PaintDiagnosisTargets.Collect(paintEngine, modelImporter);
        if (entries == null || entries.Count == 0) return;

        // Scratch list reused per entry.
        List<List<int>[]> origins = new List<List<int>[]>();
        for (int i = 0; i < entries.Count; i++)
        {
            PaintDiagnosisTargets.Entry entry = entries[i];
            if (entry == null || entry.renderer == null || entry.mesh == null) continue;

            origins.Clear();
            PaintIssueTarget target = FindTarget(marked, entry.renderer);
            // Without a matching target or kinds, origins stays empty and Complement returns every
            // triangle of the entry.
            if (target != null && kinds != null)
                for (int k = 0; k < kinds.Length; k++) origins.Add(target.TrianglesFor(kinds[k]));

            // Complement works per submesh, so the clean fill never covers triangles that PaintAll
            // is about to colour.
            List<int>[] rest = DiagnosisCleanFill.Complement(entry.mesh, entry.mesh.subMeshCount, origins);
            if (rest == null) continue;
            layerManager.FillComponentSolid(entry.renderer, entry.mesh, rest, DiagnosisCleanFill.CleanColor,
                opacity, transparentAlpha, seamFix);
        }
    }

    static PaintIssueTarget FindTarget(List<PaintIssueTarget> targets, Renderer rend)
    {
        if (targets == null) return null;
        for (int i = 0; i < targets.Count; i++)
            if (targets[i] != null && targets[i].renderer == rend) return targets[i];
        return null;
    }

    // Paint every kind's triangles (selected by `order`) with that kind's colour.
    void PaintAll(List<PaintIssueTarget> targets, PaintIssueKind[] order)
    {
        if (targets == null || layerManager == null) return;
        // Kinds are filled in order, so a triangle flagged under several kinds ends in the colour
        // of the last one listed.
        for (int k = 0; k < order.Length; k++)
        {
            PaintIssueKind k1 = order[k];
            Color colour = PaintIssueColors.For(k1);
            for (int i = 0; i < targets.Count; i++)
            {
                PaintIssueTarget target = targets[i];
                if (target == null || target.TriangleCount(k1) == 0) continue;
                layerManager.FillComponentSolid(target.renderer, target.mesh, target.TrianglesFor(k1), colour,
                    opacity, transparentAlpha, seamFix);
            }
        }
    }

    static int[] Tally(List<PaintIssueTarget> targets)
    {
        int[] counts = new int[PaintIssueColors.Count];
        if (targets == null) return counts;
        for (int i = 0; i < targets.Count; i++)
        {
            PaintIssueTarget target = targets[i];
            if (target == null) continue;
            // The cast assumes PaintIssueKind values run from 0 to Count minus 1; a triangle under
            // two kinds is counted in both.
            for (int k = 0; k < PaintIssueColors.Count; k++) counts[k] += target.TriangleCount((PaintIssueKind)k);
        }
        return counts;
    }

    // TOTAL POLYGONS, but only over the kinds this run's palette paints. A polygon flagged
    // under more than one kind counts once per kind.
    static int Total(int[] counts, PaintIssueKind[] kinds)
    {
        int t = 0;
        if (counts == null || kinds == null) return t;
        for (int i = 0; i < kinds.Length; i++)
        {
            int b = (int)kinds[i];
            // Kinds outside the counts array are skipped rather than throwing.
            if (b >= 0 && b < counts.Length) t += counts[b];
        }
        return t;
    }

    // One phrase per kind with at least one polygon in THIS run, in palette order.
    static string Describe(int[] counts, PaintIssueKind[] kinds)
    {
        StringBuilder sb = new StringBuilder();
        if (counts == null || kinds == null) return "";
        for (int i = 0; i < kinds.Length; i++)
        {
            int b = (int)kinds[i];
            // Kinds with zero polygons are left out, so an all-zero count gives an empty string.
            if (b < 0 || b >= counts.Length || counts[b] <= 0) continue;
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(counts[b]).Append(' ').Append(PaintIssueColors.Label(kinds[i]).ToLower());
        }
        return sb.ToString();
    }

    void PublishCounts(int[] counts)
    {
        // The array itself is stored and handed to subscribers, not a copy, so a subscriber that
        // writes into it changes lastCounts too.
        lastCounts = counts;
        // Every publish resets the density range; Texel Density sends its range right after.
        PublishDensityRange(0f, 0f);
        if (OnCounts != null) OnCounts(lastCounts);
    }

    // Texel Density's measured min and max texels per unit, so the panel can show the range
    // the eight bands cover. Every other publish sends zero for both.
    public event Action<float, float> OnDensityRange;

    void PublishDensityRange(float min, float max)
    {
        if (OnDensityRange != null) OnDensityRange(min, max);
    }

    void ClearCounts()
    {
        ClearMeshOverlay();
        PublishCounts(new int[PaintIssueColors.Count]);
    }

    // Messages go to the status bar; without one they go to the log.
    void Say(string message)
    {
        if (statusBar != null) statusBar.SetStatus(message);
        else Debug.Log("[PaintDiagnosis] " + message);
    }
}
