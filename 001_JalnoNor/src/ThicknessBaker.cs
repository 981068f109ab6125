using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Bakes a thickness map: from each texel, rays go into the model (the hemisphere around the inverted
/// normal) and measure how far they travel before leaving it through the far side. The mean distance over
/// the reach is stored as grey (white = thick, black = thin); a ray that finds no far side counts as the
/// full reach. Rays are traced through <see cref="BakeRayBatch"/> against the model's colliders, back faces
/// included.
/// </summary>
public class ThicknessBaker : MeshMapBaker
{
    [Tooltip("Rays per baked texel.")]
    public int sampleCount = 32;

    [Tooltip("Ray reach as a fraction of the model's bounds diagonal (when reach is 0).")]
    public float reachFraction = 0.25f;

    [Tooltip("Ray reach in world units. 0 = derive from reachFraction.")]
    public float reach;

    [Tooltip("Start offset into the surface, so the ray does not hit its own triangle.")]
    public float normalBias = 0.001f;

    [Tooltip("Ray tracer shared with the other ray bakers.")]
    public BakeRayBatch rayBatch;

    /// <summary>Reach used by the last bake, in world units.</summary>
    public float lastReachUsed;

    float runReach;

    public override string MapName => "Thickness";
    public override bool NeedsModelColliders => true;
    public override bool LinearTexture => true;

    protected override void OnBeforeBake(GameObject model)
    {
        float diag = ModelBounds(model).size.magnitude;
        runReach = reach > 0f ? reach : Mathf.Max(1e-4f, diag * Mathf.Max(0.001f, reachFraction));
        lastReachUsed = runReach;
        if (rayBatch == null) rayBatch = GetComponent<BakeRayBatch>();
        if (rayBatch == null) rayBatch = FindObjectOfType<BakeRayBatch>();
        if (rayBatch == null) rayBatch = gameObject.AddComponent<BakeRayBatch>();
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res, Color[] pixels, bool[] written, Action<float, string> onProgress, Action<bool> result)
    {
        Vector3[] pos = rasterizer.texelWorldPos;
        Vector3[] nrm = rasterizer.texelWorldNormal;
        bool[] mapped = rasterizer.texelMapped;
        int count = res * res;
        int mapCount = 0;
        for (int i = 0; i < count; i++) if (mapped[i]) mapCount++;
        if (mapCount == 0)
        {
            result(false);
            yield break;
        }

        int samples = Mathf.Clamp(sampleCount, 1, 1024);
        Vector3[] hemi = HemisphereTracer.GenerateHemisphereSamples(samples);
        int[] idx = new int[mapCount];
        Vector3[] origins = new Vector3[mapCount];
        Quaternion[] frames = new Quaternion[mapCount];
        int n = 0;
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i]) continue;
            idx[n] = i;
            origins[n] = pos[i] - nrm[i] * normalBias;
            frames[n] = Quaternion.FromToRotation(Vector3.up, -nrm[i]);
            n++;
        }

        float[] sum = new float[mapCount];
        long total = (long)mapCount * samples;
        IEnumerator trace = rayBatch.TraceRoutine(total, runReach, true, Synchronous(),
            (int r, out Vector3 o, out Vector3 d) =>
            {
                int j = r / samples;
                o = origins[j];
                d = frames[j] * hemi[r % samples];
            },
            (int r, bool hit, float dist) => sum[r / samples] += hit ? dist : runReach,
            f => onProgress(f * 0.95f, ((long)(f * total)).ToString() + " / " + total + " rays"),
            Cancelled);
        while (trace.MoveNext()) yield return null;
        if (Cancelled())
        {
            result(false);
            yield break;
        }

        for (int i = 0; i < count; i++) pixels[i] = new Color(0f, 0f, 0f, 0f);
        float inv = 1f / (samples * runReach);
        for (int j = 0; j < mapCount; j++)
        {
            float v = Mathf.Clamp01(sum[j] * inv);
            pixels[idx[j]] = new Color(v, v, v, 1f);
            written[idx[j]] = true;
        }
        result(true);
    }
}
