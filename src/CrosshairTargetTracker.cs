using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    // Pure crosshair-target timeline: holds the last viewer-valid target and the interval over
    // which its name should read. Time is passed in so the client's clock stays authoritative.
    // Has no Unity dependency: the camera/trace half lives in CrosshairScanner.
    internal sealed class CrosshairTargetTracker
    {
        /// <summary>
        /// A name stays readable for 1000 ms after its stamp and fades during the last 200 ms.
        /// k_NoClient (-1) is the outward "none" and is distinct from the internal 1023.
        /// </summary>
        internal const int k_NameTimeMs = 1000;
        internal const int k_FadeTimeMs = 200;
        internal const int k_NoClient = -1;

        // ENTITYNUM_NONE (1023) means "no target", which also matches a blank live trace.
        internal int CrosshairClientNum => m_CrosshairClientNum;
        private int m_CrosshairClientNum = 1023;
        private int m_CrosshairClientTime;

        internal void Reset()
        {
            m_CrosshairClientNum = 1023;
            m_CrosshairClientTime = 0;
        }

        /// <summary>
        /// Ids below 32 are clients. A mind-tricked client clears the held target only if it is
        /// that same client; otherwise the previous target and stamp are kept. Every other trace,
        /// blank ones included, replaces the target and restamps it.
        /// </summary>
        internal void Scan(int traceEntityNum, bool isMindTricked, int time)
        {
            // Mind tricks aim at another character's illusion until the viewer's wall is broken.
            if (traceEntityNum < 32 && isMindTricked)
            {
                if (m_CrosshairClientNum == traceEntityNum)
                    Reset();
                return;
            }

            m_CrosshairClientNum = traceEntityNum;
            m_CrosshairClientTime = time;
        }

        // 0 once the linger interval elapses, 1 while the name should draw at full weight.
        internal float GetNameFade(int time)
        {
            // A stamp of 0 means never scanned, so callers must pass times of at least 1.
            if (m_CrosshairClientTime == 0)
                return 0.0f;

            int delta = time - m_CrosshairClientTime;
            if (delta >= k_NameTimeMs)
                return 0.0f;

            // Example: delta 700 leaves 300, giving 1.0; delta 900 leaves 100, giving 0.5; delta
            // 1000 or more gives 0. A time before the stamp also yields 1.0.
            int remaining = k_NameTimeMs - delta;
            return remaining >= k_FadeTimeMs ? 1.0f : remaining / 200.0f;
        }

        internal int GetNameClient(int time)
        {
            // Non-client entities never get a name, even with a fresh stamp.
            return m_CrosshairClientNum >= 0 && m_CrosshairClientNum < 32 && GetNameFade(time) > 0.0f
                ? m_CrosshairClientNum
                : k_NoClient;
        }

        // Hierarchy: untargetable beats team, which beats plain hostile.
        internal static CrosshairNameColor GetNameColor(bool isTeamGame, Jk2Team targetTeam,
            bool isViewerDueling, int viewerDuelIndex, int targetClient, bool isTargetDueling)
        {
            if (IsUntargetable(isViewerDueling, viewerDuelIndex, targetClient, isTargetDueling))
                return CrosshairNameColor.Untargetable;

            if (!isTeamGame)
                return CrosshairNameColor.Hostile;

            // Any team other than red, free and spectator included, maps to BlueTeam.
            return targetTeam == Jk2Team.TEAM_RED ? CrosshairNameColor.RedTeam : CrosshairNameColor.BlueTeam;
        }

        // The tint reads the trace directly (untracked, so instant) and only ever splits
        // allies from hostiles. It never draws for a viewer with no playing id, so a
        // following spectator gets neither tint nor names.
        internal static CrosshairTargetKind GetTargetKind(bool isTeamGame, Jk2Team viewerTeam, Jk2Team targetTeam,
            bool isViewerDueling, int viewerDuelIndex, int targetClient, bool isTargetDueling)
        {
            if (IsUntargetable(isViewerDueling, viewerDuelIndex, targetClient, isTargetDueling))
                return CrosshairTargetKind.Untargetable;

            return isTeamGame && viewerTeam == targetTeam
                ? CrosshairTargetKind.Ally
                : CrosshairTargetKind.Hostile;
        }

        // A dueler can only target the opponent of their own duel; a duelist is opaque otherwise.
        private static bool IsUntargetable(bool isViewerDueling, int viewerDuelIndex, int targetClient, bool isTargetDueling)
        {
            return isViewerDueling ? targetClient != viewerDuelIndex : isTargetDueling;
        }
    }
}
