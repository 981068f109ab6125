using System;
using UnityEngine;

/// <summary>
/// Grime: bakes dirt into the concave parts of the surface (creases, inner corners) of the active layer,
/// from the cached curvature. Concavity is ramped by threshold and softness, scaled by amount and broken up
/// by the shared noise; the result is dirt colour with the grime as alpha.
/// </summary>
public class GrimeMaskBaker : CurvatureMaskBaker
{
    [Tooltip("Overall strength of the grime.")]
    [Range(0f, 1f)] public float amount = 1f;

    [Tooltip("Sharpness: how concave a crease must be before it collects grime (0..1 of the deepest creases).")]
    [Range(0f, 1f)] public float threshold = 0.35f;

    [Tooltip("Width of the ramp from clean to full grime.")]
    [Range(0f, 1f)] public float softness = 0.25f;

    [Tooltip("Colour of the grime.")]
    public Color grimeColor = new Color(0.23f, 0.18f, 0.12f, 1f);

    protected override string Tag => "Grime";

    public void StartBakeGrimeInRegion(Rect region, Camera cam, Action<float, string> onProgress, Action<bool> onDone)
    {
        if (cam == null)
        {
            if (onDone != null) onDone(false);
            return;
        }
        StartBakeInto(region, cam, onProgress, onDone);
    }

    protected override bool Shade(CurvatureBaker.CurvatureData data, int t, Vector3 worldPos, out Color color)
    {
        color = new Color(0f, 0f, 0f, 0f);
        float concave = Mathf.Clamp01(-data.curv[t] / Mathf.Max(1e-4f, data.maxConcave));
        float grime = Ramp(concave, threshold, softness) * Mathf.Clamp01(amount) * Breakup(data, t);
        if (grime <= 0.002f) return false;
        color = new Color(grimeColor.r, grimeColor.g, grimeColor.b, grime);
        return true;
    }
}
