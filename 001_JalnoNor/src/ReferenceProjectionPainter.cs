/*
 * Projects the active reference-image overlay onto the meshes under the pointer. Each stroke
 * sample is written into the hit PaintManager's active-layer render texture by a shader pass.
 * Update drives the stroke: a press paints one sample, a drag fills the gap since the last frame
 * through PaintSegment, and a release paints the last segment and commits. Each sample can also
 * paint the symmetry-mirrored hit and, when opted in, hidden mirrored submeshes. Touched
 * PaintManagers collect in paintedPms, with pre-stroke copies in maskSnaps while tape exists;
 * RenderPainted re-applies the mask each frame, and CommitPaint dilates, restores, commits and
 * frees them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using PaintIn3D;
using XDPaint;

public class ReferenceProjectionPainter : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public DecalSettings brushSettings;
    public BrushAngleCutoff brushAngle;
    public DecalBrushController seamFixBrush;
    public ReferenceImageController controller;
    public PaintInputBlocker paintInputBlocker;
    public MeshGhoster meshGhoster;
    public PaintMask paintMask;
    public GhostMirrorDebug ghostMirrorDebug;
    public SymmetrySettings symmetry;
    public StrokeDepthLock depthLock;
    /// <summary>
    /// Multiplied by the brush's world radius to give the shader's _DepthBand; for example, radius
    /// 0.25 and 3 gives a band of 0.75, and any value of 0 passes a band of 0.
    /// </summary>
    [Range(0f, 8f)]
    public float occlusionDepthBandRadii = 3f;

    private Material projectMaterial;
    private bool strokePainting;
    private bool cameraLocked;
    private Vector2 lastPaintScreen;
    /// <summary>
    /// Brush radius in pixels from the last primary hit, used by PaintSegment to space samples; it
    /// starts at 32 until a primary hit sets it.
    /// </summary>
    private float lastRadiusPx = 32f;
    /// <summary>
    /// PaintManagers written during the current stroke; being a set, each is rendered and committed
    /// once however many samples hit it, and it is emptied only by CommitPaint.
    /// </summary>
    private readonly HashSet<PaintManager> paintedPms = new HashSet<PaintManager>();
    /// <summary>
    /// One temporary copy of a PaintManager's layer texture, taken before its first write in the
    /// stroke; the tape mask restores from it, and ReleaseMaskSnaps returns every copy.
    /// </summary>
    private readonly Dictionary<PaintManager, RenderTexture> maskSnaps = new Dictionary<PaintManager, RenderTexture>();

    private void Update()
    {
        if (controller == null) return;

        // Guard on the window that actually has an overlay image — the tool couples to
        // the *active overlay* window rather than the most recently selected one, so
        // selecting another window (e.g. the ColorSwatch picker) can't hijack or kill input.
        ReferenceImageWindow win = controller.activeOverlayWindow;
        if (win == null) return;

        // tape-edit mode: overlay input belongs to the PaintMask, not the projection painter
        if (paintMask != null && paintMask.maskEditMode)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // ghost/eraser tool owns the LMB — its own deferred preview + commit
        if (paintInputBlocker != null && paintInputBlocker.ghostToolActive)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // face isolate tool owns the LMB
        if (paintInputBlocker != null && paintInputBlocker.faceToolActive)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        // mesh-group export tool owns the LMB
        if (paintInputBlocker != null && paintInputBlocker.meshGroupExportActive)
        {
            if (strokePainting) CommitPaint();
            LockCamera(false);
            return;
        }

        if (paintEngine == null || layerManager == null) return;
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) return;
        if (!PointerInput.HasDevice()) return;

        // Picking needs the overlay window's UI Toolkit panel; without a live root element there
        // is no way to tell UI clicks from canvas clicks.
        IPanel panel = win.uiDocument != null && win.uiDocument.rootVisualElement != null
            ? win.uiDocument.rootVisualElement.panel
            : null;
        if (panel == null) return;

        Vector2 mouse = PointerInput.Position();
        // Input positions have a bottom-left origin, while the panel conversion expects a top-left
        // one, so y is flipped first.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            panel, new Vector2(mouse.x, Screen.height - mouse.y));

        VisualElement picked = panel.Pick(panelPos);
        // A pick that lands on the window root alone counts as not over UI, so empty overlay area
        // lets clicks reach the mesh while the window's controls still block them.
        bool overUi = picked != null && picked != win.root;

        OrbitCamera orbit = appManager != null ? appManager.orbitCamera : null;
        bool overUtility = orbit != null && (orbit.paintSuppressedByNav || orbit.IsInMagicArea(mouse));

        // A stroke starts only if the first sample painted something; otherwise the depth lock
        // armed just before is ended at once, so a click on empty space leaves nothing armed.
        if (PointerInput.WasPressedThisFrame() && !overUi && !overUtility)
        {
            if (depthLock != null) depthLock.ArmStroke();
            if (ProjectPaintAt(mouse))
            {
                strokePainting = true;
                lastPaintScreen = mouse;
                LockCamera(true);
                RenderPainted();
            }
            else if (depthLock != null)
            {
                depthLock.EndStroke();
            }
        }
        else if (PointerInput.IsPressed() && strokePainting)
        {
            PaintSegment(lastPaintScreen, mouse);
            lastPaintScreen = mouse;
            RenderPainted();
        }
        else if (PointerInput.WasReleasedThisFrame() && strokePainting)
        {
            PaintSegment(lastPaintScreen, mouse);
            CommitPaint();
            LockCamera(false);
            if (depthLock != null) depthLock.EndStroke();
        }
    }

    /// <summary>
    /// Commits a half-finished stroke and releases the orbit camera, so disabling mid-drag neither
    /// loses paint nor leaves navigation blocked.
    /// </summary>
    private void OnDisable()
    {
        if (strokePainting) CommitPaint();
        LockCamera(false);
    }

    /// <summary>
    /// The early exits in Update call this every frame, so the cameraLocked check keeps the orbit
    /// camera's flag from being rewritten when nothing changed.
    /// </summary>
    private void LockCamera(bool on)
    {
        if (on == cameraLocked) return;
        cameraLocked = on;
        if (appManager != null && appManager.orbitCamera != null)
            appManager.orbitCamera.blockInput = on;
    }

    /// <summary>
    /// Samples are spaced at half the screen brush radius, at least 6 px; for example, radius 40 px
    /// gives a step of 20, so a 100 px move gives 5 samples at t = 0.2 … 1.0. The loop starts at i
    /// = 1 so the start point, already painted, is skipped, and a zero-length move still paints
    /// once at the end point.
    /// </summary>
    private void PaintSegment(Vector2 from, Vector2 to)
    {
        float stepScreen = Mathf.Max(6f, lastRadiusPx * 0.5f);
        float dist = Vector2.Distance(from, to);
        int steps = Mathf.Clamp(Mathf.CeilToInt(dist / Mathf.Max(0.5f, stepScreen)), 1, 1024);
        for (int i = 1; i <= steps; i++)
        {
            ProjectPaintAt(Vector2.Lerp(from, to, i / (float)steps));
        }
    }

    /// <summary>
    /// Runs up to three passes for one screen point (primary, symmetry mirror, hidden mirror) and
    /// returns true if any of them drew.
    /// </summary>
    private bool ProjectPaintAt(Vector2 screenPos)
    {
        ReferenceImageWindow win = controller != null ? controller.activeOverlayWindow : null;
        if (win == null) return false;

        Ray ray = viewCamera.ScreenPointToRay(screenPos);
        // View-projection of the real camera; the mirror passes multiply a reflection into it
        // instead of building a new camera.
        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Vector3 camPos = viewCamera.transform.position;
        Vector3 camForward = viewCamera.transform.forward;
        bool painted = false;

        // --- primary stroke: hit the visible surface, paint on its submesh atlas
        bool primaryHit = RaycastVisible(ray, out RaycastHit hit) && hit.triangleIndex >= 0;

        // keep a visible overlay stroke inside the stroke's anchored depth
        if (primaryHit && !StrokeDepthLock.Gate(depthLock, hit.point,
                brushSettings != null ? brushSettings.radius : 0.25f))
            primaryHit = false;

        // A primary hit dropped by the depth gate also skips the hidden-mirror pass, which needs
        // primaryHit, while the symmetry pass below still casts its own ray.
        if (primaryHit)
        {
            GameObject go = hit.collider != null ? hit.collider.gameObject : null;
            Mesh mesh = GetHitMesh(hit);
            if (go != null && mesh != null)
            {
                int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);
                PaintManager pm = ResolvePaintManager(go, submesh);
                if (pm != null)
                {
                    RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
                    if (rt != null)
                    {
                        EnsureMaskSnapshot(pm, rt);
                        // Only primary hits update lastRadiusPx; the mirror pass computes its
                        // radius separately and leaves the stroke spacing alone.
                        lastRadiusPx = ScreenRadiusPx(hit.point);
                        DrawProjection(win, rt, hit.collider.transform.localToWorldMatrix,
                                       mesh, submesh, camVP, camForward, camPos,
                                       screenPos, hit.point, lastRadiusPx);
                        paintedPms.Add(pm);
                        painted = true;
                    }
                }
            }
        }

        // --- symmetry mirror stroke: reflect ray, reflect projection params
        if (symmetry != null && symmetry.CanMirror() && symmetry.TryMirrorRay(ray, out Ray mRay)
            && RaycastVisible(mRay, out RaycastHit mHit) && mHit.triangleIndex >= 0)
        {
            // The mirrored ray is cast independently, so the mirror side can paint even when the
            // primary ray missed or was gated.
            GameObject mgo = mHit.collider != null ? mHit.collider.gameObject : null;
            Mesh mmesh = GetHitMesh(mHit);
            if (mgo != null && mmesh != null)
            {
                int msubmesh = SubMeshFromTriangle(mmesh, mHit.triangleIndex);
                PaintManager mpm = ResolvePaintManager(mgo, msubmesh);
                if (mpm != null)
                {
                    RenderTexture mrt = layerManager.GetActiveLayerRenderTexture(mpm);
                    if (mrt != null)
                    {
                        EnsureMaskSnapshot(mpm, mrt);
                        // Reflecting world points before the camera projection makes the mirrored
                        // surface sample the image where its reflected counterpart appears; the
                        // brush centre is the reflected point projected by the real camera.
                        Matrix4x4 refMat = symmetry.ReflectionMatrix();
                        Matrix4x4 mirVP = camVP * refMat;
                        Vector3 mirFwd = symmetry.MirrorDirection(camForward);
                        Vector3 mirPos = symmetry.MirrorPoint(camPos);
                        Vector3 mirPoint = symmetry.MirrorPoint(mHit.point);
                        Vector2 mirBrush = (Vector2)viewCamera.WorldToScreenPoint(mirPoint);
                        DrawProjection(win, mrt, mHit.collider.transform.localToWorldMatrix,
                                       mmesh, msubmesh, mirVP, mirFwd, mirPos,
                                       mirBrush, mHit.point, ScreenRadiusPx(mirPoint));
                        paintedPms.Add(mpm);
                        painted = true;
                    }
                }
            }
        }

        // --- hidden-surface mirroring: the occluded partner of a symmetry stroke,
        // whose canvas no other tool could reach. Needs a symmetry axis.
        if (primaryHit && MirrorPaintsHidden()
            && symmetry != null && symmetry.CanMirror()
            && ProjectGhostMirror(win, hit, camVP, camForward, camPos))
            painted = true;

        // Returns true when any one pass drew; Update uses this on a press to decide whether a
        // stroke starts.
        return painted;
    }

    // Symmetry paints a stroke's occluded partner only when the user has opted
    // in — hidden-surface mirroring is a specialist demand.
    private bool MirrorPaintsHidden()
    {
        return seamFixBrush != null && seamFixBrush.mirrorPaintsHidden;
    }

    /// Paint pass for hidden surfaces (per-submesh eye-hide or ghosted faces). primaryHit is the
    /// visible stroke hit — submeshes whose bounds can't touch the mirrored
    /// brush skip the projection. Returns whether anything
    /// hidden was painted.
    private bool ProjectGhostMirror(ReferenceImageWindow win, RaycastHit primaryHit,
                                    Matrix4x4 camVP, Vector3 camForward, Vector3 camPos)
    {
        // Runs only while something is hidden, either whole submeshes through the visibility
        // controller or ghosted faces through the ghoster.
        if (symmetry == null || layerManager == null || paintEngine == null) return false;

        SubmeshVisibilityController vis = paintEngine.submeshVisibility;
        bool hiddenSub = vis != null && vis.HasHidden;
        bool hiddenGhost = meshGhoster != null && meshGhoster.HasHidden;
        if (!hiddenSub && !hiddenGhost) return false;

        // reflect once per stroke sample, not per paintManager
        Vector3 mirWorld = symmetry.MirrorPoint(primaryHit.point);
        Matrix4x4 refMat = symmetry.ReflectionMatrix();
        Matrix4x4 mirVP = camVP * refMat;
        Vector3 mirFwd = symmetry.MirrorDirection(camForward);
        Vector3 mirPos = symmetry.MirrorPoint(camPos);
        // Unlike the visible mirror pass, the brush centre and radius here come from the primary
        // hit's screen position, paired with the mirrored view-projection.
        Vector2 primaryScreen = viewCamera.WorldToScreenPoint(primaryHit.point);
        float primaryRadius = ScreenRadiusPx(primaryHit.point);
        // Negative radii are clamped to 0, so the bounds gates below then expand by nothing.
        float brushRadiusW = brushSettings != null ? Mathf.Max(0f, brushSettings.radius) : 0f;

        bool any = false;
        // dbgCount counts candidates that pass the hide and lock filters, and dbgPainted counts
        // those actually drawn; both go to the debug report only.
        int dbgCount = 0, dbgPainted = 0;
        string dbgIdxs = "";
        List<PaintManager> pms = paintEngine.activePaintManagers;
        for (int i = 0; i < pms.Count; i++)
        {
            PaintManager z = pms[i];
            if (z == null || !z.Initialized) continue;
            Mesh zMesh = PaintEngine.GetPaintManagerMesh(z);
            // eye-hidden (lock untouched) or ghosted-faces submesh — hiding never locks; only lock blocks
            bool ehide = hiddenSub && vis.IsSubmeshHidden(i);
            bool matHide = hiddenGhost && meshGhoster.HasHiddenFaces(zMesh, z.SubMesh);
            if (!ehide && !matHide) continue;
            // A locked submesh is skipped even when hidden, since locking is what blocks paint.
            if (vis != null && vis.IsSubmeshLocked(i)) continue;
            dbgCount++;

            // bounds-gate so only subs near the brush pay for a second hit
            if (z.ObjectForPainting != null)
            {
                if (matHide)
                {
                    // ghosted faces: gate in local space against the ghoster's dilate mesh
                    Mesh ghostMesh = meshGhoster.GetDilateMesh(zMesh);
                    if (ghostMesh != null)
                    {
                        Transform t = z.ObjectForPainting.transform;
                        Vector3 ls = t.lossyScale;
                        // The local bounds grow by the world radius divided by the largest scale
                        // axis; Expand adds half its amount to each side, so for radius 0.1 and
                        // scale 2 it expands by 0.1, which is 0.05 local, or 0.1 world, per side.
                        // A near-zero scale falls back to the unscaled amount.
                        float maxScale = Mathf.Max(Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y)), Mathf.Abs(ls.z));
                        Bounds gb = ghostMesh.bounds;
                        gb.Expand(maxScale > 1e-6f ? 2f * brushRadiusW / maxScale : 2f * brushRadiusW);
                        if (!gb.Contains(t.InverseTransformPoint(mirWorld))) continue;
                    }
                }
                else
                {
                    Renderer rend = z.ObjectForPainting.GetComponent<Renderer>();
                    if (rend != null)
                    {
                        Bounds wb = rend.bounds;
                        // World-space bounds grow by one brush radius on each side before the
                        // mirrored point is tested.
                        wb.Expand(2f * brushRadiusW);
                        if (!wb.Contains(mirWorld)) continue;
                    }
                }
            }

            RenderTexture rt = layerManager.GetActiveLayerRenderTexture(z);
            if (rt == null) continue;

            // eye-hidden → pad the submesh in place; material-ghosted → its soft-ghost mask
            Mesh projMesh = ehide ? MeshGhoster.DilateMeshFor(zMesh) : meshGhoster.GetHiddenFacesMesh(zMesh);

            // A missing projection mesh skips this submesh rather than ending the loop.
            if (projMesh == null) continue;
            EnsureMaskSnapshot(z, rt);
            DrawProjection(win, rt, z.gameObject.transform.localToWorldMatrix,
                           projMesh, z.SubMesh,
                           mirVP, mirFwd, mirPos,
                           primaryScreen, mirWorld, primaryRadius);
            paintedPms.Add(z);
            any = true;
            dbgPainted++;
            string tag = matHide ? (ehide ? "ghost+eye" : "ghost") : "eye";
            // Builds a list such as "2(eye); 5(ghost)", with the submesh index and the reason it
            // was hidden.
            dbgIdxs += (dbgIdxs.Length > 0 ? "; " : "") + i + "(" + tag + ")";
        }

        if (ghostMirrorDebug != null)
            ghostMirrorDebug.ReportGhostMirror(dbgCount, dbgPainted, mirWorld, "overlay idx: " + dbgIdxs);
        return any;
    }

    /// First non-hidden hit along ray — hidden meshes are transparent to strokes. distance-sorted so decal layers can't shadow a surface.
    private bool RaycastVisible(Ray ray, out RaycastHit hit)
    {
        // respect configured picking layers so popup/UI RayCastTargets (non-mesh collider) can't hijack strokes
        int mask = OrientationGizmo.PaintRaycastMask();
        bool hiddenGhost = meshGhoster != null && meshGhoster.HasHidden;
        SubmeshVisibilityController vis = paintEngine != null ? paintEngine.submeshVisibility : null;
        bool hiddenSub = vis != null && vis.HasHidden;
        // With nothing hidden, the nearest hit is already the visible one, so a single raycast is
        // enough.
        if (!hiddenGhost && !hiddenSub)
            return Physics.Raycast(ray, out hit, float.PositiveInfinity, mask);

        hit = default;
        RaycastHit[] all = Physics.RaycastAll(ray, float.PositiveInfinity, mask);
        if (all == null || all.Length == 0) return false;
        // RaycastAll does not promise any order, so the hits are sorted by distance before the
        // first one that is not hidden is chosen.
        System.Array.Sort(all, CompareHitDistance);
        for (int i = 0; i < all.Length; i++)
        {
            if (hiddenGhost && meshGhoster.IsHitHidden(all[i])) continue;   // ghosted — invisible
            if (hiddenSub && vis.IsHitOnHiddenSubmesh(all[i])) continue;    // eye-hidden — visible-only tools skip
            hit = all[i];
            return true;
        }
        return false;
    }

    // Hit order along a ray — value return, never a remembered argument order.
    private static int CompareHitDistance(RaycastHit a, RaycastHit b)
    {
        return a.distance.CompareTo(b.distance);
    }

    /// <summary>
    /// Loads the overlay image, its screen rectangle, brush and depth settings into the projection
    /// material, then draws one submesh of the mesh into rt. It returns without drawing if the
    /// shader, the texture or the screen rect is missing.
    /// </summary>
    private void DrawProjection(ReferenceImageWindow win, RenderTexture rt,
                                Matrix4x4 modelMatrix, Mesh mesh, int submesh,
                                Matrix4x4 camVP, Vector3 camForward, Vector3 camPos,
                                Vector2 brushScreen, Vector3 hitPoint, float radiusPx)
    {
        if (!EnsureProjectMaterial()) return;

        Texture2D tex = win.GetPaintTexture();
        if (tex == null) return;

        Vector2 imgCenter;
        Vector2 imgSize;
        float imgRot;
        if (!win.GetScreenRect(out imgCenter, out imgSize, out imgRot)) return;

        projectMaterial.SetTexture("_MainTex", tex);
        projectMaterial.SetMatrix("_CamVP", camVP);

        Rect viewportRect = viewCamera.pixelRect;
        projectMaterial.SetVector("_ViewportRect", new Vector4(
            viewportRect.x, viewportRect.y, viewportRect.width, viewportRect.height));

        projectMaterial.SetVector("_ImageCenter", new Vector4(imgCenter.x, imgCenter.y, 0f, 0f));
        // Size is clamped to at least 1 pixel per axis, so a collapsed overlay never passes a zero
        // size.
        projectMaterial.SetVector("_ImageSize", new Vector4(
            Mathf.Max(1f, imgSize.x), Mathf.Max(1f, imgSize.y), 0f, 0f));
        // The window rotation is in degrees and is passed negated and in radians.
        projectMaterial.SetFloat("_ImageRot", -imgRot * Mathf.Deg2Rad);

        projectMaterial.SetVector("_BrushPos", new Vector4(brushScreen.x, brushScreen.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", radiusPx);
        projectMaterial.SetFloat("_BrushHardness", 0.5f);
        projectMaterial.SetFloat("_Tiled", win.tiled ? 1f : 0f);
        projectMaterial.SetFloat("_Opacity", PaintOpacity());
        projectMaterial.SetFloat("_DetailMode", win.detailMode ? 1f : 0f);
        projectMaterial.SetFloat("_DetailThreshold", Mathf.Clamp01(win.detailThreshold));
        projectMaterial.SetVector("_CamForward", camForward);
        // With no angle cutoff component, the cosine passed is 0.
        projectMaterial.SetFloat("_MaxAngleCos",
            brushAngle != null ? brushAngle.MaxAngleCos() : 0f);

        // occlusion: texels behind the surface along the view axis get discarded,
        // so a drag stops at the silhouette instead of leaking through the model.
        // _HitDepth is the hit's planar distance from the camera; _CamPos
        // converts each fragment's reconstructed position to that same measure.
        float hitDepth = Vector3.Dot(hitPoint - camPos, camForward);
        float radiusW = brushSettings != null ? brushSettings.radius : 0.25f;
        float band = occlusionDepthBandRadii > 0f ? radiusW * occlusionDepthBandRadii : 0f;
        projectMaterial.SetVector("_CamPos", camPos);
        projectMaterial.SetFloat("_HitDepth", hitDepth);
        projectMaterial.SetFloat("_DepthBand", band);

        // The previously active render texture is restored after the immediate draw, so other
        // rendering keeps its target.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, modelMatrix, submesh);
        RenderTexture.active = prev;

        // The mip chain is rebuilt so lower mips show the new paint.
        if (rt.useMipMap)
            rt.GenerateMips();
    }

    private float PaintOpacity()
    {
        if (brushSettings == null) return 1f;
        return Mathf.Clamp01(brushSettings.opacity);
    }

    /// <summary>
    /// Projects the hit point and a point one brush radius to the camera's right, and takes the
    /// pixel distance between them, at least 4. A radius of 0.25 that spans 30 px on screen gives
    /// 30.
    /// </summary>
    private float ScreenRadiusPx(Vector3 hitPoint)
    {
        float r = brushSettings != null ? brushSettings.radius : 0.25f;
        Vector3 a = viewCamera.WorldToScreenPoint(hitPoint);
        Vector3 b = viewCamera.WorldToScreenPoint(hitPoint + viewCamera.transform.right * r);
        return Mathf.Max(4f, Vector2.Distance((Vector2)a, (Vector2)b));
    }

    /// <summary>
    /// Called each frame a stroke paints, so the tape mask is re-applied before each render and
    /// masked texels show their pre-stroke values during the drag.
    /// </summary>
    private void RenderPainted()
    {
        foreach (PaintManager pm in paintedPms)
        {
            if (pm == null || !pm.Initialized) continue;
            // re-apply tape-mask restoration so painted shows hidden outside mask this frame
            ApplyMaskLive(pm);
            pm.Render();
        }
    }

    /// <summary>
    /// Order per PaintManager: seam dilation, then mask restore on the dilated buffer, then layer
    /// commit; snapshots are freed and the stroke state reset only after every manager is handled.
    /// </summary>
    private void CommitPaint()
    {
        if (depthLock != null) depthLock.EndStroke();
        bool autoSmooth = AutoSeamFixEnabled();
        foreach (PaintManager pm in paintedPms)
        {
            // Without a layer manager nothing can be committed, so each manager is skipped.
            if (layerManager == null || pm == null) continue;
            RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);

            if (autoSmooth)
            {
                Mesh dm = PaintEngine.GetPaintManagerDilateMesh(pm);
                if (rt != null && dm != null)
                    CwDilate.Dilate(rt, dm, 0, UserPreferences.GetSeamFixSize());
            }

            // re-apply tape mask on the final buffer after dilate and before commit so mirror/hidden-surface paint can't survive by timing
            if (paintMask != null && rt != null && maskSnaps.TryGetValue(pm, out RenderTexture snap) && snap != null)
                paintMask.RestoreMasked(pm, snap, rt);

            layerManager.CommitActiveLayer(pm);
        }
        ReleaseMaskSnaps();
        paintedPms.Clear();
        strokePainting = false;
    }

    /// <summary>
    /// Copies the layer only on its first touch in a stroke, and only while tape exists, so the
    /// snapshot always holds the pre-stroke state; later calls return at once.
    /// </summary>
    private void EnsureMaskSnapshot(PaintManager pm, RenderTexture rt)
    {
        if (paintMask == null || !paintMask.hasTape || pm == null || rt == null) return;
        if (maskSnaps.ContainsKey(pm)) return;
        RenderTexture snap = RenderTexture.GetTemporary(rt.descriptor);
        RenderTexture prevActive = RenderTexture.active;
        // Blit changes the active render texture, so the previous one is put back.
        Graphics.Blit(rt, snap);
        RenderTexture.active = prevActive;
        maskSnaps[pm] = snap;
    }

    /// <summary>
    /// Does nothing for managers with no snapshot, which is the case whenever no tape existed at
    /// their first touch.
    /// </summary>
    private void ApplyMaskLive(PaintManager pm)
    {
        if (paintMask == null || pm == null) return;
        if (!maskSnaps.TryGetValue(pm, out RenderTexture snap) || snap == null) return;
        RenderTexture rt = layerManager != null ? layerManager.GetActiveLayerRenderTexture(pm) : null;
        if (rt != null) paintMask.RestoreMasked(pm, snap, rt);
    }

    /// <summary>
    /// Every temporary texture is returned before the map is cleared, so none outlive the stroke.
    /// </summary>
    private void ReleaseMaskSnaps()
    {
        foreach (KeyValuePair<PaintManager, RenderTexture> kv in maskSnaps)
            if (kv.Value != null) RenderTexture.ReleaseTemporary(kv.Value);
        maskSnaps.Clear();
    }

    /// <summary>
    /// The brush's setting takes priority; without the brush, the saved preference decides,
    /// defaulting to on.
    /// </summary>
    private bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        return UserPreferences.GetAutoSeamFix(true);
    }

    /// <summary>
    /// The material is created once and hidden from save and scene, so OnDestroy must destroy it
    /// explicitly.
    /// </summary>
    private bool EnsureProjectMaterial()
    {
        if (projectMaterial != null) return true;

        Shader shader = Shader.Find("Hidden/SMP/OverlayProject");
        if (shader == null)
        {
            Debug.LogError("[ReferenceProjectionPainter] Shader 'Hidden/SMP/OverlayProject' not found. Add Assets/Shaders/OverlayProject.shader to the build (Always Included Shaders).");
            return false;
        }

        projectMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        return true;
    }

    /// <summary>
    /// Prefers the PaintManager on the hit GameObject whose submesh matches; otherwise it falls
    /// back to the first initialized one on that GameObject. It returns null when the engine
    /// reports the chosen one as paint-blocked.
    /// </summary>
    private PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null) return null;

        PaintManager firstMatch = null;
        PaintManager subMatch = null;
        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            if (pm.gameObject != hitGo) continue;
            if (pm.SubMesh == submesh)
            {
                subMatch = pm;
                break;
            }
            if (firstMatch == null) firstMatch = pm;
        }

        PaintManager chosen = subMatch != null ? subMatch : firstMatch;
        if (paintEngine.IsPaintBlocked(chosen)) return null;
        return chosen;
    }

    /// <summary>
    /// Looks for the mesh in order: the mesh collider's own mesh, then a MeshFilter, then a
    /// SkinnedMeshRenderer on the collider's GameObject.
    /// </summary>
    private static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null) return null;
        if (hit.collider is MeshCollider mc && mc.sharedMesh != null)
            return mc.sharedMesh;

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;

        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null) return smr.sharedMesh;

        return null;
    }

    /// <summary>
    /// Maps a triangle to its submesh through index ranges; for example, submesh 0 at indexStart 0
    /// with count 300 and submesh 1 at 300 with count 600 put triangle 150 (index 450) in submesh
    /// 1. A single-submesh mesh or an index outside every range gives 0.
    /// </summary>
    private static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        if (mesh == null || mesh.subMeshCount <= 1) return 0;
        int vertexIndex = triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            SubMeshDescriptor d = mesh.GetSubMesh(s);
            if (vertexIndex >= d.indexStart && vertexIndex < d.indexStart + d.indexCount)
                return s;
        }
        return 0;
    }

    /// <summary>
    /// Frees the hidden material created by EnsureProjectMaterial.
    /// </summary>
    private void OnDestroy()
    {
        if (projectMaterial != null) Destroy(projectMaterial);
    }
}
