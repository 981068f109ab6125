using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core;

/// <summary>
/// Paint with mirrored detail.
///
/// Every brush stamp is also lifted across the symmetry plane, so a single
/// stroke paints both sides.
///
/// Pipeline per stamp:
///   1. snapshot the source (one copy per manager per stroke; undo-safe)
///   2. project-material pass over the hit mesh: the correspondence map picks
///      the source texel for each painted texel, inside the screen-space brush.
///   3. render to the active layer target (SetPass + DrawMeshNow).
///   4. after the stroke: seam fix (CwDilate) + one commit per painted manager.
///
/// Stamps are skipped while no correspondence map exists for the hit manager.
/// </summary>
public class MirrorBrushController : MonoBehaviour
{
    public AppManager      appManager;
    public Camera          viewCamera;
    public PaintEngine     paintEngine;
    public LayerManager    layerManager;
    public OrbitCamera     orbitCamera;
    public PaintInputBlocker paintInputBlocker;

    [Header("Mirror brush menu")]
    public UIDocument uiDocument;

    [Header("Reused settings & siblings")]
    public DecalSettings        brushSettings;           // radius/opacity
    public DecalBrushController seamFixBrush;            // autoSeamFix flag
    public SymmetrizeController symmetrize;

    public bool mirrorActive;

    [Header("Source")]
    [Tooltip("When on, the source snapshot blits from the managers' RESULT " +
             "textures — the visible composite of every layer — instead of the " +
             "active layer's raw target. Reading behind you lets empty areas pull " +
             "from their other side through the correspondence map, so the brush " +
             "stops needing to be initialized. Only Visible layers contribute; " +
             "their own opacity/blend are ignored, because the baked mirror has to " +
             "be the same whatever the layers are doing today. Paint still lands on " +
             "the active layer alone. Persisted per user.")]
    public bool sampleAllLayers;

    private Material projectMaterial;

    // Per-stroke state.
    // One source snapshot per manager for the whole stroke - the stamps chain on
    // it (mirror can paint the same texel twice), so undo captures the
    // pre-stroke image and a single undo reverts the whole stroke.
    readonly Dictionary<XDPaint.PaintManager, RenderTexture> snapshots =
        new Dictionary<XDPaint.PaintManager, RenderTexture>();
    readonly HashSet<XDPaint.PaintManager> paintedPms = new HashSet<XDPaint.PaintManager>();
    bool strokePainting;
    bool cameraLocked;
    Vector2 lastPaintScreen;
    // Screen radius of the last stamp (see ScreenRadiusPx) - cached so drag
    // segments can size their stamps after the mouse has already left a
    // valid surface.
    float lastRadiusPx = 32f;

    // ---- menu ---------------------------------------------------------------
    VisualElement menuRoot;
    Label menuCaption;
    Button sourceBtn;
    Button initBtn;

    void Awake()
    {
        sampleAllLayers = UserPreferences.GetMirrorSampleAllLayers();
    }

    public void SetSampleAllLayers(bool on)
    {
        if (sampleAllLayers == on) return;
        sampleAllLayers = on;
        UserPreferences.SaveMirrorSampleAllLayers(on);
        // Snapshots are keyed per stroke; dropping any in-stroke ones lets the
        // next stamp re-sample from the new source.
        ReleaseSnapshots();
        ApplySourceButton();
    }

    /// <summary>Turns the mirror brush and its in-viewport menu on or off.</summary>
    public void SetActive(bool on)
    {
        mirrorActive = on;
        // The blocker is told about the mirror brush so other paint tools stay out of its input.
        if (paintInputBlocker != null) paintInputBlocker.mirrorBrushActive = on;

        if (on)
        {
            ShowMenu();
            return;
        }

        // An unfinished stroke is committed before the snapshots are freed, so turning the tool
        // off loses no paint.
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
        HideMenu();
    }

    // ---- menu ---------------------------------------------------------------

    void ShowMenu()
    {
        if (!EnsureMenu()) return;
        if (menuCaption != null) menuCaption.text = string.Empty;
        menuRoot.style.display = DisplayStyle.Flex;
    }

    void HideMenu()
    {
        if (menuRoot != null) menuRoot.style.display = DisplayStyle.None;
    }

    bool EnsureMenu()
    {
        if (menuRoot != null) return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

        var root = uiDocument.rootVisualElement;
        // Falls back through known containers to the root, so the menu still appears in a
        // different layout.
        var host = root.Q("central-tool-settings") ?? root.Q("viewport-overlay")
                   ?? root.Q("app") ?? root;

        menuRoot = new VisualElement { name = "mirror-tool-menu" };
        menuRoot.pickingMode = PickingMode.Ignore;
        menuRoot.style.flexDirection = FlexDirection.Row;
        menuRoot.style.justifyContent = Justify.Center;
        menuRoot.style.alignItems = Align.Center;

        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.paddingLeft = 8f;
        row.style.paddingRight = 8f;
        row.style.paddingTop = 5f;
        row.style.paddingBottom = 5f;
        row.style.height = 48f;
        row.style.backgroundColor = new Color(0.05f, 0.07f, 0.09f, 0.92f);
        row.style.borderTopLeftRadius = 10f;
        row.style.borderTopRightRadius = 10f;
        row.style.borderBottomLeftRadius = 10f;
        row.style.borderBottomRightRadius = 10f;
        var border = new Color(1f, 1f, 1f, 0.14f);
        row.style.borderTopWidth = 1f;
        row.style.borderBottomWidth = 1f;
        row.style.borderLeftWidth = 1f;
        row.style.borderRightWidth = 1f;
        row.style.borderTopColor = border;
        row.style.borderBottomColor = border;
        row.style.borderLeftColor = border;
        row.style.borderRightColor = border;

        // Same .tool-btn chrome as the tools' own Apply buttons.
        initBtn = new Button();
        initBtn.text = "Initialize Image Field";
        initBtn.AddToClassList("tool-btn");
        initBtn.style.marginLeft = 0f;
        initBtn.style.marginRight = 0f;
        initBtn.style.marginTop = 0f;
        initBtn.style.marginBottom = 0f;
        initBtn.clicked += OnInitializeField;
        row.Add(initBtn);

        sourceBtn = new Button();
        sourceBtn.AddToClassList("tool-btn");
        sourceBtn.style.marginLeft = 8f;
        sourceBtn.style.marginRight = 0f;
        sourceBtn.style.marginTop = 0f;
        sourceBtn.style.marginBottom = 0f;
        sourceBtn.clicked += () => SetSampleAllLayers(!sampleAllLayers);
        row.Add(sourceBtn);

        menuCaption = new Label(string.Empty);
        menuCaption.pickingMode = PickingMode.Ignore;
        menuCaption.style.color = new Color(0.10f, 0.90f, 1.00f);
        menuCaption.style.fontSize = 11f;
        menuCaption.style.marginLeft = 10f;
        row.Add(menuCaption);

        menuRoot.Add(row);
        host.Add(menuRoot);
        // The menu is built hidden; ShowMenu makes it visible straight after building.
        menuRoot.style.display = DisplayStyle.None; // hidden until SetActive(true)
        ApplySourceButton();
        return true;
    }

    void ApplySourceButton()
    {
        if (sourceBtn == null) return;
        sourceBtn.text = sampleAllLayers ? "Source: All Layers" : "Source: Active Layer";
        sourceBtn.tooltip = sampleAllLayers
            ? "Mirroring the VISIBLE COMPOSITE of every layer. No Initialize needed - the brush always has pixels to pull from. Paint still lands on the active layer only."
            : "Mirroring the ACTIVE LAYER only. Keep this when another layer holds baked AO or a mask that must go on affecting the repair. Empty areas of the layer mirror as nothing - use Initialize Image Field for those.";
        sourceBtn.style.color = sampleAllLayers
            ? new Color(0.18f, 0.90f, 0.79f)
            : new Color(0.72f, 0.75f, 0.80f);
        // Initialize is moot in composite mode; keep the button visible but dim
        // so the menu layout doesn't jump under the cursor.
        if (initBtn != null) initBtn.style.opacity = sampleAllLayers ? 0.5f : 1f;
    }

    void OnInitializeField()
    {
        bool flattened = layerManager != null && layerManager.FlattenVisibleToActiveLayer();
        if (menuCaption != null)
            menuCaption.text = flattened ? "Image field ready." : "Nothing to initialize.";
    }

    void Update()
    {
        if (!mirrorActive) return;

        // Dormant tools: inputs stay off.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (appManager == null
            || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || layerManager == null || symmetrize == null)
        {
            if (strokePainting) CommitPaint();
            // The drag-lock must be released here, or the orbit camera would stay blocked after
            // leaving the mode.
            LockCamera(false);   // a switch/return must never strand the drag-lock
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        Vector2 mousePos = PointerInput.Position();

        bool navInProgress = orbitCamera != null && (orbitCamera.isRotating
            || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool overMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(mousePos);

        if (PointerInput.WasPressedThisFrame() && !navInProgress && !overMagicArea && !IsPointerOverUI(mousePos))
        {
            // The correspondence map is requested when a stroke begins; ProjectPaintAt still
            // checks for it, because it may not be ready yet.
            symmetrize.EnsureCorrespondence();
            // A stroke only starts, and the camera only locks, when the first stamp lands on a
            // paintable surface.
            if (ProjectPaintAt(mousePos))
            {
                strokePainting = true;
                lastPaintScreen = mousePos;
                LockCamera(true);
                RenderPainted();
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (navInProgress)
            {
                // Navigation that starts mid-drag ends the stroke and commits it, so the paint
                // already done is kept as one undo step.
                CommitPaint();     // keep what was painted; stop the drag-lock
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, mousePos);
                lastPaintScreen = mousePos;
                RenderPainted();
            }
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            PaintSegment(lastPaintScreen, mousePos); // quick click -> single stamp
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

    /// <summary>Stamp along the segment so fast drags leave no gaps (stamp
    /// spacing at ~half the projected brush radius).</summary>
    void PaintSegment(Vector2 from, Vector2 to)
    {
        const float MaxStamps = 1024f;
        // Spacing is half the last stamp's radius, at least 6 px. For example, a 40 px radius
        // gives 20 px spacing, so a 100 px drag makes 5 stamps.
        float spacing = Mathf.Max(6f, lastRadiusPx * 0.5f);
        // At least one stamp is made, so a release with no movement still paints once. The cap of
        // 1024 stamps bounds the work for one frame.
        int steps = Mathf.Clamp(
            Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, spacing)),
            1, (int)MaxStamps);
        // Starts at i = 1 because the stamp at 'from' was already placed by the previous segment
        // or the press.
        for (int i = 1; i <= steps; ++i)
            ProjectPaintAt(Vector2.Lerp(from, to, i / (float)steps));
    }

    /// <summary>One mirrored projected-paint stamp at the cursor. False if the
    /// cursor does not cover a paintable surface this frame.</summary>
    bool ProjectPaintAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);

        RaycastHit hit;
        bool ok = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!ok) return false;
        // A negative triangleIndex means the collider has no triangle data, for example a
        // primitive collider, so the submesh cannot be resolved.
        if (hit.triangleIndex < 0 || hit.collider == null) return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh hitMesh = GetHitMesh(hit);
        if (hitMesh == null) return false;

        int submesh = SubMeshFromTriangle(hitMesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return false;

        RenderTexture target = layerManager.GetActiveLayerRenderTexture(pm);
        if (target == null) return false;

        Texture2D corrMap = symmetrize.GetCorrespondence(pm);
        // Returning false on the press frame starts no stroke; during a drag the stamp is simply
        // skipped.
        if (corrMap == null) return false; // no map yet - retry next frame

        RenderTexture source = SourceSnapshot(pm, target);
        if (source == null) return false;

        if (!EnsureProjectMaterial()) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;
        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect pr = viewCamera.pixelRect;

        projectMaterial.SetTexture("_MainTex", source);
        projectMaterial.SetTexture("_CorrMap", corrMap);
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(pr.x, pr.y, pr.width, pr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", 0.5f);
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // pm.SubMesh is clamped to the mesh's range so a stale or out-of-range index still draws a
        // valid submesh.
        int subMeshIdx = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, hitMesh.subMeshCount - 1));
        // DrawMeshNow renders into RenderTexture.active; the previous target is restored
        // afterwards so other rendering this frame is unaffected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = target;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(hitMesh, hit.collider.transform.localToWorldMatrix, subMeshIdx);
        RenderTexture.active = prev;

        // Mips are regenerated so the painted area does not look stale at lower mip levels.
        if (target.useMipMap) target.GenerateMips();

        // Only managers that took a stamp are re-rendered during the drag and committed at the
        // end.
        paintedPms.Add(pm);
        return true;
    }

    /// <summary>Pre-stroke image of the active layer, captured once per manager
    /// per stroke (shared by every stamp, so the stroke undoes in one step).
    /// With Source: All Layers the snapshot is the manager's composited Result
    /// texture instead.</summary>
    RenderTexture SourceSnapshot(XDPaint.PaintManager pm, RenderTexture rt)
    {
        // Reuses the first snapshot of the stroke, so later stamps read the pre-stroke image
        // rather than texels an earlier stamp already mirrored.
        if (snapshots.TryGetValue(pm, out var existing) && existing != null) return existing;
        // The snapshot uses the target's descriptor, so size and format match the active layer
        // even when the blit reads the composite.
        var snap = RenderTexture.GetTemporary(rt.descriptor);

        // Fall back to the raw active layer when no composite is available.
        Texture blitSource = rt;
        Texture2D composite = null;
        if (sampleAllLayers && pm != null && pm.Initialized)
        {
            composite = pm.GetResultTexture(true);
            if (composite != null) blitSource = composite;
        }

        RenderTexture prevActive = RenderTexture.active;
        Graphics.Blit(blitSource, snap);
        RenderTexture.active = prevActive;
        // GetResultTexture returns a new Texture2D per call here; it is destroyed right after the
        // blit because only the snapshot copy is kept.
        if (composite != null) Object.Destroy(composite);

        snapshots[pm] = snap;
        return snap;
    }

    void ReleaseSnapshots()
    {
        // Snapshots come from GetTemporary, so they go back through ReleaseTemporary rather than
        // Destroy.
        foreach (var s in snapshots.Values)
            if (s != null) RenderTexture.ReleaseTemporary(s);
        snapshots.Clear();
    }

    float PaintOpacity()
    {
        return brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f;
    }

    /// <summary>Brush radius in screen px at the local scale around the hit.</summary>
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * r);
        // Measures the world radius along the camera's right axis at the hit depth, so the brush
        // shrinks on screen as the surface moves away. It never goes below 4 px.
        return Mathf.Max(4f, Vector2.Distance(a, b));
    }

    void RenderPainted()
    {
        foreach (var pm in paintedPms)
            if (pm != null && pm.Initialized) pm.Render();
    }

    /// <summary>Seam fix + per-manager commit of the active layer.</summary>
    void CommitPaint()
    {
        // The seam-fix setting is read once per commit, so every manager in the stroke gets the
        // same treatment.
        bool autoFix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoFix)
            {
                var rt = layerManager.GetActiveLayerRenderTexture(pm);
                var dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
            }
            layerManager.CommitActiveLayer(pm);
        }
        paintedPms.Clear();
        strokePainting = false;
        // Snapshots are released after the commit, so the next stroke takes fresh pre-stroke
        // images.
        ReleaseSnapshots();
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix();
    }

    void LockCamera(bool on)
    {
        // The early return on an unchanged state means blockInput is only written on a change;
        // unlocking again does not override another owner's lock.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    // -- helpers --------------------------------------------------------------

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        var shader = Shader.Find("Hidden/SMP/MirrorBrushProject");
        if (shader == null)
        {
            Debug.LogError("[MirrorBrushController] Shader 'Hidden/SMP/MirrorBrushProject' not found. "
                           + "Add Assets/Shaders/MirrorBrushProject.shader to the build "
                           + "(Always Included Shaders).");
            return false;
        }
        // HideAndDontSave keeps the runtime material out of the scene; OnDestroy destroys it
        // explicitly.
        projectMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        var panelPoint = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        // Any element picked under the pointer counts as UI. The menu root ignores picking so its
        // empty area does not block painting.
        return panel.Pick(panelPoint) != null;
    }

    /// <summary>Picks the manager on the hit object whose submesh matches, else
    /// the first one on that object.</summary>
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;
        PaintManager match = null;
        PaintManager first = null;
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            if (pm.gameObject != hitGo) continue;
            // An exact submesh match wins at once. Otherwise the first initialized manager on the
            // object is used.
            if (pm.SubMesh == submesh) { match = pm; break; }
            if (first == null) first = pm;
        }
        var picked = match ?? first;
        // A blocked manager returns null, which makes the stamp fail the same way a miss does.
        return paintEngine.IsPaintBlocked(picked) ? null : picked;
    }

    static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        // A MeshCollider's own mesh is preferred, since triangleIndex refers to the collider's
        // triangles.
        if (hit.collider is MeshCollider mc && mc.sharedMesh != null) return mc.sharedMesh;
        var mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        var smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;
        return null;
    }

    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        // triangleIndex counts triangles, and submesh ranges count indices, so the value is
        // multiplied by 3. For example, triangle 10 is index 30.
        int index = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; ++i)
        {
            var sub = mesh.GetSubMesh(i);
            if (index >= sub.indexStart && index < sub.indexStart + sub.indexCount) return i;
        }
        // Returns 0 when no range contains the index.
        return 0;
    }

    void OnDestroy()
    {
        ReleaseSnapshots();
        if (menuRoot != null && menuRoot.parent != null) menuRoot.parent.Remove(menuRoot);
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
