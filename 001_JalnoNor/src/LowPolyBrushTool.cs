using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// In-engine low poly brush tool.
///
/// HOW TO USE
///   1. Drop this file in Assets\Anything\Meshing\ (no asmdef, so it compiles
///      into Assembly-CSharp and can be referenced directly).
///   2. Empty GameObject in your scene, add this script.
///   3. The High Poly renderer gets a MeshCollider added automatically so the
///      brush can see it.
///   4. Press Play, drag the left mouse button over the surface you want.
///
/// WHAT THIS BUILD DOES
///   A drag paints a brush onto the high poly. A triangle is painted when its
///   centroid, or the closest point on its surface, lies within the brush
///   radius, so the brush sweeping the side of a large triangle still catches it.
///
///   When the button is released, the painted area is closed over small gaps,
///   flooded out across neighbours within the flood angles and turned into one
///   low poly face, or added to a low poly surface when the surface model is on.
/// </summary>
public class LowPolyBrushTool : MonoBehaviour
{
    [Header("Scene")]
    public string highPolyName = "Mesho";
    public Renderer highPoly;

    [Header("Brush and flood")]

    /// <summary>
    /// Search radius in WORLD units. It is converted into the mesh's local
    /// units with the renderer's largest scale axis before the hit test.
    /// </summary>
    public float brushRadius = 0.25f;
    public float floodAngleDegrees = 12f;

    /// <summary>
    /// Max angle between a triangle's normal and the brush's REFERENCE normal,
    /// below which the brush sweeping it is allowed to paint it at all.
    ///
    /// The reference is the surface under the FIRST sample of the stroke, so
    /// dragging around a cube's corner stops at the corner: the triangles that
    /// wrap onto the perpendicular face are that many degrees away from where
    /// the brush started, and are simply not eligible.
    /// </summary>
    public float strokeAngleDegrees = 20f;

    /// <summary>
    /// Max angle between a candidate and the triangle it is growing from, during
    /// the flood that decides which patch the stroke becomes.
    /// </summary>
    public float stepAngleDegrees = 8f;
    public int closeGaps = 2;
    public bool frontFacingOnly = true;
    public bool autoAttachFeedback = true;

    public string status = "";

    // Triangle indices painted so far during the current drag, into the global array.
    public HashSet<int> strokeTriangles = new HashSet<int>();
    public LowPolyMeshBuilder builder;

    /// <summary>
    /// When true, strokes are committed through CommitStrokeAsSurface, which
    /// grows and rebuilds a shared surface; otherwise each stroke becomes one
    /// low poly face through the builder.
    /// </summary>
    public bool useSurfaceModel = true;

    // Living surfaces: maintained sets of low-poly faces, grown and regenerated
    // over time as the operator paints onto the same region.
    // One LowPolySurface owns a set of triangles even when it is spread over
    // many disconnected patches, so those patches share an outline rather than
    // each getting their own.
    public LowPolySurfaceSet surfaceSet;

    // Region identity over the high poly, built once per model.
    public LowPolyProximityGrid proximityGrid;
    public LowPolyBrushCursor cursor;
    public LowPolyStrokeHighlight highlight;
    public LowPolyDebugMeshMaker debugMeshMaker;

    // Which camera rays through the brush. Left unset it falls back to
    // Camera.main.
    public Camera viewCamera;

    MeshConnectivity.Components components;
    MeshDissolveCore.Topology topology;
    Mesh cachedMesh;
    bool painting;

    // Pinned when the stroke starts so the angle test is against the same
    // direction for every sample of the drag.
    public Vector3 strokeReferenceNormal;
    public bool hasStrokeReference;

    void Awake()
    {
        if (builder == null)
        {
            builder = GetComponent<LowPolyMeshBuilder>();
            if (builder == null) builder = gameObject.AddComponent<LowPolyMeshBuilder>();
        }

        if (autoAttachFeedback)
        {
            if (cursor == null) cursor = GetComponent<LowPolyBrushCursor>();
            if (cursor == null) cursor = gameObject.AddComponent<LowPolyBrushCursor>();
            if (highlight == null) highlight = GetComponent<LowPolyStrokeHighlight>();
            if (highlight == null) highlight = gameObject.AddComponent<LowPolyStrokeHighlight>();
            cursor.tool = this;
            highlight.tool = this;

            var keys = GetComponent<LowPolyOverlayDebugKeys>();
            if (keys == null) keys = gameObject.AddComponent<LowPolyOverlayDebugKeys>();
            keys.tool = this;

            if (debugMeshMaker == null) debugMeshMaker = GetComponent<LowPolyDebugMeshMaker>();
            if (debugMeshMaker == null) debugMeshMaker = gameObject.AddComponent<LowPolyDebugMeshMaker>();
        }
    }

    void Start()
    {
        // Logged at runtime, so a `LowPolyBrush` line in the output proves the
        // component is alive in the scene.
        Debug.Log("[LowPolyBrush] Alive on '" + gameObject.name + "' in scene '"
                  + gameObject.scene.name + "'. Looking for a mesh named '"
                  + highPolyName + "'.");
    }

    void Update()
    {
        if (viewCamera == null) viewCamera = Camera.main;
        if (viewCamera == null) { SetStatus("No camera tagged MainCamera, so nothing can be picked."); return; }

        if (!EnsureModel()) return;

        // Pointer state comes from the new Input System through PointerInput.
        if (PointerInput.WasPressedThisFrame() && !IsNavigating())
        {
            painting = true;
            // Per-stroke state is reset here. The reference normal is pinned again by the first
            // PaintAt sample.
            strokeTriangles.Clear();
            hasStrokeReference = false;
            strokeReferenceNormal = Vector3.zero;
        }

        // This also runs on the press frame, so the first sample is painted at once.
        if (painting && PointerInput.IsPressed())
        {
            PaintAt(PointerInput.Position());
        }

        // A stroke is committed only if it was started, so a release after a navigation press does
        // nothing.
        if (painting && PointerInput.WasReleasedThisFrame())
        {
            painting = false;
            CommitStroke();
        }

        // Backspace clears the low poly.
        var kb = Keyboard.current;
        if (kb != null && kb.backspaceKey.wasPressedThisFrame) ClearLowPoly();
    }

    public void ClearLowPoly()
    {
        if (builder == null) return;
        builder.ClearAll(highPoly != null ? highPoly.transform : null);
        if (surfaceSet != null) surfaceSet.ClearAll();
        SetStatus("Low poly mesh and surfaces cleared.");
    }

    public bool IsNavigating()
    {
        // A press while a navigation modifier or button is held moves the
        // camera and must not start a stroke.
        return PointerInput.NavModifierHeld()
               || PointerInput.IsRightPressed()
               || PointerInput.IsMiddlePressed();
    }

    public void PaintAt(Vector2 screenPos)
    {
        RaycastHit hit;
        if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos),
                             out hit, Mathf.Infinity)) return;
        if (hit.collider == null || hit.collider.transform != highPoly.transform) return;

        // Work in the mesh's local space. Brush radius is in world, so turn it
        // into local units with the renderer scale.
        var tr = highPoly.transform;
        Vector3 local = tr.InverseTransformPoint(hit.point);
        // Uses the largest absolute lossy scale axis. A scale of (2,1,0.5) gives 2, so a
        // brushRadius of 0.25 becomes 0.125 local. Along the smaller axes the brush then covers
        // less world distance than brushRadius.
        float scale = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(tr.lossyScale.x),
                                       Mathf.Max(Mathf.Abs(tr.lossyScale.y), Mathf.Abs(tr.lossyScale.z))));
        float r = brushRadius / scale;
        float rSq = r * r;

        // Camera forward in mesh space. A face whose normal has a positive dot with it faces away
        // from the camera.
        Vector3 toolDir = tr.InverseTransformDirection(viewCamera.transform.forward);

        // The reference is pinned by the first sample whose hit maps to a global triangle. Until
        // then the steepness test below is skipped.
        if (!hasStrokeReference)
        {
            int g0 = GlobalFromHitTriangle(hit.triangleIndex);
            if (g0 >= 0)
            {
                strokeReferenceNormal = topology.normal[g0];
                hasStrokeReference = true;
            }
        }

        // 20 degrees gives a cosine of about 0.94. A dot product below that counts as too steep.
        float cosAngle = Mathf.Cos(Mathf.Clamp(strokeAngleDegrees, 0f, 180f) * Mathf.Deg2Rad);

        // Every triangle is tested on every held frame, so the cost grows with the triangle count.
        for (int t = 0; t < topology.c.globalCount; t++)
        {
            // Triangles are only ever added during a drag, never removed.
            if (strokeTriangles.Contains(t)) continue;

            // Faces turned away from the camera are not painted.
            if (frontFacingOnly && Vector3.Dot(topology.normal[t], toolDir) > 0f) continue;

            // Nor are faces too steep against the surface the stroke started on.
            if (hasStrokeReference && Vector3.Dot(topology.normal[t], strokeReferenceNormal) < cosAngle) continue;

            Vector3 a = MeshDissolveCore.Corner(topology, t, 0);
            Vector3 b = MeshDissolveCore.Corner(topology, t, 1);
            Vector3 c = MeshDissolveCore.Corner(topology, t, 2);

            Vector3 centroid = (a + b + c) / 3f;
            // The cheap centroid test runs first. The closest-point test then catches large
            // triangles whose centroid lies outside the brush.
            if ((centroid - local).sqrMagnitude <= rSq)
            {
                strokeTriangles.Add(t);
            }
            else if ((ClosestOnTriangle(local, a, b, c) - local).sqrMagnitude <= rSq)
            {
                // The brush touches the triangle's surface though its centroid is outside.
                strokeTriangles.Add(t);
            }
        }
    }

    /// <summary>
    /// Maps a hit on one sub-mesh back to a global triangle index.
    /// </summary>
    public int GlobalFromHitTriangle(int hitTriangleIndex)
    {
        if (topology == null || topology.c == null || topology.c.subTris == null) return -1;
        // A hit without a triangle reports -1, which must never be used as an index.
        if (hitTriangleIndex < 0) return -1;
        int i = hitTriangleIndex;
        // Hit indices run across sub-meshes in order. With sub-meshes of 100 and 50 triangles, hit
        // 120 becomes local index 20 in sub-mesh 1.
        for (int s = 0; s < topology.c.subTris.Length; s++)
        {
            int[] tris = topology.c.subTris[s];
            int cnt = tris == null ? 0 : tris.Length / 3;
            if (i < cnt)
            {
                if (topology.globalOf == null || s >= topology.globalOf.Length) return -1;
                var perSub = topology.globalOf[s];
                if (perSub == null || i >= perSub.Length) return -1;
                return perSub[i];
            }
            i -= cnt;
        }
        return -1;
    }

    public void CommitStroke()
    {
        if (strokeTriangles.Count == 0)
        {
            SetStatus("Nothing was painted. Drag across the model with the left button.");
            return;
        }

        int painted = strokeTriangles.Count;

        if (useSurfaceModel)
        {
            CommitStrokeAsSurface(painted);
            return;
        }

        // Close the tiny gaps the fixed brush size leaves, then flood out from
        // the stroke plus those bridges as one seed, so bridges that land on a
        // separate island still join the patch rather than being dropped.
        Vector3 strokeNormal = MeshDissolveCore.RegionNormal(topology, strokeTriangles);
        // The flood is seeded with the closed set, and filled already holds it, so the bridges
        // always stay in the result.
        var closed = MeshDissolveCore.CloseGaps(topology, strokeTriangles,
                                                closeGaps, strokeNormal, strokeAngleDegrees);
        var filled = new HashSet<int>(closed);
        var grown = MeshDissolveCore.Flood(topology, closed, new HashSet<int>(), strokeNormal,
                                           floodAngleDegrees, stepAngleDegrees);
        filled.UnionWith(grown);
        var islands = MeshDissolveCore.Islands(topology, filled);

        // Pick the island the stroke actually started on.
        HashSet<int> painted_island = null;
        int best = -1;
        // Picks the island holding the most stroke triangles. On a tie the earlier island wins.
        // best starts at -1, so the result is null only when there are no islands.
        for (int i = 0; i < islands.Count; i++)
        {
            int inside = 0;
            foreach (int t in strokeTriangles) if (islands[i].Contains(t)) inside++;
            if (inside > best) { best = inside; painted_island = islands[i]; }
        }
        if (painted_island == null)
        {
            SetStatus("The painted area could not be resolved into one patch.");
            return;
        }

        // Optional debug mesh: either the flooded region or the raw stroke.
        if (debugMeshMaker != null)
        {
            var hpMf = highPoly.GetComponent<MeshFilter>();
            debugMeshMaker.BuildFor(topology,
                debugMeshMaker.useFloodedRegion ? painted_island : strokeTriangles,
                highPoly.transform,
                hpMf != null ? hpMf.sharedMesh : null);
        }

        // One outline per low poly face. Painting a region the builder already
        // owns may continue an existing face instead of adding a new one.
        int countBefore = builder.faces.Count;
        var face = builder.AddRegion(topology, painted_island, highPoly.transform);

        if (face == null || face.ring.Count < 3)
        {
            SetStatus("Painted " + painted + " triangles, grew to " + painted_island.Count
                      + ", but the outline crosses itself so no face was made."
                      + " Paint a simpler area, or raise Close Gaps above " + closeGaps + ".");
            return;
        }

        // Say which of the two things actually happened.
        bool continued = builder.faces.Count == countBefore;
        string mode = continued ? "Continued a face: " : "New face: ";

        // Why a new face was made instead of continuing the nearest one.
        string reason = "";
        // The "first face" refusal is skipped, since there was nothing to continue.
        if (!continued && !string.IsNullOrEmpty(builder.lastContinueRefusal)
            && builder.lastContinueRefusal != "first face")
        {
            reason = " NEW FACE because the nearest one " + builder.lastContinueRefusal + ".";
        }

        // Regenerations the builder refused because they would shrink the outline.
        string regen = "";
        if (builder.shrinkRefusals > 0)
        {
            regen = " Outline held (" + builder.shrinkRefusals + " shrinking regen"
                  + (builder.shrinkRefusals == 1 ? "" : "s") + " refused): " + builder.lastRefusal + ".";
        }

        SetStatus(mode + painted + " painted, " + painted_island.Count
                  + " after flood, outline " + face.ring.Count + " points, "
                  + (face.triangles.Count / 3) + " triangles. Low poly total "
                  + builder.TriangleCount + " triangles in " + builder.faces.Count
                  + " faces." + reason + regen);
    }

    /// <summary>
    /// Surface model: every painted triangle is owned by a LowPolySurface.
    /// Painting into an existing surface grows it and rebuilds the whole
    /// outline, so connected and disconnected patches that share a surface
    /// come out as ONE cloud of triangles under ONE set of points.
    /// </summary>
    public void CommitStrokeAsSurface(int painted)
    {
        EnsureSurfaceSet();

        // If the whole stroke is already accounted for, there is nothing to do.
        int alreadyOwned = 0;
        LowPolySurface existing = null;
        // existing is the first owner met in HashSet order, which is not a defined order.
        foreach (int t in strokeTriangles)
        {
            var s = surfaceSet.SurfaceOwning(t);
            if (s == null) continue;
            alreadyOwned++;
            if (existing == null) existing = s;
        }
        // Only a fully owned stroke is skipped. A partly owned stroke continues and grows a
        // surface.
        if (existing != null && alreadyOwned == strokeTriangles.Count)
        {
            SetStatus("Already part of " + existing.name + " (" + existing.MemberCount
                      + " triangles). Nothing to do - paint outside it to extend it.");
            return;
        }

        Vector3 patchNormal = MeshDissolveCore.RegionNormal(topology, strokeTriangles);
        Vector3 strokeCentre = MeshDissolveCore.RegionCentre(topology, strokeTriangles);

        // Debug mesh too, so the stroke can be checked when the patch looks wrong.
        var hpMf = highPoly.GetComponent<MeshFilter>();
        var hpMesh = hpMf != null ? hpMf.sharedMesh : null;
        if (debugMeshMaker != null)
        {
            debugMeshMaker.BuildFor(topology, strokeTriangles, highPoly.transform, hpMesh);
        }

        var found = surfaceSet.FindSurfaceFor(topology, proximityGrid, strokeTriangles,
                                              patchNormal);
        bool continued = found != null;
        var surface = found;
        if (surface == null)
        {
            surface = surfaceSet.CreateSurface(patchNormal, strokeCentre, highPoly.transform);
        }

        int before = surface.MemberCount;
        // Grow must run before the rebuild so the outline includes the absorbed triangles.
        int absorbed = surfaceSet.Grow(surface, topology, proximityGrid, strokeTriangles);
        surfaceSet.RebuildSurface(surface, topology, hpMesh);

        string mode = continued ? "Extended " : "New surface ";
        SetStatus(mode + surface.name + ": " + painted + " painted, " + absorbed
                  + " absorbed, " + before + " -> " + surface.MemberCount
                  + " triangles, hull " + surface.ring.Count + " points. " + surfaceSet.surfaces.Count
                  + " surfaces, " + surfaceSet.TotalMembers() + " triangles owned.");
    }

    // Created on demand, so a component set up before this existed still gets
    // its surface model without anyone re-pressing anything in the inspector.
    public void EnsureSurfaceSet()
    {
        if (surfaceSet == null)
        {
            surfaceSet = GetComponent<LowPolySurfaceSet>();
            if (surfaceSet == null) surfaceSet = gameObject.AddComponent<LowPolySurfaceSet>();
        }
        if (proximityGrid == null)
        {
            proximityGrid = GetComponent<LowPolyProximityGrid>();
            if (proximityGrid == null) proximityGrid = gameObject.AddComponent<LowPolyProximityGrid>();
        }

        var tr = highPoly.transform;
        // The same largest-axis scale measure as PaintAt.
        surfaceSet.modelScale = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(tr.lossyScale.x),
                                         Mathf.Max(Mathf.Abs(tr.lossyScale.y), Mathf.Abs(tr.lossyScale.z))));

        // The grid is rebuilt only when the mesh changes.
        if (!proximityGrid.IsBuiltFor(topology))
            proximityGrid.Build(topology, surfaceSet.LocalProximity);
    }

    public void ClearSurfaces()
    {
        if (surfaceSet != null) surfaceSet.ClearAll();
        SetStatus("Surfaces cleared.");
    }

    /// <summary>
    /// Finds the mesh to paint on, makes sure it is readable and has a collider,
    /// and builds its topology once per mesh.
    /// </summary>
    public bool EnsureModel()
    {
        if (highPoly == null)
        {
            // Prefer a renderer whose GameObject name is exactly highPolyName,
            // skipping the low poly output and surfaces. Falls back to the first
            // mesh-bearing renderer when no exact name match exists.
            var renderers = FindObjectsOfType<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                // The low poly output and the surfaces are skipped, so they are never picked as
                // the model.
                if (builder != null && builder.lowPolyObject != null
                    && renderers[i].gameObject == builder.lowPolyObject) continue;
                if (renderers[i].GetComponent<LowPolySurface>() != null) continue;
                var probe = renderers[i].GetComponent<MeshFilter>();
                if (probe == null || probe.sharedMesh == null) continue;
                // An exact name match wins and stops the search. Otherwise the first candidate is
                // kept.
                if (renderers[i].gameObject.name == highPolyName) { highPoly = renderers[i]; break; }
                if (highPoly == null) highPoly = renderers[i];
            }
            if (highPoly == null) { SetStatus("No mesh found in the scene to paint on."); return false; }
            if (highPoly.gameObject.name != highPolyName)
                Debug.LogWarning("[LowPolyBrush] No object named '" + highPolyName
                    + "' in the scene, so falling back to the first readable renderer: '"
                    + highPoly.gameObject.name + "'. Set highPoly explicitly, or fix highPolyName, if that is the wrong object.");
        }

        var mf = highPoly.GetComponent<MeshFilter>();
        var mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null) return false;
        if (!mesh.isReadable)
        {
            SetStatus("The mesh " + mesh.name + " is not marked Read/Write, so its triangles cannot be read. Tick Read/Write in its import settings.");
            return false;
        }

        // Collider for the brush's raycast - added here so the mesh does not need
        // one set up in the scene first. It shares the mesh, so no extra memory.
        if (highPoly.GetComponent<MeshCollider>() == null)
        {
            var col = highPoly.gameObject.AddComponent<MeshCollider>();
            col.sharedMesh = mesh;
        }

        // Topology is rebuilt only when the sharedMesh instance changes. Edits made in place to
        // the same mesh are not picked up.
        if (topology != null && cachedMesh == mesh) return true;

        var subs = new int[mesh.subMeshCount][];
        for (int s = 0; s < mesh.subMeshCount; s++) subs[s] = mesh.GetTriangles(s);
        components = MeshConnectivity.Build(mesh.vertices, subs, 0f, true);
        topology = MeshDissolveCore.BuildTopology(components);
        cachedMesh = mesh;
        SetStatus("Ready. " + mesh.name + ", " + topology.c.globalCount + " triangles. "
                  + "Drag to paint, let go to build a face. Backspace clears.");
        return true;
    }

    public void SetStatus(string text)
    {
        // Update sets the same status every frame, so only changes are logged.
        if (text == status) return;
        status = text;
        Debug.Log("[LowPolyBrush] " + text);
    }

    public MeshDissolveCore.Topology Topology() { return topology; }
    public bool IsPainting() { return painting; }

    /// <summary>
    /// Closest point on triangle abc to p.
    /// </summary>
    public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a;
        Vector3 ac = c - a;
        Vector3 ap = p - a;
        float d1 = Vector3.Dot(ab, ap);
        float d2 = Vector3.Dot(ac, ap);
        // Each test places p in a vertex region, an edge region, or the face interior. Each region
        // returns its own closest point; for the interior that is the barycentric combination at
        // the end.
        if (d1 <= 0f && d2 <= 0f) return a;

        Vector3 bp = p - b;
        float d3 = Vector3.Dot(ab, bp);
        float d4 = Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return b;

        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            return a + ab * (d1 / (d1 - d3));

        Vector3 cp = p - c;
        float d5 = Vector3.Dot(ab, cp);
        float d6 = Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return c;

        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            return a + ac * (d2 / (d2 - d6));

        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));

        float denom = 1f / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }
}
