using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Dodge &amp; Burn brush:
///
/// 1. Every pointer event projects exposure dabs along the moved segment onto the
///    active layer’s RT. The shader samples a per-frame snapshot of the layer, so
///    a dab's output never feeds back into itself.
/// 2. <b>Paint mode is locked.</b> While D&amp;B holds left-click, OrbitCamera input
///    is blocked. Release re-enables it.
/// 3. <b>Undo</b> — dabs are committed to the LayerManager once per stroke.
/// </summary>
public class DodgeBurnBrushController : MonoBehaviour
{
    public const int RangeShadows    = 0;
    public const int RangeMidtones   = 1;
    public const int RangeHighlights = 2;

    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;

    [Tooltip("PaintInputBlocker that disables our tools while one-shot infrastructure is busy.")]
    public PaintInputBlocker paintInputBlocker;
    [Tooltip("UI document whose topmost panel element is hit-tested to let UI clicks through.")]
    public UIDocument uiDocument;
    [Tooltip("Active brush settings; the radius drives the dab size, opacity scales the strength.")]
    public DecalSettings brushSettings;
    public DecalBrushController seamFixBrush;
    public ShiftStrokeModifier shiftStroke;
    public StrokeDepthLock depthLock;
    public DodgeBurnOptionBar optionBar;

    /// <summary>Exposure strength in [0,1], scaled by maxExposure at dispatch.</summary>
    public float exposure = 0.25f;
    /// <summary>0 = hard edge, 1 = soft; mapped to shader hardness.</summary>
    public float falloff = 0.7f;
    /// <summary>RANGE_SHADOWS | RANGE_MIDTONES | RANGE_HIGHLIGHTS</summary>
    public int range = RangeMidtones;
    /// <summary>Maximum exposure delta. Default 0.18.</summary>
    public float maxExposure = 0.18f;
    /// <summary>Tonal band width in [0,1] luminance space. Bigger = wider band.</summary>
    public float rangeWidth = 0.32f;

    public bool burnMode = false;
    public bool dodgeBurnActive = false;

    private Material projectMaterial;
    // Each paint manager is snapshotted once per frame (a temp RT) and the shader
    // samples that snapshot, so a dab's output can never feed back into itself.
    private readonly Dictionary<XDPaint.PaintManager, RenderTexture> snapshots =
        new Dictionary<XDPaint.PaintManager, RenderTexture>();
    /// <summary>
    /// Frame of the last snapshot per manager; a snapshot is reused only within the same frame.
    /// </summary>
    private readonly Dictionary<XDPaint.PaintManager, int> snapshotFrame =
        new Dictionary<XDPaint.PaintManager, int>();
    // Last dab's screen radius — carried between mouse events for segment interpolation.
    private float lastRadiusPx = 32f;
    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;
    // Alt at stroke start. A Dodge/Burn toggle while held mid-stroke does NOT take
    // effect until mouse-up — the whole stroke keeps exactly one mode.
    private bool strokeInverted;
    // PaintManagers that received dabs this stroke; rendered per event, committed once at mouse-up.
    private readonly HashSet<XDPaint.PaintManager> paintedPms = new HashSet<XDPaint.PaintManager>();

    private void Awake()
    {
        LoadOptions();
    }

    public void LoadOptions()
    {
        burnMode = UserPreferences.GetDodgeBurnIsBurn(burnMode);
        exposure = Mathf.Clamp01(UserPreferences.GetDodgeBurnExposure(exposure));
        falloff = Mathf.Clamp01(UserPreferences.GetDodgeBurnFalloff(falloff));
        // Stored range is clamped to 0..2 so the shader never receives an unknown band.
        range = Mathf.Clamp(UserPreferences.GetDodgeBurnRange(range), RangeShadows, RangeHighlights);
    }

    public void SaveOptions()
    {
        UserPreferences.SaveDodgeBurnIsBurn(burnMode);
        UserPreferences.SaveDodgeBurnExposure(Mathf.Clamp01(exposure));
        UserPreferences.SaveDodgeBurnFalloff(Mathf.Clamp01(falloff));
        UserPreferences.SaveDodgeBurnRange(range);
    }

    public void SetActive(bool on)
    {
        dodgeBurnActive = on;
        if (paintInputBlocker != null) paintInputBlocker.dodgeBurnActive = on;
        if (optionBar != null) optionBar.SetVisible(on);

        if (!on)
        {
            // Tool disabled: close any in-flight stroke and release the camera lock.
            if (strokePainting) CommitPaint();
            // Snapshots are temporary RTs, so they are returned when the tool is switched off.
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    /// <summary>
    /// True when the current stroke applies the Burn exposure. A mid-stroke
    /// Alt toggle is ignored until mouse-up.
    /// </summary>
    public bool StrokeIsBurn => strokePainting ? (burnMode != strokeInverted) : (burnMode != AltHeld());

    private static bool AltHeld()
    {
        var kb = Keyboard.current;
        return kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
    }

    private void Update()
    {
        if (!dodgeBurnActive) return;

        // Honor a PaintInputBlocker signal — while a one-shot dialog/exporter is
        // running, do not initiate a fresh dab and forcibly close any in-flight stroke.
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
        Vector2 screenPos = PointerInput.Position();

        // Shift straight-line constraint (shared with the brush and other tools).
        Vector2 constrained = shiftStroke != null ? shiftStroke.Constrain(screenPos) : screenPos;

        bool cameraActive = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // A press inside the camera's magic area does not start a stroke.
        bool selHandleCaptured = orbitCamera != null && orbitCamera.IsInMagicArea(screenPos);

        // UI hits are tested with the raw position, the paint target with the Shift-constrained
        // one.
        if (PointerInput.WasPressedThisFrame()
            && !cameraActive && !selHandleCaptured && !IsPointerOverUI(screenPos))
        {
            // Decide Dodge vs Burn ONCE for the whole stroke: Alt held at mouse-down
            // inverts the toolbar mode; releasing/toggling Alt mid-stroke has no effect.
            strokeInverted = AltHeld();
            // If a Shift-click left a connect anchor, seed this press's segment
            // from it so the gap between the last stroke and the anchor is painted.
            Vector2 connectFrom;
            // The connect segment marks the stroke as painting even if every dab missed.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out connectFrom))
            {
                PaintSegment(connectFrom, constrained);
                strokePainting = true;
                lastPaintScreen = constrained;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(constrained))
            {
                strokePainting = true;
                lastPaintScreen = constrained;
                LockCamera(true);
                RenderPainted();
            }
            // Runs whether or not a stroke started, so the Shift anchor tracks every press.
            if (shiftStroke != null) shiftStroke.BeginStroke(constrained);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Camera navigation started mid-stroke: end the stroke.
            if (cameraActive)
            {
                CommitPaint();
                LockCamera(false);
                return;
            }

            PaintSegment(lastPaintScreen, constrained);
            lastPaintScreen = constrained;
            RenderPainted();
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // The release position is painted before commit so the last segment is not lost.
            PaintSegment(lastPaintScreen, constrained);
            lastPaintScreen = constrained;
            CommitPaint();
            LockCamera(false);
        }
    }

    private void OnDisable()
    {
        // Leaving mid-stroke still commits, keeping the layer and undo history in step.
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    /// <summary>
    /// Project dabs along the screen-space segment so the exposure covers every pixel
    /// the cursor moved over.
    /// </summary>
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        // Spacing is half the last radius, minimum 6 px; e.g. radius 40 and a 100 px move gives
        // ceil(100/20) = 5 dabs.
        float radiusPx = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float dist = Vector2.Distance(from, to);
        // Capped at 1024 dabs per event so a huge jump cannot stall the frame.
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / Mathf.Max(0.5f, radiusPx)), 1, 1024);
        // Always dispatch (steps >= 1) so single-frame clicks also register.
        for (int i = 1; i <= steps; i++)
        {
            Vector2 sample = Vector2.Lerp(from, to, i / (float)steps);
            ProjectPaintAt(sample);
        }
    }

    /// <summary>Cast a ray, find the texture under the cursor, and dispatch the stamp.</summary>
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething) return false;

        if (hit.triangleIndex < 0 || hit.collider == null) return false;
        // Dabs outside the depth lock are dropped, which returns false like a miss.
        if (!StrokeDepthLock.Gate(depthLock, hit.point,
            brushSettings != null ? brushSettings.radius : 0.5f)) return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return false;
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);

        XDPaint.PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return false;

        RenderTexture activeRT = layerManager.GetActiveLayerRenderTexture(pm);
        if (activeRT == null) return false;

        // Snapshot the current texture so a freshly-painted pixel's new value
        // never feeds back into a dab drawn in the same frame.
        RenderTexture src = SourceSnapshot(pm, activeRT);
        if (src == null) return false;

        if (!EnsureProjectMaterial()) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        lastRadiusPx = radiusPx;
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;
        float texW = Mathf.Max(1, activeRT.width);
        float texH = Mathf.Max(1, activeRT.height);

        projectMaterial.SetTexture("_MainTex", src);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_Exposure", SignedExposure());
        projectMaterial.SetFloat("_Range", range);
        projectMaterial.SetFloat("_RangeWidth", Mathf.Max(0.02f, rangeWidth));
        // Carry brush opacity as the dab strength.
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // Manager submesh is clamped into the mesh's range so DrawMeshNow never gets an invalid
        // index.
        int dispatchSubMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // The previous active target is restored so other rendering is not redirected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = activeRT;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, hit.collider.transform.localToWorldMatrix, dispatchSubMesh);
        RenderTexture.active = prev;

        // Mips are rebuilt so minified sampling shows the new dabs.
        if (activeRT.useMipMap) activeRT.GenerateMips();

        // Only managers that actually received a dab are rendered and committed.
        paintedPms.Add(pm);
        return true;
    }

    /// <summary>
    /// A snapshot of the layer texture is sampled instead of the live RT so stamps
    /// do not feed back. The copy is shared within a frame, and reallocated when
    /// the layer texture's size changes.
    /// </summary>
    private RenderTexture SourceSnapshot(XDPaint.PaintManager pm, RenderTexture rt)
    {
        RenderTexture snap;
        bool have = snapshots.TryGetValue(pm, out snap) && snap != null;
        int frame;
        // Reused only if it exists and was filled this frame; otherwise it is refreshed from the
        // live RT.
        if (have && snapshotFrame.TryGetValue(pm, out frame) && frame == Time.frameCount)
            return snap;

        // Reallocated only on a size change; same-sized temps are re-blitted in place.
        if (!have || snap.width != rt.width || snap.height != rt.height)
        {
            if (have) RenderTexture.ReleaseTemporary(snap);
            snap = RenderTexture.GetTemporary(rt.descriptor);
            snap.wrapMode = TextureWrapMode.Clamp;
            snapshots[pm] = snap;
        }
        RenderTexture prevActive = RenderTexture.active;
        Graphics.Blit(rt, snap);
        RenderTexture.active = prevActive;
        if (snap.useMipMap) snap.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return snap;
    }

    private void ReleaseSnapshots()
    {
        foreach (var snap in snapshots.Values)
            if (snap != null) RenderTexture.ReleaseTemporary(snap);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    /// <summary>
    /// Authored exposure scaled by maxExposure; negative for Burn, positive for Dodge.
    /// Uses the mode locked at mouse-down, so a toggle mid-stroke changes nothing
    /// until mouse-up.
    /// </summary>
    private float SignedExposure()
    {
        float magnitude = Mathf.Clamp01(exposure) * Mathf.Max(0f, maxExposure);
        // E.g. exposure 0.25 and maxExposure 0.18 give 0.045, sent as -0.045 in Burn.
        return (StrokeIsBurn ? -magnitude : magnitude);
    }

    /// <summary>falloff 0 → Hard (0.98), falloff 1 → Soft (0.05).</summary>
    private float HardnessFromFalloff()
    {
        // Inverted mapping: falloff 0.5 gives hardness about 0.515.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(falloff));
    }

    /// <summary>Brush opacity as a [0,1] strength multiplier for the dab.</summary>
    private float PaintOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    /// <summary>Project the world-space brush radius into screen pixels.</summary>
    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldRadius);
        float px = Vector2.Distance(center, edge);
        // Floor of 4 px keeps distant or edge-on hits from producing an invisible dab.
        return Mathf.Max(4f, px);
    }

    /// <summary>Display the layer with this stroke's accumulated dabs while still in-stroke.</summary>
    private void RenderPainted()
    {
        foreach (XDPaint.PaintManager pm in paintedPms)
        {
            if (pm != null && pm.Initialized) pm.Render();
        }
    }

    /// <summary>Mouse-up / disable: optional seam fix, then the LayerManager commit; snapshots are released.</summary>
    private void CommitPaint()
    {
        bool autoSeamFix = AutoSeamFixEnabled();
        foreach (XDPaint.PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoSeamFix)
            {
                RenderTexture activeRt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh mesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (activeRt != null && mesh != null)
                    PaintIn3D.CwDilate.Dilate(activeRt, mesh, 0, UserPreferences.GetSeamFixSize());
            }
            layerManager.CommitActiveLayer(pm);
        }

        if (shiftStroke != null)
        {
            // An empty stroke cancels the Shift anchor instead of leaving one at a point where
            // nothing was painted.
            if (paintedPms.Count > 0)
                shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else
                shiftStroke.CancelStroke();
        }

        paintedPms.Clear();
        strokePainting = false;
        strokeInverted = false;
        // Snapshots are freed per stroke; the next stroke allocates fresh ones.
        ReleaseSnapshots();
    }

    /// <summary>Reuse the brush's Seam Fix setting; fall back to saved prefs when the brush is not wired.</summary>
    private bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null)
            return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    private void LockCamera(bool on)
    {
        // Skipped when unchanged so repeated unlocks do not overwrite blockInput set elsewhere.
        if (on == cameraLocked) return;
        cameraLocked = on;
        // Only OrbitCamera is gated.
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/DodgeBurnProject");
        if (shader == null)
        {
            Debug.LogError("[DodgeBurnBrushController] Shader 'Hidden/SMP/DodgeBurnProject' not found. Add Assets/Resources/Shaders/DodgeBurnProject.shader to the build (Always Included Shaders).");
            return false;
        }
        // Created lazily once and destroyed in OnDestroy; hide flags keep it out of the scene and
        // from being saved.
        projectMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>True when a UI-Toolkit panel element is under the pointer.</summary>
    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        var panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // Input System positions are bottom-up while the panel expects top-down, hence the y flip.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    /// <summary>Resolve the target paint manager, preferring the submesh-matched pick.</summary>
    private XDPaint.PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;
        XDPaint.PaintManager any = null;
        XDPaint.PaintManager bySubmesh = null;
        foreach (XDPaint.PaintManager candidate in paintEngine.activePaintManagers)
        {
            if (candidate == null || !candidate.Initialized) continue;
            if (candidate.gameObject != hitGo) continue;
            // An exact submesh match wins; otherwise the first initialized manager on the object
            // is used.
            if (candidate.SubMesh == submesh)
            {
                bySubmesh = candidate;
                break;
            }
            if (any == null) any = candidate;
        }
        XDPaint.PaintManager pm = bySubmesh;
        if (pm == null) pm = any;
        // A blocked manager yields null, so the dab is skipped.
        return paintEngine.IsPaintBlocked(pm) ? null : pm;
    }

    /// <summary>Pull the ray-hit <see cref="Mesh"/> off the collider.</summary>
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;

        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null) return mc.sharedMesh;

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;

        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;

        return null;
    }

    /// <summary>Which sub-mesh the ray's triangle index falls in.</summary>
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        // Index of the triangle's first entry in the index buffer, compared against each submesh's
        // index span.
        int vertexIdx = triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            UnityEngine.Rendering.SubMeshDescriptor sm = mesh.GetSubMesh(s);
            if (vertexIdx >= sm.indexStart && vertexIdx < sm.indexStart + sm.indexCount)
                return s;
        }
        // An index outside every span falls back to submesh 0.
        return 0;
    }

    private void OnDestroy()
    {
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
