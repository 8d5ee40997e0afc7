/*
 * Shows the replicated vote countdown as a HUD banner. Refresh reads the level snapshot: without
 * an active vote it hides the banner, otherwise it stores the vote time, yes and no counts and
 * display string, then calls Tick. Tick, called every frame, works out the whole seconds left and
 * redraws only when that number changes.
 */
using Synotia.JediArena.Runtime.Game.Networked;

namespace Synotia.JediArena.Runtime
{
    // Adapts the replicated JK2 vote countdown into a small HUD banner.
    internal sealed class HudVotePresenter
    {
        private const int k_NoSeconds = -1;

        private readonly MatchView m_View;
        private readonly NetworkedGameState m_GameState;

        private int m_VoteTime;
        private int m_VoteYes;
        private int m_VoteNo;
        private bool m_IsVoting;

        internal bool IsVoting => m_IsVoting;
        private string m_VoteString = string.Empty;
        /// <summary>
        /// Refresh resets this, so the next Tick redraws unless GetSecondsRemaining itself returns
        /// -1.
        /// </summary>
        private int m_ShownSeconds = k_NoSeconds;

        internal HudVotePresenter(MatchView view, NetworkedGameState gameState)
        {
            m_View = view;
            m_GameState = gameState;
        }

        internal void Refresh()
        {
            MatchLevelSnapshot level = m_GameState.Level;
            m_IsVoting = level.IsVoting;
            // Reset on every Refresh, so new counts or text are drawn even when the seconds left
            // are unchanged.
            m_ShownSeconds = k_NoSeconds;
            if (!m_IsVoting)
            {
                m_View.Vote.Hide();
                return;
            }

            m_VoteTime = level.voteTime;
            m_VoteYes = level.voteYes;
            m_VoteNo = level.voteNo;
            m_VoteString = m_GameState.VoteDisplayString;
            Tick();
        }

        internal void Tick()
        {
            if (!m_IsVoting) return;

            int seconds = VoteHudText.GetSecondsRemaining(m_GameState.LevelTime, m_VoteTime);
            // Skips the redraw while the whole-second value stays the same, so the banner is
            // rebuilt at most once per second change.
            if (seconds == m_ShownSeconds) return;

            m_ShownSeconds = seconds;
            m_View.Vote.Show(VoteHudText.Format(seconds, m_VoteString, m_VoteYes, m_VoteNo),
                "or press ESC then click vote.");
        }
    }
}
