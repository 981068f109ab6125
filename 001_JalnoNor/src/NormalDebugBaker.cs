using System;
using UnityEngine;

/// <summary>
/// Debug view of what the curvature bakers see, baked into the active layer: the world normal of each
/// texel as colour, or with <see cref="showSpread"/> the curvature spread (red convex, blue concave,
/// grey flat) relative to the model's strongest edges.
/// </summary>
public class NormalDebugBaker : CurvatureMaskBaker
{
    [Tooltip("Show the curvature spread instead of the normals.")]
    public bool showSpread;

    protected override string Tag => "NormalDebug";

    public void StartBakeDebug(Action<float, string> onProgress, Action<bool> onDone)
    {
        StartBakeInto(default(Rect), null, onProgress, onDone);
    }

    protected override bool Shade(CurvatureBaker.CurvatureData data, int t, Vector3 worldPos, out Color color)
    {
        if (showSpread)
        {
            float c = data.curv[t];
            float convex = Mathf.Clamp01(c / Mathf.Max(1e-4f, data.maxConvex));
            float concave = Mathf.Clamp01(-c / Mathf.Max(1e-4f, data.maxConcave));
            color = new Color(0.5f + 0.5f * convex - 0.5f * concave, 0.5f - 0.5f * (convex + concave), 0.5f + 0.5f * concave - 0.5f * convex, 1f);
            return true;
        }
        Vector3 n = data.worldNormal[t].normalized;
        color = new Color(n.x * 0.5f + 0.5f, n.y * 0.5f + 0.5f, n.z * 0.5f + 0.5f, 1f);
        return true;
    }
}
