// Stand-in for the Unity engine (mesh collider ray queries): a bounding volume hierarchy over a mesh's triangles in
// the mesh's own space, cached on the Mesh until its positions or indices change.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Triangles of a mesh's triangle submeshes in a BVH, for ray casts in mesh space.</summary>
    internal sealed class MeshBvh
    {
        private const int LeafSize = 4;
        private readonly int version;
        private Vector3[] v0, e1, e2;
        internal int[] triIndex;
        internal int[] verts;
        private Vector3[] lo, hi;
        private int[] left, right, axes, first, count;
        private int nodes;

        private MeshBvh(Mesh mesh)
        {
            version = mesh.version;
            Vector3[] p = mesh.PositionsRaw;
            List<int> tri = new List<int>();
            mesh.ForEachTriangle((a, b, c) => { tri.Add(a); tri.Add(b); tri.Add(c); });
            int n = tri.Count / 3;
            int[] order = new int[n];
            Vector3[] cen = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                cen[i] = (p[tri[3 * i]] + p[tri[3 * i + 1]] + p[tri[3 * i + 2]]) / 3f;
            }
            int cap = 2 * n + 1;
            lo = new Vector3[cap];
            hi = new Vector3[cap];
            left = new int[cap];
            right = new int[cap];
            axes = new int[cap];
            first = new int[cap];
            count = new int[cap];
            float[] keys = new float[n];
            Build(0, n, order, cen, tri, p, keys);
            v0 = new Vector3[n];
            e1 = new Vector3[n];
            e2 = new Vector3[n];
            triIndex = order;
            verts = new int[3 * n];
            for (int i = 0; i < n; i++)
            {
                int t = order[i];
                verts[3 * i] = tri[3 * t];
                verts[3 * i + 1] = tri[3 * t + 1];
                verts[3 * i + 2] = tri[3 * t + 2];
                v0[i] = p[verts[3 * i]];
                e1[i] = p[verts[3 * i + 1]] - v0[i];
                e2[i] = p[verts[3 * i + 2]] - v0[i];
            }
        }

        internal bool Empty => v0.Length == 0;

        /// <summary>The mesh's BVH, built again only after its positions or indices changed.</summary>
        internal static MeshBvh Of(Mesh mesh)
        {
            lock (mesh)
            {
                MeshBvh b = mesh.physicsCache as MeshBvh;
                if (b == null || b.version != mesh.version)
                {
                    b = new MeshBvh(mesh);
                    mesh.physicsCache = b;
                }
                return b;
            }
        }

        private int Build(int start, int end, int[] order, Vector3[] cen, List<int> tri, Vector3[] p, float[] keys)
        {
            int node = nodes++;
            Vector3 bl = Vector3.one * float.MaxValue, bh = Vector3.one * float.MinValue;
            Vector3 cl = bl, ch = bh;
            for (int i = start; i < end; i++)
            {
                int t = order[i];
                for (int k = 0; k < 3; k++)
                {
                    Vector3 q = p[tri[3 * t + k]];
                    bl = Vector3.Min(bl, q);
                    bh = Vector3.Max(bh, q);
                }
                cl = Vector3.Min(cl, cen[t]);
                ch = Vector3.Max(ch, cen[t]);
            }
            lo[node] = bl;
            hi[node] = bh;
            first[node] = start;
            count[node] = end - start;
            left[node] = -1;
            if (end - start <= LeafSize)
            {
                return node;
            }
            Vector3 ext = ch - cl;
            int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : (ext.y >= ext.z ? 1 : 2);
            for (int i = start; i < end; i++)
            {
                keys[i] = cen[order[i]][axis];
            }
            Array.Sort(keys, order, start, end - start);
            int mid = (start + end) / 2;
            axes[node] = axis;
            left[node] = Build(start, mid, order, cen, tri, p, keys);
            right[node] = Build(mid, end, order, cen, tri, p, keys);
            return node;
        }

        /// <summary>
        /// Nearest triangle hit along o + t d (d need not be unit) with 0 &lt;= t &lt;= tMax. Front faces only
        /// (clockwise seen from the ray, Unity's winding) unless backfaces. Returns the BVH-order slot, or -1.
        /// </summary>
        internal int Raycast(Vector3 o, Vector3 d, float tMax, bool backfaces, out float tHit, out float uHit, out float vHit)
        {
            tHit = tMax;
            uHit = vHit = 0f;
            int best = -1;
            if (v0.Length == 0)
            {
                return -1;
            }
            Vector3 inv = new Vector3(1f / d.x, 1f / d.y, 1f / d.z);
            Span<int> stack = stackalloc int[128];
            int sp = 0;
            stack[sp++] = 0;
            while (sp > 0)
            {
                int node = stack[--sp];
                if (!HitsBox(node, o, inv, tHit))
                {
                    continue;
                }
                if (left[node] < 0)
                {
                    for (int i = first[node], e = first[node] + count[node]; i < e; i++)
                    {
                        if (HitTriangle(i, o, d, backfaces, tHit, out float t, out float u, out float v))
                        {
                            tHit = t;
                            uHit = u;
                            vHit = v;
                            best = i;
                        }
                    }
                    continue;
                }
                bool leftFirst = d[axes[node]] >= 0f;
                stack[sp++] = leftFirst ? right[node] : left[node];
                stack[sp++] = leftFirst ? left[node] : right[node];
            }
            return best;
        }

        private bool HitsBox(int node, Vector3 o, Vector3 inv, float tMax)
        {
            float t0 = 0f, t1 = tMax;
            for (int k = 0; k < 3; k++)
            {
                float a = (lo[node][k] - o[k]) * inv[k], b = (hi[node][k] - o[k]) * inv[k];
                if (float.IsNaN(a) || float.IsNaN(b))
                {
                    continue;
                }
                if (a > b)
                {
                    (a, b) = (b, a);
                }
                t0 = a > t0 ? a : t0;
                t1 = b < t1 ? b : t1;
                if (t0 > t1 * 1.000001f + 1e-7f)
                {
                    return false;
                }
            }
            return true;
        }

        private bool HitTriangle(int i, Vector3 o, Vector3 d, bool backfaces, float tMax, out float t, out float u, out float v)
        {
            t = u = v = 0f;
            Vector3 pv = Vector3.Cross(d, e2[i]);
            float det = Vector3.Dot(e1[i], pv);
            if (backfaces ? det == 0f : det <= 0f)
            {
                return false;
            }
            float id = 1f / det;
            Vector3 s = o - v0[i];
            u = Vector3.Dot(s, pv) * id;
            if (u < -1e-6f || u > 1.000001f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1[i]);
            v = Vector3.Dot(d, q) * id;
            if (v < -1e-6f || u + v > 1.000001f)
            {
                return false;
            }
            t = Vector3.Dot(e2[i], q) * id;
            return t >= 0f && t < tMax;
        }
    }
}
