/*
 * Sharpens painted layers along a pointer stroke. Each stroke point is raycast onto the paint
 * mesh, and the hit mesh is redrawn into the active layer's render texture with a projection
 * shader that reads a snapshot of that texture. Update runs the stroke: a press starts it (or
 * draws a connecting segment from a shift anchor), a drag adds interpolated segments, and a
 * release or any guard condition ends it through CommitPaint. The PaintManagers a stroke touches
 * are collected in paintedPms and re-rendered after each step. Snapshots last from a manager's
 * first touch until CommitPaint, SetActive(false), OnDisable or OnDestroy releases them, and the
 * orbit camera's input stays blocked while a stroke is in progress.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using PaintIn3D;
using XDPaint;
using UnityEngine.UIElements;

public class SharpenBrushController : MonoBehaviour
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
    public StrokeDepthLock depthLock;

    public float sharpenAmount = 0.5f;   // 0..1
    public float sharpenFalloff = 0.5f;   // 0..1
    /// <summary>
    /// Upper bound for the shader's _Amount. StrengthFromAmount multiplies the clamped
    /// sharpenAmount by it, so the defaults give 0.5 × 2.5 = 1.25.
    /// </summary>
    public float maxStrength = 2.5f;
    /// <summary>
    /// Sent as _DetailRadius with a floor of 1 texel.
    /// </summary>
    public float detailRadiusTexels = 1.5f;

    public bool sharpenActive;

    private Material projectMaterial;

    /// <summary>
    /// Holds one temporary texture per PaintManager, copied from the layer at the stroke's first
    /// touch. Every dab in the stroke samples this copy, so it reads the layer's pre-stroke pixels
    /// rather than the output of earlier dabs.
    /// </summary>
    private readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();

    /// <summary>
    /// True from a press whose first dab landed until CommitPaint. Drag and release handling in
    /// Update is gated on it.
    /// </summary>
    private bool strokePainting;
    /// <summary>
    /// Mirrors the value last written to orbitCamera.blockInput, so LockCamera writes only on a
    /// change.
    /// </summary>
    private bool cameraLocked;
    /// <summary>
    /// The last painted point, possibly shift-constrained. The next segment starts here, and
    /// CommitPaint reports it as the stroke end.
    /// </summary>
    private Vector2 lastPaintScreen;
    /// <summary>
    /// The radius from the most recent dab, used by PaintSegment for spacing. It stays 32 until the
    /// first dab.
    /// </summary>
    private float lastRadiusPx = 32f;

    /// <summary>
    /// Managers written during the current stroke. They are rendered after each step, then
    /// committed and cleared in CommitPaint.
    /// </summary>
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    /// <summary>
    /// Also mirrors the flag into the input blocker. Turning the brush off commits any open stroke
    /// before the snapshots are released.
    /// </summary>
    public void SetActive(bool on)
    {
        sharpenActive = on;
        if (paintInputBlocker != null)
            paintInputBlocker.sharpenBrushActive = on;

        if (!on)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    private void Update()
    {
        if (!sharpenActive) return;

        // Dormant tools or leaving the painting state end the stroke through CommitPaint, so work
        // already painted is kept, not discarded.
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

        Vector2 rawPos = PointerInput.Position();
        // Painting uses the constrained point, while the magic-area and UI tests below use the raw
        // pointer position.
        Vector2 curPos = shiftStroke != null ? shiftStroke.Constrain(rawPos) : rawPos;

        // Any orbit-camera navigation blocks a new stroke from starting and ends one that is
        // already in progress.
        bool cameraNavGuard = orbitCamera != null
                              && (orbitCamera.isRotating
                                  || orbitCamera.isRecentering
                                  || orbitCamera.paintSuppressedByNav);

        bool inMagicArea = orbitCamera != null && orbitCamera.IsInMagicArea(rawPos);

        if (PointerInput.WasPressedThisFrame() && !cameraNavGuard && !inMagicArea && !IsPointerOverUI(rawPos))
        {
            Vector2 anchor;
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out anchor))
            {
                // Shift-constrained click resumed a shape: draw the
                // connecting segment from the previous endpoint.
                PaintSegment(anchor, curPos);
                strokePainting = true;
                lastPaintScreen = curPos;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(curPos))
            {
                strokePainting = true;
                lastPaintScreen = curPos;
                LockCamera(true);
                RenderPainted();
            }

            // Runs on every accepted press, whether or not painting started.
            if (shiftStroke != null) shiftStroke.BeginStroke(curPos);
            return;
        }

        if (PointerInput.IsPressed() && strokePainting)
        {
            // Navigating mid-drag commits what has been painted so far. Further drag input is
            // ignored until a new press.
            if (cameraNavGuard)
            {
                CommitPaint();
                LockCamera(false);
                return;
            }

            // PaintSegment skips its start point, so the previous endpoint is not stamped twice.
            PaintSegment(lastPaintScreen, curPos);
            lastPaintScreen = curPos;
            RenderPainted();
            return;
        }

        if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // The release point gets its final segment before the commit.
            PaintSegment(lastPaintScreen, curPos);
            lastPaintScreen = curPos;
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

    /// <summary>
    /// Dab spacing is max(6, radius/2) pixels. For a 32 px radius over 50 px that gives step 16 and
    /// ceil(3.125) = 4 dabs at t = 0.25, 0.5, 0.75 and 1. Zero distance still stamps once at `to`,
    /// and a segment is capped at 1024 dabs.
    /// </summary>
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        float step = Mathf.Max(0.5f, Mathf.Max(6f, lastRadiusPx * 0.5f));
        float dist = Vector2.Distance(from, to);
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / step), 1, 1024);
        for (int i = 1; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, (float)i / steps);
            ProjectPaintAt(p);
        }
    }

    /// <summary>
    /// Projects one screen point onto the mesh, samples that layer's source
    /// snapshot and draws the sharpened color into the active layer RT.
    /// Only the snapshot is read, never the RT being written.
    /// </summary>
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        // Uses PaintEngine's raycast when one is assigned; otherwise it does a physics raycast
        // with the same mask.
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit) return false;
        // Unity reports triangleIndex as -1 when the hit collider is not a MeshCollider, so such
        // hits are skipped.
        if (hit.triangleIndex < 0 || hit.collider == null) return false;

        // Shared stroke depth lock: points outside the stroke's locked
        // depth are rejected.
        if (!StrokeDepthLock.Gate(depthLock, hit.point,
                brushSettings != null ? brushSettings.radius : 0.5f))
            return false;

        GameObject hitGo = hit.collider.gameObject;
        Mesh mesh = GetHitMesh(hit);
        if (mesh == null) return false;

        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null) return false;

        RenderTexture targetRT = layerManager.GetActiveLayerRenderTexture(pm);
        if (targetRT == null) return false;

        RenderTexture source = SourceSnapshot(pm, targetRT);
        if (source == null) return false;

        if (!EnsureProjectMaterial()) return false;

        float radiusPx = ScreenRadiusPx(hit.point);
        // Remembered so the next PaintSegment spaces its dabs for this size.
        lastRadiusPx = radiusPx;

        // The brush position and radius are in screen pixels, so the camera's view-projection and
        // pixel rect are sent alongside them.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect view = viewCamera.pixelRect;
        // The floor of 1 keeps the reciprocal texel size finite for a zero-sized texture.
        float texW = Mathf.Max(1, targetRT.width);
        float texH = Mathf.Max(1, targetRT.height);

        projectMaterial.SetTexture("_MainTex", source);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(view.x, view.y, view.width, view.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetFloat("_Amount", StrengthFromAmount());
        projectMaterial.SetFloat("_DetailRadius", Mathf.Max(1f, detailRadiusTexels));
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);

        // Clamps the manager's submesh into the mesh's range. SubMesh 3 on a mesh with 2 submeshes
        // draws submesh 1.
        int passSubMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, mesh.subMeshCount - 1));

        // Draws with pass 0 straight into the layer texture, then restores whatever render target
        // was active before.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = targetRT;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, hitGo.transform.localToWorldMatrix, passSubMesh);
        RenderTexture.active = prev;
        // Regenerates mips so the lower levels match the newly written pixels.
        if (targetRT.useMipMap) targetRT.GenerateMips();
        // Recorded so RenderPainted and CommitPaint reach this manager.
        paintedPms.Add(pm);
        return true;
    }

    /// <summary>
    /// Returns this PaintManager's source snapshot, creating it on first
    /// touch per stroke (a copy of the RT as it exists at that point).
    /// A cached snapshot is reused while its dimensions match the live RT.
    /// </summary>
    private RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        RenderTexture existing;
        bool has = snapshots.TryGetValue(pm, out existing) && existing != null;
        // The cached copy is reused only while its size matches. After a resize it is released and
        // recopied from the current pixels.
        if (has && existing.width == rt.width && existing.height == rt.height)
            return existing;
        if (has) RenderTexture.ReleaseTemporary(existing);

        existing = RenderTexture.GetTemporary(rt.descriptor);
        snapshots[pm] = existing;
        RenderTexture prevActive = RenderTexture.active;
        // Blit changes the active render target, so the previous one is restored afterwards.
        Graphics.Blit(rt, existing);
        RenderTexture.active = prevActive;
        if (existing.useMipMap) existing.GenerateMips();
        return existing;
    }

    private void ReleaseSnapshots()
    {
        foreach (var kv in snapshots)
        {
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        }
        snapshots.Clear();
    }

    private float StrengthFromAmount()
    {
        return Mathf.Clamp01(sharpenAmount) * Mathf.Max(0f, maxStrength);
    }

    private float HardnessFromFalloff()
    {
        // Falloff 0 gives hardness 0.98, falloff 1 gives 0.05, and the default 0.5 gives 0.515.
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(sharpenFalloff));
    }

    private float PaintOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    /// <summary>
    /// Screen-space brush radius in pixels at the projected hit point (world
    /// brush radius through the painting camera, with a 4px floor).
    /// </summary>
    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        // Projects the hit point and a point worldR along the camera's right axis, then measures
        // their screen distance. If the offset lands 20 px away the radius is 20; anything under 4
        // px becomes 4.
        float worldR = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 n = hitPoint + viewCamera.transform.right * worldR;
        Vector3 nSc = viewCamera.WorldToScreenPoint(n);
        return Mathf.Max(4f, Vector2.Distance((Vector2)center, (Vector2)nSc));
    }

    /// <summary>
    /// Skips managers that were destroyed or are not initialized.
    /// </summary>
    private void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            if (pm == null) continue;
            if (!pm.Initialized) continue;
            pm.Render();
        }
    }

    /// <summary>
    /// Stroke-end commit: optionally seam-fix dilates each painted layer,
    /// commits it, then ends the shift stroke and releases the snapshots.
    /// </summary>
    private void CommitPaint()
    {
        // Read once, so every manager in the stroke gets the same seam-fix choice.
        bool autoSeamFix = AutoSeamFixEnabled();

        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;

            if (autoSeamFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                    CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
            }

            layerManager.CommitActiveLayer(pm);
        }

        if (shiftStroke != null)
        {
            // The shift modifier records an endpoint only if something was painted; otherwise the
            // stroke is cancelled.
            if (paintedPms.Count > 0) shiftStroke.NoteStrokeEnd(lastPaintScreen);
            else shiftStroke.CancelStroke();
        }

        paintedPms.Clear();
        strokePainting = false;
        // Releasing here makes the next stroke take fresh copies that include this stroke's
        // result.
        ReleaseSnapshots();
    }

    private bool AutoSeamFixEnabled()
    {
        // The seam-fix brush's own toggle takes precedence over the saved preference, whose
        // default is on.
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    private void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    /// <summary>
    /// Built lazily once and reused. HideAndDontSave keeps it out of the hierarchy and out of saved
    /// scenes, and OnDestroy destroys it. If the shader is missing, every dab returns false.
    /// </summary>
    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader shader = Shader.Find("Hidden/SMP/SharpenBrushProject");
        if (shader == null)
        {
            Debug.LogError("[SharpenBrushController] Shader 'Hidden/SMP/SharpenBrushProject' not found. "
                         + "Add Assets/Resources/Shaders/SharpenBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(shader);
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel pnl = uiDocument.rootVisualElement.panel;
        if (pnl == null) return false;
        // Screen positions have a bottom-left origin and the panel expects top-left, so y is
        // flipped before conversion. Any picked element counts as UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(pnl, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return pnl.Pick(panelPos) != null;
    }

    /// <summary>
    /// Among initialized managers on the hit object, an exact submesh match wins; otherwise the
    /// first one found is used. A result that PaintEngine blocks yields null.
    /// </summary>
    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;
        PaintManager fallback = null, exact = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo) continue;
            if (pm.SubMesh == submesh) { exact = pm; break; }
            if (fallback == null) fallback = pm;
        }
        if (exact == null) exact = fallback;
        return paintEngine.IsPaintBlocked(exact) ? null : exact;
    }

    /// <summary>
    /// Looks for a mesh in order: the MeshCollider's mesh, then a MeshFilter, then a
    /// SkinnedMeshRenderer on the collider's object.
    /// </summary>
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        var mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null) return mc.sharedMesh;
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        var sk = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (sk != null && sk.sharedMesh != null) return sk.sharedMesh;
        return null;
    }

    /// <summary>
    /// Triangle index × 3 gives the triangle's first index position, and the submesh whose index
    /// range contains it is returned. If submesh 1 starts at index 300, triangle 120 maps to 360
    /// and returns 1. The fallback is 0.
    /// </summary>
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        int id = triangleIndex * 3;
        for (int j = 0; j < mesh.subMeshCount; ++j)
        {
            SubMeshDescriptor sm = mesh.GetSubMesh(j);
            if (id >= sm.indexStart && id < sm.indexStart + sm.indexCount)
                return j;
        }
        return 0;
    }

    private void OnDestroy()
    {
        ReleaseSnapshots();
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
