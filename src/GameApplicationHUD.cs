/*
 * Drives the HUD's crosshair and follow banner from client-side character state. Each frame,
 * HudCrosshairPresenter traces from the predicted view and feeds the hit into a
 * CrosshairTargetTracker stamped with the unscaled clock in milliseconds. It then updates the aim
 * dot, the lingering target name and the ally/hostile tint, writing to the view only when what is
 * shown changes. HudFollowPresenter subscribes to the bound player's follow-target changes and to
 * the followed character's name changes, so the banner text tracks renames.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    // Names the character under the centre crosshair (CG_CheckForCrosshairEntity +
    // CG_ScanForCrosshairEntity). The client's clock is authoritative, so the
    // timeline lives here rather than inside the networked target record.
    internal sealed class HudCrosshairPresenter
    {
        private const double k_MillisecondsPerSecond = 1000.0;
        private readonly MatchView m_View;
        private readonly ScoreboardView m_Scoreboard;
        private readonly NetworkedGameState m_GameState;
        private readonly CrosshairScanner m_Scanner;
        private readonly CrosshairTargetTracker m_Tracker = new();
        /// <summary>
        /// m_ShownClient, m_ShownColor and m_ShownKind mirror what the view currently displays, so
        /// updates can skip identical writes. m_IsReleased records that the name was handed to the
        /// view to fade out.
        /// </summary>
        private int m_ShownClient = CrosshairTargetTracker.k_NoClient;
        private CrosshairNameColor m_ShownColor;
        private CrosshairTargetKind m_ShownKind = CrosshairTargetKind.None;
        private bool m_IsReleased;

        internal HudCrosshairPresenter(MatchView view, ScoreboardView scoreboard, NetworkedGameState gameState)
        {
            m_View = view;
            m_Scoreboard = scoreboard;
            m_GameState = gameState;
            m_Scanner = new CrosshairScanner(ServiceLocator.Get<CharacterTables>().Weapons);
        }

        internal void Reset()
        {
            m_Tracker.Reset();
            m_ShownClient = CrosshairTargetTracker.k_NoClient;
            m_ShownKind = CrosshairTargetKind.None;
            m_IsReleased = false;
        }

        /// <summary>
        /// Every early exit goes through Clear, which also resets the tracker, so a name cannot
        /// linger across a frame in which names are not drawn.
        /// </summary>
        internal void Tick(ClientPlayerCharacter player)
        {
            if (player == null || player.PredictedState == null)
            {
                Clear();
                return;
            }

            NetworkedCharacterState local = player.CharacterState;
            bool isSpectatorView = HudPresenceRules.IsSpectatorView(local.IsSpectator, player.IsFollowing);
            if (!HudPresenceRules.AreCrosshairNamesDrawn(isSpectatorView, local.IsAlive, m_Scoreboard.IsVisible))
            {
                Clear();
                return;
            }

            Game.Characters.Shared.PlayerState predicted = player.PredictedState;

            // The camera orbits the entity it follows (CG_CalcViewValues uses cg.snap->ps);
            // the eyes stay with the body being driven.
            int viewerClient = player.IsFollowing ? player.FollowClientNum : player.Networked.EntityNumber;
            // Clamped to at least 1 because the tracker treats a stored time of 0 as never
            // scanned; for example, an unscaled time of 0.0004 s gives 0 ms, which is raised to 1.
            int now = Mathf.Max((int)(Time.unscaledTimeAsDouble * k_MillisecondsPerSecond), 1);
            CrosshairHit hit = m_Scanner.Scan(predicted, !player.IsFirstPerson, viewerClient, viewerClient);

            UpdateAimPoint(hit);
            m_Tracker.Scan(hit.entityNum, hit.isMindTricked, now);

            // Gametype values of 5 and above are treated as team games, the same test the menu
            // controller uses.
            bool isTeamGame = (int)m_GameState.ActiveJk2Gametype >= 5;
            PlayerHudState viewerHud = player.HudState;

            // Mind tricks aim at another character's illusion until the viewer's wall is broken.
            bool isTargeted = hit.player != null && !hit.isMindTricked;

            // Name and tint use different sources: the name follows the tracker's lingering
            // client, while the tint reads only this frame's hit.
            UpdateName(hit, isTargeted, isTeamGame, viewerHud, now);
            // The viewer's team comes from the predicted state's persistent team slot, not from
            // the networked character record.
            UpdateTint(hit, isTargeted && HudPresenceRules.IsCrosshairTinted(isSpectatorView), isTeamGame, (Jk2Team)predicted.persistant[(int)PersistantIndex.PERS_TEAM], viewerHud);
        }

        private void UpdateName(CrosshairHit hit, bool isTargeted, bool isTeamGame, PlayerHudState hudState, int now)
        {
            // Returns a client only while its fade is above zero. With 1000 ms name time and 200
            // ms fade, a target stamped at 5000 reads 1.0 until 5800, 0.5 at 5900, and nothing
            // from 6000.
            int entityNum = m_Tracker.GetNameClient(now);

            // With names off nothing counts as shown, so the name comes back as soon as they are on.
            if (entityNum == CrosshairTargetTracker.k_NoClient || !m_View.Crosshair.AreNamesEnabled)
            {
                ClearName();
                return;
            }

            // The linger outlives the sight: the name holds its last values while it fades.
            if (!isTargeted || hit.entityNum != entityNum)
            {
                // ReleaseName is sent once per loss of sight; m_IsReleased also forces the next
                // real sighting to show again, even for the same client and color.
                if (!m_IsReleased)
                {
                    m_IsReleased = true;
                    m_View.Crosshair.ReleaseName();
                }
                return;
            }

            NetworkedPlayerCharacter target = hit.player;
            CrosshairNameColor color = CrosshairTargetTracker.GetNameColor(
                isTeamGame, target.Team,
                hudState.isDueling, hudState.duelIndex, entityNum, target.RemoteState.IsDueling);

            // No writes while a fade re-reads the same value.
            if (entityNum == m_ShownClient && color == m_ShownColor && !m_IsReleased)
                return;

            m_ShownClient = entityNum;
            m_ShownColor = color;
            m_IsReleased = false;
            m_View.Crosshair.ShowName(target.CharacterState.CharacterName, color);
        }

        /// <summary>
        /// The kind stays None unless tinting is allowed and this frame's hit is a targeted player;
        /// the view is touched only when the kind changes.
        /// </summary>
        private void UpdateTint(CrosshairHit hit, bool isTinted, bool isTeamGame, Jk2Team viewerTeam, PlayerHudState hudState)
        {
            CrosshairTargetKind kind = CrosshairTargetKind.None;

            if (isTinted)
            {
                NetworkedPlayerCharacter target = hit.player;
                kind = CrosshairTargetTracker.GetTargetKind(
                    isTeamGame, viewerTeam, target.Team,
                    hudState.isDueling, hudState.duelIndex, hit.entityNum, target.RemoteState.IsDueling);
            }

            if (kind != m_ShownKind)
            {
                m_ShownKind = kind;
                m_View.Crosshair.SetTarget(kind);
            }
        }

        /// <summary>
        /// The end point is converted to viewport coordinates, running 0 to 1 across the screen,
        /// with depth in z.
        /// </summary>
        private void UpdateAimPoint(CrosshairHit hit)
        {
            // Only a trace that reached a real end point (CG_CalcMuzzlePoint) draws the dot.
            if (hit.hasEndPoint && LocalViewer.TryGetCamera(out Camera camera))
                m_View.Crosshair.SetAimPoint(camera.WorldToViewportPoint(hit.endPoint));
            else
                m_View.Crosshair.ResetAimPoint();
        }

        /// <summary>
        /// Resets the tracker first, so the next valid sighting starts a fresh linger instead of
        /// resuming an old one.
        /// </summary>
        private void Clear()
        {
            m_Tracker.Reset();
            ClearName();
            m_View.Crosshair.ResetAimPoint();

            if (m_ShownKind != CrosshairTargetKind.None)
            {
                m_ShownKind = CrosshairTargetKind.None;
                m_View.Crosshair.SetTarget(CrosshairTargetKind.None);
            }
        }

        /// <summary>
        /// The early return keeps the view from being told to clear a name it isn't showing.
        /// </summary>
        private void ClearName()
        {
            if (m_ShownClient == CrosshairTargetTracker.k_NoClient)
                return;

            m_ShownClient = CrosshairTargetTracker.k_NoClient;
            m_IsReleased = false;
            m_View.Crosshair.ClearName();
        }
    }

    // Shows the name of whoever the camera is locked onto (CG_DrawSpectator).
    internal sealed class HudFollowPresenter
    {
        private readonly MatchView m_View;
        private ClientPlayerCharacter m_Player;
        private NetworkedCharacterState m_Target;

        internal HudFollowPresenter(MatchView view)
        {
            m_View = view;
        }

        /// <summary>
        /// Unbinds first, so rebinding, even to the same player, never leaves a second
        /// OnFollowTargetChanged subscription. Refresh then shows the current target at once
        /// instead of waiting for a change.
        /// </summary>
        internal void Bind(ClientPlayerCharacter player)
        {
            Unbind();
            if (player == null)
                return;

            m_Player = player;
            m_Player.OnFollowTargetChanged += OnFollowTargetChanged;
            Refresh();
        }

        /// <summary>
        /// Also detaches the rename handler from the followed character through SetTarget(null);
        /// with nothing bound, it only clears the target.
        /// </summary>
        internal void Unbind()
        {
            if (m_Player != null)
            {
                m_Player.OnFollowTargetChanged -= OnFollowTargetChanged;
                m_Player = null;
            }

            SetTarget(null);
        }

        // The banner is its own absolute page, so this reads the record rather than asking
        // whether the menu page is current. The caller hides again when the page leaves.
        internal void Refresh()
        {
            OnFollowTargetChanged(m_Player != null ? m_Player.FollowClientNum : CrosshairTargetTracker.k_NoClient);
        }

        private void OnFollowTargetChanged(int clientNum)
        {
            if (clientNum == CrosshairTargetTracker.k_NoClient)
            {
                SetTarget(null);
                m_View.Follow.Hide();
                return;
            }

            // If the client number isn't among the spawned characters, the banner still shows,
            // with an empty name and no rename handler attached.
            SetTarget(FindCharacterState(clientNum));
            m_View.Follow.Show(m_Target != null ? m_Target.CharacterName : string.Empty);
        }

        private void OnTargetNameChanged(string characterName)
        {
            m_View.Follow.Show(characterName);
        }

        /// <summary>
        /// Moves the single OnCharacterNameChanged subscription from the old target to the new one;
        /// passing null just drops it.
        /// </summary>
        private void SetTarget(NetworkedCharacterState target)
        {
            if (m_Target != null)
                m_Target.OnCharacterNameChanged -= OnTargetNameChanged;

            m_Target = target;

            if (m_Target != null)
                m_Target.OnCharacterNameChanged += OnTargetNameChanged;
        }

        /// <summary>
        /// Searches the spawned player characters in order by entity number and returns null when
        /// none matches.
        /// </summary>
        private static NetworkedCharacterState FindCharacterState(int clientNum)
        {
            IReadOnlyList<NetworkedPlayerCharacter> spawned = NetworkedPlayerCharacter.Spawned;
            for (int i = 0; i < spawned.Count; i++)
            {
                if (spawned[i].EntityNumber == clientNum)
                    return spawned[i].CharacterState;
            }
            return null;
        }
    }
}
