/*
 * Holds the inspector-tuned spray parameters and reads each one through an accessor that clamps it
 * to a usable range, so a mis-set field cannot give a zero radius, negative flow or jitter outside
 * 0..1. DistanceFactor turns a camera distance into a 0..1 strength multiplier that is full near
 * the surface and zero past the far limit.
 */
using UnityEngine;

/// <summary>
/// Spray can settings: spread radius, flow, grain size and jitter, centre bias and the
/// distance fall-off that thins the spray as the can moves away from the surface.
/// </summary>
public class SpraySettings : MonoBehaviour
{
    [Tooltip("Spread radius of the spray cone on screen, pixels.")]
    public float radiusPixels = 60f;
    [Tooltip("Dots emitted per second at full distance factor.")]
    public float flowPerSecond = 600f;
    [Tooltip("Most dots drawn in one frame; extra dots are dropped.")]
    public int maxParticlesPerFrame = 64;
    [Tooltip("Grain size as a fraction of the brush size.")]
    public float grainSizeScale = 0.32f;
    [Tooltip("Relative random variation of the grain size 0..1.")]
    public float grainSizeJitter = 0.4f;
    [Tooltip("Relative random variation of the grain opacity 0..1.")]
    public float opacityJitter = 0.35f;
    [Tooltip("0 spreads dots evenly over the disc; higher values pull them to the centre.")]
    public float centerBias = 0.6f;
    [Tooltip("Hardness of each grain 0..1.")]
    public float hardness = 0.8f;
    [Tooltip("Random shift of the radial gradient position per grain.")]
    public float gradientRadialRandom = 0.08f;
    [Tooltip("Camera distance up to which the spray is at full strength.")]
    public float fullStrengthDistance = 2f;
    [Tooltip("Camera distance beyond which nothing lands.")]
    public float maxDistance = 12f;

    /// <summary>
    /// Each accessor only floors or clamps its value and never changes the field. The radius floor
    /// of 1 pixel keeps the spread disc from collapsing to nothing.
    /// </summary>
    public float RadiusPixels() { return Mathf.Max(1f, radiusPixels); }
    public float FlowPerSecond() { return Mathf.Max(0f, flowPerSecond); }
    public int MaxParticlesPerFrame() { return Mathf.Max(1, maxParticlesPerFrame); }
    public float GrainSizeScale() { return Mathf.Max(0.001f, grainSizeScale); }
    public float GrainSizeJitter() { return Mathf.Clamp01(grainSizeJitter); }
    public float OpacityJitter() { return Mathf.Clamp01(opacityJitter); }
    /// <summary>
    /// Centre bias is only floored at 0 and has no upper cap, so large values pull the dots ever
    /// tighter to the centre.
    /// </summary>
    public float CenterBias() { return Mathf.Max(0f, centerBias); }
    public float Hardness() { return Mathf.Clamp01(hardness); }
    public float GradientRadialRandom() { return Mathf.Clamp01(gradientRadialRandom); }

    /// <summary>1 up to fullStrengthDistance, falling linearly to 0 at maxDistance.</summary>
    public float DistanceFactor(float distance)
    {
        // Any distance at or below the full-strength distance, negative ones included, gives full
        // strength.
        if (distance <= fullStrengthDistance) return 1f;
        // If maxDistance is not beyond fullStrengthDistance, the linear span below would be zero
        // or negative. Those settings give a hard cutoff instead.
        if (distance >= maxDistance || maxDistance <= fullStrengthDistance) return 0f;
        // With the defaults 2 and 12, a distance of 7 gives 1 - 5/10 = 0.5.
        return 1f - (distance - fullStrengthDistance) / (maxDistance - fullStrengthDistance);
    }
}
