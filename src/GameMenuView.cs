/*
 * Runs the in-game pause menu: it looks up its buttons and labels in the UIDocument tree, turns
 * each click into a broadcast event, and shows or hides parts of the menu from state that outside
 * code pushes in through the Set methods. Each setter stores its values in fields and then calls
 * the matching Apply method. The Apply methods only write to elements while m_IsBound is true, so
 * state set before or between enables is kept and applied when OnEnable runs again. The embedded
 * CallVotePanel takes the menu panel's place while open; its callbacks either broadcast a
 * call-vote request or switch back to the menu.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    ///     Spielmenue: Fortsetzen, Optionen, Force-Konfiguration, Teamwechsel, Zuschauen, Abstimmung, Callvote,
    ///     Trennen und Beenden.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    internal class GameMenuView : View<GameApplication>
    {
        /// <summary>
        /// These element names must match the names in the UXML tree, because OnEnable looks up
        /// every element by name.
        /// </summary>
        private const string k_MenuPanelName = "game-menu-panel";
        private const string k_ResumeButtonName = "resume-button";
        private const string k_OptionsButtonName = "options-button";
        private const string k_ForceButtonName = "force-button";
        private const string k_ForceNoticeLabelName = "force-notice-label";
        private const string k_SwitchTeamButtonName = "switch-team-button";
        private const string k_SpectateButtonName = "spectate-button";
        private const string k_VoteRowName = "vote-row";
        private const string k_VoteTextLabelName = "vote-text-label";
        private const string k_VoteYesButtonName = "vote-yes-button";
        private const string k_VoteNoButtonName = "vote-no-button";
        private const string k_CallVoteButtonName = "call-vote-button";
        private const string k_DisconnectButtonName = "disconnect-button";
        private const string k_QuitButtonName = "quit-button";
        /// <summary>
        /// Hiding and showing is done by toggling this USS class with EnableInClassList, not by
        /// setting styles directly.
        /// </summary>
        private const string k_HiddenClass = "ja-hidden";

        /// <summary>
        /// Created together with the view. Its event subscriptions last from Awake to OnDestroy,
        /// while its binding to the visual tree follows OnEnable and OnDisable.
        /// </summary>
        private readonly CallVotePanel m_CallVote = new CallVotePanel();

        private UIDocument m_UIDocument;

        private VisualElement m_MenuPanel;
        private Button m_ResumeButton;
        private Button m_OptionsButton;
        private Button m_ForceButton;
        private Label m_ForceNoticeLabel;
        private Button m_SwitchTeamButton;
        private Button m_SpectateButton;
        private VisualElement m_VoteRow;
        private Label m_VoteTextLabel;
        private Button m_VoteYesButton;
        private Button m_VoteNoButton;
        private Button m_CallVoteButton;
        private Button m_DisconnectButton;
        private Button m_QuitButton;

        /// <summary>
        /// The force rules are only stored here. They are read when the force button is clicked and
        /// copied into the event at that moment.
        /// </summary>
        private int m_MaxForceRank;
        private int m_ForceTeam;
        private bool m_IsFreeSaber;
        private bool m_IsTeamGame;
        private bool m_IsSpectator;
        private bool m_IsVoting;
        /// <summary>
        /// Text fields start empty, and the setters turn null into empty, so the labels are never
        /// given null.
        /// </summary>
        private string m_VoteText = string.Empty;
        private string m_ForceNotice = string.Empty;
        /// <summary>
        /// Starts true, so the force button shows and its notice stays hidden until
        /// SetForceAvailability says otherwise.
        /// </summary>
        private bool m_IsForceConfigurable = true;
        /// <summary>
        /// True only after OnEnable found every element and the call-vote panel bound. It gates all
        /// Apply methods and OnDisable.
        /// </summary>
        private bool m_IsBound;


        // ------------------------- Unity-Lifecycle -------------------------

        private void Awake()
        {
            m_UIDocument = GetComponent<UIDocument>();

            // Subscribing here, and removing the handlers in OnDestroy, means disable and enable
            // cycles never add the same handler twice.
            m_CallVote.OnCallVote += OnCallVote;
            m_CallVote.OnBack += OnCallVoteBack;
        }

        private void OnEnable()
        {
            VisualElement root = m_UIDocument.rootVisualElement;
            // With no tree the method logs and returns before any lookup. m_IsBound keeps its
            // earlier value, which is false at first and after OnDisable, so Apply calls and
            // OnDisable do nothing.
            if (root == null)
            {
                Debug.LogError("[GameMenuView] UIDocument hat keinen Baum - ist GameMenuView.uxml zugewiesen?", this);
                return;
            }

            m_MenuPanel = root.Require<VisualElement>(k_MenuPanelName, nameof(GameMenuView));
            m_ResumeButton = root.Require<Button>(k_ResumeButtonName, nameof(GameMenuView));
            m_OptionsButton = root.Require<Button>(k_OptionsButtonName, nameof(GameMenuView));
            m_ForceButton = root.Require<Button>(k_ForceButtonName, nameof(GameMenuView));
            m_ForceNoticeLabel = root.Require<Label>(k_ForceNoticeLabelName, nameof(GameMenuView));
            m_SwitchTeamButton = root.Require<Button>(k_SwitchTeamButtonName, nameof(GameMenuView));
            m_SpectateButton = root.Require<Button>(k_SpectateButtonName, nameof(GameMenuView));
            m_VoteRow = root.Require<VisualElement>(k_VoteRowName, nameof(GameMenuView));
            m_VoteTextLabel = root.Require<Label>(k_VoteTextLabelName, nameof(GameMenuView));
            m_VoteYesButton = root.Require<Button>(k_VoteYesButtonName, nameof(GameMenuView));
            m_VoteNoButton = root.Require<Button>(k_VoteNoButtonName, nameof(GameMenuView));
            m_CallVoteButton = root.Require<Button>(k_CallVoteButtonName, nameof(GameMenuView));
            m_DisconnectButton = root.Require<Button>(k_DisconnectButtonName, nameof(GameMenuView));
            m_QuitButton = root.Require<Button>(k_QuitButtonName, nameof(GameMenuView));

            // The call-vote panel binds to its own elements in the same root, with this view's
            // name passed as the owner.
            m_CallVote.Bind(root, nameof(GameMenuView));

            // Binding counts as done only if the panel reports itself bound and AllFound accepts
            // all fourteen looked-up elements.
            m_IsBound = m_CallVote.IsBound && UIQueryExtensions.AllFound(new VisualElement[] { m_MenuPanel, m_ResumeButton,
                m_OptionsButton, m_ForceButton, m_ForceNoticeLabel, m_SwitchTeamButton, m_SpectateButton, m_VoteRow,
                m_VoteTextLabel, m_VoteYesButton, m_VoteNoButton, m_CallVoteButton, m_DisconnectButton, m_QuitButton });
            if (!m_IsBound)
            {
                // If anything is missing, the panel binding is undone and no click callbacks are
                // registered, so the view never stays half bound.
                m_CallVote.Unbind();
                return;
            }

            m_ResumeButton.RegisterCallback<ClickEvent>(OnClickResume);
            m_OptionsButton.RegisterCallback<ClickEvent>(OnClickOptions);
            m_ForceButton.RegisterCallback<ClickEvent>(OnClickForce);
            m_SwitchTeamButton.RegisterCallback<ClickEvent>(OnClickSwitchTeam);
            m_SpectateButton.RegisterCallback<ClickEvent>(OnClickSpectate);
            m_VoteYesButton.RegisterCallback<ClickEvent>(OnClickVoteYes);
            m_VoteNoButton.RegisterCallback<ClickEvent>(OnClickVoteNo);
            m_CallVoteButton.RegisterCallback<ClickEvent>(OnClickCallVote);
            m_DisconnectButton.RegisterCallback<ClickEvent>(OnClickDisconnect);
            m_QuitButton.RegisterCallback<ClickEvent>(OnClickQuit);

            // Start with the menu panel showing and call-vote hidden, then push state that the
            // setters may have stored while the view was unbound.
            ShowCallVote(false);
            ApplyTeamGame();
            ApplyForceAvailability();
            ApplyVote();
        }

        private void OnDisable()
        {
            // Skipped when OnEnable failed or returned early, because then no callbacks were
            // registered and the panel was already unbound.
            if (!m_IsBound)
            {
                return;
            }
            // Cleared first so that later Apply calls stop writing to these elements.
            m_IsBound = false;

            m_CallVote.Unbind();

            // Removes exactly the method-group delegates added in OnEnable, so the buttons keep no
            // handlers from this view.
            m_ResumeButton.UnregisterCallback<ClickEvent>(OnClickResume);
            m_OptionsButton.UnregisterCallback<ClickEvent>(OnClickOptions);
            m_ForceButton.UnregisterCallback<ClickEvent>(OnClickForce);
            m_SwitchTeamButton.UnregisterCallback<ClickEvent>(OnClickSwitchTeam);
            m_SpectateButton.UnregisterCallback<ClickEvent>(OnClickSpectate);
            m_VoteYesButton.UnregisterCallback<ClickEvent>(OnClickVoteYes);
            m_VoteNoButton.UnregisterCallback<ClickEvent>(OnClickVoteNo);
            m_CallVoteButton.UnregisterCallback<ClickEvent>(OnClickCallVote);
            m_DisconnectButton.UnregisterCallback<ClickEvent>(OnClickDisconnect);
            m_QuitButton.UnregisterCallback<ClickEvent>(OnClickQuit);
        }

        private void OnDestroy()
        {
            m_CallVote.OnCallVote -= OnCallVote;
            m_CallVote.OnBack -= OnCallVoteBack;
        }


        // ------------------------- Zustand -> View -------------------------

        /// <summary>
        ///     Der Teamwechsel-Button erscheint in einem Teamspiel, und einem Zuschauer zum Beitreten.
        /// </summary>
        internal void SetTeamGame(bool isTeamGame, bool isSpectator)
        {
            // Both flags feed one rule in ApplyTeamGame, so they are set together and applied
            // once.
            m_IsTeamGame = isTeamGame;
            m_IsSpectator = isSpectator;
            ApplyTeamGame();
        }

        /// <summary>
        ///     Regeln fuer die Force-Konfiguration: hoechster Force-Rang, freies Saber, Force-Team.
        /// </summary>
        internal void SetForceRules(int maxForceRank, bool isFreeSaber, int forceTeam)
        {
            // Nothing is applied here, because no element shows these values; OnClickForce reads
            // them at click time.
            m_MaxForceRank = maxForceRank;
            m_IsFreeSaber = isFreeSaber;
            m_ForceTeam = forceTeam;
        }

        /// <summary>
        ///     Ist die Force-Konfiguration nicht verfuegbar, weicht der Button dem Hinweis.
        /// </summary>
        internal void SetForceAvailability(bool isConfigurable, string notice)
        {
            m_IsForceConfigurable = isConfigurable;
            // A null notice becomes empty text.
            m_ForceNotice = notice ?? string.Empty;
            ApplyForceAvailability();
        }

        internal void SetVote(bool isVoting, string voteText)
        {
            m_IsVoting = isVoting;
            // A null vote text becomes empty before ApplyVote turns it into rich text.
            m_VoteText = voteText ?? string.Empty;
            ApplyVote();
        }

        /// <summary>
        ///     Die Eintraege des Callvote-Fensters: Maps, Gametypes und Spieler.
        /// </summary>
        internal void SetCallVoteChoices(IReadOnlyList<string> mapNames,
            IReadOnlyList<string> gametypeNames, IReadOnlyList<int> gametypeNumbers, IReadOnlyList<string> playerNames)
        {
            // Passed straight to the call-vote panel; the gametype names and numbers go together
            // in one call.
            m_CallVote.SetMaps(mapNames);
            m_CallVote.SetGametypes(gametypeNames, gametypeNumbers);
            m_CallVote.SetPlayers(playerNames);
        }


        private void ApplyTeamGame()
        {
            if (!m_IsBound)
            {
                return;
            }
            // Hidden only when it is neither a team game nor the player a spectator. For example,
            // free-for-all as a player hides it, free-for-all as a spectator shows it, and any
            // team game shows it.
            m_SwitchTeamButton.EnableInClassList(k_HiddenClass, !m_IsTeamGame && !m_IsSpectator);
        }

        private void ApplyForceAvailability()
        {
            if (!m_IsBound)
            {
                return;
            }
            // The force button and the notice label are shown in turn: exactly one of them is
            // visible at a time.
            m_ForceButton.EnableInClassList(k_HiddenClass, !m_IsForceConfigurable);
            m_ForceNoticeLabel.EnableInClassList(k_HiddenClass, m_IsForceConfigurable);
            // The text is written even while the label is hidden, so it is already current when
            // the label appears.
            m_ForceNoticeLabel.text = m_ForceNotice;
        }

        private void ApplyVote()
        {
            if (!m_IsBound)
            {
                return;
            }
            // The vote row, with its text and yes and no buttons, is shown only while a vote is
            // running.
            m_VoteRow.EnableInClassList(k_HiddenClass, !m_IsVoting);
            // Vote text goes through HudRichText.ToRichText before it reaches the label.
            m_VoteTextLabel.text = HudRichText.ToRichText(m_VoteText);
        }

        private void ShowCallVote(bool isCallVoteVisible)
        {
            // Swaps the two panels: true hides the menu panel and shows call-vote, false does the
            // reverse.
            m_MenuPanel.EnableInClassList(k_HiddenClass, isCallVoteVisible);
            m_CallVote.SetVisible(isCallVoteVisible);
        }


        // ------------------------- Klicks -------------------------

        private void OnClickResume(ClickEvent evt)
        {
            // Each click handler only broadcasts an event; the view itself does not handle
            // resuming, options, disconnecting or quitting.
            Broadcast(new ResumeButtonClickedEvent());
        }

        private void OnClickOptions(ClickEvent evt)
        {
            Broadcast(new OpenOptionsEvent());
        }

        private void OnClickForce(ClickEvent evt)
        {
            // Bundles the stored rules and the current team-game flag, so the force screen gets
            // the values last given through SetForceRules and SetTeamGame.
            Broadcast(new OpenForceConfigEvent
            {
                isTeamGame = m_IsTeamGame,
                maxForceRank = m_MaxForceRank,
                isFreeSaber = m_IsFreeSaber,
                forceTeam = m_ForceTeam,
            });
        }

        private void OnClickSwitchTeam(ClickEvent evt)
        {
            Broadcast(new SwitchTeamRequestedEvent());
        }

        private void OnClickSpectate(ClickEvent evt)
        {
            Broadcast(new SpectateRequestedEvent());
        }

        private void OnClickVoteYes(ClickEvent evt)
        {
            // One event type serves both vote buttons; only isYes differs.
            Broadcast(new CastVoteRequestedEvent { isYes = true });
        }

        private void OnClickVoteNo(ClickEvent evt)
        {
            Broadcast(new CastVoteRequestedEvent { isYes = false });
        }

        private void OnClickCallVote(ClickEvent evt)
        {
            // Opening the call-vote panel stays inside this view; no event is broadcast until the
            // panel reports a chosen vote.
            ShowCallVote(true);
        }

        private void OnCallVote(string command, string argument)
        {
            // The command and argument come unchanged from the call-vote panel's OnCallVote event.
            Broadcast(new CallVoteRequestedEvent { command = command, argument = argument });
        }

        private void OnCallVoteBack()
        {
            // Back from the call-vote panel just brings the menu panel back, without broadcasting
            // anything.
            ShowCallVote(false);
        }

        private void OnClickDisconnect(ClickEvent evt)
        {
            Broadcast(new DisconnectButtonClickedEvent());
        }

        private void OnClickQuit(ClickEvent evt)
        {
            Broadcast(new QuitButtonClickedEvent());
        }
    }
}
