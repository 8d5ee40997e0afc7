/*
 * Drives the call-vote submenu. Bind looks up the panel, its buttons and three choice steppers,
 * and only when every element is found does it wire click handlers and push the stored lists into
 * the steppers. The map, gametype and player lists can be set before or after binding; each setter
 * copies its input and reapplies it only while bound, so values set early appear on the next Bind.
 * Each click reports a subcommand and argument through OnCallVote, and Unbind removes the handlers
 * and marks the panel unbound.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using Synotia.JediArena.Runtime.Core;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The call-vote submenu of the pause menu. Each choice raises a vote subcommand with its argument;
    /// the map, gametype and player lists are supplied through the setters.
    /// </summary>
    internal sealed class CallVotePanel
    {
        private const string k_PanelName = "call-vote-panel";
        private const string k_RestartButtonName = "vote-restart-button";
        private const string k_NextMapButtonName = "vote-nextmap-button";
        private const string k_WarmupButtonName = "vote-warmup-button";
        private const string k_MapStepperName = "vote-map-stepper";
        private const string k_MapButtonName = "vote-map-button";
        private const string k_GametypeStepperName = "vote-gametype-stepper";
        private const string k_GametypeButtonName = "vote-gametype-button";
        private const string k_KickStepperName = "vote-kick-stepper";
        private const string k_KickButtonName = "vote-kick-button";
        private const string k_BackButtonName = "call-vote-back-button";
        private const string k_HiddenClass = "ja-hidden";

        // Vote subcommands and arguments; the gametype argument is the numeric mode id.
        private const string k_VoteMapRestart = "map_restart";
        private const string k_VoteNextMap = "nextmap";
        private const string k_VoteDoWarmup = "g_doWarmup";
        private const string k_VoteDoWarmupOn = "1";
        private const string k_VoteMap = "map";
        private const string k_VoteGametype = "g_gametype";
        private const string k_VoteKick = "kick";

        /// <summary>
        /// Owned copies of the caller's lists. The steppers show them by position, so a stepper
        /// Index maps straight back into these lists.
        /// </summary>
        private readonly List<string> m_MapNames = new List<string>();
        private readonly List<string> m_GametypeNames = new List<string>();
        /// <summary>
        /// Parallel to m_GametypeNames: the stepper shows the name at an index and the vote sends
        /// the id at the same index.
        /// </summary>
        private readonly List<int> m_GametypeNumbers = new List<int>();
        private readonly List<string> m_PlayerNames = new List<string>();

        // Rich-text labels for the kick list, rebuilt only when the player list changes.
        private readonly List<string> m_PlayerLabels = new List<string>();

        private VisualElement m_Panel;
        private Button m_RestartButton;
        private Button m_NextMapButton;
        private Button m_WarmupButton;
        private ChoiceStepper m_MapStepper;
        private Button m_MapButton;
        private ChoiceStepper m_GametypeStepper;
        private Button m_GametypeButton;
        private ChoiceStepper m_KickStepper;
        private Button m_KickButton;
        private Button m_BackButton;

        /// <summary>Raised with the vote subcommand (<c>map</c>, <c>kick</c>, …) and its argument (empty for the
        /// argument-less votes).</summary>
        internal event Action<string, string> OnCallVote;

        /// <summary>Raised by the panel's Back button.</summary>
        internal event Action OnBack;

        /// <summary>
        /// False until Bind finds every element, and false again after Unbind. SetVisible and the
        /// Apply methods do nothing while it is false.
        /// </summary>
        internal bool IsBound { get; private set; }

        internal void Bind(VisualElement root, string owner)
        {
            m_Panel = Core.UIQueryExtensions.Require<VisualElement>(root, k_PanelName, owner);
            m_RestartButton = Core.UIQueryExtensions.Require<Button>(root, k_RestartButtonName, owner);
            m_NextMapButton = Core.UIQueryExtensions.Require<Button>(root, k_NextMapButtonName, owner);
            m_WarmupButton = Core.UIQueryExtensions.Require<Button>(root, k_WarmupButtonName, owner);
            m_MapStepper = Core.UIQueryExtensions.Require<ChoiceStepper>(root, k_MapStepperName, owner);
            m_MapButton = Core.UIQueryExtensions.Require<Button>(root, k_MapButtonName, owner);
            m_GametypeStepper = Core.UIQueryExtensions.Require<ChoiceStepper>(root, k_GametypeStepperName, owner);
            m_GametypeButton = Core.UIQueryExtensions.Require<Button>(root, k_GametypeButtonName, owner);
            m_KickStepper = Core.UIQueryExtensions.Require<ChoiceStepper>(root, k_KickStepperName, owner);
            m_KickButton = Core.UIQueryExtensions.Require<Button>(root, k_KickButtonName, owner);
            m_BackButton = Core.UIQueryExtensions.Require<Button>(root, k_BackButtonName, owner);
            // If any lookup failed, Bind stops here with no handlers registered and the steppers
            // left untouched, so a partial layout yields a panel whose buttons raise nothing.
            IsBound = global::Synotia.JediArena.Runtime.Core.UIQueryExtensions.AllFound(
                m_Panel, m_RestartButton, m_NextMapButton, m_WarmupButton, m_MapStepper, m_MapButton,
                m_GametypeStepper, m_GametypeButton, m_KickStepper, m_KickButton, m_BackButton);
            if (!IsBound)
                return;

            m_RestartButton.RegisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickRestart);
            m_NextMapButton.RegisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickNextMap);
            m_WarmupButton.RegisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickWarmup);
            m_MapButton.RegisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickMap);
            m_GametypeButton.RegisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickGametype);
            m_KickButton.RegisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickKick);
            m_BackButton.RegisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickBack);
            // IsBound is already true here, which the Apply methods need. This pushes any lists
            // set before binding and resets each stepper to its first choice.
            ApplyMaps();
            ApplyGametypes();
            ApplyPlayers();
        }

        internal void Unbind()
        {
            if (!IsBound)
                return;

            // Cleared before unregistering, so a second Unbind returns at the check above instead
            // of unregistering again.
            IsBound = false;
            m_RestartButton.UnregisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickRestart);
            m_NextMapButton.UnregisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickNextMap);
            m_WarmupButton.UnregisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickWarmup);
            m_MapButton.UnregisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickMap);
            m_GametypeButton.UnregisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickGametype);
            m_KickButton.UnregisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickKick);
            m_BackButton.UnregisterCallback<global::UnityEngine.UIElements.ClickEvent>(OnClickBack);
        }

        /// <summary>
        /// While unbound the call is ignored, so visibility set before Bind is not remembered.
        /// </summary>
        internal void SetVisible(bool isVisible)
        {
            if (IsBound)
                m_Panel.EnableInClassList(k_HiddenClass, !isVisible);
        }

        /// <summary>Sets the maps offered for a map vote.</summary>
        internal void SetMaps(IReadOnlyList<string> mapNames)
        {
            CopyInto(mapNames, m_MapNames);
            ApplyMaps();
        }

        /// <summary>Sets the game modes offered for a gametype vote. The two lists must be parallel;
        /// the vote sends the id.</summary>
        internal void SetGametypes(IReadOnlyList<string> gametypeNames, IReadOnlyList<int> gametypeNumbers)
        {
            CopyInto(gametypeNames, m_GametypeNames);
            CopyInto(gametypeNumbers, m_GametypeNumbers);
            ApplyGametypes();
        }

        /// <summary>Sets the players offered for a kick vote; the vote sends the chosen player's name.</summary>
        internal void SetPlayers(IReadOnlyList<string> playerNames)
        {
            CopyInto(playerNames, m_PlayerNames);
            // Labels are rebuilt in the same order as the names, so the kick stepper shows the
            // rich-text label while the vote sends the raw name at the same index.
            m_PlayerLabels.Clear();
            for (int i = 0; i < m_PlayerNames.Count; i++)
                m_PlayerLabels.Add(HudRichText.ToRichText(m_PlayerNames[i]));
            ApplyPlayers();
        }

        private void ApplyMaps()
        {
            if (IsBound)
            {
                // Every apply resets the selection to index 0. With an empty list the Map button
                // is disabled, so no map vote can be raised.
                m_MapStepper.SetChoices(m_MapNames, 0);
                m_MapButton.SetEnabled(m_MapNames.Count > 0);
            }
        }

        private void ApplyGametypes()
        {
            if (IsBound)
            {
                m_GametypeStepper.SetChoices(m_GametypeNames, 0);
                // Enablement follows the name count, while the click handler checks the id count.
                // When the two lists differ in length, choosing a name that has no id raises
                // nothing.
                m_GametypeButton.SetEnabled(m_GametypeNames.Count > 0);
            }
        }

        private void ApplyPlayers()
        {
            if (IsBound)
            {
                m_KickStepper.SetChoices(m_PlayerLabels, 0);
                m_KickButton.SetEnabled(m_PlayerNames.Count > 0);
            }
        }

        private static void CopyInto<T>(IReadOnlyList<T> source, List<T> target)
        {
            target.Clear();
            // A null source leaves the target empty, so passing null clears that choice list and
            // disables its vote button.
            if (source == null)
                return;
            for (int i = 0; i < source.Count; i++)
                target.Add(source[i]);
        }

        private void OnClickRestart(ClickEvent evt) { OnCallVote?.Invoke(k_VoteMapRestart, string.Empty); }

        private void OnClickNextMap(ClickEvent evt) { OnCallVote?.Invoke(k_VoteNextMap, string.Empty); }

        /// <summary>
        /// Of the three buttons without a stepper, only warmup sends a value, the fixed string "1";
        /// restart and next map send an empty argument.
        /// </summary>
        private void OnClickWarmup(ClickEvent evt) { OnCallVote?.Invoke(k_VoteDoWarmup, k_VoteDoWarmupOn); }

        private void OnClickMap(ClickEvent evt)
        {
            // The index is checked against the stored list, so an out-of-range stepper index
            // raises no vote.
            int index = m_MapStepper.Index;
            if (index >= 0 && index < m_MapNames.Count)
                OnCallVote?.Invoke(k_VoteMap, m_MapNames[index]);
        }

        private void OnClickGametype(ClickEvent evt)
        {
            int index = m_GametypeStepper.Index;
            if (index >= 0 && index < m_GametypeNumbers.Count)
                OnCallVote?.Invoke(k_VoteGametype, m_GametypeNumbers[index].ToString());
        }

        private void OnClickKick(ClickEvent evt)
        {
            int index = m_KickStepper.Index;
            // Sends the raw player name from m_PlayerNames, not the rich-text label the stepper
            // displays.
            if (index >= 0 && index < m_PlayerNames.Count)
                OnCallVote?.Invoke(k_VoteKick, m_PlayerNames[index]);
        }

        private void OnClickBack(ClickEvent evt) { OnBack?.Invoke(); }
    }
}
