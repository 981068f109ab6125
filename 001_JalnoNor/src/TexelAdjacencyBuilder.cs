using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Neighbour graph over the texels of a baked UV layout, four slots per texel (t * 4 + k for -U, +U, -V,
/// +V). Inside an island a slot is the adjacent texel; at a seam the slot is completed with the mapped
/// texel nearest in world space to where the step would land, so filters run across UV seams. -1 marks
/// a direction with no neighbour.
/// </summary>
public static class TexelAdjacencyBuilder
{
    const int Dirs = 4;
    static readonly int[] Dx = { -1, 1, 0, 0 };
    static readonly int[] Dy = { 0, 0, -1, 1 };

    /// <summary>Builds the graph for a res x res layout.</summary>
    public static int[] Build(Vector3[] wpos, Vector3[] wnrm, bool[] mapped, int res)
    {
        int total = res * res;
        int[] nb = new int[total * Dirs];
        double stepSum = 0;
        int stepCount = 0;
        for (int t = 0; t < total; t++)
        {
            int x = t % res, y = t / res;
            for (int k = 0; k < Dirs; k++)
            {
                int xx = x + Dx[k], yy = y + Dy[k];
                int j = (xx >= 0 && xx < res && yy >= 0 && yy < res) ? yy * res + xx : -1;
                nb[t * Dirs + k] = mapped[t] && j >= 0 && mapped[j] ? j : -1;
                if (nb[t * Dirs + k] >= 0 && (k & 1) == 1)
                {
                    stepSum += (wpos[j] - wpos[t]).magnitude;
                    stepCount++;
                }
            }
        }
        if (stepCount == 0) return nb;
        float step = (float)(stepSum / stepCount);
        if (step <= 1e-12f) return nb;

        // Spatial hash of mapped texels at one-step cells, for the seam completions.
        float inv = 1f / step;
        Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        for (int t = 0; t < total; t++)
        {
            if (!mapped[t]) continue;
            long key = Key(wpos[t], inv);
            List<int> list;
            if (!grid.TryGetValue(key, out list)) grid[key] = list = new List<int>();
            list.Add(t);
        }

        float maxDist = step * 1.5f;
        for (int t = 0; t < total; t++)
        {
            if (!mapped[t]) continue;
            for (int k = 0; k < Dirs; k++)
            {
                if (nb[t * Dirs + k] >= 0) continue;
                // The step across the seam mirrors the step on this side: p + (p - opposite).
                int opp = nb[t * Dirs + (k ^ 1)];
                if (opp < 0) continue;
                Vector3 target = wpos[t] * 2f - wpos[opp];
                int best = FindNearest(grid, wpos, wnrm, target, wpos[t], wnrm[t], inv, maxDist, t, res);
                nb[t * Dirs + k] = best;
            }
        }
        return nb;
    }

    static long Key(Vector3 p, float inv)
    {
        return Key(Mathf.FloorToInt(p.x * inv), Mathf.FloorToInt(p.y * inv), Mathf.FloorToInt(p.z * inv));
    }

    static long Key(int x, int y, int z)
    {
        return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);
    }

    static int FindNearest(Dictionary<long, List<int>> grid, Vector3[] wpos, Vector3[] wnrm, Vector3 target,
        Vector3 self, Vector3 selfNormal, float inv, float maxDist, int t, int res)
    {
        int cx = Mathf.FloorToInt(target.x * inv), cy = Mathf.FloorToInt(target.y * inv), cz = Mathf.FloorToInt(target.z * inv);
        int best = -1;
        float bestD = maxDist * maxDist;
        float minStep = 0.25f / (inv * inv);
        int tx = t % res, ty = t / res;
        for (int dz = -1; dz <= 1; dz++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dx = -1; dx <= 1; dx++)
        {
            List<int> list;
            if (!grid.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out list)) continue;
            foreach (int j in list)
            {
                // Texels of the own island neighbourhood are not completions.
                int jx = j % res, jy = j / res;
                if (Mathf.Abs(jx - tx) <= 1 && Mathf.Abs(jy - ty) <= 1) continue;
                if ((wpos[j] - self).sqrMagnitude < minStep) continue;
                if (Vector3.Dot(wnrm[j], selfNormal) < -0.3f) continue;
                float d = (wpos[j] - target).sqrMagnitude;
                if (d < bestD) { bestD = d; best = j; }
            }
        }
        return best;
    }

    /// <summary>Counts the mapped texels and their open (unfilled) directions.</summary>
    public static void CountCompletions(int[] neighbors, bool[] mapped, int res, out int mappedCount, out int openDirs)
    {
        mappedCount = 0;
        openDirs = 0;
        if (neighbors == null || mapped == null) return;
        int total = Mathf.Min(res * res, mapped.Length);
        for (int t = 0; t < total; t++)
        {
            if (!mapped[t]) continue;
            mappedCount++;
            for (int k = 0; k < Dirs; k++)
            {
                int nb = neighbors[t * Dirs + k];
                if (nb < 0 || nb == t) openDirs++;
            }
        }
    }

    /// <summary>
    /// Graph whose slots reach <paramref name="stride"/> steps in the same direction; a walk that runs out
    /// of neighbours stops at the last texel it reached.
    /// </summary>
    public static int[] Stride(int[] neighbors, Vector3[] wpos, int total, int stride)
    {
        if (stride <= 1) return neighbors;
        int[] result = new int[total * Dirs];
        for (int t = 0; t < total; t++)
        {
            for (int k = 0; k < Dirs; k++)
            {
                int cur = t;
                for (int s = 0; s < stride; s++)
                {
                    int next = neighbors[cur * Dirs + k];
                    if (next < 0 || next == cur) break;
                    cur = next;
                }
                result[t * Dirs + k] = cur == t ? neighbors[t * Dirs + k] : cur;
            }
        }
        return result;
    }

    /// <summary>Two-step graph: slot k of t follows <paramref name="a"/> then <paramref name="b"/> in direction k.</summary>
    public static int[] Compose(int[] a, int[] b, Vector3[] wpos, int total)
    {
        int[] result = new int[total * Dirs];
        for (int t = 0; t < total; t++)
        {
            for (int k = 0; k < Dirs; k++)
            {
                int n1 = a[t * Dirs + k];
                int n2 = n1 >= 0 ? b[n1 * Dirs + k] : -1;
                result[t * Dirs + k] = n2 >= 0 && n2 != t ? n2 : n1;
            }
        }
        return result;
    }

    /// <summary>How many doublings from 1 reach the stride (ceil log2).</summary>
    public static int StrideDoublings(int stride)
    {
        int n = 0;
        for (int s = 1; s < stride; s *= 2) n++;
        return n;
    }

    /// <summary>Stride factor that keeps the filter window the same UV size at <paramref name="res"/> as at the reference.</summary>
    public static float StrideForResolution(int res, int referenceResolution)
    {
        if (referenceResolution <= 0 || res <= 0) return 1f;
        return Mathf.Max(1f, (float)res / referenceResolution);
    }

    /// <summary>Bounds a stride to 1 .. a sixteenth of the layout's side.</summary>
    public static int ClampStride(int stride, int total)
    {
        int side = Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt(Mathf.Max(1, total))));
        return Mathf.Clamp(stride, 1, Mathf.Max(1, side / 16));
    }
}
