/*
 * Chooses a spawn pose. Spots the telefrag predicate rejects are skipped, and up to 64 of the rest
 * are kept in arrays sorted by descending distance from avoidPoint. One spot is then picked at
 * random from the furthest half, and its origin is raised by k_SpawnLift along world up. The
 * arrays are instance fields and are reused on every call.
 */
using System;
using System.Collections.Generic;

using Synotia.JediArena.Runtime.DataManagement;

using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class SpawnPointSelector
    {
        private const int k_MaxListedSpots = 64;
        private const float k_SpawnLift = 0.2286f;

        /// <summary>
        /// The caller supplies the generator, so its seed decides which of the far spots is chosen.
        /// </summary>
        private readonly System.Random m_Random;
        private readonly float[] m_ListDist = new float[k_MaxListedSpots];
        private readonly SpawnPointData[] m_ListSpot = new SpawnPointData[k_MaxListedSpots];

        public SpawnPointSelector(System.Random random)
        {
            m_Random = random;
        }

        public bool SelectSpawnPoint(
            IReadOnlyList<SpawnPointData> spots,
            Vector3 avoidPoint,
            Func<Vector3, bool> spotWouldTelefrag,
            out Vector3 origin,
            out float yaw)
        {
            // Forwards to the furthest-spot selection with the same arguments.
            return SelectRandomFurthestSpawnPoint(spots, avoidPoint, spotWouldTelefrag, out origin, out yaw);
        }

        public bool SelectRandomFurthestSpawnPoint(
            IReadOnlyList<SpawnPointData> spots,
            Vector3 avoidPoint,
            Func<Vector3, bool> spotWouldTelefrag,
            out Vector3 origin,
            out float yaw)
        {
            var numSpots = 0;
            for (var i = 0; i < spots.Count; i++)
            {
                var spot = spots[i];
                var candidate = spot.ToVector3();
                if (spotWouldTelefrag(candidate))
                {
                    continue;
                }

                var delta = candidate - avoidPoint;
                var distance = delta.magnitude;
                var inserted = false;
                // Insertion sort in descending order: a spot goes in front of the first entry it
                // strictly exceeds, so ties land after existing entries. For example, [10, 5] plus
                // 7 becomes [10, 7, 5].
                for (var listIndex = 0; listIndex < numSpots; listIndex++)
                {
                    if (distance <= m_ListDist[listIndex])
                    {
                        continue;
                    }

                    // When the list is full, numSpots is cut to 63, so the shift drops the last
                    // (nearest) entry, and the increment below brings the count back to 64.
                    if (numSpots >= k_MaxListedSpots)
                    {
                        numSpots = k_MaxListedSpots - 1;
                    }

                    for (var j = numSpots; j > listIndex; j--)
                    {
                        m_ListDist[j] = m_ListDist[j - 1];
                        m_ListSpot[j] = m_ListSpot[j - 1];
                    }

                    m_ListDist[listIndex] = distance;
                    m_ListSpot[listIndex] = spot;
                    numSpots++;
                    inserted = true;
                    break;
                }

                // A spot no further than every listed spot is appended only while there is room;
                // once the list is full it is discarded.
                if (!inserted && numSpots < k_MaxListedSpots)
                {
                    m_ListDist[numSpots] = distance;
                    m_ListSpot[numSpots] = spot;
                    numSpots++;
                }
            }

            // If every spot would telefrag, spots[0] is used anyway. The method returns false only
            // when the input list is empty.
            if (numSpots == 0)
            {
                if (0 == spots.Count)
                {
                    origin = default;
                    yaw = 0f;
                    return false;
                }

                ToPose(spots[0], out origin, out yaw);
                return true;
            }

            // numSpots / 2 is integer division. With 5 spots the product lies in [0, 2), giving
            // index 0 or 1. With 1 spot the product is 0, so index 0 is used.
            var selection = (int)(m_Random.NextDouble() * (numSpots / 2));
            ToPose(m_ListSpot[selection], out origin, out yaw);
            return true;
        }

        private static void ToPose(
            SpawnPointData spot,
            out Vector3 origin,
            out float yaw)
        {
            origin = spot.ToVector3() + Vector3.up * k_SpawnLift;
            yaw = spot.yaw;
        }
    }
}
