/*
 * Finds the world-space box around the triangles of one submesh and hands it to the orbit camera
 * to frame. The submesh is chosen by its positional index in the paint engine.
 */
using UnityEngine;

/// <summary>Frames the camera on one submesh (by positional index) so the user can find it.</summary>
public class MeshLocateController : MonoBehaviour
{
    public PaintEngine paintEngine;
    public OrbitCamera orbitCamera;

    /// <summary>Index of the submesh located last; -1 before any.</summary>
    public int lastLocated = -1;

    void Awake()
    {
        // References left empty in the inspector are looked up in the scene.
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>();
        if (orbitCamera == null) orbitCamera = FindObjectOfType<OrbitCamera>();
    }

    public void Locate(int positional)
    {
        if (paintEngine == null || orbitCamera == null) return;
        var pm = paintEngine.GetPaintManagerByIndex(positional);
        Mesh mesh = PaintEngine.GetPaintManagerPosedMesh(pm);
        if (mesh == null || pm.ObjectForPainting == null) return;
        Transform t = pm.ObjectForPainting.transform;
        Vector3[] verts = mesh.vertices;
        int[] tris = mesh.GetTriangles(pm.SubMesh);
        // A submesh with no triangles gives no box, so the camera and lastLocated stay as they
        // were.
        if (tris.Length == 0) return;
        // The box starts at the first triangle vertex with zero size, not at the origin, so the
        // origin is not pulled into the framed region.
        var bounds = new Bounds(t.TransformPoint(verts[tris[0]]), Vector3.zero);
        for (int i = 1; i < tris.Length; i++) bounds.Encapsulate(t.TransformPoint(verts[tris[i]]));
        orbitCamera.FocusOnRegion(bounds);
        lastLocated = positional;
        Debug.Log("[MeshLocateController] Located submesh " + positional + " (" + paintEngine.GetSubmeshDisplayName(positional) + ").");
    }
}
