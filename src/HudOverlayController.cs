/*
 * Connects the match HUD presenters to game events and drives their per-frame updates. Start
 * caches the model, the networked game state and the match view, subscribes to level,
 * player-character and view-enable events, and runs the enable handler at once if the view is
 * already bound. The enable handler creates the vote, follow and crosshair presenters on first
 * use, then rebinds or resets them. Update ticks the vote banner and LateUpdate ticks the
 * crosshair, both skipped until the presenters exist and the view is bound. RemoveListeners, also
 * run from OnDestroy, undoes the subscriptions once and unbinds the follow presenter.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// In each Unity phase, scripts with a lower order value run before this one.
    /// </summary>
    [DefaultExecutionOrder(HudOverlayController.k_ExecutionOrder)]
    internal class HudOverlayController : Controller<GameApplication>
    {
        private const int k_ExecutionOrder = 200;

        private HudVotePresenter m_Vote;
        private HudFollowPresenter m_Follow;
        private HudCrosshairPresenter m_Crosshair;

        private Game.Networked.NetworkedGameState m_GameState;
        private GameModel m_Model;
        private MatchView m_View;
        /// <summary>
        /// Lets RemoveListeners unsubscribe at most once, even when it is called both directly and
        /// from OnDestroy.
        /// </summary>
        private bool m_IsSubscribed;

        private void Start()
        {
            m_Model = App.Model;
            m_GameState = m_Model.NetworkedGameState;
            m_View = App.View.Match;

            m_GameState.OnLevelChanged += OnLevelChanged;
            m_Model.OnPlayerCharacterChanged += OnPlayerCharacterChanged;
            m_View.OnViewEnabled += OnMatchViewEnabled;
            m_IsSubscribed = true;

            // If the view was bound before these subscriptions, its enable event has already
            // fired, so the handler is called directly.
            if (m_View.IsBound)
            {
                OnMatchViewEnabled();
            }
        }

        private void Update()
        {
            // All three presenters are created together, so a null m_Vote means the view has not
            // been enabled yet.
            if (m_Vote == null || !m_View.IsBound)
            {
                return;
            }

            m_Vote.Tick();
        }

        private void LateUpdate()
        {
            // Runs after every Update call in the frame, so the crosshair sees the player
            // character as it stands at the end of that frame.
            if (m_Crosshair == null || !m_View.IsBound)
            {
                return;
            }

            m_Crosshair.Tick(m_Model.PlayerCharacter);
        }

        private void OnDestroy()
        {
            RemoveListeners();
        }

        internal override void RemoveListeners()
        {
            if (!m_IsSubscribed)
            {
                return;
            }

            m_IsSubscribed = false;

            if (m_GameState != null)
            {
                m_GameState.OnLevelChanged -= OnLevelChanged;
            }

            if (m_Model != null)
            {
                m_Model.OnPlayerCharacterChanged -= OnPlayerCharacterChanged;
            }

            if (m_View != null)
            {
                m_View.OnViewEnabled -= OnMatchViewEnabled;
            }

            // m_Follow is still null if the match view was never enabled.
            m_Follow?.Unbind();
        }

        private void OnMatchViewEnabled()
        {
            // Build the presenters once on the first match-view enable and only rebind per match.
            if (m_Vote == null)
            {
                m_Vote = new HudVotePresenter(m_View, m_GameState);
                m_Follow = new HudFollowPresenter(m_View);
                m_Crosshair = new HudCrosshairPresenter(m_View, App.View.Scoreboard, m_GameState);
            }

            // Binds whatever player character the model holds now, which may be null;
            // HudFollowPresenter decides how to handle that.
            m_Follow.Bind(m_Model.PlayerCharacter);
            m_Crosshair.Reset();
            m_Vote.Refresh();
        }

        private void OnPlayerCharacterChanged(Game.Characters.Client.ClientPlayerCharacter player)
        {
            // A change before the first enable is skipped; the next OnMatchViewEnabled binds the
            // model's current player instead.
            if (m_Follow != null && m_View.IsBound)
            {
                m_Follow.Bind(player);
            }
        }

        private void OnLevelChanged()
        {
            if (m_Vote != null && m_View.IsBound)
            {
                m_Vote.Refresh();
            }
        }
    }
}
