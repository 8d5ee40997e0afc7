namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The server-vote HUD line: time left, the vote string and the yes/no counts.
    /// </summary>
    internal static class VoteHudText
    {
        internal const string k_MenuHint = "or press ESC then click vote.";
        private const string k_Yes = "Yes";
        private const string k_No = "No";
        private const int k_MillisecondsPerSecond = 1000;
        private const int k_VoteTimeMs = 30000;

        /// <summary>Whole seconds left of the 30-second vote, floored at 0.</summary>
        internal static int GetSecondsRemaining(int levelTime, int voteTime)
        {
            // Integer division truncates. At levelTime - voteTime = 12500 ms, (30000 - 12500) /
            // 1000 = 17. After 30 s the result goes negative, so it is floored at 0.
            int remaining = (k_VoteTimeMs - (levelTime - voteTime)) / k_MillisecondsPerSecond;
            return remaining < 0 ? 0 : remaining;
        }

        /// <summary>The vote line: seconds left, the vote string, and the yes and no counts.</summary>
        internal static string Format(int secondsRemaining, string voteString, int voteYes, int voteNo)
        {
            // For example, Format(17, "map x", 3, 1) gives "VOTE(17):map x Yes:3 No:1".
            return string.Format("VOTE({0}):{1} " + k_Yes + ":{2} " + k_No + ":{3}",
                secondsRemaining, voteString, voteYes, voteNo);
        }
    }
}
