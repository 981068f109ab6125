using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UIElements;
using XDPaint;

/// Projection smudge / liquify brush.
///
/// No initial color at stroke start. Each projected stamp paints the texels
/// under the cursor by sampling from a snapshot of the layer, offset along
/// the cursor's travel and blended back toward the texel's own color.
/// Pull magnitude scales with cursor travel so motion blurs colors onto
/// surfaces; short taps don't smear.
///
/// Self-contained sibling of TextureCloneBrushController: full-screen
/// derivative raycast, camera lock, strokes committed via CwDilate (never
/// MergeDilate), paint-manager resolution copied from the clone controller.
public class SmudgeBrushController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings; // radius source (shared with paint tools)
    public DecalBrushController seamFixBrush; // same auto-seam-fix source as paint
    public ShiftStrokeModifier shiftStroke; // Shift-ruler: line-locks the stroke while Shift is held
    public StrokeDepthLock depthLock;   // back-surface guard (per-stroke depth lock)

    // 0..1 blend toward the pulled neighbour (0=no smudge, 1=full pull).
    public float smudgeStrength = 0.5f;
    // 0..1 soft (blends many texels) .. hard (few texels).
    public float smudgeFalloff = 0.5f;
    // Safety clamp: max stream distance per stamp as UV fraction.
    public float maxPullUvFraction = 0.15f;

    // True while the smudge tool is selected. Smudge is an in-place stroke on
    // the active layer; each touched paint manager's layer is snapshotted so
    // stamps read from a frozen copy instead of their own output.
    public bool smudgeActive;

    Material projectMaterial;
    /// <summary>
    /// One snapshot per paint manager, keyed so strokes crossing several objects or submeshes read
    /// each layer's own frozen copy.
    /// </summary>
    readonly Dictionary<PaintManager, RenderTexture> snapshots = new Dictionary<PaintManager, RenderTexture>();
    /// <summary>
    /// Frame number of each snapshot's last blit; refreshed at most once per frame.
    /// </summary>
    readonly Dictionary<PaintManager, int> snapshotFrame = new Dictionary<PaintManager, int>();
    /// <summary>
    /// Managers stamped during the current stroke; re-rendered each frame and committed when the
    /// stroke ends.
    /// </summary>
    readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    bool strokePainting;
    bool cameraLocked;
    Vector2 lastPaintScreen;
    /// <summary>
    /// Pull vectors are measured from this point, so each stamp in a segment pulls by its distance
    /// along the segment.
    /// </summary>
    Vector2 frameStartScreen;   // stamp origin for the current mouse-sample segment
    /// <summary>
    /// Remembered between stamps so PaintSegment can size its step before the next raycast.
    /// </summary>
    float lastRadiusPx = 32f;   // projected on-screen radius, px (falloff use)

    public void SetActive(bool on)
    {
        smudgeActive = on;
        if (paintInputBlocker != null)
        {
            paintInputBlocker.smudgeToolActive = on;
        }

        if (!on)
        {
            if (strokePainting)
            {
                // Deactivating mid-stroke commits what was painted so it is not left uncommitted.
                CommitPaint();
            }

            LockCamera(false);
            ReleaseSnapshots();
        }
    }

    void Update()
    {
        if (!smudgeActive)
        {
            return;
        }

        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            if (strokePainting)
            {
                CommitPaint();
            }

            LockCamera(false);
            return;
        }

        // Leaving the painting state ends any stroke and frees the camera so navigation works
        // again.
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting
            || paintEngine == null || layerManager == null)
        {
            if (strokePainting)
            {
                CommitPaint();
            }

            LockCamera(false);
            return;
        }

        if (viewCamera == null)
        {
            viewCamera = Camera.main;
        }

        if (viewCamera == null)
        {
            return;
        }

        if (!PointerInput.HasDevice())
        {
            return;
        }

        Vector2 mouse = PointerInput.Position();

        // Shift-ruler constrain: while Shift is held the stroke runs straight
        // between tap anchors (follows the anchor's depth surface). Stroke
        // start consumes a pending anchor → line-segment stroke.
        Vector2 stampMouse = shiftStroke != null ? shiftStroke.Constrain(mouse) : mouse;

        bool navBusy = orbitCamera != null
            && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        // Button-call menus (right-click pie / ring) own the drag while in flight.
        bool callActive = orbitCamera != null && orbitCamera.IsInMagicArea(mouse);

        // A stroke starts only on a fresh press not taken by navigation, a camera menu or the UI.
        if (PointerInput.WasPressedThisFrame() && !navBusy && !callActive && !IsPointerOverUI(mouse))
        {
            if (shiftStroke != null && shiftStroke.TakeConnectAnchor(out Vector2 anchor))
            {
                // Line from the anchor tap to the current position on its
                // depth surface; anchor doubles as the pull origin.
                frameStartScreen = anchor;
                // With an anchor, the first segment is painted from the anchor, so the line is
                // stamped even though this is the first frame of the press.
                PaintSegment(anchor, stampMouse);
                strokePainting = true;
                lastPaintScreen = stampMouse;
                LockCamera(true);
                RenderPainted();
            }
            else if (ProjectPaintAt(stampMouse, Vector2.zero))
            {
                // First stamp has no pull: texel's own color.
                strokePainting = true;
                lastPaintScreen = stampMouse;
                LockCamera(true);
                RenderPainted();
            }
            // Arm a pending anchor only — it becomes this run's first
            // anchor when the stroke ends.
            if (shiftStroke != null)
            {
                shiftStroke.BeginStroke(stampMouse);
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            // Navigation starting mid-drag ends the stroke instead of smearing while the camera
            // moves.
            if (navBusy)
            {
                CommitPaint();
                LockCamera(false);
            }
            else
            {
                frameStartScreen = lastPaintScreen;
                PaintSegment(lastPaintScreen, stampMouse);
                lastPaintScreen = stampMouse;
                RenderPainted();
            }
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // Close any gap since the last mouse sample.
            frameStartScreen = lastPaintScreen;
            PaintSegment(lastPaintScreen, stampMouse);
            lastPaintScreen = stampMouse;
            CommitPaint();
            LockCamera(false);
        }
    }

    void OnDisable()
    {
        if (strokePainting)
        {
            CommitPaint();
        }

        LockCamera(false);
        ReleaseSnapshots();
    }

    void PaintSegment(Vector2 from, Vector2 to)
    {
        // Dense stepping so continuous pull vectors land between fast mouse
        // samples: interpolate, each stamp pulling from the sub-position.
        float step = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float dist = Vector2.Distance(from, to);
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / Mathf.Max(0.5f, step)), 1, 1024);
        for (int s = 1; s <= steps; s++)
        {
            Vector2 p = Vector2.Lerp(from, to, (float)s / steps);
            // Each sub-stamp pulls by its offset from the segment start, so pull grows along the
            // segment.
            ProjectPaintAt(p, p - frameStartScreen);
        }
    }

    /// One projected stamp: sample center + pulled neighbour from the frozen
    /// snapshot, blend toward the pull, draw under the surface hit.
    bool ProjectPaintAt(Vector2 screenPos, Vector2 pullVec)
    {
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        RaycastHit hit;
        if (!(paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
        {
            return false;
        }

        if (hit.triangleIndex < 0 || hit.collider == null)
        {
            return false;
        }

        // The depth lock rejects hits that jump to a different surface depth during the stroke.
        if (!StrokeDepthLock.Gate(depthLock, hit.point, brushSettings != null ? brushSettings.radius : 0.5f))
        {
            return false;
        }

        GameObject hitGo = hit.collider.gameObject;
        Mesh hitMesh = GetHitMesh(hit);
        if (hitMesh == null)
        {
            return false;
        }

        int submesh = SubMeshFromTriangle(hitMesh, hit.triangleIndex);
        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null)
        {
            return false;
        }

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null)
        {
            return false;
        }

        float screenRadius = ScreenRadiusPx(hit.point);
        lastRadiusPx = screenRadius;

        // Pull distance scales with cursor travel, capped at the brush radius.
        float mag = pullVec.magnitude;
        // Pulls under half a pixel are treated as no motion: returns true so the stroke can start,
        // but nothing is drawn.
        if (mag < 0.5f)
        {
            return true; // no motion yet
        }

        // The pull is scaled down to the brush radius. Example: 60 px pull with a 20 px radius
        // becomes 20 px in the same direction.
        if (mag > screenRadius)
        {
            pullVec *= screenRadius / mag;
        }

        // Stamps read from the snapshot, never the target, so a stamp does not sample its own
        // output.
        RenderTexture snapRt = SourceSnapshot(pm, rt);
        if (snapRt == null)
        {
            return false;
        }

        if (!EnsureProjectMaterial())
        {
            return false;
        }

        Matrix4x4 vp = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect px = viewCamera.pixelRect;
        float texW = Mathf.Max(1, rt.width);
        float texH = Mathf.Max(1, rt.height);

        projectMaterial.SetTexture("_MainTex", snapRt);
        projectMaterial.SetVector("_TexelSize", new Vector4(1f / texW, 1f / texH, texW, texH));
        projectMaterial.SetMatrix("_CamVP", vp);
        projectMaterial.SetVector("_ViewportRect", new Vector4(px.x, px.y, px.width, px.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", screenRadius);
        projectMaterial.SetFloat("_BrushHardness", HardnessFromFalloff());
        projectMaterial.SetVector("_SmudgeDir", new Vector4(pullVec.x, pullVec.y, 0f, 0f));
        projectMaterial.SetFloat("_Strength", Mathf.Clamp01(smudgeStrength));
        projectMaterial.SetFloat("_MaxPullUv", Mathf.Max(0.001f, maxPullUvFraction));
        projectMaterial.SetVector("_CamForward", (Vector4)viewCamera.transform.forward);

        // The mesh is drawn with the manager's submesh, clamped into the mesh's range.
        int renderSubMesh = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, hitMesh.subMeshCount - 1));
        // The previous active target is restored after the draw so other rendering is unaffected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(hitMesh, hit.collider.transform.localToWorldMatrix, renderSubMesh);
        RenderTexture.active = prev;

        // Keep the mip chain in sync with the painted texture.
        if (rt.useMipMap)
        {
            rt.GenerateMips();
        }

        paintedPms.Add(pm);
        return true;
    }

    RenderTexture SourceSnapshot(PaintManager pm, RenderTexture rt)
    {
        snapshots.TryGetValue(pm, out RenderTexture snap);
        // The key can exist with a destroyed texture; that case is treated as missing and
        // reallocated.
        bool exists = snapshots.TryGetValue(pm, out _) && snap != null;

        // One blit per manager per frame: later samples this frame (fast
        // drags) read the same frame-start snapshot instead of re-blitting.
        if (exists && snapshotFrame.TryGetValue(pm, out int frame) && frame == Time.frameCount)
        {
            return snap;
        }

        // A size change of the layer reallocates the snapshot so blit and sampling match the
        // target.
        if (!exists || snap.width != rt.width || snap.height != rt.height)
        {
            if (exists)
            {
                RenderTexture.ReleaseTemporary(snap);
            }

            snap = RenderTexture.GetTemporary(rt.descriptor);
            snapshots[pm] = snap;
        }

        RenderTexture prevActive = RenderTexture.active;
        Graphics.Blit(rt, snap);
        RenderTexture.active = prevActive;
        if (snap.useMipMap)
        {
            snap.GenerateMips();
        }

        snapshotFrame[pm] = Time.frameCount;
        return snap;
    }

    void ReleaseSnapshots()
    {
        foreach (RenderTexture rt in snapshots.Values)
        {
            if (rt != null)
            {
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        snapshots.Clear();
        snapshotFrame.Clear();
    }

    float HardnessFromFalloff()
    {
        // 0 = soft (blends many texels) .. 1 = hard (few texels).
        return Mathf.Lerp(0.98f, 0.05f, Mathf.Clamp01(smudgeFalloff));
    }

    /// Projected disc width in px (radius along screen-right is not a circle
    /// at grazing angles; right is the safe approximation for the falloff).
    float ScreenRadiusPx(Vector3 hitPoint)
    {
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 center = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * r);
        // The radius is kept at least 4 px so tiny or distant brushes still cover texels.
        return Mathf.Max(4f, Vector2.Distance(center, edge));
    }

    void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            if (pm != null && pm.Initialized)
            {
                pm.Render();
            }
        }
    }

    void CommitPaint()
    {
        // Read once so every manager in this stroke is treated the same.
        bool autoSeamFix = AutoSeamFixEnabled();

        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null)
            {
                continue;
            }

            if (autoSeamFix)
            {
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                {
                    // CwDilate (PaintIn3D shader, submesh 0) —
                    // MergeDilate is union-only and misfires on blended output.
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
                }
            }

            layerManager.CommitActiveLayer(pm);
        }

        if (shiftStroke != null)
        {
            if (paintedPms.Count > 0)
            {
                // Only strokes that stamped something hand their end point to the ruler as an
                // anchor.
                shiftStroke.NoteStrokeEnd(lastPaintScreen); // pending anchor → this run's first
            }
            else
            {
                shiftStroke.CancelStroke(); // never stamped — drop the pending anchor
            }
        }

        paintedPms.Clear();
        strokePainting = false;
        // Snapshots are freed per stroke so the next stroke snapshots the newly committed layer.
        ReleaseSnapshots();
    }

    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null)
        {
            return seamFixBrush.autoSeamFix;
        }

        return UserPreferences.GetAutoSeamFix(true);
    }

    void LockCamera(bool on)
    {
        // Only transitions are applied, so repeated unlock calls each frame do not override
        // another owner of blockInput.
        if (on == cameraLocked)
        {
            return;
        }

        cameraLocked = on;
        if (orbitCamera != null)
        {
            orbitCamera.blockInput = on;
        }
    }

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null)
        {
            return true;
        }

        Shader shader = Shader.Find("Hidden/SMP/SmudgeBrushProject");
        if (shader == null)
        {
            Debug.LogError("[SmudgeBrushController] Shader 'Hidden/SMP/SmudgeBrushProject' not found. Add Assets/Resources/Shaders/SmudgeBrushProject.shader to the build (Always Included Shaders).");
            return false;
        }

        projectMaterial = new Material(shader);
        // HideAndDontSave keeps the runtime material out of the scene; OnDestroy destroys it
        // explicitly.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null)
        {
            return false;
        }

        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null)
        {
            return false;
        }

        // UI Toolkit's panel space has Y downward, so screen Y is flipped before picking.
        Vector2 uiPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(uiPos) != null;
    }

    /// Copied from TextureCloneBrushController: exact submesh match first,
    /// then any manager, never a blocked layer.
    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null)
        {
            return null;
        }

        PaintManager fallback = null;
        PaintManager matched = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized || pm.gameObject != hitGo)
            {
                continue;
            }

            // An exact submesh match wins at once; otherwise the first initialized manager on the
            // same object is used.
            if (pm.SubMesh == submesh)
            {
                matched = pm;
                break;
            }

            if (fallback == null)
            {
                fallback = pm;
            }
        }

        if (matched == null)
        {
            matched = fallback;
        }

        // A blocked result, including a null fallback as IsPaintBlocked treats it, stops the
        // stamp.
        if (paintEngine.IsPaintBlocked(matched))
        {
            return null;
        }

        return matched;
    }

    static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null)
        {
            return null;
        }

        if (hit.collider is MeshCollider meshCollider && meshCollider.sharedMesh != null)
        {
            return meshCollider.sharedMesh;
        }

        MeshFilter meshFilter = hit.collider.GetComponent<MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh != null)
        {
            return meshFilter.sharedMesh;
        }

        SkinnedMeshRenderer skinnedMeshRenderer = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (skinnedMeshRenderer != null && skinnedMeshRenderer.sharedMesh != null)
        {
            return skinnedMeshRenderer.sharedMesh;
        }

        return null;
    }

    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1)
        {
            return 0;
        }

        // Triangle index times three is its first index in the combined index buffer, found by
        // range across submeshes; out-of-range falls back to submesh 0.
        int firstIndex = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            UnityEngine.Rendering.SubMeshDescriptor sub = mesh.GetSubMesh(i);
            if (firstIndex >= sub.indexStart && firstIndex < sub.indexStart + sub.indexCount)
            {
                return i;
            }
        }

        return 0;
    }

    void OnDestroy()
    {
        ReleaseSnapshots();
        if (projectMaterial != null)
        {
            Destroy(projectMaterial);
        }
    }
}
