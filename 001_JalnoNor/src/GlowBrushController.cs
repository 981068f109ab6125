using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Glow projector brush: paints a glow onto the active layer of the mesh under the cursor.
///
/// Each painted dab is rendered with Graphics.DrawMeshNow using a projective shader
/// (Hidden/SMP/GlowBrushProject). The world triangles are transformed by the camera into
/// clip space, so the tip lands on the hit point and the footprint follows the mesh.
/// The screen radius is measured at the hit depth, so the tip matches the cursor size.
///
/// Every pass reads a snapshot of the layer texture rather than the live layer. The
/// snapshot is taken at most once per frame for each PaintManager. The pass then renders
/// into the layer, which is read back when the stroke is committed.
///
/// The camera is locked while a stroke is painting.
/// Independent from Decal / Light / Smudge brush settings.
/// </summary>
public class GlowBrushController : MonoBehaviour
{
public float glowAmount = 0.5f;     // WIDTH: glow radius between min and max texels
public float glowIntensity = 0.6f;  // BRIGHTNESS: scaled by maxIntensity
public float glowFalloff = 0.7f;    // TIGHTNESS: maps to core hardness
public float minGlowTexels = 2f;    // glow texels at glowAmount = 0
public float maxGlowTexels = 24f;   // glow texels at glowAmount = 1
public float maxIntensity  = 1.5f;  // BRIGHTNESS ceiling
public float haloExponent  = 1.35f; // falloff exponent (at least 1)
public float haloSpread    = 0.9f;  // edge reach (0..1)
    public GlowOptionBar optionBar;
    public AppManager appManager;
    public Camera viewCamera;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public ShiftStrokeModifier shiftStroke;
    public StrokeDepthLock depthLock;

    // Source snapshot per PaintManager (the layer texture is read back IN PLACE by
    // LayerManager.CommitActiveLayer, so every pass samples this snapshot instead of
    // the live layer).
    private readonly Dictionary<PaintManager, RenderTexture> snapshots
        = new Dictionary<PaintManager, RenderTexture>();
    private readonly Dictionary<PaintManager, int> snapshotFrame
        = new Dictionary<PaintManager, int>();
    private float lastRadiusPx = 32f;

    public bool glowActive;

    private Material projectMaterial;
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;

    void Awake()
    {
        // Honor persisted Glow settings. Inspector serialized values act as fallback
        // when no prefs exist yet.
        LoadOptions();
    }

    /// <summary>Reload amount/intensity/falloff from UserPreferences.</summary>
    public void LoadOptions()
    {
        glowAmount    = Mathf.Clamp01(UserPreferences.GetGlowAmount(glowAmount));
        glowIntensity = Mathf.Clamp01(UserPreferences.GetGlowIntensity(glowIntensity));
        glowFalloff   = Mathf.Clamp01(UserPreferences.GetGlowFalloff(glowFalloff));
    }
    /// <summary>Persist amount/intensity/falloff to UserPreferences.</summary>
    public void SaveOptions()
    {
        UserPreferences.SaveGlowAmount(glowAmount);
        UserPreferences.SaveGlowIntensity(glowIntensity);
        UserPreferences.SaveGlowFalloff(glowFalloff);
    }


    public void SetActive(bool on)
    {
        glowActive = on;
        if (paintInputBlocker != null) paintInputBlocker.glowBrushActive = on;
        if (optionBar != null) optionBar.SetVisible(on);
        // Deactivating mid-stroke commits the stroke first; snapshots are released only after
        // that, since commit uses them.
        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    void Update()
    {
        if (!glowActive) return;

        // Whenever painting can't continue, any open stroke is committed and the camera is
        // unlocked, so no stroke or lock is left hanging.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 pos = PointerInput.Position();
        // Stroke Shift-Modifier: may constrain the pointer position. Off = identity.
        Vector2 shiftPos = shiftStroke != null ? shiftStroke.Constrain(pos) : pos;
        bool gizmoBlocking = orbitCamera != null &&
            (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool overMagic = orbitCamera != null && orbitCamera.IsInMagicArea(pos);

        // A press counts only when no camera gizmo is busy and the pointer is neither over the
        // magic area nor over UI.
        if (PointerInput.WasPressedThisFrame() && !gizmoBlocking && !overMagic && !IsPointerOverUI(pos))
        {
            // A pending connect anchor joins the previous stroke to this press.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out var anchor))
            {
                PaintSegment(anchor, shiftPos);
                strokePainting  = true;
                lastPaintScreen = shiftPos;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(shiftPos))
            {
                strokePainting  = true;
                lastPaintScreen = shiftPos;
                LockCamera(true);
                RenderPainted();
            }
            // BeginStroke is called even if nothing was hit, so the Shift modifier always gets the
            // press position.
            if (shiftStroke != null) shiftStroke.BeginStroke(shiftPos);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Camera navigation starting mid-stroke commits what has been painted so far, so the
            // orbit camera can be released.
            if (gizmoBlocking) // camera navigation takes over mid-stroke
            {
                CommitPaint();
                LockCamera(false);
                return;
            }
            PaintSegment(lastPaintScreen, shiftPos);
            lastPaintScreen = shiftPos;
            RenderPainted();
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // The release position is painted before committing, so the final dab lands exactly
            // where the pointer was let go.
            PaintSegment(lastPaintScreen, shiftPos);
            lastPaintScreen = shiftPos;
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    /// <summary>
    /// Fill the stroke gap with dabs spaced relative to the last dab's screen radius.
    /// Every dab is projected independently onto the current geometry.
    /// </summary>
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        // Dabs are spaced half the last screen radius apart, but never closer than 6 px. Example:
        // a 40 px radius gives a 20 px step, so a 100 px drag places 5 dabs.
        float step = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float dist = Vector2.Distance(from, to);
        // Steps run 1..steps, so the start point is never re-stamped; a zero-length segment still
        // paints one dab at the end point.
        int steps = Mathf.CeilToInt(dist / Mathf.Max(0.5f, step));
        if (steps < 1) steps = 1;
        // This caps a single segment at 1024 dabs so a long jump can't stall the frame.
        if (steps > 1024) steps = 1024;
        for (int i = 1; i <= steps; i++)
        {
            ProjectPaintAt(Vector2.Lerp(from, to, (float)i / steps));
        }
    }

    /// <summary>
    /// Resolve the paint manager under the cursor and project the glow onto its mesh
    /// with DrawMeshNow into the active layer texture, sampling the layer snapshot.
    /// </summary>
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething) return false;
        if (hit.triangleIndex < 0 || hit.collider == null) return false;
        // The depth lock gate can reject hits that lie off the stroke's locked depth, with brush
        // radius as its tolerance.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, brushSettings != null ? brushSettings.radius : 0.5f)) return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return false;
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return false;

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return false;

        // The pass renders into the layer texture, so it samples a separate snapshot
        // of that layer as its source instead of reading the target it writes to.
        RenderTexture src = SourceSnapshot(pm, rt);
        if (src == null) return false;

        if (!EnsureProjectMaterial()) return false;

        // Tip is at the cursor: project on the hit point's depth.
        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;

        // Camera view-projection applied to the world triangles in the shader.
        Matrix4x4 camVp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;
        float texW = Mathf.Max(1, rt.width);
        float texH = Mathf.Max(1, rt.height);

        projectMaterial.SetTexture("_MainTex", src);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));
        projectMaterial.SetMatrix("_CamVP", camVp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_GlowRadius", GlowTexels());
        projectMaterial.SetFloat("_Intensity", IntensityAmount());
        projectMaterial.SetFloat("_Spread", Mathf.Clamp01(haloSpread));
        projectMaterial.SetFloat("_FalloffExp", Mathf.Max(1f, haloExponent));
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // The submesh index is clamped into the mesh's range, because the PaintManager's SubMesh
        // may not match this mesh's submesh count.
        int subIdx = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // The previous active target is restored afterwards, so later rendering doesn't keep
        // drawing into the layer.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;      // write into the active layer's backing RT
        // SetPass must come after every Set* call, because DrawMeshNow draws with the pass state
        // bound at that moment.
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, subIdx);
        RenderTexture.active = prev;

        // Keep the mip chain in sync so a mipmapped sample sees the just-painted glow.
        if (rt.useMipMap) rt.GenerateMips();

        paintedPms.Add(pm);
        return true;
    }

    /// <summary>
    /// Snapshot of the target layer RT per PaintManager, copied at most once per frame
    /// and reused for later passes in the same frame.
    /// </summary>
    private RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        // A cached entry that Unity has already destroyed compares equal to null, so it counts as
        // absent.
        bool have = snapshots.TryGetValue(pm, out RenderTexture cached) && cached != null;
        // Later dabs in the same frame reuse this copy, so they don't see each other's paint in
        // their source until the next frame.
        if (have && snapshotFrame.TryGetValue(pm, out int frame) && frame == Time.frameCount) return cached;

        // The snapshot is reallocated only when it is missing or the layer's size has changed;
        // otherwise the same temporary is overwritten.
        if (!have || cached.width != rt.width || cached.height != rt.height)
        {
            if (have) RenderTexture.ReleaseTemporary(cached);
            cached = RenderTexture.GetTemporary(rt.descriptor);
            // Clamp keeps samples near the texture edge from wrapping around to the opposite side.
            cached.wrapMode = TextureWrapMode.Clamp;
            snapshots[pm] = cached;
        }
        RenderTexture prevActive = RenderTexture.active;
        Graphics.Blit(rt, cached);
        RenderTexture.active = prevActive;
        if (cached.useMipMap) cached.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return cached;
    }

    private void ReleaseSnapshots()
    {
        foreach (var kv in snapshots) if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    // ------------------------------------------------------------------ mapping

    /// <summary>
    /// WIDTH slider -> glow radius in texels (minGlowTexels..maxGlowTexels).
    /// </summary>
    private float GlowTexels()
    {
        // Example: with the defaults, 2 to 24 texels, glowAmount 0.5 gives 13 texels.
        return Mathf.Lerp(minGlowTexels, maxGlowTexels, Mathf.Clamp01(glowAmount));
    }
    /// <summary>BRIGHTNESS slider -> glow amplitude, up to maxIntensity.</summary>
    private float IntensityAmount()
    {
        return Mathf.Clamp01(glowIntensity) * Mathf.Max(0f, maxIntensity);
    }
    /// <summary>TIGHTNESS slider -> core hardness.
    /// glowFalloff 0 = hardness 0.98; glowFalloff 1 = 0.05.</summary>
    private float HardnessFromFalloff()
    {
        // Example: glowFalloff 0.5 gives a hardness of about 0.515.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(glowFalloff));
    }

    private float PaintOpacity()
    {
        // Honour the shared brush Opacity slider. (Size controls ScreenRadiusPx.)
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    /// <summary>
    /// World-space brush radius projected through hitPoint onto the screen -> pixels
    /// (same camera math as GlowCursorOverlay.TryScreenRadius).
    /// </summary>
    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        float worldR = (brushSettings != null) ? brushSettings.radius : 0.25f;
        Vector3 c = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 r = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldR);
        // The 4 px floor keeps the dab from shrinking away when the object is far off or the
        // radius is tiny.
        return Mathf.Max(4f, Vector2.Distance(c, r));
    }

    // ------------------------------------------------------------------ commit

    private void RenderPainted()
    {
        foreach (var pm in paintedPms)
            if (pm != null && pm.Initialized) pm.Render();
    }

    private void CommitPaint()
    {
        // This is read once per commit, so every PaintManager in the stroke gets the same seam-fix
        // decision.
        bool fix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;

            // Dilate BEFORE the layer readback so the seam fix is part of the committed layer.
            if (fix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && mesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, mesh, 0, UserPreferences.GetSeamFixSize());
            }

            layerManager.CommitActiveLayer(pm);
        }
        // The committed stroke's end point is noted for the Shift modifier.
        if (shiftStroke != null)
        {
            // A stroke that painted nothing cancels the Shift stroke, so no connect anchor is left
            // behind.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }
        paintedPms.Clear();
        strokePainting = false;
        // Snapshots are released at the end of each stroke, so the next stroke copies the
        // committed layer again.
        ReleaseSnapshots();
    }

    /// <summary>Live toggle from DecalBrushController; fallback: saved pref.</summary>
    private bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    private void LockCamera(bool on)
    {
        // This early return stops repeated calls each frame from rewriting blockInput, which could
        // clear a lock set elsewhere.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    // ------------------------------------------------------------------ material

    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader sh = Shader.Find("Hidden/SMP/GlowBrushProject");
        if (sh == null)
        {
            Debug.LogError("[GlowBrushController] Shader 'Hidden/SMP/GlowBrushProject' not found. Add Assets/Resources/Shaders/GlowBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(sh);
        // HideAndDontSave keeps the material out of the scene and out of unloads, so OnDestroy
        // must destroy it explicitly.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Panel coordinates have their origin at the top-left, so screen Y is flipped before
        // conversion.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement picked = panel.Pick(panelPos);
        // Any picked element counts as UI, including the overlay root; the reticle elements
        // themselves ignore picking.
        return picked != null;
    }

    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;
        PaintManager submeshPM = null, anyPM = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
            // A PaintManager for the exact submesh wins; otherwise the first initialized one on
            // the same object is used.
            if (pm.SubMesh == submesh) { submeshPM = pm; break; }
            if (anyPM == null) anyPM = pm;
        }
        var resolved = submeshPM ?? anyPM;
        if (paintEngine.IsPaintBlocked(resolved)) return null;
        return resolved;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        if (hit.collider is MeshCollider mc && mc.sharedMesh != null) return mc.sharedMesh;
        var mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        var smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;
        return null;
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        // triangleIndex is converted into an index-buffer position and matched against each
        // submesh's index range; anything not found falls back to 0.
        int vertexIndex = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            var sub = mesh.GetSubMesh(i);
            if (vertexIndex >= sub.indexStart && vertexIndex < sub.indexStart + sub.indexCount)
                return i;
        }
        return 0;
    }

    void OnDestroy()
    {
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
