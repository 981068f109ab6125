using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Bakes a bent-normal map. For each texel it takes the average unoccluded
/// direction (the "bent normal"), which serves as a cheap environment-occlusion
/// normal. Rays start at the texel's surface point and follow the stratified
/// hemisphere pattern. Rays that do not hit the model are summed and then
/// normalized. The result is encoded against the low-poly normal: in tangent
/// space when tangentSpace is on, otherwise as a world direction in [0,1]^3.
///
/// The rays are traced through BakeRayBatch against the model colliders.
/// Written texels are marked, and the host composites them.
/// </summary>
public class BentNormalBaker : MeshMapBaker
{
    /// <summary>Rays per baked texel, along the stratified hemisphere pattern.</summary>
    public int sampleCount = 64;

    /// <summary>Ray reach as a fraction of the model's bounding-box diagonal.
    /// Ignored when reach is positive.</summary>
    public float reachFraction = 0.25f;

    /// <summary>Explicit ray reach in world units. 0 = derive it from reachFraction
    /// and the model's bounds diagonal at bake time.</summary>
    public float reach;

    /// <summary>Offsets start points along the surface normal to avoid self-hits.</summary>
    public float normalBias = 0.01f;

    /// <summary>true = tangent-space bent normals; false = world direction in [0,1]^3.</summary>
    public bool tangentSpace = true;

    /// <summary>Ray tracer. Found or added next to this component if missing.</summary>
    public BakeRayBatch rayBatch;

    /// <summary>Optional. When set, its EncodeTexel does the tangent-space encode.</summary>
    public NormalMapBaker normalBaker;

    /// <summary>Reach actually used for the last bake (units). Shown in the UI.</summary>
    public float lastReachUsed;

    /// <summary>
    /// Number of baked texels where no sampled ray was open. For these texels the
    /// bent normal falls back to the low normal.
    /// </summary>
    public int lastFullyEnclosedTexels;

    /// <summary>
    /// Reach resolved once per bake in OnBeforeBake; every submesh of that bake traces with this
    /// value.
    /// </summary>
    float runReach;
    public override string MapName => "Bent Normal";
    public override bool NeedsModelColliders => true;
    public override bool LinearTexture => true;

    protected override void OnBeforeBake(GameObject model)
    {
        Bounds b = ModelBounds(model);
        float diag = b.size.magnitude;
        // Example: a bounds diagonal of 2 units with reachFraction 0.25 gives a reach of 0.5. The
        // floors keep the reach above zero when the bounds or the fraction are zero.
        runReach = reach > 0f ? reach : Mathf.Max(1e-4f, diag * Mathf.Max(0.001f, reachFraction));
        lastReachUsed = runReach;
        lastFullyEnclosedTexels = 0;
        EnsureRayBatch();
    }

    void EnsureRayBatch()
    {
        // A rayBatch assigned in the inspector wins; otherwise a sibling component is used, then
        // any BakeRayBatch in the scene, and a new one is added only as a last resort.
        if (rayBatch != null) return;
        rayBatch = GetComponent<BakeRayBatch>();
        if (rayBatch == null) rayBatch = UnityEngine.Object.FindObjectOfType<BakeRayBatch>();
        if (rayBatch == null) rayBatch = gameObject.AddComponent<BakeRayBatch>();
    }

    protected override IEnumerator BakeSubmeshRoutine(MeshMapBakeTarget target, int res,
        Color[] pixels, bool[] written, Action<float, string> onProgress, Action<bool> result)
    {
        Vector3[] worldPos = rasterizer.texelWorldPos;
        Vector3[] worldNormal = rasterizer.texelWorldNormal;
        Vector3[] worldTangent = rasterizer.texelWorldTangent;
        float[] tangentSign = rasterizer.texelTangentSign;
        bool[] mapped = rasterizer.texelMapped;

        int texelCount = res * res;
        int mapCount = 0;
        // Counting first lets the per-texel arrays below be sized exactly to the mapped texels.
        for (int i = 0; i < texelCount; i++) if (mapped[i]) mapCount++;
        // A submesh with no mapped texels reports failure rather than writing an all-neutral map.
        if (mapCount == 0)
        {
            result(false);
            yield break;
        }

        // Clamped to 1..1024, so a zero or negative sampleCount still fires one ray per texel.
        int samples = Mathf.Clamp(sampleCount, 1, 1024);
        Vector3[] hemi = HemisphereTracer.GenerateHemisphereSamples(samples);

        int[] idx    = new int[mapCount];
        Vector3[] origins = new Vector3[mapCount];
        Quaternion[] frames = new Quaternion[mapCount];
        int n = 0;
        for (int i = 0; i < texelCount; i++)
        {
            if (!mapped[i]) continue;
            idx[n] = i;
            // Start points are pushed out by normalBias, so the first hit is not the texel's own
            // surface.
            origins[n] = worldPos[i] + worldNormal[i] * normalBias;
            // Rotation from up to the low normal; the hemisphere samples are
            // rotated through this frame.
            frames[n] = Quaternion.FromToRotation(Vector3.up, worldNormal[i]);
            n++;
        }

        Vector3[] open = new Vector3[mapCount];

        // Computed as long, because mapCount * samples can exceed int range at high resolution and
        // sample counts.
        long totalRaysL = (long)mapCount * samples;
        IEnumerator trace = rayBatch.TraceRoutine(
            totalRaysL, runReach, false, Synchronous(),
            (int r, out Vector3 o, out Vector3 d) =>
            {
                // Ray r belongs to texel j = r / samples and uses hemisphere sample r % samples.
                // Example: with 64 samples, ray 130 is texel 2, sample 2.
                int j = r / samples;
                o = origins[j];
                d = frames[j] * hemi[r % samples];
            },
            (int r, bool hit, float dist) =>
            {
                // Only misses are accumulated, so open[j] ends up as the sum of unoccluded
                // directions.
                if (hit) return;
                int j = r / samples;
                open[j] += frames[j] * hemi[r % samples];
            },
            f => onProgress(f * 0.95f, ((long)(f * totalRaysL)).ToString() + " / " + totalRaysL + " rays"),
            Cancelled);
        while (trace.MoveNext()) yield return null;

        // Checked before any pixel is touched, so a cancelled bake leaves the buffers as they
        // were.
        if (Cancelled()) { result(false); yield break; }

        // Neutral marker for unmapped texels.
        Color neutral = new Color(0.5f, 0.5f, 0.5f, 0f);
        // Alpha 0 marks unmapped texels; mapped texels get alpha 1 and a written flag.
        for (int i = 0; i < texelCount; i++) pixels[i] = neutral;

        for (int j = 0; j < mapCount; j++)
        {
            int i = idx[j];
            Vector3 bent;
            // A near-zero sum means no ray got out, or the open directions cancelled each other.
            if (open[j].sqrMagnitude > 1e-12f)
            {
                bent = open[j].normalized;
            }
            else
            {
                // Enclosed texel: the sampled hemisphere has no open direction.
                // Fall back to the low normal and count the texel.
                bent = worldNormal[i];
                lastFullyEnclosedTexels++;
            }

            Vector3 v = bent;
            if (tangentSpace)
            {
                // Sign 1 is used when the rasterizer has no per-texel sign array of matching
                // length.
                float sign = (tangentSign != null && tangentSign.Length == texelCount) ? tangentSign[i] : 1f;
                v = Encode(bent, worldNormal[i], worldTangent[i], sign);
            }

            // Maps the [-1,1] components to [0,1]. Example: a bent normal equal to the low normal
            // in tangent space encodes as (0.5, 0.5, 1).
            pixels[i] = new Color(v.x * 0.5f + 0.5f, v.y * 0.5f + 0.5f, v.z * 0.5f + 0.5f, 1f);
            written[i] = true;
        }

        result(true);
    }

    /// <summary>
    /// Encodes a world-space direction into tangent space. When normalBaker is
    /// set, its EncodeTexel is used. Otherwise the tangent frame is built from the
    /// low normal and tangent: the tangent is orthogonalized, and the bitangent is
    /// flipped by the tangent sign.
    /// </summary>
    public Vector3 Encode(Vector3 worldDir, Vector3 lowNormal, Vector3 lowTangent, float tangentSign)
    {
        if (normalBaker != null)
        {
            bool orthogonalized;
            return normalBaker.EncodeTexel(worldDir, lowNormal, lowTangent, tangentSign, out orthogonalized);
        }
        Vector3 n = lowNormal.normalized;
        // Gram-Schmidt step: removes the part of the tangent along the normal.
        Vector3 t = lowTangent - n * Vector3.Dot(n, lowTangent);
        if (t.sqrMagnitude < 1e-12f)
            t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
        // If the frame still cannot be built, the result is a flat tangent-space normal.
        if (t.sqrMagnitude < 1e-12f) return new Vector3(0f, 0f, 1f);
        t.Normalize();
        Vector3 b = Vector3.Cross(n, t) * (tangentSign < 0 ? -1f : 1f);
        Vector3 d = worldDir.normalized;
        return new Vector3(Vector3.Dot(d, t), Vector3.Dot(d, b), Vector3.Dot(d, n));
    }
}
