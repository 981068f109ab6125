/*
 * Paints the normal channel of the mesh under the pointer by drawing that mesh with a hidden
 * projection shader straight into the active layer's render texture. The shader reads a per-frame
 * snapshot of that same texture. Update runs the stroke: a press over the model (not orbiting, not
 * in the magic area, not over UI) lands a first dab and locks the orbit camera; dragging lays dabs
 * along segments; release or any interruption commits. Paint managers touched by a stroke collect
 * in a set that is re-rendered after changes and committed at the end, optionally with seam
 * dilation, after which the snapshots are released. Strength, feather and view mode persist in
 * PlayerPrefs.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;

public class FaceViewNormalController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public StatusBarController statusBar;
    public ChannelGroupTargeting channelTargeting;

    [Range(0f, 1f)] public float strength = 1f;
    [Range(0f, 1f)] public float feather = 0.45f;
    public bool autoEnablePbrDisplay = true;

    public bool trueViewDirection = false;
    /// <summary>
    /// The cursor overlay reads this flag; change it through SetActive so the input blocker flag
    /// and stroke cleanup stay in step.
    /// </summary>
    [HideInInspector] public bool faceViewActive = false;

    private Material projectMaterial;
    private bool strokePainting = false;
    private Vector2 lastPaintScreen;
    private bool cameraLocked = false;

    /// <summary>
    /// One temporary texture per normal-channel manager holds a copy of its active layer, taken at
    /// most once per frame; frameSnapFrame records which frame that copy came from.
    /// </summary>
    private readonly Dictionary<XDPaint.PaintManager, RenderTexture> frameSnaps = new Dictionary<XDPaint.PaintManager, RenderTexture>();
    private readonly Dictionary<XDPaint.PaintManager, int> frameSnapFrame = new Dictionary<XDPaint.PaintManager, int>();
    /// <summary>
    /// The managers drawn into during the current stroke; RenderPainted refreshes them and
    /// CommitPaint commits and then clears them.
    /// </summary>
    private readonly HashSet<XDPaint.PaintManager> paintedPms = new HashSet<XDPaint.PaintManager>();

    /// <summary>
    /// The screen radius of the last dab, which PaintSegment uses for dab spacing.
    /// </summary>
    private float lastRadiusPx = 64f;
    /// <summary>
    /// Makes sure the notice about the PBR display is handled once per activation; it is reset when
    /// the tool turns off.
    /// </summary>
    private bool handledDisplayOff;

    public const string KeyStrength = "smp.faceview.strength";
    public const string KeyFeather = "smp.faceview.feather";
    public const string KeyTrueView = "smp.faceview.trueview";

    public void SetActive(bool on)
    {
        // The early return on an unchanged state keeps a repeated call from committing or
        // unlocking twice.
        if (faceViewActive == on) return;
        faceViewActive = on;
        if (paintInputBlocker != null) paintInputBlocker.faceViewToolActive = on;
        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            handledDisplayOff = false;
        }
    }

    public void Initialize(UIDocument doc, PaintEngine engine, AppManager app)
    {
        if (doc != null) uiDocument = doc;
        if (engine != null) paintEngine = engine;
        if (app != null) appManager = app;
        LoadPreferences();
    }

    public void LoadPreferences()
    {
        // Stored values are clamped on load because PlayerPrefs may hold values that did not pass
        // through the setters.
        strength = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyStrength, strength));
        feather = Mathf.Clamp01(PlayerPrefs.GetFloat(KeyFeather, feather));
        trueViewDirection = PlayerPrefs.GetInt(KeyTrueView, trueViewDirection ? 1 : 0) == 1;
    }

    public void SetStrength(float v) { strength = Mathf.Clamp01(v); PlayerPrefs.SetFloat(KeyStrength, strength); }
    public void SetFeather(float v) { feather = Mathf.Clamp01(v); PlayerPrefs.SetFloat(KeyFeather, feather); }
    public void SetTrueViewDirection(bool on) { trueViewDirection = on; PlayerPrefs.SetInt(KeyTrueView, on ? 1 : 0); }

    private void Update()
    {
        if (!faceViewActive) return;
        // When tools go dormant or the app leaves the painting state, an open stroke is committed
        // and the camera unlocked, so nothing is left half-painted.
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

        Vector2 screen = PointerInput.Position();
        bool orbiting = orbitCamera != null && (orbitCamera.isRotating
            || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(screen);

        // Only a successful first dab starts a stroke; if it fails (ray miss, no tangents, no
        // manager), dragging does nothing until the next press.
        if (PointerInput.WasPressedThisFrame() && !orbiting && !inMagicArea && !IsPointerOverUI(screen))
        {
            if (ProjectFaceViewAt(screen))
            {
                strokePainting = true;
                lastPaintScreen = screen;
                LockCamera(true);
                RenderPainted();
                NoteDabLanded();
                return;
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // An orbit that starts mid-stroke ends the stroke at once.
            if (orbiting) { CommitPaint(); LockCamera(false); return; }
            float step = 0.75f;
            // Moves under 0.75 px are skipped without advancing lastPaintScreen, so small moves
            // add up until they pass the step.
            if (Vector2.Distance(lastPaintScreen, screen) >= step)
            {
                PaintSegment(lastPaintScreen, screen);
                lastPaintScreen = screen;
                RenderPainted();
            }
            return;
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // Paints the final stretch to the release point before committing.
            PaintSegment(lastPaintScreen, screen);
            CommitPaint();
            LockCamera(false);
        }
    }

    private void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    private void OnDestroy()
    {
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }

    private void PaintSegment(Vector2 from, Vector2 to)
    {
        // Dabs are spaced at half the radius, with a minimum of 4 px: radius 64 gives spacing 32,
        // so a 100 px drag gives ceil(3.125) = 4 dabs at t = 0.25, 0.5, 0.75 and 1. Starting at s
        // = 1 skips the start point, which the previous call already painted, and the count is
        // capped at 1024.
        float spacing = Mathf.Max(4f, lastRadiusPx * 0.5f);
        float len = Vector2.Distance(from, to);
        int steps = Mathf.CeilToInt(len / Mathf.Max(0.5f, spacing));
        steps = Mathf.Clamp(steps, 1, 1024);
        for (int s = 1; s <= steps; s++)
        {
            float t = s / (float)steps;
            ProjectFaceViewAt(Vector2.Lerp(from, to, t));
        }
    }

    private bool ProjectFaceViewAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);

        RaycastHit hit;
        // The paint engine's raycast is used when an engine is set; otherwise a physics raycast
        // with the same mask.
        if (!(paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
            return false;
        if (hit.triangleIndex < 0 || hit.collider == null) return false;

        GameObject go = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return false;

        // Projection needs mesh tangents; without them the dab is refused and the status bar
        // explains why.
        if (mesh.tangents == null || mesh.tangents.Length == 0)
        {
            if (statusBar != null) statusBar.SetStatus("Face View needs tangents on this mesh - run Meshes > NORMAL SMOOTHING > Re-smooth Normals first.");
            return false;
        }

        // The hit triangle's submesh picks which paint manager on the object receives paint.
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        var pm = ResolvePaintManager(go, submesh);
        if (pm == null) return false;
        if (!EnsureProjectMaterial()) return false;

        // The projection writes to the normal-channel manager the engine returns for the hit
        // manager, not to the hit manager itself.
        var normalPm = paintEngine.EnsureChannelManager(pm, JalnoNor.PBR.PaintChannel.Normal);
        if (normalPm == null) return false;

        if (channelTargeting != null)
            channelTargeting.TargetChannel(pm, JalnoNor.PBR.PaintChannel.Normal);

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(normalPm);
        if (rt == null) return false;

        // The shader samples this copy rather than rt, which it is drawing into. Because the copy
        // is taken once per frame, every dab of one PaintSegment samples the texture as it was
        // before that frame.
        RenderTexture snapshot = FrameSnapshot(normalPm, rt);
        if (snapshot == null) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;

        // The view-projection matrix, viewport rectangle and pixel brush position let the shader
        // place each surface point on screen and compare it with the brush in pixels.
        Matrix4x4 viewProj = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect pr = viewCamera.pixelRect;
        projectMaterial.SetTexture("_MainTex", snapshot);
        projectMaterial.SetMatrix("_CamVP", viewProj);
        projectMaterial.SetVector("_ViewportRect", new Vector4(pr.x, pr.y, pr.width, pr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_Feather", Mathf.Clamp01(feather));
        projectMaterial.SetFloat("_Strength", Mathf.Clamp01(strength));
        projectMaterial.SetFloat("_TrueView", trueViewDirection ? 1f : 0f);
        projectMaterial.SetFloat("_Opacity", BrushOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        projectMaterial.SetVector("_CamPos", viewCamera.transform.position);

        // The normal manager's submesh is clamped to the mesh's range before drawing.
        int sm = Mathf.Clamp(normalPm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // DrawMeshNow renders into whatever target is active, so rt is bound only for this draw
        // and the previous target is then restored.
        var prev = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, sm);
        RenderTexture.active = prev;
        if (rt.useMipMap) rt.GenerateMips();

        paintedPms.Add(normalPm);
        return true;
    }

    private float BrushOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldRadius);
        // The radius is at least 4 px, so a distant or tiny brush still paints.
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    public void NoteDabLanded()
    {
        if (handledDisplayOff) return;
        // Nothing is done if the PBR display is already on; the flag stays unset, so the check
        // runs again on later dabs.
        if (paintEngine == null || paintEngine.useSmpPbrDisplay) return;
        handledDisplayOff = true;
        if (!autoEnablePbrDisplay)
        {
            if (statusBar != null) statusBar.SetStatus("Face View is painting the normal channel, but PBR Display is OFF so you cannot see it. Turn on Lighting > BASE MATERIAL > PBR Display.");
            return;
        }
        int enabled = paintEngine.SetSmpPbrDisplay(true);
        if (statusBar == null) return;
        // SetSmpPbrDisplay returns a count, and a value above zero is taken as success.
        statusBar.SetStatus(enabled > 0
            ? "Turned PBR Display on so you can see the flattening."
            : "Face View paints the normal channel, but PBR Display could not be turned on - check Lighting > BASE MATERIAL.");
    }

    private RenderTexture FrameSnapshot(XDPaint.PaintManager pm, RenderTexture rt)
    {
        RenderTexture snap;
        bool has = frameSnaps.TryGetValue(pm, out snap) && snap != null;
        // If a snapshot of this manager was already taken this frame, it is reused without copying
        // again.
        if (has && frameSnapFrame.TryGetValue(pm, out var fr) && fr == Time.frameCount)
            return snap;

        // The temporary texture is reallocated only when missing or when the layer's size has
        // changed.
        if (!has || snap.width != rt.width || snap.height != rt.height)
        {
            if (has) RenderTexture.ReleaseTemporary(snap);
            snap = RenderTexture.GetTemporary(rt.descriptor);
            frameSnaps[pm] = snap;
        }
        RenderTexture prevActive = RenderTexture.active;
        // Blit changes the active render target, so the previous one is put back.
        Graphics.Blit(rt, snap);
        RenderTexture.active = prevActive;
        if (snap.useMipMap) snap.GenerateMips();
        frameSnapFrame[pm] = Time.frameCount;
        return snap;
    }

    private void ReleaseSnapshots()
    {
        foreach (var kv in frameSnaps)
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        frameSnaps.Clear();
        frameSnapFrame.Clear();
    }

    private void RenderPainted()
    {
        foreach (var pm in paintedPms)
            if (pm != null && pm.Initialized) pm.Render();
    }

    private void CommitPaint()
    {
        bool autoFix = AutoSeamFixEnabled();
        foreach (var pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
            }
            layerManager.CommitActiveLayer(pm);
        }
        paintedPms.Clear();
        strokePainting = false;
        // Snapshots are dropped after each stroke, so the next stroke starts from fresh copies.
        ReleaseSnapshots();
    }

    private bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    private void LockCamera(bool on)
    {
        // blockInput is only written on a real change of state.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/FaceViewNormalProject");
        if (shader == null)
        {
            Debug.LogError("[FaceViewNormalController] Shader 'Hidden/SMP/FaceViewNormalProject' not found. It must live in Assets/Resources/Shaders so it ships in builds.");
            return false;
        }
        projectMaterial = new Material(shader);
        // The material is not saved with the scene; OnDestroy destroys it.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var root = uiDocument.rootVisualElement;
        var panel = root.panel;
        if (panel == null) return false;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel,
            new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private XDPaint.PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;
        XDPaint.PaintManager firstOnObject = null;
        XDPaint.PaintManager sameSubmesh = null;
        foreach (var candidate in paintEngine.activePaintManagers)
        {
            if (candidate == null || !candidate.Initialized) continue;
            if (candidate.gameObject != hitGo) continue;
            // An exact submesh match wins; otherwise the first initialized manager on the hit
            // object is used.
            if (candidate.SubMesh == submesh) { sameSubmesh = candidate; break; }
            if (firstOnObject == null) firstOnObject = candidate;
        }
        XDPaint.PaintManager pm = sameSubmesh != null ? sameSubmesh : firstOnObject;
        if (paintEngine.IsPaintBlocked(pm)) return null;
        return pm;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        // The mesh is looked up in order: the mesh collider's mesh, then a MeshFilter, then a
        // SkinnedMeshRenderer on the same object.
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
        // A triangle's first index is triangleIndex·3 (triangle 10 gives 30); the submesh whose
        // index range from indexStart to indexStart + indexCount holds it is returned, and 0 if
        // none does.
        int firstIndex = triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            var d = mesh.GetSubMesh(s);
            if (firstIndex >= d.indexStart && firstIndex < d.indexStart + d.indexCount)
                return s;
        }
        return 0;
    }
}
