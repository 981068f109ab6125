/*
 * Casts a ray from a screen position through the paint pick's raycast mask and resolves the hit to
 * a flat submesh index. It then fills the shared HoverInfoReport with headed sections describing
 * that submesh: mesh, paint target, UV, state, layers, PBR, a paint verdict and optional raw hit
 * data. Probe is the only entry point that writes lastHit, lastIndex and lastHadHit. It clears the
 * report and resets those fields before anything else, so callers read them after Probe returns.
 * The scene is only queried, and materials are read through sharedMaterials so that no
 * per-renderer instances are created.
 */
using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Interrogates whatever is under the cursor in the 3D view and fills a
/// HoverInfoReport with what a painter needs to know before the brush stroke.
///
/// Read-only by design. It never hides, shows, rebinds, or allocates anything,
/// so it cannot change what it is reporting.
/// </summary>
public class HoverInfoProbe : MonoBehaviour
{
    /// <summary>
    /// Probe returns false with an empty report when the camera or paintEngine is unassigned. Most
    /// of the other references are optional: where one is null, the rows or checks that need it are
    /// skipped.
    /// </summary>
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public AppManager appManager;
    public SubmeshVisibilityController submeshVisibility;
    public SubmeshSelectionController submeshSelection;
    public ModelOpacityController modelOpacity;
    public LayerManager layerManager;
    public MeshGhoster meshGhoster;
    public PaintInputBlocker inputBlocker;
    public DecalSettings brushSettings;
    public BrushAngleCutoff brushAngle;
    public SubmeshUvCoverage uvCoverage;
    public UvOverlapDetector uvOverlap;

    /// <summary>Adds the raw hit rows (triangle, point, distance, normal,
    /// collider) after the verdict.</summary>
    public bool verbose = true;

    /// <summary>
    /// The same instance is reused and cleared on every Probe, so after a failed probe it holds no
    /// rows and hasHit is false.
    /// </summary>
    public HoverInfoReport report = new HoverInfoReport();

    /// <summary>Flat submesh index of the last hit, -1 when the cursor is off.</summary>
    public int lastIndex = -1;

    /// <summary>The last ray hit under the cursor, valid when lastHadHit is set.</summary>
    public RaycastHit lastHit;
    /// <summary>
    /// Set only after the hit resolves to a submesh index, so a ray that strikes a collider with no
    /// matching submesh leaves it false.
    /// </summary>
    public bool lastHadHit;

    /// <summary>
    /// Returns true only when a ray hit resolved to a submesh; every false return leaves the
    /// cleared report and reset fields. Sections are appended in the order the Build calls run, and
    /// that order is the order of the readout.
    /// </summary>
    public bool Probe(Vector2 screenPos)
    {
        // Reset before any early return, so values from a previous hover never outlive a miss.
        report.Clear();
        lastHadHit = false;
        lastIndex = -1;

        if (viewCamera == null || paintEngine == null) return false;
        if (paintEngine.GetSubmeshCount() <= 0) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;

        // The same mask the paint pick uses, so this reports the surface that
        // would actually take a stroke rather than a collider the pick skips.
        if (!paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit))
            return false;

        // The visibility controller's resolver is tried first; scanning the active paint managers
        // is the fallback, and -1 from both aborts the probe.
        int index = submeshVisibility != null ? submeshVisibility.ResolveSubmeshIndex(hit) : -1;
        if (index < 0) index = FallbackIndexFromHit(hit);
        if (index < 0) return false;

        // May be null; every builder below copes with a null manager, and BuildVerdict turns it
        // into the "no paint target" reason.
        PaintManager pm = paintEngine.GetPaintManagerByIndex(index);

        report.hasHit = true;
        lastHit = hit;
        lastIndex = index;
        lastHadHit = true;

        BuildMeshRows(hit, index, pm);
        BuildTargetRows(index, pm);
        BuildUvRows(hit, index, pm);
        BuildStateRows(index, pm);
        BuildLayerRows();
        BuildPbrRows(pm);
        // Runs after the state and layer rows so its one-line answer sits below the detail, and it
        // is the only step that sets canPaint and paintReason.
        BuildVerdict(hit, index, pm);
        if (verbose) BuildVerboseRows(hit, index, pm);

        return true;
    }

    void BuildMeshRows(RaycastHit hit, int index, PaintManager pm)
    {
        string name = paintEngine.GetSubmeshDisplayName(index);
        report.Heading(name);
        // Shown one-based: flat index 0 of 3 submeshes reads "1 of 3".
        report.Add("Mesh", (index + 1) + " of " + paintEngine.GetSubmeshCount());

        string proper = paintEngine.GetProperSubmeshName(index);
        if (!string.IsNullOrEmpty(proper) && proper != name)
            report.Add("Name", proper);

        GameObject go = pm != null ? pm.ObjectForPainting : null;
        if (go != null)
        {
            report.Add("Object", go.name + " #" + UnityIds.Of(go));
            // The flat index counts submeshes across all renderers, while SubMesh is the slot on
            // this renderer. For example, flat index 4 could be slot 1 on its renderer, and this
            // row shows that mapping only when the two numbers differ.
            if (pm.SubMesh != index)
                report.Add("Slot", "submesh " + pm.SubMesh + " on this renderer");

            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                Material mat = SubmeshMaterial(pm);
                if (mat != null)
                {
                    report.Add("Material", mat.name + " #" + UnityIds.Of(mat));
                    if (mat.shader != null) report.Add("Shader", mat.shader.name);
                }
                report.Add("Renderer", r is SkinnedMeshRenderer ? "Skinned" : "Static");
            }
        }
    }

    void BuildTargetRows(int index, PaintManager pm)
    {
        if (pm == null) return;

        report.Heading("Paint target");

        // The canvas the brush writes into versus the texture the material
        // samples. When these are two different textures the stroke lands
        // somewhere the mesh does not read from.
        RenderTexture canvas = paintEngine.GetResultRenderTexture(index);
        // The third argument is the warn flag, raised only when no canvas exists yet.
        report.Add("Canvas", canvas != null ? Identify(canvas) : "not initialized",
                   canvas == null);

        Material mat = SubmeshMaterial(pm);
        Texture shown = DisplayTexture(mat);
        report.Add("Shown", shown != null ? Identify(shown) : "none", shown == null);

        // The ids from UnityIds.Of decide whether the two are the same texture; the row appears
        // only when both exist and the ids differ.
        if (canvas != null && shown != null && UnityIds.Of(canvas) != UnityIds.Of(shown))
            report.Add("MISMATCH", "the material shows a different texture than this mesh paints into", true);

        // Only the first other submesh found is reported, even if several share the canvas.
        int sharing = OtherSubmeshSharing(index, canvas);
        if (sharing >= 0)
            report.Add("Canvas shared", "with mesh " + (sharing + 1) + " - they overwrite each other", true);

        int matSharing = OtherSubmeshSharingMaterial(index, mat);
        if (matSharing >= 0)
            report.Add("Material shared", "one instance with mesh " + (matSharing + 1)
                       + " - binding one rebinds both", true);
    }

    void BuildUvRows(RaycastHit hit, int index, PaintManager pm)
    {
        report.Heading("UV");

        report.Add("Set", "UV0 (the only painted set)");

        Mesh mesh = pm != null ? PaintEngine.GetPaintManagerMesh(pm) : null;
        int subMesh = pm != null ? pm.SubMesh : -1;
        // hit.triangleIndex indexes the collider's mesh, so the per-face checks use that mesh,
        // while the whole-submesh count below uses the paint manager's mesh and slot.
        Mesh hitMesh = HitMesh(hit);

        // Triangle level, so a single collapsed face is still caught.
        SubmeshUvCoverage.Verdict tri = uvCoverage != null
            ? uvCoverage.MeasureTriangle(hitMesh, hit.triangleIndex)
            : SubmeshUvCoverage.Verdict.Unknown;

        // The default branch covers Unknown, including the case where no coverage component is
        // assigned.
        switch (tri)
        {
            case SubmeshUvCoverage.Verdict.Mapped:
                report.Add("Has UVs", "yes - this face is mapped");
                break;
            case SubmeshUvCoverage.Verdict.Collapsed:
                report.Add("Has UVs", "NO - this face is collapsed to a point in UV space, so paint on it cannot be seen", true);
                break;
            case SubmeshUvCoverage.Verdict.NoUvChannel:
                report.Add("Has UVs", "NO - no UV0 channel at all, needs Rebuild UVs", true);
                break;
            default:
                report.Add("Has UVs", "cannot tell (mesh is not readable)");
                break;
        }

        // The whole submesh, when it is NOT uniform: a part of a submesh can
        // be broken while the rest paints fine.
        SubmeshUvCoverage.Result sub = null;
        if (mesh != null && uvCoverage != null && subMesh >= 0)
        {
            sub = uvCoverage.Measure(mesh, subMesh);
            // An unknown measurement is treated the same as none, so no submesh row is written.
            if (sub.unknown) sub = null;
        }

        // A submesh row appears only when UVs exist and something is collapsed. For example, 3
        // collapsed of 120 gives "3 of 120 triangles collapsed elsewhere", while 120 of 120 takes
        // the "EVERY one" branch instead.
        if (sub != null && sub.uvPresent && sub.TotalTriangles > 0)
        {
            if (sub.FullyUnmapped)
                report.Add("Submesh", "EVERY one of its " + sub.TotalTriangles + " triangles is collapsed - needs Rebuild UVs", true);

            else if (sub.unmappedTriangles > 0)
                report.Add("Submesh", sub.unmappedTriangles + " of " + sub.TotalTriangles
                           + " triangles collapsed elsewhere on this mesh", true);
        }

        // Whether this face shares texels with another face of the same
        // submesh. Mirrored and stacked UVs overlap on purpose, so this is a
        // warning rather than a fault.
        if (uvOverlap != null && tri == SubmeshUvCoverage.Verdict.Mapped)
        {
            UvOverlapDetector.Result ov = uvOverlap.Query(hitMesh, hit.triangleIndex);
            if (!ov.unknown)
            {
                if (ov.Overlaps)
                    report.Add("Overlaps", "YES - shares texels with " + (ov.capped ? ov.count + "+" : "" + ov.count)
                               + (ov.count == 1 && !ov.capped ? " other face" : " other faces")
                               + " in this submesh, so painting here also paints there"
                               + " (normal for mirrored or stacked UVs)", true);
                else
                    report.Add("Overlaps", "no - this face has its own texels");
            }
        }

        Vector2 coord;
        // Fails for non-mesh, convex or unreadable colliders, so the row then says the coordinate
        // is unavailable.
        if (TryGetTextureCoord(hit, out coord))
            report.Add("At cursor", coord.x.ToString("0.000") + ", " + coord.y.ToString("0.000"));
        else
            report.Add("At cursor", "unavailable (collider is not a readable mesh)");

        Vector2Int res = paintEngine.GetSubmeshResolution(index);
        if (res.x > 0 && res.y > 0)
        {
            report.Add("Texture", res.x + " x " + res.y);
            // The texel is the floor of UV times resolution: UV (0.5, 0.25) on a 1024 x 512 canvas
            // gives texel 512, 128.
            if (TryGetTextureCoord(hit, out coord))
                report.Add("Texel", Mathf.FloorToInt(coord.x * res.x) + ", " + Mathf.FloorToInt(coord.y * res.y));
        }
        else
            report.Add("Texture", "not built yet");
    }

    void BuildStateRows(int index, PaintManager pm)
    {
        report.Heading("State");

        if (submeshVisibility != null)
        {
            bool hidden = submeshVisibility.IsSubmeshHidden(index);
            bool locked = submeshVisibility.IsSubmeshLocked(index);

            // Both rows are flagged as warnings only when the condition that stops painting is
            // true.
            report.Add("Visible", hidden ? "HIDDEN" : "yes", hidden);
            report.Add("Locked", locked ? "LOCKED" : "no", locked);
            if (submeshVisibility.IsIsolated(index))
                report.Add("Isolated", "yes");
        }

        if (modelOpacity != null)
        {
            // The mesh's surface, not the brush.
            bool transparent = modelOpacity.IsSubmeshTransparent(index);
            report.Add("Surface", transparent ? "Transparent" : "Opaque");

            if (transparent)
            {
                report.Add("Alpha source", "painted texels (base alpha stays 1)");
                // The warning is raised when brush alpha is at or above 0.999 on a transparent
                // surface. For example, 0.5 reads "0.50 (strokes cut through)" with no warning.
                if (brushSettings != null)
                    report.Add("Brush alpha", brushSettings.targetAlpha.ToString("0.00")
                               + (brushSettings.targetAlpha < 0.999f ? " (strokes cut through)" : " (strokes stay solid)"),
                               brushSettings.targetAlpha >= 0.999f);
            }
        }

        if (submeshSelection != null)
        {
            int selected = submeshSelection.SelectedIndex;
            // Selection is shown one-based, and a negative index means nothing is selected.
            report.Add("Selected", selected == index ? "yes (this mesh)"
                       : selected < 0 ? "no (none selected)"
                       : "no (mesh " + (selected + 1) + ")");

            // Restriction is only checked and reported while auto-select is off.
            if (!submeshSelection.autoSelect)
            {
                bool restricted = submeshSelection.IsIndexRestricted(index);
                report.Add("Auto-select", restricted ? "OFF - painting restricted to the selected mesh" : "OFF", restricted);
            }
        }

        if (meshGhoster != null && meshGhoster.HasMarks)
            report.Add("Ghost", meshGhoster.IsApplied ? "marks APPLIED (hidden)" : "marks pending");
    }

    void BuildLayerRows()
    {
        if (layerManager == null) return;
        int count = layerManager.GetLayerCount();
        if (count <= 0) return;

        int active = layerManager.GetActiveLayerIndex();
        // An out-of-range active index skips the whole section, heading included.
        if (active < 0 || active >= count) return;

        report.Heading("Layers");
        report.Add("Active", (active + 1) + " of " + count + " (" + layerManager.GetLayerName(active) + ")");

        if (!layerManager.IsLayerVisible(active))
            report.Add("Layer visible", "HIDDEN", true);

        float opacity = layerManager.GetLayerOpacity(active);
        // The row is omitted at full opacity and flagged only when the layer is effectively zero.
        // For example, 0.5 shows "0.50" plainly, while 0.0 is a warning.
        if (opacity < 0.999f)
            report.Add("Layer opacity", opacity.ToString("0.00"), opacity <= 0.001f);
    }

    void BuildPbrRows(PaintManager pm)
    {
        if (paintEngine == null || pm == null) return;

        report.Heading("PBR");

        bool on = paintEngine.useSmpPbrDisplay;
        report.Add("PBR display", on ? "ON" : "off");

        // Whether the material's shader agrees with the PBR display toggle,
        // and if it is stuck on the PBR shader, whether a restore record exists.
        Material mat = SubmeshMaterial(pm);
        // Only an exact shader name match counts as being on the PBR display shader.
        bool onDisplay = mat != null && mat.shader != null && mat.shader.name == "SMP/PBR";

        // Toggle on with a different shader reads "never switched"; toggle off with the PBR shader
        // reads "stuck", and only that case also checks for a restore record.
        if (onDisplay != on)
        {
            report.Add("Obeying toggle", onDisplay ? "NO - stuck on SMP/PBR" : "NO - never switched", true);
            if (onDisplay)
                report.Add("Restore record", paintEngine.HasSmpPbrRestoreRecord(pm)
                           ? "present (Off should work - report this)"
                           : "MISSING - Off cannot restore this mesh", true);
        }

        // Which extra channels have a paint manager allocated.
        List<string> channels = new List<string>();
        // Channel names are listed in this fixed order. For example, normal and rough allocated
        // gives "albedo + normal, rough".
        AddChannelIfLive(pm, JalnoNor.PBR.PaintChannel.Normal, "normal", channels);
        AddChannelIfLive(pm, JalnoNor.PBR.PaintChannel.Metallic, "metallic", channels);
        AddChannelIfLive(pm, JalnoNor.PBR.PaintChannel.Rough, "rough", channels);
        AddChannelIfLive(pm, JalnoNor.PBR.PaintChannel.AO, "ao", channels);
        AddChannelIfLive(pm, JalnoNor.PBR.PaintChannel.Height, "height", channels);

        report.Add("Channels", channels.Count == 0 ? "albedo only (none allocated)"
                   : "albedo + " + string.Join(", ", channels.ToArray()));
    }

    void AddChannelIfLive(PaintManager pm, JalnoNor.PBR.PaintChannel ch, string name, List<string> into)
    {
        if (paintEngine.ChannelManagerFor(pm, ch) != null) into.Add(name);
    }

    void BuildVerdict(RaycastHit hit, int index, PaintManager pm)
    {
        // The reasons a stroke would be refused here; the first that applies
        // is reported.
        string reason = null;

        // First match wins, so this order picks the reason shown when several apply. A mesh that
        // is both hidden and locked reports "mesh is hidden".
        if (pm == null) reason = "no paint target on this mesh";
        else if (appManager != null && appManager.currentState != AppManager.AppState.Painting)
            reason = "app is not in the Painting state";
        else if (submeshVisibility != null && submeshVisibility.IsSubmeshHidden(index))
            reason = "mesh is hidden";
        else if (submeshVisibility != null && submeshVisibility.IsSubmeshLocked(index))
            reason = "mesh is locked";
        else if (submeshSelection != null && submeshSelection.IsIndexRestricted(index))
            reason = "auto-select is OFF and this is not the selected mesh";
        else if (paintEngine.hiddenLayerGate != null && paintEngine.hiddenLayerGate.IsBlocking())
            reason = "the active layer is hidden";
        else if (paintEngine.IsSubmeshPaintBlocked(pm))
            reason = "blocked by IsSubmeshPaintBlocked (cause not identified)";
        else if (meshGhoster != null && meshGhoster.IsHitHidden(hit))
            reason = "this face is ghosted (applied)";
        else if (IsActiveLayerHidden())
            reason = "the active layer is hidden";

        report.canPaint = reason == null;
        // Empty rather than null when painting is allowed, matching what Clear leaves.
        report.paintReason = reason ?? "";

        // An empty heading adds a row with blank label and value, which separates the verdict from
        // the sections above.
        report.Heading("");
        report.Add("PAINT", report.canPaint ? "yes" : "NO - " + reason, !report.canPaint);

        // Informational only; it does not change canPaint.
        if (brushAngle != null && brushAngle.cutoffEnabled)
            report.Add("Note", "Brush Angle cutoff ON at " + brushAngle.maxAngleDegrees.ToString("0")
                       + " deg - steep texels still drop");
    }

    void BuildVerboseRows(RaycastHit hit, int index, PaintManager pm)
    {
        report.Heading("Raw");
        // Reached only when verbose is set, after the verdict.
        report.Add("Triangle", hit.triangleIndex.ToString());
        report.Add("World", hit.point.x.ToString("0.00") + ", " + hit.point.y.ToString("0.00") + ", " + hit.point.z.ToString("0.00"));
        report.Add("Distance", hit.distance.ToString("0.00"));
        report.Add("Normal", hit.normal.x.ToString("0.00") + ", " + hit.normal.y.ToString("0.00") + ", " + hit.normal.z.ToString("0.00"));
        if (hit.collider != null) report.Add("Collider", hit.collider.name);
    }

    public bool TryGetTextureCoord(RaycastHit hit, out Vector2 uv)
    {
        uv = Vector2.zero;
        MeshCollider mc = hit.collider as MeshCollider;
        // Unity fills hit.textureCoord only for non-convex mesh colliders, so every other collider
        // is rejected before reading it.
        if (mc == null || mc.convex || mc.sharedMesh == null) return false;
        if (!mc.sharedMesh.isReadable) return false;

        // Unity's own barycentric interpolation of the hit triangle's UVs.
        uv = hit.textureCoord;
        return true;
    }

    /// <summary>
    /// Same guards as BuildLayerRows: with no layer manager, no layers, or an out-of-range active
    /// index, the layer is treated as not hidden.
    /// </summary>
    public bool IsActiveLayerHidden()
    {
        if (layerManager == null) return false;
        int count = layerManager.GetLayerCount();
        if (count <= 0) return false;
        int active = layerManager.GetActiveLayerIndex();
        if (active < 0 || active >= count) return false;
        return !layerManager.IsLayerVisible(active);
    }

    /// <summary>
    /// Formats as "name #id", with "(unnamed)" substituted for an empty name.
    /// </summary>
    public string Identify(Object o)
    {
        if (o == null) return "none";
        return (string.IsNullOrEmpty(o.name) ? "(unnamed)" : o.name) + " #" + UnityIds.Of(o);
    }

    /// <summary>
    /// The material is picked by the manager's SubMesh slot from sharedMaterials; a slot past the
    /// array's end yields null instead of throwing.
    /// </summary>
    public Material SubmeshMaterial(PaintManager pm)
    {
        if (pm == null || pm.ObjectForPainting == null) return null;
        Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
        if (r == null) return null;

        Material[] mats = r.sharedMaterials;
        int slot = pm.SubMesh;
        if (slot < 0 || slot >= mats.Length) return null;
        return mats[slot];
    }

    /// <summary>
    /// A _BaseMap property that exists but holds no texture still falls through to _MainTex.
    /// </summary>
    public Texture DisplayTexture(Material mat)
    {
        if (mat == null) return null;
        // URP shaders carry the albedo in _BaseMap; _MainTex is the legacy
        // spelling.
        if (mat.HasProperty("_BaseMap"))
        {
            Texture t = mat.GetTexture("_BaseMap");
            if (t != null) return t;
        }
        if (mat.HasProperty("_MainTex"))
            return mat.GetTexture("_MainTex");
        return null;
    }

    /// <summary>First other submesh whose canvas is this same texture, or -1.</summary>
    public int OtherSubmeshSharing(int index, RenderTexture canvas)
    {
        // With no canvas there is nothing to compare, so no sharing is reported.
        if (canvas == null) return -1;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            if (i == index) continue;
            RenderTexture other = paintEngine.GetResultRenderTexture(i);
            if (other != null && UnityIds.Of(other) == UnityIds.Of(canvas)) return i;
        }
        return -1;
    }

    /// <summary>First other submesh using this same material instance, or -1.</summary>
    public int OtherSubmeshSharingMaterial(int index, Material mat)
    {
        if (mat == null) return -1;
        int count = paintEngine.GetSubmeshCount();
        for (int i = 0; i < count; i++)
        {
            if (i == index) continue;
            // The manager at i may be null; SubmeshMaterial then returns null and the index is
            // skipped.
            Material other = SubmeshMaterial(paintEngine.GetPaintManagerByIndex(i));
            if (other != null && UnityIds.Of(other) == UnityIds.Of(mat)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns null for non-mesh colliders; the coverage and overlap queries receive that null
    /// unchanged.
    /// </summary>
    public Mesh HitMesh(RaycastHit hit)
    {
        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null) return mc.sharedMesh;
        return null;
    }

    /// <summary>Index of the active paint manager that owns the hit object, or -1.</summary>
    int FallbackIndexFromHit(RaycastHit hit)
    {
        // The position in activePaintManagers is returned as the flat index. A manager matches
        // when either its own GameObject or its ObjectForPainting is the collider's GameObject.
        if (hit.collider == null || paintEngine.activePaintManagers == null) return -1;
        GameObject go = hit.collider.gameObject;

        for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
        {
            PaintManager pm = paintEngine.activePaintManagers[i];
            if (pm == null) continue;
            if (pm.gameObject == go || pm.ObjectForPainting == go) return i;
        }
        return -1;
    }
}
