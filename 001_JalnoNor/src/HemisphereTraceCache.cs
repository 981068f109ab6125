using System.Collections.Generic;
using XDPaint;
using UnityEngine;

/// <summary>
/// Keeps each <see cref="PaintManager"/>'s most recent <see cref="HitDistanceHistogram"/> alive,
/// scoped by <see cref="PaintEngine"/>'s lifecycle so nothing outlives a paint reset.
///
/// Recomposing from the cache instead of re-tracing lets later passes run again with different
/// settings without another trace. The signature covers the trace inputs: resolution, sample count,
/// trace reach and normal bias.
///
/// Cleared on <see cref="PaintEngine.OnPaintCleared"/> because the layers are gone too, so the
/// resolution may well change before the next bake.
/// </summary>
public class HemisphereTraceCache : MonoBehaviour
{
    public PaintEngine paintEngine;

    /// <summary>How far a texel ray travels, as a fraction of the mesh's largest extent.</summary>
    public float traceReachFraction = 0.5f;

    /// <summary>Log cache store/drop lines. Defaults on: knowing a trace came out of the cache
    /// instead of re-tracing is half the diagnosis when a slider seems to do nothing.</summary>
    public bool logCache = true;

    /// <summary>
    /// Keyed by PaintManager object, one histogram per painted submesh; Store replaces any earlier
    /// one for the same key.
    /// </summary>
    private readonly Dictionary<PaintManager, HitDistanceHistogram> store = new Dictionary<PaintManager, HitDistanceHistogram>();

    private void Start()
    {
        if (paintEngine != null)
        {
            // Subscribed in Start, unsubscribed in OnDestroy; without the matching removal a
            // destroyed cache would still be called back.
            paintEngine.OnPaintCleared += HandlePaintCleared;
        }
    }

    private void OnDestroy()
    {
        if (paintEngine != null)
        {
            paintEngine.OnPaintCleared -= HandlePaintCleared;
        }
        Clear();
    }

    private void HandlePaintCleared()
    {
        Clear();
    }

    /// <summary>Drop every cached histogram.</summary>
    public void Clear()
    {
        if (logCache && store.Count > 0)
        {
            Debug.Log("[HemisphereTraceCache] Cleared " + store.Count + " histogram(s), " + MegabytesResident().ToString("0.0") + " MB.");
        }
        store.Clear();
    }

    /// <summary>The signature a fresh trace for these settings carries.</summary>
    public static int TraceSignature(int resolution, int sampleCount, float traceReach, float normalBias)
    {
        // Reach and bias are rounded to 1/10000 so float noise below that does not break a match;
        // e.g. bias 0.0012 and 0.00121 both give 12. Unchecked lets the product wrap instead of
        // throwing.
        return unchecked(((17 * 31 + resolution) * 31 + sampleCount) * 31
            + Mathf.RoundToInt(traceReach * 10000f)) * 31 + Mathf.RoundToInt(normalBias * 10000f);
    }

    /// <summary>Cached histogram for this PaintManager, or null if absent or built with other
    /// settings. A null return is always safe - the caller re-traces.</summary>
    public HitDistanceHistogram GetFresh(PaintManager pm, int resolution, int sampleCount, float traceReach, float normalBias)
    {
        if (pm == null)
        {
            return null;
        }
        HitDistanceHistogram h;
        // A stored null entry counts as absent, same as a missing key.
        if (!store.TryGetValue(pm, out h) || h == null)
        {
            return null;
        }
        // Any change to resolution, sample count, reach or bias yields a different signature and
        // forces a re-trace; a hash collision would let a stale trace through.
        if (h.traceSignature != TraceSignature(resolution, sampleCount, traceReach, normalBias))
        {
            return null;
        }
        return h;
    }

    public bool HasFresh(PaintManager pm, int resolution, int sampleCount, float traceReach, float normalBias)
    {
        return GetFresh(pm, resolution, sampleCount, traceReach, normalBias) != null;
    }

    public void Store(PaintManager pm, HitDistanceHistogram histogram)
    {
        if (pm == null || histogram == null)
        {
            return;
        }
        store[pm] = histogram;
        if (logCache)
        {
            Debug.Log("[HemisphereTraceCache] Stored trace for '" + pm.gameObject.name + "' at " + histogram.resolution + "px / " + histogram.sampleCount +
                " samples; resident " + MegabytesResident().ToString("0.0") + " MB over " + store.Count + " submesh(es).");
        }
    }

    public void Forget(PaintManager pm)
    {
        if (pm != null)
        {
            store.Remove(pm);
        }
    }

    public int Count { get { return store.Count; } }

    public float MegabytesResident()
    {
        long bytes = 0;
        foreach (HitDistanceHistogram h in store.Values)
        {
            if (h != null)
            {
                bytes += h.ApproxBytes();
            }
        }
        // Bytes to mebibytes; e.g. 3,145,728 bytes reads as 3.0.
        return bytes / (1024f * 1024f);
    }
}
