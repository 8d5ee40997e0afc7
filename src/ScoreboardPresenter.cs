/*
 * Builds a score-sorted list of scoreboard entries from the spawned player characters, works out
 * the leader and the local player's rank from it, and lays those entries into a table under a row
 * budget per group. Collect must run first: it rebuilds the list, tracks how long each network id
 * has been present, and refreshes the rank properties that FormatStatus reads. Fill then reads the
 * same list, asks ScoreboardLayout for row counts, and spends them entry by entry in score order.
 * If the budget cuts the local player's row, Fill appends that row at the end. The first-seen
 * table persists across calls and drops ids that are no longer spawned.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Builds the scoreboard from the spawned player characters. Keyed by NetworkObjectId so
    /// minutes do not reset every time the board opens.
    /// </summary>
    internal sealed class ScoreboardPresenter
    {
        const float k_SecondsPerMinute = 60f;

        /// <summary>
        /// Kept sorted by score, highest first, by InsertSorted; it is cleared and rebuilt on each
        /// Collect.
        /// </summary>
        readonly List<ScoreboardEntry> m_Entries = new List<ScoreboardEntry>(32);
        /// <summary>
        /// Unscaled time at which each network object id was first collected. It survives between
        /// Collect calls so play time keeps counting, and ForgetDespawnedPlayers prunes it.
        /// </summary>
        readonly Dictionary<ulong, float> m_FirstSeenTime = new Dictionary<ulong, float>();
        /// <summary>
        /// Ids seen in the current Collect pass; any id in m_FirstSeenTime that is missing here
        /// counts as stale.
        /// </summary>
        readonly HashSet<ulong> m_SeenIds = new HashSet<ulong>();
        /// <summary>
        /// Removals are staged here because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        readonly List<ulong> m_StaleIds = new List<ulong>();

        internal int EntryCount => m_Entries.Count;

        // The local player's rank among the non-spectator entries, with its tied flag.
        internal bool HasLocalRank { get; private set; }
        internal int LocalRank { get; private set; }
        internal bool IsLocalTied { get; private set; }
        internal int LocalScore { get; private set; }

        internal bool HasLeader { get; private set; }
        internal string LeaderName { get; private set; }
        internal int LeaderScore { get; private set; }

        /// <summary>
        /// Re-collects the entries from the spawned player characters, sorted by score, and
        /// forgets the first-seen times of characters that are gone.
        /// </summary>
        internal void Collect(NetworkedCharacterState localState)
        {
            m_Entries.Clear();
            m_SeenIds.Clear();

            // Unscaled time keeps the minute count independent of Unity's time scale.
            float now = UnityEngine.Time.unscaledTime;
            IReadOnlyList<Game.Characters.Networked.NetworkedPlayerCharacter> players =
                Game.Characters.Networked.NetworkedPlayerCharacter.Spawned;

            for (int i = 0; i < players.Count; i++)
            {
                Game.Characters.Networked.NetworkedPlayerCharacter character = players[i];
                NetworkedCharacterState state = character.CharacterState;
                // Characters without state are skipped and not marked as seen. Their first-seen
                // time is then dropped, and it restarts from zero once state appears.
                if (state == null)
                {
                    continue;
                }

                ulong id = character.NetworkObjectId;
                m_SeenIds.Add(id);

                if (!m_FirstSeenTime.TryGetValue(id, out float firstSeen))
                {
                    firstSeen = now;
                    m_FirstSeenTime.Add(id, firstSeen);
                }

                // Whole minutes since first seen, truncated: 125 seconds gives 2, and a
                // character's first Collect gives 0.
                int minutes = (int)((now - firstSeen) / k_SecondsPerMinute);

                // An entry counts as local only if its state is the same object as localState, so
                // a null localState marks no entry as local.
                var entry = new ScoreboardEntry(
                    state.CharacterName, state.Kills, state.Ping, minutes,
                    (Jk2Team)state.TeamId,
                    state == localState, state.IsAlive);
                InsertSorted(in entry);
            }

            // Pruning and ranking both need the full set from this pass, so they run only after
            // the loop ends.
            ForgetDespawnedPlayers();
            UpdateRanks();
        }

        /// <summary>The team standing or the local player's place.</summary>
        internal string FormatStatus(bool isTeamGame, int redScore, int blueScore)
        {
            if (isTeamGame)
            {
                return PlayerHudText.FormatTeamStanding(redScore, blueScore);
            }

            if (!HasLocalRank)
            {
                return string.Empty;
            }

            // The player count passed here counts every collected entry, spectators included.
            return PlayerHudText.FormatPlace(LocalRank, IsLocalTied, m_Entries.Count, LocalScore);
        }

        /// <summary>
        /// Lays entries into the row budget from <see cref="ScoreboardLayout.Compute"/>. A local
        /// player who falls outside the budget is added after the other rows.
        /// </summary>
        internal void Fill(ScoreboardTableElement table, bool isTeamGame, int redScore, int blueScore,
            string redTitle, string blueTitle)
        {
            if (table == null)
            {
                return;
            }

            // Tied scores and free games both count as red leading; blue leads only with a
            // strictly higher score.
            bool isBlueLeading = isTeamGame && blueScore > redScore;
            int redCount = Count(Jk2Team.TEAM_RED);
            int blueCount = Count(Jk2Team.TEAM_BLUE);
            int spectatorCount = Count(Jk2Team.TEAM_SPECTATOR);
            // The budget is asked for by leader and trailer, not by colour, and every
            // non-spectator entry is passed as the free count.
            ScoreboardRowBudget rowBudget = ScoreboardLayout.Compute(
                isTeamGame, EntryCount,
                isBlueLeading ? blueCount : redCount, isBlueLeading ? redCount : blueCount,
                EntryCount - spectatorCount, spectatorCount);

            // This maps the budget back to colours: from here leadingTeamRows holds red's rows and
            // trailingTeamRows holds blue's. That is why the switch below draws red from the first
            // and blue from the second. When blue leads, blue gets the leader's budget.
            int leadingTeamRows = isBlueLeading
                ? rowBudget.trailingTeamRows
                : rowBudget.leadingTeamRows;
            int trailingTeamRows = isBlueLeading
                ? rowBudget.leadingTeamRows
                : rowBudget.trailingTeamRows;
            int freeRows = rowBudget.freeRows;
            int spectatorRows = rowBudget.spectatorRows;

            table.Begin(isTeamGame, isBlueLeading, rowBudget.isCompact);
            if (isTeamGame)
            {
                table.SetTeamHeading(ScoreboardSection.Red, redTitle, redScore);
                table.SetTeamHeading(ScoreboardSection.Blue, blueTitle, blueScore);
            }

            bool localShown = false;
            int firstTrimmedIndex = -1;

            for (int i = 0; i < m_Entries.Count; i++)
            {
                ScoreboardEntry entry = m_Entries[i];
                // firstTrimmedIndex ends as the local entry's index whether or not its row gets
                // added; -1 means there is no local entry.
                if (entry.isLocal)
                {
                    firstTrimmedIndex = i;
                }

                bool adds;
                switch (entry.team)
                {
                    case Jk2Team.TEAM_SPECTATOR:
                        adds = TakeRow(ref spectatorRows);
                        break;
                    // The red and blue cases apply only in team games. In a free game those
                    // entries fall through to the default and use the free rows.
                    case Jk2Team.TEAM_RED when isTeamGame:
                        adds = TakeRow(ref leadingTeamRows);
                        break;
                    case Jk2Team.TEAM_BLUE when isTeamGame:
                        adds = TakeRow(ref trailingTeamRows);
                        break;
                    default:
                        // In a team game a free-team entry never gets a row.
                        adds = !isTeamGame && TakeRow(ref freeRows);
                        break;
                }

                if (!adds)
                {
                    continue;
                }

                table.AddRow(SectionOf(entry.team, isTeamGame), in entry);
                localShown |= entry.isLocal;
            }

            // A local row cut by the budget is appended after all the others, beyond the budget.
            // The one exception is a free-team local player in a team game, which no section
            // shows.
            if (!localShown && firstTrimmedIndex >= 0)
            {
                ScoreboardEntry entry = m_Entries[firstTrimmedIndex];
                if (!isTeamGame || entry.team != Jk2Team.TEAM_FREE)
                {
                    table.AddRow(SectionOf(entry.team, isTeamGame), in entry);
                }
            }

            table.End();
        }

        void InsertSorted(in ScoreboardEntry entry)
        {
            int index = m_Entries.Count;
            // Walks back while the previous score is strictly lower, so an equal score lands after
            // the existing equals and ties keep their collection order. With scores 10, 5, 5,
            // inserting 7 stops at index 1.
            while (index > 0 && m_Entries[index - 1].score < entry.score)
            {
                index--;
            }
            m_Entries.Insert(index, entry);
        }

        void UpdateRanks()
        {
            HasLocalRank = false;
            HasLeader = false;
            LeaderName = string.Empty;
            LeaderScore = 0;
            LocalRank = 0;
            LocalScore = 0;
            IsLocalTied = false;

            // Spectators are skipped before this is set, so a local spectator never gets a rank.
            int localIndex = -1;
            for (int i = 0; i < m_Entries.Count; i++)
            {
                ScoreboardEntry entry = m_Entries[i];

                // Spectators count toward neither the leader nor the rank.
                if (entry.team == Jk2Team.TEAM_SPECTATOR)
                {
                    continue;
                }

                // Sorted descending, so the first eligible entry is the #1.
                if (!HasLeader)
                {
                    HasLeader = true;
                    LeaderName = entry.name;
                    LeaderScore = entry.score;
                }

                if (entry.isLocal)
                {
                    localIndex = i;
                }
            }

            if (localIndex < 0)
            {
                return;
            }

            HasLocalRank = true;
            LocalScore = m_Entries[localIndex].score;
            // Rank is one plus the number of non-spectators with a strictly higher score; equal
            // scores only set the tied flag. Scores 10, 7, 7 with the local player on one of the
            // 7s give rank 2, tied, shown as "Tied for 2nd".
            LocalRank = 1;
            for (int i = 0; i < m_Entries.Count; i++)
            {
                ScoreboardEntry entry = m_Entries[i];
                if (i == localIndex || entry.team == Jk2Team.TEAM_SPECTATOR)
                {
                    continue;
                }

                if (entry.score > LocalScore)
                {
                    LocalRank++;
                }
                else if (entry.score == LocalScore)
                {
                    IsLocalTied = true;
                }
            }
        }

        void ForgetDespawnedPlayers()
        {
            m_StaleIds.Clear();
            foreach (KeyValuePair<ulong, float> pair in m_FirstSeenTime)
            {
                if (!m_SeenIds.Contains(pair.Key))
                {
                    m_StaleIds.Add(pair.Key);
                }
            }
            for (int i = 0; i < m_StaleIds.Count; i++)
            {
                m_FirstSeenTime.Remove(m_StaleIds[i]);
            }
        }

        int Count(Jk2Team team)
        {
            int count = 0;
            for (int i = 0; i < m_Entries.Count; i++)
            {
                if (m_Entries[i].team == team)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Spends one row from a group's budget if any is left; at zero or below, the entry gets no
        /// row.
        /// </summary>
        static bool TakeRow(ref int remainingRows)
        {
            if (remainingRows <= 0)
            {
                return false;
            }

            remainingRows--;
            return true;
        }

        static ScoreboardSection SectionOf(Jk2Team team, bool isTeamGame)
        {
            if (team == Jk2Team.TEAM_SPECTATOR)
            {
                return ScoreboardSection.Spectators;
            }

            if (!isTeamGame)
            {
                return ScoreboardSection.Free;
            }

            // In a team game only blue maps to the blue section; every other non-spectator team,
            // the free team included, maps to red.
            return team == Jk2Team.TEAM_BLUE ? ScoreboardSection.Blue : ScoreboardSection.Red;
        }
    }
}
