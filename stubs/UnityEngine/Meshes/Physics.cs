// Stand-in for the Unity engine (UnityEngine.Physics, RaycastHit, QueryParameters, RaycastCommand): rays are
// intersected for real with the enabled colliders of active GameObjects. No simulation.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    /// <summary>Whether queries report trigger colliders.</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    /// <summary>Result of a ray query.</summary>
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal int m_Triangle;
        internal Vector2 m_UV;
        internal Vector2 m_UV2;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        /// <summary>Triangle hit on a MeshCollider (index into mesh.triangles / 3); -1 for other colliders.</summary>
        public int triangleIndex => m_Triangle;
        public Vector2 textureCoord => m_UV;
        public Vector2 textureCoord2 => m_UV2;
    }

    /// <summary>Settings of a batched query.</summary>
    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }

        public static QueryParameters Default => new QueryParameters(Physics.DefaultRaycastLayers);
    }

    /// <summary>One ray of a batch; ScheduleBatch runs the batch at once, in parallel.</summary>
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public QueryParameters queryParameters;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>
        /// The batch is run to completion inside ScheduleBatch, on the calling thread and
        /// Parallel.For workers, before it returns. The returned default JobHandle ignores
        /// dependsOn, unlike Unity, which schedules a job to run after dependsOn, so results are
        /// ready only after Complete. minCommandsPerJob is not used.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results,
            int minCommandsPerJob, JobHandle dependsOn = default(JobHandle)) =>
            ScheduleBatch(commands, results, minCommandsPerJob, 1, dependsOn);

        /// <summary>Writes the nearest hit of command i to results[i * maxHits]; a miss leaves collider null.</summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results,
            int minCommandsPerJob, int maxHits, JobHandle dependsOn = default(JobHandle))
        {
            maxHits = Math.Max(1, maxHits);
            if (results.Length < commands.Length * maxHits)
            {
                throw new ArgumentException("results array length must be at least commands.Length * maxHits");
            }
            List<ColliderQuery> scene = Physics.Scene(Physics.AllLayers);
            ArraySegment<RaycastCommand> cmd = commands.Segment;
            ArraySegment<RaycastHit> res = results.Segment;
            Parallel.For(0, cmd.Count, new ParallelOptions(), i =>
            {
                RaycastCommand c = cmd[i];
                // The hitTriggers and hitMultipleFaces settings of each command are ignored in
                // this stub, unlike Unity, which applies them to the query.
                Physics.Cast(scene, c.from, c.direction, c.distance, c.queryParameters.layerMask, c.queryParameters.hitBackfaces, out RaycastHit h);
                res[i * maxHits] = h;
                for (int k = 1; k < maxHits; k++)
                {
                    res[i * maxHits + k] = default(RaycastHit);
                }
            });
            return default(JobHandle);
        }
    }

    /// <summary>Ray queries against the scene's colliders.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        /// <summary>Whether rays hit the back faces of mesh colliders (Unity's default: no).</summary>
        public static bool queriesHitBackfaces { get; set; }

        /// <summary>
        /// queryTriggerInteraction is ignored by every Raycast and RaycastAll overload in this
        /// stub, unlike Unity, where Ignore leaves trigger colliders out and Collide reports them.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(Scene(layerMask), origin, direction, maxDistance, layerMask, queriesHitBackfaces, out RaycastHit _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(Scene(layerMask), origin, direction, maxDistance, layerMask, queriesHitBackfaces, out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest hit on each collider the ray meets, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            foreach (ColliderQuery q in len > 1e-20f ? Scene(layerMask) : new List<ColliderQuery>())
            {
                RaycastHit h = default(RaycastHit);
                if (q.Cast(origin, direction / len, maxDistance, queriesHitBackfaces, ref h))
                {
                    hits.Add(h);
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        /// <summary>Snapshots the enabled colliders of active GameObjects in the mask (world matrices, mesh BVHs).</summary>
        internal static List<ColliderQuery> Scene(int layerMask)
        {
            List<ColliderQuery> list = new List<ColliderQuery>();
            foreach (Collider c in Collider.Live())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                ColliderQuery q = c.Prepare();
                if (q != null)
                {
                    list.Add(q);
                }
            }
            return list;
        }

        /// <summary>Nearest hit among the prepared colliders; safe to call from several threads.</summary>
        internal static bool Cast(List<ColliderQuery> scene, Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            bool backfaces, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float len = direction.magnitude;
            if (!(len > 1e-20f) || float.IsNaN(maxDistance) || maxDistance < 0f)
            {
                return false;
            }
            Vector3 d = direction / len;
            bool any = false;
            float best = maxDistance;
            foreach (ColliderQuery q in scene)
            {
                if ((layerMask & (1 << q.layer)) != 0 && q.Cast(origin, d, best, backfaces, ref hit))
                {
                    any = true;
                    best = hit.distance;
                }
            }
            return any;
        }
    }

    /// <summary>A collider's shape frozen in world space for one query or one batch.</summary>
    internal abstract class ColliderQuery
    {
        internal Collider collider;
        internal int layer;
        internal Matrix4x4 m;
        internal Matrix4x4 inv;

        internal ColliderQuery(Collider c)
        {
            collider = c;
            layer = c.gameObject.layer;
            m = c.transform.localToWorldMatrix;
            inv = m.inverse;
        }

        /// <summary>Writes hit and returns true when the unit ray o + t d meets the shape with t &lt; maxDistance.</summary>
        internal abstract bool Cast(Vector3 o, Vector3 d, float maxDistance, bool backfaces, ref RaycastHit hit);

        protected bool Hit(ref RaycastHit hit, Vector3 o, Vector3 d, float t, Vector3 n)
        {
            hit = default(RaycastHit);
            hit.m_Collider = collider;
            hit.m_Triangle = -1;
            hit.point = o + d * t;
            hit.distance = t;
            hit.normal = n.normalized;
            return true;
        }

        /// <summary>World direction of a mesh-space surface normal (inverse transpose).</summary>
        protected Vector3 NormalToWorld(Vector3 n) => new Vector3(
            inv.m00 * n.x + inv.m10 * n.y + inv.m20 * n.z,
            inv.m01 * n.x + inv.m11 * n.y + inv.m21 * n.z,
            inv.m02 * n.x + inv.m12 * n.y + inv.m22 * n.z);
    }
}
