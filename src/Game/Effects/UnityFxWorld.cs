/*
 * Answers effect queries against the live Unity scene. Points are converted between Quake and
 * Unity space, and traces and point-contents checks go through a lazily created UnityPmoveWorld.
 * It gives transforms integer entity numbers and maps sound paths to integer handles played
 * through SoundPlayer. World creation is tried once, and after it throws, traces report no hit and
 * points report not solid until Dispose clears the failure.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Live host world: PmoveTrace for FX_Trace / IsPointSolid, SoundPlayer for sounds.
    /// </summary>
    internal sealed class UnityFxWorld : IFxWorld, IDisposable
    {
        private const int k_MaskAll = 1023;
        private const int k_ContentsSolid = 1;

        private readonly SoundPlayer m_SoundPlayer;
        /// <summary>
        /// Index 0 holds a null placeholder, so every registered sound gets a handle of 1 or more
        /// and 0 can mean no sound.
        /// </summary>
        private readonly List<string> m_Sounds = new List<string> { null };
        /// <summary>
        /// Path lookup ignores case, so paths that differ only in case share one handle.
        /// </summary>
        private readonly Dictionary<string, int> m_SoundHandles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An entity number is an index into this list, and slots whose Transform was destroyed
        /// compare equal to null and get reused.
        /// </summary>
        private readonly List<Transform> m_Entities = new List<Transform>();
        private readonly Dictionary<Transform, int> m_EntityNumbers = new Dictionary<Transform, int>();

        private UnityPmoveWorld m_World;
        private bool m_HasWorldFailed;

        public UnityFxWorld(SoundPlayer soundPlayer)
        {
            m_SoundPlayer = soundPlayer;
        }

        public Vector3 WindVector { get { return Vector3.zero; } }

        /// <summary>
        /// A transform that is already bound keeps its number. Otherwise the first destroyed slot
        /// is reused, or a new slot is appended; for example, with slots [A, destroyed, C], binding
        /// D returns 1. Null gives -1.
        /// </summary>
        public int BindEntity(Transform entity)
        {
            if (entity == null)
                return -1;

            int entNum;
            if (m_EntityNumbers.TryGetValue(entity, out entNum))
                return entNum;

            int reservedNum = -1;
            for (int i = 0; i < m_Entities.Count; i++)
            {
                if (m_Entities[i] == null)
                {
                    reservedNum = i;
                    break;
                }
            }

            if (reservedNum < 0)
            {
                reservedNum = m_Entities.Count;
                m_Entities.Add(entity);
            }
            else
            {
                // Reusing a slot means its old transform is gone, so stale dictionary keys are
                // purged before the new one is recorded.
                PurgeDestroyedEntities();
                m_Entities[reservedNum] = entity;
            }

            m_EntityNumbers[entity] = reservedNum;
            return reservedNum;
        }

        public bool TryGetLerpOrigin(int entNum, out Vector3 origin)
        {
            origin = Vector3.zero;
            // Out-of-range numbers and destroyed transforms report false, with origin left at
            // zero.
            if (entNum < 0 || entNum >= m_Entities.Count)
                return false;

            Transform entity = m_Entities[entNum];
            if (entity == null)
                return false;

            origin = FxMath.ToQuakePoint(entity.position);
            return true;
        }

        public void Trace(out FxTrace trace, Vector3 start, bool useBounds, Vector3 mins, Vector3 maxs, Vector3 end)
        {
            // The defaults describe an unobstructed trace, with fraction 1 and the end reached,
            // and they are returned as-is when no collision world exists.
            trace = default(FxTrace);
            trace.fraction = 1f;
            trace.endpos = end;

            UnityPmoveWorld world = GetWorld();
            if (world == null)
                return;

            Vector3 boxMins = Vector3.zero;
            Vector3 boxMaxs = Vector3.zero;
            if (useBounds)
            {
                // The box is swapped and negated per axis and scaled by 0.0254 (one inch in
                // metres): Unity x spans -maxs.x to -mins.x, Unity y spans the Quake z range, and
                // Unity z spans -maxs.y to -mins.y.
                boxMins = new Vector3(-maxs.x, mins.z, -maxs.y) * 0.0254f;
                boxMaxs = new Vector3(-mins.x, maxs.z, -mins.y) * 0.0254f;
            }

            PmoveTrace result = world.Trace(FxMath.ToUnityPoint(start), boxMins, boxMaxs, FxMath.ToUnityPoint(end),
                k_MaskAll, k_ContentsSolid);

            // The end point and plane normal come back in Unity space and are converted back to
            // Quake space.
            trace.fraction = result.fraction;
            trace.endpos = FxMath.ToQuakePoint(result.endpos);
            trace.planeNormal = FxMath.ToQuakeDirection(result.planeNormal);
            trace.surfaceFlags = result.surfaceFlags;
            trace.startsolid = result.startsolid;
            trace.allsolid = result.allsolid;
        }

        public bool IsPointSolid(Vector3 point)
        {
            UnityPmoveWorld world = GetWorld();
            if (world == null)
                return false;

            int contents = world.PointContents(FxMath.ToUnityPoint(point), k_MaskAll);
            return (contents & k_ContentsSolid) != 0;
        }

        public bool IsPointNoDrop(Vector3 point)
        {
            // This world never reports a no-drop area.
            return false;
        }

        public int RegisterSound(string soundPath)
        {
            // Null or empty paths get handle 0, which PlaySound ignores.
            if (string.IsNullOrEmpty(soundPath))
                return 0;

            int soundHandle;
            if (m_SoundHandles.TryGetValue(soundPath, out soundHandle))
                return soundHandle;

            soundHandle = m_Sounds.Count;
            m_Sounds.Add(soundPath);
            m_SoundHandles[soundPath] = soundHandle;
            return soundHandle;
        }

        public void PlaySound(Vector3 origin, int soundHandle)
        {
            // Handle 0, handles never registered here and a missing SoundPlayer all play nothing.
            if (soundHandle <= 0 || soundHandle >= m_Sounds.Count || m_SoundPlayer == null)
                return;

            m_SoundPlayer.PlayAtPosition(m_Sounds[soundHandle], FxMath.ToUnityPoint(origin));
        }

        public void Dispose()
        {
            // After Dispose the next query builds the world again, which also retries a creation
            // that failed earlier.
            if (m_World != null)
                m_World.Dispose();
            m_World = null;
            m_HasWorldFailed = false;
        }

        private UnityPmoveWorld GetWorld()
        {
            // This returns the cached world, or null on every call after a failed creation until
            // Dispose.
            if (m_World != null || m_HasWorldFailed)
                return m_World;

            try
            {
                m_World = new UnityPmoveWorld();
            }
            catch (Exception ex)
            {
                m_HasWorldFailed = true;
                Debug.LogWarning("[UnityFxWorld] Collision world not available: " + ex.Message);
            }

            return m_World;
        }

        /// <summary>Removes destroyed transforms from the entity number lookup.</summary>
        private void PurgeDestroyedEntities()
        {
            // Destroyed Unity objects compare equal to null yet remain keys, so they are collected
            // first and removed after the loop, because a Dictionary can't be changed while it is
            // being enumerated.
            List<Transform> destroyed = null;
            foreach (KeyValuePair<Transform, int> pair in m_EntityNumbers)
            {
                if (pair.Key != null)
                    continue;

                if (destroyed == null)
                    destroyed = new List<Transform>();
                destroyed.Add(pair.Key);
            }

            if (destroyed == null)
                return;

            for (int i = 0; i < destroyed.Count; i++)
                m_EntityNumbers.Remove(destroyed[i]);
        }
    }
}
