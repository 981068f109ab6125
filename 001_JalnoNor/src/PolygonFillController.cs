using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Seed Fill's Poly mode: a brush drag gathers every mesh triangle the brush sphere (radius
/// fillRadius, world units) overlaps, per submesh of the object under the cursor, for a flat fill
/// of those polygons.
/// </summary>
public class PolygonFillController : MonoBehaviour
{
    [Tooltip("Camera the drag is cast from; falls back to Camera.main.")]
    public Camera viewCamera;

    [Tooltip("Shared brush settings; their radius sets the sphere.")]
    public DecalSettings brushSettings;

    [Tooltip("Sphere radius when no brush settings are wired.")]
    public float fallbackRadius = 0.25f;

    /// <summary>True while Seed Fill is in Poly mode.</summary>
    public bool fillActive { get; private set; }

    /// <summary>Triangle indices (into each submesh's triangle list) gathered by the current drag.</summary>
    public readonly Dictionary<int, HashSet<int>> selectedBySubmesh = new Dictionary<int, HashSet<int>>();

    /// <summary>The object the current drag gathers on.</summary>
    public GameObject dragTarget;

    /// <summary>The sphere radius in world units.</summary>
    public float fillRadius => brushSettings != null ? brushSettings.radius : fallbackRadius;

    public void SetActive(bool on)
    {
        fillActive = on;
        if (!on) EndDrag();
    }

    private void Update()
    {
        if (!fillActive || !PointerInput.HasDevice()) return;
        if (PointerInput.WasReleasedThisFrame()) { EndDrag(); return; }
        if (!PointerInput.IsPressed()) return;
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null || !Physics.Raycast(cam.ScreenPointToRay(PointerInput.Position()), out RaycastHit hit, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask())) return;
        var collider = hit.collider as MeshCollider;
        if (collider == null || collider.sharedMesh == null) return;
        if (dragTarget != collider.gameObject) { selectedBySubmesh.Clear(); dragTarget = collider.gameObject; }
        Gather(collider.sharedMesh, collider.transform, hit.point, fillRadius);
    }

    /// <summary>Adds every triangle of mesh within radius (world) of the world point.</summary>
    private void Gather(Mesh mesh, Transform t, Vector3 worldPoint, float radius)
    {
        Vector3 local = t.InverseTransformPoint(worldPoint);
        Vector3 s = t.lossyScale;
        float r = radius / Mathf.Max(1e-6f, Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))));
        Vector3[] verts = mesh.vertices;
        for (int sub = 0; sub < mesh.subMeshCount; sub++)
        {
            if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
            int[] tris = mesh.GetTriangles(sub);
            if (!selectedBySubmesh.TryGetValue(sub, out HashSet<int> set)) selectedBySubmesh.Add(sub, set = new HashSet<int>());
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 c = LowPolyBrushTool.ClosestOnTriangle(local, verts[tris[i]], verts[tris[i + 1]], verts[tris[i + 2]]);
                if ((c - local).sqrMagnitude <= r * r) set.Add(i / 3);
            }
        }
    }

    private void EndDrag()
    {
        if (dragTarget != null)
        {
            int n = 0;
            foreach (HashSet<int> set in selectedBySubmesh.Values) n += set.Count;
            Debug.Log("[PolygonFill] " + n + " triangle(s) gathered on '" + dragTarget.name + "'.");
        }
        dragTarget = null;
        selectedBySubmesh.Clear();
    }
}
