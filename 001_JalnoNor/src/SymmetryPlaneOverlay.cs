/*
 * Keeps a line marker on screen for the mirror plane and rebuilds it only when needed. LateUpdate
 * picks a mode each frame. It hides both child objects while capture-hidden or when no enabled
 * model exists. In stamp mode without a lock it draws a two-point line at the model's depth.
 * Otherwise it slices the gathered meshes into a world-space segment mesh. Event handlers and
 * SetStampLock only raise a flag, and the slicing itself runs later inside UpdateSeamCurve, which
 * also rebuilds when a target's matrix differs from the last build. Initialize wires the event
 * subscriptions that OnDestroy removes, together with the meshes, materials and child objects
 * created lazily.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using XDPaint;

/// <summary>
/// On-screen marker for the mirror plane.
///
/// Two visual modes:
///  - Stamp mode (plane not locked): a view-wide line through the model's bounding-box
///    center depth, horizontal or vertical, always drawn on top.
///  - Otherwise: the plane is intersected with every painted mesh and the crossing
///    segments are drawn as lines, depth-tested LessEqual and pushed slightly along the
///    surface normals so they hug the surface. The curve is rebuilt when symmetry, paint
///    or pose changes, or when a target's transform moves.
/// </summary>
public class SymmetryPlaneOverlay : MonoBehaviour
{
    public SymmetrySettings symmetry;
    public PaintEngine paintEngine;
    public Camera viewCamera;

    /// <summary>
    /// If left unassigned, Initialize falls back to SkinnedMeshSnapshot.Instance, and its rebuild
    /// event then marks the curve dirty.
    /// </summary>
    public SkinnedMeshSnapshot skinnedSnapshot;

    /// <summary>
    /// Only takes effect while stampAxisLocked is false; a locked stamp switches LateUpdate to the
    /// on-surface curve.
    /// </summary>
    public bool stampMode;

    /// <summary>True draws the stamping line horizontally across the view, false vertically.</summary>
    public bool stampHorizontalAxis;

    // While locked, the surface curve is built from this point and normal instead of the settings' axis plane.
    public bool stampAxisLocked;
    public Vector3 stampLockPoint;
    /// <summary>
    /// Kept unit length by SetStampLock, which leaves the previous value in place when handed a
    /// near-zero normal.
    /// </summary>
    public Vector3 stampLockNormal = Vector3.right;

    /// <summary>
    /// Read only when a material is first created; the materials are cached, so later changes do
    /// not reach existing lines.
    /// </summary>
    public Color lineColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 1f);
    /// <summary>
    /// Scaled by the magnitude of the model bounds' extents, e.g. extents (1,2,2) give magnitude 3
    /// and an offset of 0.006 world units.
    /// </summary>
    public float normalOffsetFraction = 0.002f;

    /// <summary>Hide during canvas capture and export.</summary>
    public bool captureHidden;

    private GameObject stampObject;
    private MeshFilter stampFilter;
    private Mesh stampMesh;
    private Material onTopMaterial;
    private GameObject curveObject;
    private MeshFilter curveFilter;
    private Mesh curveMesh;
    private Material onSurfaceMaterial;
    /// <summary>
    /// Set by every event handler and SetStampLock, and cleared in UpdateSeamCurve just before the
    /// rebuild it triggers.
    /// </summary>
    private bool curveNeedsRebuild;

    /// <summary>
    /// One matrix per target, in gather order, so TransformsChanged compares index by index and a
    /// reordering also counts as a change.
    /// </summary>
    private readonly List<Matrix4x4> lastBuildMatrices = new List<Matrix4x4>();
    private readonly List<Vector3> curveVerts = new List<Vector3>();
    /// <summary>
    /// Reused buffer that GatherTargets returns directly, so each call overwrites the list from the
    /// previous call.
    /// </summary>
    private readonly List<MeshTarget> gatherBuffer = new List<MeshTarget>();
    private readonly HashSet<GameObject> gatherSeen = new HashSet<GameObject>();

    // ---------- wiring ----------

    public void Initialize(SymmetrySettings symmetrySettings, PaintEngine engine)
    {
        symmetry = symmetrySettings;
        paintEngine = engine;
        if (symmetry != null) symmetry.OnChanged += HandleSymmetryChanged;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady += HandlePaintReady;
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
        // Subscribing here pairs with the unsubscribe in OnDestroy, which uses the same field.
        if (skinnedSnapshot == null) skinnedSnapshot = SkinnedMeshSnapshot.Instance;
        if (skinnedSnapshot != null) skinnedSnapshot.OnSnapshotsRebuilt += HandlePoseRebuilt;
    }

    public void SetCaptureHidden(bool hidden)
    {
        captureHidden = hidden;
        // Unhiding does not reactivate anything here; the next LateUpdate decides which object to
        // show.
        if (hidden)
        {
            if (stampObject != null) stampObject.SetActive(false);
            if (curveObject != null) curveObject.SetActive(false);
        }
    }

    /// <summary>
    /// All four handlers only mark the curve dirty; the slicing waits for the next LateUpdate in
    /// curve mode.
    /// </summary>
    private void HandleSymmetryChanged() { curveNeedsRebuild = true; }
    private void HandlePaintReady() { curveNeedsRebuild = true; }
    private void HandlePaintCleared() { curveNeedsRebuild = true; }
    private void HandlePoseRebuilt() { curveNeedsRebuild = true; }

    private void OnDisable()
    {
        if (stampObject != null) stampObject.SetActive(false);
        if (curveObject != null) curveObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (symmetry != null) symmetry.OnChanged -= HandleSymmetryChanged;
        if (paintEngine != null)
        {
            paintEngine.OnPaintReady -= HandlePaintReady;
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        if (skinnedSnapshot != null) skinnedSnapshot.OnSnapshotsRebuilt -= HandlePoseRebuilt;
        if (stampMesh != null) Destroy(stampMesh);
        if (curveMesh != null) Destroy(curveMesh);
        if (onTopMaterial != null) Destroy(onTopMaterial);
        if (onSurfaceMaterial != null) Destroy(onSurfaceMaterial);
        if (stampObject != null) Destroy(stampObject);
        if (curveObject != null) Destroy(curveObject);
    }

    // ---------- frame update ----------

    private void LateUpdate()
    {
        // Both markers depend on a model: the stamp line needs its bounds and the curve falls back
        // to its renderers.
        bool hasModel = symmetry != null && symmetry.enabled && symmetry.Model() != null;
        if (captureHidden || !hasModel)
        {
            if (stampObject != null) stampObject.SetActive(false);
            if (curveObject != null) curveObject.SetActive(false);
            return;
        }

        // A locked stamp falls through to the surface curve, built from stampLockPoint and
        // stampLockNormal.
        if (stampMode && !stampAxisLocked)
        {
            UpdateStampLine();
            return;
        }

        UpdateSeamCurve();
    }

    /// <summary>Lock the plane to the given point and normal; the surface curve is then built from it.</summary>
    public void SetStampLock(bool locked, Vector3 planePoint, Vector3 planeNormal)
    {
        stampAxisLocked = locked;
        stampLockPoint = planePoint;
        // The lock flag and point are always updated, but a normal shorter than about 1e-6 leaves
        // the previous normal unchanged.
        if (planeNormal.sqrMagnitude > 1e-12f) stampLockNormal = planeNormal.normalized;
        curveNeedsRebuild = true;
    }

    // ---------- stamp mode: constant-size manip line ----------

    private void UpdateStampLine()
    {
        if (curveObject != null) curveObject.SetActive(false);

        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null || !TryComputeModelBounds(symmetry.Model(), out Bounds b))
        {
            if (stampObject != null) stampObject.SetActive(false);
            return;
        }

        Rect r = cam.pixelRect;
        Vector3 camPos = cam.transform.position;
        Vector3 camFwd = cam.transform.forward;

        // Depth is the bounds center's distance along the view direction, clamped just past the
        // near plane, e.g. near 0.3 gives a minimum of 0.31 and near 0.001 gives 0.02.
        float depth = Vector3.Dot(b.center - camPos, camFwd);
        depth = Mathf.Max(depth, Mathf.Max(cam.nearClipPlane, 0.01f) + 0.01f);

        Vector3 a, c;
        if (stampHorizontalAxis)
        {
            // pixelRect includes the viewport offset, so the line spans the middle of this
            // camera's own viewport rather than the whole screen.
            float y = r.y + r.height * 0.5f;
            a = cam.ScreenToWorldPoint(new Vector3(r.x, y, depth));
            c = cam.ScreenToWorldPoint(new Vector3(r.x + r.width, y, depth));
        }
        else
        {
            float x = r.x + r.width * 0.5f;
            a = cam.ScreenToWorldPoint(new Vector3(x, r.y, depth));
            c = cam.ScreenToWorldPoint(new Vector3(x, r.y + r.height, depth));
        }

        EnsureStampObject();
        stampMesh.Clear();
        stampMesh.vertices = new Vector3[] { a, c };
        stampMesh.colors = new Color[] { Color.white, Color.white };
        stampMesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
        Vector3 center = (a + c) * 0.5f;
        // The bounds are set explicitly as a cube whose side is twice the line length, with a
        // minimum side of 2.
        float half = Mathf.Max((c - a).magnitude, 1f);
        stampMesh.bounds = new Bounds(center, Vector3.one * half * 2f);
        stampObject.SetActive(true);
    }

    private void EnsureStampObject()
    {
        // Created once and reused; the mesh is cleared and refilled every frame while stamp mode
        // is active.
        if (stampObject != null) return;
        stampObject = new GameObject("SymmetryStampLine");
        stampObject.transform.SetParent(transform, false);
        stampFilter = stampObject.AddComponent<MeshFilter>();
        stampMesh = new Mesh();
        stampMesh.name = "SymmetryStampLineMesh";
        stampFilter.sharedMesh = stampMesh;
        MeshRenderer mr = stampObject.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetOnTopMaterial();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    // ---------- on-surface mode (exact seam) ----------

    private void UpdateSeamCurve()
    {
        if (stampObject != null) stampObject.SetActive(false);

        // TransformsChanged gathers targets every frame, so a moved or added painted object
        // triggers a rebuild even without an event.
        if (curveNeedsRebuild || TransformsChanged())
        {
            // Cleared before the rebuild, so an event raised while slicing marks the curve dirty
            // again for a later frame.
            curveNeedsRebuild = false;
            RebuildSeamCurve();
        }

        // A rebuild that produced no segments leaves the mesh empty, and the object then stays
        // hidden.
        if (curveObject != null)
            curveObject.SetActive(curveMesh != null && curveMesh.vertexCount > 0);
    }

    /// <summary>
    /// Slice every gathered mesh against the plane (the locked stamp plane, or the settings'
    /// axis plane) and rebuild the world-space curve mesh.
    /// </summary>
    private void RebuildSeamCurve()
    {
        EnsureCurveObject();
        curveVerts.Clear();
        lastBuildMatrices.Clear();

        // Without usable bounds the offset stays zero and the segments sit exactly on the surface.
        float offset = 0f;
        if (TryComputeModelBounds(symmetry.Model(), out Bounds modelBounds))
            offset = modelBounds.extents.magnitude * normalOffsetFraction;

        Vector3 planePoint;
        Vector3 planeNormal;
        if (stampAxisLocked)
        {
            planePoint = stampLockPoint;
            planeNormal = stampLockNormal;
        }
        else
        {
            // Builds an axis-aligned plane, e.g. Z axis (index 2) at coordinate 1.5 gives normal
            // (0,0,1) and point (0,0,1.5).
            int axis = symmetry.AxisComponentIndex();
            float coord = symmetry.PlaneCoordinate();
            planeNormal = Vector3.zero;
            planeNormal[axis] = 1f;
            planePoint = planeNormal * coord;
        }

        List<MeshTarget> targets = GatherTargets();
        for (int i = 0; i < targets.Count; i++)
        {
            SliceMesh(targets[i], planePoint, planeNormal, offset, curveVerts);
            // Records the matrix used for this slice so the next TransformsChanged can detect
            // motion.
            lastBuildMatrices.Add(targets[i].localToWorld);
        }

        curveMesh.Clear();
        // With fewer than two points the mesh stays cleared, which hides the curve object.
        if (curveVerts.Count >= 2)
        {
            // LINES topology already expects point pairs: the flat list is [a0,b0,a1,b1,...].
            Vector3[] verts = curveVerts.ToArray();
            int[] indices = new int[verts.Length];
            Color[] colors = new Color[verts.Length];
            for (int i = 0; i < verts.Length; i++) { indices[i] = i; colors[i] = Color.white; }
            // 16-bit indices address at most 65535 vertices, so larger segment lists need 32-bit
            // indices, set before the vertices are assigned.
            if (verts.Length > 65535) curveMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            curveMesh.vertices = verts;
            curveMesh.colors = colors;
            curveMesh.SetIndices(indices, MeshTopology.Lines, 0);
            curveMesh.RecalculateBounds();
        }
    }

    /// <summary>Intersect one mesh with the plane and append the crossing segments to <paramref name="outVerts"/>.</summary>
    private void SliceMesh(MeshTarget t, Vector3 planePoint, Vector3 planeNormal, float offset, List<Vector3> outVerts)
    {
        Mesh m = t.mesh;
        if (m == null) return;
        Vector3[] verts = m.vertices;
        int[] tris = m.triangles;
        if (verts.Length == 0 || tris.Length == 0) return;

        Vector3[] srcNormals = m.normals;
        // Vertex normals are used only when there is one per vertex; otherwise every corner takes
        // the triangle's face normal.
        bool hasNormals = srcNormals != null && srcNormals.Length == verts.Length;

        Matrix4x4 l2w = t.localToWorld;
        Vector3[] worldVerts = new Vector3[verts.Length];
        // Every vertex is transformed once up front, since each one is shared by several
        // triangles.
        for (int i = 0; i < verts.Length; i++) worldVerts[i] = l2w.MultiplyPoint3x4(verts[i]);

        Vector3[] worldNormals = null;
        if (hasNormals)
        {
            worldNormals = new Vector3[srcNormals.Length];
            // Normals are transformed but not normalized here; CrossEdge normalizes the
            // interpolated normal.
            for (int i = 0; i < srcNormals.Length; i++) worldNormals[i] = l2w.MultiplyVector(srcNormals[i]);
        }

        for (int tri = 0; tri < tris.Length; tri += 3)
        {
            int ia = tris[tri], ib = tris[tri + 1], ic = tris[tri + 2];
            Vector3 pa = worldVerts[ia], pb = worldVerts[ib], pc = worldVerts[ic];

            // Signed distances to the plane, whose signs decide which edges cross it.
            float da = Vector3.Dot(pa - planePoint, planeNormal);
            float db = Vector3.Dot(pb - planePoint, planeNormal);
            float dc = Vector3.Dot(pc - planePoint, planeNormal);

            // A degenerate triangle yields a zero face normal, and CrossEdge then applies no
            // offset.
            Vector3 faceNormal = Vector3.Cross(pb - pa, pc - pa).normalized;
            Vector3 na = hasNormals ? worldNormals[ia] : faceNormal;
            Vector3 nb = hasNormals ? worldNormals[ib] : faceNormal;
            Vector3 nc = hasNormals ? worldNormals[ic] : faceNormal;

            // At most two crossings per triangle are kept. A vertex lying on the plane counts as
            // positive, so da<0 and db=dc=0 gives crossings at pb and pc, the in-plane edge.
            int found = 0;
            Vector3 segA = Vector3.zero;
            Vector3 segB = Vector3.zero;
            CrossEdge(pa, pb, da, db, na, nb, offset, ref found, ref segA, ref segB);
            CrossEdge(pb, pc, db, dc, nb, nc, offset, ref found, ref segA, ref segB);
            CrossEdge(pc, pa, dc, da, nc, na, offset, ref found, ref segA, ref segB);
            // A single crossing cannot form a segment, so the triangle adds nothing.
            if (found >= 2)
            {
                outVerts.Add(segA);
                outVerts.Add(segB);
            }
        }
    }

    private static void CrossEdge(Vector3 pa, Vector3 pb, float da, float db,
                                  Vector3 na, Vector3 nb, float offset, ref int found, ref Vector3 a, ref Vector3 b)
    {
        // Once a triangle has two points, the remaining edge is skipped.
        if (found >= 2) return;
        // Only strictly negative distances count as inside, so a point exactly on the plane is
        // grouped with the positive side.
        bool aIn = da < 0f, bIn = db < 0f;
        if (aIn == bIn) return;                       // edge does not cross the plane
        float denominator = da - db;
        if (Mathf.Abs(denominator) < 1e-12f) return;  // edge lies in the plane

        // Fraction of the way from pa to pb, e.g. da=-1 and db=3 give t=0.25.
        float t = da / denominator;
        Vector3 p = Vector3.Lerp(pa, pb, t);
        Vector3 n = Vector3.Lerp(na, nb, t);
        if (n.sqrMagnitude > 1e-12f) p += n.normalized * offset;   // small outward shift vs z-fighting

        // The first crossing fills a, the second fills b.
        if (found == 0) a = p; else b = p;
        found++;
    }

    private void EnsureCurveObject()
    {
        if (curveObject != null) return;
        curveObject = new GameObject("SymmetryPlaneCurve");
        curveObject.transform.SetParent(transform, false);
        curveFilter = curveObject.AddComponent<MeshFilter>();
        curveMesh = new Mesh();
        curveMesh.name = "SymmetryPlaneCurveMesh";
        curveFilter.sharedMesh = curveMesh;
        MeshRenderer mr = curveObject.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetOnSurfaceMaterial();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    /// <summary>True when the gathered targets or their transforms differ from the last rebuild.</summary>
    private bool TransformsChanged()
    {
        // Only target count and matrices are compared, so a mesh whose vertices change under an
        // unchanged matrix depends on the events to be rebuilt.
        List<MeshTarget> now = GatherTargets();
        if (now.Count != lastBuildMatrices.Count) return true;
        for (int i = 0; i < now.Count; i++)
            if (now[i].localToWorld != lastBuildMatrices[i]) return true;
        return false;
    }

    private List<MeshTarget> GatherTargets()
    {
        gatherBuffer.Clear();
        HashSet<GameObject> seen = gatherSeen;
        seen.Clear();

        // Painted objects take priority; one target per ObjectForPainting, and repeats through
        // other managers are skipped.
        if (paintEngine != null && paintEngine.activePaintManagers != null)
        {
            foreach (PaintManager pm in paintEngine.activePaintManagers)
            {
                if (pm == null || pm.ObjectForPainting == null) continue;
                GameObject go = pm.ObjectForPainting;
                if (!seen.Add(go)) continue;
                // Uses the manager's posed mesh together with the painted object's current
                // local-to-world matrix.
                Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
                if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
                var t = new MeshTarget {
                    mesh = mesh,
                    localToWorld = go.transform.localToWorldMatrix,
                };
                gatherBuffer.Add(t);
            }
        }

        // Fallback when nothing is being painted: the model's own renderers.
        if (gatherBuffer.Count == 0 && symmetry.Model() != null)
        {
            // Fallback targets are deduplicated by renderer GameObject, and only after the
            // triangle check passes.
            foreach (Renderer r in symmetry.Model().GetComponentsInChildren<Renderer>())
            {
                Mesh mesh = RendererMesh(r);
                if (!MeshBakeRasterizer.MeshHasTriangles(mesh)) continue;
                if (!seen.Add(r.gameObject)) continue;
                var t = new MeshTarget {
                    mesh = mesh,
                    localToWorld = r.transform.localToWorldMatrix,
                };
                gatherBuffer.Add(t);
            }
        }

        return gatherBuffer;
    }

    /// <summary>
    /// Union bounds of every non-empty mesh under <paramref name="root"/>.
    /// </summary>
    private bool TryComputeModelBounds(GameObject root, out Bounds bounds)
    {
        // Renderers whose mesh has no triangles are skipped, and the result uses each renderer's
        // world-space bounds.
        bounds = default;
        if (root == null) return false;

        bool any = false;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
        for (int i = 0; i < renderers.Length; i++)
        {
            Mesh rm = RendererMesh(renderers[i]);
            if (!MeshBakeRasterizer.MeshHasTriangles(rm))
                continue;
            if (!any) { bounds = renderers[i].bounds; any = true; }
            else bounds.Encapsulate(renderers[i].bounds);
        }
        return any;
    }

    /// <summary>
    /// Both the gather fallback and the bounds routine resolve a renderer's mesh through the
    /// snapshot.
    /// </summary>
    private static Mesh RendererMesh(Renderer r) => SkinnedMeshSnapshot.MeshFor(r);

    // ---------- materials ----------

    private Material GetOnTopMaterial()
    {
        if (onTopMaterial != null) return onTopMaterial;
        // Ignores depth and uses queue 5000, so the stamp line draws over the model.
        onTopMaterial = MakeLineMaterial(CompareFunction.Always, 5000);
        return onTopMaterial;
    }

    private Material GetOnSurfaceMaterial()
    {
        if (onSurfaceMaterial != null) return onSurfaceMaterial;
        // Depth-tested with LessEqual at queue 3000, so the curve is hidden behind nearer
        // geometry, and the normal offset keeps it ahead of its own surface.
        onSurfaceMaterial = MakeLineMaterial(CompareFunction.LessEqual, 3000);
        return onSurfaceMaterial;
    }

    private Material MakeLineMaterial(CompareFunction zTest, int queue)
    {
        // Unlit colored lines, no depth write, no culling.
        Material mat = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
        // The property names match the Hidden/Internal-Colored shader's color, depth and culling
        // properties.
        mat.SetColor("_Color", lineColor);
        mat.SetInt("_ZTest", (int)zTest);
        mat.SetInt("_ZWrite", 0);
        mat.SetInt("_Cull", (int)CullMode.Off);
        mat.renderQueue = queue;
        return mat;
    }

    /// <summary>
    /// Pairs a mesh with the matrix read at gather time; slicing and change detection both use that
    /// captured matrix.
    /// </summary>
    private struct MeshTarget
    {
        public Mesh mesh;
        public Matrix4x4 localToWorld;
    }
}
