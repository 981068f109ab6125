using UnityEngine;

/// <summary>
/// Keeps a surface-sticking decal shallow: its depth along the normal is cut to a fraction of the
/// brush radius, so it does not reach through thin parts to the far side.
/// </summary>
public class SurfaceDepthClamp : MonoBehaviour
{
    [Tooltip("Whether decal depth is clamped.")]
    public bool clampEnabled = true;

    [Tooltip("Depth as a fraction of the brush radius.")]
    public float radiusFraction = 0.5f;

    [Tooltip("Largest depth in world units.")]
    public float maxDistance = 0.05f;

    [Tooltip("Smallest depth scale, so the decal never collapses.")]
    public float minScaleZ = 0.001f;

    [Tooltip("Hardness a clamped decal gets at least (its edges fade inside the shorter box).")]
    public float minHardness = 0.5f;

    /// <summary>The decal box scale with its depth (z) clamped for a brush of <paramref name="radius"/>.</summary>
    public Vector3 Apply(Vector3 baseScale, float radius)
    {
        if (!clampEnabled) return baseScale;
        float depth = Mathf.Clamp(radius * radiusFraction, minScaleZ, maxDistance);
        return new Vector3(baseScale.x, baseScale.y, Mathf.Min(baseScale.z, depth));
    }

    public float HardnessFor(float baseHardness)
    {
        return clampEnabled ? Mathf.Max(baseHardness, minHardness) : baseHardness;
    }
}
