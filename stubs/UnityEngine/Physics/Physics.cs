// Stand-in for the Unity engine: physics queries (raycasts, box casts, overlaps, penetration), exact for boxes.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static PhysicsScene defaultPhysicsScene => default;

        /// <summary>Queries read the transforms as they are at the time of the query, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => defaultPhysicsScene.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => defaultPhysicsScene.Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => defaultPhysicsScene.Raycast(origin, direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = PhysicsWorld.BoxCast(new Obb(center, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// The direction and distance that move colliderA, placed at positionA/rotationA, out of colliderB placed at
        /// positionB/rotationB, by the shortest way. False when they do not overlap.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return Obb.Penetration(colliderA.Shape(positionA, rotationA), colliderB.Shape(positionB, rotationB), ref direction, ref distance);
        }
    }

    /// <summary>The stand-in has one physics world; every PhysicsScene queries it.</summary>
    public struct PhysicsScene
    {
        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = PhysicsWorld.Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Fill(PhysicsWorld.Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), raycastHits);

        public int BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Fill(PhysicsWorld.BoxCast(new Obb(center, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public int OverlapBox(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask = Physics.AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var query = new Obb(center, orientation, halfExtents);
            return PhysicsWorld.Overlap(results, layerMask, queryTriggerInteraction, shape => Obb.Penetrates(query, shape));
        }

        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => PhysicsWorld.Overlap(results, layerMask, queryTriggerInteraction, shape => (shape.ClosestPoint(position) - position).sqrMagnitude < radius * radius);
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Every collider made; a query takes those that are in play (enabled, active, not destroyed) on the mask's layers.</summary>
    internal static class PhysicsWorld
    {
        static readonly List<Collider> s_Colliders = new List<Collider>();

        static PhysicsWorld() => Engine.Resetting += () => s_Colliders.Clear();

        internal static void Add(Collider c) => s_Colliders.Add(c);

        static IEnumerable<(Collider collider, Obb shape)> InPlay(int layerMask, QueryTriggerInteraction qti)
        {
            s_Colliders.RemoveAll(c => c.m_Destroyed);
            foreach (var c in s_Colliders.ToArray())
                if (c.m_GameObject != null && (layerMask & (1 << c.m_GameObject.layer)) != 0 && !(c.isTrigger && qti == QueryTriggerInteraction.Ignore) && c.InQueries)
                    yield return (c, c.Shape(c.transform.position, c.transform.rotation));
        }

        /// <summary>Copies the nearest hits into the caller's buffer and returns how many were copied.</summary>
        internal static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        internal static int Overlap(Collider[] results, int layerMask, QueryTriggerInteraction qti, Func<Obb, bool> overlaps)
        {
            int n = 0;
            foreach (var (c, shape) in InPlay(layerMask, qti))
                if (n < results.Length && overlaps(shape))
                    results[n++] = c;
            return n;
        }

        /// <summary>Hits along the ray, nearest first. A ray that starts inside a box does not hit that box.</summary>
        internal static List<RaycastHit> Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
                return hits;
            foreach (var (c, shape) in InPlay(layerMask, qti))
                if (shape.Ray(origin, dir, out float t, out Vector3 normal) && t <= maxDistance)
                    hits.Add(new RaycastHit { m_Collider = c, point = origin + dir * t, normal = normal, distance = t });
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>
        /// Hits of the box swept along the direction, nearest first: the distance the box's centre travels until it first
        /// touches, with the touched face's normal. A box already overlapping at the start reports distance 0, point zero
        /// and the reversed direction as the normal.
        /// </summary>
        internal static List<RaycastHit> BoxCast(Obb box, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction qti)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero)
                return hits;
            foreach (var (c, shape) in InPlay(layerMask, qti))
            {
                if (!Obb.Sweep(box, dir, shape, out float t, out Vector3 normal) || t > maxDistance)
                    continue;
                if (t < 0f)
                    hits.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -dir, distance = 0f });
                else
                    hits.Add(new RaycastHit { m_Collider = c, point = shape.ClosestPoint(box.center + dir * t), normal = normal, distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }

    /// <summary>An oriented box: centre, three unit axes and the half extents along them.</summary>
    internal readonly struct Obb
    {
        static readonly Vector3[] s_Axes = new Vector3[15];

        internal readonly Vector3 center;
        internal readonly Vector3 half;
        readonly Vector3 m_X, m_Y, m_Z;

        internal Obb(Vector3 center, Quaternion rotation, Vector3 halfExtents)
        {
            this.center = center;
            half = halfExtents;
            m_X = rotation * Vector3.right;
            m_Y = rotation * Vector3.up;
            m_Z = rotation * Vector3.forward;
        }

        Vector3 Axis(int i) => i == 0 ? m_X : i == 1 ? m_Y : m_Z;

        internal Bounds Bounds()
        {
            var ext = Vector3.zero;
            for (int i = 0; i < 3; i++)
                ext += new Vector3(Math.Abs(Axis(i).x), Math.Abs(Axis(i).y), Math.Abs(Axis(i).z)) * half[i];
            return new Bounds(center, ext * 2f);
        }

        /// <summary>Half the box's extent projected on a unit axis.</summary>
        float Radius(Vector3 axis) => half.x * Math.Abs(Vector3.Dot(m_X, axis)) + half.y * Math.Abs(Vector3.Dot(m_Y, axis)) + half.z * Math.Abs(Vector3.Dot(m_Z, axis));

        internal Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 d = p - center, q = center;
            for (int i = 0; i < 3; i++)
                q += Axis(i) * Mathf.Clamp(Vector3.Dot(d, Axis(i)), -half[i], half[i]);
            return q;
        }

        /// <summary>The entry distance of a ray (unit direction) from outside the box, with the entered face's normal.</summary>
        internal bool Ray(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            Vector3 d = origin - center;
            for (int i = 0; i < 3; i++)
            {
                float o = Vector3.Dot(d, Axis(i)), v = Vector3.Dot(dir, Axis(i));
                if (v == 0f)
                {
                    if (Math.Abs(o) > half[i])
                        return false;
                    continue;
                }
                float t0 = (-half[i] - o) / v, t1 = (half[i] - o) / v;
                if (t0 > t1)
                    (t0, t1) = (t1, t0);
                if (t0 > tEnter)
                {
                    tEnter = t0;
                    normal = v > 0f ? -Axis(i) : Axis(i);
                }
                tExit = Math.Min(tExit, t1);
            }
            if (tEnter > tExit || tEnter < 0f)
                return false;
            t = tEnter;
            return true;
        }

        /// <summary>
        /// The separating axes of two boxes, into s_Axes: the faces of each and the cross products of their edges; when
        /// the boxes are turned alike, a's faces alone.
        /// </summary>
        static int Axes(Obb a, Obb b)
        {
            s_Axes[0] = a.m_X;
            s_Axes[1] = a.m_Y;
            s_Axes[2] = a.m_Z;
            if (Vector3.Dot(a.m_X, b.m_X) > 0.999999f && Vector3.Dot(a.m_Y, b.m_Y) > 0.999999f)
                return 3;
            int n = 3;
            for (int i = 0; i < 3; i++)
                s_Axes[n++] = b.Axis(i);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 c = Vector3.Cross(a.Axis(i), b.Axis(j));
                    if (c.sqrMagnitude > 1e-10f)
                        s_Axes[n++] = c.normalized;
                }
            return n;
        }

        /// <summary>True when the insides of the boxes overlap (touching faces do not).</summary>
        internal static bool Penetrates(Obb a, Obb b)
        {
            for (int i = 0, n = Axes(a, b); i < n; i++)
                if (Math.Abs(Vector3.Dot(b.center - a.center, s_Axes[i])) >= a.Radius(s_Axes[i]) + b.Radius(s_Axes[i]))
                    return false;
            return true;
        }

        /// <summary>The shortest move of a out of b: along the axis of least overlap, away from b.</summary>
        internal static bool Penetration(Obb a, Obb b, ref Vector3 direction, ref float distance)
        {
            float best = float.PositiveInfinity;
            for (int i = 0, n = Axes(a, b); i < n; i++)
            {
                Vector3 axis = s_Axes[i];
                float d = Vector3.Dot(b.center - a.center, axis), overlap = a.Radius(axis) + b.Radius(axis) - Math.Abs(d);
                if (overlap <= 0f)
                    return false;
                if (overlap < best)
                {
                    best = overlap;
                    direction = d > 0f ? -axis : axis;
                }
            }
            distance = best;
            return true;
        }

        /// <summary>
        /// Sweeps box a along the unit direction against b. t is the distance at which their insides start to overlap,
        /// negative when they overlap at the start; normal is b's side that a meets, facing against the motion.
        /// </summary>
        internal static bool Sweep(Obb a, Vector3 dir, Obb b, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            for (int i = 0, n = Axes(a, b); i < n; i++)
            {
                Vector3 axis = s_Axes[i];
                float d = Vector3.Dot(b.center - a.center, axis), v = Vector3.Dot(dir, axis), r = a.Radius(axis) + b.Radius(axis);
                if (Math.Abs(v) < 1e-9f)
                {
                    if (Math.Abs(d) >= r)
                        return false;
                    continue;
                }
                float t0 = (d - r) / v, t1 = (d + r) / v;
                if (t0 > t1)
                    (t0, t1) = (t1, t0);
                if (t0 > tEnter)
                {
                    tEnter = t0;
                    normal = v > 0f ? -axis : axis;
                }
                tExit = Math.Min(tExit, t1);
            }
            if (tEnter >= tExit || tExit <= 0f)
                return false;
            t = tEnter;
            return true;
        }
    }
}
