// Stand-in for the CWUVAtlas native plug-in (UV atlas unwrapping), which no package provides: a small managed
// unwrapper. Charts grow from connected triangles that face the same way as their first triangle (within one face
// group), each projected on that triangle's plane and kept free of overlaps; the charts are then packed on shelves
// into a square atlas of the asked resolution, with the asked padding in texels between them.

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Wrapper of the UV atlas unwrapper.</summary>
public static class CWUVAtlasBridge
{
    /// <summary>A triangle joins a chart when its normal is within this cosine (about 45 degrees) of the chart's.</summary>
    private const float SameWayCos = 0.7f;

    /// <summary>Mesh handed to the unwrapper; the per-face arrays are optional.</summary>
    public class UnwrapInput
    {
        public Vector3[] positions;
        public Vector3[] normals;
        public Vector2[] uvs;
        public int[] indices;
        public int[] faceGroups;
        public int[] faceIgnore;
        public float[] faceDensity;
    }

    /// <summary>Chart and pack settings.</summary>
    public class UnwrapOptions
    {
        public int resolution;
        public int padding;
        public bool bruteForce;
        public int maxIterations;
        public float normalSeamWeight;
        public float maxChartArea;
        public float maxBoundaryLength;
        public float maxCost;
        public bool repackForDensity;
    }

    /// <summary>Unwrapped mesh: new vertices (xrefs name their source vertex), UVs and triangles.</summary>
    public class UnwrapResult
    {
        public Vector2[] uvs;
        public int[] xrefs;
        public int[] indices;
        public int chartCount;
        public float utilization;
        public int atlasWidth;
        public int atlasHeight;
    }

    /// <summary>One chart: its triangles, projection axes and, once packed, its place in the atlas.</summary>
    private class Chart
    {
        public readonly List<int> faces = new List<int>();
        public readonly Dictionary<int, Vector2[]> tris = new Dictionary<int, Vector2[]>();
        public readonly Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();
        public Vector3 normal, axisU, axisV;
        public float minU, minV, width, height;
        public double atlasX, atlasY;
    }

    private static string lastWarning = "";
    private static volatile bool running;
    private static volatile bool cancelRequested;
    private static volatile int stage;
    private static volatile int percent;

    /// <summary>Unwraps the mesh; false with <paramref name="error"/> set when it cannot.</summary>
    public static bool TryUnwrap(UnwrapInput input, UnwrapOptions options, ref UnwrapResult result, ref string error)
    {
        lastWarning = "";
        cancelRequested = false;
        running = true;
        try
        {
            return Unwrap(input, options ?? new UnwrapOptions(), ref result, ref error);
        }
        finally
        {
            running = false;
        }
    }

    private static bool Unwrap(UnwrapInput input, UnwrapOptions options, ref UnwrapResult result, ref string error)
    {
        Vector3[] pos = input != null ? input.positions : null;
        int[] idx = input != null ? input.indices : null;
        if (pos == null || idx == null || idx.Length < 3)
        {
            error = "Nothing to unwrap: the mesh has no triangles.";
            return false;
        }
        foreach (int i in idx)
        {
            if (i < 0 || i >= pos.Length)
            {
                error = "A triangle index (" + i + ") is outside the " + pos.Length + " vertices.";
                return false;
            }
        }
        stage = 0;
        percent = 0;
        int faceCount = idx.Length / 3;

        // Vertices at one position are one vertex for finding neighbours.
        int[] weld = new int[pos.Length];
        Dictionary<Vector3, int> ids = new Dictionary<Vector3, int>();
        for (int i = 0; i < pos.Length; i++)
        {
            if (!ids.TryGetValue(pos[i], out weld[i]))
            {
                ids[pos[i]] = weld[i] = ids.Count;
            }
        }

        Vector3[] normal = new Vector3[faceCount];
        bool[] usable = new bool[faceCount];
        double totalArea = 0;
        int usableCount = 0;
        Dictionary<(int, int), List<int>> edgeFaces = new Dictionary<(int, int), List<int>>();
        for (int f = 0; f < faceCount; f++)
        {
            Vector3 a = pos[idx[3 * f]], b = pos[idx[3 * f + 1]], c = pos[idx[3 * f + 2]];
            Vector3 cross = Vector3.Cross(b - a, c - a);
            float area = cross.magnitude * 0.5f;
            bool ignored = input.faceIgnore != null && f < input.faceIgnore.Length && input.faceIgnore[f] != 0;
            if (ignored || !(area > 1e-12f) || float.IsInfinity(area))
            {
                continue;
            }
            normal[f] = cross / (2f * area);
            usable[f] = true;
            usableCount++;
            totalArea += area;
            for (int k = 0; k < 3; k++)
            {
                (int, int) key = EdgeKey(weld[idx[3 * f + k]], weld[idx[3 * f + (k + 1) % 3]]);
                if (!edgeFaces.TryGetValue(key, out List<int> list))
                {
                    edgeFaces[key] = list = new List<int>();
                }
                list.Add(f);
            }
        }
        if (usableCount < faceCount)
        {
            lastWarning = (faceCount - usableCount) + " degenerate or ignored face(s) left out of the charts.";
        }

        // Charts, grown breadth-first over shared edges.
        stage = 1;
        float cellSize = usableCount > 0 ? Mathf.Max(2f * Mathf.Sqrt((float)(totalArea / usableCount)), 1e-6f) : 1f;
        int[] chartOf = new int[faceCount];
        int[] stamp = new int[faceCount];
        int stampNow = 0;
        Array.Fill(chartOf, -1);
        List<Chart> charts = new List<Chart>();
        Queue<int> queue = new Queue<int>();
        int charted = 0;
        for (int seed = 0; seed < faceCount; seed++)
        {
            if (!usable[seed] || chartOf[seed] >= 0)
            {
                continue;
            }
            if (cancelRequested)
            {
                error = "Cancelled.";
                return false;
            }
            Chart chart = new Chart { normal = normal[seed] };
            chart.axisU = (pos[idx[3 * seed + 1]] - pos[idx[3 * seed]]).normalized;
            chart.axisV = Vector3.Cross(chart.axisU, chart.normal).normalized;
            Join(chart, charts.Count, seed, pos, idx, chartOf, cellSize);
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                for (int k = 0; k < 3; k++)
                {
                    foreach (int g in edgeFaces[EdgeKey(weld[idx[3 * f + k]], weld[idx[3 * f + (k + 1) % 3]])])
                    {
                        if (chartOf[g] >= 0 || !usable[g] || Vector3.Dot(normal[g], chart.normal) < SameWayCos
                            || !SameGroup(input.faceGroups, seed, g) || Overlaps(chart, Project(chart, g, pos, idx), cellSize, stamp, ++stampNow))
                        {
                            continue;
                        }
                        Join(chart, charts.Count, g, pos, idx, chartOf, cellSize);
                        queue.Enqueue(g);
                    }
                }
            }
            charts.Add(chart);
            charted += chart.faces.Count;
            percent = (int)(100L * charted / Math.Max(1, usableCount));
        }

        // Each chart turned to its smallest bounding box, lying wider than tall.
        stage = 2;
        percent = 0;
        double boxArea = 0;
        float longest = 0f;
        foreach (Chart chart in charts)
        {
            Orient(chart, pos, idx);
            boxArea += (double)chart.width * chart.height;
            longest = Mathf.Max(longest, chart.width);
        }
        int res = options.resolution > 0 ? options.resolution : 1024;
        int pad = Mathf.Max(0, options.padding);
        List<Chart> order = new List<Chart>(charts);
        order.Sort((p, q) => q.height.CompareTo(p.height));
        double scale = 0;
        if (charts.Count > 0)
        {
            double hi = Math.Min((res - 2.0 * pad) / Math.Max(longest, 1e-12f), res / Math.Sqrt(Math.Max(boxArea, 1e-24)));
            if (hi <= 0 || !Pack(order, hi * 1e-6, res, pad))
            {
                error = charts.Count + " charts do not fit a " + res + " x " + res + " atlas with " + pad + " texels of padding.";
                return false;
            }
            double lo = hi * 1e-6;
            for (int step = 0; step < 40; step++)
            {
                double mid = 0.5 * (lo + hi);
                if (Pack(order, mid, res, pad)) lo = mid; else hi = mid;
                percent = (step + 1) * 100 / 40;
            }
            scale = lo;
            Pack(order, scale, res, pad);
        }

        // New vertices: one per source vertex and chart.
        stage = 3;
        percent = 0;
        List<Vector2> uvs = new List<Vector2>();
        List<int> xrefs = new List<int>();
        Dictionary<(int, int), int> made = new Dictionary<(int, int), int>();
        int[] outIdx = new int[faceCount * 3];
        double used = 0;
        for (int f = 0; f < faceCount; f++)
        {
            int c = chartOf[f];
            for (int k = 0; k < 3; k++)
            {
                int v = idx[3 * f + k];
                (int, int) key = (c, v);
                if (!made.TryGetValue(key, out int n))
                {
                    made[key] = n = uvs.Count;
                    xrefs.Add(v);
                    uvs.Add(c < 0 ? Vector2.zero : AtlasUv(charts[c], pos[v], scale, res));
                }
                outIdx[3 * f + k] = n;
            }
            if (c >= 0)
            {
                Vector2 a = uvs[outIdx[3 * f]], b = uvs[outIdx[3 * f + 1]], d = uvs[outIdx[3 * f + 2]];
                used += Math.Abs((b.x - a.x) * (d.y - a.y) - (b.y - a.y) * (d.x - a.x)) * 0.5;
            }
        }
        percent = 100;
        stage = 4;
        result = new UnwrapResult
        {
            uvs = uvs.ToArray(),
            xrefs = xrefs.ToArray(),
            indices = outIdx,
            chartCount = charts.Count,
            utilization = (float)used,
            atlasWidth = res,
            atlasHeight = res
        };
        return true;
    }

    private static (int, int) EdgeKey(int a, int b) => a < b ? (a, b) : (b, a);

    private static bool SameGroup(int[] groups, int f, int g)
    {
        if (groups == null)
        {
            return true;
        }
        int gf = f < groups.Length ? groups[f] : -1, gg = g < groups.Length ? groups[g] : -1;
        return gf == gg;
    }

    /// <summary>The face's corners on the chart's plane.</summary>
    private static Vector2[] Project(Chart chart, int f, Vector3[] pos, int[] idx)
    {
        Vector2[] t = new Vector2[3];
        for (int k = 0; k < 3; k++)
        {
            Vector3 p = pos[idx[3 * f + k]];
            t[k] = new Vector2(Vector3.Dot(p, chart.axisU), Vector3.Dot(p, chart.axisV));
        }
        return t;
    }

    private static void Join(Chart chart, int c, int f, Vector3[] pos, int[] idx, int[] chartOf, float cellSize)
    {
        chartOf[f] = c;
        chart.faces.Add(f);
        Vector2[] t = Project(chart, f, pos, idx);
        chart.tris[f] = t;
        foreach ((int, int) cell in Cells(t, cellSize))
        {
            if (!chart.cells.TryGetValue(cell, out List<int> list))
            {
                chart.cells[cell] = list = new List<int>();
            }
            list.Add(f);
        }
    }

    /// <summary>Grid cells the triangle's bounds cover.</summary>
    private static IEnumerable<(int, int)> Cells(Vector2[] t, float cellSize)
    {
        int x0 = (int)Math.Floor(Math.Min(t[0].x, Math.Min(t[1].x, t[2].x)) / cellSize), x1 = (int)Math.Floor(Math.Max(t[0].x, Math.Max(t[1].x, t[2].x)) / cellSize);
        int y0 = (int)Math.Floor(Math.Min(t[0].y, Math.Min(t[1].y, t[2].y)) / cellSize), y1 = (int)Math.Floor(Math.Max(t[0].y, Math.Max(t[1].y, t[2].y)) / cellSize);
        for (int x = x0; x <= x1; x++)
        {
            for (int y = y0; y <= y1; y++)
            {
                yield return (x, y);
            }
        }
    }

    /// <summary>True when the triangle's inside meets the inside of a triangle already in the chart.</summary>
    private static bool Overlaps(Chart chart, Vector2[] t, float cellSize, int[] stamp, int stampNow)
    {
        float eps = cellSize * 1e-5f;
        foreach ((int, int) cell in Cells(t, cellSize))
        {
            if (!chart.cells.TryGetValue(cell, out List<int> list))
            {
                continue;
            }
            foreach (int other in list)
            {
                if (stamp[other] == stampNow)
                {
                    continue;
                }
                stamp[other] = stampNow;
                if (!Separated(t, chart.tris[other], eps) && !Separated(chart.tris[other], t, eps))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>True when an edge of <paramref name="a"/> has the two triangles on its two sides (touching allowed).</summary>
    private static bool Separated(Vector2[] a, Vector2[] b, float eps)
    {
        for (int i = 0; i < 3; i++)
        {
            Vector2 e = a[(i + 1) % 3] - a[i];
            Vector2 axis = new Vector2(-e.y, e.x).normalized;
            float aMin = float.MaxValue, aMax = float.MinValue, bMin = float.MaxValue, bMax = float.MinValue;
            for (int k = 0; k < 3; k++)
            {
                float pa = Vector2.Dot(a[k], axis), pb = Vector2.Dot(b[k], axis);
                aMin = Mathf.Min(aMin, pa);
                aMax = Mathf.Max(aMax, pa);
                bMin = Mathf.Min(bMin, pb);
                bMax = Mathf.Max(bMax, pb);
            }
            if (aMax <= bMin + eps || bMax <= aMin + eps)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Turns the chart's axes in its plane to the smallest bounding box (in 5 degree steps), wider than tall.</summary>
    private static void Orient(Chart chart, Vector3[] pos, int[] idx)
    {
        Vector3 u0 = chart.axisU, v0 = chart.axisV;
        float best = float.MaxValue;
        for (int step = 0; step < 18; step++)
        {
            float angle = step * 5f * Mathf.Deg2Rad;
            Vector3 u = Mathf.Cos(angle) * u0 + Mathf.Sin(angle) * v0, v = Mathf.Cos(angle) * v0 - Mathf.Sin(angle) * u0;
            Bounds2(chart, u, v, pos, idx, out float minU, out float minV, out float w, out float h);
            if (w * h < best)
            {
                best = w * h;
                chart.axisU = u;
                chart.axisV = v;
            }
        }
        Bounds2(chart, chart.axisU, chart.axisV, pos, idx, out chart.minU, out chart.minV, out chart.width, out chart.height);
        if (chart.height > chart.width)
        {
            Vector3 u = chart.axisV;
            chart.axisV = -chart.axisU;
            chart.axisU = u;
            Bounds2(chart, chart.axisU, chart.axisV, pos, idx, out chart.minU, out chart.minV, out chart.width, out chart.height);
        }
    }

    private static void Bounds2(Chart chart, Vector3 u, Vector3 v, Vector3[] pos, int[] idx, out float minU, out float minV, out float width, out float height)
    {
        float maxU = float.MinValue, maxV = float.MinValue;
        minU = float.MaxValue;
        minV = float.MaxValue;
        foreach (int f in chart.faces)
        {
            for (int k = 0; k < 3; k++)
            {
                Vector3 p = pos[idx[3 * f + k]];
                float pu = Vector3.Dot(p, u), pv = Vector3.Dot(p, v);
                minU = Mathf.Min(minU, pu);
                maxU = Mathf.Max(maxU, pu);
                minV = Mathf.Min(minV, pv);
                maxV = Mathf.Max(maxV, pv);
            }
        }
        width = maxU - minU;
        height = maxV - minV;
    }

    /// <summary>
    /// Places the charts (tallest first) on shelves at <paramref name="scale"/> texels per unit, padding texels
    /// between charts and from the atlas edges; false when they do not fit.
    /// </summary>
    private static bool Pack(List<Chart> order, double scale, int res, int pad)
    {
        double x = pad, y = pad, shelf = 0;
        foreach (Chart chart in order)
        {
            double w = chart.width * scale, h = chart.height * scale;
            if (x + w + pad > res)
            {
                y += shelf + pad;
                x = pad;
                shelf = 0;
                if (x + w + pad > res)
                {
                    return false;
                }
            }
            chart.atlasX = x;
            chart.atlasY = y;
            x += w + pad;
            shelf = Math.Max(shelf, h);
        }
        return y + shelf + pad <= res;
    }

    private static Vector2 AtlasUv(Chart chart, Vector3 p, double scale, int res)
    {
        double u = chart.atlasX + (Vector3.Dot(p, chart.axisU) - chart.minU) * scale;
        double v = chart.atlasY + (Vector3.Dot(p, chart.axisV) - chart.minV) * scale;
        return new Vector2((float)(u / res), (float)(v / res));
    }

    /// <summary>Warning of the last unwrap (faces left out), or empty.</summary>
    public static string GetLastWarning()
    {
        return lastWarning;
    }

    /// <summary>Stage (0 adding, 1 charts, 2 packing, 3 building, 4 done) and percent of the running unwrap; false when none runs.</summary>
    public static bool GetProgress(out int stage, out int percent)
    {
        stage = CWUVAtlasBridge.stage;
        percent = CWUVAtlasBridge.percent;
        return running;
    }

    /// <summary>Asks the running unwrap to stop; it then fails with "Cancelled.".</summary>
    public static void RequestCancel()
    {
        cancelRequested = true;
    }
}
