using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Groove Flow's flood: from the seed texel, a breadth-first run over the texel adjacency
/// (four neighbour slots per texel, -1 = none) accepts mapped texels whose concavity is no more than
/// tolerance below the seed's and, with a cavity map, whose cavity is at least cavityFloor. The
/// accepted run has coverage 1; it then bleeds bleedTexels further with falling coverage.
/// </summary>
public static class GrooveFlood
{
    public static float[] Flood(int seed, float[] concavity, float[] cavity, bool[] mapped, int[] neighbors, int res,
                                float tolerance, float cavityFloor, int bleedTexels, int maxTexels,
                                out int acceptedCount, out bool hitBudget)
    {
        int total = res * res;
        float[] alpha = new float[total];
        acceptedCount = 0;
        hitBudget = false;
        if (seed < 0 || seed >= total || concavity == null || mapped == null || neighbors == null || !mapped[seed]) return alpha;

        float floor = concavity[seed] - tolerance;
        Queue<int> queue = new Queue<int>();
        alpha[seed] = 1f;
        queue.Enqueue(seed);
        List<int> frontier = new List<int>();
        while (queue.Count > 0)
        {
            int t = queue.Dequeue();
            if (++acceptedCount > maxTexels)
            {
                hitBudget = true;
                return alpha;
            }
            frontier.Add(t);
            for (int k = 0; k < 4; k++)
            {
                int n = neighbors[t * 4 + k];
                if (n < 0 || n >= total || alpha[n] > 0f || !mapped[n]) continue;
                if (concavity[n] < floor) continue;
                if (cavity != null && cavity[n] < cavityFloor) continue;
                alpha[n] = 1f;
                queue.Enqueue(n);
            }
        }

        // Bleed: ring r past the accepted edge gets coverage 1 - r / (bleed + 1).
        for (int r = 1; r <= bleedTexels; r++)
        {
            float cover = 1f - r / (float)(bleedTexels + 1);
            List<int> next = new List<int>();
            foreach (int t in frontier)
            {
                for (int k = 0; k < 4; k++)
                {
                    int n = neighbors[t * 4 + k];
                    if (n < 0 || n >= total || alpha[n] > 0f || !mapped[n]) continue;
                    alpha[n] = cover;
                    next.Add(n);
                }
            }
            frontier = next;
        }
        return alpha;
    }
}
