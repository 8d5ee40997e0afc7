/*
 * Handles the in-game menu. It opens and closes the menu view and turns menu events into client
 * commands sent through the local player's networked character. It also keeps the force-rule, vote
 * and call-vote sections current. Opening the menu through SetMenuActive refreshes every section
 * from the networked game state and records the open state on the model and the player. Level
 * changes refresh only the vote line, and server-info changes refresh only the force rules.
 * Listeners and game-state subscriptions are added in Awake and removed together on destroy.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    internal class GameMenuController : Controller<GameApplication>
    {
        private GameMenuView View => App.View.Menu;
        private NetworkedGameState m_GameState;
        /// <summary>
        /// Buffers kept across menu opens and refilled by RefreshCallVoteChoices.
        /// </summary>
        private readonly List<string> m_MapNames = new();
        private readonly List<string> m_GametypeNames = new();
        private readonly List<int> m_GametypeNumbers = new();
        private readonly List<string> m_PlayerNames = new();
        /// <summary>
        /// Command verbs and arguments sent to the server through SubmitClientCommand; the team
        /// arguments name the team to join.
        /// </summary>
        private const string k_TeamCommand = "team";
        private const string k_TeamFree = "free";
        private const string k_TeamRed = "red";
        private const string k_TeamBlue = "blue";
        private const string k_TeamSpectator = "spectator";
        private const string k_VoteCommand = "vote";
        private const string k_VoteYes = "yes";
        private const string k_VoteNo = "no";
        private const string k_CallVoteCommand = "callvote";
        /// <summary>
        /// Notices shown in place of the force configuration for the availability cases that rule
        /// it out; any other availability shows an empty notice.
        /// </summary>
        private const string k_ForceDisabledNotice = "Force Abilities have been disabled in this server.";
        private const string k_ForceHolocronNotice = "In this game you do not start with any powers. Each Holocron grants a unique force power and can be picked up or stolen from enemies.";
        private const string k_ForceJediMasterNotice = "In this game only the Jedi Master has Force Ability. Whomever possesses the lightsaber gains mastery of every single Force Power at maximum rank.";

        /// <summary>
        /// Needs App.Model.NetworkedGameState to exist by this Awake. The reference is kept so
        /// RemoveListeners can unsubscribe from the same object later.
        /// </summary>
        private void Awake()
        {
            m_GameState = App.Model.NetworkedGameState;
            m_GameState.OnLevelChanged += OnLevelChanged;
            m_GameState.OnServerInfoChanged += OnServerInfoChanged;

            AddListener<CastVoteRequestedEvent>(OnCastVoteRequested);
            AddListener<CallVoteRequestedEvent>(OnCallVoteRequested);
            AddListener<ResumeButtonClickedEvent>(OnClientResumeButtonClicked);
            AddListener<QuitButtonClickedEvent>(OnClientQuitButtonClicked);
            AddListener<DisconnectButtonClickedEvent>(OnClientDisconnectButtonClicked);
            AddListener<SwitchTeamRequestedEvent>(OnSwitchTeamRequested);
            AddListener<SpectateRequestedEvent>(OnSpectateRequested);
            AddListener<MenuToggleEvent>(OnMenuToggled);
        }

        private void OnDestroy() => RemoveListeners();

        /// <summary>
        /// Losing application focus opens the menu; regaining focus leaves the menu as it is.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus)
                SetMenuActive(true);
        }

        /// <summary>
        /// Mirrors Awake. The event manager ignores removal of a handler it doesn't hold, and a new
        /// method-group delegate matches the one registered earlier.
        /// </summary>
        internal override void RemoveListeners()
        {
            if (m_GameState != null)
            {
                m_GameState.OnLevelChanged -= OnLevelChanged;
                m_GameState.OnServerInfoChanged -= OnServerInfoChanged;
            }

            RemoveListener<CastVoteRequestedEvent>(OnCastVoteRequested);
            RemoveListener<CallVoteRequestedEvent>(OnCallVoteRequested);
            RemoveListener<ResumeButtonClickedEvent>(OnClientResumeButtonClicked);
            RemoveListener<QuitButtonClickedEvent>(OnClientQuitButtonClicked);
            RemoveListener<DisconnectButtonClickedEvent>(OnClientDisconnectButtonClicked);
            RemoveListener<SwitchTeamRequestedEvent>(OnSwitchTeamRequested);
            RemoveListener<SpectateRequestedEvent>(OnSpectateRequested);
            RemoveListener<MenuToggleEvent>(OnMenuToggled);
        }

        private void OnClientResumeButtonClicked(ResumeButtonClickedEvent evt)
        {
            SetMenuActive(false);
        }

        private void OnClientDisconnectButtonClicked(DisconnectButtonClickedEvent evt)
        {
            ApplicationEntryPoint.Singleton.ConnectionManager.RequestShutdown();
        }

        /// <summary>
        /// Shutdown is requested before Application.Quit, which does nothing when running in the
        /// editor.
        /// </summary>
        private void OnClientQuitButtonClicked(QuitButtonClickedEvent evt)
        {
            ApplicationEntryPoint.Singleton.ConnectionManager.RequestShutdown();
            Application.Quit();
        }

        /// <summary>
        /// In team games the request alternates sides: a red player asks for blue, and anyone else,
        /// spectators included, asks for red. Outside team games it asks for free. The menu closes
        /// after sending.
        /// </summary>
        private void OnSwitchTeamRequested(SwitchTeamRequestedEvent evt)
        {
            ClientPlayerCharacter player = App.Model.PlayerCharacter;
            if (player == null)
                return;

            bool isTeamGame = (int)App.Model.NetworkedGameState.ActiveJk2Gametype >= 5;
            Jk2Team currentTeam = (Jk2Team)(int)player.CharacterState.TeamId;
            string team = k_TeamFree;

            if (isTeamGame)
                team = currentTeam == Jk2Team.TEAM_RED ? k_TeamBlue : k_TeamRed;

            player.Networked.SubmitClientCommand(k_TeamCommand, team, string.Empty);
            SetMenuActive(false);
        }

        private void OnSpectateRequested(SpectateRequestedEvent evt)
        {
            ClientPlayerCharacter player = App.Model.PlayerCharacter;
            if (player == null)
                return;

            player.Networked.SubmitClientCommand(k_TeamCommand, k_TeamSpectator, string.Empty);
            SetMenuActive(false);
        }

        /// <summary>
        /// Both vote paths close the menu through SubmitMenuCommand and send nothing when there is
        /// no local player.
        /// </summary>
        private void OnCastVoteRequested(CastVoteRequestedEvent evt)
        {
            SubmitMenuCommand(k_VoteCommand, evt.isYes ? k_VoteYes : k_VoteNo, string.Empty);
        }

        /// <summary>
        /// The command and argument come straight from the event; nothing checks them here.
        /// </summary>
        private void OnCallVoteRequested(CallVoteRequestedEvent evt)
        {
            SubmitMenuCommand(k_CallVoteCommand, evt.command, evt.argument);
        }

        private void SubmitMenuCommand(string command, string arg1, string arg2)
        {
            ClientPlayerCharacter player = App.Model.PlayerCharacter;
            if (player == null)
                return;

            player.Networked.SubmitClientCommand(command, arg1, arg2);
            SetMenuActive(false);
        }

        /// <summary>
        /// Toggles from the model's stored flag rather than the view, so the state written by
        /// SetMenuActive stays the source of truth.
        /// </summary>
        private void OnMenuToggled(MenuToggleEvent evt)
        {
            SetMenuActive(!App.Model.MenuVisible);
        }

        /// <summary>
        /// The vote line is refreshed only while the menu shows; a closed menu catches up when
        /// SetMenuActive opens it.
        /// </summary>
        private void OnLevelChanged()
        {
            if (App.Model.MenuVisible)
                RefreshVote();
        }

        /// <summary>
        /// Refreshes the menu's force section even while the menu is closed, then broadcasts the
        /// same rules to other listeners. isConfigurable is true only for the Available case.
        /// </summary>
        private void OnServerInfoChanged()
        {
            ForceConfigAvailability availability = RefreshForceRules(out int maxForceRank, out bool isFreeSaber, out int forceTeam);
            App.Broadcast(new ForceServerRulesChangedEvent
            {
                isTeamGame = (int)m_GameState.ActiveJk2Gametype >= 5,
                maxForceRank = maxForceRank,
                isFreeSaber = isFreeSaber,
                forceTeam = forceTeam,
                isConfigurable = availability == ForceConfigAvailability.Available,
            });
        }

        /// <summary>
        /// Without a local player, the team defaults to spectator when working out the force team.
        /// </summary>
        private void GetForceRules(out int maxForceRank, out bool isFreeSaber, out int forceTeam)
        {
            MatchServerInfo serverInfo = m_GameState.ServerInfo;
            ClientPlayerCharacter player = App.Model.PlayerCharacter;
            Jk2Team playerTeam = player != null ? (Jk2Team)(int)player.CharacterState.TeamId : Jk2Team.TEAM_SPECTATOR;

            maxForceRank = serverInfo.maxForceRank;
            isFreeSaber = serverInfo.isSaberOnly;
            forceTeam = ForceConfigServerRules.ForceTeam(serverInfo.isForceBasedTeams, playerTeam);
        }

        /// <summary>
        /// Writes the rules and availability into the view and returns the availability, so
        /// OnServerInfoChanged can reuse it without recomputing.
        /// </summary>
        private ForceConfigAvailability RefreshForceRules(out int maxForceRank, out bool isFreeSaber, out int forceTeam)
        {
            GetForceRules(out maxForceRank, out isFreeSaber, out forceTeam);

            ForceConfigAvailability availability = ForceConfigServerRules.GetAvailability(m_GameState.ActiveJk2Gametype, m_GameState.ServerInfo.forcePowerDisable);
            View.SetForceRules(maxForceRank, isFreeSaber, forceTeam);
            View.SetForceAvailability(
                availability == ForceConfigAvailability.Available,
                GetForceNotice(availability));
            return availability;
        }

        private static string GetForceNotice(ForceConfigAvailability availability)
        {
            return availability switch
            {
                ForceConfigAvailability.Disabled => k_ForceDisabledNotice,
                ForceConfigAvailability.Holocron => k_ForceHolocronNotice,
                ForceConfigAvailability.JediMaster => k_ForceJediMasterNotice,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// The vote string is shown only while a vote is running; otherwise an empty string clears
        /// it.
        /// </summary>
        private void RefreshVote()
        {
            bool isVoting = m_GameState.Level.IsVoting;
            View.SetVote(isVoting, isVoting ? m_GameState.VoteDisplayString : string.Empty);
        }

        /// <summary>
        /// Rebuilds the four choice lists each time the menu opens. An empty map rotation falls
        /// back to the current map when one is known. Gametype names and numbers follow the
        /// loader's id order and stay index-aligned. Player names skip the local player and any
        /// character with an empty name.
        /// </summary>
        private void RefreshCallVoteChoices()
        {
            m_GameState.GetMapRotation(m_MapNames);
            if (m_MapNames.Count == 0 && !string.IsNullOrEmpty(App.Model.CurrentMapName))
                m_MapNames.Add(App.Model.CurrentMapName);

            m_GametypeNames.Clear();
            m_GametypeNumbers.Clear();
            GametypeDefinitionLoader gametypes = ServiceLocator.Get<GametypeDefinitionLoader>();
            // Without a gametype loader, both gametype lists stay empty.
            if (gametypes != null)
            {
                foreach (string gametypeId in gametypes.GetAllGametypeIds())
                {
                    GametypeDefinition definition = gametypes.GetByGametypeId(gametypeId);
                    m_GametypeNames.Add(definition.gametypeName);
                    m_GametypeNumbers.Add(definition.jk2Gametype);
                }
            }

            m_PlayerNames.Clear();
            ClientPlayerCharacter player = App.Model.PlayerCharacter;
            foreach (NetworkedPlayerCharacter candidate in NetworkedPlayerCharacter.Spawned)
            {
                string characterName = candidate.CharacterState.CharacterName;
                if (player != null && candidate == player.Networked)
                    continue;
                if (string.IsNullOrEmpty(characterName))
                    continue;
                m_PlayerNames.Add(characterName);
            }

            View.SetCallVoteChoices(m_MapNames, m_GametypeNames, m_GametypeNumbers, m_PlayerNames);
        }

        /// <summary>
        /// Opening shows the view before filling it; closing only hides it. Either way, the model
        /// flag and the player's menu state are updated last, and the player call is skipped when
        /// there is no local player.
        /// </summary>
        private void SetMenuActive(bool isMenuActive)
        {
            if (isMenuActive)
            {
                View.Show();
                ClientPlayerCharacter player = App.Model.PlayerCharacter;
                // Passes whether this is a team game and whether the local player is spectating;
                // with no player, the second is false.
                View.SetTeamGame((int)m_GameState.ActiveJk2Gametype >= 5, player != null && player.CharacterState.IsSpectator);
                RefreshForceRules(out int maxForceRank, out bool isFreeSaber, out int forceTeam);
                RefreshVote();
                RefreshCallVoteChoices();
            }
            else
            {
                View.Hide();
            }

            App.Model.MenuVisible = isMenuActive;
            if (App.Model.PlayerCharacter != null)
                App.Model.PlayerCharacter.SetMenuOpen(isMenuActive);
        }
    }
}
