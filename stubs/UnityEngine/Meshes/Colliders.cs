// Stand-in for the Unity engine (UnityEngine.Collider, MeshCollider, BoxCollider, SphereCollider): shapes that
// Physics ray queries intersect for real. No rigid bodies, no contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the colliders; every collider made is known to Physics until it is destroyed.</summary>
    public abstract class Collider : Component
    {
        private static readonly List<Collider> all = new List<Collider>();

        protected Collider()
        {
            Register(this);
        }

        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            Register(this);
        }

        private static void Register(Collider c)
        {
            lock (all)
            {
                all.Add(c);
            }
        }

        public bool enabled { get; set; } = true;

        /// <summary>World-space bounding box of the shape.</summary>
        public Bounds bounds
        {
            get
            {
                // The box is computed even when the collider is disabled or its GameObject is
                // inactive, unlike Unity, which returns an empty box in those cases.
                Bounds b = LocalBounds();
                return BoundsMath.ToWorld(b, transform.localToWorldMatrix);
            }
        }

        /// <summary>Casts against this collider only.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            ColliderQuery q = gameObject != null && enabled && gameObject.activeInHierarchy ? Prepare() : null;
            float len = ray.direction.magnitude;
            return q != null && len > 1e-20f && q.Cast(ray.origin, ray.direction / len, maxDistance, Physics.queriesHitBackfaces, ref hitInfo);
        }

        /// <summary>Living, enabled colliders on active GameObjects; destroyed ones are dropped.</summary>
        internal static List<Collider> Live()
        {
            List<Collider> live = new List<Collider>();
            lock (all)
            {
                all.RemoveAll(c => c == null);
                foreach (Collider c in all)
                {
                    if (c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy)
                    {
                        live.Add(c);
                    }
                }
            }
            return live;
        }

        internal abstract Bounds LocalBounds();

        /// <summary>The shape in world space now, or null when there is nothing to hit.</summary>
        internal abstract ColliderQuery Prepare();

        /// <summary>Bounds of the mesh on this GameObject, which a newly added collider fits itself to.</summary>
        internal Bounds? FilterBounds()
        {
            MeshFilter f = GetComponent<MeshFilter>();
            Mesh mesh = f != null ? f.sharedMesh : null;
            return mesh != null ? mesh.bounds : (Bounds?)null;
        }
    }

    /// <summary>Collider over a mesh's triangles; rays hit front faces (and back faces if Physics.queriesHitBackfaces).</summary>
    public class MeshCollider : Collider
    {
        private Mesh mesh;
        private bool meshSet;

        /// <summary>The mesh; until one is assigned it is taken from the GameObject's MeshFilter, as on AddComponent.</summary>
        public Mesh sharedMesh
        {
            get
            {
                if (!meshSet)
                {
                    meshSet = true;
                    MeshFilter f = GetComponent<MeshFilter>();
                    mesh = f != null ? f.sharedMesh : null;
                }
                return mesh;
            }
            set
            {
                meshSet = true;
                mesh = value;
            }
        }

        /// <summary>Kept; rays still meet the mesh's own triangles.</summary>
        public bool convex { get; set; }

        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : default(Bounds);

        internal override ColliderQuery Prepare()
        {
            Mesh m = sharedMesh;
            if (m == null)
            {
                return null;
            }
            MeshBvh bvh = MeshBvh.Of(m);
            return bvh.Empty ? null : new MeshQuery(this, m, bvh);
        }

        private sealed class MeshQuery : ColliderQuery
        {
            private readonly MeshBvh bvh;
            private readonly Vector3[] pos;
            private readonly Vector4[] uv0;
            private readonly Vector4[] uv1;
            private readonly bool flip;

            internal MeshQuery(MeshCollider c, Mesh mesh, MeshBvh bvh) : base(c)
            {
                this.bvh = bvh;
                pos = mesh.PositionsRaw;
                uv0 = mesh.UVRaw(0);
                uv1 = mesh.UVRaw(1);
                flip = m.determinant < 0f;
            }

            internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, bool backfaces, ref RaycastHit hit)
            {
                int slot = bvh.Raycast(inv.MultiplyPoint3x4(o), inv.MultiplyVector(d), maxDistance, backfaces, out float t, out float u, out float v);
                if (slot < 0)
                {
                    return false;
                }
                int a = bvh.verts[3 * slot], b = bvh.verts[3 * slot + 1], c = bvh.verts[3 * slot + 2];
                Vector3 w0 = m.MultiplyPoint3x4(pos[a]);
                Vector3 n = Vector3.Cross(m.MultiplyPoint3x4(pos[b]) - w0, m.MultiplyPoint3x4(pos[c]) - w0);
                Hit(ref hit, o, d, t, flip ? -n : n);
                float w = 1f - u - v;
                hit.barycentricCoordinate = new Vector3(w, u, v);
                hit.m_Triangle = bvh.triIndex[slot];
                hit.m_UV = Interpolate(uv0, a, b, c, w, u, v);
                hit.m_UV2 = Interpolate(uv1, a, b, c, w, u, v);
                return true;
            }

            private static Vector2 Interpolate(Vector4[] uv, int a, int b, int c, float w, float u, float v)
            {
                if (uv == null)
                {
                    return Vector2.zero;
                }
                return new Vector2(uv[a].x * w + uv[b].x * u + uv[c].x * v, uv[a].y * w + uv[b].y * u + uv[c].y * v);
            }
        }
    }

    /// <summary>Box collider: center and size in the GameObject's space.</summary>
    public class BoxCollider : Collider
    {
        private Vector3 c;
        private Vector3 s = Vector3.one;
        private bool fitted;

        public Vector3 center { get { Fit(); return c; } set { fitted = true; c = value; } }
        public Vector3 size { get { Fit(); return s; } set { fitted = true; s = value; } }

        internal override Bounds LocalBounds() => new Bounds(center, size);

        internal override ColliderQuery Prepare() => new BoxQuery(this);

        private void Fit()
        {
            if (!fitted)
            {
                fitted = true;
                Bounds? b = FilterBounds();
                if (b.HasValue)
                {
                    c = b.Value.center;
                    s = b.Value.size;
                }
            }
        }

        private sealed class BoxQuery : ColliderQuery
        {
            private readonly Vector3 lo;
            private readonly Vector3 hi;

            internal BoxQuery(BoxCollider b) : base(b)
            {
                lo = b.center - b.size * 0.5f;
                hi = b.center + b.size * 0.5f;
            }

            internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, bool backfaces, ref RaycastHit hit)
            {
                Vector3 lo3 = inv.MultiplyPoint3x4(o), ld = inv.MultiplyVector(d);
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                int axis = -1;
                for (int k = 0; k < 3; k++)
                {
                    if (Math.Abs(ld[k]) < 1e-30f)
                    {
                        if (lo3[k] < lo[k] || lo3[k] > hi[k])
                        {
                            return false;
                        }
                        continue;
                    }
                    float a = (lo[k] - lo3[k]) / ld[k], b = (hi[k] - lo3[k]) / ld[k];
                    if (a > b)
                    {
                        (a, b) = (b, a);
                    }
                    if (a > enter)
                    {
                        enter = a;
                        axis = k;
                    }
                    exit = Math.Min(exit, b);
                }
                if (axis < 0 || enter > exit || enter < 0f || enter >= maxDistance)
                {
                    return false;
                }
                Vector3 n = Vector3.zero;
                n[axis] = ld[axis] > 0f ? -1f : 1f;
                return Hit(ref hit, o, d, enter, NormalToWorld(n));
            }
        }
    }

    /// <summary>Sphere collider: center and radius in the GameObject's space (radius scaled by the largest axis).</summary>
    public class SphereCollider : Collider
    {
        private Vector3 c;
        private float r = 0.5f;
        private bool fitted;

        public Vector3 center { get { Fit(); return c; } set { fitted = true; c = value; } }
        public float radius { get { Fit(); return r; } set { fitted = true; r = value; } }

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (2f * radius));

        internal override ColliderQuery Prepare() => new SphereQuery(this);

        private void Fit()
        {
            if (!fitted)
            {
                fitted = true;
                Bounds? b = FilterBounds();
                if (b.HasValue)
                {
                    c = b.Value.center;
                    r = Math.Max(b.Value.extents.x, Math.Max(b.Value.extents.y, b.Value.extents.z));
                }
            }
        }

        private sealed class SphereQuery : ColliderQuery
        {
            private readonly Vector3 wc;
            private readonly float wr;

            internal SphereQuery(SphereCollider s) : base(s)
            {
                wc = m.MultiplyPoint3x4(s.center);
                Vector3 ls = s.transform.lossyScale;
                wr = s.radius * Math.Max(Math.Abs(ls.x), Math.Max(Math.Abs(ls.y), Math.Abs(ls.z)));
            }

            internal override bool Cast(Vector3 o, Vector3 d, float maxDistance, bool backfaces, ref RaycastHit hit)
            {
                Vector3 oc = o - wc;
                float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - wr * wr;
                float disc = b * b - cc;
                if (cc <= 0f || b > 0f || disc < 0f)
                {
                    return false;
                }
                float t = -b - (float)Math.Sqrt(disc);
                return t < maxDistance && Hit(ref hit, o, d, t, o + d * t - wc);
            }
        }
    }

    /// <summary>Bounding-box helpers shared by colliders and renderers.</summary>
    internal static class BoundsMath
    {
        /// <summary>World AABB of a local box under matrix m.</summary>
        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 we = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }
    }
}
