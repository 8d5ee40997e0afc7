/*
 * Ties one player's replicated character to the match HUD widgets. Bind first unbinds, then, only
 * if the player has both a character state and a networked component, stores them, subscribes to
 * their events and calls Refresh. Refresh pushes health, armor, score and team tint, then clears
 * the applied HUD state so that ApplyHudState treats the current state as initial and writes every
 * widget. Later ApplyHudState calls compare the new PlayerHudState field by field with the last
 * applied one and update only the widgets whose inputs changed. The presenter raises
 * OnPresenceChanged, OnScoreChanged and OnDuelChanged so other code can recompute what it depends
 * on.
 */
using System;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    // Binds the player's replicated character to HUD widgets.
    internal sealed class HudPlayerPresenter
    {
        /// <summary>
        /// DuelIndex returns this value whenever no HUD state has been applied, that is while
        /// unbound or before the first ApplyHudState.
        /// </summary>
        private const int k_NoDuelIndex = 1023;
        /// <summary>
        /// Valid force power indices run from 0 to 17, which are also the bit positions checked in
        /// forcePowersKnown.
        /// </summary>
        private const int k_ForcePowerCount = 18;

        private readonly MatchView m_View;
        private readonly NetworkedGameState m_GameState;

        private ClientPlayerCharacter m_Player;
        private NetworkedCharacterState m_CharacterState;
        private NetworkedPlayerCharacter m_Networked;
        /// <summary>
        /// Null means nothing has been applied yet, which makes the next ApplyHudState push every
        /// widget.
        /// </summary>
        private PlayerHudState? m_AppliedHudState;
        private bool m_IsBound;

        internal event Action OnPresenceChanged;
        internal event Action OnScoreChanged;
        internal event Action OnDuelChanged;

        internal bool IsBound => m_IsBound;
        internal NetworkedCharacterState CharacterState => m_CharacterState;
        internal NetworkedPlayerCharacter Networked => m_Networked;
        /// <summary>
        /// The bound check comes first, so m_CharacterState is never read while it is null.
        /// </summary>
        internal bool IsAlive => m_IsBound && m_CharacterState.IsAlive;

        /// <summary>
        /// The property pattern is false when no state has been applied, so both flags read false
        /// while unbound.
        /// </summary>
        internal bool IsFallingToDeath => m_AppliedHudState is { isFallingToDeath: true };
        internal bool IsDueling => m_AppliedHudState is { isDueling: true };
        internal int DuelIndex => m_AppliedHudState?.duelIndex ?? k_NoDuelIndex;

        /// <summary>
        /// While unbound this yields TEAM_FREE, which RefreshTeamTint turns into a white tint.
        /// </summary>
        internal Jk2Team Team => m_IsBound ? (Jk2Team)m_CharacterState.TeamId : Jk2Team.TEAM_FREE;
        internal bool IsFollowing => m_IsBound && m_Player.IsFollowing;

        internal HudPlayerPresenter(MatchView view, NetworkedGameState gameState)
        {
            m_View = view;
            m_GameState = gameState;
        }

        internal void Bind(ClientPlayerCharacter player)
        {
            // Unbinding first means a repeated Bind never leaves duplicate handlers; a null or
            // incomplete player leaves the presenter unbound, with all its events detached.
            Unbind();
            if (player == null || player.CharacterState == null || player.Networked == null)
            {
                return;
            }

            m_Player = player;
            m_CharacterState = player.CharacterState;
            m_Networked = player.Networked;
            m_IsBound = true;

            m_CharacterState.OnHealthChanged += OnHealthChanged;
            m_CharacterState.OnArmorChanged += OnArmorChanged;
            m_CharacterState.OnKillsChanged += OnKillsChanged;
            m_CharacterState.OnIsAliveChanged += OnIsAliveChanged;
            m_CharacterState.OnTeamChanged += OnTeamChanged;
            m_Player.OnHudStateChanged += OnHudStateChanged;
            m_Player.OnFollowTargetChanged += OnFollowTargetChanged;
            m_Player.OnInventorySelected += OnInventorySelected;
            m_Networked.OnHitConfirmed += OnHitConfirmed;
            m_Networked.OnGametypeMessage += OnGametypeMessage;
            m_Networked.OnPrint += OnPrint;

            // Runs after subscribing, so the widgets start from the current values and later
            // changes arrive through the handlers.
            Refresh();
        }

        internal void Unbind()
        {
            if (!m_IsBound)
            {
                return;
            }

            // Cleared before the detaching below, so IsAlive, Team and IsFollowing read as unbound
            // from this point on.
            m_IsBound = false;

            if (m_CharacterState != null)
            {
                m_CharacterState.OnHealthChanged -= OnHealthChanged;
                m_CharacterState.OnArmorChanged -= OnArmorChanged;
                m_CharacterState.OnKillsChanged -= OnKillsChanged;
                m_CharacterState.OnIsAliveChanged -= OnIsAliveChanged;
                m_CharacterState.OnTeamChanged -= OnTeamChanged;
            }

            if (m_Player != null)
            {
                m_Player.OnHudStateChanged -= OnHudStateChanged;
                m_Player.OnFollowTargetChanged -= OnFollowTargetChanged;
                m_Player.OnInventorySelected -= OnInventorySelected;
            }

            if (m_Networked != null)
            {
                m_Networked.OnHitConfirmed -= OnHitConfirmed;
                m_Networked.OnGametypeMessage -= OnGametypeMessage;
                m_Networked.OnPrint -= OnPrint;
            }

            m_Player = null;
            m_CharacterState = null;
            m_Networked = null;
            // Dropping the applied state means the next bound player starts with a full widget
            // push.
            m_AppliedHudState = null;
        }

        internal void Refresh()
        {
            if (!m_IsBound)
            {
                return;
            }

            m_View.Vitals.SetHealth(m_CharacterState.Health);
            m_View.Vitals.SetArmor(m_CharacterState.Armor);
            m_View.MatchInfo.SetScore(m_CharacterState.Kills);
            RefreshTeamTint();

            // Forces ApplyHudState to take its initial path even though a state was applied
            // before.
            m_AppliedHudState = null;
            ApplyHudState(m_Player.HudState);
        }

        internal void RefreshTeamTint()
        {
            // Relies on the enum order: every gametype at or after GT_TEAM counts as a team game,
            // and red or blue players get the team colour; in any other gametype, or on any other
            // team, the tint stays white.
            bool isTeamGame = m_GameState.ActiveJk2Gametype >= Jk2Gametype.GT_TEAM;
            Color tint = Color.white;
            if (isTeamGame && Team == Jk2Team.TEAM_RED)
            {
                tint = HudArt.s_RedTeamTint;
            }
            else if (isTeamGame && Team == Jk2Team.TEAM_BLUE)
            {
                tint = HudArt.s_BlueTeamTint;
            }

            m_View.SetTint(tint);
        }

        private void OnHealthChanged(int health)
        {
            m_View.Vitals.SetHealth(health);
        }

        private void OnArmorChanged(int armor)
        {
            m_View.Vitals.SetArmor(armor);
        }

        private void OnKillsChanged(int kills)
        {
            m_View.MatchInfo.SetScore(kills);
            OnScoreChanged?.Invoke();
        }

        private void OnIsAliveChanged(bool isAlive)
        {
            RefreshTeamTint();
            OnPresenceChanged?.Invoke();
        }

        private void OnTeamChanged(uint team)
        {
            RefreshTeamTint();
            OnPresenceChanged?.Invoke();
        }

        private void OnFollowTargetChanged(int clientNum)
        {
            OnPresenceChanged?.Invoke();
        }

        private void OnHudStateChanged(PlayerHudState hudState)
        {
            ApplyHudState(hudState);
        }

        private void OnInventorySelected()
        {
            // Reads the player's live HudState rather than the applied copy, so the items shown
            // are the latest replicated ones.
            m_View.InventorySelect.Show(m_Player.HudState.holdableItems, m_Player.InventorySelect);
        }

        private void OnHitConfirmed(int damage)
        {
            m_View.Status.ShowHitConfirm(damage);
        }

        private void OnGametypeMessage(string message, float durationSeconds)
        {
            m_View.CenterPrint.Show(message, durationSeconds);
        }

        /// <summary>
        /// A center print uses the CenterPrint default duration, unlike gametype messages, which
        /// pass their own.
        /// </summary>
        internal void OnPrint(string message, bool isCenterPrint)
        {
            if (isCenterPrint)
            {
                m_View.CenterPrint.Show(message);
            }
            else
            {
                m_View.KillFeed.Add(message);
            }
        }

        private void ApplyHudState(PlayerHudState hudState)
        {
            PlayerHudState? previous = m_AppliedHudState;
            m_AppliedHudState = hudState;
            // When nothing was applied before, old is the default struct, and every comparison is
            // short-circuited by initial.
            bool initial = !previous.HasValue;
            PlayerHudState old = previous.GetValueOrDefault();

            if (initial || old.forcePower != hudState.forcePower)
            {
                m_View.Force.SetForce(hudState.forcePower);
            }

            if (initial || old.weapon != hudState.weapon
                || old.saberDrawAnimLevel != hudState.saberDrawAnimLevel
                || old.isSaberActive != hudState.isSaberActive
                || old.ammo != hudState.ammo
                || old.ammoMax != hudState.ammoMax)
            {
                m_View.Force.SetWeapon(hudState.weapon, hudState.saberDrawAnimLevel, hudState.isSaberActive,
                    hudState.ammo, hudState.ammoMax);
            }

            if (initial || old.forcePowersActive != hudState.forcePowersActive
                || old.isRageRecovering != hudState.isRageRecovering)
            {
                m_View.ActivePowers.Set(hudState.forcePowersActive, hudState.isRageRecovering);
            }

            // The selector opens only on a real change of selection, never on the initial push, so
            // binding or refreshing does not pop it up.
            if (!initial && old.forcePowerSelected != hudState.forcePowerSelected)
            {
                ShowForceSelect(hudState);
            }

            // A pickup or use changes the held items; the selected item's index names its holdable.
            if (initial || old.holdableItems != hudState.holdableItems || old.holdableItem != hudState.holdableItem)
            {
                // If CharacterTables is not registered or has no weapon table, tag 0 is passed
                // instead of a looked-up holdable tag.
                WeaponDataTable holdables = ServiceLocator.Get<CharacterTables>()?.Weapons;
                m_View.InventorySelect.Show(hudState.holdableItems,
                    holdables != null ? holdables.GetHoldableTag(hudState.holdableItem) : 0);
            }

            // Listeners also get an event on the initial push, so they can sync duel state right
            // after a Bind or Refresh.
            if (initial || old.isDueling != hudState.isDueling || old.duelIndex != hudState.duelIndex)
            {
                OnDuelChanged?.Invoke();
            }

            if (initial || old.isFallingToDeath != hudState.isFallingToDeath)
            {
                OnPresenceChanged?.Invoke();
            }
        }

        private void ShowForceSelect(PlayerHudState hudState)
        {
            // The range check keeps the shift between 0 and 17; for example, with selection 3 and
            // forcePowersKnown 6 (binary 0110), bit 3 (value 8) is clear, so nothing is shown, and
            // dead or following players never see the selector.
            if (hudState.forcePowerSelected < 0 || hudState.forcePowerSelected >= k_ForcePowerCount ||
                (hudState.forcePowersKnown & (1 << hudState.forcePowerSelected)) == 0 ||
                !m_CharacterState.IsAlive || m_Player.IsFollowing)
            {
                return;
            }

            m_View.ForceSelect.Show(hudState.forcePowersKnown, hudState.forcePowerSelected);
        }
    }
}
