using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using XDPaint;
using XDPaint.Core.Layers;

/// <summary>
/// Rubber-stamp / Multiverse brush.
///
/// Projects a SOURCE onto the active layer of the paint manager under the cursor.  The
/// source is another layer, an extracted foreign image, or a captured reference view.
///
/// The source layer is held as a STABLE INSTANCE HANDLE (LayerManager.GetLayerHandle),
/// never a stack index, so it can be found again after the stack changes.
/// </summary>
public class MultiverseBrushController : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public OrbitCamera orbitCamera;
    public PaintInputBlocker paintInputBlocker;
    public UIDocument uiDocument;
    public DecalSettings brushSettings;

    /// <summary>The Decal brush.  Its auto seam-fix setting decides whether a finished
    /// stroke is dilated on commit.</summary>
    public DecalBrushController seamFixBrush;

    /// <summary>Occluder depth map: found on, or added to, this gameObject on demand.</summary>
    public MultiverseOccluderDepth occluder;

    /// <summary>Debug view of the occluder depth prepass; wired to the same occluder.</summary>
    public MultiverseOccluderDebugView occluderDebug;

    /// <summary>Mode flag, set through SetActive.</summary>
    public bool multiverseActive;

    /// <summary>Stable instance handle of the source layer (LayerManager.GetLayerHandle) -
    /// an opaque object, deliberately NOT a stack index.  Null when no source layer is
    /// chosen.</summary>
    public object sourceLayerHandle;

    /// <summary>Extracted source image.  Null = use the layer source.</summary>
    public Texture foreignSource;

    /// <summary>Correspondence map used in Mapped mode when the cache has none.</summary>
    public Texture correspondenceMap;

    public CorrespondenceMode mode = CorrespondenceMode.Identity;
    public MultiverseCorrCache corrCache;
    public ReferenceViewCapture viewCapture;

    public enum CorrespondenceMode { Identity, Mapped, Projected }

    private Material projectMaterial;
    private float lastRadiusPx = 32f;
    private bool occValid;
    private int occFrame = -1;

    /// <summary>Why the last dab did NOT draw, or a summary of the dab when it did.</summary>
    public string lastDabRefusal = "(no dab attempted yet)";

    public int dabsAttempted;
    public int dabsDrawn;

    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();

    // ---------------------------------------------------------------------
    // Source selection - called by the sidebar
    // ---------------------------------------------------------------------

    /// <summary>
    /// Pick another layer as the source by LIST INDEX (how the sidebar speaks - its
    /// rows are indices).  Stored as that layer's stable handle.
    /// </summary>
    public void SetSourceLayerIndex(int index)
    {
        if (layerManager == null) return;
        // Any negative index clears the source entirely.
        if (index < 0) { ClearSource(); return; }
        // This returns without clearing the source, so a previously chosen source stays in place.
        if (index == layerManager.GetActiveLayerIndex()) return; // the active layer cannot be its own source
        object handle = layerManager.GetLayerHandle(index);
        if (handle == null) return;
        sourceLayerHandle = handle;
        // Picking a layer always resets mode to Identity and drops any foreign image or map, so a
        // layer source never runs in Mapped or Projected mode.
        foreignSource = null;
        correspondenceMap = null;
        foreignSourceProblem = "";
        foreignSourceName = "";
        mode = CorrespondenceMode.Identity;
    }

    /// <summary>Use an extracted foreign image as the source.</summary>
    public void SetForeignSource(Texture tex, CorrespondenceMode m, string displayName)
    {
        if (tex == null) { ClearSource(); return; }
        sourceLayerHandle = null;
        foreignSource = tex;
        correspondenceMap = null;
        mode = m;
        foreignSourceName = displayName ?? "";
        foreignSourceProblem = "";
    }

    /// <summary>The projected view-match source: the captured reference view, sampled at
    /// stroke time (Mode.Projected).</summary>
    public void SetProjectedSource(string displayName)
    {
        // The projected source keeps no texture here; SourceTextureFor fetches the captured view
        // from viewCapture on each dab.
        sourceLayerHandle = null;
        foreignSource = null;
        correspondenceMap = null;
        mode = CorrespondenceMode.Projected;
        foreignSourceName = displayName ?? "";
        foreignSourceProblem = "";
    }

    /// <summary>Why a foreign or projected source cannot paint (shown in the status
    /// line), or "".</summary>
    public string foreignSourceProblem = "";
    public string foreignSourceName = "";

    public void ClearSource()
    {
        sourceLayerHandle = null;
        foreignSource = null;
        correspondenceMap = null;
        foreignSourceProblem = "";
        foreignSourceName = "";
        mode = CorrespondenceMode.Identity;
    }

    /// <summary>Current index of the source layer in the stack, or -1 if unresolvable.</summary>
    public int ResolveSourceIndex()
    {
        if (sourceLayerHandle == null || layerManager == null) return -1;
        // The handle is resolved to an index on every call, so the index follows the layer through
        // reorders and returns below 0 once the layer is gone.
        return layerManager.IndexOfLayer(sourceLayerHandle);
    }

    /// <summary>The source layer's name, for the sidebar ("" when unresolvable).</summary>
    public string SourceLayerName()
    {
        int idx = ResolveSourceIndex();
        if (idx < 0 || layerManager == null) return "";
        return layerManager.GetLayerName(idx);
    }

    public bool SourceIsActiveLayer()
    {
        int idx = ResolveSourceIndex();
        return idx >= 0 && layerManager != null && idx == layerManager.GetActiveLayerIndex();
    }

    /// <summary>True when a source is chosen and usable: a loaded reference for the
    /// projected source, an extracted foreign image, OR a source LAYER that exists and is
    /// not the active layer.</summary>
    public bool HasUsableSource()
    {
        // Projected mode is checked first. In that mode, neither foreignSource nor the source
        // layer is consulted.
        if (mode == CorrespondenceMode.Projected)
        {
            // Usable once a reference mesh is loaded.
            return viewCapture != null && viewCapture.loader != null && viewCapture.loader.HasReference();
        }
        if (foreignSource != null) return true;
        if (ResolveSourceIndex() < 0) return false;
        return !SourceIsActiveLayer();
    }

    /// <summary>Human reason painting is not possible (for the status line), or "".</summary>
    public string StandDownReason()
    {
        if (mode == CorrespondenceMode.Projected)
        {
            if (viewCapture == null || viewCapture.loader == null || !viewCapture.loader.HasReference())
                return "No reference mesh loaded";
            return foreignSourceProblem ?? "";
        }
        // A foreign image counts as usable as soon as it is set; only foreignSourceProblem can
        // stop it.
        if (foreignSource != null) return foreignSourceProblem ?? "";
        if (sourceLayerHandle == null) return "Pick a source layer";
        if (ResolveSourceIndex() < 0) return "Source layer was deleted - pick another";
        if (SourceIsActiveLayer()) return "Source is the active layer - pick another";
        return "";
    }

    // ---------------------------------------------------------------------
    // Mode lifecycle
    // ---------------------------------------------------------------------

    public void SetActive(bool on)
    {
        multiverseActive = on;
        if (paintInputBlocker != null)
            paintInputBlocker.multiverseBrushActive = on;
        if (!on)
        {
            // Switching the mode off in the middle of a stroke commits the paint already laid down
            // rather than leaving it uncommitted.
            if (strokePainting) CommitPaint();
            LockCamera(false);
        }
    }

    // ---------------------------------------------------------------------
    // Shared helpers
    // ---------------------------------------------------------------------

    /// <summary>True if a stroke may project at all right now.</summary>
    public bool CanPaintHere(PaintManager pm)
    {
        if (!multiverseActive) return false;
        // Tools are dormant: no paint action.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) return false;
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return false;
        if (paintEngine == null || layerManager == null) return false;
        if (!HasUsableSource()) return false;
        // A foreign or projected source with a known problem stops painting.
        if (foreignSource != null || mode == CorrespondenceMode.Projected)
        {
            // An empty string or null means no problem.
            if (!string.IsNullOrEmpty(foreignSourceProblem)) return false;
        }
        if (pm == null || !pm.Initialized) return false;
        if (paintEngine.IsSubmeshPaintBlocked(pm)) return false;
        if (paintEngine.hiddenLayerGate != null && paintEngine.hiddenLayerGate.IsBlocking()) return false;
        // Mapped mode needs a map from the cache or from correspondenceMap. Identity and Projected
        // modes need no map.
        if (mode == CorrespondenceMode.Mapped && CorrespondenceMapFor(pm) == null) return false;
        return SourceTextureFor(pm) != null;
    }

    /// <summary>The camera is mid-orbit or mid-recentre: paint must not project.</summary>
    public bool CameraBusy()
    {
        return orbitCamera != null
               && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
    }

    /// <summary>
    /// The texture a paint manager's dab samples from: the captured reference view, the
    /// foreign image, or the source layer's own render texture on that paint manager.
    /// null when it cannot resolve, or when it IS the active layer (refuse rather than
    /// feed a texture back into itself).
    /// </summary>
    public Texture SourceTextureFor(PaintManager pm)
    {
        if (mode == CorrespondenceMode.Projected)
        {
            if (viewCapture == null) return null;
            return viewCapture.EnsureUpToDate();
        }
        if (foreignSource != null) return foreignSource;
        if (pm == null || !pm.Initialized) return null;
        int idx = ResolveSourceIndex();
        if (idx < 0) return null;
        // Defensive: never source from the layer currently being painted.
        if (layerManager != null && idx == layerManager.GetActiveLayerIndex()) return null;
        ILayersController ctrl = pm.LayersController;
        if (ctrl == null || ctrl.Layers == null) return null;
        // Each paint manager has its own layer list. An index that is valid for the shared stack
        // can still lie beyond this manager's list, in which case this returns null.
        if (idx >= ctrl.Layers.Count) return null;
        ILayer srcLayer = ctrl.Layers[idx];
        if (srcLayer == null) return null;
        return srcLayer.RenderTexture;
    }

    public Texture CorrespondenceMapFor(PaintManager pm)
    {
        if (mode != CorrespondenceMode.Mapped) return null;
        if (corrCache != null && pm != null)
        {
            Texture t = corrCache.GetOrNull(pm);
            if (t != null) return t;
        }
        return correspondenceMap;
    }

    /// <summary>
    /// True if the source layer's texture reads as fully transparent everywhere.
    /// Downsample to 64x64 via a temporary RT so we don't stall on a full-res ReadPixels.
    /// </summary>
    public bool SourceLooksEmpty()
    {
        if (paintEngine == null) return false;
        Texture src = null;
        // Only the first paint manager that resolves a source texture is probed.
        for (int i = 0; i < paintEngine.activePaintManagers.Count && src == null; i++)
            src = SourceTextureFor(paintEngine.activePaintManagers[i]);
        if (src == null) return false;

        const int probe = 64;
        RenderTexture tmp = RenderTexture.GetTemporary(probe, probe, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        RenderTexture prevActive = RenderTexture.active;
        Texture2D readback = null;
        bool allZero = false;
        try
        {
            // The source is reduced to 64x64 before ReadPixels, so the readback size stays fixed
            // whatever the source resolution. Downsampling can miss very small opaque areas.
            Graphics.Blit(src, tmp);
            RenderTexture.active = tmp;
            readback = new Texture2D(probe, probe, TextureFormat.ARGB32, false);
            readback.ReadPixels(new Rect(0, 0, probe, probe), 0, 0);
            readback.Apply();
            Color32[] px = readback.GetPixels32();
            int maxAlpha = 0;
            for (int i = 0; i < px.Length; i++)
                if (px[i].a > maxAlpha) maxAlpha = px[i].a;
            allZero = (maxAlpha == 0);
        }
        catch (System.Exception)
        {
            // Any failure is reported as "not empty", so an error never reads as an empty source.
            allZero = false;
        }
        finally
        {
            // The previous active target is restored and the temporary RT is released even when
            // the readback throws.
            RenderTexture.active = prevActive;
            RenderTexture.ReleaseTemporary(tmp);
            if (readback != null) Destroy(readback);
        }
        return allZero;
    }

    public float PaintOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    /// <summary>The feather, borrowed from the brush settings' Edge Hardness (0 soft -
    /// 1 hard); 0.5 without brush settings.</summary>
    public float BrushHardness()
    {
        if (brushSettings == null) return 0.5f;
        // The value is kept away from exactly 0 and 1, presumably to avoid a zero-width feather in
        // the shader.
        return Mathf.Clamp(brushSettings.edgeHardness, 0.05f, 0.995f);
    }

    /// <summary>World -> screen: the on-screen radius of the brush disc at this point's
    /// depth (at least 4 px).</summary>
    public float ScreenRadiusPx(Vector3 hitPoint)
    {
        if (viewCamera == null) viewCamera = Camera.main;
        // Without a camera, the last drawn radius is reused.
        if (viewCamera == null) return lastRadiusPx;
        float worldRadius = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 sp = viewCamera.WorldToScreenPoint(hitPoint);
        // The radius is measured by projecting a point offset along the camera's right axis, so
        // perspective shrinks the on-screen disc with distance. The result is at least 4 px.
        Vector3 edge = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * worldRadius);
        return Mathf.Max(4f, Vector2.Distance(sp, edge));
    }

    /// <summary>
    /// World point under the cursor on the paintable model, using the same paint raycast
    /// the dabs use.  False when nothing is under the cursor.
    /// </summary>
    public bool HoverSurfacePoint(Vector2 screenPos, out Vector3 point)
    {
        point = Vector3.zero;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null || paintEngine == null) return false;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        if (!paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(),
             out RaycastHit hit)) return false;
        point = hit.point;
        return true;
    }

    // ---------------------------------------------------------------------
    // Per-frame
    // ---------------------------------------------------------------------

    private void Update()
    {
        if (!multiverseActive) return;

        // Tools are dormant: a stroke already in flight is COMMITTED and the camera is
        // released; nothing else is driven.
        if (paintInputBlocker != null && paintInputBlocker.ToolsDormant)
        {
            // Each early exit below commits any stroke in flight and unlocks the camera, so no
            // stroke is ever left open.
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

        // Source went stale (layer deleted) -> refuse.
        if (!HasUsableSource())
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;

        // No pointer device, no Multiverse stroke.
        if (!PointerInput.HasDevice()) return;

        Vector2 mouse = PointerInput.Position();
        bool cameraBusy = CameraBusy();
        bool magicArea = orbitCamera != null && orbitCamera.IsInMagicArea(mouse);

        // A stroke starts only if the first dab actually draws. A press on empty space, on UI, or
        // in the magic area starts nothing, and later held frames are ignored because
        // strokePainting stays false.
        if (PointerInput.WasPressedThisFrame() && !cameraBusy && !magicArea && !IsPointerOverUI(mouse))
        {
            if (ProjectPaintAt(mouse))
            {
                strokePainting = true;
                lastPaintScreen = mouse;
                LockCamera(true);
                // Only paint managers that received dabs are re-rendered.
                RenderPainted();
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            if (cameraBusy)
            {
                // Camera started moving - end the stroke cleanly instead of smearing.
                CommitPaint();
                LockCamera(false);
            }
            else
            {
                PaintSegment(lastPaintScreen, mouse);
                lastPaintScreen = mouse;
                RenderPainted();
            }
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            // The release frame fills the last span before committing, so the final mouse movement
            // is not lost.
            PaintSegment(lastPaintScreen, mouse);
            CommitPaint();
            LockCamera(false);
        }
    }

    private void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
    }

    /// <summary>Fills the span between two screen samples so a fast mouse leaves a line, not beads.</summary>
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        // Spacing is half the last drawn radius, floored at 6 px, so small brushes still overlap
        // without laying a flood of dabs.
        float spacingPx = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float distance = Vector2.Distance(from, to);
        // The step count is distance over spacing, rounded up and clamped to 1..1024, so even a
        // zero-length move lays one dab at the end point. Example: a radius of 32 px gives spacing
        // max(6, 16) = 16 px, and a 100 px move gives ceil(6.25) = 7 dabs. The 0.5 floor only
        // guards the divisor, since spacing is already at least 6.
        int steps = Mathf.Clamp(Mathf.CeilToInt(distance / Mathf.Max(0.5f, spacingPx)), 1, 1024);
        // The loop starts at i = 1, so the start point is skipped; the previous frame's dab
        // already covered it.
        for (int i = 1; i <= steps; i++)
            ProjectPaintAt(Vector2.Lerp(from, to, i / (float)steps));
    }

    /// <summary>Ensures the occluder exists, knows this frame's camera, and has its
    /// occluder list built (once per frame no matter how many dabs lean on it).</summary>
    private void EnsureOccluder()
    {
        if (occluder == null)
        {
            occluder = GetComponent<MultiverseOccluderDepth>();
            if (occluder == null) occluder = gameObject.AddComponent<MultiverseOccluderDepth>();
        }
        // The debug view is a pure observer of that very prepass - wire it to the
        // SAME component.
        if (occluderDebug == null)
            occluderDebug = Object.FindObjectOfType<MultiverseOccluderDebugView>(true);
        if (occluderDebug == null) occluderDebug = gameObject.AddComponent<MultiverseOccluderDebugView>();
        occluderDebug.occluder = occluder;
        occluder.viewCamera = viewCamera;
        occluder.paintEngine = paintEngine;
        // The occluder is rebuilt at most once per frame. Every later dab in the same frame, such
        // as the dabs along a fast segment, reuses occValid. The camera and engine references
        // above are still reassigned on every call.
        if (occFrame == Time.frameCount) return;
        occFrame = Time.frameCount;
        occValid = occluder.Build();
    }

    /// <summary>Feeds this frame's depth state to the project material.  Enabled=0 means
    /// "no occluders known", so a frame without a valid depth map can never black the
    /// stroke out.</summary>
    private void BindOcclusion()
    {
        bool ok = occValid && occluder != null && occluder.depthMap != null;
        // When no valid depth map exists, a white texture is bound together with _OccEnabled = 0,
        // so the shader always has a texture to sample.
        projectMaterial.SetTexture("_OccDepth", ok ? (Texture)occluder.depthMap : Texture2D.whiteTexture);
        projectMaterial.SetMatrix("_CamV", viewCamera.worldToCameraMatrix);
        projectMaterial.SetFloat("_OccBias", occluder != null ? occluder.depthBias : 0.002f);
        projectMaterial.SetFloat("_OccSlopeBias", occluder != null ? occluder.slopeBias : 0.010f);
        projectMaterial.SetFloat("_OccEnabled", ok ? 1f : 0f);
        // Without an occluder, the flip value falls back to the platform's UV origin, giving 1
        // when UVs start at the top.
        projectMaterial.SetFloat("_OccFlipY", occluder != null ? occluder.ShaderFlipValue()
                                              : (SystemInfo.graphicsUVStartsAtTop ? 1f : 0f));
    }

    /// <summary>
    /// Raycast under the cursor, then paint one projected disc onto that hit. Returns true
    /// when a disc was actually drawn.  The paint lands on the active layer of the paint
    /// manager that owns the hit submesh, or the first one on the hit object.
    /// </summary>
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        dabsAttempted++;
        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        // The paint engine's raycast when available; falls back to the plain physics
        // raycast if wired standalone.
        if (!(paintEngine != null
            ? paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out RaycastHit h)
            : Physics.Raycast(ray, out h, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())))
        {
            lastDabRefusal = "raycast missed the model";
            return false;
        }
        // A negative triangle index means the collider does not report triangles. Without one, the
        // submesh cannot be found.
        if (h.triangleIndex < 0 || h.collider == null) { lastDabRefusal = "hit had no triangle / collider"; return false; }

        GameObject hitGo = h.collider.gameObject;
        Mesh hitMesh = GetHitMesh(h);
        if (hitMesh == null) { lastDabRefusal = "no mesh on the hit collider"; return false; }

        PaintManager pm = ResolvePaintManager(hitGo, SubMeshFromTriangle(hitMesh, h.triangleIndex));
        if (pm == null) { lastDabRefusal = "no PaintManager (submesh locked or hidden)"; return false; }
        if (!CanPaintHere(pm)) { lastDabRefusal = "painting not allowed here (source problem, missing map or hidden layer)"; return false; }
        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null) { lastDabRefusal = "active layer has no RenderTexture"; return false; }

        // Source of the dab as it stands now.
        Texture src = SourceTextureFor(pm);
        if (src == null) { lastDabRefusal = "no source texture for this submesh (desynced stack?)"; return false; }
        // Sampling the render texture that is also the render target would feed the layer back
        // into itself, so this dab is refused. This stays a separate check even after
        // SourceTextureFor has ruled out the active index.
        if (src == (Texture)rt) { lastDabRefusal = "source RT IS the destination RT - refused"; return false; }

        if (!EnsureProjectMaterial()) { lastDabRefusal = "project shader missing"; return false; }

        // Depth map first (the material's occlusion block binds off it).
        EnsureOccluder();

        float xRadiusPx = ScreenRadiusPx(h.point);
        lastRadiusPx = xRadiusPx;

        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Rect vp = viewCamera.pixelRect;

        projectMaterial.SetTexture("_SrcTex", src);
        Texture corr = CorrespondenceMapFor(pm);
        projectMaterial.SetTexture("_CorrMap", corr != null ? corr : Texture2D.whiteTexture);
        projectMaterial.SetFloat("_CorrMode", CorrModeValue());
        projectMaterial.SetFloat("_ViewFlipY", viewCapture != null ? viewCapture.FlipValue() : 0f);
        projectMaterial.SetMatrix("_CamVP", camVP);
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        projectMaterial.SetVector("_BrushPos", new Vector4(screenPos.x, screenPos.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", xRadiusPx);
        projectMaterial.SetFloat("_BrushHardness", BrushHardness());
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetVector("_CamForward", viewCamera.transform.forward);
        BindOcclusion();

        // The pass index passed to DrawMeshNow is the paint manager's submesh, kept within
        // 0..subMeshCount-1. A manager whose submesh index lies beyond this mesh therefore draws
        // the last submesh rather than failing.
        int pass = Mathf.Clamp(pm.SubMesh, 0, Mathf.Max(0, hitMesh.subMeshCount - 1));

        // Draw into the layer's render texture.  DrawMeshNow bypasses command buffers, so the
        // target must already be the active RT.
        RenderTexture prev = RenderTexture.active;
        // DrawMeshNow draws into whatever RenderTexture.active is at the time. The target is set
        // just before the draw and the previous target is restored right after, so other rendering
        // is not redirected.
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(hitMesh, h.collider.transform.localToWorldMatrix, pass);
        RenderTexture.active = prev;

        // Keep the RT's mip chain honest so any mipped sampler elsewhere reads the fresh
        // pixels, not level 0 over stale mips.
        if (rt.useMipMap) rt.GenerateMips();

        // Every paint manager the stroke touched is recorded, so commit and seam-fix run once per
        // manager at the end of the stroke.
        paintedPms.Add(pm);
        dabsDrawn++;
        lastDabRefusal = "(none - dab drawn, radius " + xRadiusPx.ToString("0")
                         + "px, opacity " + PaintOpacity().ToString("0.00")
                         + ", occ " + (occValid
                                       ? (occluder != null ? occluder.lastOccluderCount : 0)
                                         + " submitted, " + (occluder != null && occluder.twoSidedOccluders ? "2-sided" : "backface")
                                       : "OFF") + ")";
        return true;
    }

    private void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
            if (pm != null && pm.Initialized) pm.Render();
    }

    private void CommitPaint()
    {
        bool autoSeam = AutoSeamFixEnabled();
        foreach (PaintManager pm in paintedPms)
        {
            if (layerManager == null || pm == null) continue;
            if (autoSeam)
            {
                // Dilation runs before CommitActiveLayer, so the seam-fixed pixels are part of the
                // committed state.
                RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dilateMesh != null)
                    PaintIn3D.CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
            }
            layerManager.CommitActiveLayer(pm);
        }
        // The set is cleared only after every manager has been committed.
        paintedPms.Clear();
        strokePainting = false;
    }

    private bool AutoSeamFixEnabled()
    {
        // The Decal brush's setting takes precedence. The stored preference, which defaults to on,
        // is used only when no Decal brush is wired.
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    private void LockCamera(bool on)
    {
        // Locking is idempotent, so orbitCamera.blockInput is written only when the state actually
        // changes.
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (orbitCamera != null) orbitCamera.blockInput = on;
    }

    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;
        Shader s = Shader.Find("Hidden/SMP/MultiverseProject");
        if (s == null)
        {
            // A missing shader would quietly kill every dab - say so instead.
            Debug.LogError("[MultiverseBrushController] Shader 'Hidden/SMP/MultiverseProject' "
                + "not found. Add Assets/Resources/Shaders/MultiverseProject.shader to the "
                + "build (Always Included Shaders).");
            return false;
        }
        projectMaterial = new Material(s);
        // The material is created at runtime and kept out of the scene, and it is destroyed in
        // OnDestroy.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    private bool IsPointerOverUI(Vector2 screenPos)
    {
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        IPanel panel = uiDocument.rootVisualElement.panel;
        if (panel == null) return false;
        // UI Toolkit's panel space has its Y axis from the top, so the pointer's Y is flipped
        // against Screen.height before the pick. A hit on any element, including the root, counts
        // as the pointer being over UI.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        return panel.Pick(panelPos) != null;
    }

    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;
        PaintManager bySub = null;
        PaintManager first = null;
        foreach (PaintManager candidate in paintEngine.activePaintManagers)
        {
            // Only initialized managers on the hit GameObject are considered. An exact submesh
            // match wins; otherwise the first one found is used.
            if (candidate == null || !candidate.Initialized || candidate.gameObject != hitGo) continue;
            if (candidate.SubMesh == submesh) { bySub = candidate; break; }
            if (first == null) first = candidate;
        }
        PaintManager pm = bySub != null ? bySub : first;
        // A blocked manager yields null, which shows up as the "submesh locked or hidden" refusal.
        if (paintEngine.IsPaintBlocked(pm)) return null;
        return pm;
    }

    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        // A MeshCollider's own mesh is preferred over the renderer mesh on the same object.
        if (hit.collider is MeshCollider mc && mc.sharedMesh != null) return mc.sharedMesh;
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;
        return null;
    }

    /// <summary>
    /// Maps a raycast triangle index to its submesh by comparing the triangle's first index offset
    /// (triangleIndex * 3) with each submesh's index range. Example: triangle 40 starts at index
    /// 120, so with submesh 0 covering indices 0..89 and submesh 1 covering 90..299 it returns 1. A
    /// mesh with one submesh, or an offset no range contains, gives 0.
    /// </summary>
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        int triStart = triangleIndex * 3;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            UnityEngine.Rendering.SubMeshDescriptor sm = mesh.GetSubMesh(i);
            if (triStart >= sm.indexStart && triStart < sm.indexStart + sm.indexCount) return i;
        }
        return 0;
    }

    public float CorrModeValue()
    {
        // These numbers are the values the shader receives as _CorrMode: Identity 0, Mapped 1,
        // Projected 2.
        if (mode == CorrespondenceMode.Projected) return 2f;
        if (mode == CorrespondenceMode.Mapped) return 1f;
        return 0f;
    }

    private void OnDestroy()
    {
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
