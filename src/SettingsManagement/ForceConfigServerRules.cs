using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Serverregeln fuer die ForceConfig des Optionsmenues: Bedienbarkeit nach Spieltyp und
    /// forcePowerDisable, Force-Team nach Spielerteam und Uebernahme von Rang und freier
    /// Lichtschwertwahl in die Konfiguration.
    /// </summary>
    public static class ForceConfigServerRules
    {
        #region Members

        /// <summary>
        /// Kein Force-Team.
        /// </summary>
        public const int k_NoForceTeam = 0;

        #endregion

        #region Public methods

        /// <summary>
        /// Bedienbarkeit der ForceConfig aus dem Spieltyp und dem forcePowerDisable des Servers.
        /// </summary>
        public static ForceConfigAvailability GetAvailability(Jk2Gametype gametype,
                                                              int forcePowerDisable)
        {
            // Holocron and Jedi Master take precedence: forcePowerDisable is not looked at for
            // these game types.
            if (gametype == Jk2Gametype.GT_HOLOCRON)
            {
                return ForceConfigAvailability.Holocron;
            }
            if (gametype == Jk2Gametype.GT_JEDIMASTER)
            {
                return ForceConfigAvailability.JediMaster;
            }
            // Any nonzero value disables, including negative ones.
            return forcePowerDisable == 0
                ? ForceConfigAvailability.Available
                : ForceConfigAvailability.Disabled;
        }

        /// <summary>
        /// Force-Team aus der Team-Regel des Servers und dem Spielerteam: Rot 2, Blau 1,
        /// sonst k_NoForceTeam.
        /// </summary>
        public static int ForceTeam(bool isForceBasedTeams, Jk2Team team)
        {
            // Without force-based teams, the player's team is ignored.
            if (!isForceBasedTeams)
            {
                return k_NoForceTeam;
            }
            switch (team)
            {
                case Jk2Team.TEAM_RED:
                    return 2;
                case Jk2Team.TEAM_BLUE:
                    return 1;
                // Every team other than red or blue, such as spectators or free players, gets no
                // force team.
                default:
                    return k_NoForceTeam;
            }
        }

        /// <summary>
        /// Uebernimmt die Serverregeln in die Konfiguration: freie Lichtschwertwahl und
        /// Rangwechsel auf den maximalen Rang des Servers.
        /// </summary>
        /// <param name="configuration">Konfiguration, nicht null.</param>
        /// <param name="maxForceRank">Maximaler Kraft-Rang des Servers; Werte bis 0 werden zu 6.</param>
        /// <param name="isFreeSaber">Serverregel freie Lichtschwertwahl.</param>
        /// <param name="gametype">Spieltyp.</param>
        /// <param name="forceTeam">Force-Team, siehe k_NoForceTeam.</param>
        /// <returns>Ergebnis von ForceConfiguration.RankChange.</returns>
        public static bool Apply(ForceConfiguration configuration, int maxForceRank, bool isFreeSaber,
                                 Jk2Gametype gametype, int forceTeam)
        {
            if (configuration == null)
            {
                throw new System.ArgumentNullException(nameof(configuration));
            }
            // FreeSaber is always written, even when RankChange returns false.
            configuration.FreeSaber = isFreeSaber;
            // Fehlende oder ungueltige Werte fallen auf den hoechsten Rang zurueck.
            int maxRank = maxForceRank > 0 ? maxForceRank : 6;
            // For example, maxForceRank 0 or -3 yields rank 6, while 4 stays 4.
            return configuration.RankChange(maxRank, gametype, forceTeam);
        }

        #endregion
    }
}
