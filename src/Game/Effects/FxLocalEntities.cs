#nullable enable

using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Pool of transient world models that fly through the world under gravity.
    /// Callers queue new entries with ThrowChunk; the system calls
    /// AddLocalEntities once per frame to advance fragments, fade them out, and
    /// submit models to the renderer.
    /// </summary>
    public sealed class FxLocalEntities
    {
        /// <summary>
        /// This is the ring size. The 513th throw reuses the oldest slot even if that fragment is
        /// still flying.
        /// </summary>
        public const int MAX_LOCAL_ENTITIES = 512;
        public const int SINK_TIME = 1000;

        /// <summary>
        /// A bounce off an upward-facing surface that leaves less upward speed than this (units/s)
        /// stops the fragment.
        /// </summary>
        private const float k_StopSpeed = 40f;

        // Base of the renderer instance ids handed out to fragments (counting down).
        private const int k_InstanceIdBase = -1;

        private readonly FxSystem m_System;

        private int m_NextEntity;

        /// <summary>Number of slots currently holding an active fragment.</summary>
        public int ActiveCount { get; private set; }

        private readonly LocalEntity[] m_Entities = new LocalEntity[MAX_LOCAL_ENTITIES];

        /// <summary>
        /// All slots are created up front, so throwing never allocates.
        /// </summary>
        internal FxLocalEntities(FxSystem system)
        {
            m_System = system;
            for (int i = 0; i < MAX_LOCAL_ENTITIES; i++)
            {
                m_Entities[i] = new LocalEntity();
            }
        }

        /// <summary>
        /// Queues a new thrown chunk. Randomizes the lifetime between 5 and 8
        /// seconds at 1000 ms per second.
        /// </summary>
        public void ThrowChunk(Vector3 origin, Vector3 velocity, int hModel, int optionalSound, int startalpha)
        {
            // The slot may still be active. Every field is overwritten below, so no state from the
            // previous fragment survives.
            LocalEntity le = AllocLocalEntity();
            int now = m_System.Time;

            le.StartTime = now;
            // With random() returning 0.5, the lifetime is 5000 + 1500 = 6500 ms.
            le.EndTime = le.StartTime + 5000 + (int)(m_System.Random.random() * 3000f);

            le.Origin = origin;
            le.Axis0 = new Vector3(1f, 0f, 0f);
            le.Axis1 = new Vector3(0f, 1f, 0f);
            le.Axis2 = new Vector3(0f, 0f, 1f);
            le.Model = hModel;

            le.IsStationary = false;
            le.PosBase = origin;
            le.PosDelta = velocity;
            le.PosTime = now;

            // Angles run through the same EvaluateTrajectory as position. The velocity becomes the
            // spin rate in degrees/s, and the z angle also takes the gravity term.
            le.AnglesBase = new Vector3(20f, 180f, 20f);
            le.AnglesDelta = velocity;
            le.AnglesTime = now;

            le.BounceFactor = 0.3f;
            le.BounceSound = optionalSound;

            le.ForceAlpha = startalpha;
            // A start alpha of 0 means fully opaque.
            le.Alpha = startalpha != 0 ? (byte)startalpha : (byte)255;
        }

        /// <summary>
        /// Frees fragments past EndTime, advances unconstrained ones along their
        /// trajectories under gravity, and submits every remaining fragment's
        /// model to the renderer.
        /// </summary>
        public void AddLocalEntities(bool isAdvancing)
        {
            if (ActiveCount == 0)
            {
                return;
            }

            for (int i = 0; i < MAX_LOCAL_ENTITIES; i++)
            {
                LocalEntity le = m_Entities[i];
                if (!le.IsActive)
                {
                    continue;
                }

                // Expiry is checked first, so a fragment is never advanced or drawn past EndTime.
                // The check runs even when not advancing.
                if (m_System.Time >= le.EndTime)
                {
                    FreeLocalEntity(le);
                    continue;
                }

                // When not advancing, fragments are still drawn at their last position.
                if (isAdvancing && !AddFragment(le))
                {
                    FreeLocalEntity(le);
                    continue;
                }

                m_System.Renderer.AddModel(k_InstanceIdBase - i, le.Model, le.Origin, le.Axis0, le.Axis1, le.Axis2,
                    new Color32(255, 255, 255, le.Alpha));
            }
        }

        /// <summary>Frees every outstanding fragment.</summary>
        public void Clear()
        {
            for (int i = 0; i < MAX_LOCAL_ENTITIES; i++)
            {
                m_Entities[i].IsActive = false;
            }
            ActiveCount = 0;
        }

        /// <summary>
        /// Applies gravity (800 units/s squared) to the time elapsed since trTime.
        /// </summary>
        public static Vector3 EvaluateTrajectory(Vector3 trBase, Vector3 trDelta, int trTime, int atTime)
        {
            // After 500 ms the fragment drops 0.5 * 800 * 0.25 = 100 units below the straight
            // line.
            float seconds = (atTime - trTime) * 0.001f;
            Vector3 origin = trBase + seconds * trDelta;
            origin.z -= 0.5f * 800f * seconds * seconds;
            return origin;
        }

        /// <summary>
        /// The velocity vector directly, with gravity (800 units/s squared)
        /// subtracted from z.
        /// </summary>
        public static Vector3 EvaluateTrajectoryDelta(Vector3 trDelta, int trTime, int atTime)
        {
            // After 500 ms, the z velocity is 400 units/s lower than trDelta.z.
            float seconds = (atTime - trTime) * 0.001f;
            Vector3 velocity = trDelta;
            velocity.z -= 800f * seconds;
            return velocity;
        }

        // Advances an unconstrained fragment along its trajectories under
        // gravity. Returns false once the fragment has entered a no-drop volume.
        private bool AddFragment(LocalEntity le)
        {
            int now = m_System.Time;

            if (le.IsStationary)
            {
                // Fade happens only in the last 2000 ms; with 500 ms left, alpha is 0.25 * 255 =
                // 63. Alpha is floored at 1 and never raised above its current nonzero value.
                if (le.EndTime - now < 2000)
                {
                    int sinkAlpha = Mathf.Clamp((int)(((le.EndTime - now) / 2000f) * 255f), 1, 255);
                    if (le.Alpha != 0 && sinkAlpha > le.Alpha)
                    {
                        sinkAlpha = le.Alpha;
                    }
                    le.Alpha = (byte)sinkAlpha;
                }

                return true;
            }

            // calculate new origin
            Vector3 possOrigin = EvaluateTrajectory(le.PosBase, le.PosDelta, le.PosTime, now);

            // trace a line from previous origin to new origin.
            m_System.World.Trace(out FxTrace prophase_trace, le.Origin, false, Vector3.zero, Vector3.zero, possOrigin);

            // unless prophased trace gets to its endpos, reflect velocity and
            // calculate new origin.
            if (prophase_trace.fraction == 1f)
            {
                le.Origin = possOrigin;

                // calculate new angles
                FxMath.AnglesToAxis(EvaluateTrajectory(le.AnglesBase, le.AnglesDelta, le.AnglesTime, now),
                    out le.Axis0, out le.Axis1, out le.Axis2);

                return true;
            }

            // if it hit a nodrop volume, disappear
            if (m_System.World.IsPointNoDrop(prophase_trace.endpos))
            {
                // The caller frees the slot when this returns false.
                return false;
            }

            // When the trace starts in solid there is no sound and no reflection, so the fragment
            // keeps its trajectory.
            if (!prophase_trace.startsolid)
            {
                if (le.BounceSound != 0)
                {
                    // The sound plays at the impact point.
                    m_System.World.PlaySound(prophase_trace.endpos, le.BounceSound);
                }

                // calculate new velocity
                ReflectVelocity(le, prophase_trace);
            }

            return true;
        }

        // Reflects le's velocity off the traced plane.
        private void ReflectVelocity(LocalEntity le, FxTrace trace)
        {
            int now = m_System.Time;

            int frameInterval = m_System.FrameTime;
            int frameStart = now - frameInterval;
            // This interpolates the hit within the last frame: now 10000, frame 50 and fraction
            // 0.4 give 9970.
            int impactTime = (int)(frameStart + frameInterval * trace.fraction);

            Vector3 velocity = EvaluateTrajectoryDelta(le.PosDelta, le.PosTime, impactTime);

            float wallSpeed = Vector3.Dot(velocity, trace.planeNormal);
            // This is the mirror reflection v - 2(v.n)n. The bounce factor of 0.3 then keeps 30%
            // of the speed.
            le.PosDelta = velocity + (-2f * wallSpeed * trace.planeNormal);
            le.PosDelta *= le.BounceFactor;

            // The new trajectory starts at the impact point but is timed from now, not impactTime.
            le.PosBase = trace.endpos;
            le.PosTime = now;

            // Stop if too slow under gravity (on a floor), or always if in solid.
            if (trace.allsolid || (trace.planeNormal.z > 0f &&
                (le.PosDelta.z < k_StopSpeed || le.PosDelta.z < -frameInterval * le.PosDelta.z)))
            {
                le.IsStationary = true;
            }
        }

        // Recycles the next ring-buffer slot.
        private LocalEntity AllocLocalEntity()
        {
            // Round robin. Reusing an active slot leaves ActiveCount unchanged, so the count
            // always equals the number of active slots.
            LocalEntity le = m_Entities[m_NextEntity];
            m_NextEntity = (m_NextEntity + 1) % MAX_LOCAL_ENTITIES;

            if (!le.IsActive)
            {
                le.IsActive = true;
                ActiveCount++;
            }

            return le;
        }

        private void FreeLocalEntity(LocalEntity le)
        {
            // Callers only pass active slots. Freeing an inactive one would make ActiveCount
            // drift.
            le.IsActive = false;
            ActiveCount--;
        }

        private sealed class LocalEntity
        {
            public bool IsActive;

            // Timers
            public int StartTime;
            public int EndTime;

            // Positional
            public Vector3 Origin;
            public Vector3 Axis0 = new Vector3(1f, 0f, 0f);
            public Vector3 Axis1 = new Vector3(0f, 1f, 0f);
            public Vector3 Axis2 = new Vector3(0f, 0f, 1f);

            // Polymorph
            public int Model;

            // Gravity constrained
            public bool IsStationary;

            public int PosTime;
            public Vector3 PosBase;
            public Vector3 PosDelta;

            public int AnglesTime;
            public Vector3 AnglesBase;
            public Vector3 AnglesDelta;

            public float BounceFactor;
            public int BounceSound;

            // Graphical
            public int ForceAlpha;
            public byte Alpha;
        }
    }
}
