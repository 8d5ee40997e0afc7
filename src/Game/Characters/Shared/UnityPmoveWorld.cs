/*
 * Answers the movement code's box traces and point-contents queries with Unity physics, all run in
 * one PhysicsScene. A trace maps its content mask to the BrushCollision and Player layers and
 * sweeps a box shrunk by a small skin, or casts a ray when the box has zero size. If the box
 * starts inside geometry, it is either pushed out or reported as all solid, and the nearest hit is
 * then pulled back by the skin. Every query reuses the same hit and overlap arrays, so each result
 * is read before the next query overwrites it. A hidden trigger box used for penetration tests is
 * created on first need and removed by Dispose, and entity numbers come from EntityNumberMarker
 * components on a collider or its parents.
 */
using System;
using Synotia.JediArena.Runtime.Game.Environment;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public sealed class UnityPmoveWorld : IPmoveWorld, IDisposable
    {
        /// <summary>
        /// Number of push-out passes TryDepenetrate makes before a final overlap check decides
        /// success.
        /// </summary>
        private const int k_MaxDepenetrationIterations = 3;
        /// <summary>
        /// Added to each reported penetration distance so the pushed box ends slightly clear of the
        /// collider rather than touching it.
        /// </summary>
        private const float k_DepenetrationMargin = 0.0131749995f;
        private const string k_ProbeName = "UnityPmoveWorld.DepenetrationProbe";
        /// <summary>
        /// The depenetration probe lives on the built-in Ignore Raycast layer
        /// (2), which the surface probe mask excludes, so it stays out of the
        /// world queries.
        /// </summary>
        const int k_IgnoreRaycastLayer = 2;
        /// <summary>
        /// Null until first needed. GetProbe creates it lazily and resizes it on each use, and
        /// Dispose destroys it.
        /// </summary>
        private BoxCollider m_Probe;

        private readonly int m_BrushLayerMask;
        private readonly int m_PlayerLayerMask;
        /// <summary>
        /// Covers every layer except Ignore Raycast, BrushCollision, Player and Hitbox. As a
        /// result, the slick probe in SurfaceFlagsAt sees only other geometry, not brushes, bodies,
        /// hitboxes or the depenetration probe.
        /// </summary>
        private readonly int m_SurfaceProbeMask;

        const float k_SurfaceClipEpsilon = 0.003175f;
        /// <summary>
        /// Each axis of a swept box loses at most this much, and never more than half its half
        /// extent (k_MaxSkinFraction). k_MinSweepHalfExtent keeps the shrunk box from collapsing to
        /// zero.
        /// </summary>
        const float k_SkinWidth = 0.01f;
        const float k_MaxSkinFraction = 0.5f;
        const float k_MinSweepHalfExtent = 0.001f;
        /// <summary>
        /// Casts reach this far past the trace end, so a surface just beyond the end is still seen.
        /// Such a surface can stop the trace if its skin pull-back lands before the end.
        /// </summary>
        const float k_CastMargin = 0.25f;
        /// <summary>
        /// Floor on the approach cosine, so a grazing or reversed hit cannot divide by zero in
        /// ApplyNearestHit.
        /// </summary>
        const float k_MinApproachCosine = 0.0001f;
        const float k_MinTraceLength = 1e-06f;
        const int k_MaxHits = 64;
        const float k_PointProbeRadius = 0.04f;
        const float k_PointInBodyProbeRadius = 0.001f;
        const float k_SurfaceProbeDistance = 0.1f;

        /// <summary>
        /// These buffers are shared by every query, and a query returns at most 64 results.
        /// m_EndOverlaps is kept separate so ResolveStartSolid can compare end overlaps against the
        /// start overlaps still held in m_Overlaps.
        /// </summary>
        private readonly RaycastHit[] m_Hits = new RaycastHit[64];
        private readonly Collider[] m_Overlaps = new Collider[64];
        private readonly Collider[] m_EndOverlaps = new Collider[64];

        private readonly PhysicsScene m_PhysicsScene;
        private readonly Scene m_ProbeScene;
        private readonly int m_BrushLayer;

        private const string k_BrushCollisionLayerName = "BrushCollision";
        private const string k_PlayerLayerName = "Player";
        private const string k_HitboxLayerName = "Hitbox";

        /// <summary>
        /// Uses the default physics scene. The default Scene value is not valid, so the probe stays
        /// in the active scene where Unity creates it.
        /// </summary>
        public UnityPmoveWorld()
            : this(Physics.defaultPhysicsScene, default)
        {
        }

        /// <summary>
        /// Runs all queries in the given scene's <c>PhysicsScene</c> and
        /// creates the depenetration probe in that scene.
        /// </summary>
        public UnityPmoveWorld(Scene scene)
            : this(scene.GetPhysicsScene(), scene)
        {
        }

        /// <summary>
        /// Throws if the BrushCollision or Player layer is missing. Hitbox is optional and
        /// contributes no bits when it is absent.
        /// </summary>
        private UnityPmoveWorld(PhysicsScene physicsScene, Scene probeScene)
        {
            m_PhysicsScene = physicsScene;
            m_ProbeScene = probeScene;
            m_BrushLayer = RequireLayer(k_BrushCollisionLayerName);
            m_BrushLayerMask = 1 << m_BrushLayer;
            m_PlayerLayerMask = 1 << RequireLayer(k_PlayerLayerName);
            int hitboxLayer = LayerMask.NameToLayer(k_HitboxLayerName);
            int hitboxLayerMask = hitboxLayer >= 0 ? 1 << hitboxLayer : 0;
            m_SurfaceProbeMask = ~(1 << k_IgnoreRaycastLayer)
                & ~(m_BrushLayerMask | m_PlayerLayerMask | hitboxLayerMask);
        }

        public PmoveTrace Trace(
            Vector3 start,
            Vector3 mins,
            Vector3 maxs,
            Vector3 end,
            int passEntityNum,
            int contentMask)
        {
            // Starts as an unobstructed result, so any early return below reports the full move
            // with no entity hit.
            PmoveTrace trace = new()
            {
                fraction = 1f,
                endpos = end,
                entityNum = 1023, // ENTITYNUM_NONE
            };

            int layerMask = LayerMaskFor(contentMask);

            // A content mask without bits 1, 16 or 256 selects no layer, so nothing is queried.
            if (layerMask == 0)
            {
                return trace;
            }

            Vector3 halfExtents = (maxs - mins) * 0.5f;
            Vector3 delta = end - start;
            float length = delta.magnitude;

            // A zero-size box is traced as a ray. A zero-length ray returns unobstructed even when
            // the point sits in solid.
            if (halfExtents == Vector3.zero)
            {
                if (length > k_MinTraceLength)
                {
                    TracePoint(ref trace, start, delta / length, length, passEntityNum, layerMask);
                }

                return trace;
            }

            // Skin per axis is the smaller of half the half extent and k_SkinWidth. For example, a
            // half extent of 0.5 gives skin 0.01 and a swept half extent of 0.49, while 0.004
            // gives skin 0.002 and a swept half extent of 0.002.
            Vector3 skin = Vector3.Min(
                halfExtents * k_MaxSkinFraction,
                new Vector3(k_SkinWidth, k_SkinWidth, k_SkinWidth));
            Vector3 sweptHalfExtents = Vector3.Max(
                halfExtents - skin,
                new Vector3(k_MinSweepHalfExtent, k_MinSweepHalfExtent, k_MinSweepHalfExtent));
            // mins and maxs need not be centred on the origin, so queries run at origin plus this
            // offset while endpos stays in origin space.
            SweepBox box = new(
                sweptHalfExtents,
                skin,
                centerOffset: (maxs + mins) * 0.5f,
                passEntityNum,
                layerMask);

            // A move too short to cast becomes an overlap test of the shrunk box at start. Any
            // overlap other than the pass entity makes the trace all solid with zero fraction.
            if (length <= k_MinTraceLength)
            {
                if (FindOverlaps(in box, start, m_Overlaps) > 0)
                {
                    MarkAllSolid(ref trace, start, m_Overlaps[0]);
                }

                return trace;
            }

            Vector3 direction = delta / length;
            Vector3 origin = start;
            int hitCount = Sweep(in box, origin, direction, length);

            // A start overlap with anything but the pass entity marks startsolid, even if the box
            // is then pushed free.
            if (HasInitialOverlap(hitCount, passEntityNum))
            {
                trace.startsolid = true;

                // Fails only when a collider overlaps the box at both start and end; the trace is
                // then all solid against that collider.
                if (!ResolveStartSolid(
                        in box,
                        ref origin,
                        delta,
                        out Collider blocker))
                {
                    MarkAllSolid(ref trace, start, blocker);
                    return trace;
                }

                // The origin may have moved out of the geometry, so the cast is repeated from
                // there with the same direction and length.
                hitCount = Sweep(in box, origin, direction, length);
            }

            // This is the full move measured from the possibly shifted origin. It is kept unless
            // ApplyNearestHit finds a nearer blocker.
            trace.endpos = origin + delta;
            ApplyNearestHit(ref trace, in box, origin, direction, length, hitCount);
            return trace;
        }

        public int PointContents(Vector3 point, int passEntityNum)
        {
            // Water bits come from WaterVolume. A brush within the probe radius adds 1, and any
            // body other than the pass entity adds 256.
            int contents = WaterVolume.PointContents(point);
            int brushes = m_PhysicsScene.OverlapSphere(
                point,
                k_PointProbeRadius,
                m_Overlaps,
                m_BrushLayerMask,
                QueryTriggerInteraction.Ignore);

            if (brushes > 0)
            {
                contents |= 1;
            }

            int bodies = m_PhysicsScene.OverlapSphere(
                point,
                k_PointProbeRadius,
                m_Overlaps,
                m_PlayerLayerMask,
                QueryTriggerInteraction.Ignore);

            // One foreign body is enough, so the loop stops at the first collider whose entity is
            // not the pass entity.
            for (int index = 0; index < bodies; index++)
            {
                if (EntityNumberOf(m_Overlaps[index]) == passEntityNum)
                {
                    continue;
                }

                contents |= 256;
                break;
            }

            return contents;
        }

        public void Dispose()
        {
            DestroyProbe();
        }

        private void TracePoint(
            ref PmoveTrace trace,
            Vector3 start,
            Vector3 direction,
            float length,
            int passEntityNum,
            int layerMask)
        {
            // Being inside a body box ends the trace at its start, so no ray is cast.
            if (ClipPointToBodies(
                    ref trace,
                    start,
                    start + (direction * length),
                    passEntityNum,
                    layerMask))
            {
                return;
            }

            int hitCount = m_PhysicsScene.Raycast(
                start,
                direction,
                m_Hits,
                length + k_CastMargin,
                layerMask,
                QueryTriggerInteraction.Ignore);
            // A point has no skin, so ApplyNearestHit pulls its hits back by k_SurfaceClipEpsilon
            // only.
            SweepBox pointBox = new(
                Vector3.zero,
                Vector3.zero,
                Vector3.zero,
                passEntityNum,
                layerMask);

            ApplyNearestHit(ref trace, in pointBox, start, direction, length, hitCount);
        }

        /// <summary>
        /// Returns true when start lies inside a body box: the trace stops at its start and names
        /// that body, with allsolid set only when end lies inside the same box.
        /// </summary>
        private bool ClipPointToBodies(
            ref PmoveTrace trace,
            Vector3 start,
            Vector3 end,
            int passEntityNum,
            int layerMask)
        {
            // Traces that exclude the Player layer skip the containment test entirely.
            int bodyOnlyMask = layerMask & m_PlayerLayerMask;
            if (bodyOnlyMask == 0)
            {
                return false;
            }

            int overlaps = m_PhysicsScene.OverlapSphere(
                start,
                k_PointInBodyProbeRadius,
                m_Overlaps,
                bodyOnlyMask,
                QueryTriggerInteraction.Ignore);

            for (int index = 0; index < overlaps; index++)
            {
                Collider collider = m_Overlaps[index];
                // The small sphere only finds candidates. ContainsPoint then requires start to lie
                // inside a box body, so non-box colliders and the pass entity are ignored.
                if (collider is not BoxCollider body
                    || EntityNumberOf(collider) == passEntityNum
                    || !ContainsPoint(body, start))
                {
                    continue;
                }

                MarkAllSolid(ref trace, start, collider);
                // MarkAllSolid sets allsolid, and this line keeps it only when end is inside the
                // same box. The result is a trace that starts solid but can still leave the body.
                trace.allsolid = ContainsPoint(body, end);
                return true;
            }

            return false;
        }

        private static bool ContainsPoint(BoxCollider box, Vector3 point)
        {
            // Working in the box's local space takes its position, rotation and scale into
            // account. Points exactly on a face count as inside.
            Vector3 local = box.transform.InverseTransformPoint(point) - box.center;
            Vector3 halfExtents = box.size * 0.5f;
            return Mathf.Abs(local.x) <= halfExtents.x
                && Mathf.Abs(local.y) <= halfExtents.y
                && Mathf.Abs(local.z) <= halfExtents.z;
        }

        /// <summary>
        /// Groups what Sweep, FindOverlaps and ApplyNearestHit need, passed to them by in
        /// reference.
        /// </summary>
        private readonly struct SweepBox
        {
            public readonly Vector3 halfExtents;
            public readonly Vector3 skin;
            public readonly Vector3 centerOffset;
            public readonly int passEntityNum;
            public readonly int layerMask;
            public SweepBox(Vector3 halfExtents, Vector3 skin, Vector3 centerOffset, int passEntityNum, int layerMask)
            {
                this.halfExtents = halfExtents;
                this.skin = skin;
                this.centerOffset = centerOffset;
                this.passEntityNum = passEntityNum;
                this.layerMask = layerMask;
            }
        }

        /// <summary>
        /// Unity reports a cast that starts inside a collider with distance 0 and a zero point.
        /// Such hits say nothing about where the box stops.
        /// </summary>
        private static bool IsInitialOverlap(in RaycastHit hit)
        {
            return hit.distance <= 0f && hit.point == Vector3.zero;
        }

        private bool HasInitialOverlap(int hitCount, int passEntityNum)
        {
            for (int index = 0; index < hitCount; index++)
            {
                if (IsInitialOverlap(m_Hits[index])
                    && EntityNumberOf(m_Hits[index].collider) != passEntityNum)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true with origin moved when TryDepenetrate clears the box. Returns true with
        /// origin unchanged when the box overlaps nothing now, or when no start collider also
        /// overlaps at origin plus delta. Otherwise it returns false with blocker set to the first
        /// start overlap. For example, a box inside a thin wall whose end lies past the wall keeps
        /// its origin and may sweep out.
        /// </summary>
        private bool ResolveStartSolid(
            in SweepBox box,
            ref Vector3 origin,
            Vector3 delta,
            out Collider blocker)
        {
            blocker = null;
            // Works on a copy, so a failed push-out leaves the caller's origin untouched.
            Vector3 separatedOrigin = origin;
            if (TryDepenetrate(in box, ref separatedOrigin))
            {
                origin = separatedOrigin;
                return true;
            }

            int startOverlapCount = FindOverlaps(in box, origin, m_Overlaps);
            if (startOverlapCount == 0)
            {
                return true;
            }

            blocker = m_Overlaps[0];
            // Uses the second buffer because the start list in m_Overlaps is still needed for the
            // comparison.
            int endOverlapCount = FindOverlaps(in box, origin + delta, m_EndOverlaps);
            for (int endIndex = 0; endIndex < endOverlapCount; endIndex++)
            {
                for (int startIndex = 0; startIndex < startOverlapCount; startIndex++)
                {
                    if (m_EndOverlaps[endIndex] == m_Overlaps[startIndex])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Each pass refreshes the overlaps and pushes the position out of each one along Unity's
        /// penetration direction. A pass in which no collider reports penetration ends with false.
        /// After the last pass, success means no overlap remains.
        /// </summary>
        private bool TryDepenetrate(in SweepBox box, ref Vector3 position)
        {
            for (int iteration = 0; iteration < k_MaxDepenetrationIterations; iteration++)
            {
                int overlapCount = FindOverlaps(in box, position, m_Overlaps);
                if (overlapCount == 0)
                {
                    return true;
                }

                // The probe only supplies a shape to ComputePenetration, which takes the pose
                // explicitly, so the parked probe never moves.
                BoxCollider probe = GetProbe(box.halfExtents);
                bool moved = false;

                for (int index = 0; index < overlapCount; index++)
                {
                    Collider collider = m_Overlaps[index];
                    Transform colliderTransform = collider.transform;

                    if (!Physics.ComputePenetration(
                            probe,
                            position + box.centerOffset,
                            Quaternion.identity,
                            collider,
                            colliderTransform.position,
                            colliderTransform.rotation,
                            out Vector3 direction,
                            out float distance))
                    {
                        continue;
                    }

                    // Pushes add up within a pass, and later colliders in the same pass are tested
                    // from the updated position.
                    position += direction * (distance + k_DepenetrationMargin);
                    moved = true;
                }

                if (!moved)
                {
                    return false;
                }
            }

            return FindOverlaps(in box, position, m_Overlaps) == 0;
        }

        private int FindOverlaps(in SweepBox box, Vector3 position, Collider[] results)
        {
            int hits = m_PhysicsScene.OverlapBox(
                position + box.centerOffset,
                box.halfExtents,
                results,
                Quaternion.identity,
                box.layerMask,
                QueryTriggerInteraction.Ignore);
            // Filters in place: pass-entity colliders are dropped and the rest move forward. For
            // example, [pass, B, C] becomes [B, C] and 2 is returned.
            int write = 0;

            for (int read = 0; read < hits; read++)
            {
                if (EntityNumberOf(results[read]) != box.passEntityNum)
                {
                    results[write] = results[read];
                    write++;
                }
            }

            return write;
        }

        /// <summary>
        /// Created once as a hidden, never-saved trigger on the Ignore Raycast layer, parked far
        /// below the level. It is moved into the probe scene when one was given.
        /// </summary>
        private BoxCollider GetProbe(Vector3 halfExtents)
        {
            if (m_Probe == null)
            {
                GameObject probeObject =
                    new(k_ProbeName)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    layer = k_IgnoreRaycastLayer,
                };
                if (m_ProbeScene.IsValid())
                {
                    SceneManager.MoveGameObjectToScene(probeObject, m_ProbeScene);
                }
                probeObject.transform.position = s_ProbeParkPosition;
                m_Probe = probeObject.AddComponent<BoxCollider>();
                m_Probe.isTrigger = true;
            }

            // Resized on every call, since boxes of different sizes share the one probe.
            m_Probe.size = halfExtents * 2f;
            return m_Probe;
        }

        private static readonly Vector3 s_ProbeParkPosition =
            new(0f, -100000f, 0f);

        private void DestroyProbe()
        {
            if (m_Probe == null)
            {
                return;
            }

            GameObject probeObject = m_Probe.gameObject;
            // Cleared before destruction, so a second Dispose finds nothing to do.
            m_Probe = null;

            // Destroy is deferred and meant for play mode; outside play mode the object is removed
            // immediately.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(probeObject);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(probeObject);
            }
        }

        private int Sweep(
            in SweepBox box,
            Vector3 origin,
            Vector3 direction,
            float length)
        {
            return m_PhysicsScene.BoxCast(
                origin + box.centerOffset,
                box.halfExtents,
                direction,
                m_Hits,
                Quaternion.identity,
                length + k_CastMargin,
                box.layerMask,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Picks the hit that stops the box earliest, after pulling each hit back so the shrunk box
        /// plus its skin stays clear. Example: distance 2.0, normal (0,0,-1), direction (0,0,1) and
        /// skin 0.01 per axis give approach 1 and candidate 2.0 - (0.01 + 0.003175) = 1.986825.
        /// With length 4, the fraction is about 0.497. At 60 degrees to the normal, approach is
        /// 0.5, which doubles the pull-back.
        /// </summary>
        private void ApplyNearestHit(
            ref PmoveTrace trace,
            in SweepBox box,
            Vector3 origin,
            Vector3 direction,
            float length,
            int hitCount)
        {
            // Starting at length means only candidates before the trace end count. Hits found only
            // through k_CastMargin must therefore land inside the move after pull-back.
            float bestDistance = length;
            int bestIndex = -1;

            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = m_Hits[index];
                if (IsInitialOverlap(hit)
                    || EntityNumberOf(hit.collider) == box.passEntityNum)
                {
                    continue;
                }

                Vector3 normal = hit.normal;
                float approach = Mathf.Max(-Vector3.Dot(direction, normal), k_MinApproachCosine);
                float skinReduction = (box.skin.x * Mathf.Abs(normal.x)
                    + box.skin.y * Mathf.Abs(normal.y)
                    + box.skin.z * Mathf.Abs(normal.z));
                float candidate = hit.distance - ((skinReduction + k_SurfaceClipEpsilon) / approach);

                if (candidate < bestDistance)
                {
                    bestDistance = candidate;
                    bestIndex = index;
                }
            }

            if (bestIndex < 0)
            {
                return;
            }

            RaycastHit selectedHit = m_Hits[bestIndex];
            // A pull-back larger than the hit distance is clamped to 0, giving fraction 0 at the
            // origin.
            float distance = Mathf.Max(bestDistance, 0f);
            trace.fraction = distance / length;
            trace.endpos = origin + (direction * distance);
            trace.planeNormal = selectedHit.normal;
            trace.entityNum = EntityNumberOf(selectedHit.collider);
            trace.contents = ContentsOf(selectedHit.collider);
            trace.surfaceFlags = SurfaceFlagsAt(
                selectedHit.collider,
                selectedHit.point,
                selectedHit.normal);
        }

        /// <summary>
        /// A null blocker leaves entityNum as it was and contents untouched.
        /// </summary>
        private void MarkAllSolid(
            ref PmoveTrace trace,
            Vector3 start,
            Collider blocker)
        {
            trace.startsolid = true;
            trace.allsolid = true;
            trace.fraction = 0f;
            trace.endpos = start;

            if (blocker != null)
            {
                trace.entityNum = EntityNumberOf(blocker);
                trace.contents = ContentsOf(blocker);
            }
        }

        /// <summary>
        /// Bits 1 and 16 map to the BrushCollision layer and bit 256 to the Player layer; all other
        /// bits are ignored.
        /// </summary>
        private int LayerMaskFor(int contentMask)
        {
            int layerMask = 0;

            if ((contentMask & (1 | 16)) != 0)
            {
                layerMask |= m_BrushLayerMask;
            }

            if ((contentMask & 256) != 0)
            {
                layerMask |= m_PlayerLayerMask;
            }

            return layerMask;
        }

        /// <summary>
        /// Player-layer colliders report 256, and every other hit reports 1.
        /// </summary>
        private int ContentsOf(Collider collider)
        {
            return (1 << collider.gameObject.layer) == m_PlayerLayerMask ? 256 : 1;
        }

        /// <summary>
        /// SURF_SLICK test: a collider with a <c>SlickSurface</c> on itself or a
        /// parent is slick. For a BrushCollision collider, a short probe back
        /// along the normal also checks the supporting surface behind it.
        /// </summary>
        private int SurfaceFlagsAt(Collider collider, Vector3 point, Vector3 normal)
        {
            // A SlickSurface on the hit collider or any parent returns 0x4000 at once. Other
            // non-brush hits return 0.
            if (HasInParents<SlickSurface>(collider.transform))
            {
                return 0x4000;
            }

            if (collider.gameObject.layer != m_BrushLayer)
            {
                return 0;
            }

            // The ray starts 0.1 out along the normal and runs 0.2 back through the hit point.
            // This finds the surface behind a brush face on any layer the probe mask allows.
            if (!m_PhysicsScene.Raycast(
                    point + (normal * k_SurfaceProbeDistance),
                    -normal,
                    out RaycastHit supportingHit,
                    k_SurfaceProbeDistance * 2f,
                    m_SurfaceProbeMask,
                    QueryTriggerInteraction.Ignore)
                || !HasInParents<SlickSurface>(supportingHit.collider.transform))
            {
                return 0;
            }

            return 0x4000;
        }

        /// <summary>
        /// The nearest EntityNumberMarker found going up from the collider wins. A collider with
        /// none counts as the world, 1022.
        /// </summary>
        private static int EntityNumberOf(Collider collider)
        {
            for (Transform transform = collider.transform;
                 transform != null;
                 transform = transform.parent)
            {
                if (transform.TryGetComponent(out EntityNumberMarker marker))
                {
                    return marker.EntityNumber;
                }
            }

            return 1022; // ENTITYNUM_WORLD
        }

        private static bool HasInParents<T>(Transform transform) where T : Component
        {
            for (Transform current = transform;
                 current != null;
                 current = current.parent)
            {
                if (current.TryGetComponent(out T _))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws when the named layer is not defined in the project's layer settings.
        /// </summary>
        private static int RequireLayer(string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                throw new InvalidOperationException(
                    $"[{nameof(UnityPmoveWorld)}] Layer '{layerName}' fehlt in den Projekt-Einstellungen (Tags and Layers).");
            }

            return layer;
        }
    }
}
