using UnityEngine;
using System.Collections.Generic;
using JalnoNor.PBR;
using XDPaint;

/// <summary>
/// The material brush on a filled surface: ONE click covers every uncovered
/// cell of each hit piece with the active material, mapped full-texture through
/// its seam-dilated UV (the same proven per-cell machinery the bucket uses) -
/// one undo group, so one step undoes the whole fill. Also the screen pass
/// (whole model with occlusion) for mobile, where the bucket is desktop-only.
/// Dispatched by PaintToolController for the Bucket tool while the material brush
/// is active.
/// </summary>
public class MaterialBucketFill : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public MaterialBrushController materialBrush;
    public ChannelGroupTargeting channelTargeting;     // show + SELECT each
                                                        // channel it writes
    public ModelOpacityController opacity;             // full see-through auto-switch
    public AutoTransparentPaint autoTransparent;       // per-piece opacity auto-switch
    public DecalSettings settings;                     // targetAlpha is the stroke alpha
    public StatusBarController statusBar;

    public bool Applies()
    {
        return paintEngine != null && layerManager != null
            && materialBrush != null && materialBrush.IsActive;
    }

    public int lastSubmeshesFilled;
    public int lastChannelWrites;

    private readonly List<PaintChannel> channelScratch = new List<PaintChannel>();

    // ---- Picked piece(s) (single-part picker / screen locate) ----

    public int Fill(Renderer rend, Mesh mesh, List<int>[] triIndicesPerSubmesh, bool seamFix)
    {
        // Counters reset before the early returns, so Report and callers never see totals from a
        // previous fill.
        lastSubmeshesFilled = 0; lastChannelWrites = 0;
        if (!Applies()) return 0;
        if (rend == null || mesh == null || triIndicesPerSubmesh == null) return 0;

        // Credit is noted even when every part later turns out locked or empty and nothing is
        // written.
        materialBrush.NoteStrokeCredit();
        List<PaintChannel> stroke = materialBrush.StrokeChannels(channelScratch);
        // Everything written between Begin and End lands in one undo step; the finally closes the
        // group even if a part throws, so the group is never left open.
        paintEngine.BeginUndoGroup(true);
        try { FillOneComponent(rend, mesh, triIndicesPerSubmesh, stroke, seamFix); }
        finally { paintEngine.EndUndoGroup(true); }

        // Report runs after the group closes; it reads the counters FillOneComponent raised.
        Report();
        return lastSubmeshesFilled;
    }

    /// <summary>
    /// Group resolve: fill EVERY enclosed part of the hit components in one
    /// undo group - one step undoes the whole fill.
    /// </summary>
    public int FillComponents(List<MeshComponentResolver.HitComponent> comps, bool seamFix)
    {
        lastSubmeshesFilled = 0; lastChannelWrites = 0;
        if (!Applies()) return 0;
        if (comps == null || comps.Count == 0) return 0;

        // Stroke channels are resolved once for the whole group, so every component gets the same
        // channel set.
        materialBrush.NoteStrokeCredit();
        List<PaintChannel> stroke = materialBrush.StrokeChannels(channelScratch);
        paintEngine.BeginUndoGroup(true);
        try
        {
            for (int i = 0; i < comps.Count; i++)
            {
                var c = comps[i];
                // Null entries are skipped and do not stop the remaining components from filling.
                if (c == null) continue;
                FillOneComponent(c.renderer, c.mesh, c.triangleIndicesPerSubmesh,
                    stroke, seamFix);
            }
        }
        finally { paintEngine.EndUndoGroup(true); }

        Report();
        return lastSubmeshesFilled;
    }

    /// <summary>Albedo + carried channels for one component (chain part).</summary>
    private void FillOneComponent(Renderer rend, Mesh mesh,
                                  List<int>[] triIndicesPerSubmesh,
                                  List<PaintChannel> channels, bool seamFix)
    {
        if (rend == null || mesh == null || triIndicesPerSubmesh == null) return;

        for (int sm = 0; sm < triIndicesPerSubmesh.Length; sm++)
        {
            var tris = triIndicesPerSubmesh[sm];
            // Fewer than three indices cannot make a triangle, so that submesh is skipped.
            if (tris == null || tris.Count < 3) continue;
            PaintManager albedoPm = layerManager.FindPaintManagerFor(rend, sm);
            // A submesh with no paint manager (no layer to paint into) is passed over without
            // counting.
            if (albedoPm == null) continue;
            if (FillOnePart(albedoPm, rend, mesh, tris, channels, seamFix))
                lastSubmeshesFilled++;
        }
    }

    // ---- Screen fill (mobile path; same stroke order - screen mask in albedo
    // UV, no projection) ----

    public int FillScreen(Texture mask, Matrix4x4 camVP, Rect viewportRect,
                          Vector3 camForward, float maxAngleCos, Vector3 cullRefDir,
                          float maskThreshold, bool maskFlipY, bool occlude,
                          bool seamFix)
    {
        lastSubmeshesFilled = 0; lastChannelWrites = 0;
        if (!Applies()) return 0;
        materialBrush.NoteStrokeCredit();

        List<PaintChannel> stroke = materialBrush.StrokeChannels(channelScratch);
        // If the screen stencil cannot start, return before opening an undo group so no empty step
        // is recorded.
        if (!layerManager.BeginScreenStencilFill(mask, camVP, viewportRect, camForward,
                                                 maxAngleCos, cullRefDir, maskThreshold,
                                                 maskFlipY, occlude))
            return 0;

        paintEngine.BeginUndoGroup(true);
        try
        {
            // The loop index doubles as the submesh slot passed to ScreenStencilFillOne for
            // albedo; channel managers pass -1 instead.
            for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
            {
                PaintManager albedoPm = paintEngine.activePaintManagers[i];
                if (albedoPm == null) continue;
                Texture mat = materialBrush.StencilFor(albedoPm, PaintChannel.Albedo);
                if (mat == null) continue;                       // no layers
                // Channels are only written after albedo succeeded on this manager, matching
                // FillOnePart's order.
                if (!layerManager.ScreenStencilFillOne(albedoPm, i, mat,
                        AlphaFor(albedoPm), seamFix)) continue;
                lastSubmeshesFilled++;

                for (int s = 0; s < stroke.Count; s++)
                {
                    PaintChannel ch = stroke[s];
                    Texture cmat = materialBrush.StencilFor(albedoPm, ch);
                    if (cmat == null) continue;                  // map on, channel off
                    PaintManager cpm = paintEngine.EnsureChannelManager(albedoPm, ch);
                    if (cpm == null) continue;
                    if (channelTargeting != null)
                        channelTargeting.TargetChannel(albedoPm, ch);   // select the map in its tab
                    // Channel maps always write at alpha 1; only albedo carries the stroke alpha.
                    if (layerManager.ScreenStencilFillOne(cpm, -1, cmat, 1f, seamFix))
                        lastChannelWrites++;
                }
            }
        }
        finally
        {
            // Undo group closes before the screen stencil ends, and both run even on an exception.
            paintEngine.EndUndoGroup(true);
            layerManager.EndScreenStencilFill();
        }

        Report();
        return lastSubmeshesFilled;
    }

    // ---- Core: albedo + channels on one part ----

    private bool FillOnePart(PaintManager albedoPm, Renderer rend, Mesh mesh,
                             List<int> tris, List<PaintChannel> channels, bool seamFix)
    {
        Texture albedoMat = materialBrush.StencilFor(albedoPm, PaintChannel.Albedo);
        if (albedoMat == null) return false;

        bool any = layerManager.FillComponentStencil(albedoPm, rend, mesh, tris,
                       albedoMat, AlphaFor(albedoPm), seamFix);
        // When albedo wrote nothing, the carried channels are left untouched and the part does not
        // count as filled.
        if (!any) return false;

        // Channels follow albedo: the material brush writes every carried channel.
        for (int i = 0; i < channels.Count; i++)
        {
            PaintChannel ch = channels[i];
            Texture mat = materialBrush.StencilFor(albedoPm, ch);   // null = channel off
            if (mat == null) continue;
            PaintManager cpm = paintEngine.EnsureChannelManager(albedoPm, ch);
            if (cpm == null) continue;
            // The channel is selected in its tab before its write.
            if (channelTargeting != null)
                channelTargeting.TargetChannel(albedoPm, ch);       // select the map in its tab
            if (layerManager.FillComponentStencil(cpm, rend, mesh, tris, mat,
                    1f, seamFix)) lastChannelWrites++;
        }
        return true;
    }

    // ---- Alpha + model-opacity trigger ----

    /// <summary>
    /// The stroke ALPHA: 1 at full targetAlpha; otherwise targetAlpha once the
    /// piece is (or can be switched) transparent, and 1 when it cannot.
    /// </summary>
    private float AlphaFor(PaintManager albedoPm)
    {
        // Missing collaborators fall back to an opaque write rather than skipping the fill.
        if (opacity == null || paintEngine == null) return 1f;
        if (settings == null) return 1f;
        // At full targetAlpha write straight over the textures - no
        // transparent-shader switch.
        float alpha = Mathf.Clamp01(settings.targetAlpha);
        if (alpha >= 1f) return 1f;

        // Opacity state is indexed by the manager's position in activePaintManagers; a manager not
        // in that list writes opaque.
        int idx = paintEngine.activePaintManagers.IndexOf(albedoPm);
        if (idx < 0) return 1f;
        if (!opacity.IsSubmeshTransparent(idx))
        {
            if (autoTransparent == null) return 1f;              // nothing can go transparent
            // If the piece cannot be made transparent, a partial alpha would be invisible, so
            // write opaque instead.
            if (!autoTransparent.EnsureTransparentForStroke(idx)) return 1f;
            // Ends the stroke window at once, since a fill is a single write rather than a drag.
            autoTransparent.NotifyStrokeEnd();                   // un-window it (as on draw)
        }
        return alpha;
    }

    private void Report()
    {
        if (statusBar == null) return;
        // Zero filled parts gets an explanatory message instead of a success line.
        if (lastSubmeshesFilled == 0)
        {
            statusBar.SetStatus(
                "Nothing to fill there - that piece is locked, hidden, or has no layer to paint into.");
            return;
        }
        string m = materialBrush.ActiveMaterialName;
        string what = lastSubmeshesFilled == 1 ? "that piece"
                                               : lastSubmeshesFilled + " pieces";
        // Example: 3 pieces and 1 channel write reads "Filled 3 pieces with M, including 1 channel
        // map."
        statusBar.SetStatus(lastChannelWrites > 0
            ? "Filled " + what + " with " + m + ", including " + lastChannelWrites +
              " channel map" + (lastChannelWrites == 1 ? "" : "s") + "."
            : "Filled " + what + " with " + m + ".");
    }
}
