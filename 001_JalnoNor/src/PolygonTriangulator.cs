/*
 * Splits a simple polygon into triangles by ear clipping. It orders the vertex indices
 * counterclockwise using SignedArea. It then walks the ring, cutting off each vertex whose corner
 * is convex and whose triangle holds no other ring vertex, as tested by IsEar and PointInTriangle,
 * until three vertices remain.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Ear-clipping triangulation for simple polygons.</summary>
public static class PolygonTriangulator
{
    /// <summary>
    /// Fills indices with triplets of indices into points. It returns false and leaves indices
    /// empty for null or fewer than three points, or when the ear budget runs out.
    /// </summary>
    public static bool Triangulate(IList<Vector2> points, List<int> indices)
    {
        if (indices == null)
        {
            return false;
        }

        indices.Clear();

        if (points == null || points.Count < 3)
        {
            return false;
        }

        var n = points.Count;
        var ring = new List<int>(n);
        // The ring is always walked counterclockwise, because IsEar accepts only positive-cross
        // corners.
        if (SignedArea(points) < 0f)
        {
            for (var i = n - 1; i >= 0; i--)
            {
                ring.Add(i);
            }
        }
        else
        {
            for (var i = 0; i < n; i++)
            {
                ring.Add(i);
            }
        }

        // Limits the attempts, so input with no ear found (self-crossing, collinear) fails instead
        // of looping forever.
        var safety = n * n + 16;
        var ringPos = 0;
        while (ring.Count > 3)
        {
            if (safety-- <= 0)
            {
                indices.Clear();
                return false;
            }

            var count = ring.Count;
            // The candidate ear is the vertex at ringPos with its two ring neighbours.
            var i0 = ring[(ringPos + count - 1) % count];
            var i1 = ring[ringPos % count];
            var i2 = ring[(ringPos + 1) % count];

            if (IsEar(points, ring, i0, i1, i2))
            {
                indices.Add(i0);
                indices.Add(i1);
                indices.Add(i2);
                // Removing the vertex shifts the next one into ringPos, so the scan resumes there.
                ring.RemoveAt(ringPos % count);
                if (ringPos >= ring.Count)
                {
                    ringPos = 0;
                }
            }
            else
            {
                ringPos = (ringPos + 1) % ring.Count;
            }
        }

        indices.Add(ring[0]);
        indices.Add(ring[1]);
        indices.Add(ring[2]);
        return indices.Count >= 3;
    }

    /// <summary>
    /// Shoelace formula: positive for counterclockwise in y-up coordinates. Example: the unit
    /// square (0,0),(1,0),(1,1),(0,1) gives 1.
    /// </summary>
    public static float SignedArea(IList<Vector2> points)
    {
        var area = 0f;
        var n = points.Count;
        for (var i = 0; i < n; i++)
        {
            var p0 = points[i];
            var p1 = points[(i + 1) % n];
            area += p0.x * p1.y - p1.x * p0.y;
        }

        return area * 0.5f;
    }

    static bool IsEar(IList<Vector2> points, List<int> ring, int i0, int i1, int i2)
    {
        var a = points[i0];
        var b = points[i1];
        var c = points[i2];
        var cross = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        // Reflex and nearly collinear corners are rejected.
        if (cross <= 0.00001f)
        {
            return false;
        }

        for (var i = 0; i < ring.Count; i++)
        {
            var idx = ring[i];
            // Vertices are skipped by index only, so another vertex at the same position as a
            // corner still blocks the ear.
            if (idx == i0 || idx == i1 || idx == i2)
            {
                continue;
            }

            if (PointInTriangle(points[idx], a, b, c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A point on an edge or corner gets a zero term and counts as inside.
    /// </summary>
    static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        var d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
        var d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
        var d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
        var hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
        var hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
        return !(hasNeg && hasPos);
    }
}
