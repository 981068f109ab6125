using UnityEngine;

/// <summary>
/// Stops the brush from painting on surfaces that face too far away from the
/// brush direction. The angle settings are pushed into the decal settings'
/// normal front/fade values and a global shader flag; the last dab's outward
/// normal can be published as a reference direction for the paint shaders.
/// </summary>
public class BrushAngleCutoff : MonoBehaviour
{
    public DecalSettings settings;
    public bool cutoffEnabled = false;

    /// <summary>
    /// Max brush-to-surface angle in degrees, clamped to
    /// [minAngleDegrees, maxAllowedAngleDegrees]. Surfaces whose normal is more
    /// than this far off the brush direction get no dab; the rim of the cut
    /// fades over normalFade.
    /// </summary>
    public float maxAngleDegrees = 30f;

    /// <summary>Width of the faded rim of the cut, passed to the decal settings.</summary>
    public float normalFade = 0.02f;

    /// <summary>Angles at or above this value mean no cutoff.</summary>
    private const float MaxDecalAngle = 180f;
    /// <summary>
    /// Written to the decal settings while the cutoff is off.
    /// </summary>
    public float disabledNormalFront = 1f;
    public float disabledNormalFade = 0.01f;

    /// <summary>Lower clamp for maxAngleDegrees.</summary>
    public float minAngleDegrees = 15f;

    /// <summary>Upper clamp for maxAngleDegrees; at 180 deg or more there is no cutoff.</summary>
    public float maxAllowedAngleDegrees = 360f;

    /// <summary>Last normal front value written; diagnostics only.</summary>
    public float lastNormalFront = 1f;

    private static readonly int GeoNormalId = Shader.PropertyToID("_BrushAngleGeoNormal");
    private static readonly int RefDirId = Shader.PropertyToID("_BrushAngleRefDir");

    /// <summary>
    /// Push the current settings into the decal settings. Call after changing
    /// any of the settings via public fields.
    /// </summary>
    public void Apply()
    {
        if (settings == null) return;
        if (!cutoffEnabled)
        {
            settings.normalFront = disabledNormalFront;
            settings.normalFade = disabledNormalFade;
            lastNormalFront = settings.normalFront;
            // Turning off also clears the dab reference so shaders do not keep the last direction.
            Shader.SetGlobalFloat(GeoNormalId, 0f);
            ClearDabReference();
            return;
        }
        Shader.SetGlobalFloat(GeoNormalId, 1f);
        // With the default clamps, anything from 180 to 360 acts as no cutoff.
        float angle = Mathf.Clamp(maxAngleDegrees, minAngleDegrees, maxAllowedAngleDegrees);
        float fade = Mathf.Max(0.001f, normalFade);
        float limit = Mathf.Min(angle, MaxDecalAngle);
        // Example: 30 deg with fade 0.02 gives -0.866 + 1 + 0.02 = 0.154. At 180 deg or more
        // normalFront becomes 2 + 2 * fade.
        float negCos = limit >= MaxDecalAngle ? 1f + fade : -Mathf.Cos(limit * Mathf.Deg2Rad);
        settings.normalFront = negCos + 1f + fade;
        settings.normalFade = fade;
        lastNormalFront = settings.normalFront;
    }

    /// <summary>
    /// The cutoff as the COSINE threshold the bake evaluates against (normal
    /// vs. brush direction). 0 when the cutoff is disabled; just below -1 at
    /// 180 deg or more, so nothing is cut.
    /// </summary>
    public float MaxAngleCos()
    {
        if (!cutoffEnabled) return 0f;
        float angle = Mathf.Clamp(maxAngleDegrees, minAngleDegrees, maxAllowedAngleDegrees);
        // Just below -1 so every cosine, including exactly -1, passes. Example: 30 deg gives
        // 0.866.
        if (angle >= MaxDecalAngle) return -1.0001f;
        return Mathf.Cos(Mathf.Min(angle, MaxDecalAngle) * Mathf.Deg2Rad);
    }

    public void SetEnabled(bool on)
    {
        cutoffEnabled = on;
        Apply();
    }

    public void SetAngle(float degrees)
    {
        maxAngleDegrees = degrees;
        Apply();
    }

    /// <summary>
    /// Publishes the last dab's outward normal, negated, as the shaders'
    /// reference direction. A zero vector (or a disabled cutoff) clears it.
    /// </summary>
    public void SetDabReference(Vector3 outwardNormal)
    {
        // A squared length under 1e-8 is a length under 1e-4.
        if (!cutoffEnabled || outwardNormal.sqrMagnitude < 1e-8f) { ClearDabReference(); return; }
        Vector3 inv = -(outwardNormal.normalized);
        // w = 1 marks the reference as set; ClearDabReference writes all zeros.
        Shader.SetGlobalVector(RefDirId, new Vector4(inv.x, inv.y, inv.z, 1f));
    }

    public void ClearDabReference()
    {
        Shader.SetGlobalVector(RefDirId, Vector4.zero);
    }

    // Per-mesh cache for GeometricHitNormal: Mesh.triangles and Mesh.vertices
    // return fresh array copies on every access.
    public Mesh cachedNormalMesh;
    private int[] cachedTriangles;
    private Vector3[] cachedVertices;

    /// <summary>
    /// Triangle-geometric normal (cross of a triangle's edges) of the hit
    /// surface, oriented to the same side as hit.normal. Falls back to
    /// hit.normal when the collider is not a readable mesh collider.
    /// </summary>
    public Vector3 GeometricHitNormal(RaycastHit hit)
    {
        if (hit.collider == null) return hit.normal;
        MeshCollider mc = hit.collider as MeshCollider;
        Mesh m = mc != null ? mc.sharedMesh : null;
        if (m == null || hit.triangleIndex < 0) return hit.normal;
        // Reading triangles or vertices of a non-readable mesh fails at runtime, so hit.normal is
        // used.
        if (!m.isReadable) return hit.normal;
        // The cache is keyed on the mesh reference only.
        if (cachedNormalMesh != m || cachedTriangles == null || cachedVertices == null)
        {
            cachedNormalMesh = m;
            cachedTriangles = m.triangles;
            cachedVertices = m.vertices;
        }
        int[] tris = cachedTriangles;
        // triangleIndex counts triangles across all submeshes, matching Mesh.triangles.
        int tri = hit.triangleIndex * 3;
        if (tris == null || tri + 2 >= tris.Length) return hit.normal;
        Transform xform = hit.collider.transform;
        Vector3[] verts = cachedVertices;
        // Vertices go to world space before the cross product, so non-uniform scale still gives
        // the true face normal.
        Vector3 p0 = xform.TransformPoint(verts[tris[tri]]);
        Vector3 p1 = xform.TransformPoint(verts[tris[tri + 1]]);
        Vector3 p2 = xform.TransformPoint(verts[tris[tri + 2]]);
        Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
        // Degenerate triangle.
        if (n.sqrMagnitude < 1e-12f) return hit.normal;
        n.Normalize();
        if (Vector3.Dot(n, hit.normal) < 0f) n = -n;  // winding-independent
        return n;
    }
}
