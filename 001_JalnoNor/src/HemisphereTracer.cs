using System.Collections;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;

/// <summary>
/// Batched hemisphere-ray tracer for the tangent-bake cage path.
///
/// Traces a small cosine-weighted hemisphere around one texel's own surface point and its own surface normal, and
/// stores a 0..1 occlusion value (or a hit-distance histogram) per texel. One RaycastCommand per sample, scheduled in
/// big batches, then a CPU accumulation.
///
/// Texels with mapped[i]=false are left untouched in the output.
/// </summary>
public class HemisphereTracer : MonoBehaviour
{
    /// <summary>
    /// How many RaycastCommands go into one batch. Chunking keeps the native buffers bounded while still being big
    /// enough that per-batch overhead never dominates.
    /// </summary>
    public int chunkSize = 65536;

    /// <summary>Min commands per parallel job (ScheduleBatch's batchSize). Performance tuning only, never changes the
    /// result -- a smaller number just spawns more, lighter jobs.</summary>
    public int minCommandsPerJob = 64;

    /// <summary>Log a one-line timing summary per trace call.</summary>
    public bool logTraceTiming = true;

    /// <summary>
    /// Reusable native buffers across calls. Recreated (old buffers disposed first) if the requested batch size
    /// changes, so these never outlive the chunk size they were allocated for.
    /// </summary>
    private NativeArray<RaycastCommand> commands;
    private NativeArray<RaycastHit> results;
    private int allocatedChunk;
    private JobHandle pendingHandle;
    private int bufferUses;

    private void OnDestroy()
    {
        DisposeBuffers();
    }

    /// <summary>Release this tracer's native collections.</summary>
    public void DisposeBuffers()
    {
        pendingHandle.Complete();
        bufferUses++;
        if (commands.IsCreated)
        {
            commands.Dispose();
        }
        if (results.IsCreated)
        {
            results.Dispose();
        }
        allocatedChunk = 0;
    }

    private void EnsureBuffers(int size)
    {
        pendingHandle.Complete();
        bufferUses++;
        // Reuse the persistent buffers only when both exist at exactly the requested size; any
        // other size disposes and reallocates.
        if (allocatedChunk == size && commands.IsCreated && results.IsCreated)
        {
            return;
        }
        DisposeBuffers();
        commands = new NativeArray<RaycastCommand>(size, Allocator.Persistent);
        results = new NativeArray<RaycastHit>(size, Allocator.Persistent);
        allocatedChunk = size;
    }

    public static QueryParameters MatchingQueryParameters()
    {
        QueryParameters qp = QueryParameters.Default;
        // Everything except the Ignore Raycast layer.
        qp.layerMask = ~(1 << 2);
        qp.hitTriggers = QueryTriggerInteraction.UseGlobal;
        // Back faces are skipped, so a ray leaving through the inside of a surface is not counted
        // as a hit.
        qp.hitBackfaces = false;
        // Only the nearest hit per ray is ever read back.
        qp.hitMultipleFaces = false;
        return qp;
    }

    /// <summary>
    /// Golden-angle spiral over the hemisphere, cosine-weighted toward the pole.
    /// </summary>
    public static Vector3[] GenerateHemisphereSamples(int count)
    {
        Vector3[] samples = new Vector3[count];
        // Golden angle, about 2.39996 rad, spreads successive samples around the pole without
        // lining up.
        float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
        for (int i = 0; i < count; i++)
        {
            float y = i / (float)count;
            // y uniform in [0,1) maps to a polar angle with cos = sqrt(1-y), which gives cosine
            // weighting; e.g. y = 0.75 gives cos 0.5, 60 degrees from the normal. i = 0 is always
            // straight up.
            float r = Mathf.Acos(Mathf.Sqrt(1f - y));
            float theta = golden * i;
            float s = Mathf.Sin(r);
            samples[i] = new Vector3(s * Mathf.Cos(theta), Mathf.Cos(r), s * Mathf.Sin(theta));
        }
        return samples;
    }

    /// <summary>
    /// Trace a cosine-weighted occlusion average for each mapped texel. Synchronous -- schedules in chunks and
    /// completes each batch before moving on.
    ///
    /// <paramref name="worldPos"/>, <paramref name="worldNormal"/> and <paramref name="mapped"/> are all indexed by
    /// texel. <paramref name="normalBias"/> is applied along the texel's own normal before tracing, so a ray starting
    /// exactly on a texel's own triangle doesn't immediately re-hit it. <paramref name="maxDist"/> is the ray length
    /// in world units.
    /// </summary>
    public int TraceOcclusion(Vector3[] worldPos, Vector3[] worldNormal, bool[] mapped,
        int sampleCount, float maxDist, float normalBias, float falloffPower, float[] outOcclusion)
    {
        if (worldPos == null || worldNormal == null || mapped == null || outOcclusion == null)
        {
            return 0;
        }
        if (sampleCount <= 0 || maxDist <= 0f)
        {
            return 0;
        }

        Vector3[] samples = GenerateHemisphereSamples(sampleCount);
        float falloff = Mathf.Max(0.01f, falloffPower);
        // Reads worldPos and worldNormal up to this count too, so they must be at least as long as
        // the shorter of mapped and outOcclusion.
        int count = Mathf.Min(mapped.Length, outOcclusion.Length);

        int mappedCount = 0;
        for (int i = 0; i < count; i++)
        {
            if (mapped[i])
            {
                mappedCount++;
            }
        }
        if (mappedCount == 0)
        {
            return 0;
        }

        int[] texelIndex = new int[mappedCount];
        Vector3[] origins = new Vector3[mappedCount];
        Quaternion[] rotations = new Quaternion[mappedCount];

        int w = 0;
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                continue;
            }
            texelIndex[w] = i;
            origins[w] = worldPos[i] + worldNormal[i] * normalBias;
            // One rotation per texel, applied to all its samples, rather than recomputing it inside the per-ray loop.
            rotations[w] = Quaternion.FromToRotation(Vector3.up, worldNormal[i]);
            w++;
        }

        // Floor of 1024 commands per batch whatever chunkSize is set to.
        int size = Mathf.Max(1024, chunkSize);
        EnsureBuffers(size);
        QueryParameters query = MatchingQueryParameters();
        float t0 = Time.realtimeSinceStartup;

        // Long because texels times samples can pass int range; e.g. 4096x4096 texels at 255
        // samples is about 4.3 billion rays.
        long totalRays = (long)mappedCount * sampleCount;
        long cast = 0;
        float sum = 0f;
        int currentTexel = -1;
        while (cast < totalRays)
        {
            int chunk = (int)Mathf.Min(size, totalRays - cast);
            for (int s = 0; s < chunk; s++)
            {
                long ray = cast + s;
                int ti = (int)(ray / sampleCount);
                int si = (int)(ray % sampleCount);
                commands[s] = new RaycastCommand(origins[ti], rotations[ti] * samples[si], query, maxDist);
            }

            JobHandle handle = RaycastCommand.ScheduleBatch(commands.GetSubArray(0, chunk), results.GetSubArray(0, chunk),
                Mathf.Max(1, minCommandsPerJob));
            handle.Complete();

            // Each texel's commands are contiguous (sample s of texel ti is ray ti*sampleCount + s), so one running
            // current texel is all this accumulator needs, even across chunk boundaries.
            for (int i = 0; i < chunk; i++)
            {
                int ti = (int)((cast + i) / sampleCount);
                if (ti != currentTexel)
                {
                    if (currentTexel >= 0)
                    {
                        // Divides by the full sample count, so misses count as zero occlusion;
                        // e.g. 16 samples with hits summing 4 gives 0.25.
                        outOcclusion[texelIndex[currentTexel]] = Mathf.Clamp01(sum / sampleCount);
                    }
                    currentTexel = ti;
                    sum = 0f;
                }

                if (UnityIds.Missed(results[i]))
                {
                    continue;
                }
                // A missed ray adds nothing; a blocker adds more the closer it is. falloff>1 keeps the occlusion
                // tighter around contact, falloff<1 spreads it out.
                float clearance = Mathf.Clamp01(results[i].distance / maxDist);
                sum += Mathf.Pow(1f - clearance, falloff);
            }
            cast += chunk;
        }

        // Flush the last texel, which the loop never finishes because no later texel index follows
        // it.
        if (currentTexel >= 0)
        {
            outOcclusion[texelIndex[currentTexel]] = Mathf.Clamp01(sum / sampleCount);
        }

        if (logTraceTiming)
        {
            float elapsedMs = (Time.realtimeSinceStartup - t0) * 1000f;
            Debug.Log("[HemisphereTracer] " + totalRays + " rays over " + mappedCount + " texels in " +
                elapsedMs.ToString("0.0") + " ms (" + (totalRays / Mathf.Max(1f, elapsedMs)).ToString("0") + " rays/ms).");
        }

        // Ray count is capped at int.MaxValue for the return only; all of them were still cast.
        return (int)Mathf.Min(totalRays, int.MaxValue);
    }

    /// <summary>
    /// Trace a hit-distance histogram per mapped texel - the distribution of distances within
    /// <paramref name="traceReach"/> at which this texel's own hemisphere rays hit anything. Same chunked schedule
    /// TraceOcclusion uses; bins are incremented directly off each batch's results.
    /// </summary>
    public HitDistanceHistogram TraceHistogram(Vector3[] worldPos, Vector3[] worldNormal, bool[] mapped, int resolution,
        int sampleCount, float traceReach, float normalBias, int traceSignature)
    {
        if (worldPos == null || worldNormal == null || mapped == null)
        {
            return null;
        }
        if (sampleCount <= 0 || traceReach <= 0f || resolution <= 0)
        {
            return null;
        }
        // Bins are bytes, so one texel's hits in a bin must not exceed 255 or the count would
        // wrap.
        if (sampleCount > 255)
        {
            Debug.LogWarning("[HemisphereTracer] sampleCount " + sampleCount + " exceeds the histogram's 255 limit; clamping.");
            sampleCount = 255;
        }

        Vector3[] samples = GenerateHemisphereSamples(sampleCount);
        // Clamped so the count never runs past the histogram's resolution^2 texels.
        int count = Mathf.Min(mapped.Length, resolution * resolution);

        int mappedCount = 0;
        for (int i = 0; i < count; i++)
        {
            if (mapped[i])
            {
                mappedCount++;
            }
        }

        HitDistanceHistogram hist = new HitDistanceHistogram(resolution, sampleCount, traceReach, mapped, worldPos, worldNormal, traceSignature);
        if (mappedCount == 0)
        {
            return hist;
        }

        int[] texelIndex = new int[mappedCount];
        Vector3[] origins = new Vector3[mappedCount];
        Quaternion[] rotations = new Quaternion[mappedCount];
        int w = 0;
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                continue;
            }
            texelIndex[w] = i;
            origins[w] = worldPos[i] + worldNormal[i] * normalBias;
            rotations[w] = Quaternion.FromToRotation(Vector3.up, worldNormal[i]);
            w++;
        }

        int size = Mathf.Max(1024, chunkSize);
        EnsureBuffers(size);
        QueryParameters query = MatchingQueryParameters();
        float t0 = Time.realtimeSinceStartup;

        long totalRays = (long)mappedCount * sampleCount;
        long cast = 0;
        byte[] bins = hist.bins;
        while (cast < totalRays)
        {
            int chunk = (int)Mathf.Min(size, totalRays - cast);
            for (int s = 0; s < chunk; s++)
            {
                long ray = cast + s;
                int ti = (int)(ray / sampleCount);
                int si = (int)(ray % sampleCount);
                commands[s] = new RaycastCommand(origins[ti], rotations[ti] * samples[si], query, traceReach);
            }

            JobHandle handle = RaycastCommand.ScheduleBatch(commands.GetSubArray(0, chunk), results.GetSubArray(0, chunk),
                Mathf.Max(1, minCommandsPerJob));
            handle.Complete();

            for (int i = 0; i < chunk; i++)
            {
                if (UnityIds.Missed(results[i]))
                {
                    continue;
                }
                int ti = (int)((cast + i) / sampleCount);
                int bin = hist.BinIndex(results[i].distance);
                // 32 bins per texel, laid out texel-major; the bin array is sized for the full
                // resolution squared, so it is indexed by the original texel index, not the packed
                // one.
                int idx = texelIndex[ti] * 32 + bin;
                bins[idx]++;
            }
            cast += chunk;
        }

        if (logTraceTiming)
        {
            float elapsedMs = (Time.realtimeSinceStartup - t0) * 1000f;
            Debug.Log("[HemisphereTracer] Histogram: " + totalRays + " rays over " + mappedCount + " texels in " +
                elapsedMs.ToString("0.0") + " ms, reach " + traceReach.ToString("0.###") + ".");
        }
        return hist;
    }

    /// <summary>
    /// Time-sliced <see cref="TraceHistogram"/>: yields between ray chunks and reports fraction + counts through
    /// <paramref name="onProgress"/>, with <paramref name="cancelled"/> checked after each slice. <paramref name="result"/>
    /// is not called when the inputs are invalid or the trace is cancelled.
    /// </summary>
    public IEnumerator TraceHistogramRoutine(Vector3[] worldPos, Vector3[] worldNormal, bool[] mapped, int resolution,
        int sampleCount, float traceReach, float normalBias, int traceSignature,
        System.Action<float, long, long> onProgress, System.Func<bool> cancelled, System.Action<HitDistanceHistogram> result)
    {
        if (worldPos == null || worldNormal == null || mapped == null ||
            sampleCount <= 0 || traceReach <= 0f || resolution <= 0)
        {
            yield break;
        }
        if (sampleCount > 255)
        {
            sampleCount = 255;
        }

        Vector3[] samples = GenerateHemisphereSamples(sampleCount);
        int count = Mathf.Min(mapped.Length, resolution * resolution);
        int mappedCount = 0;
        for (int i = 0; i < count; i++)
        {
            if (mapped[i])
            {
                mappedCount++;
            }
        }

        HitDistanceHistogram hist = new HitDistanceHistogram(resolution, sampleCount, traceReach, mapped, worldPos, worldNormal, traceSignature);
        if (mappedCount == 0)
        {
            if (result != null)
            {
                result(hist);
            }
            yield break;
        }

        int[] texelIndex = new int[mappedCount];
        Vector3[] origins = new Vector3[mappedCount];
        Quaternion[] rotations = new Quaternion[mappedCount];
        int w = 0;
        for (int i = 0; i < count; i++)
        {
            if (!mapped[i])
            {
                continue;
            }
            texelIndex[w] = i;
            origins[w] = worldPos[i] + worldNormal[i] * normalBias;
            rotations[w] = Quaternion.FromToRotation(Vector3.up, worldNormal[i]);
            w++;
        }

        int size = Mathf.Max(1024, chunkSize);
        EnsureBuffers(size);
        QueryParameters query = MatchingQueryParameters();
        long totalRays = (long)mappedCount * sampleCount;
        long cast = 0;
        byte[] bins = hist.bins;
        while (cast < totalRays)
        {
            int chunk = (int)Mathf.Min(size, totalRays - cast);
            // A tracer destroyed meanwhile has freed its buffers for good; the trace ends unreported.
            if (this == null)
            {
                yield break;
            }
            EnsureBuffers(size);
            int use = bufferUses;
            for (int s = 0; s < chunk; s++)
            {
                long ray = cast + s;
                int ti = (int)(ray / sampleCount);
                int si = (int)(ray % sampleCount);
                commands[s] = new RaycastCommand(origins[ti], rotations[ti] * samples[si], query, traceReach);
            }

            JobHandle handle = RaycastCommand.ScheduleBatch(commands.GetSubArray(0, chunk), results.GetSubArray(0, chunk),
                Mathf.Max(1, minCommandsPerJob));
            pendingHandle = handle;
            // Polls once per frame instead of blocking, so the frame keeps rendering while the
            // batch runs; Complete is still needed to release the job's hold on the buffers.
            while (!handle.IsCompleted)
            {
                yield return null;
            }
            handle.Complete();
            if (use != bufferUses)
            {
                // Another trace used the shared buffers meanwhile; this chunk is cast again.
                continue;
            }

            for (int i = 0; i < chunk; i++)
            {
                if (UnityIds.Missed(results[i]))
                {
                    continue;
                }
                int ti = (int)((cast + i) / sampleCount);
                int bin = hist.BinIndex(results[i].distance);
                int idx = texelIndex[ti] * 32 + bin;
                bins[idx]++;
            }
            cast += chunk;
            if (onProgress != null)
            {
                onProgress((float)cast / totalRays, cast, totalRays);
            }
            // Checked after the slice is accumulated and reported; a cancelled trace drops the
            // partial histogram and never calls result.
            if (cancelled != null && cancelled())
            {
                yield break;
            }
            yield return null;
        }

        if (result != null)
        {
            result(hist);
        }
    }

    /// <summary>
    /// Exact per-ray nearest-hit batch. Unlike <see cref="TraceOcclusion"/>, which averages a whole texel's samples
    /// into one value, this returns each input ray's own nearest hit distance (written to
    /// <paramref name="outHitDistance"/>, not normalized) and whether it hit at all (the returned bool[]).
    /// </summary>
    public bool[] TraceSingleRays(Vector3[] origins, Vector3[] directions, float[] distances, float[] outHitDistance)
    {
        if (origins == null || directions == null || distances == null)
        {
            return null;
        }

        int count = Mathf.Min(origins.Length, Mathf.Min(directions.Length, distances.Length));
        // A ray that misses leaves false here and its outHitDistance entry untouched, so callers
        // must check the flag before reading the distance.
        bool[] results2 = new bool[count];
        if (count == 0)
        {
            return results2;
        }

        int size = Mathf.Max(1024, chunkSize);
        EnsureBuffers(size);
        QueryParameters query = MatchingQueryParameters();

        int cast = 0;
        while (cast < count)
        {
            int chunk = Mathf.Min(size, count - cast);
            for (int i = 0; i < chunk; i++)
            {
                commands[i] = new RaycastCommand(origins[cast + i], directions[cast + i], query, distances[cast + i]);
            }

            JobHandle handle = RaycastCommand.ScheduleBatch(commands.GetSubArray(0, chunk), results.GetSubArray(0, chunk),
                Mathf.Max(1, minCommandsPerJob));
            handle.Complete();

            for (int i = 0; i < chunk; i++)
            {
                if (!UnityIds.Missed(results[i]))
                {
                    results2[cast + i] = true;
                    if (outHitDistance != null)
                    {
                        outHitDistance[cast + i] = results[i].distance;
                    }
                }
            }
            cast += chunk;
        }

        return results2;
    }
}
