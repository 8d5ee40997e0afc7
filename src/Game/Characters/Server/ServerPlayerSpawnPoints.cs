/*
 * Keeps the free and per-team player spawn points in a singleton that Awake registers. The lists
 * stay empty until SetSpawnPoints fills them. If no free points are given, the deathmatch list
 * falls back to the team one and team two points, and HasDeathmatchSpots is false.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.DataManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>Verwaltet spawnbare Spieler-Spawnpunkte je Modus.</summary>
    public class ServerPlayerSpawnPoints : MonoBehaviour
    {
        static ServerPlayerSpawnPoints s_Instance;

        readonly List<SpawnPointData> m_DeathmatchSpots = new List<SpawnPointData>();
        readonly List<SpawnPointData> m_TeamOneSpots = new List<SpawnPointData>();
        readonly List<SpawnPointData> m_TeamTwoSpots = new List<SpawnPointData>();
        bool m_HasDeathmatchSpots;

        public static ServerPlayerSpawnPoints Instance => s_Instance;
        public IReadOnlyList<SpawnPointData> DeathmatchSpots => m_DeathmatchSpots;
        public bool HasDeathmatchSpots => m_HasDeathmatchSpots;
        /// <summary>
        /// This counts the deathmatch list, so it includes the team points when the fallback
        /// applies.
        /// </summary>
        public int TotalCount => m_DeathmatchSpots.Count;

        void Awake()
        {
            // A later instance's Awake replaces the earlier reference.
            s_Instance = this;
        }

        void OnDestroy()
        {
            // The check stops a destroyed older instance from clearing a newer one.
            if (s_Instance == this)
                s_Instance = null;
        }

        /// <summary>
        /// Every value other than TeamId.TeamOne yields the team two list.
        /// </summary>
        public IReadOnlyList<SpawnPointData> GetTeamSpots(TeamId team)
        {
            return team == TeamId.TeamOne ? m_TeamOneSpots : m_TeamTwoSpots;
        }

        public void SetSpawnPoints(SpawnPointData[] freePoints, SpawnPointData[] teamOnePoints, SpawnPointData[] teamTwoPoints)
        {
            Fill(m_DeathmatchSpots, freePoints);
            Fill(m_TeamOneSpots, teamOnePoints);
            Fill(m_TeamTwoSpots, teamTwoPoints);

            // For example, with freePoints null and teams of 3 and 2, the flag is false and the
            // deathmatch list holds 5 points.
            m_HasDeathmatchSpots = m_DeathmatchSpots.Count > 0;
            if (!m_HasDeathmatchSpots)
            {
                m_DeathmatchSpots.AddRange(m_TeamOneSpots);
                m_DeathmatchSpots.AddRange(m_TeamTwoSpots);
            }

            // The Deathmatch figure is the length of the passed array, so it shows 0 even when the
            // fallback filled the list.
            Debug.Log( $"[ServerPlayerSpawnPoints] Spawnpunkte gesetzt: Deathmatch={freePoints?.Length ?? 0}, "
                + $"TeamOne={m_TeamOneSpots.Count}, TeamTwo={m_TeamTwoSpots.Count}" );
        }

        static void Fill(List<SpawnPointData> target, SpawnPointData[] points)
        {
            // Clearing first makes each call replace the previous points, and a null array leaves
            // the list empty.
            target.Clear();
            if (points != null)
                target.AddRange(points);
        }
    }
}
