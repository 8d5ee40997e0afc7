/*
 * Drives the in-match HUD and scoreboard on the client from networked game state. Awake subscribes
 * to value changes and match events on that state, to the model's player-character change, to the
 * match view's enable event, to the scoreboard refresh tick and to three broadcast events, and
 * RemoveListeners undoes that same set. Each Refresh method writes one part of the view and
 * returns early while the view is unbound, so OnMatchViewEnabled pulls every value again when the
 * view comes back. The HUD and team presenters are created on the first view enable and released
 * in UnbindHud. A local kill is held in a field until the next Update so the kill message's rank
 * can count it.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// Client-side per-match controller. Owns presenters and event wiring; pure UI rules
    /// live in <see cref="ScoreboardPresenter"/>, <see cref="HudPresenceRules"/>
    /// and <see cref="PlayerHudText"/>.
    /// </summary>
    internal class MatchController : Controller<GameApplication>
    {
        /// <summary>
        /// Length, in unscaled seconds, of the window over which frames are counted for the FPS
        /// readout.
        /// </summary>
        const float k_PerformanceInterval = 0.5f;
        /// <summary>
        /// How long the fight banner stays up, in milliseconds; it is passed straight to the status
        /// countdown.
        /// </summary>
        const int k_FightTextDurationMs = 1000;

        const string k_FightSound = "sound/chars/mothma/misc/40MOM038";
        const string k_FightText = "FIGHT!";
        const string k_WaitingText = "Waiting for players";
        const string k_SpectatorTitle = "SPECTATOR";
        const string k_SpectatorHint = "Open the menu to join the game";
        const string k_DuelSpectatorHint = "waiting to play";
        const string k_DeadHint = "Press ATTACK to respawn";
        const string k_RedTeamTitle = "Red Team";
        const string k_BlueTeamTitle = "Blue Team";

        private HudPlayerPresenter m_Hud;
        private HudSettingsPresenter m_HudSettings;
        private TeamGamePresenter m_TeamGame;
        /// <summary>
        /// Shared by the scoreboard and the kill message, and both callers run Collect on it before
        /// reading it.
        /// </summary>
        private readonly ScoreboardPresenter m_Scoreboard = new();
        /// <summary>
        /// Time and frames accumulated since the last FPS readout; Update resets the two together.
        /// </summary>
        private float m_PerformanceTimer;
        private int m_FrameCount;
        /// <summary>
        /// Last seen intermission flag, so OnLevelChanged opens the scoreboard only on the step
        /// into intermission; OnMatchStarted clears it.
        /// </summary>
        private bool m_WasIntermission;
        /// <summary>
        /// Set when the player character changed while no HUD was bound to the view, telling
        /// OnMatchViewEnabled to bind instead of refresh.
        /// </summary>
        private bool m_PlayerCharacterStale;
        /// <summary>The victim of the local player's kill whose message waits for the next Update.</summary>
        private string m_KilledName;

        private MatchView View => App.View.Match;
        private ScoreboardView ScoreboardView => App.View.Scoreboard;
        private NetworkedGameState GameState => App.Model.NetworkedGameState;

        /// <summary>
        /// Relies on the enum order: GT_TEAM and every gametype numbered after it count as team
        /// games, which drives the team score display and the scoreboard layout.
        /// </summary>
        private bool IsTeamGame => (int)GameState.ActiveJk2Gametype >= (int)Jk2Gametype.GT_TEAM;

        private void Awake()
        {
            var gameState = GameState;
            gameState.matchCountdown.OnValueChanged += OnCountdownChanged;
            gameState.waitingForPlayers.OnValueChanged += OnWaitingForPlayersChanged;
            gameState.warmupCountdown.OnValueChanged += OnWarmupCountdownChanged;
            gameState.redTeamScore.OnValueChanged += OnTeamScoreChanged;
            gameState.blueTeamScore.OnValueChanged += OnTeamScoreChanged;
            gameState.currentRound.OnValueChanged += OnRoundChanged;
            gameState.roundLimit.OnValueChanged += OnRoundChanged;
            gameState.OnMatchStarted += OnMatchStarted;
            gameState.OnMatchEnded += OnMatchEnded;
            gameState.OnGametypeBroadcast += OnServerPrint;
            gameState.OnLevelChanged += OnLevelChanged;
            // RefreshTeamScores also recomputes team-score visibility from the gametype, so it
            // runs on server info changes as well as on score changes.
            gameState.OnServerInfoChanged += RefreshTeamScores;

            App.Model.OnPlayerCharacterChanged += OnPlayerCharacterChanged;
            View.OnViewEnabled += OnMatchViewEnabled;
            ScoreboardView.OnRefreshTick += RefreshScoreboard;
            AddListener<ScoreboardShowEvent>(OnScoreboardShow);
            AddListener<ScoreboardHideEvent>(OnScoreboardHide);
            AddListener<KillFeedReceivedEvent>(OnKillFeedReceived);

            // The overlay controller is added to this same GameObject, so it lives and is
            // destroyed with it.
            gameObject.AddComponent<HudOverlayController>();
        }

        private void OnDestroy()
        {
            // Listeners are removed first so no event can reach presenters that UnbindHud is about
            // to release.
            RemoveListeners();
            UnbindHud();
            m_HudSettings?.Dispose();
            m_HudSettings = null;
        }

        internal override void RemoveListeners()
        {
            var gameState = GameState;
            // The game state may already be gone at teardown; in that case only the model, view
            // and broadcast listeners are removed.
            if (gameState != null)
            {
                gameState.matchCountdown.OnValueChanged -= OnCountdownChanged;
                gameState.waitingForPlayers.OnValueChanged -= OnWaitingForPlayersChanged;
                gameState.warmupCountdown.OnValueChanged -= OnWarmupCountdownChanged;
                gameState.redTeamScore.OnValueChanged -= OnTeamScoreChanged;
                gameState.blueTeamScore.OnValueChanged -= OnTeamScoreChanged;
                gameState.currentRound.OnValueChanged -= OnRoundChanged;
                gameState.roundLimit.OnValueChanged -= OnRoundChanged;
                gameState.OnMatchStarted -= OnMatchStarted;
                gameState.OnMatchEnded -= OnMatchEnded;
                gameState.OnGametypeBroadcast -= OnServerPrint;
                gameState.OnLevelChanged -= OnLevelChanged;
                gameState.OnServerInfoChanged -= RefreshTeamScores;
            }

            App.Model.OnPlayerCharacterChanged -= OnPlayerCharacterChanged;
            View.OnViewEnabled -= OnMatchViewEnabled;
            ScoreboardView.OnRefreshTick -= RefreshScoreboard;
            RemoveListener<ScoreboardShowEvent>(OnScoreboardShow);
            RemoveListener<ScoreboardHideEvent>(OnScoreboardHide);
            RemoveListener<KillFeedReceivedEvent>(OnKillFeedReceived);
        }

        private void Update()
        {
            // Runs before the FPS early return so a pending kill message is shown on the very next
            // frame, not only twice a second.
            if (m_KilledName != null)
            {
                ShowKillMessage();
            }

            m_FrameCount++;
            m_PerformanceTimer += Time.unscaledDeltaTime;
            if (m_PerformanceTimer < k_PerformanceInterval)
            {
                return;
            }

            // Frames divided by elapsed time: for example 31 frames over 0.52 s gives 59.6, which
            // rounds to 60. The timer can overshoot the interval, so dividing by the timer rather
            // than by 0.5 keeps the rate right.
            var fps = Mathf.RoundToInt(m_FrameCount / m_PerformanceTimer);
            m_FrameCount = 0;
            m_PerformanceTimer = 0f;

            if (View.IsBound)
            {
                // Ping shows 0 while no character is bound to the HUD.
                View.MatchInfo.SetPerformance(fps, m_Hud?.IsBound == true ? m_Hud.CharacterState.Ping : 0);
            }
        }

        private void OnMatchViewEnabled()
        {
            // Presenters are built once, on the first enable, and kept across later enables until
            // UnbindHud.
            if (m_Hud == null)
            {
                m_Hud = new HudPlayerPresenter(View, GameState);
                m_Hud.OnPresenceChanged += RefreshPresence;
                m_Hud.OnScoreChanged += RefreshScoreboard;
                var world = NetworkedCombatWorld.Singleton;
                // When there is no combat world yet, world prints are not hooked and the team
                // presenter receives null.
                if (world != null)
                {
                    world.OnPrint += OnWorldPrint;
                }

                m_TeamGame = new TeamGamePresenter(View, GameState, world);
            }

            // A HUD still bound to the current character only needs redrawing; an unbound HUD, or
            // a character change missed while disabled, needs a full bind.
            if (m_Hud.IsBound && !m_PlayerCharacterStale)
            {
                m_Hud.Refresh();
            }
            else
            {
                m_Hud.Bind(App.Model.PlayerCharacter);
            }

            m_PlayerCharacterStale = false;

            // The value-change handlers skip their work while the view is unbound, so everything
            // they would have written is pulled again here.
            var gameState = GameState;
            View.MatchInfo.SetTimer(gameState.matchCountdown.Value);
            RefreshTeamScores();
            RefreshRound();
            RefreshWarmup();
            RefreshPresence();

            if (m_HudSettings == null)
            {
                m_HudSettings = new HudSettingsPresenter(View);
            }

            // Settings are applied on every enable, not only when the presenter is first made.
            m_HudSettings.Apply();
        }

        private void OnPlayerCharacterChanged(ClientPlayerCharacter player)
        {
            // Before the first enable there is no HUD to bind, and while the view is disabled the
            // HUD is not rebound; the next OnMatchViewEnabled binds the current character then.
            if (m_Hud == null || !View.IsBound)
            {
                m_PlayerCharacterStale = true;
                return;
            }

            m_Hud.Bind(player);
            RefreshPresence();
        }

        private void UnbindHud()
        {
            if (m_Hud == null)
            {
                return;
            }

            // Handlers are detached before Unbind so the presenter cannot call back into this
            // controller while it is being released.
            m_Hud.OnPresenceChanged -= RefreshPresence;
            m_Hud.OnScoreChanged -= RefreshScoreboard;
            m_Hud.Unbind();
            m_Hud = null;
            m_TeamGame?.Dispose();
            m_TeamGame = null;

            var world = NetworkedCombatWorld.Singleton;
            if (world != null)
            {
                world.OnPrint -= OnWorldPrint;
            }
        }

        private void OnCountdownChanged(uint previousValue, uint newValue)
        {
            if (View.IsBound)
            {
                View.MatchInfo.SetTimer(newValue);
            }
        }

        private void OnWaitingForPlayersChanged(bool previousValue, bool newValue)
        {
            RefreshWarmup();
        }

        private void OnWarmupCountdownChanged(uint previousValue, uint newValue)
        {
            RefreshWarmup();
        }

        private void RefreshWarmup()
        {
            if (!View.IsBound)
            {
                return;
            }

            var gameState = GameState;
            // One rule decides both lines, fed by whether the HUD is following; when it rejects
            // drawing, the waiting and warmup texts are cleared rather than left stale.
            var drawn = HudPresenceRules.IsWarmupDrawn(m_Hud?.IsFollowing == true);
            View.Status.SetWaiting(drawn && gameState.waitingForPlayers.Value ? k_WaitingText : string.Empty);

            var warmup = gameState.warmupCountdown.Value;
            // A zero countdown means no warmup, so 0 clears the gametype and starts-in lines.
            var hasWarmup = drawn && warmup != 0u;
            View.Status.SetWarmup(
                hasWarmup ? PlayerHudText.GetGametypeName(gameState.ActiveJk2Gametype) : string.Empty,
                hasWarmup ? PlayerHudText.FormatStartsIn(warmup) : string.Empty);
        }

        private void OnTeamScoreChanged(int previousValue, int newValue)
        {
            RefreshTeamScores();
        }

        private void RefreshTeamScores()
        {
            if (!View.IsBound)
            {
                return;
            }

            var gameState = GameState;
            View.MatchInfo.SetTeamScoresVisible(IsTeamGame);
            View.MatchInfo.SetTeamScores(gameState.redTeamScore.Value, gameState.blueTeamScore.Value);
        }

        private void OnRoundChanged(int previousValue, int newValue)
        {
            RefreshRound();
        }

        private void RefreshRound()
        {
            if (!View.IsBound)
            {
                return;
            }

            var gameState = GameState;
            View.MatchInfo.SetRound(PlayerHudText.FormatRound(gameState.currentRound.Value, gameState.roundLimit.Value));
        }

        private void OnMatchStarted()
        {
            // Movement is unfrozen whether or not the view is bound; only the banner, team tint
            // and scores depend on the view.
            if (App.Model.PlayerCharacter != null)
            {
                App.Model.PlayerCharacter.SetMovementFrozen(false);
            }

            if (View.IsBound)
            {
                View.Status.ShowCountdown(k_FightText, k_FightTextDurationMs);
                m_Hud?.RefreshTeamTint();
                RefreshTeamScores();
            }

            // The sound player is looked up on each call, and the sound is skipped if the lookup
            // returns null.
            ServiceLocator.Get<SoundPlayer>()?.PlayLocal(k_FightSound, SoundChannel.LocalSound);
            // Clearing the flag lets the next intermission reopen the scoreboard that the next
            // line closes.
            m_WasIntermission = false;
            ScoreboardView.HideScoreboard();
            Broadcast(new StartMatchEvent());
        }

        private void OnMatchEnded()
        {
            Broadcast(new EndMatchEvent());
        }

        private void OnLevelChanged()
        {
            var level = GameState.Level;
            // Edge-triggered: the scoreboard opens only when the level enters intermission, not on
            // every level change during it.
            if (level.IsIntermission && !m_WasIntermission)
            {
                ScoreboardView.ShowScoreboard();
                RefreshScoreboard();
            }

            m_WasIntermission = level.IsIntermission;
        }

        private void OnWorldPrint(string message, bool isCenterPrint)
        {
            // Prints that arrive while the view is unbound are dropped, not queued.
            if (View.IsBound)
            {
                m_Hud.OnPrint(message, isCenterPrint);
            }
        }

        private void OnKillFeedReceived(KillFeedReceivedEvent evt)
        {
            if (View.IsBound)
            {
                View.KillFeed.Add(ObituaryText.Format(evt.killerName, evt.victimName, evt.meansOfDeath));
                // The local player is recognised by comparing the killer's name with the bound
                // character's name. The victim is stored for Update, and a second local kill in
                // the same frame replaces the first.
                if (m_Hud?.IsBound == true && evt.killerName == m_Hud.CharacterState.CharacterName)
                {
                    m_KilledName = evt.victimName;
                }
            }
        }

        /// <summary>
        /// The killer's "You killed" line with the scoreboard's place and score. The obituary
        /// arrives ahead of the score that counts the kill, so Update shows it once the frame's
        /// messages are in.
        /// </summary>
        private void ShowKillMessage()
        {
            string victimName = m_KilledName;
            // Cleared before the checks so each kill is shown at most once; if the view or HUD is
            // unbound by then, the message is dropped.
            m_KilledName = null;
            if (!View.IsBound || m_Hud?.IsBound != true)
            {
                return;
            }

            // Collecting now, a frame after the obituary, picks up the score that includes this
            // kill.
            m_Scoreboard.Collect(m_Hud.CharacterState);
            View.CenterPrint.Show(PlayerHudText.FormatKillMessage(victimName,
                m_Scoreboard.HasLocalRank, m_Scoreboard.LocalRank, m_Scoreboard.IsLocalTied, m_Scoreboard.LocalScore));
        }

        private void OnServerPrint(string message)
        {
            // Gametype broadcasts reuse the world print path as non-centre prints.
            OnWorldPrint(message, false);
        }

        private void RefreshPresence()
        {
            if (!View.IsBound || m_Hud == null)
            {
                return;
            }

            // An unbound HUD counts as not spectating.
            var isSpectating = m_Hud.IsBound && m_Hud.Team == Jk2Team.TEAM_SPECTATOR;
            var isSpectatorView = HudPresenceRules.IsSpectatorView(isSpectating, m_Hud.IsFollowing);
            var isPlaying = m_Hud.IsAlive && !isSpectatorView;
            // Falling to death hides the status panel whatever the presence rules say, while the
            // crosshair rule receives it as an input.
            var isDead = m_Hud.IsFallingToDeath;
            var isScoreboardOpen = ScoreboardView.IsVisible;

            View.SetStatusVisible(HudPresenceRules.IsStatusDrawn(isSpectatorView, isPlaying, isScoreboardOpen) && !isDead);
            View.Crosshair.SetVisible(HudPresenceRules.IsCrosshairDrawn(isSpectatorView, isPlaying, isScoreboardOpen, isDead));
            m_TeamGame?.Refresh(m_Hud.Team);
            RefreshWarmup();

            // Spectator view takes precedence over the dead hint, and in GT_TOURNAMENT the duel
            // hint replaces the menu hint.
            if (isSpectatorView)
            {
                var isDuel = GameState.ActiveJk2Gametype == Jk2Gametype.GT_TOURNAMENT;
                View.Status.SetState(k_SpectatorTitle, isDuel ? k_DuelSpectatorHint : k_SpectatorHint);
            }
            else if (m_Hud.IsBound && !isSpectating && !isPlaying)
            {
                // Reached by a bound, non-spectating player who is not playing, for example one
                // who is not alive.
                View.Status.SetState(string.Empty, k_DeadHint);
            }
            else
            {
                // Every other case clears both status lines, including an unbound HUD.
                View.Status.SetState(string.Empty, string.Empty);
            }
        }

        private void OnScoreboardShow(ScoreboardShowEvent evt)
        {
            ScoreboardView.ShowScoreboard();
            RefreshScoreboard();
            // Presence is recomputed because an open scoreboard changes whether the status and
            // crosshair are drawn.
            RefreshPresence();
        }

        private void OnScoreboardHide(ScoreboardHideEvent evt)
        {
            // During intermission the hide request is ignored, so the scoreboard stays up until
            // OnMatchStarted hides it.
            if (!GameState.Level.IsIntermission)
            {
                ScoreboardView.HideScoreboard();
                RefreshPresence();
            }
        }

        private void RefreshScoreboard()
        {
            // Called from the refresh tick, HUD score changes, show requests and intermission; a
            // hidden scoreboard is not rebuilt.
            if (!ScoreboardView.IsVisible)
            {
                return;
            }

            var gameState = GameState;
            // Without a bound HUD, Collect receives null and the table is built with no local
            // player.
            var localState = m_Hud?.IsBound == true ? m_Hud.CharacterState : null;
            var teamGame = IsTeamGame;
            var redScore = gameState.redTeamScore.Value;
            var blueScore = gameState.blueTeamScore.Value;

            m_Scoreboard.Collect(localState);
            m_Scoreboard.Fill(ScoreboardView.Table, teamGame, redScore, blueScore, k_RedTeamTitle, k_BlueTeamTitle);
            ScoreboardView.SetStatus(m_Scoreboard.FormatStatus(teamGame, redScore, blueScore));
            ScoreboardView.SetMatchInfo(
                PlayerHudText.GetGametypeName(gameState.ActiveJk2Gametype),
                App.Model.CurrentMapName,
                PlayerHudText.FormatTimer(gameState.matchCountdown.Value));
        }
    }
}
