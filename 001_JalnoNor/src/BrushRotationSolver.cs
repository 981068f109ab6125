using System.Collections.Generic;
using UnityEngine;
using XDPaint;

/// <summary>
/// Solves the brush rotation at a screen point so a stamped tip keeps its "up" on the model:
/// from the hit triangle's UV tangent frame it finds the texture-V direction, the surface up
/// (world up, or screen up in ScreenUp mode, projected on the surface), the world units per UV
/// and the paint texture size, and turns every manager's brush to the matching angle.
/// </summary>
public class BrushRotationSolver : MonoBehaviour
{
    /// <summary>Which direction the tip's up follows.</summary>
    public enum TargetUpMode
    {
        WorldUp = 0,
        ScreenUp = 1
    }

    public PaintEngine paintEngine;
    [Tooltip("Direction the tip's up follows on the surface.")]
    public TargetUpMode targetUpMode = TargetUpMode.WorldUp;
    [Tooltip("Extra rotation added to the solved angle, degrees.")]
    public float userRotationOffset;

    public bool hasValidData { get; private set; }
    /// <summary>Surface-tangent up direction at the last solved hit (world).</summary>
    public Vector3 surfaceUp { get; private set; } = Vector3.up;
    public float worldUnitsPerUV { get; private set; } = 1f;
    public int paintTexWidth { get; private set; } = 1024;
    public int paintTexHeight { get; private set; } = 1024;
    /// <summary>Last solved brush angle, degrees 0..360.</summary>
    public float solvedAngle { get; private set; }

    private Mesh cachedMesh;
    private int[] cachedTris;
    private Vector3[] cachedVerts;
    private readonly List<Vector2> cachedUvs = new List<Vector2>();

    public void ClearCache()
    {
        cachedMesh = null;
        cachedTris = null;
        cachedVerts = null;
        cachedUvs.Clear();
        hasValidData = false;
    }

    /// <summary>Solves at the surface under screenPoint and applies the angle to the brushes; no hit leaves the last data.</summary>
    public void SolveAndApplyForScreenPoint(Vector2 screenPoint)
    {
        Camera cam = Camera.main;
        if (!enabled || cam == null || paintEngine == null) return;
        RaycastHit hit;
        if (!paintEngine.PaintRaycast(cam.ScreenPointToRay(screenPoint), float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hit)
            || hit.collider == null || hit.triangleIndex < 0) return;
        MeshCollider mc = hit.collider as MeshCollider;
        MeshFilter mf = hit.collider.GetComponent<MeshFilter>();
        Mesh mesh = mc != null && mc.sharedMesh != null ? mc.sharedMesh : (mf != null ? mf.sharedMesh : null);
        if (mesh == null) return;
        if (mesh != cachedMesh)
        {
            cachedMesh = mesh;
            cachedTris = mesh.triangles;
            cachedVerts = mesh.vertices;
            cachedUvs.Clear();
            mesh.GetUVs(0, cachedUvs);
        }
        int t = hit.triangleIndex * 3;
        if (cachedUvs.Count == 0 || t + 2 >= cachedTris.Length) return;
        Transform tr = hit.collider.transform;
        int i0 = cachedTris[t], i1 = cachedTris[t + 1], i2 = cachedTris[t + 2];
        Vector3 dP1 = tr.TransformPoint(cachedVerts[i1]) - tr.TransformPoint(cachedVerts[i0]);
        Vector3 dP2 = tr.TransformPoint(cachedVerts[i2]) - tr.TransformPoint(cachedVerts[i0]);
        Vector2 dUV1 = cachedUvs[i1] - cachedUvs[i0], dUV2 = cachedUvs[i2] - cachedUvs[i0];
        float det = dUV1.x * dUV2.y - dUV2.x * dUV1.y;
        if (Mathf.Abs(det) < 1e-6f) return;
        Vector3 tangent = (dUV2.y * dP1 - dUV1.y * dP2) / det;
        Vector3 bitangent = (dUV1.x * dP2 - dUV2.x * dP1) / det;
        worldUnitsPerUV = (tangent.magnitude + bitangent.magnitude) * 0.5f;

        Vector3 n = hit.normal.normalized;
        Vector3 reference = targetUpMode == TargetUpMode.ScreenUp ? cam.transform.up : Vector3.up;
        Vector3 up = Vector3.ProjectOnPlane(reference, n);
        if (up.sqrMagnitude < 1e-4f) up = Vector3.ProjectOnPlane(Vector3.forward, n);
        surfaceUp = up.normalized;

        // Angle from texture V to the surface up, measured around the normal; mirrored UVs flip it.
        Vector3 v = Vector3.ProjectOnPlane(bitangent, n);
        if (v.sqrMagnitude < 1e-10f) return;
        float angle = Vector3.SignedAngle(v.normalized, surfaceUp, n);
        if (det < 0f) angle = -angle;
        solvedAngle = Mathf.Repeat(angle + userRotationOffset, 360f);

        foreach (PaintManager pm in paintEngine.activePaintManagers)
        {
            if (pm == null || !pm.Initialized) continue;
            pm.Brush.RenderAngle = solvedAngle;
            if (pm.Material != null && pm.Material.SourceTexture != null)
            {
                paintTexWidth = pm.Material.SourceTexture.width;
                paintTexHeight = pm.Material.SourceTexture.height;
            }
        }
        hasValidData = true;
    }
}
