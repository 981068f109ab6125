using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Screen-space nearest-point queries against the builder's overlay-space topology. Distances are measured in
/// screen *pixels* (projected via the camera's WorldToScreenPoint), not in world units, so a fixed pixel
/// radius works at any model scale or zoom — use <see cref="NearestVertex"/> (to grab an existing corner) or
/// <see cref="NearestEdge"/> (to land a new vertex on an existing edge) given a click position.
/// </summary>
public static class RetopoPick
{
    /// <summary>Projects overlay-local <paramref name="localPoint"/> (the builder's coordinate space) to screen.
    /// <paramref name="space"/> is the overlay container's Transform — the builder works in that container's local
    /// space, but <see cref="Camera.WorldToScreenPoint"/> expects world space, so this is the bridge between
    /// the two. Returns false (with a zero screen point) if there is no camera or the point is behind it.</summary>
    public static bool ScreenPoint(Camera cam, Transform space, Vector3 localPoint, out Vector2 screen)
    {
        screen = Vector2.zero;
        if (cam == null) return false;
        Vector3 world = space != null ? space.TransformPoint(localPoint) : localPoint;
        Vector3 sp    = cam.WorldToScreenPoint(world);
        // A point on or behind the camera plane projects to a mirrored screen position, so it is
        // rejected instead of matched.
        if (sp.z <= 0f) return false;
        screen = new Vector2(sp.x, sp.y);
        return true;
    }

    /// <summary>Nearest vertex (skipping any index in <paramref name="exclude"/>, e.g. a dragged corner's own id) to
    /// <paramref name="cursor"/> within <paramref name="radiusPixels"/>, or -1 if none.</summary>
    public static int NearestVertex(Camera cam, Transform space, RetopoMeshBuilder builder, float offset,
        Vector2 cursor, float radiusPixels, List<int> exclude)
    {
        if (builder == null) return -1;
        // The radius shrinks to each accepted distance, so later vertices must be at least as
        // close to win; on ties the later index wins.
        float  r2   = radiusPixels * radiusPixels;
        int    best = -1;
        for (int v = 0; v < builder.VertexCount; v++)
        {
            if (exclude != null && exclude.Contains(v)) continue;
            if (!ScreenPoint(cam, space, builder.Displayed(v, offset), out var sp)) continue;
            float d2 = (sp - cursor).sqrMagnitude;
            // Comparison is on squared pixel distances, which avoids a square root and keeps the
            // same order.
            if (d2 <= r2) { r2 = d2; best = v; }
        }
        return best;
    }

    /// <summary>Nearest existing edge to <paramref name="cursor"/> within <paramref name="radiusPixels"/> (closest
    /// segment by pixel distance, <c>a</c>/<c>b</c> returned as that edge's two vertex indices).
    /// Returns false if nothing is within radius.</summary>
    public static bool NearestEdge(Camera cam, Transform space, RetopoMeshBuilder builder, float offset,
        Vector2 cursor, float radiusPixels, out int a, out int b)
    {
        a = b = -1;
        if (builder == null) return false;
        var   edges = builder.AllEdges();
        float best  = radiusPixels * radiusPixels;

        for (int i = 0; i + 1 < edges.Count; i += 2)
        {
            if (!ScreenPoint(cam, space, builder.Displayed(edges[i],     offset), out var sa)) continue;
            // An edge is skipped if either end is behind the camera, even when its visible part is
            // near the cursor.
            if (!ScreenPoint(cam, space, builder.Displayed(edges[i + 1], offset), out var sb)) continue;

            float d2 = SegmentDistanceSqr(cursor, sa, sb);
            if (d2 <= best) { best = d2; a = edges[i]; b = edges[i + 1]; }
        }
        // a stays -1 only when no edge was within radius.
        return a >= 0;
    }

    public static float SegmentDistanceSqr(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float   l2 = ab.sqrMagnitude;
        // A zero-length segment is treated as its first point so the projection does not divide by
        // zero.
        if (l2 < 1e-8f) return (p - a).sqrMagnitude;
        // t is clamped so the nearest point stays between a and b, not on the infinite line.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2);
        return (p - (a + ab * t)).sqrMagnitude;
    }
}
