using System;
using System.Collections;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

/// <summary>
/// Streams any number of rays through batched RaycastCommands against the scene colliders. The caller
/// generates each ray on demand and receives each result, so no per-ray arrays are held; work is cut
/// into chunks and the routine yields between chunks when it exceeds the frame budget.
/// </summary>
public class BakeRayBatch : MonoBehaviour
{
    /// <summary>Produces ray <c>r</c>: its origin and (unit) direction.</summary>
    public delegate void RaySource(int r, out Vector3 origin, out Vector3 direction);

    /// <summary>Receives the result of ray <c>r</c>: whether it hit and the hit distance.</summary>
    public delegate void RayResult(int r, bool hit, float distance);

    [Tooltip("RaycastCommands per scheduled batch.")]
    public int chunkSize = 65536;

    [Tooltip("Milliseconds of tracing per frame before the routine yields.")]
    public float frameBudgetMs = 20f;

    [Tooltip("Collision layers the rays see.")]
    public int layerMask = ~(1 << 2);

    /// <summary>Rays traced by the last routine.</summary>
    public long lastRaysTraced;

    /// <summary>
    /// Traces <paramref name="totalRays"/> rays of length <paramref name="reach"/>. Back faces count as
    /// hits when <paramref name="hitBackfaces"/> is set. With <paramref name="synchronous"/> the routine
    /// never yields. Progress goes 0..1; the trace stops when <paramref name="cancelled"/> returns true.
    /// </summary>
    public IEnumerator TraceRoutine(long totalRays, float reach, bool hitBackfaces, bool synchronous,
        RaySource source, RayResult onResult, Action<float> onProgress, Func<bool> cancelled)
    {
        lastRaysTraced = 0;
        if (totalRays <= 0 || source == null) yield break;

        int size = (int)Math.Min(Math.Max(1024, chunkSize), totalRays);
        QueryParameters query = HemisphereTracer.MatchingQueryParameters();
        query.layerMask = layerMask;
        query.hitBackfaces = hitBackfaces;
        float dist = Mathf.Max(1e-6f, reach);

        NativeArray<RaycastCommand> commands = new NativeArray<RaycastCommand>(size, Allocator.Persistent);
        NativeArray<RaycastHit> results = new NativeArray<RaycastHit>(size, Allocator.Persistent);
        try
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            long done = 0;
            while (done < totalRays)
            {
                if (cancelled != null && cancelled()) yield break;
                int chunk = (int)Math.Min(size, totalRays - done);
                for (int i = 0; i < chunk; i++)
                {
                    Vector3 o, d;
                    source((int)(done + i), out o, out d);
                    commands[i] = new RaycastCommand(o, d, query, dist);
                }
                JobHandle handle = RaycastCommand.ScheduleBatch(commands.GetSubArray(0, chunk), results.GetSubArray(0, chunk), 64);
                handle.Complete();
                if (onResult != null)
                {
                    for (int i = 0; i < chunk; i++)
                    {
                        RaycastHit h = results[i];
                        bool hit = !UnityIds.Missed(h);
                        onResult((int)(done + i), hit, hit ? h.distance : dist);
                    }
                }
                done += chunk;
                lastRaysTraced = done;
                if (onProgress != null) onProgress((float)((double)done / totalRays));
                if (!synchronous && sw.Elapsed.TotalMilliseconds >= frameBudgetMs)
                {
                    yield return null;
                    sw.Restart();
                }
            }
        }
        finally
        {
            commands.Dispose();
            results.Dispose();
        }
    }
}
