using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks triangles of the imported model and optionally hides them by
/// rewriting the submesh index buffers via Mesh.SetTriangles. The original
/// index buffer is snapshotted per shared mesh asset.
/// Scope is modelRoot, or the importer's current model when that is unset.
/// </summary>
public class MeshGhoster : MonoBehaviour
{
    public ModelImporter modelImporter;
    public Transform modelRoot;
    public Camera viewCamera;
    /// <summary>Optional reference to SubmeshVisibilityController so the
    /// marking operations can respect per-submesh hidden flags. Submeshes
    /// the user explicitly hides are not affected by marking or erasing.
    /// When null, all submeshes are treated as visible.</summary>
    public SubmeshVisibilityController submeshVisibility;
    /// <summary>Optional reference to the scene's ColliderBaker. Used by
    /// RebuildMesh to bake the MeshCollider of a rebuilt renderer; when
    /// unset, the collider's sharedMesh is assigned directly.</summary>
    public ColliderBaker colliderBaker;
    public bool logDiagnostics = false;
    [Tooltip("Static geometry within this distance in metres is connected through any collider tier")]
    public float componentWeldEpsilon;
    [NonSerialized] private int markedTriangleCount;
    [NonSerialized] private bool applied;
    [NonSerialized] private bool groupOpen, groupCommitted;
    [NonSerialized] private Selection groupBaseline;

    // Handle so other scripts can find the active MeshGhoster without a
    // hard-wired back-reference.
    public static MeshGhoster Active;

    /// <summary>
    /// True when there are marked triangles and the hide is on.
    /// Subscribe to OnHiddenChanged instead of polling from LateUpdate.
    /// </summary>
    public bool HasHidden => applied && markedTriangleCount > 0;

    /// <summary>True when any triangles are marked (hidden or not).</summary>
    public bool HasMarks => markedTriangleCount > 0;

    /// <summary>Whether the hide is currently on (marked faces are removed
    /// from the rendered mesh). Marks can be set with the hide off.</summary>
    public bool IsApplied => applied;

    /// <summary>Total marked triangles across every mesh in scope.</summary>
    public int MarkedCount => markedTriangleCount;

    /// <summary>
    /// Fired when the hidden state changes (mark/erase/clear/apply/
    /// invert/restore/selection swap, or a model reload).
    /// </summary>
    public event Action OnHiddenChanged;

    /// <summary>
    /// Fired when any mark changes (mark, erase, clear, invert, undo/redo,
    /// selection swap, or a model reload).
    /// </summary>
    public event Action OnMarkedChanged;

    private void NotifyHiddenChanged() { if (OnHiddenChanged != null) OnHiddenChanged(); }

    /// <summary>
    /// Every mark change routes through here, so the hidden-faces clones can never outlive the
    /// marks they were built from.
    /// </summary>
    private void NotifyMarkedChanged()
    {
        // The hidden-faces meshes captured marks at creation time; drop
        // them so they are rebuilt lazily on next access.
        DestroyHiddenFacesMeshes();
        if (OnMarkedChanged != null) OnMarkedChanged();
    }

    /// <summary>True when a renderer's submesh is hidden in the submesh
    /// list. Marking paths skip such submeshes.</summary>
    private bool IsSubmeshMeshListHidden(Renderer rend, int submesh)
    {
        return submeshVisibility != null && rend != null &&
               submeshVisibility.IsRendererSubmeshHidden(rend.gameObject, submesh);
    }

    /// <summary>Whether a marking undo can be performed right now.</summary>
    public bool CanUndoMarks => undoStack.Count > 0;

    /// <summary>Whether a marking redo can be performed right now.</summary>
    public bool CanRedoMarks => redoStack.Count > 0;

    void Awake() { Active = this; }

    void Start()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (modelImporter != null)
            modelImporter.OnModelLoaded += HandleModelLoaded;
    }

    void OnDestroy()
    {
        if (modelImporter != null)
            modelImporter.OnModelLoaded -= HandleModelLoaded;
        // Release the cloned meshes owned by this component.
        DestroyDilateMeshes();
        if (Active == this) Active = null;
    }

    private void HandleModelLoaded(GameObject model)
    {
        // Clones and states of the previous model are dropped, so stale meshes are not kept alive
        // or edited.
        DestroyDilateMeshes();
        // The hide is reset to off, so a new model always starts with every triangle shown.
        states.Clear(); markedTriangleCount = 0; applied = false;
        ClearUndoHistory();
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    /// <summary>
    /// Mark triangles whose centroid or any vertex lies inside a
    /// world-space sphere. Already-marked triangles are skipped.
    /// Pass <paramref name="frontFacingOnly"/> to skip triangles whose
    /// normal points away from the camera.
    /// Returns the number of newly marked triangles.
    /// </summary>
    public int MarkSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly)
    {
        return MarkSphere(worldCenter, worldRadius, frontFacingOnly, float.PositiveInfinity);
    }

    public int MarkSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly, float maxCameraDist)
    {
        return EditSphere(worldCenter, worldRadius, frontFacingOnly, maxCameraDist, true);
    }

    /// <summary>
    /// Removes marks from triangles inside the sphere (worldCenter,
    /// worldRadius) — same test as MarkSphere. Triangles that aren't
    /// marked are skipped, as are submeshes hidden in the submesh list.
    /// This is the erase-side counterpart of MarkSphere.
    /// </summary>
    public int EraseSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly, float maxCameraDist)
    {
        return EditSphere(worldCenter, worldRadius, frontFacingOnly, maxCameraDist, false);
    }

    /// <summary>
    /// One pass serves both directions: mark adds unmarked triangles that pass the tests, erase
    /// removes marked ones. Returns how many triangles changed.
    /// </summary>
    private int EditSphere(Vector3 worldCenter, float worldRadius, bool frontFacingOnly, float maxCameraDist, bool mark)
    {
        Transform root = ResolveRoot();
        if (root == null) return 0;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return 0;
        // A zero or negative radius would select nothing, so it returns early.
        if (worldRadius <= 0f) return 0;

        float r2 = worldRadius * worldRadius;
        // Infinity, zero or a negative distance means no camera-distance limit.
        bool bounded = maxCameraDist < float.PositiveInfinity && maxCameraDist > 0f;
        float maxCamDist2 = bounded ? maxCameraDist * maxCameraDist : 0f;
        Vector3 eyePos = cam.transform.position;
        int newThisCall = 0;

        // Inactive objects are skipped (includeInactive false), so marks only land on the active
        // hierarchy.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
        foreach (Renderer rend in renderers) {
            Mesh rm = GetRenderMesh(rend);
            if (rm == null || !HasTriangleSubmesh(rm)) continue;
            // Vertex and index arrays cannot be read from a non-readable mesh, so it is left out.
            if (!rm.isReadable) continue;

            // State is keyed by shared mesh, so a mesh shared by several renderers gets its marks
            // from whichever renderer's transform is tested.
            MeshState st = GetOrCreateState(rm, rend);
            Vector3[] verts = rm.vertices;
            Vector3[] normals = rm.normals;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            Transform rt = rend.transform;

            int perRenderer = 0;
            for (int s = 0; s < st.originalSubTris.Length; ++s) {
                int[] tris = st.originalSubTris[s];
                if (tris == null) continue;
                if (IsSubmeshMeshListHidden(rend, s)) continue;

                HashSet<int> markedLocal = st.markedTris[s];
                for (int i = 0; i < tris.Length; i += 3) {
                    int localTri = i / 3;
                    bool inSet = markedLocal.Contains(localTri);
                    // Mark mode (mark == true) wants non-marked triangles,
                    // Erase mode (mark == false) wants marked triangles —
                    // the per-triangle state must *match* the direction.
                    if (mark && inSet) continue;
                    if (!mark && !inSet) continue;

                    int v0 = tris[i], v1 = tris[i+1], v2 = tris[i+2];
                    Vector3 w0 = rt.TransformPoint(verts[v0]);
                    Vector3 w1 = rt.TransformPoint(verts[v1]);
                    Vector3 w2 = rt.TransformPoint(verts[v2]);
                    Vector3 c = (w0 + w1 + w2) / 3f;
                    // Any one of the centroid or the three vertices inside the sphere is enough;
                    // the triangle is skipped only when all four are outside.
                    if ((c - worldCenter).sqrMagnitude > r2
                     && (w0 - worldCenter).sqrMagnitude > r2
                     && (w1 - worldCenter).sqrMagnitude > r2
                     && (w2 - worldCenter).sqrMagnitude > r2) continue;

                    // Reject triangles whose nearest vertex is further than
                    // maxCameraDist from the camera.
                    if (bounded) {
                        float d0 = (w0 - eyePos).sqrMagnitude;
                        float d1 = (w1 - eyePos).sqrMagnitude;
                        float d2 = (w2 - eyePos).sqrMagnitude;
                        if (Mathf.Min(d0, Mathf.Min(d1, d2)) > maxCamDist2) continue;
                    }

                    if (frontFacingOnly) {
                        // The summed vertex normals are not normalised; only the sign of the dot
                        // product is used. Without matching normals the winding cross product
                        // stands in.
                        Vector3 wn = hasNormals
                            ? rt.TransformDirection(normals[v0] + normals[v1] + normals[v2])
                            : Vector3.Cross(w1 - w0, w2 - w0);
                        // Skip triangles facing away from the camera.
                        Vector3 toCam = eyePos - c;
                        if (Vector3.Dot(wn, toCam) <= 0f) continue;
                    }

                    if (mark)
                        markedLocal.Add(localTri);
                    else
                        markedLocal.Remove(localTri);
                    newThisCall++;
                    perRenderer++;
                }
            }

            // Index buffers are rewritten only for renderers that changed, and only while the hide
            // is on.
            if (perRenderer > 0 && applied) RebuildMesh(st);
        }

        // Erase subtracts the count of removed marks; the clamp keeps the total at zero or above
        // if it ever drifted below the real number of marks.
        markedTriangleCount += mark ? newThisCall : -newThisCall;
        if (markedTriangleCount < 0) markedTriangleCount = 0;
        // Only commit an undo entry when the call actually changed marks.
        if (newThisCall > 0) {
            CommitUndoIfNeeded();
            NotifyMarkedChanged();
            if (applied) NotifyHiddenChanged();
        }
        return newThisCall;
    }

    /// <summary>
    /// Lasso mode: mark the triangles whose screen-space projected
    /// centroid or any vertex falls inside the polygon. Adds to the
    /// existing marks. Front-facing triangles only, so the back side of
    /// the model doesn't get swept in.
    /// Returns number of newly marked triangles.
    /// </summary>
    public int Ghost(List<Vector2> screenPolygon)
    {
        return MarkPolygon(screenPolygon, true, true);
    }

    /// <summary>
    /// add false removes marks from triangles inside the lasso instead of adding them. Fewer than
    /// three points cannot enclose an area.
    /// </summary>
    public int MarkPolygon(List<Vector2> screenPolygon, bool add, bool frontFacingOnly)
    {
        if (screenPolygon == null || screenPolygon.Count < 3) return 0;
        Transform root = ResolveRoot();
        if (root == null) return 0;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null) return 0;

        // Bounding box of the lasso for cheap rejection before the
        // polygon test.
        Vector2 polyLo, polyHi;
        // The box is computed once per call and reused for all four point tests of every triangle.
        PolygonBounds(screenPolygon, out polyLo, out polyHi);

        int newThisCall = 0;

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
        foreach (Renderer rend in renderers) {
            Mesh rm = GetRenderMesh(rend);
            if (rm == null || !HasTriangleSubmesh(rm)) continue;
            if (!rm.isReadable) continue;

            MeshState st = GetOrCreateState(rm, rend);
            Vector3[] verts = rm.vertices;
            Vector3[] normals = rm.normals;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            Transform rt = rend.transform;

            int perRenderer = 0;
            for (int s = 0; s < st.originalSubTris.Length; ++s) {
                int[] tris = st.originalSubTris[s];
                if (tris == null) continue;
                // User's per-submesh hide flag honoured here too.
                if (IsSubmeshMeshListHidden(rend, s)) continue;

                HashSet<int> markedLocal = st.markedTris[s];
                for (int i = 0; i < tris.Length; i += 3) {
                    int localTri = i / 3;
                    bool alreadyMarked = markedLocal.Contains(localTri);
                    if ( add &&  alreadyMarked) continue;
                    if (!add && !alreadyMarked) continue;

                    int v0 = tris[i], v1 = tris[i+1], v2 = tris[i+2];
                    Vector3 w0 = rt.TransformPoint(verts[v0]);
                    Vector3 w1 = rt.TransformPoint(verts[v1]);
                    Vector3 w2 = rt.TransformPoint(verts[v2]);
                    Vector3 wc = (w0 + w1 + w2) / 3f;

                    if (frontFacingOnly) {
                        Vector3 wn = hasNormals
                            ? rt.TransformDirection(normals[v0] + normals[v1] + normals[v2])
                            : Vector3.Cross(w1 - w0, w2 - w0);
                        // Skip triangles facing away from the camera.
                        Vector3 toCam = cam.transform.position - wc;
                        if (Vector3.Dot(wn, toCam) <= 0f) continue;
                    }

                    // A triangle is in the lasso when its centroid or any
                    // of its vertices projects inside the polygon.
                    bool inside = false;
                    // Checking the centroid first catches triangles larger than the lasso whose
                    // vertices all fall outside it.
                    if (ScreenPointInLasso(cam.WorldToScreenPoint(wc), screenPolygon, polyLo, polyHi)) inside = true;
                    else if (ScreenPointInLasso(cam.WorldToScreenPoint(w0), screenPolygon, polyLo, polyHi)) inside = true;
                    else if (ScreenPointInLasso(cam.WorldToScreenPoint(w1), screenPolygon, polyLo, polyHi)) inside = true;
                    else if (ScreenPointInLasso(cam.WorldToScreenPoint(w2), screenPolygon, polyLo, polyHi)) inside = true;
                    if (!inside) continue;

                    if (add)
                        markedLocal.Add(localTri);
                    else
                        markedLocal.Remove(localTri);
                    newThisCall++;
                    perRenderer++;
                }
            }

            if (perRenderer > 0 && applied) RebuildMesh(st);
        }

        markedTriangleCount += add ? newThisCall : -newThisCall;
        if (markedTriangleCount < 0) markedTriangleCount = 0;
        if (newThisCall > 0) {
            CommitUndoIfNeeded();
            NotifyMarkedChanged();
            if (applied) NotifyHiddenChanged();
        }
        return newThisCall;
    }

    /// <summary>
    /// Mark (or unmark) every triangle of the connected component that
    /// contains the hit triangle. The hit must be on a readable
    /// MeshCollider whose renderer carries the mesh.
    /// Returns the number of triangles changed.
    /// </summary>
    public int MarkConnectedComponent(RaycastHit hit, bool add)
    {
        // The root must resolve even though the hit renderer is used directly, so hits outside any
        // loaded model are refused.
        if (ResolveRoot() == null) return 0;

        Collider hitCollider = hit.collider;
        if (hitCollider == null) return 0;

        // The renderer carrying the hit collider owns the mesh state.
        Renderer rend = hitCollider.GetComponent<Renderer>();
        if (rend == null) rend = hitCollider.GetComponentInParent<Renderer>();
        if (rend == null) return 0;

        Mesh rm = GetRenderMesh(rend);
        if (rm == null || !HasTriangleSubmesh(rm) || !rm.isReadable)
            return 0;

        MeshCollider mc = hitCollider as MeshCollider;
        // The triangle index from the raycast refers to the collider mesh, which may differ from
        // the render mesh once RebuildMesh has baked a filtered or posed copy.
        if (mc == null || mc.sharedMesh == null || !mc.sharedMesh.isReadable) return 0;

        Mesh meshForTriangles = mc.sharedMesh;
        int triIndex = hit.triangleIndex;
        if (triIndex < 0) return 0;
        int[] tris = meshForTriangles.triangles;
        // Guards against a triangle index that is beyond the collider mesh's index buffer.
        if (triIndex * 3 + 2 >= tris.Length) return 0;
        Vector3[] localVerts = meshForTriangles.vertices;
        Vector3 seedL0 = localVerts[tris[triIndex * 3 + 0]];
        Vector3 seedL1 = localVerts[tris[triIndex * 3 + 1]];
        Vector3 seedL2 = localVerts[tris[triIndex * 3 + 2]];

        MeshState st = GetOrCreateState(rm, rend);
        EnsureComponents(st);
        MeshConnectivity.Components cc = st.components;
        if (cc == null || cc.globalCount == 0) return 0;

        // The seed is matched by vertex positions rather than by index, because the collider index
        // space need not equal the original submesh index space.
        int seed = cc.FindTriangle(seedL0, seedL1, seedL2);
        if (seed < 0) {
            return 0;
        }

        int label = cc.labelByGlobal[seed];
        int newThisCall = 0;

        for (int gt = 0; gt < cc.globalCount; ++gt)
        {
            if (cc.labelByGlobal[gt] != label) continue;

            int s = cc.globalSub[gt];
            if (IsSubmeshMeshListHidden(rend, s)) continue;

            int local = cc.globalLocal[gt];
            HashSet<int> markedLocal = st.markedTris[s];
            if (add)
            {
                // HashSet.Add and Remove report whether anything changed, so already-matching
                // triangles are not counted.
                if (markedLocal.Add(local)) newThisCall++;
            }
            else
            {
                if (markedLocal.Remove(local)) newThisCall++;
            }
        }

        if (newThisCall > 0 && applied) RebuildMesh(st);

        markedTriangleCount += add ? newThisCall : -newThisCall;
        if (markedTriangleCount < 0) markedTriangleCount = 0;
        if (newThisCall > 0) {
            CommitUndoIfNeeded();
            NotifyMarkedChanged();
            if (applied) NotifyHiddenChanged();
        }
        return newThisCall;
    }

    /// <summary>
    /// True if the hide is on and the hit landed on a marked triangle.
    /// Returns false for anything without a readable MeshCollider.
    /// </summary>
    public bool IsHitHidden(RaycastHit hit)
    {
        // Marks can only hide anything while the hide is on.
        if (!applied || markedTriangleCount == 0) return false;
        Collider c = hit.collider;
        if (c == null) return false;

        MeshCollider mc = c as MeshCollider;
        if (mc == null || mc.sharedMesh == null || !mc.sharedMesh.isReadable) return false;

        Renderer rend = c.GetComponent<Renderer>();
        if (rend == null) rend = c.GetComponentInParent<Renderer>();
        if (rend == null) return false;
        Mesh rm = GetRenderMesh(rend);
        if (rm == null || !HasTriangleSubmesh(rm) || !rm.isReadable) return false;

        MeshState st;
        if (!states.TryGetValue(rm, out st)) return false;

        int triIndex = hit.triangleIndex;
        if (triIndex < 0) return false;

        Mesh mForTris = mc.sharedMesh;
        int[] tris = mForTris.triangles;
        if (triIndex * 3 + 2 >= tris.Length) return false;
        Vector3[] verts = mForTris.vertices;
        Vector3 l0 = verts[tris[triIndex * 3 + 0]];
        Vector3 l1 = verts[tris[triIndex * 3 + 1]];
        Vector3 l2 = verts[tris[triIndex * 3 + 2]];

        EnsureComponents(st);
        MeshConnectivity.Components cc = st.components;
        if (cc == null || cc.globalCount == 0) return false;
        int gt = cc.FindTriangle(l0, l1, l2);
        if (gt < 0) return false;
        int s = cc.globalSub[gt];
        int local = cc.globalLocal[gt];
        // Guards against a connectivity table whose submesh index is outside this state's arrays.
        if (s < 0 || s >= st.markedTris.Length) return false;
        return st.markedTris[s].Contains(local);
    }

    /// <summary>
    /// Return a clone of the given render mesh whose submeshes hold the
    /// full original topology, so a dilation pass can draw the whole
    /// surface while the marked faces are hidden. Vertex attributes are
    /// copied from the original. The clone is created lazily and cached.
    /// Returns <paramref name="renderMesh"/> unchanged when nothing is
    /// hidden, and null when it is null.
    /// </summary>
    public Mesh GetDilateMesh(Mesh renderMesh)
    {
        if (renderMesh == null) return null;
        // Without hidden faces the render mesh already has the full topology, so no clone is made.
        if (!applied || markedTriangleCount == 0) return renderMesh;
        MeshState st;
        if (!states.TryGetValue(renderMesh, out st) || st == null) return renderMesh;

        bool any = false;
        for (int s = 0; s < st.markedTris.Length && !any; ++s) {
            if (st.markedTris[s] != null && st.markedTris[s].Count > 0)
                any = true;
        }
        if (!any) return renderMesh;

        if (st.dilateMesh == null) {
            // The clone copies the current shared mesh, whose index buffers may already be
            // filtered, so every triangle submesh is reset to its snapshot.
            st.dilateMesh = UnityEngine.Object.Instantiate(st.mesh);
            st.dilateMesh.name = st.mesh.name + " (DilateFull)";
            for (int s = 0; s < st.originalSubTris.Length; ++s) {
                if (st.originalSubTris[s] != null)
                    st.dilateMesh.SetTriangles(st.originalSubTris[s], s);
            }
            // Fresh instance holds bind pose; re-project on next refresh.
            st.clonePoseVersion = -1;
        }
        RefreshClonePose(st);
        return st.dilateMesh;
    }

    /// <summary>Re-project clone vertices to the skeleton's current pose via
    /// SkinnedMeshSnapshot, so dilation/hidden-face meshes follow live
    /// animation rather than the bind pose. Gated on the snapshot's
    /// poseVersion. Skipped for non-skinned renderers.</summary>
    private void RefreshClonePose(MeshState st)
    {
        if (st == null) return;
        SkinnedMeshSnapshot snap = SkinnedMeshSnapshot.Instance;
        if (snap == null) return;
        SkinnedMeshRenderer smr = st.renderer as SkinnedMeshRenderer;
        if (smr == null) return;
        // Re-projection only runs when the snapshot pose moved since the clones were last posed.
        if (st.clonePoseVersion == snap.poseVersion) return;
        bool any = false;
        if (st.dilateMesh != null)
            any |= snap.ApplyPosedVertices(smr, st.dilateMesh);
        if (st.hiddenMesh != null)
            any |= snap.ApplyPosedVertices(smr, st.hiddenMesh);
        // The version is recorded only if a projection succeeded, so a failed attempt is retried
        // on the next access.
        if (any) st.clonePoseVersion = snap.poseVersion;
    }

    /// <summary>Static accessor for renderer code. Returns the original
    /// mesh when there is no active MeshGhoster, so callers can call this
    /// unconditionally.</summary>
    public static Mesh DilateMeshFor(Mesh renderMesh)
    {
        return Active != null ? Active.GetDilateMesh(renderMesh) : renderMesh;
    }

    /// <summary>True when the hide is on and the given shared mesh has
    /// marked triangles in this submesh.</summary>
    public bool HasHiddenFaces(Mesh renderMesh, int submesh)
    {
        if (!applied || markedTriangleCount == 0 || renderMesh == null) return false;
        MeshState st;
        if (!states.TryGetValue(renderMesh, out st)) return false;
        if (st == null) return false;
        if (submesh < 0 || submesh >= st.markedTris.Length) return false;
        HashSet<int> set = st.markedTris[submesh];
        return set != null && set.Count > 0;
    }

    /// <summary>Temporarily put the full original topology back into the
    /// submeshes that have marks. Returns false when there's nothing to
    /// expand (no marks, or hide off). Undone via EndFullTriangles.</summary>
    public bool BeginFullTriangles(Mesh renderMesh)
    {
        // Each call that returns true should be paired with EndFullTriangles; a false result
        // changed nothing.
        if (!applied || markedTriangleCount == 0 || renderMesh == null) return false;
        MeshState st;
        if (!states.TryGetValue(renderMesh, out st)) return false;
        if (st == null || st.mesh == null) return false;
        bool any = false;
        for (int s = 0; s < st.originalSubTris.Length; ++s) {
            if (st.originalSubTris[s] == null) continue;
            if (st.markedTris[s] == null || st.markedTris[s].Count == 0) continue;
            // Only submeshes with marks are rewritten; the others already hold the full topology.
            st.mesh.SetTriangles(st.originalSubTris[s], s);
            any = true;
        }
        // The posed snapshot is rebaked so it reflects the restored topology.
        if (any) RebakePosedFor(st);
        return any;
    }

    private void RebakePosedFor(MeshState st)
    {
        if (st == null) return;
        SkinnedMeshSnapshot snap = SkinnedMeshSnapshot.Instance;
        if (snap == null) return;
        SkinnedMeshRenderer smr = st.renderer as SkinnedMeshRenderer;
        if (smr != null) snap.RebakeFor(smr);
    }

    /// <summary>Restore the visible-only submesh index buffers after
    /// BeginFullTriangles and refresh the posed snapshot.</summary>
    public void EndFullTriangles(Mesh renderMesh)
    {
        if (renderMesh == null) return;
        MeshState st;
        if (!states.TryGetValue(renderMesh, out st)) return;
        if (st == null || st.mesh == null) return;
        // With the hide off the full buffers are already correct, so nothing is re-filtered.
        if (!applied) return;
        for (int s = 0; s < st.originalSubTris.Length; ++s) {
            if (st.originalSubTris[s] == null) continue;
            if (st.markedTris[s] == null || st.markedTris[s].Count == 0) continue;
            // The cached filtered array is reused when present; otherwise it is built and cached.
            int[] filtered = st.filteredSubTris != null ? st.filteredSubTris[s] : null;
            if (filtered == null)
                filtered = BuildFilteredTriangles(st, s);
            st.mesh.SetTriangles(filtered, s);
        }
        RebakePosedFor(st);
    }

    private int[] BuildFilteredTriangles(MeshState st, int s)
    {
        int[] du = st.originalSubTris[s];
        HashSet<int> set = st.markedTris[s];
        // Capacity is the full length, an upper bound on how many visible indices remain.
        List<int> vis = new List<int>(du.Length);
        for (int i = 0; i < du.Length; i += 3) {
            int localTri = i / 3;
            if (set.Contains(localTri)) continue;
            vis.Add(du[i + 0]);
            vis.Add(du[i + 1]);
            vis.Add(du[i + 2]);
        }
        int[] filtered = vis.ToArray();
        // The cache array is allocated on first need and shared by all submeshes of this state.
        if (st.filteredSubTris == null) st.filteredSubTris = new int[st.originalSubTris.Length][];
        st.filteredSubTris[s] = filtered;
        return filtered;
    }

    /// <summary>
    /// Return a mesh containing only the marked (hidden) triangles of
    /// <paramref name="renderMesh"/>. Returns null when the hide is off or
    /// no triangles of this mesh are marked.
    /// Lazily cached per shared mesh; the cache is dropped whenever marks
    /// change (NotifyMarkedChanged).
    /// </summary>
    public Mesh GetHiddenFacesMesh(Mesh renderMesh)
    {
        if (renderMesh == null) return null;
        if (!applied || markedTriangleCount == 0) return null;
        MeshState st;
        if (!states.TryGetValue(renderMesh, out st)) return null;
        if (st == null || st.mesh == null) return null;

        bool any = false;
        for (int s = 0; s < st.markedTris.Length; ++s) {
            if (st.markedTris[s] != null && st.markedTris[s].Count > 0) {
                any = true;
                break;
            }
        }
        if (!any) return null;

        if (st.hiddenMesh == null) {
            st.hiddenMesh = UnityEngine.Object.Instantiate(st.mesh);
            st.hiddenMesh.name = st.mesh.name + " (HiddenFaces)";
            for (int s = 0; s < st.originalSubTris.Length; ++s) {
                int[] du = st.originalSubTris[s];
                if (du == null) continue;
                HashSet<int> set = st.markedTris[s];
                // HashSet order is arbitrary, so triangle order in this mesh is not the original
                // order; only the set of triangles matches.
                List<int> hid = new List<int>(set != null ? set.Count * 3 : 0);
                if (set != null) {
                    foreach (int localTri in set) {
                        hid.Add(du[localTri * 3 + 0]);
                        hid.Add(du[localTri * 3 + 1]);
                        hid.Add(du[localTri * 3 + 2]);
                    }
                }
                // Every triangle submesh is overwritten, including unmarked ones, which become
                // empty.
                st.hiddenMesh.SetTriangles(hid, s);
            }
            // Fresh instance holds bind pose; re-project on next refresh.
            st.clonePoseVersion = -1;
        }
        RefreshClonePose(st);
        return st.hiddenMesh;
    }

    /// <summary>
    /// Also drops the hidden-faces clones, so one call frees every clone this component made.
    /// </summary>
    private void DestroyDilateMeshes()
    {
        foreach (MeshState st in states.Values) {
            if (st != null && st.dilateMesh != null) {
                UnityEngine.Object.Destroy(st.dilateMesh);
                st.dilateMesh = null;
            }
        }
        DestroyHiddenFacesMeshes();
    }

    private void DestroyHiddenFacesMeshes()
    {
        foreach (MeshState st in states.Values) {
            if (st != null && st.hiddenMesh != null) {
                UnityEngine.Object.Destroy(st.hiddenMesh);
                st.hiddenMesh = null;
            }
        }
    }

    /// <summary>First-access lazy build of the connectivity table. Skinned
    /// meshes use the current posed vertices when available.</summary>
    private void EnsureComponents(MeshState st)
    {
        if (st == null || st.components != null) return;
        if (st.mesh == null || !st.mesh.isReadable) return;

        Vector3[] posedV = st.mesh.vertices;
        SkinnedMeshRenderer smrR = st.renderer as SkinnedMeshRenderer;
        // The posed vertices are used only when the vertex count matches; otherwise positions
        // would not line up with the original indices.
        if (smrR != null && SkinnedMeshSnapshot.Instance != null) {
            Mesh posed = SkinnedMeshSnapshot.Instance.PosedMesh(smrR);
            if (posed != null && posed != st.mesh && posed.isReadable
                && posed.vertexCount == st.mesh.vertexCount) {
                posedV = posed.vertices;
            }
        }
        // Connectivity is built on the original submesh triangles, so marks and hidden faces do
        // not split components.
        st.components = MeshConnectivity.Build(posedV, st.originalSubTris, componentWeldEpsilon, componentConnectByEdge);
    }

    /// <summary>Drop the connectivity table of every skinned mesh so it is
    /// rebuilt for the new pose. Rigid meshes keep their table.</summary>
    public void InvalidateComponentsForPose()
    {
        foreach (KeyValuePair<Mesh, MeshState> kv in states) {
            MeshState st = kv.Value;
            // Rigid meshes keep their table because their local vertices do not move with the
            // pose.
            if (st != null && (st.renderer as SkinnedMeshRenderer) != null)
                st.components = null;
        }
    }

    /// <summary>
    /// Toggle (or set) whether marked triangles are actually removed from
    /// the rendered mesh. False = all triangles visible; flipping to true
    /// rewrites the index buffer.
    /// </summary>
    public void SetApplied(bool hide)
    {
        // Setting the current value does nothing and fires no events.
        if (applied == hide) return;
        applied = hide;
        foreach (MeshState st in states.Values)
            RebuildMesh(st);
        // Marks are unchanged, but the marked-changed path is what drops the cached hidden-faces
        // meshes.
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    public void ToggleApplied() { SetApplied(!applied); }

    /// <summary>
    /// Swap the state: triangles that were unmarked become marked, and
    /// triangles that were marked become unmarked.
    /// </summary>
    public void InvertMarked()
    {
        Transform root = ResolveRoot();
        if (root == null) return;

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
        foreach (Renderer rend in renderers) {
            Mesh rm = GetRenderMesh(rend);
            if (rm == null || !HasTriangleSubmesh(rm)) continue;
            if (!rm.isReadable) continue;
            // Disabled renderers get no new state here, but any existing state is inverted below
            // along with the rest.
            if (!rend.enabled) continue;
            GetOrCreateState(rm, rend);
        }

        int newTotal = 0;
        // All tracked states are inverted, including meshes first seen elsewhere that are not
        // under the current root.
        foreach (MeshState st in states.Values) {
            for (int s = 0; s < st.originalSubTris.Length; ++s) {
                int[] tris = st.originalSubTris[s];
                if (tris == null) continue;
                HashSet<int> old = st.markedTris[s];
                int triCount = tris.Length / 3;
                // Each submesh gets a new set holding exactly the triangles not marked before, so
                // inverting twice gives back the original marks.
                HashSet<int> flipped = new HashSet<int>();
                for (int localTri = 0; localTri < triCount; ++localTri) {
                    if (!old.Contains(localTri)) flipped.Add(localTri);
                }
                st.markedTris[s] = flipped;
                newTotal += flipped.Count;
            }
            if (applied) RebuildMesh(st);
        }

        markedTriangleCount = newTotal;
        // Outside an open undo group this records nothing.
        CommitUndoIfNeeded();
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    /// <summary>
    /// Rebuild the rendered mesh with all original triangles, clear every
    /// mark, turn the hide off and drop the undo history.
    /// </summary>
    public void Restore()
    {
        // Marks are cleared and the hide is turned off before rebuilding, so every submesh gets
        // its full original buffer.
        bool wasApplied = applied;
        applied = false;
        foreach (MeshState st in states.Values) {
            for (int s = 0; s < st.markedTris.Length; ++s)
                st.markedTris[s].Clear();
            RebuildMesh(st);
        }
        markedTriangleCount = 0;
        ClearUndoHistory();
        NotifyMarkedChanged();
        if (wasApplied) NotifyHiddenChanged();
    }

    /// <summary>
    /// Capture the current set of marked triangles per submesh per renderer.
    /// Triangle indices are in the original submesh index space, and
    /// renderers are keyed by their position in
    /// GetComponentsInChildren&lt;Renderer&gt;().
    /// </summary>
    public Selection CaptureSelection()
    {
        Selection sel = new Selection();
        Transform root = ResolveRoot();
        if (root == null) return sel;

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
        foreach (Renderer rend in renderers) {
            RendererMarks rm = new RendererMarks();
            Mesh mesh = GetRenderMesh(rend);
            // Renderers with no state still get an empty entry, which keeps the list index aligned
            // with the renderer order that SetMarksFromSelection relies on.
            MeshState st = (mesh != null && states.ContainsKey(mesh)) ? states[mesh] : null;
            if (st != null) {
                for (int s = 0; s < st.markedTris.Length; ++s) {
                    HashSet<int> set = st.markedTris[s];
                    if (set.Count == 0) continue;
                    SubmeshMarks sm = new SubmeshMarks();
                    sm.submesh = s;
                    sm.tris.AddRange(set);
                    sm.tris.Sort();
                    rm.submeshes.Add(sm);
                }
            }
            sel.renderers.Add(rm);
        }
        return sel;
    }

    /// <summary>
    /// Replace the current marks with a previously captured selection,
    /// set the hide state and drop the undo history.
    /// </summary>
    public void ApplySelection(Selection sel, bool hide)
    {
        // Without a root there is nothing to map the selection onto, so marks, hide state and
        // history are left as they are.
        if (ResolveRoot() == null) return;

        // History is dropped before the marks change, so no undo step can return to marks from
        // before the swap.
        ClearUndoHistory();
        SetMarksFromSelection(sel);
        // The flag is set directly rather than through SetApplied, so every state is rebuilt below
        // even when the flag did not change.
        applied = hide;
        foreach (MeshState st in states.Values)
            RebuildMesh(st);
        NotifyMarkedChanged();
        NotifyHiddenChanged();
    }

    /// <summary>
    /// Every existing mark is cleared first, so renderers beyond the selection's length, or with no
    /// entry in it, end up unmarked.
    /// </summary>
    private int SetMarksFromSelection(Selection sel)
    {
        foreach (MeshState st in states.Values) {
            for (int s = 0; s < st.markedTris.Length; ++s)
                st.markedTris[s].Clear();
        }

        int total = 0;
        Transform root = ResolveRoot();
        if (root != null && sel != null) {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
            // Renderers are matched by position, so a selection only lines up with a hierarchy
            // whose active renderers come back in the same order.
            int n = Mathf.Min(renderers.Length, sel.renderers.Count);
            for (int r = 0; r < n; ++r) {
                Renderer rend = renderers[r];
                Mesh rm = GetRenderMesh(rend);
                if (rm == null || !HasTriangleSubmesh(rm)) continue;
                if (!rm.isReadable) continue;

                MeshState st = GetOrCreateState(rm, rend);
                RendererMarks rmarks = sel.renderers[r];
                foreach (SubmeshMarks sm in rmarks.submeshes) {
                    if (sm.submesh < 0 || sm.submesh >= st.originalSubTris.Length) continue;
                    int[] tris = st.originalSubTris[sm.submesh];
                    if (tris == null) continue;
                    int triCount = tris.Length / 3;
                    HashSet<int> markedLocal = st.markedTris[sm.submesh];
                    foreach (int localTri in sm.tris) {
                        // Out-of-range submesh and triangle indices are skipped, so a selection
                        // captured from a different mesh cannot index past the buffers.
                        if (localTri < 0 || localTri >= triCount) continue;
                        if (markedLocal.Add(localTri))
                            total++;
                    }
                }
            }
        }
        markedTriangleCount = total;
        return total;
    }

    // ----- Undo / redo for edits that change marks (mark, erase, invert).
    /// <summary>Edit grouping: mouse-down .. mouse-up. Edits inside the
    /// group snapshot once, at the first real mark change, against the
    /// state at group start — so a whole drag/lasso is ONE undo step, and
    /// groups that change nothing add nothing.</summary>
    public void BeginUndoGroup()
    {
        if (groupOpen) return;
        groupOpen = true;
        groupCommitted = false;
        // The baseline is the state before the first edit of the group; a group already open is
        // kept, so nested begins keep the earlier baseline.
        groupBaseline = CaptureSelection();
    }

    /// <summary>
    /// Closing a group that never committed leaves no undo step.
    /// </summary>
    public void EndUndoGroup() { groupOpen = false; groupBaseline = null; }

    /// <summary>
    /// Only the first change in an open group pushes the baseline captured at BeginUndoGroup; later
    /// changes in the same drag add nothing. Edits made with no open group are not recorded.
    /// </summary>
    private void CommitUndoIfNeeded()
    {
        if (!groupOpen || groupCommitted) return;
        // The oldest entry is dropped once the stack exceeds undoLimit, which is floored at 1;
        // e.g. with undoLimit 64 the 65th push removes index 0.
        undoStack.Add(groupBaseline != null ? groupBaseline : new Selection());
        if (undoStack.Count > Mathf.Max(1, undoLimit))
            undoStack.RemoveAt(0);
        // A new edit invalidates any redo branch.
        redoStack.Clear();
        groupCommitted = true;
    }

    /// <summary>Undo the last mark-changing edit.
    /// True when a step was taken. The current marks become redoable.</summary>
    public bool UndoMarks()
    {
        if (undoStack.Count == 0) return false;
        Selection current = CaptureSelection();
        Selection prev = undoStack[undoStack.Count - 1];
        undoStack.RemoveAt(undoStack.Count - 1);
        redoStack.Add(current);
        ApplyMarksKeepApplied(prev);
        return true;
    }

    /// <summary>Redo the last undone edit. True when marks were restored.</summary>
    public bool RedoMarks()
    {
        if (redoStack.Count == 0) return false;
        Selection current = CaptureSelection();
        Selection next = redoStack[redoStack.Count - 1];
        redoStack.RemoveAt(redoStack.Count - 1);
        undoStack.Add(current);
        ApplyMarksKeepApplied(next);
        return true;
    }

    /// <summary>Drop editing history and any open undo group.</summary>
    public void ClearUndoHistory()
    {
        undoStack.Clear();
        redoStack.Clear();
        groupOpen = false;
        groupCommitted = false;
        groupBaseline = null;
    }

    /// <summary>
    /// Unlike ApplySelection this keeps the hide flag and the undo stacks untouched.
    /// </summary>
    private void ApplyMarksKeepApplied(Selection sel)
    {
        SetMarksFromSelection(sel);
        foreach (MeshState st in states.Values)
            RebuildMesh(st);
        NotifyMarkedChanged();
        if (applied) NotifyHiddenChanged();
    }

    /// <summary>
    /// Snapshot of every renderer's currently-marked triangles in shared-asset LOCAL
    /// space, as an ordered triple list per renderer (three consecutive
    /// entries form one triangle).
    /// </summary>
    public List<MarkedGeometry> GetMarkedGeometry()
    {
        // Indices are in the shared mesh's vertex space; a caller needs the renderer's transform
        // or pose to get world positions.
        List<MarkedGeometry> result = new List<MarkedGeometry>();

        foreach (MeshState st in states.Values)
        {
            if (st == null || st.mesh == null || st.renderer == null) continue;

            MarkedGeometry mg = null;
            for (int s = 0; s < st.markedTris.Length; ++s)
            {
                HashSet<int> set = st.markedTris[s];
                if (set.Count == 0) continue;
                int[] tris = st.originalSubTris[s];
                if (tris == null) continue;

                if (mg == null)
                {
                    mg = new MarkedGeometry();
                    mg.renderer = st.renderer;
                    mg.sourceMesh = st.mesh;
                }

                foreach (int localTri in set)
                {
                    int i = localTri * 3;
                    // Skips marks that point past the submesh's index buffer.
                    if (i + 2 >= tris.Length) continue;
                    mg.triangleVertexIndices.Add(tris[i]);
                    mg.triangleVertexIndices.Add(tris[i + 1]);
                    mg.triangleVertexIndices.Add(tris[i + 2]);
                }
            }

            if (mg != null && mg.triangleVertexIndices.Count > 0)
                result.Add(mg);
        }

        return result;
    }

    /// <summary>Rewrite the mesh's submesh index buffers: all original
    /// triangles when the hide is off or a submesh has no marks, the
    /// unmarked ones otherwise. Refreshes a MeshCollider on the renderer.</summary>
    private void RebuildMesh(MeshState st)
    {
        if (st == null || st.mesh == null || st.renderer == null) return;

        Mesh mesh = st.mesh;
        int indexCount = 0;
        for (int s = 0; s < st.originalSubTris.Length; ++s) {
            int[] tris = st.originalSubTris[s];
            if (tris == null) continue;
            HashSet<int> set = st.markedTris[s];
            // A submesh with no marks, or every submesh while the hide is off, gets the snapshot
            // and its filtered cache is cleared.
            if (!applied || set.Count == 0) {
                mesh.SetTriangles(tris, s);
                if (st.filteredSubTris != null) st.filteredSubTris[s] = null;
                indexCount += tris.Length;
            } else {
                int[] filtered = BuildFilteredTriangles(st, s);
                mesh.SetTriangles(filtered, s);
                indexCount += filtered.Length;
            }
        }

        MeshCollider mc = st.renderer.GetComponent<MeshCollider>();
        if (mc == null) return;

        Mesh colliderMesh = mesh;
        SkinnedMeshRenderer smr = st.renderer as SkinnedMeshRenderer;
        // A skinned renderer's collider takes the rebaked posed mesh; if that fails the render
        // mesh is used.
        if (smr != null && SkinnedMeshSnapshot.Instance != null)
            colliderMesh = SkinnedMeshSnapshot.Instance.RebakeFor(smr);
        if (colliderMesh == null) colliderMesh = mesh;

        // A collider must not be given a mesh with no triangles, so it is detached when everything
        // is hidden.
        if (indexCount == 0) {
            mc.sharedMesh = null;
            return;
        }
        if (colliderBaker != null) {
            colliderBaker.BakeSingleCollider(mc, colliderMesh, null);
            return;
        }
        // Clear first so the collider picks up the changed mesh.
        mc.sharedMesh = null;
        mc.sharedMesh = colliderMesh;
    }

    private static Mesh GetRenderMesh(Renderer rend)
    {
        if (rend == null) return null;
        // Renderers carrying GhostOverlayMarker are never treated as model meshes.
        if (rend.GetComponent<GhostOverlayMarker>() != null) return null;
        SkinnedMeshRenderer smr = rend as SkinnedMeshRenderer;
        if (smr != null) return smr.sharedMesh;
        MeshFilter mf = rend.GetComponent<MeshFilter>();
        return mf != null ? mf.sharedMesh : null;
    }

    private MeshState GetOrCreateState(Mesh mesh, Renderer renderer)
    {
        MeshState st;
        // The snapshot is taken once per shared mesh and never refreshed, so it must be created
        // while the buffers are still unfiltered.
        if (states.TryGetValue(mesh, out st)) return st;

        int subCount = mesh.subMeshCount;
        st = new MeshState();
        st.mesh = mesh;
        st.renderer = renderer;
        st.originalSubTris = new int[subCount][];
        st.markedTris = new HashSet<int>[subCount];
        for (int s = 0; s < subCount; ++s) {
            // Non-triangle submeshes keep a null entry, which every loop skips, so submesh indices
            // stay aligned with the mesh.
            st.originalSubTris[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : null;
            st.markedTris[s] = new HashSet<int>();
        }
        states[mesh] = st;
        return st;
    }

    private static bool HasTriangleSubmesh(Mesh mesh)
    {
        if (mesh == null) return false;
        for (int s = 0; s < mesh.subMeshCount; ++s) {
            if (mesh.GetTopology(s) == MeshTopology.Triangles) return true;
        }
        return false;
    }

    /// <summary>
    /// modelRoot wins; otherwise the importer's current model; null disables every edit.
    /// </summary>
    private Transform ResolveRoot()
    {
        if (modelRoot != null) return modelRoot;
        if (modelImporter != null && modelImporter.currentModel != null)
            return modelImporter.currentModel.transform;
        return null;
    }

    private static void PolygonBounds(List<Vector2> poly, out Vector2 lo, out Vector2 hi)
    {
        // The bounds start inverted so the first point sets both corners.
        lo = new Vector2(float.MaxValue, float.MaxValue);
        hi = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < poly.Count; ++i) {
            Vector2 p = poly[i];
            if (p.x < lo.x) lo.x = p.x;
            if (p.y < lo.y) lo.y = p.y;
            if (p.x > hi.x) hi.x = p.x;
            if (p.y > hi.y) hi.y = p.y;
        }
    }

    /// <summary>
    /// Points whose depth is at or behind the camera plane project to meaningless screen
    /// coordinates, so they are rejected before the box and polygon tests.
    /// </summary>
    private static bool ScreenPointInLasso(Vector3 sp, List<Vector2> poly, Vector2 lo, Vector2 hi)
    {
        // Behind the camera.
        if (sp.z <= 0f) return false;
        if (sp.x < lo.x || sp.x > hi.x || sp.y < lo.y || sp.y > hi.y) return false;
        return PointInPolygon(new Vector2(sp.x, sp.y), poly);
    }

    /// <summary>
    /// Even-odd ray cast: a horizontal ray from p toggles inside at each edge it crosses. The
    /// straddle test guarantees a.y != b.y, so the division never hits zero.
    /// </summary>
    private static bool PointInPolygon(Vector2 p, List<Vector2> poly)
    {
        bool inside = false;
        int count = poly.Count;
        for (int i = 0, j = count - 1; i < count; j = i++) {
            Vector2 a = poly[i];
            Vector2 b = poly[j];
            // Example: edge from (0,0) to (0,10) with p=(−1,5) straddles y=5 and the crossing x is
            // 0, so p.x < 0 toggles inside once.
            if ((a.y > p.y) != (b.y > p.y) &&
                p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
        }
        return inside;
    }

    [Serializable]
    public class RendererMarks
    {
        public List<SubmeshMarks> submeshes = new List<SubmeshMarks>();
    }

    [Serializable]
    public class SubmeshMarks
    {
        public int submesh;
        public List<int> tris = new List<int>();
    }

    [Serializable]
    public class Selection
    {
        public List<RendererMarks> renderers = new List<RendererMarks>();
    }

    public class MarkedGeometry
    {
        public Renderer       renderer;
        public Mesh           sourceMesh;
        public List<int>      triangleVertexIndices = new List<int>();
    }

    // ---------------------------------------------------------------------

    private class MeshState
    {
        public Mesh mesh;
        // The renderer this mesh belongs to (SkinnedMeshRenderer or
        // MeshRenderer). Used to find its MeshCollider and skinning pose.
        public Renderer renderer;
        public int[][] originalSubTris;
        public HashSet<int>[] markedTris;
        /// <summary>Triangle connectivity, built lazily on first use and
        /// dropped for skinned meshes when the pose changes.</summary>
        public MeshConnectivity.Components components;
        /// <summary>
        /// Clone of mesh with the full original topology in every submesh,
        /// for the dilation pass. Created lazily.
        /// </summary>
        public Mesh dilateMesh;
        /// <summary>
        /// Clone of mesh holding only the marked triangles. Created lazily
        /// and destroyed whenever marks change.
        /// </summary>
        public Mesh hiddenMesh;
        /// <summary>
        /// Cached per-submesh visible triangle arrays, built by
        /// BuildFilteredTriangles. Null means "rebuild needed".
        /// </summary>
        public int[][] filteredSubTris;
        /// <summary>Snapshot poseVersion last re-projected onto the clones'
        /// vertex buffers. -1 forces re-project on next access.</summary>
        public int clonePoseVersion = -1;
    }

    public float frontDepthBandFraction = 0.5f;
    public bool componentConnectByEdge = true;

    /// <summary>
    /// Cache of mesh -> state. Keyed by Mesh reference because the same mesh asset
    /// can back more than one Renderer.
    /// </summary>
    private readonly Dictionary<Mesh, MeshState> states = new Dictionary<Mesh, MeshState>();

    /// <summary>Maximum remembered undo steps.</summary>
    public int undoLimit = 64;

    [NonSerialized] private readonly List<Selection> undoStack = new List<Selection>();
    [NonSerialized] private readonly List<Selection> redoStack = new List<Selection>();
}
