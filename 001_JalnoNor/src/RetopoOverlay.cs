using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Visual-only retopology overlay. Draws an offset, billboarded wireframe above the original model so it can
/// be seen and clicked without changing the mesh or the file. The original mesh stays the source of truth, and
/// these overlay meshes are throwaway geometry made only for preview.
/// </summary>
[DisallowMultipleComponent]
[ExecuteAlways]
public class RetopoOverlay : MonoBehaviour
{
    [Tooltip("The model the retopology preview sits on top of. Its transform is mirrored onto the overlay container " +
             "every frame, so the overlay always tracks where the model is and how big it is.")]
    public Transform modelRoot;

    [Tooltip("Camera whose position drives line thickness (constant-ish on-screen size at any scene scale) and " +
             "whose facing is used for line orientation. Falls back to Camera.main.")]
    public Camera viewCamera;

    public Color faceColor     = new Color( 0.2f, 0.75f, 1.0f,  0.28f);
    public Color wireColor     = new Color( 0.35f, 0.9f, 1.0f,  0.95f);
    public Color previewFaceColor = new Color(1.0f, 0.8f, 0.25f, 0.28f);
    public Color previewWireColor = new Color(1.0f, 0.85f, 0.35f, 1.0f);
    public Color highlightColor = new Color(0.45f, 1.0f, 0.45f, 1.0f);
    public float highlightScale = 2.2f;

    [Range(0.0005f, 0.02f)]
    [Tooltip("Wire thickness as a fraction of the camera's distance to the overlay (so it stays a roughly constant " +
             "size no matter how big the imported model is or how far away the camera sits). 0.0025 is a thin but " +
             "still visible line.")]
    public float lineWidthFraction = 0.0025f;

    [Range(1f, 8f)]
    [Tooltip("How much wider than the wire the vertex markers are drawn, so a pick has a clearly visible " +
             "target even at the default line width.")]
    public float dotScale = 3.0f;

    GameObject container;
    GameObject faceObject,        wireObject;
    GameObject previewFaceObject, previewWireObject;
    GameObject highlightObject;
    Mesh faceMesh, wireMesh, previewFaceMesh, previewWireMesh, highlightMesh;
    /// <summary>
    /// -1 never matches a real builder revision, so the first Draw always rebuilds the face mesh.
    /// </summary>
    int   builtRevision = -1;
    /// <summary>
    /// NaN fails Mathf.Approximately against every offset, so the first Draw rebuilds even when the
    /// revision happens to match.
    /// </summary>
    float builtOffset   = float.NaN;

    bool visible;
    List<Vector3> previewLoop;
    bool          previewFilled;
    bool          hasHighlight;
    Vector3       highlightPoint;

    readonly List<Vector3> segmentScratch   = new List<Vector3>();
    readonly List<Vector3> pointScratch     = new List<Vector3>();
    readonly List<Vector3> highlightScratch = new List<Vector3>();

    public void SetVisible(bool on)
    {
        visible = on;
        // Objects are created before toggling so that showing the overlay the first time has
        // something to activate; hiding never creates them.
        if (on) EnsureObjects();
        if (faceObject        != null) faceObject.SetActive(on);
        if (wireObject        != null) wireObject.SetActive(on);
        if (previewFaceObject != null) previewFaceObject.SetActive(on);
        if (previewWireObject != null) previewWireObject.SetActive(on);
        if (highlightObject   != null) highlightObject.SetActive(on);
        // Hiding drops the preview loop and the highlight, so showing again does not draw a stale
        // rubber band or snap marker.
        if (!on) { previewLoop = null; hasHighlight = false; }
    }

    /// <summary>Supplies a rubber-band path (or a closed loop/fill while drawing a new quad) for the tool to preview.</summary>
    public void SetPreview(List<Vector3> loop, bool filled)
    {
        previewLoop   = loop;
        previewFilled = filled;
    }

    /// <summary>Highlights the point the current click would snap to, so it's visually obvious that a click near
    /// (but not exactly on) an existing vertex will land on that vertex.</summary>
    public void SetHighlight(bool on, Vector3 localPoint)
    {
        hasHighlight   = on;
        highlightPoint = localPoint;
    }

    /// <summary>Call after any topology change (commit, undo, redo, new quad) so the next draw pass regenerates
    /// the meshes instead of reusing a stale cached revision.</summary>
    public void Invalidate() => builtRevision = -1;

    /// <summary>Rebuilds the face mesh only when the builder's revision or the offset changed since the last
    /// build. The wire, preview and highlight meshes are rebuilt every call, since their billboarded width and
    /// orientation depend on the current camera.</summary>
    public void Draw(RetopoMeshBuilder builder, float offset)
    {
        // A hidden overlay does no mesh work at all, and the face cache stays at its last built
        // revision until shown again.
        if (!visible) return;
        EnsureObjects();
        MirrorModelTransform();
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        // Without a camera there is no width or facing to build from, so the meshes keep whatever
        // they last held.
        if (cam == null) return;

        Vector3 camLocal   = container.transform.InverseTransformPoint(cam.transform.position);
        float   camDist    = Vector3.Distance(cam.transform.position, container.transform.position);
        // A camera sitting on the container origin would give zero width and vanishing lines, so
        // the distance falls back to one unit.
        if (camDist < 1e-4f) camDist = 1f;
        // lossyScale already absorbs however much the user scaled the imported model, so dividing by it keeps line
        // *world* thickness roughly constant (lineWidthFraction * camera distance) regardless of model scale.
        float   lossyScale = Mathf.Max(1e-6f, container.transform.lossyScale.x);
        // Example: camera 10 units away, fraction 0.0025, lossy scale 0.01 gives a local width of
        // 2.5, which is 0.025 world units.
        float   width      = camDist * lineWidthFraction / lossyScale;

        if (builder != null)
        {
            // The face mesh does not depend on the camera, so it is skipped unless topology or the
            // offset changed.
            if (builder.revision != builtRevision || !Mathf.Approximately(offset, builtOffset))
            {
                builder.Rebuild(faceMesh, offset, faceColor);
                builtRevision = builder.revision;
                builtOffset   = offset;
            }

            segmentScratch.Clear();
            pointScratch.Clear();
            List<int> edges = builder.AllEdges();
            // Edges come as a flat index list in pairs; an odd trailing index is ignored.
            for (int i = 0; i + 1 < edges.Count; i += 2)
            {
                segmentScratch.Add(builder.Displayed(edges[i],     offset));
                segmentScratch.Add(builder.Displayed(edges[i + 1], offset));
            }
            for (int v = 0; v < builder.VertexCount; v++)
                pointScratch.Add(builder.Displayed(v, offset));

            RetopoRibbon.Build(wireMesh, segmentScratch, pointScratch, camLocal, width, width * dotScale, wireColor);
        }

        DrawPreview(camLocal, width);
        DrawHighlight(camLocal, width);
    }

    void DrawHighlight(Vector3 camLocal, float width)
    {
        if (highlightMesh == null) return;
        // The mesh is cleared rather than the object hidden, so the marker disappears without
        // touching active state.
        if (!hasHighlight) { highlightMesh.Clear(); return; }

        highlightScratch.Clear();
        highlightScratch.Add(highlightPoint);
        RetopoRibbon.Build(highlightMesh, null, highlightScratch, camLocal,
            width, width * dotScale * highlightScale, highlightColor);
    }

    void DrawPreview(Vector3 camLocal, float width)
    {
        // A single point cannot form a segment, so both preview meshes are emptied and nothing is
        // drawn.
        if (previewLoop == null || previewLoop.Count < 2)
        {
            if (previewWireMesh != null) previewWireMesh.Clear();
            if (previewFaceMesh != null) previewFaceMesh.Clear();
            return;
        }

        segmentScratch.Clear();
        RetopoRibbon.AppendClosedLoop(segmentScratch, previewLoop);
        RetopoRibbon.Build(previewWireMesh, segmentScratch, previewLoop, camLocal,
            width * 1.25f, width * dotScale, previewWireColor);

        previewFaceMesh.Clear();
        // A filled preview needs at least three points for one triangle; with two it stays a wire
        // only.
        if (!previewFilled || previewLoop.Count < 3) return;

        // Simple triangle fan around vertex 0 — fine for previewing the handful of polygon shapes this tool
        // produces, though non-convex or self-intersecting loops may overfill.
        var verts = new Vector3[previewLoop.Count];
        var cols  = new Color[previewLoop.Count];
        for (int i = 0; i < previewLoop.Count; i++) { verts[i] = previewLoop[i]; cols[i] = previewFaceColor; }
        var tris = new List<int>();
        // Example: a four-point loop gives triangles (0,1,2) and (0,2,3).
        for (int i = 1; i + 1 < previewLoop.Count; i++) { tris.Add(0); tris.Add(i); tris.Add(i + 1); }

        previewFaceMesh.vertices = verts;
        previewFaceMesh.colors   = cols;
        previewFaceMesh.SetTriangles(tris, 0);
        previewFaceMesh.RecalculateNormals();
        previewFaceMesh.RecalculateBounds();
    }

    void MirrorModelTransform()
    {
        // Runs on every Draw; without a model root the container keeps its last pose.
        if (modelRoot == null || container == null) return;
        container.transform.SetPositionAndRotation(modelRoot.position,
            modelRoot.rotation);
        // Matching the overlay container's scale to the model root's lossy scale puts the overlay's local space in
        // the same units as the model's mesh vertices.
        container.transform.localScale = modelRoot.lossyScale;
    }

    void EnsureObjects()
    {
        // The container is the marker for all created objects, so they are built once together.
        if (container != null) return;

        container      = new GameObject("Retopo Overlay");
        faceMesh       = NewMesh("Retopo Faces");
        wireMesh       = NewMesh("Retopo Wire");
        previewFaceMesh = NewMesh("Retopo Preview Faces");
        previewWireMesh = NewMesh("Retopo Preview Wire");
        highlightMesh   = NewMesh("Retopo Highlight");

        faceObject        = NewRenderObject("Retopo Faces",         faceMesh,        faceColor);
        wireObject        = NewRenderObject("Retopo Wire",          wireMesh,        wireColor);
        previewFaceObject = NewRenderObject("Retopo Preview Faces", previewFaceMesh, previewFaceColor);
        previewWireObject = NewRenderObject("Retopo Preview Wire",  previewWireMesh, previewWireColor);
        highlightObject   = NewRenderObject("Retopo Highlight",     highlightMesh,   highlightColor);

        // Reapplies the current visible flag to the newly created objects, which start active.
        SetVisible(visible);
    }

    Mesh NewMesh(string name)
    {
        var m = new Mesh { name = name };
        // Marked dynamic because the wire and preview meshes are rewritten on nearly every Draw.
        m.MarkDynamic();
        return m;
    }

    GameObject NewRenderObject(string name, Mesh mesh, Color color)
    {
        var go = new GameObject(name);
        go.transform.SetParent(container.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = LowPolyOverlayMaterial.Create("Retopo " + name, color, true);
        mr.shadowCastingMode  = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows     = false;
        mr.lightProbeUsage    = UnityEngine.Rendering.LightProbeUsage.Off;
        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        return go;
    }

    void OnDestroy()
    {
        if (faceMesh        != null) DestroyAny(faceMesh);
        if (wireMesh        != null) DestroyAny(wireMesh);
        if (previewFaceMesh != null) DestroyAny(previewFaceMesh);
        if (previewWireMesh != null) DestroyAny(previewWireMesh);
        if (highlightMesh   != null) DestroyAny(highlightMesh);
        // Meshes are not owned by the GameObjects, so they are destroyed separately from the
        // container.
        if (container       != null) DestroyAny(container); // takes the render children with it
    }

    static void DestroyAny(UnityEngine.Object obj)
    {
        if (Application.isPlaying) Destroy(obj);
        else DestroyImmediate(obj);
    }
}
