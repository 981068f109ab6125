using UnityEngine;

/// <summary>
/// Picks the cyclic order of a quad's four (possibly off-plane) corners that gives a simple, non-crossing outline.
/// Of the 4!/8 = 3 distinct cyclic orderings of four corners, this picks the one whose area projected onto the
/// plane normal is largest, since a crossing ordering traps less area.
/// </summary>
public static class RetopoQuadOrder
{
    /// <summary>
    /// Best simple-quad ordering for four corners, returned as corner *indices* (into the 4-element list the caller
    /// passed in, in the order it already had). If <paramref name="lockFirstEdge"/> is true (used once a first edge
    /// is already committed/previewed), only the two orderings sharing that first edge are candidates, so the
    /// commit lands where the preview showed it.
    /// </summary>
    public static int[] Best(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 planeNormal, bool lockFirstEdge)
    {
        var pts    = new Vector3[4] { p0, p1, p2, p3 };
        Vector3 n  = planeNormal;
        // Falls back to a fitted normal when none is given; if that is also zero, the world up
        // axis is used so normalizing never yields NaN.
        if (n.sqrMagnitude < 1e-12f) n = FitNormal(pts);   // collinear frame guard; caller normally passes a real normal
        if (n.sqrMagnitude < 1e-12f) n = Vector3.up;
        n = n.normalized;

        // Every cyclic order of four corners equals one of these three up to rotation or reversal,
        // all keeping corner 0 first.
        int[][] candidates = lockFirstEdge
            ? new[]
            {
                new[] { 0, 1, 2, 3 },
                new[] { 0, 1, 3, 2 },
            }
            : new[]
            {
                new[] { 0, 1, 2, 3 },
                new[] { 0, 1, 3, 2 },
                new[] { 0, 2, 1, 3 },
            };

        int[]  best     = candidates[0];
        float  bestArea = -1f;
        foreach (var c in candidates)
        {
            // The absolute value lets clockwise and counter-clockwise orders compete equally.
            float area = Mathf.Abs(SignedArea(pts, c, n));
            // Strictly greater keeps the earlier candidate on ties, so an already simple 0-1-2-3
            // order is preferred.
            if (area > bestArea)
            {
                bestArea = area;
                best     = c;
            }
        }
        return best;
    }

    /// <summary>
    /// Same decision as <see cref="Best"/>, but returns the four corners already in their chosen cyclic order — for
    /// callers (like the tool's quad commit) that want ordered points directly rather than indices to look up.
    /// </summary>
    public static Vector3[] BestPoints(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 planeNormal, bool lockFirstEdge)
    {
        int[]     order = Best(p0, p1, p2, p3, planeNormal, lockFirstEdge);
        var       pts   = new Vector3[4] { p0, p1, p2, p3 };
        var       o     = new Vector3[4];
        for (int i = 0; i < 4; i++) o[i] = pts[order[i]];
        return o;
    }

    /// <summary>
    /// Signed polygon area projected onto <paramref name="n"/>: half the dot product of the summed edge cross
    /// products with the normal.
    /// </summary>
    static float SignedArea(Vector3[] pts, int[] order, Vector3 n)
    {
        Vector3 sum = Vector3.zero;
        int     c   = order.Length;
        for (int i = 0; i < c; i++)
        {
            Vector3 p = pts[order[i]];
            Vector3 q = pts[order[(i + 1) % c]];
            // Summing origin-based cross products gives twice the area vector for any closed
            // polygon, independent of the origin.
            sum      += Vector3.Cross(p, q);
        }
        return Vector3.Dot(sum, n) * 0.5f;
    }
    /// <summary>
    /// Best-fit plane normal for a small point set (here the four quad corners) by Newell's method, summed over the
    /// polygon's edges — safer than taking the first three points, which can be degenerate on their own.
    /// Returns zero for polygons with fewer than three points (can't define a plane at all).
    /// </summary>
    public static Vector3 FitNormal(Vector3[] p)
    {
        if (p == null || p.Length < 3) return Vector3.zero;
        Vector3 n = Vector3.zero;
        for (int i = 0; i < p.Length; i++)
        {
            Vector3 a = p[i];
            Vector3 b = p[(i + 1) % p.Length];
            n.x += (a.y - b.y) * (a.z + b.z);
            n.y += (a.z - b.z) * (a.x + b.x);
            n.z += (a.x - b.x) * (a.y + b.y);
        }
        // The result is not normalized; its length is twice the projected area, and collinear
        // points give zero.
        return n;
    }
}
