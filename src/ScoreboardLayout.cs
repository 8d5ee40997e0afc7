namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// How many rows each group of the scoreboard gets, as a pure function of counts.
    /// </summary>
    internal readonly struct ScoreboardRowBudget
    {
        public readonly bool isCompact;
        public readonly int leadingTeamRows;
        public readonly int trailingTeamRows;
        public readonly int freeRows;
        public readonly int spectatorRows;

        public ScoreboardRowBudget(bool isCompact, int leadingTeamRows, int trailingTeamRows,
            int freeRows, int spectatorRows)
        {
            this.isCompact = isCompact;
            this.leadingTeamRows = leadingTeamRows;
            this.trailingTeamRows = trailingTeamRows;
            this.freeRows = freeRows;
            this.spectatorRows = spectatorRows;
        }
    }

    internal static class ScoreboardLayout
    {
        internal const int k_MaxClientsNormal = 12;
        internal const int k_MaxClientsInterleaved = 19;
        private const int k_LeadingTeamMinimum = 10;

        /// <summary>
        /// 12 rows, or 19 compact rows once there are more scores than that. Free games fill
        /// free rows first and give spectators what is left; team games give the leading team
        /// at least 10 rows when both teams do not fit, the trailing team the rest, and spectators
        /// what the teams leave.
        /// </summary>
        internal static ScoreboardRowBudget Compute(bool isTeamGame, int numScores, int leadingTeamCount,
            int trailingTeamCount, int freeCount, int spectatorCount)
        {
            // Compact mode starts at 13 scores, whatever mix of teams and spectators they come
            // from.
            bool isCompact = numScores > k_MaxClientsNormal;
            int maxClients = isCompact ? k_MaxClientsInterleaved : k_MaxClientsNormal;

            if (!isTeamGame)
            {
                // Players are placed first and spectators only fill what remains. For example, 10
                // players and 5 spectators give 10 and 2 rows.
                int freeRows = Min(freeCount, maxClients);
                int spectatorRows = Min(spectatorCount, maxClients - freeRows);
                return new ScoreboardRowBudget(isCompact, 0, 0, freeRows, spectatorRows);
            }

            int leadingRows = Min(leadingTeamCount, maxClients);
            int trailingRows = Min(trailingTeamCount, maxClients);
            // The leading team gives up rows only when it has more than 10 and both teams do not
            // fit. It never drops below 10. Example with 19 rows: 15 leading and 8 trailing gives
            // 15-8=7, which is raised to 10. The trailing team then gets 9 rows but only uses 8.
            if (leadingRows > k_LeadingTeamMinimum && leadingRows + trailingRows > maxClients)
            {
                leadingRows -= trailingRows;
                if (leadingRows < k_LeadingTeamMinimum)
                {
                    leadingRows = k_LeadingTeamMinimum;
                }
            }

            // Whatever the leading team does not use goes to the trailing team, even when that is
            // more than the trailing team has. The Min calls below cut both values down to the
            // real counts.
            trailingRows = maxClients - leadingRows;
            leadingRows = Min(leadingTeamCount, leadingRows);
            trailingRows = Min(trailingTeamCount, trailingRows);
            return new ScoreboardRowBudget(isCompact, leadingRows, trailingRows, 0,
                Min(spectatorCount, maxClients - leadingRows - trailingRows));
        }

        static int Min(int left, int right)
        {
            return left >= right ? right : left;
        }
    }
}
