using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

// The Gem tool: one click picks a triangle, the region grows across
// neighbouring triangles within the Angle limit (1..89), and one fill lands
// per submesh piece through that piece's own PaintManager, inset by an
// optional margin in millimetres.
//
// Fill = brush color x brush opacity. Each filled piece is committed through
// LayerManager.CommitActiveLayer.

public class GemToolController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public AppManager appManager;
    public PaintInputBlocker paintInputBlocker;
    public OrbitCamera orbitCamera;
    public Camera viewCamera;
    public UIDocument uiDocument;
    public GemOptionBar optionBar;
    public bool gemActive = false;
    public AlsavanScaledExporter alsavanExporter;

    public const float MarginMaxMm = 50f;

    public float maxAngleDegrees = 12f;
    public float marginMm = 2f;
    public float weldEpsilon = 0f;
    public float assumedModelSizeMm = 200f;
    public int maxTriangles = 400000;

    public const float AngleMin = 1f;
    public const float AngleMax = 89f;

    const string KeyAngle = "smp.gemAngle";
    const string KeyMargin = "smp.gemMarginMm";

    void Awake()
    {
        // Stored values pass through ClampOptions below, so an out-of-range saved angle or margin
        // never reaches a fill.
        maxAngleDegrees = PlayerPrefs.GetFloat(KeyAngle, maxAngleDegrees);
        marginMm = PlayerPrefs.GetFloat(KeyMargin, marginMm);
        ClampOptions();
    }

    public void SaveOptions()
    {
        // Clamped before writing so the stored prefs always stay inside 1..89 degrees and 0..50
        // mm.
        ClampOptions();
        PlayerPrefs.SetFloat(KeyAngle, maxAngleDegrees);
        PlayerPrefs.SetFloat(KeyMargin, marginMm);
        PlayerPrefs.Save();
    }

    void ClampOptions()
    {
        maxAngleDegrees = Mathf.Clamp(maxAngleDegrees, AngleMin, AngleMax);
        marginMm = Mathf.Clamp(marginMm, 0f, MarginMaxMm);
    }

    // Millimetres per Unity unit via the model's scale factor. No factor is a
    // safe fallback - the ratio is what matters, not the absolute number.
    public float MmPerUnit(Renderer rend)
    {
        // A positive factor from the exporter wins; zero or no exporter falls through to the
        // bounds-based estimate.
        float mpu = alsavanExporter != null ? alsavanExporter.ActiveMmPerUnit() : 0f;
        if (mpu > 0f) return mpu;  // real units - the margin and texel report are then honest

        float maxDim = 0f;
        if (rend != null)
        {
            Vector3 size = rend.bounds.size;
            maxDim = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        }
        // A degenerate or missing bounds box would divide by zero below, so a fixed ratio is
        // returned instead.
        if (maxDim <= 1e-6f) return 1000f;    // no size to go by

        // No scale factor: the model's largest dimension is assumed to be
        // assumedModelSizeMm, and the readout says so.
        return Mathf.Max(0.0001f, assumedModelSizeMm) / maxDim;
    }

    // True when MmPerUnit() is the assumed-size guess - no Alsavan factor known.
    // The readout appends the caveat so the operator is never told a bare number.
    public bool ScaleIsAssumed()
    {
        // Must agree with the first branch of MmPerUnit: both treat a non-positive factor as
        // unknown.
        return alsavanExporter == null || alsavanExporter.ActiveMmPerUnit() <= 0f;
    }

    public void SetActive(bool on)
    {
        gemActive = on;
        if (paintInputBlocker != null) paintInputBlocker.gemToolActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        // Turning the tool off drops cached PaintManagers so a later fill cannot reuse stale ones.
        if (!on) pmBySubmesh.Clear();
    }

    void Update()
    {
        if (!gemActive) return;
        // Tools are dormant while navigating, so a camera drag never triggers a fill.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) return;   // navigating
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return;
        if (paintEngine == null || !paintEngine.isPainting) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        // Only the press frame fills, so holding the button gives one fill per click rather than
        // one per frame.
        if (!PointerInput.WasPressedThisFrame()) return;
        Vector2 screenPos = PointerInput.Position();

        if (orbitCamera != null && (
                orbitCamera.isRotating ||
                orbitCamera.isRecentering ||
                orbitCamera.paintSuppressedByNav)) return;

        if (orbitCamera != null && orbitCamera.IsInMagicArea(screenPos)) return;
        // Clicks on the UI panels do not fill
        if (IsPointerOverUI(screenPos)) return;

        FillAt(screenPos);
    }

    public void FillAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        int gizmoMask = OrientationGizmo.PaintRaycastMask();
        RaycastHit hit;
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, gizmoMask, out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, gizmoMask);
        if (!didHit)
        {
            // A miss clears the readout so an old message does not linger.
            Report("");
            return;
        }
        // Without a triangle index there is no seed for the region, for example on a non-mesh
        // collider.
        if (hit.triangleIndex < 0)
        {
            Report("");
            return;
        }

        GemRegion.Result region = GemRegion.Resolve(hit, maxAngleDegrees, weldEpsilon);
        if (region == null || region.mesh == null || region.TriangleCount == 0)
        {
            Report("Gem: cannot read this mesh's polygons.");
            return;
        }
        if (region.TriangleCount > maxTriangles)
        {
            Report("Gem: " + region.TriangleCount + " polygons is past the limit - lower Angle.");
            return;
        }

        // UV channel 0 is read into a reused list; each fill overwrites it, so it never carries
        // data between clicks.
        region.mesh.GetUVs(0, uvs);
        if (uvs.Count == 0)
        {
            Report("Gem: this mesh has no UVs to paint into.");
            return;
        }

        GameObject hitGo = hit.collider != null ? hit.collider.gameObject : null;
        // The submesh cache is valid for one click only, because the hit object can differ between
        // clicks.
        pmBySubmesh.Clear();

        Color fillColor = paintEngine.brushColor;
        // Opacity is folded into alpha, clamped to 0..1, so the painter gets a single colour.
        fillColor.a = Mathf.Clamp01(paintEngine.brushOpacity);
        bool autoSeamFix = UserPreferences.GetAutoSeamFix(true);

        int filled = 0;
        int blockedPieces = 0;
        bool degenerate = false;
        bool thinOnly = false;          // some piece's margin came out under half a texel
        float worstRadiusPx = 0f;       // largest margin radius among the pieces

        // World vertices are only needed to measure texel density, so they are skipped when there
        // is no margin.
        Vector3[] worldVerts = marginMm > 0f ? GemTexelDensity.WorldVerts(region.mesh, region.transform) : null;
        float mmPerUnit = MmPerUnit(region.renderer);   // the margin in the model's own units - Unity units without a factor
        // Example: 2 mm at 100 mm per unit gives 0.02 units; the floor keeps a zero factor from
        // dividing by zero.
        float marginUnits = marginMm / Mathf.Max(0.0001f, mmPerUnit);

        for (int sm = 0; sm < region.submeshCount; sm++)
        {
            List<int> tris = region.triangleIndicesPerSubmesh[sm];
            // Fewer than three indices cannot form a triangle.
            if (tris == null || tris.Count < 3) continue;

            PaintManager pm = ResolvePaintManager(hitGo, sm);
            if (pm == null) continue;
            // Blocked pieces are counted apart so the readout can say why nothing was painted.
            if (paintEngine.IsSubmeshPaintBlocked(pm)) { blockedPieces++; continue; }

            RenderTexture tex = layerManager != null ? layerManager.GetActiveLayerRenderTexture(pm) : null;
            if (tex == null) continue;

            // The inward margin in texture pixels: margin in model units x
            // texels per model unit. No density -> no inset, no guess.
            float radiusPx = 0f;
            if (marginMm > 0f && worldVerts != null)
            {
                float texelsPerUnit = GemTexelDensity.TexelsPerWorldUnit(tris, worldVerts, uvs, tex.width, tex.height);
                if (texelsPerUnit > 0f)
                {
                    // Example: 0.02 units at 1000 texels per unit gives a 20-pixel inset.
                    radiusPx = marginUnits * texelsPerUnit;
                    worstRadiusPx = Mathf.Max(worstRadiusPx, radiusPx);
                    // Under half a texel the margin cannot show - reported.
                    if (radiusPx < 0.5f) thinOnly = true;
                }
                else
                {
                    // No 3D-to-UV area on this piece - the fill goes in hard:
                    // the safe reading, and it is reported.
                    degenerate = true;
                }
            }

            if (!GemFillPainter.Paint(tex, tris, region.interiorEdgesPerSubmesh[sm],
                    uvs, fillColor, radiusPx)) continue;
            // Indices come in threes, so this counts triangles, not indices.
            filled += tris.Count / 3;
            // Each piece is committed to its own manager right after painting.
            layerManager.CommitActiveLayer(pm, autoSeamFix);
        }

        if (filled == 0)
        {
            Report(blockedPieces > 0
                ? "Gem: that surface is on a locked or hidden mesh."
                : "Gem: nothing to paint here.");
            return;
        }
        // The thin-margin warning replaces the normal summary, so the degenerate and blocked notes
        // are not shown with it.
        if (thinOnly)
        {
            Report(filled + " polygons filled, but " + marginMm.ToString("0.#") + " mm is only " + worstRadiusPx.ToString("0.0") + " texels here - raise Margin" +
                (ScaleIsAssumed() ? ", or Calibrate (model size is a guess)" : ""));
            return;
        }
        Report(filled + " polygons filled"
            + (marginMm > 0f && ScaleIsAssumed()
                ? ", " + marginMm.ToString("0.#") + " mm margin (model size assumed " + Mathf.RoundToInt(assumedModelSizeMm) + " mm; Calibrate to be sure)"
                : "")
            + (degenerate ? " - no UV area on part of it, filled hard there" : "")
            + (blockedPieces > 0 ? " (" + blockedPieces + " locked or hidden meshes skipped)" : ""));
    }

    void Report(string text)
    {
        if (optionBar != null) optionBar.SetReadout(text);
    }

    // Per-submesh paintability: several PaintManagers can share one
    // gameobject, each claiming one submesh. The manager whose submesh holds
    // the piece is preferred. Cached per fill (a fill is one click).
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        PaintManager cached;
        // Cached entries include null, so a submesh with no manager is not searched again in the
        // same click.
        if (pmBySubmesh.TryGetValue(submesh, out cached)) return cached;

        PaintManager match = null;
        PaintManager fallback = null;
        if (paintEngine != null && hitGo != null)
        {
            foreach (var pm in paintEngine.activePaintManagers)
            {
                // Only initialized managers on the object that was hit are considered.
                if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
                if (pm.SubMesh == submesh) { match = pm; break; }
                // The first manager on the object stands in when none claims this submesh exactly.
                if (fallback == null) fallback = pm;
            }
        }
        PaintManager result = match != null ? match : fallback;
        pmBySubmesh[submesh] = result;
        return result;
    }

    // True when the UI Toolkit panel has an element under the pointer.
    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        Vector2 uiPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(uiPos) != null;
    }

    readonly List<Vector2> uvs = new List<Vector2>();
    readonly Dictionary<int, PaintManager> pmBySubmesh = new Dictionary<int, PaintManager>();
}
