using System;
using UnityEngine;

/// <summary>
/// Smart Wear: bakes a wear mask into the active layer from the surface curvature. Convex edges wear
/// first (ramped by threshold and softness), corners where two edges meet get an extra blob, and exposed
/// parts of the model (facing away from its centre) wear more. The mask is white paint with the wear as
/// alpha, broken up by the shared noise.
/// </summary>
public class WearMaskBaker : CurvatureMaskBaker
{
    [Tooltip("Overall strength of the wear.")]
    [Range(0f, 1f)] public float amount = 1f;

    [Tooltip("Sharpness: how convex an edge must be before it wears (0..1 of the model's strongest edges).")]
    [Range(0f, 1f)] public float threshold = 0.35f;

    [Tooltip("Width of the ramp from no wear to full wear.")]
    [Range(0f, 1f)] public float softness = 0.25f;

    [Tooltip("How much exposed parts (facing away from the model centre) wear more than sheltered ones.")]
    [Range(0f, 1f)] public float exposureInfluence = 1f;

    [Tooltip("Extra wear where two convex edges meet.")]
    [Range(0f, 1f)] public float cornerBlobStrength = 0.9f;

    [Tooltip("Colour of the worn areas.")]
    public Color wearColor = Color.white;

    protected override string Tag => "SmartWear";

    public void StartBakeWear(Action<float, string> onProgress, Action<bool> onDone)
    {
        StartBakeInto(default(Rect), null, onProgress, onDone);
    }

    public void StartBakeWearInRegion(Rect region, Camera cam, Action<float, string> onProgress, Action<bool> onDone)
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
        float convex = Mathf.Clamp01(data.curv[t] / Mathf.Max(1e-4f, data.maxConvex));
        float wear = Ramp(convex, threshold, softness);

        if (cornerBlobStrength > 0f)
        {
            float u, v;
            AxisCurvature(data, t, out u, out v);
            float corner = Mathf.Clamp01(Mathf.Min(u, v) / Mathf.Max(1e-4f, data.maxConvex));
            wear = Mathf.Max(wear, cornerBlobStrength * Ramp(corner, threshold * 0.5f, softness));
        }

        if (exposureInfluence > 0f && data.xform != null)
        {
            Vector3 centre = data.xform.position;
            Vector3 outward = worldPos - centre;
            float exposure = outward.sqrMagnitude > 1e-12f ? Vector3.Dot(data.worldNormal[t], outward.normalized) * 0.5f + 0.5f : 1f;
            wear *= Mathf.Lerp(1f, Mathf.Clamp01(exposure * 1.5f), exposureInfluence);
        }

        wear *= Mathf.Clamp01(amount) * Breakup(data, t);
        if (wear <= 0.002f) return false;
        color = new Color(wearColor.r, wearColor.g, wearColor.b, wear);
        return true;
    }
}
