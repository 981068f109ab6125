using System;
using PaintIn3D;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using XDPaint;

/// <summary>
/// Stamps the active reference image onto the paint layer of the mesh under a click.
///
/// The whole image is projected from its on-screen rect onto the hit submesh with the OverlayProject
/// shader and drawn straight into the active layer render texture. Afterwards the seams are dilated
/// when enabled, taped (masked) regions are restored, and the layer is committed.
/// </summary>
public class ReferenceDecalStamp : MonoBehaviour
{
    public AppManager appManager;
    public Camera viewCamera;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    public DecalSettings brushSettings;
    public BrushAngleCutoff brushAngle;
    [Tooltip("Optional. Its AutoSeamFix toggle gates the post-stamp seam dilation; falls back to UserPreferences.")]
    public DecalBrushController seamFixBrush;
    public ReferenceImageController controller;
    public PaintInputBlocker paintInputBlocker;
    public MeshGhoster meshGhoster;
    public PaintMask paintMask;

    [Tooltip("Pixels of cursor travel allowed between press and release so a click-with-drag doesn't stamp.")]
    public float clickMaxTravelPx = 6f;

    [Tooltip("Depth band for the front-only test, as a fraction of the hit object's depth along the view " +
             "axis. Only texels within this band of the clicked surface's depth are stamped. " +
             "Larger admits more tilted front slopes; smaller is stricter.")]
    public float occlusionFrontFraction = 0.6f;

    bool leftDown;
    bool leftDragged;
    Vector2 leftDownPos;
    Material projectMaterial;

    void Update()
    {
        if (controller == null)
        {
            return;
        }

        // With no active decal window, any pending press is forgotten so a later release cannot
        // stamp.
        ReferenceImageWindow win = controller.activeDecalWindow;
        if (win == null)
        {
            leftDown = false;
            return;
        }

        if (paintEngine == null || layerManager == null)
        {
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

        // While masks are edited the click belongs to the mask tool; the pending press is dropped.
        if (paintMask != null && paintMask.maskEditMode)
        {
            leftDown = false;
            return;
        }

        if (paintInputBlocker != null)
        {
            if (paintInputBlocker.ghostToolActive || paintInputBlocker.faceToolActive ||
                paintInputBlocker.meshGroupExportActive)
            {
                leftDown = false;
                return;
            }
        }

        if (!PointerInput.HasDevice()) return;
        Vector2 mp = PointerInput.Position();
        // A press only records the position. The stamp happens on release, and only if travel
        // stayed within clickMaxTravelPx.
        if (PointerInput.WasPressedThisFrame())
        {
            leftDown = true;
            leftDragged = false;
            leftDownPos = mp;
            return;
        }

        if (PointerInput.IsPressed() && leftDown)
        {
            if (Vector2.Distance(mp, leftDownPos) > clickMaxTravelPx)
            {
                // Once flagged, it stays a drag even if the cursor comes back.
                leftDragged = true;
            }
            return;
        }

        if (PointerInput.WasReleasedThisFrame() && leftDown)
        {
            leftDown = false;
            if (!leftDragged && !OverUI(win, leftDownPos) && !NavSuppressed(mp))
            {
                // Stamps at the press position, not the release position.
                StampAt(leftDownPos);
            }
        }
    }

    /// <summary>Drops any still-pending press so a dialog opened mid-hold cannot stamp when it closes.</summary>
    void OnDisable()
    {
        leftDown = false;
    }

    bool OverUI(ReferenceImageWindow win, Vector2 screenPos)
    {
        IPanel panel = (win != null && win.uiDocument != null && win.uiDocument.rootVisualElement != null)
            ? win.uiDocument.rootVisualElement.panel : null;
        if (panel == null) return false;
        // Screen input has a bottom-left origin and panel picking uses top-left, hence the flipped
        // y.
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y));
        VisualElement hit = panel.Pick(panelPos);
        // Hitting the window root itself means the bare image area, which does not block; any
        // child control does.
        return hit != null && hit != win.root;
    }

    /// <summary>
    /// Blocks the click while the orbit camera's navigation is in charge: either it reports paint as
    /// suppressed by navigation, or the release point lies inside its magic area.
    /// </summary>
    bool NavSuppressed(Vector2 screenPos)
    {
        OrbitCamera orbit = appManager != null ? appManager.orbitCamera : null;
        return orbit != null && (orbit.paintSuppressedByNav || orbit.IsInMagicArea(screenPos));
    }

    public void StampAt(Vector2 screenPos)
    {
        ReferenceImageWindow win = controller != null ? controller.activeDecalWindow : null;
        if (win == null || paintEngine == null || layerManager == null || viewCamera == null)
        {
            return;
        }

        Ray ray = viewCamera.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
        RaycastHit hit;
        if (!RaycastVisible(ray, out hit))
        {
            return;
        }
        // Non-mesh colliders report -1, and without a triangle no submesh can be found.
        if (hit.triangleIndex < 0) return;

        GameObject hitGo = hit.collider != null ? hit.collider.gameObject : null;
        Mesh mesh = GetHitMesh(hit);
        if (hitGo == null || mesh == null)
        {
            return;
        }

        // The stamp draws into the hit submesh's PaintManager only.
        int submesh = SubMeshFromTriangle(mesh, hit.triangleIndex);

        PaintManager pm = ResolvePaintManager(hitGo, submesh);
        if (pm == null)
        {
            return;
        }

        RenderTexture rt = layerManager.GetActiveLayerRenderTexture(pm);
        if (rt == null)
        {
            return;
        }

        // Taken before drawing so it holds the pre-stamp pixels.
        RenderTexture maskSnapshot = EnsureMaskSnapshot(rt);

        Matrix4x4 camVP = viewCamera.projectionMatrix * viewCamera.worldToCameraMatrix;
        Vector3 camPos = viewCamera.transform.position;
        Vector3 camForward = viewCamera.transform.forward;
        // The order is draw, dilate, restore tape, commit. Restoring after dilation keeps dilated
        // seams out of taped regions, and committing last records the final pixels.
        DrawWholeImage(win, rt, hit.collider.transform.localToWorldMatrix, mesh, submesh, camVP, camForward, camPos, hit.point, hitGo);

        if (AutoSeamFixEnabled())
        {
            Mesh dilateMesh = PaintEngine.GetPaintManagerDilateMesh(pm);
            if (dilateMesh != null)
            {
                CwDilate.Dilate(rt, dilateMesh, 0, UserPreferences.GetSeamFixSize());
            }
        }

        if (maskSnapshot != null && paintMask != null)
        {
            paintMask.RestoreMasked(pm, maskSnapshot, rt);
            // The temporary is released only here; with no paint mask no snapshot was made.
            RenderTexture.ReleaseTemporary(maskSnapshot);
        }

        // The reference stamp writes the layer RT directly; recording it here lets it be
        // carried like any other direct paint.
        layerManager.CommitActiveLayer(pm);
    }

    /// <summary>
    /// One whole-image draw into the layer RT for the hit submesh: the shader samples the reference
    /// image at the texel's screen position and keeps only texels in front, within the depth band.
    /// </summary>
    void DrawWholeImage(ReferenceImageWindow win, RenderTexture rt, Matrix4x4 modelMatrix, Mesh mesh, int submesh,
        Matrix4x4 camVP, Vector3 camForward, Vector3 camPos, Vector3 hitPoint, GameObject hitGo)
    {
        if (!EnsureProjectMaterial())
        {
            return;
        }

        Texture2D sourceTex = win.GetPaintTexture();
        if (sourceTex == null)
        {
            return;
        }

        Vector2 imageCenter;
        Vector2 imageExtent;
        float imageAngle;
        if (!win.GetScreenRect(out imageCenter, out imageExtent, out imageAngle))
        {
            return;
        }

        float maxAngleCos = brushAngle != null ? brushAngle.MaxAngleCos() : 0f;
        // A negative cosine means the angle limit is off, which also leaves the depth band at 0.
        bool bypassAngle = maxAngleCos < 0f;

        projectMaterial.SetTexture("_MainTex", sourceTex);

        projectMaterial.SetMatrix("_CamVP", camVP);
        // Viewport-aware NDC, so the overlay matches the mesh in sub-rect viewports.
        Rect vp = viewCamera.pixelRect;
        projectMaterial.SetVector("_ViewportRect", new Vector4(vp.x, vp.y, vp.width, vp.height));
        // The image's on-screen rect, rotation included (degrees, negated, to radians).
        projectMaterial.SetVector("_ImageCenter", new Vector4(imageCenter.x, imageCenter.y, 0f, 0f));
        // Each axis is at least 1px, so a collapsed image rect never passes a zero size.
        projectMaterial.SetVector("_ImageSize",
            new Vector4(Mathf.Max(1f, imageExtent.x), Mathf.Max(1f, imageExtent.y), 0f, 0f));
        projectMaterial.SetFloat("_ImageRot", -imageAngle * Mathf.Deg2Rad);

        projectMaterial.SetFloat("_WholeImage", 1f);
        projectMaterial.SetVector("_BrushPos", new Vector4(imageCenter.x, imageCenter.y, 0f, 0f));
        projectMaterial.SetFloat("_BrushRadius", Mathf.Max(imageExtent.x, imageExtent.y));
        projectMaterial.SetFloat("_BrushHardness", 1f);
        projectMaterial.SetFloat("_Tiled", win.tiled ? 1f : 0f);
        projectMaterial.SetFloat("_Opacity", brushSettings != null ? Mathf.Clamp01(brushSettings.opacity) : 1f);

        projectMaterial.SetFloat("_DetailMode", win.detailMode ? 1f : 0f);
        projectMaterial.SetFloat("_DetailThreshold", Mathf.Clamp01(win.detailThreshold));

        projectMaterial.SetVector("_CamForward", camForward);
        projectMaterial.SetFloat("_MaxAngleCos", maxAngleCos);

        // Camera position and the metric budget for the front-only depth band.
        float bandMetres = 0f;
        if (!bypassAngle && occlusionFrontFraction > 0f)
        {
            float depth = ObjectViewDepth(hitGo, camForward);
            // For example, an object 2m deep along the view with fraction 0.6 gives a 1.2m band.
            bandMetres = depth > 0f ? occlusionFrontFraction * depth : 0f;
        }
        // The signed distance of the hit point along the view axis, the centre of the depth band.
        float hitDepth = Vector3.Dot(hitPoint - camPos, camForward);
        projectMaterial.SetVector("_CamPos", camPos);
        projectMaterial.SetFloat("_HitDepth", hitDepth);
        projectMaterial.SetFloat("_DepthBand", bandMetres);

        // The previous target is restored so later rendering is not redirected into the layer.
        RenderTexture prevActive = RenderTexture.active;
        RenderTexture.active = rt;
        projectMaterial.SetPass(0);
        Graphics.DrawMeshNow(mesh, modelMatrix, submesh);
        RenderTexture.active = prevActive;

        // DrawMeshNow writes only the top mip, so the lower mips are rebuilt.
        if (rt.useMipMap)
        {
            rt.GenerateMips();
        }
    }

    /// <summary>
    /// World-space extent of the hit object along the view axis: the quantity the depth band is a
    /// fraction OF. Renderer bounds are world-space and conservative, so the result can only
    /// overestimate the surface's own depth range.
    /// </summary>
    static float ObjectViewDepth(GameObject go, Vector3 camForward)
    {
        if (go == null) return 0f;
        Renderer r = go.GetComponent<Renderer>();
        if (r == null) return 0f;
        Vector3 e = r.bounds.extents;
        // This projects the box extents onto the view axis. For example, extents (1, 0.5, 2) with
        // forward (0, 0, 1) give 2, so the depth is 4.
        float depth = Mathf.Abs(e.x * camForward.x) + Mathf.Abs(e.y * camForward.y) + Mathf.Abs(e.z * camForward.z);
        return 2f * depth;
    }

    /// <summary>
    /// Copies the layer RT before the stamp so taped (masked) regions can be restored afterwards.
    /// Returns null when no tape is active.
    /// </summary>
    RenderTexture EnsureMaskSnapshot(RenderTexture rt)
    {
        if (paintMask == null || !paintMask.hasTape || rt == null)
        {
            return null;
        }

        // The same descriptor makes the Blit a 1:1 copy.
        RenderTexture snapshot = RenderTexture.GetTemporary(rt.descriptor);
        Graphics.Blit(rt, snapshot);
        return snapshot;
    }

    /// <summary>
    /// Whether the post-stamp seam dilation runs: the brush's toggle, or the saved preference.
    /// </summary>
    bool AutoSeamFixEnabled()
    {
        if (seamFixBrush != null) return seamFixBrush.autoSeamFix;
        // Defaults to on when no preference is saved.
        return UserPreferences.GetAutoSeamFix(true);
    }

    bool RaycastVisible(Ray ray, out RaycastHit hit)
    {
        int mask = OrientationGizmo.PaintRaycastMask();
        // Ghosted objects and hidden submeshes are skipped, so the stamp lands on the first visible
        // surface. Fast path when nothing is hidden: a single Raycast.
        bool hasGhost = meshGhoster != null && meshGhoster.HasHidden;
        SubmeshVisibilityController subGhost =
            paintEngine != null ? paintEngine.submeshVisibility : null;
        bool hasSub = subGhost != null && subGhost.HasHidden;
        if (!hasGhost && !hasSub)
        {
            // Without anything hidden, the nearest hit is already the first visible one.
            return Physics.Raycast(ray, out hit, Mathf.Infinity, mask);
        }

        hit = default(RaycastHit);
        RaycastHit[] all = Physics.RaycastAll(ray, Mathf.Infinity, mask);
        if (all == null || all.Length == 0) return false;
        // RaycastAll returns hits in no set order, so they are sorted nearest first.
        Array.Sort(all, CompareHitDistance);
        for (int i = 0; i < all.Length; i++)
        {
            if (hasGhost && meshGhoster.IsHitHidden(all[i])) continue;
            if (hasSub && subGhost.IsHitOnHiddenSubmesh(all[i])) continue;
            hit = all[i];
            return true;
        }
        return false;
    }

    static int CompareHitDistance(RaycastHit a, RaycastHit b)
    {
        return a.distance.CompareTo(b.distance);
    }

    PaintManager ResolvePaintManager(GameObject hitGo, int submesh)
    {
        if (paintEngine == null || hitGo == null)
        {
            return null;
        }

        PaintManager best = null;
        PaintManager withSub = null;
        // An exact submesh match wins; otherwise the first initialized manager on the object is
        // used.
        foreach (PaintManager m in paintEngine.activePaintManagers)
        {
            if (m == null || !m.Initialized)
            {
                continue;
            }
            if (m.gameObject != hitGo)
            {
                continue;
            }

            if (m.SubMesh == submesh)
            {
                withSub = m;
                break;
            }
            if (best == null)
            {
                best = m;
            }
        }

        if (withSub == null)
        {
            withSub = best;
        }

        // A blocked manager returns null, so StampAt stops before touching the layer.
        if (paintEngine.IsPaintBlocked(withSub))
        {
            return null;
        }

        return withSub;
    }

    static Mesh GetHitMesh(RaycastHit hit)
    {
        if (hit.collider == null)
        {
            return null;
        }

        MeshCollider mc = hit.collider as MeshCollider;
        if (mc != null && mc.sharedMesh != null)
        {
            return mc.sharedMesh;
        }

        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        if (mf != null && mf.sharedMesh != null)
        {
            return mf.sharedMesh;
        }

        SkinnedMeshRenderer smr = hit.collider.GetComponent<SkinnedMeshRenderer>();
        if (smr != null && smr.sharedMesh != null)
        {
            return smr.sharedMesh;
        }

        return null;
    }

    /// <summary>Map a triangle index to the submesh whose index range contains it.</summary>
    static int SubMeshFromTriangle(Mesh mesh, int triangleIndex)
    {
        // Single-submesh meshes always map to 0.
        if (mesh == null || mesh.subMeshCount <= 1)
        {
            return 0;
        }
        // indexStart and indexCount count indices, three per triangle.
        int firstIndex = triangleIndex * 3;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            SubMeshDescriptor desc = mesh.GetSubMesh(s);
            if (firstIndex >= desc.indexStart && firstIndex < desc.indexStart + desc.indexCount)
            {
                return s;
            }
        }

        // A triangle outside every range falls back to submesh 0.
        return 0;
    }

    bool EnsureProjectMaterial()
    {
        if (projectMaterial != null)
        {
            return true;
        }

        Shader shader = Shader.Find("Hidden/SMP/OverlayProject");
        if (shader == null)
        {
            Debug.LogError("[ReferenceDecalStamp] Shader 'Hidden/SMP/OverlayProject' not found. Add Assets/Resources/Shaders/OverlayProject.shader to the build (Always Included Shaders).");
            return false;
        }

        projectMaterial = new Material(shader);
        // HideAndDontSave keeps the material out of the scene and saves; OnDestroy disposes of it.
        projectMaterial.hideFlags = HideFlags.HideAndDontSave;
        return true;
    }

    void OnDestroy()
    {
        if (projectMaterial != null)
        {
            Destroy(projectMaterial);
        }
    }
}
