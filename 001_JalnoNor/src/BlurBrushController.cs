using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Blur brush: each dab redraws the hit mesh into the active layer's render texture with a shader
/// that samples a per-frame snapshot of that same layer. Strokes span press to release and commit
/// per PaintManager.
/// </summary>
public class BlurBrushController : MonoBehaviour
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
    public ShiftStrokeModifier shiftStroke;

    // shared depth-continuity lock; same gate as DecalBrushController
    public StrokeDepthLock depthLock;

    public float blurAmount = 0.5f;
    public float blurFalloff = 0.5f;
    public float minBlurTexels = 0.5f;
    public float maxBlurTexels = 6f;

    // Snapshot of the paint content per target, refreshed at most once per frame
    private readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();
    private readonly Dictionary<PaintManager, int> snapshotFrame = new Dictionary<PaintManager, int>();

    private Material projectMaterial;
    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;

    // Screen radius of the last successful projection, used to space interpolated dabs
    private float lastRadiusPx = 32f;

    // PaintManagers written into this stroke, used at commit time to seam-fix + commit
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    public bool blurActive;

    /// <summary>
    /// Turning the tool off ends any open stroke first, so its dabs are seam-fixed and committed
    /// before the camera unlocks and snapshots are freed.
    /// </summary>
    public void SetActive(bool on)
    {
        blurActive = on;
        if (paintInputBlocker != null) paintInputBlocker.blurBrushActive = on;

        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    private void Update()
    {
        if (!blurActive) return;

        // tools-dormant gate (same rule as all other brush tools)
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // Every early exit that stops painting also commits an open stroke, so a stroke never
        // stays open across a state change.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (paintEngine == null || layerManager == null)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        // No camera means no rays; the stroke state is left untouched until a camera appears.
        if (viewCamera == null) return;

        if (!PointerInput.HasDevice()) return;

        Vector2 rawPos = PointerInput.Position();
        // shift-straight modifier: axis-lock the stroke to its anchor while shift is held (pass-through otherwise)
        Vector2 pos = shiftStroke != null ? shiftStroke.Constrain(rawPos) : rawPos;
        // No painting while the camera navigates or the pointer is in the magic area
        bool paintOff = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // The magic-area test uses the raw pointer, not the shift-constrained one, because it
        // describes where the pointer really is.
        bool inMagic = orbitCamera != null && orbitCamera.IsInMagicArea(rawPos);

        // Only a press that starts off the UI, outside navigation and outside the magic area can
        // open a stroke.
        if (PointerInput.WasPressedThisFrame() && !paintOff && !inMagic && !IsPointerOverUI(rawPos))
        {
            // Shift-connect: a new stroke that begins with a carried anchor links to the
            // previous stroke's end instead of dropping a single dab at the down position.
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out Vector2 connectFrom))
            {
                // The connect segment starts at the previous stroke's end, so its first dab lands
                // one step past that point rather than on it.
                PaintSegment(connectFrom, pos);
                strokePainting = true;
                lastPaintScreen = pos;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(pos))
            {
                strokePainting = true;
                lastPaintScreen = pos;
                LockCamera(true);
                RenderPainted();
            }
            // The shift anchor is set even when no dab landed, so a later shift-drag still
            // axis-locks to where the press began.
            if (shiftStroke != null) shiftStroke.BeginStroke(pos);
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (paintOff)
            {
                // Camera began navigating mid-stroke - end the stroke cleanly
                CommitPaint();
                LockCamera(false);
                return;
            }

            // Dabs are spaced from the previous frame's position, so drag speed changes the dab
            // count, not the coverage.
            PaintSegment(lastPaintScreen, pos);
            lastPaintScreen = pos;
            RenderPainted();
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // The release frame paints the last segment before committing, so the stroke reaches
            // the release point.
            PaintSegment(lastPaintScreen, pos);
            lastPaintScreen = pos;
            CommitPaint();
            LockCamera(false);
        }
    }

    /// <summary>
    /// Disabling behaves like switching the tool off, so temporary render textures are not leaked.
    /// </summary>
    private void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
        ReleaseSnapshots();
    }

    // Interpolate the pointer across the frame so a fast drag never leaves gaps between dabs
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        // Spacing is half the brush's screen radius, never under 6 px. Example: radius 32 px gives
        // a 16 px step, so a 100 px drag gives ceil(100/16) = 7 dabs. The 1024 cap bounds the cost
        // of one huge jump.
        float step = Mathf.Max(6f, lastRadiusPx * 0.5f);
        int segments = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(from, to) / Mathf.Max(0.5f, step)), 1, 1024);
        // Starts at i = 1, so the start point, already painted, is not painted again.
        for (int i = 1; i <= segments; i++)
            ProjectPaintAt(Vector2.Lerp(from, to, i / (float)segments));
    }

    // Project one dab: blur-project the snapshot through the clicked pixel onto the active layer's RT
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);

        RaycastHit hit;
        bool hitSomething = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!hitSomething) return false;

        // Need a real triangle to find the target submesh
        if (hit.triangleIndex < 0 || hit.collider == null) return false;

        // block blur off-evidence surfaces (same continuity gate as the projection stamp)
        if (!StrokeDepthLock.Gate(depthLock, hit.point, brushSettings != null ? brushSettings.radius : 0.5f))
            return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh hitMesh = GetHitMesh(hit);
        if (hitMesh == null) return false;

        int submesh = SubMeshFromTriangle(hitMesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return false;

        // Only the active layer is written; other layers stay as they are.
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) return false;

        RenderTexture src = SourceSnapshot(pm, rt);
        if (src == null) return false;

        if (!EnsureProjectMaterial()) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        // Stored here so PaintSegment spaces the next frame's dabs by the size seen on screen.
        lastRadiusPx = radiusPx;

        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vr = viewCamera.pixelRect;
        // Clamped to 1 so the texel size never divides by zero.
        float texW = Mathf.Max(1, rt.width);
        float texH = Mathf.Max(1, rt.height);

        projectMaterial.SetTexture("_MainTex", src);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vr.x, vr.y, vr.width, vr.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_BlurRadius", BlurTexels());
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        // Camera forward (world) for the backface angle gate in the blur shader
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        // Clamped because pm.SubMesh may exceed the collider mesh's submesh count. The submesh
        // that is drawn comes from the manager, not from the hit triangle.
        int colliderSubmesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, hitMesh.subMeshCount - 1));

        RenderTexture prev = RenderTexture.active;
        // DrawMeshNow renders into the active target; the previous one is restored afterward so
        // other rendering is left as it was.
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(hitMesh, hit.collider.transform.localToWorldMatrix, colliderSubmesh);
        RenderTexture.active = prev;

        // Keep draw mips coherent
        if (rt.useMipMap) rt.GenerateMips();

        paintedPms.Add(pm);
        return true;
    }

    // Return a stable source copy of this layer's paint - copied once per manager per frame so the dabs of one frame don't blur their own output
    private RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        bool has = snapshots.TryGetValue(pm, out RenderTexture src) && src != null;
        bool haveThisFrame = has && snapshotFrame.TryGetValue(pm, out int frame) && frame == Time.frameCount;
        if (haveThisFrame) return src;

        if (!has || src.width != rt.width || src.height != rt.height)
        {
            // Temporary textures go back to Unity's pool, not Destroy, because they came from
            // GetTemporary.
            if (has) RenderTexture.ReleaseTemporary(src);
            src = RenderTexture.GetTemporary(rt.descriptor);
            // Clamp, so blur taps near the texture border do not wrap to the other side.
            src.wrapMode = TextureWrapMode.Clamp;
            snapshots[pm] = src;
        }

        RenderTexture prevActive = RenderTexture.active;
        Graphics.Blit(rt, src);
        RenderTexture.active = prevActive;
        // keep the snapshot's mips coherent
        if (src.useMipMap) src.GenerateMips();
        snapshotFrame[pm] = Time.frameCount;
        return src;
    }

    private void ReleaseSnapshots()
    {
        foreach (var kvp in snapshots)
            if (kvp.Value != null) RenderTexture.ReleaseTemporary(kvp.Value);
        snapshots.Clear();
        snapshotFrame.Clear();
    }

    // ----------------------------------------------------------------- sizing

    private float BlurTexels()
    {
        // Map 0..1 blur amount to the texel radius
        return Mathf.Lerp(minBlurTexels, maxBlurTexels, Mathf.Clamp01(blurAmount));
    }

    // Map blur falloff to shader hardness (falloff 0 = hard edge, falloff 1 = feathered)
    private float HardnessFromFalloff()
    {
        // Falloff 0.5 gives a hardness of 0.515.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(blurFalloff));
    }

    // Stroke strength (settings.opacity) scales every projected dab; 1.0 = full blend under the brush
    private float PaintOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    // Brush world radius to screen pixels for the projection shader
    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        float wr = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * wr);
        // At least 4 px, so a distant or tiny brush still covers some pixels. Measured along
        // camera-right, so it is the same on any surface tilt.
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    // ----------------------------------------------------------- GPU + commit

    private void RenderPainted()
    {
        // Live texture updates while painting (seam fix runs once in CommitPaint)
        foreach (var pm in paintedPms)
            if (pm != null && pm.Initialized) pm.Render();
    }

    private void CommitPaint()
    {
        // Seam-fix at release, not per-frame - same as the other brushes
        bool autoSeam = AutoSeamFixEnabled();

        foreach (var pm in paintedPms)
        {
            // The null check is inside the loop, so with no layerManager nothing is committed but
            // the set is still cleared.
            if (layerManager == null || pm == null) continue;
            if (autoSeam)
            {
                RenderTexture target = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh seamMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (target != null && seamMesh != null)
                    PaintIn3D.CwDilate.Dilate(target, seamMesh, 0, UserPreferences.GetSeamFixSize());
            }
            // Commit the active layer for this manager
            layerManager.CommitActiveLayer(pm);
        }

        if (shiftStroke != null)
        {
            // A stroke with no dabs leaves no anchor, so shift-connect can't link to it.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }

        paintedPms.Clear();
        strokePainting = false;
        // Snapshots are freed when the stroke ends, not kept between strokes.
        ReleaseSnapshots();
    }

    // Auto Seam Fix runs once at commit - the seam-fix brush's checkbox wins, the user preference otherwise
    private bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    // Lock / unlock camera rotation for the duration of a projection stroke
    private void LockCamera(bool on)
    {
        // A repeat lock or unlock does nothing, so orbitCamera.blockInput is written only when the
        // state changes.
        if (on == cameraLocked) return;

        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    // ----------------------------------------------------------- helpers

    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;

        Shader shader = Shader.Find("Hidden/SMP/BlurBrushProject");
        if (shader == null)
        {
            Debug.LogError("[BlurBrushController] Shader 'Hidden/SMP/BlurBrushProject' not found. Add Assets/Resources/Shaders/BlurBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }

        projectMaterial = new Material(shader);
        // Kept out of the scene and saves; OnDestroy destroys it by hand.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;

        // Input has its origin at the bottom left while panels use the top left, so Y is flipped
        // before converting.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement pick = panel.Pick(panelPos);
        // Any element hit, even a root container, counts as UI.
        return pick != null;
    }

    // Resolve the PaintManager that owns the hit submesh, falling back to the first one on the object.
    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;

        PaintManager firstOnObject = null;
        PaintManager exact = null;
        // An exact submesh match wins and ends the search; otherwise the first ready manager on
        // the same object is used.
        foreach (var pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
            if (pm.SubMesh == submesh) { exact = pm; break; }
            if (firstOnObject == null) firstOnObject = pm;
        }

        PaintManager target = exact != null ? exact : firstOnObject;
        // Skip managers that are blocked from painting
        if (paintEngine.IsPaintBlocked(target)) return null;
        return target;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;

        MeshCollider mc = hit.collider as MeshCollider;
        // Shapes are tried in order: collider mesh, then MeshFilter, then SkinnedMeshRenderer's
        // bind-pose shared mesh.
        if (mc != null && mc.sharedMesh != null) return mc.sharedMesh;

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;

        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;

        return null;
    }

    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        // Triangle n starts at index 3n in the mesh index buffer. An index outside every submesh
        // range maps to submesh 0.
        int first = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            var desc = mesh.GetSubMesh(i);
            if (first >= desc.indexStart && first < desc.indexStart + desc.indexCount)
                return i;
        }
        return 0;
    }

    private void OnDestroy()
    {
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
