/*
 * Keeps the flag-status panel in step with the networked red and blue flag values, and turns two
 * temporary entity events into team audio and kill-feed text. The constructor subscribes to both
 * flag values, and to the combat world's events when one is given. Dispose removes exactly those
 * handlers, so without it the handlers keep firing. Refresh records the local team, then shows the
 * panel only in the two flag game types. Flag changes rerun Refresh with the last team it
 * recorded.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Drives the flag-status panel in Capture the Flag and Capture the Ysalamiri, and reacts to
    /// the <c>EV_GLOBAL_TEAM_SOUND</c> and <c>EV_CTFMESSAGE</c> entity events: the first plays the
    /// team sound, the second prints the message to the kill feed.
    /// </summary>
    internal sealed class TeamGamePresenter : System.IDisposable
    {
        readonly MatchView m_View;
        readonly NetworkedGameState m_GameState;
        readonly NetworkedCombatWorld m_CombatWorld;
        /// <summary>
        /// Last team passed to Refresh, reused by the flag-change callbacks; until Refresh runs it
        /// holds the enum's default value.
        /// </summary>
        Jk2Team m_LocalTeam;

        internal TeamGamePresenter(MatchView view, NetworkedGameState gameState,
            NetworkedCombatWorld combatWorld)
        {
            m_View = view;
            m_GameState = gameState;
            m_CombatWorld = combatWorld;
            // The game state must be non-null here. The combat world may be null, and then no
            // entity events are handled.
            m_GameState.redFlagStatus.OnValueChanged += OnFlagStatusChanged;
            m_GameState.blueFlagStatus.OnValueChanged += OnFlagStatusChanged;
            if (m_CombatWorld != null)
            {
                m_CombatWorld.OnTempEntityEvent += OnTempEntityEvent;
            }
        }

        public void Dispose()
        {
            m_GameState.redFlagStatus.OnValueChanged -= OnFlagStatusChanged;
            m_GameState.blueFlagStatus.OnValueChanged -= OnFlagStatusChanged;
            if (m_CombatWorld != null)
            {
                m_CombatWorld.OnTempEntityEvent -= OnTempEntityEvent;
            }
        }

        internal void Refresh(Jk2Team localTeam)
        {
            // Stored before the bound check, so a later flag change redraws with this team even if
            // the view was not bound yet.
            m_LocalTeam = localTeam;
            if (!m_View.IsBound)
            {
                return;
            }

            Jk2Gametype gametype = m_GameState.ActiveJk2Gametype;
            bool shown = gametype == Jk2Gametype.GT_CTF || gametype == Jk2Gametype.GT_CTY;

            HudFlagStatusElement element = m_View.FlagStatus;
            element.SetVisible(shown);
            if (!shown)
            {
                return;
            }

            // The network values are bytes cast to FlagStatus. Both flags and the local team go to
            // each TeamGameText query.
            var red = (FlagStatus)m_GameState.redFlagStatus.Value;
            var blue = (FlagStatus)m_GameState.blueFlagStatus.Value;
            element.SetIcons(
                TeamGameText.GetTheirFlagIcon(localTeam, gametype == Jk2Gametype.GT_CTY),
                TeamGameText.GetOurFlagTakenIcon(localTeam));
            element.SetState(
                TeamGameText.YourTeamHasFlag(localTeam, red, blue),
                TeamGameText.OtherTeamHasFlag(localTeam, red, blue));
        }

        /// <summary>
        /// The changed values are ignored because Refresh rereads both flags.
        /// </summary>
        void OnFlagStatusChanged(byte previousValue, byte newValue)
        {
            Refresh(m_LocalTeam);
        }

        void OnTempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int parameter)
        {
            switch (entityEvent)
            {
                case EntityEvent.EV_GLOBAL_TEAM_SOUND:
                    PlayTeamSound((GlobalTeamSound)parameter);
                    break;
                case EntityEvent.EV_CTFMESSAGE:
                    PrintCtfMessage(parameter);
                    break;
            }
        }

        void PlayTeamSound(GlobalTeamSound sound)
        {
            bool ysalamiri = m_GameState.ActiveJk2Gametype == Jk2Gametype.GT_CTY;
            string clip = TeamGameText.GetTeamSound(sound, ysalamiri);
            // A null clip plays nothing. A missing SoundPlayer service is also tolerated by the
            // null-conditional call below.
            if (clip == null)
            {
                return;
            }

            SoundManagement.SoundPlayer player =
                ApplicationLifecycle.ServiceLocator.Get<SoundManagement.SoundPlayer>();
            player?.PlayLocal(clip, SoundManagement.SoundChannel.LocalSound);
        }

        void PrintCtfMessage(int parameter)
        {
            // The int parameter packs an entity number, a team and a message kind. A -1 entity
            // number or team means absent, and a null is passed on in its place.
            CtfMessageEvent.Unpack(parameter, out int entityNumber, out int team, out CtfMessage message);

            string player = entityNumber != -1
                ? FindPlayerName(entityNumber) : null;
            string teamName = team != -1
                ? TeamGameText.TeamName(team) : null;

            string text = TeamGameText.FormatCtfMessage(message, player, teamName);
            // Empty text is dropped, and any message that arrives while the view is unbound is not
            // shown.
            if (text.Length > 0 && m_View.IsBound)
            {
                m_View.KillFeed.Add(text);
            }
        }

        /// <summary>
        /// Linear search of the spawned characters by entity number; returns null when none
        /// matches.
        /// </summary>
        static string FindPlayerName(int entityNumber)
        {
            IReadOnlyList<Game.Characters.Networked.NetworkedPlayerCharacter> characters =
                Game.Characters.Networked.NetworkedPlayerCharacter.Spawned;
            for (int i = 0; i < characters.Count; i++)
            {
                if (characters[i].EntityNumber == entityNumber)
                {
                    return characters[i].PlayerName;
                }
            }

            return null;
        }
    }
}
