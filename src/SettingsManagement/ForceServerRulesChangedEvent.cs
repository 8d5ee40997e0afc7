namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Meldung: die Serverregeln fuer die ForceConfig haben sich geaendert (Team-Modus,
    /// maximaler Kraft-Rang, freie Lichtschwertwahl, Force-Team).
    /// </summary>
    internal class ForceServerRulesChangedEvent : AppEvent
    {
        #region Members

        /// <summary>
        /// Team-Modus aktiv.
        /// </summary>
        public bool isTeamGame;

        /// <summary>
        /// Maximaler Kraft-Rang des Servers.
        /// </summary>
        public int maxForceRank;

        /// <summary>
        /// Serverregel freie Lichtschwertwahl.
        /// </summary>
        public bool isFreeSaber;

        /// <summary>
        /// Force-Team des Spielers, siehe ForceConfigServerRules.ForceTeam;
        /// ForceConfigServerRules.k_NoForceTeam ohne Team.
        /// </summary>
        public int forceTeam;

        /// <summary>
        /// Ob die ForceConfig lokal bearbeitet werden darf.
        /// </summary>
        public bool isConfigurable;

        #endregion

        #region Constructors

        /// <summary>
        /// Editing is allowed unless a sender turns it off; the other fields start at false/0,
        /// where forceTeam 0 means k_NoForceTeam and maxForceRank 0 becomes rank 6 in
        /// ForceConfigServerRules.Apply.
        /// </summary>
        public ForceServerRulesChangedEvent()
        {
            isConfigurable = true;
        }

        #endregion
    }
}
