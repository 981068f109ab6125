using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Static helpers only; every Build overload funnels into the one with faceSizes, so the three
/// outputs always come from the same pass.
/// </summary>
public static class LwoMeshBuilder
{
    private const string LogPrefix = "[LwoMeshBuilder]";
    public const string DefaultSurfaceName = "Default";

    /// Builds a triangulated Unity mesh from one layer. Each polygon takes its corners' UVs from the
    /// surface's UV map (falling back to the layer's first UV map, then (0,0)). surfaceNames (in
    /// first-use order) names each submesh.
    public static Mesh Build(LwoDocument doc, LwoLayer layer, bool flipV, bool flipWinding,
                             out List<string> surfaceNames)
    {
        PolygonEdgeSet polygonEdges;
        return Build(doc, layer, flipV, flipWinding, out surfaceNames, out polygonEdges);
    }

    /// Builds a triangulated Unity mesh from one layer and records every polygon edge onto polygonEdges,
    /// keyed by submesh. Polygons that do not build are never recorded.
    public static Mesh Build(LwoDocument doc, LwoLayer layer, bool flipV, bool flipWinding,
                             out List<string> surfaceNames, out PolygonEdgeSet polygonEdges)
    {
        List<int[]> faceSizes;
        return Build(doc, layer, flipV, flipWinding, out surfaceNames, out polygonEdges, out faceSizes);
    }

    /// As above, plus faceSizes: one int[] per returned submesh, listing the vertex count of
    /// every polygon that built onto that submesh, in imported order.
    public static Mesh Build(LwoDocument doc, LwoLayer layer, bool flipV, bool flipWinding,
                             out List<string> surfaceNames, out PolygonEdgeSet polygonEdges,
                             out List<int[]> faceSizes)
    {
        surfaceNames = new List<string>();
        polygonEdges = new PolygonEdgeSet();
        faceSizes = new List<int[]>();
        // A null layer, or one with no points or no polygons, returns null with all three outputs
        // empty but non-null.
        if (layer == null || layer.points.Count == 0 || layer.polygons.Count == 0) return null;

        // One submesh per distinct surface tag, in first-use order. Index into surfaceNames, not
        // into LwoDocument.tags: polygons with an out-of-range tag fall back to the default surface.
        var tagToSubmesh = new Dictionary<string, int>();
        var polySubmesh = new int[layer.polygons.Count];
        for (int p = 0; p < layer.polygons.Count; p++)
        {
            int tagIndex = layer.polygonSurfaceTag[p];
            // Tags that are negative (unassigned, -1 from POLS) or past the tag list share the
            // "Default" submesh, so one name never maps to two submeshes.
            string name = tagIndex >= 0 && tagIndex < doc.tags.Count ? doc.tags[tagIndex] : DefaultSurfaceName;
            int sub;
            if (!tagToSubmesh.TryGetValue(name, out sub))
            {
                sub = surfaceNames.Count;
                tagToSubmesh.Add(name, sub);
                surfaceNames.Add(name);
            }
            polySubmesh[p] = sub;
        }

        // Per-surface UV source, resolved now - the sub<->surface mapping is fixed from here on.
        var surfUv = new LwoUvMap[surfaceNames.Count];
        for (int s = 0; s < surfaceNames.Count; s++)
        {
            LwoUvMap uv = null;
            LwoSurface surf = doc.FindSurface(surfaceNames[s]);
            if (surf != null && !string.IsNullOrEmpty(surf.uvMapName))
                uv = layer.FindUvMap(surf.uvMapName);
            // A surface with no named map, or a name this layer lacks, uses the layer's first UV
            // map; null here means every corner gets (0,0).
            if (uv == null) uv = layer.FirstUvMap();
            surfUv[s] = uv;
            // Only UV projection (mode 5) is honoured; other projections are logged and the texture
            // goes through the UV map anyway.
            if (surf != null && surf.projectionMode >= 0 && surf.projectionMode != 5)
                Debug.LogWarning(LogPrefix + " Surface '" + surfaceNames[s] +
                    "' uses a non-UV projection (mode " + surf.projectionMode +
                    "); its texture is applied through the UV map instead.");
        }

        // Corner key: UVs only exist per polygon corner (VMAD), so several faces can meet a point with
        // different UVs - those corners must stay separate Unity vertices (UV seams).
        var vertices = new List<Vector3>(layer.points.Count);
        var uvs = new List<Vector2>(layer.points.Count);
        var cornerVertex = new Dictionary<CornerKey, int>(layer.points.Count);
        var subTris = new List<int>[surfaceNames.Count];
        var subFaceLists = new List<int>[surfaceNames.Count];
        for (int s = 0; s < subTris.Length; s++) { subTris[s] = new List<int>(); subFaceLists[s] = new List<int>(); }
        polygonEdges.EnsureSubmeshCount(surfaceNames.Count);

        bool anyUv = false;
        var tri = new List<int>(16);
        var polyVerts = new List<int>(16);
        for (int p = 0; p < layer.polygons.Count; p++)
        {
            var poly = layer.polygons[p];
            // Polygons with fewer than three corners, or any point index outside the layer, are
            // skipped entirely: no vertices, edges or face sizes are recorded for them.
            if (poly.Length < 3) continue;
            bool valid = true;
            for (int i = 0; i < poly.Length; i++)
                if (poly[i] < 0 || poly[i] >= layer.points.Count) { valid = false; break; }
            if (!valid) continue;

            LwoUvMap uvMap = surfUv[polySubmesh[p]];
            polyVerts.Clear();
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 uv = Vector2.zero;
                // anyUv only turns on when some corner actually found a UV; a mesh whose lookups
                // all miss gets no UV channel at all.
                if (uvMap != null && uvMap.TryGetCorner(poly[i], p, out uv)) anyUv = true;
                // Flipping happens before the corner key is built, so two corners dedupe only when
                // their flipped UVs match; e.g. v = 0.25 becomes 0.75.
                if (flipV) uv.y = 1f - uv.y;

                // Exact float equality on the UVs: corners whose UVs differ by any rounding stay
                // separate vertices.
                var key = new CornerKey { point = poly[i], u = uv.x, v = uv.y };
                int vIndex;
                if (!cornerVertex.TryGetValue(key, out vIndex))
                {
                    vIndex = vertices.Count;
                    cornerVertex.Add(key, vIndex);
                    // Vertices are placed at point plus layer pivot; the ear clip below works on
                    // raw points, which only shifts the plane, not the triangulation.
                    vertices.Add(layer.points[poly[i]] + layer.pivot);
                    uvs.Add(uv);
                }
                polyVerts.Add(vIndex);
            }

            // Edges are recorded before triangulation, on the built vertex indices of every polygon
            // edge (consecutive pairs, wrapping), in polygon order.
            polygonEdges.CountPolygon(poly.Length);
            for (int i = 0; i < polyVerts.Count; i++)
                polygonEdges.AddEdge(polySubmesh[p], polyVerts[i], polyVerts[(i + 1) % polyVerts.Count]);

            tri.Clear();
            Triangulate(layer, poly, tri);
            var subList = subTris[polySubmesh[p]];
            int faceCount = tri.Count / 3;
            // Face size is recovered from triangle count, n corners giving n - 2 triangles: a
            // pentagon yields 3 triangles, stored as 5. A polygon that produced no triangles
            // records no face size.
            if (faceCount > 0) subFaceLists[polySubmesh[p]].Add(faceCount + 2);
            for (int i = 0; i + 2 < tri.Count; i += 3)
            {
                if (flipWinding)
                {
                    subList.Add(polyVerts[tri[i]]);
                    // Swapping the last two indices reverses each triangle's winding without
                    // changing which vertices it uses.
                    subList.Add(polyVerts[tri[i + 2]]);
                    subList.Add(polyVerts[tri[i + 1]]);
                }
                else
                {
                    subList.Add(polyVerts[tri[i]]);
                    subList.Add(polyVerts[tri[i + 1]]);
                    subList.Add(polyVerts[tri[i + 2]]);
                }
            }
        }

        int total = 0;
        for (int s = 0; s < subTris.Length; s++) total += subTris[s].Count;
        // If every polygon was skipped or produced no triangles, null is returned even though
        // surfaceNames was filled above.
        if (total == 0) return null;

        var mesh = new Mesh();
        // Switch to 32-bit indices before SetVertices when the vertex count exceeds the 16-bit range.
        if (vertices.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(vertices);
        if (anyUv) mesh.SetUVs(0, uvs);

        var names = new List<string>();
        var tris = new List<List<int>>();
        var builtFaceSizes = new List<int[]>();
        var keptSubs = new List<int>();
        for (int s = 0; s < subTris.Length; s++)
        {
            // Empty submeshes are dropped here, so surfaceNames, faceSizes and the edge set are
            // renumbered together through keptSubs and stay aligned with mesh submesh indices.
            if (subTris[s].Count == 0) continue;
            names.Add(surfaceNames[s]);
            tris.Add(subTris[s]);
            faceSizes.Add(subFaceLists[s].ToArray());
            keptSubs.Add(s);
        }
        surfaceNames.Clear();
        surfaceNames.AddRange(names);
        polygonEdges.Compact(keptSubs);
        mesh.subMeshCount = tris.Count;
        // Bounds are skipped per submesh and computed once after normals.
        for (int s = 0; s < tris.Count; s++) mesh.SetTriangles(tris[s], s, calculateBounds: false);

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Passing false keeps the mesh readable on the CPU after upload.
        mesh.UploadMeshData(false);
        return mesh;
    }

    /// Triangles and quads are fanned from vertex 0; larger polygons go through the ear clip.
    private static void Triangulate(LwoLayer layer, int[] poly, List<int> result)
    {
        // Returned indices are positions within poly, not point indices; the caller maps them
        // through polyVerts.
        int n = poly.Length;
        if (n == 3) { result.Add(0); result.Add(1); result.Add(2); return; }
        // A quad is split along the 0-2 diagonal without checking convexity.
        if (n == 4) { result.Add(0); result.Add(1); result.Add(2); result.Add(0); result.Add(2); result.Add(3); return; }
        EarClip(layer, poly, result);
    }

    private static void EarClip(LwoLayer layer, int[] poly, List<int> result)
    {
        int n = poly.Length;

        // Newell's method picks up the polygon's plane normal...
        Vector3 normal = Vector3.zero;
        // Newell's sum stays valid for non-planar and concave polygons, where a single cross
        // product could point the wrong way.
        for (int i = 0; i < n; i++)
        {
            Vector3 a = layer.points[poly[i]];
            Vector3 b = layer.points[poly[(i + 1) % n]];
            normal.x += (a.y - b.y) * (a.z + b.z);
            normal.y += (a.z - b.z) * (a.x + b.x);
            normal.z += (a.x - b.x) * (a.y + b.y);
        }

        // ...so the 2D clip works on the dominant-axis projection; a degenerate (near-zero area)
        // projection falls back to the plain fan.
        float ax = Mathf.Abs(normal.x), ay = Mathf.Abs(normal.y), az = Mathf.Abs(normal.z);
        var proj = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            var pt = layer.points[poly[i]];
            if (ax >= ay && ax >= az) proj[i] = new Vector2(pt.y, pt.z);
            else if (ay >= az)        proj[i] = new Vector2(pt.z, pt.x);
            else                      proj[i] = new Vector2(pt.x, pt.y);
        }
        float signedArea = 0f;
        for (int i = 0; i < n; i++)
        {
            var p = proj[i]; var q = proj[(i + 1) % n];
            signedArea += p.x * q.y - q.x * p.y;
        }
        // sense turns the projection's orientation into +1 or -1 so the convexity and containment
        // tests work whichever way the projection mirrors the polygon.
        float sense = signedArea >= 0f ? 1f : -1f; // sign of "left of edge" in (possibly mirrored) CCW terms
        if (Mathf.Abs(signedArea) < 1e-12f) { FanFallback(n, 0, null, result); return; }

        var ring = new List<int>(n); // remaining vertices, in polygon order
        for (int i = 0; i < n; i++) ring.Add(i);

        int guard = 0;
        // guard caps the passes at about n*n; each successful pass removes one vertex, so it only
        // stops runaway loops.
        while (ring.Count > 3 && guard++ <= n * n)
        {
            bool clipped = false;
            for (int ri = 0; ri < ring.Count; ri++)
            {
                int pv = ring[(ri + ring.Count - 1) % ring.Count];
                int cv = ring[ri];
                int nv = ring[(ri + 1) % ring.Count];
                var p = proj[pv]; var c = proj[cv]; var q = proj[nv];

                // Reflex corner? The triangle must share the polygon's winding...
                if (((c.x - p.x) * (q.y - p.y) - (c.y - p.y) * (q.x - p.x)) * sense <= 1e-12f) continue;
                // ...and contain no other remaining vertex.
                bool ear = true;
                for (int i = 0; i < ring.Count; i++)
                {
                    int v = ring[i];
                    if (v == pv || v == cv || v == nv) continue;
                    // Containment includes the boundary, so a vertex lying on the candidate's edge
                    // also blocks the ear.
                    if (PointInTriangle(proj[v], p, c, q, sense)) { ear = false; break; }
                }
                if (!ear) continue;

                result.Add(pv); result.Add(cv); result.Add(nv);
                ring.RemoveAt(ri);
                clipped = true;
                break;
            }
            // When no ear is found, the remaining ring is fanned from its first vertex, so the
            // output still covers n - 2 triangles.
            if (!clipped) { FanFallback(ring.Count, 0, ring, result); return; }
        }
        if (ring.Count == 3) { result.Add(ring[0]); result.Add(ring[1]); result.Add(ring[2]); }
    }

    /// Plain fan over the first `count` ring entries (index = vertex when ring is null) - the
    /// fallback for degenerate or otherwise unclippable polygons.
    private static void FanFallback(int count, int start, List<int> ring, List<int> result)
    {
        // Fans from entry start to each following pair; count below 3 adds nothing.
        for (int i = 1; i + 1 < count; i++)
        {
            result.Add(ring == null ? start : ring[start]);
            result.Add(ring == null ? i : ring[i]);
            result.Add(ring == null ? i + 1 : ring[i + 1]);
        }
    }

    private static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c, float sense)
    {
        float d1 = ((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x)) * sense;
        float d2 = ((c.x - b.x) * (p.y - b.y) - (c.y - b.y) * (p.x - b.x)) * sense;
        float d3 = ((a.x - c.x) * (p.y - c.y) - (a.y - c.y) * (p.x - c.x)) * sense;
        // All three signed edge tests non-negative means inside or on the edge, for either winding
        // via sense.
        return d1 >= 0f && d2 >= 0f && d3 >= 0f;
    }

    private struct CornerKey : System.IEquatable<CornerKey>
    {
        public int point;
        public float u, v;
        public bool Equals(CornerKey other) { return point == other.point && u == other.u && v == other.v; }
        public override bool Equals(object obj) { return obj is CornerKey && Equals((CornerKey)obj); }
        /// <summary>
        /// 397 is an odd multiplier mixing the three fields; the hash agrees with Equals because
        /// both use the same fields.
        /// </summary>
        public override int GetHashCode() { return (point * 397 ^ u.GetHashCode()) * 397 ^ v.GetHashCode(); }
    }
}
