/*
 * Runs a Jedi Knight-style match ruleset for up to 32 client slots: team and flag scoring, duel
 * rotation, warmup, intermission and exit, voting, chat routing, team changes and spectator
 * follow. The host supplies the clock, gametype and side effects such as spawning, sounds and map
 * changes, while LevelState and per-client GameRulesClient objects hold the shared state. Almost
 * every score or roster change ends in CalculateRanks, which re-sorts clients, republishes ranks
 * and scores, and then runs CheckExitRules. RunFrame does nothing until InitGame clears the
 * restarted flag set by the constructor, and MapRestart or ExitLevel set that flag again.
 */
using System;
using System.Text;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Owns the level and client table, so hosts must route connects, team commands, pickups, frags
    /// and per-frame ticks through one instance for the counts and sorted order to stay consistent.
    /// </summary>
    public sealed class GameRulesSystem
    {
        private const int k_MillisecondsPerMinute = 60000;
        private const int k_MinIntermissionMs = 5000;
        private const int k_ReadyTimeoutMs = 10000;
        private const int k_DuelRotationDelayMs = 2000;
        private const int k_DuelRoundIntermissionMs = 4000;
        /// <summary>
        /// Limited to 16 because the ready state is packed one bit per client number into an int
        /// mask, and only clients 0 to 15 get a bit.
        /// </summary>
        private const int k_MaxReadyMaskClients = 16;
        private const string k_KillLimitText = "hit the kill limit.";
        /// <summary>
        /// Team-rank codes written into persistant[2] by AssignRanks in team gametypes: 0 red
        /// leads, 1 blue leads, 2 tied.
        /// </summary>
        private const int k_RankRedLeads = 0;
        private const int k_RankBlueLeads = 1;
        private const int k_RankTeamsTied = 2;
        /// <summary>
        /// Name color digits passed with each ChatDelivery, one per SayMode.
        /// </summary>
        private const char k_ColorGreen = '2';
        private const char k_ColorCyan = '5';
        private const char k_ColorMagenta = '6';
        private const int k_VoteExecuteDelayMs = 3000;
        private const string k_VoteMapRestart = "map_restart";
        private const string k_VoteNextMap = "nextmap";
        private const string k_VoteMap = "map";
        private const string k_VoteGametype = "g_gametype";
        private const string k_VoteKick = "kick";
        private const string k_VoteClientKick = "clientkick";
        private const string k_VoteDoWarmup = "g_doWarmup";
        private const string k_VoteTimelimit = "timelimit";
        private const string k_VoteFraglimit = "fraglimit";
        private const string k_InvalidVoteMessage = "Invalid vote string.";
        private const string k_VoteCommandsMessage =
            "Vote commands are: " + k_VoteMapRestart + ", " + k_VoteNextMap + ", " +
            k_VoteMap + " <mapname>, " + k_VoteGametype + " <n>, " + k_VoteKick + " <player>, " +
            k_VoteClientKick + " <clientnum>, " + k_VoteDoWarmup + ", " + k_VoteTimelimit +
            " <time>, " + k_VoteFraglimit + " <frags>.";
        /// <summary>
        /// Canonical spellings for callvote; FindVoteCommand matches user input against these
        /// without regard to case and hands back this spelling.
        /// </summary>
        private static readonly string[] s_VoteCommands =
        {
            k_VoteMapRestart,
            k_VoteNextMap,
            k_VoteMap,
            k_VoteGametype,
            k_VoteKick,
            k_VoteClientKick,
            k_VoteDoWarmup,
            k_VoteTimelimit,
            k_VoteFraglimit
        };
        /// <summary>
        /// Indexed by gametype number in TryBuildVote, so the nine entries cover numbers 0 to 8 and
        /// anything outside that range is rejected.
        /// </summary>
        private static readonly string[] s_GameNames =
        {
            "Free For All", "Holocron FFA", "Jedi Master", "Duel", "Single Player", "Team FFA",
            "N/A", "Capture the Flag", "Capture the Ysalamiri"
        };
        /// <summary>
        /// Pending vote command and argument kept between TryBuildVote and ExecuteVote; ClearVote
        /// resets both.
        /// </summary>
        private string m_VoteCommand = string.Empty;
        private string m_VoteArgument = string.Empty;
        private const int k_TeamSwitchDelayMs = 5000;
        private const int k_KillHealth = -999;
        /// <summary>
        /// Stored in spectatorClient for "follow1" and "follow2" requests; CalculateRanks also uses
        /// -1 to mean "no follow target picked yet".
        /// </summary>
        private const int k_FollowFirstPlayer = -1;
        private const int k_FollowSecondPlayer = -2;
        private const string k_TeamArgumentFree = "f";
        private const string k_TeamArgumentSpectator = "s";
        private const char k_ConsoleColorEscape = '\x1b';
        private const char k_FirstPrintableChar = ' ';
        private const string k_White = "^7";
        private const int k_CtfCaptureBonus = 100;
        private const int k_CtfTeamBonus = 25;
        private const int k_CtfRecoveryBonus = 10;
        private const int k_CtfFlagBonus = 10;
        private const int k_CtfFragCarrierBonus = 20;
        private const int k_CtfCarrierDangerProtectBonus = 5;
        private const int k_CtfCarrierProtectBonus = 2;
        private const int k_CtfFlagDefenseBonus = 10;
        private const int k_CtfReturnFlagAssistBonus = 10;
        private const int k_CtfFragCarrierAssistBonus = 10;
        private const float k_CtfTargetProtectRadius = 25.4f;
        private const float k_CtfAttackerProtectRadius = 25.4f;
        private const int k_CtfCarrierDangerProtectTimeout = 8000;
        private const int k_CtfFragCarrierAssistTimeout = 10000;
        private const int k_CtfReturnFlagAssistTimeout = 10000;
        private const int k_RewardSpriteTime = 2000;
        private const int k_TakeFlagSoundDelay = 10000;
        /// <summary>
        /// Written into lasthurtcarrier of every opponent when a flag is captured.
        /// </summary>
        private const int k_LastHurtCarrierAfterCapture = -5;
        /// <summary>
        /// Duration given to a grabbed flag powerup so it cannot run out while carried.
        /// </summary>
        private const int k_FlagNeverExpires = int.MaxValue;
        private const int k_NoMessageIndex = -1;
        /// <summary>
        /// Return codes from the flag touch handlers: 0 for TouchOurFlag paths, -1 when an enemy
        /// flag is picked up.
        /// </summary>
        private const int k_PickupNoRespawn = 0;
        private const int k_PickupNeverRespawn = -1;
        private const int k_AwardFlags = 231496;
        private const int k_DuelPlayerCount = 2;
        private const int k_MillisecondsPerSecond = 1000;
        private const int k_WarmupRestartGuardMs = 10000;
        /// <summary>
        /// Cache for the ITeamGameHost cast, filled on first use by the TeamHost property.
        /// </summary>
        private ITeamGameHost m_TeamHost;
        private readonly TeamGameState m_TeamGame = new TeamGameState();

        /// <summary>
        /// Host clock; every timer in this class compares it against millisecond constants.
        /// </summary>
        private int Time => m_Host.Time;

        private Jk2Gametype Gametype => m_Host.Gametype;

        /// <summary>
        /// Only the two flag gametypes notify the team host of flag status changes.
        /// </summary>
        private bool IsFlagGame => Gametype == Jk2Gametype.GT_CTF || Gametype == Jk2Gametype.GT_CTY;

        /// <summary>
        /// Lazily casts the host and throws on first use if it does not implement ITeamGameHost, so
        /// team-only paths must not run for a plain host.
        /// </summary>
        private ITeamGameHost TeamHost
        {
            get
            {
                if (m_TeamHost == null)
                    m_TeamHost = m_Host as ITeamGameHost;

                if (m_TeamHost == null)
                {
                    throw new InvalidOperationException(
                        "[GameRulesSystem] Der Host muss fuer GT_CTF/GT_CTY ITeamGameHost implementieren.");
                }

                return m_TeamHost;
            }
        }

        public TeamGameState TeamGame => m_TeamGame;

        /// <summary>
        /// Uses a soft cast, unlike TeamHost, so it can run for any host during InitGame; flag
        /// setup is skipped outside flag gametypes.
        /// </summary>
        public void TeamInitGame()
        {
            m_TeamGame.Clear();
            (m_Host as ITeamGameHost)?.ResetGametypeObjects();
            if (!IsFlagGame)
                return;

            // Seeds both statuses with -1, a value no real status equals, so the FLAG_ATBASE set
            // by ResetFlags below counts as a change and the host is told.
            m_TeamGame.redStatus = (FlagStatus)(-1);
            m_TeamGame.blueStatus = (FlagStatus)(-1);
            ResetFlags();
        }

        /// <summary>
        /// Swaps red and blue; free and spectator come back unchanged.
        /// </summary>
        public static Jk2Team OtherTeam(Jk2Team team)
        {
            switch (team)
            {
                case Jk2Team.TEAM_RED: return Jk2Team.TEAM_BLUE;
                case Jk2Team.TEAM_BLUE: return Jk2Team.TEAM_RED;
                default: return team;
            }
        }

        public static string TeamName(Jk2Team team)
        {
            switch (team)
            {
                case Jk2Team.TEAM_RED: return "RED";
                case Jk2Team.TEAM_BLUE: return "BLUE";
                case Jk2Team.TEAM_SPECTATOR: return "SPECTATOR";
                default: return "FREE";
            }
        }

        /// <summary>
        /// For capture messages the team index is flipped: 1 becomes 2 and any other value becomes
        /// 1.
        /// </summary>
        private void PrintCTFMessage(int plIndex, int teamIndex, CtfMessage ctfMessage)
        {
            if (ctfMessage == CtfMessage.CTFMESSAGE_PLAYER_CAPTURED_FLAG)
                teamIndex = teamIndex == 1 ? 2 : 1;
            TeamHost.SendCtfMessage(plIndex, teamIndex, ctfMessage);
        }

        /// <summary>
        /// Picks the global sound from the scores before the points are added, then adds them; the
        /// other team is red unless the scoring team is red.
        /// </summary>
        public void AddTeamScore(Vector3 origin, Jk2Team team, int score)
        {
            int[] score_array = m_Level.teamScores;
            Jk2Team other = team == Jk2Team.TEAM_RED ? Jk2Team.TEAM_BLUE : Jk2Team.TEAM_RED;
            var our_score = score_array[(int)team];
            var their_score = score_array[(int)other];
            var same_team = team == Jk2Team.TEAM_RED;
            GlobalTeamSound sound;
            // Example: red 2, blue 3, red scores 1 gives 3 == 3, tied; red 3, blue 3 gives 4 > 3
            // from level, took lead; red 4, blue 3 just scored.
            if (our_score + score == their_score)
                sound = GlobalTeamSound.GTS_TEAMS_ARE_TIED;
            else if (our_score <= their_score && our_score + score > their_score)
                sound = same_team ? GlobalTeamSound.GTS_REDTEAM_TOOK_LEAD : GlobalTeamSound.GTS_BLUETEAM_TOOK_LEAD;
            else
                sound = same_team ? GlobalTeamSound.GTS_REDTEAM_SCORED : GlobalTeamSound.GTS_BLUETEAM_SCORED;
            TeamHost.PlayGlobalTeamSound(origin, sound);
            score_array[(int)team] += score;
        }

        /// <summary>
        /// TEAM_FREE only records the neutral flag status and never triggers a host update; red and
        /// blue notify the host only when the value actually changed in a flag gametype.
        /// </summary>
        public void SetFlagStatus(Jk2Team team, FlagStatus status)
        {
            bool changed = false;
            switch (team)
            {
                case Jk2Team.TEAM_RED:
                    changed = m_TeamGame.redStatus != status;
                    m_TeamGame.redStatus = status;
                    break;
                case Jk2Team.TEAM_BLUE:
                    changed = m_TeamGame.blueStatus != status;
                    m_TeamGame.blueStatus = status;
                    break;
                case Jk2Team.TEAM_FREE:
                    m_TeamGame.flagStatus = status;
                    break;
            }

            if (changed && IsFlagGame)
                TeamHost.SetFlagStatus(m_TeamGame.redStatus, m_TeamGame.blueStatus);
        }

        /// <summary>
        /// Tags that are not one of the three flag powerups are ignored.
        /// </summary>
        public void CheckDroppedItem(int giTag)
        {
            if (TryGetFlagTeam(giTag, out Jk2Team team))
                SetFlagStatus(team, FlagStatus.FLAG_DROPPED);
        }

        /// <summary>
        /// Scores a kill in a flag gametype by the first matching case: fragging an enemy flag
        /// carrier, defending a hurt teammate, defending near the own flag, or defending near the
        /// own carrier. Only one bonus is given per frag; same-team, self and null cases score
        /// nothing.
        /// </summary>
        public void FragBonuses(GameRulesClient targ, GameRulesClient attacker, int[] targPowerups)
        {
            if (!IsFlagGame || targ == null || attacker == null || targ == attacker || OnSameTeam(targ, attacker))
                return;

            Jk2Team targetTeam = targ.sessionTeam;
            Jk2Team enemyTeam = OtherTeam(targetTeam);
            Powerup enemyFlag = targetTeam == Jk2Team.TEAM_RED ? Powerup.PW_BLUEFLAG : Powerup.PW_REDFLAG;
            Powerup allyFlag = targetTeam == Jk2Team.TEAM_RED ? Powerup.PW_REDFLAG : Powerup.PW_BLUEFLAG;

            // The fragged carrier always wins, regardless of protection or
            // nearby friendly-flag logic.
            if (targPowerups[(int)enemyFlag] != 0)
            {
                // Stamping lastfraggedcarrier lets GiveCaptureBonuses pay a frag-assist if a
                // capture follows within 10 seconds.
                attacker.teamState.lastfraggedcarrier = Time;
                TeamHost.AddScore(attacker, k_CtfFragCarrierBonus);
                attacker.teamState.fragcarrier++;
                PrintCTFMessage(attacker.clientNum, (int)targetTeam,
                    CtfMessage.CTFMESSAGE_FRAGGED_FLAG_CARRIER);
                // Clears lasthurtcarrier on the attacker's teammates, so none of them can also
                // earn the danger-protection bonus for this carrier.
                foreach (GameRulesClient attackerMate in m_Clients)
                {
                    if (attackerMate != null && attackerMate.sessionTeam == enemyTeam)
                        attackerMate.teamState.lasthurtcarrier = 0;
                }
                return;
            }

            // Independent danger protection.
            if (targ.teamState.lasthurtcarrier != 0 &&
                Time - targ.teamState.lasthurtcarrier < k_CtfCarrierDangerProtectTimeout)
            {
                TeamHost.AddScore(attacker, k_CtfCarrierDangerProtectBonus);
                attacker.teamState.carrierdefense++;
                targ.teamState.lasthurtcarrier = 0;
                AwardDefend(attacker);
                return;
            }

            // The remaining bonuses need a red or blue attacker because they look up that team's
            // flag.
            if (attacker.sessionTeam != Jk2Team.TEAM_RED && attacker.sessionTeam != Jk2Team.TEAM_BLUE)
                return;

            // Takes the first client slot whose powerups show the target team's own flag, i.e. the
            // attacker's side carrier in red/blue play.
            GameRulesClient teamCarrier = null;
            foreach (GameRulesClient ally in m_Clients)
            {
                if (ally != null && ally.ps.powerups[(int)allyFlag] != 0)
                {
                    teamCarrier = ally;
                    break;
                }
            }

            // Without a flag position from the host neither base nor carrier defense can be
            // judged.
            if (!TeamHost.FindFlag(attacker.sessionTeam, out Vector3 flagOrigin))
                return;

            // Plain Euclidean distances; either the victim or the attacker within 25.4 units of
            // the flag counts as base defense.
            float targetDistance = (targ.ps.origin - flagOrigin).magnitude;
            float attackerDistance = (attacker.ps.origin - flagOrigin).magnitude;
            bool enemyLives = attacker.sessionTeam != targ.sessionTeam;
            if ((targetDistance < k_CtfTargetProtectRadius ||
                attackerDistance < k_CtfAttackerProtectRadius) && enemyLives)
            {
                TeamHost.AddScore(attacker, k_CtfFlagDefenseBonus);
                attacker.teamState.basedefense++;
                AwardDefend(attacker);
                return;
            }
            // Carrier defense needs a carrier other than the attacker and the attacker near the
            // carrier or near the flag.
            if (teamCarrier != null && teamCarrier != attacker &&
                ((attacker.ps.origin - teamCarrier.ps.origin).magnitude < k_CtfAttackerProtectRadius ||
                attackerDistance < k_CtfAttackerProtectRadius) && enemyLives)
            {
                TeamHost.AddScore(attacker, k_CtfCarrierProtectBonus);
                attacker.teamState.carrierdefense++;
                AwardDefend(attacker);
                return;
            }
        }

        /// <summary>
        /// Stamps the attacker's lasthurtcarrier when it hurts an enemy who carries a flag or has a
        /// nonzero generic1, feeding the danger-protection check in FragBonuses.
        /// </summary>
        public void CheckHurtCarrier(GameRulesClient targ, GameRulesClient attacker)
        {
            if (targ == null || attacker == null)
                return;
            Powerup enemyFlag = targ.sessionTeam == Jk2Team.TEAM_RED ? Powerup.PW_BLUEFLAG : Powerup.PW_REDFLAG;
            bool enemyHurt = targ.sessionTeam != attacker.sessionTeam;
            if (targ.ps.powerups[(int)enemyFlag] != 0 && enemyHurt)
                attacker.teamState.lasthurtcarrier = Time;
            if (targ.ps.generic1 != 0 && enemyHurt)
                attacker.teamState.lasthurtcarrier = Time;
        }

        /// <summary>
        /// Only red and blue are reset; other teams return false with a zero origin and leave the
        /// status alone. The host's result says whether a flag entity was found, and the status
        /// becomes FLAG_ATBASE either way.
        /// </summary>
        public bool ResetFlag(Jk2Team team, out Vector3 origin)
        {
            origin = Vector3.zero;
            if (team != Jk2Team.TEAM_RED && team != Jk2Team.TEAM_BLUE)
                return false;

            bool hadFlag = TeamHost.ResetFlag(team, out origin);
            SetFlagStatus(team, FlagStatus.FLAG_ATBASE);
            return hadFlag;
        }

        /// <summary>
        /// Outside flag gametypes this does nothing, so TeamHost is never touched there.
        /// </summary>
        public void ResetFlags()
        {
            if (IsFlagGame)
            {
                ResetFlag(Jk2Team.TEAM_RED, out _);
                ResetFlag(Jk2Team.TEAM_BLUE, out _);
            }
        }

        /// <summary>
        /// A false hasEntity, such as a neutral flag that ResetFlag refused, only logs a warning
        /// and plays no sound.
        /// </summary>
        private void ReturnFlagSound(bool hasEntity, Vector3 origin, Jk2Team team)
        {
            if (!hasEntity)
            {
                Debug.LogWarning("[GameRulesSystem] Warning:  NULL passed to Team_ReturnFlagSound");
                return;
            }

            GlobalTeamSound sound = team == Jk2Team.TEAM_BLUE
                ? GlobalTeamSound.GTS_RED_RETURN
                : GlobalTeamSound.GTS_BLUE_RETURN;
            TeamHost.PlayGlobalTeamSound(origin, sound);
        }

        /// <summary>
        /// Throttles the taken sound: each branch stays silent when the status it checks is away
        /// from base and the stored taken time is under 10 s old, else it stamps the time. Example:
        /// Time 25000, taken at 18000, 18000 &gt; 15000, so no sound.
        /// </summary>
        private void TakeFlagSound(Vector3 origin, Jk2Team team)
        {
            switch (team)
            {
                case Jk2Team.TEAM_RED:
                    if (m_TeamGame.blueStatus != FlagStatus.FLAG_ATBASE &&
                        m_TeamGame.blueTakenTime > Time - k_TakeFlagSoundDelay)
                    {
                        return;
                    }

                    m_TeamGame.blueTakenTime = Time;
                    break;
                case Jk2Team.TEAM_BLUE:
                    if (m_TeamGame.redStatus != FlagStatus.FLAG_ATBASE &&
                        m_TeamGame.redTakenTime > Time - k_TakeFlagSoundDelay)
                    {
                        return;
                    }

                    m_TeamGame.redTakenTime = Time;
                    break;
            }

            GlobalTeamSound sound = team == Jk2Team.TEAM_BLUE
                ? GlobalTeamSound.GTS_RED_TAKEN
                : GlobalTeamSound.GTS_BLUE_TAKEN;
            TeamHost.PlayGlobalTeamSound(origin, sound);
        }

        /// <summary>
        /// Any team other than blue plays the red capture sound.
        /// </summary>
        private void CaptureFlagSound(Vector3 origin, Jk2Team team)
        {
            GlobalTeamSound sound = team == Jk2Team.TEAM_BLUE
                ? GlobalTeamSound.GTS_BLUE_CAPTURE
                : GlobalTeamSound.GTS_RED_CAPTURE;
            TeamHost.PlayGlobalTeamSound(origin, sound);
        }

        /// <summary>
        /// Resets the flag, plays the return sound and announces it; a neutral flag gets no
        /// announcement.
        /// </summary>
        public void ReturnFlag(Jk2Team team)
        {
            bool hadFlag = ResetFlag(team, out Vector3 origin);
            ReturnFlagSound(hadFlag, origin, team);
            if (team != Jk2Team.TEAM_FREE)
                PrintCTFMessage(k_NoMessageIndex, (int)team, CtfMessage.CTFMESSAGE_FLAG_RETURNED);
        }

        /// <summary>
        /// Freeing a flag entity sends that flag home; other item tags are ignored.
        /// </summary>
        public void FreeEntity(int giTag)
        {
            if (TryGetFlagTeam(giTag, out Jk2Team team))
                ReturnFlag(team);
        }

        /// <summary>
        /// Unknown tags fall back to TEAM_FREE, which ResetFlag refuses, so only the warning in
        /// ReturnFlagSound results.
        /// </summary>
        public void DroppedFlagThink(int giTag)
        {
            Jk2Team team = TryGetFlagTeam(giTag, out Jk2Team flagTeam) ? flagTeam : Jk2Team.TEAM_FREE;
            bool hadFlag = ResetFlag(team, out Vector3 origin);
            ReturnFlagSound(hadFlag, origin, team);
        }

        /// <summary>
        /// Handles a player touching its own team's flag: a dropped flag is returned for a recovery
        /// bonus, a flag at base with an enemy flag carried is a capture, and a flag at base
        /// without one does nothing. Every path returns 0.
        /// </summary>
        public int TouchOurFlag(in FlagEntityInfo ent, GameRulesClient other, Jk2Team team)
        {
            Powerup otherFlag = other.sessionTeam == Jk2Team.TEAM_RED ? Powerup.PW_BLUEFLAG : Powerup.PW_REDFLAG;
            if (ent.isDropped)
            {
                PrintCTFMessage(other.clientNum, (int)team,
                    CtfMessage.CTFMESSAGE_PLAYER_RETURNED_FLAG);
                TeamHost.AddScore(other, k_CtfRecoveryBonus);
                other.teamState.flagrecovery++;
                other.teamState.lastreturnedflag = Time;
                bool hadFlag = ResetFlag(team, out Vector3 origin);
                ReturnFlagSound(hadFlag, origin, team);
                return k_PickupNoRespawn;
            }

            // At base and not carrying the enemy flag: nothing to do.
            if (other.ps.powerups[(int)otherFlag] == 0)
            {
                return k_PickupNoRespawn;
            }

            // Capture order matters: the carried flag is cleared and the team score added before
            // the sound, the team bonuses and the flag reset, and CalculateRanks runs last so exit
            // rules see the new score.
            PrintCTFMessage(other.clientNum, (int)team,
                CtfMessage.CTFMESSAGE_PLAYER_CAPTURED_FLAG);
            other.ps.powerups[(int)otherFlag] = 0;
            m_TeamGame.last_flag_capture = Time;
            m_TeamGame.last_capture_team = team;
            AddTeamScore(ent.trBase, other.sessionTeam, 1);
            other.teamState.captures++;
            Award(other, 2048);
            other.ps.persistant[14]++;
            TeamHost.AddScore(other, k_CtfCaptureBonus);

            CaptureFlagSound(ent.trBase, team);
            GiveCaptureBonuses(other);
            ResetFlags();
            CalculateRanks();
            return k_PickupNoRespawn;
        }

        /// <summary>
        /// Walks all slots after a capture: opponents get lasthurtcarrier set to -5, teammates get
        /// the team bonus, and any teammate including the capturer may add one assist, where a
        /// return within 10 s takes precedence over a carrier frag within 10 s.
        /// </summary>
        private void GiveCaptureBonuses(GameRulesClient other)
        {
            foreach (GameRulesClient teammate in m_Clients)
            {
                if (teammate == null)
                    continue;
                if (teammate.sessionTeam != other.sessionTeam)
                {
                    teammate.teamState.lasthurtcarrier = k_LastHurtCarrierAfterCapture;
                    continue;
                }
                // The capturer already received the capture bonus, so it is excluded from the flat
                // team bonus.
                if (teammate != other)
                    TeamHost.AddScore(teammate, k_CtfTeamBonus);
                if (teammate.teamState.lastreturnedflag + k_CtfReturnFlagAssistTimeout > Time)
                {
                    TeamHost.AddScore(teammate, k_CtfReturnFlagAssistBonus);
                    AwardAssist(other, teammate);
                    continue;
                }
                if (teammate.teamState.lastfraggedcarrier + k_CtfFragCarrierAssistTimeout > Time)
                {
                    TeamHost.AddScore(teammate, k_CtfFragCarrierAssistBonus);
                    AwardAssist(other, teammate);
                }
            }
        }

        /// <summary>
        /// Gives the toucher the touched team's flag powerup for int.MaxValue, marks the flag
        /// taken, pays the pickup bonus and records flagsince; -1 tells the caller the flag entity
        /// should not respawn.
        /// </summary>
        public int TouchEnemyFlag(in FlagEntityInfo ent, GameRulesClient other, Jk2Team team)
        {
            PrintCTFMessage(other.clientNum, (int)team,
                CtfMessage.CTFMESSAGE_PLAYER_GOT_FLAG);
            Powerup flag = team == Jk2Team.TEAM_RED ? Powerup.PW_REDFLAG : Powerup.PW_BLUEFLAG;
            other.ps.powerups[(int)flag] = k_FlagNeverExpires;
            SetFlagStatus(team, FlagStatus.FLAG_TAKEN);
            TeamHost.AddScore(other, k_CtfFlagBonus);
            other.teamState.flagsince = Time;
            TakeFlagSound(ent.trBase, team);

            return k_PickupNeverRespawn;
        }

        /// <summary>
        /// Dispatches on whether the flag belongs to the toucher's session team.
        /// </summary>
        public int PickupTeam(in FlagEntityInfo ent, GameRulesClient other, Jk2Team team)
        {
            if (team == other.sessionTeam)
                return TouchOurFlag(in ent, other, team);

            return TouchEnemyFlag(in ent, other, team);
        }

        /// <summary>
        /// Maps a powerup tag to its flag team; non-flag tags report false with TEAM_FREE.
        /// </summary>
        private static bool TryGetFlagTeam(int giTag, out Jk2Team team)
        {
            switch ((Powerup)giTag)
            {
                case Powerup.PW_REDFLAG:
                    team = Jk2Team.TEAM_RED;
                    return true;
                case Powerup.PW_BLUEFLAG:
                    team = Jk2Team.TEAM_BLUE;
                    return true;
                case Powerup.PW_NEUTRALFLAG:
                    team = Jk2Team.TEAM_FREE;
                    return true;
            }

            team = Jk2Team.TEAM_FREE;
            return false;
        }

        /// <summary>
        /// Clears every bit in the k_AwardFlags mask before setting the new one, so a client shows
        /// a single award at a time, and asks the host to show it for 2 seconds.
        /// </summary>
        private void Award(GameRulesClient client, int awardFlag)
        {
            client.ps.eFlags = (client.ps.eFlags & ~k_AwardFlags) | awardFlag;
            TeamHost.SetRewardTime(client, Time + k_RewardSpriteTime);
        }

        /// <summary>
        /// Counts a defend in persistant[11] and shows the defend award flag.
        /// </summary>
        private void AwardDefend(GameRulesClient attacker)
        {
            attacker.ps.persistant[11]++;
            Award(attacker, 65536);
        }

        /// <summary>
        /// The assist is counted on the capturer's teamState but shown on the assisting player.
        /// </summary>
        private void AwardAssist(GameRulesClient capturer, GameRulesClient player)
        {
            capturer.teamState.assists++;
            player.ps.persistant[12]++;
            Award(player, 131072);
        }

        /// <summary>
        /// Keeps the duel filled, and for other gametypes runs warmup, where warmupTime 0 means no
        /// warmup, -1 means waiting for players and a positive value is the warmup end time.
        /// </summary>
        public void CheckTournament()
        {
            if (m_Level.numPlayingClients == 0)
                return;
            // Duels never use warmup: missing players are pulled from the spectator queue and the
            // two duelists are taken from the top of the sorted order.
            if (Gametype == Jk2Gametype.GT_TOURNAMENT)
            {
                if (m_Level.numPlayingClients < k_DuelPlayerCount)
                {
                    AddTournamentPlayer();
                    if (m_Level.numPlayingClients >= k_DuelPlayerCount)
                        SetDuelists();
                }
                bool missingDuelist = m_Level.gDuelist1 == -1 || m_Level.gDuelist2 == -1;
                if (m_Level.numPlayingClients >= k_DuelPlayerCount && missingDuelist)
                    SetDuelists();
                // Forcing 0 here also re-enables scoring in AddScore.
                m_Level.warmupTime = 0;
                return;
            }
            if (m_Level.warmupTime == 0)
                return;
            // Gametypes above GT_TEAM need at least one red and one blue player; the rest need two
            // playing clients.
            bool notEnoughPlayers = Gametype > Jk2Gametype.GT_TEAM
                ? TeamCount(-1, Jk2Team.TEAM_RED) < 1 || TeamCount(-1, Jk2Team.TEAM_BLUE) < 1
                : m_Level.numPlayingClients < 2;
            if (notEnoughPlayers)
            {
                m_Level.warmupTime = -1;
                return;
            }
            // Example: g_warmup 20 at Time 5000 gives a warmup end at 5000 + 19000 = 24000.
            if (m_Level.warmupTime < 0)
            {
                m_Level.warmupTime = Time + (m_Cvars.g_warmup - 1) * k_MillisecondsPerSecond;
                return;
            }
            // Pushing the end 10 s ahead and setting restarted stops this branch and RunFrame from
            // firing again before the host's restart runs InitGame.
            if (Time > m_Level.warmupTime)
            {
                m_Level.warmupTime += k_WarmupRestartGuardMs;
                m_Level.restarted = true;
                m_Host.MapRestart();
            }
        }

        /// <summary>
        /// Picks the connected, non-special spectator who has waited longest (smallest
        /// spectatorTime) and moves them into the game as a free player.
        /// </summary>
        public void AddTournamentPlayer()
        {
            if (m_Level.numPlayingClients >= k_DuelPlayerCount)
                return;
            GameRulesClient nextInLine = null;
            foreach (GameRulesClient client in m_Clients)
            {
                if (client == null || client.connected != ClientConnected.CON_CONNECTED ||
                    client.sessionTeam != Jk2Team.TEAM_SPECTATOR || IsSpecialSpectator(client))
                    continue;
                if (nextInLine == null || client.spectatorTime < nextInLine.spectatorTime)
                    nextInLine = client;
            }
            if (nextInLine == null)
                return;
            // Set before SetTeam so scoring stays blocked until CheckTournament clears warmupTime.
            m_Level.warmupTime = -1;
            SetTeam(nextInLine, k_TeamArgumentFree);
        }

        public void RemoveTournamentLoser()
        {
            RemoveTournamentPlayer(1);
        }

        public void RemoveTournamentWinner()
        {
            RemoveTournamentPlayer(0);
        }

        /// <summary>
        /// Only acts with exactly two players; rank 0 is the leader and 1 the runner-up in sorted
        /// order.
        /// </summary>
        private void RemoveTournamentPlayer(int rank)
        {
            if (m_Level.numPlayingClients != k_DuelPlayerCount)
                return;
            GameRulesClient client = m_Clients[m_Level.sortedClients[rank]];
            if (client != null && client.connected == ClientConnected.CON_CONNECTED)
                SetTeam(client, k_TeamArgumentSpectator);
        }

        /// <summary>
        /// Credits a win to the top sorted client and a loss to the second, refreshing their
        /// userinfo; duelWinner is only set when the top client is fully connected.
        /// </summary>
        private void AdjustTournamentScores()
        {
            if (m_Level.numConnectedClients > 0)
            {
                GameRulesClient winner = m_Clients[m_Level.sortedClients[0]];
                if (winner.connected == ClientConnected.CON_CONNECTED)
                {
                    winner.wins++;
                    m_Host.ClientUserinfoChanged(winner);
                    m_Level.duelWinner = winner.clientNum;
                }
            }
            if (m_Level.numConnectedClients > 1)
            {
                GameRulesClient loser = m_Clients[m_Level.sortedClients[1]];
                if (loser.connected == ClientConnected.CON_CONNECTED)
                {
                    loser.losses++;
                    m_Host.ClientUserinfoChanged(loser);
                }
            }
        }

        /// <summary>
        /// Expects at least two entries in the sorted list; callers check numPlayingClients first.
        /// </summary>
        private void SetDuelists()
        {
            m_Level.gDuelist1 = m_Level.sortedClients[0];
            m_Level.gDuelist2 = m_Level.sortedClients[1];
        }

        /// <summary>
        /// Checked in order: restart pending, intermission running, intermission queued, tie, time
        /// limit, fewer than two players, then frag or capture limit. A tie blocks every limit,
        /// including the time limit, so overtime continues until the tie breaks.
        /// </summary>
        public void CheckExitRules()
        {
            if (m_Level.restarted)
                return;
            if (m_Level.IsIntermission)
            {
                CheckIntermissionExit();
                return;
            }
            // LogExit only stamps the time; the intermission starts one second later here.
            if (m_Level.intermissionQueued != 0)
            {
                if (Time - m_Level.intermissionQueued >= k_MillisecondsPerSecond)
                {
                    m_Level.intermissionQueued = 0;
                    BeginIntermission();
                }
                return;
            }
            if (ScoreIsTied())
                return;
            // Example: timelimit 10 ends play once 600000 ms have passed since startTime, but
            // never during warmup.
            if (m_Cvars.timelimit != 0 && m_Level.warmupTime == 0 && Time - m_Level.startTime >= m_Cvars.timelimit * k_MillisecondsPerMinute)
            {
                m_Host.SendServerCommand(-1, "Timelimit hit.");
                LogExit();
                return;
            }
            if (m_Level.numPlayingClients < 2)
                return;
            // Gametypes below GT_CTF use the frag limit, CTF and above the capture limit.
            if (Gametype < Jk2Gametype.GT_CTF && m_Cvars.fraglimit != 0)
            {
                CheckKillLimit();
                return;
            }
            if (Gametype >= Jk2Gametype.GT_CTF && m_Cvars.capturelimit != 0)
                CheckCaptureLimit();
        }

        /// <summary>
        /// Team score indices 1 and 2 are checked first and reported as red and blue; then each
        /// connected free player is checked, duel win limit before frag limit.
        /// </summary>
        private void CheckKillLimit()
        {
            if (m_Level.teamScores[1] >= m_Cvars.fraglimit)
            {
                m_Host.SendServerCommand(-1, "Red hit the kill limit.");
                LogExit();
                return;
            }
            if (m_Level.teamScores[2] >= m_Cvars.fraglimit)
            {
                m_Host.SendServerCommand(-1, "Blue hit the kill limit.");
                LogExit();
                return;
            }
            foreach (GameRulesClient client in m_Clients)
            {
                if (client == null || client.connected != ClientConnected.CON_CONNECTED ||
                    client.sessionTeam != Jk2Team.TEAM_FREE)
                    continue;
                // In a duel, reaching duel_fraglimit wins marks gDuelExit so intermission leads to
                // the next map instead of another round.
                if (Gametype == Jk2Gametype.GT_TOURNAMENT && m_Cvars.duel_fraglimit != 0 && client.wins >= m_Cvars.duel_fraglimit)
                {
                    LogExit();
                    m_Level.gDuelExit = true;
                    m_Host.SendServerCommand(-1, client.netname + k_White + " hit the win limit.");
                    return;
                }
                if (client.Score >= m_Cvars.fraglimit)
                {
                    LogExit();
                    m_Level.gDuelExit = false;
                    m_Host.SendServerCommand(-1, client.netname + k_White + " hit the kill limit.");
                    return;
                }
            }
        }

        /// <summary>
        /// Compares indices 1 and 2 of teamScores against capturelimit, reporting them as red and
        /// blue.
        /// </summary>
        private void CheckCaptureLimit()
        {
            if (m_Level.teamScores[1] >= m_Cvars.capturelimit)
            {
                m_Host.SendServerCommand(-1, "Red hit the capturelimit.");
                LogExit();
                return;
            }
            if (m_Level.teamScores[2] >= m_Cvars.capturelimit)
            {
                m_Host.SendServerCommand(-1, "Blue hit the capturelimit.");
                LogExit();
            }
        }

        private void LogExit()
        {
            // Only queues the intermission; the exit text is printed by the
            // CheckExitRules branch that hit the limit.
            m_Level.intermissionQueued = Time;
        }

        /// <summary>
        /// Idempotent once intermission has started; for duels it records the result and decides
        /// whether the series is over before time is stamped.
        /// </summary>
        public void BeginIntermission()
        {
            if (m_Level.IsIntermission)
                return;
            if (Gametype == Jk2Gametype.GT_TOURNAMENT)
            {
                // Cleared first so duelWinner ends up set only when AdjustTournamentScores finds a
                // connected winner.
                m_Level.duelWinner = -1;
                AdjustTournamentScores();
                m_Level.gDuelExit = DuelLimitHit();
            }
            m_Level.intermissiontime = Time;
            foreach (GameRulesClient client in m_Clients)
            {
                if (client == null || client.connected != ClientConnected.CON_CONNECTED)
                    continue;
                // Dead players are respawned so they can be placed at the intermission point.
                if (client.sessionTeam != Jk2Team.TEAM_SPECTATOR && client.Health <= 0)
                    m_Host.Respawn(client);
                m_Host.MoveClientToIntermission(client);
            }
        }

        /// <summary>
        /// True when any connected client has reached a nonzero duel_fraglimit in wins.
        /// </summary>
        public bool DuelLimitHit()
        {
            foreach (GameRulesClient client in m_Clients)
            {
                if (client != null && client.connected == ClientConnected.CON_CONNECTED &&
                    m_Cvars.duel_fraglimit != 0 && client.wins >= m_Cvars.duel_fraglimit)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Used when a duel series ends so the next map starts with clean records.
        /// </summary>
        private void DuelResetWinsLosses()
        {
            foreach (GameRulesClient client in m_Clients)
            {
                if (client == null || client.connected != ClientConnected.CON_CONNECTED)
                    continue;
                client.wins = 0;
                client.losses = 0;
                m_Host.ClientUserinfoChanged(client);
            }
        }

        /// <summary>
        /// Marks a client ready only on a fresh press of a button in mask 5: example oldbuttons 0
        /// to buttons 1 gives 1 &amp; 5 &amp; 1 = 1, while holding the button gives an XOR of 0.
        /// </summary>
        public void ClientIntermissionThink(GameRulesClient client, int oldbuttons, int buttons)
        {
            client.ps.eFlags &= ~(4096 | 256);
            const int exitButtons = 5;
            if ((buttons & exitButtons & (oldbuttons ^ buttons)) != 0)
                client.readyToExit = true;
        }

        /// <summary>
        /// Counts connected clients that are ready or not and packs ready ones into a bitmask.
        /// Duels rotate players once after 2 s and, unless the series ended, exit after 4 s; other
        /// gametypes wait at least 5 s, then exit when all are ready, or 10 s after the first one
        /// readies.
        /// </summary>
        private void CheckIntermissionExit()
        {
            int ready = 0;
            int notReady = 0;
            int readyMask = 0;
            foreach (GameRulesClient client in m_Clients)
            {
                if (client == null || client.connected != ClientConnected.CON_CONNECTED)
                    continue;
                if (!client.readyToExit)
                {
                    notReady++;
                    continue;
                }
                ready++;
                // Clients numbered 16 or above are counted as ready but have no bit in the mask.
                if (client.clientNum < k_MaxReadyMaskClients)
                    readyMask |= 1 << client.clientNum;
            }

            bool duelIntermission = Gametype == Jk2Gametype.GT_TOURNAMENT;
            // gDidDuelStuff keeps the loser-out, next-in rotation to one run per intermission.
            if (duelIntermission && !m_Level.gDidDuelStuff &&
                Time > m_Level.intermissiontime + k_DuelRotationDelayMs)
            {
                m_Level.gDidDuelStuff = true;
                var exitNow = DuelLimitHit();
                RemoveTournamentLoser();
                AddTournamentPlayer();
                if (m_Level.numPlayingClients >= 2)
                {
                    SetDuelists();
                    m_Level.duelWinner = -1;
                }
                if (!exitNow)
                    return;
            }
            // While the series continues, the ready mask is zeroed for everyone and only the timer
            // matters.
            if (duelIntermission && !m_Level.gDuelExit)
            {
                if (Time > m_Level.intermissiontime + k_DuelRoundIntermissionMs)
                    ExitLevel();
                else
                    SetClientsReady(0);
                return;
            }

            SetClientsReady(readyMask);
            if (Time < m_Level.intermissiontime + k_MinIntermissionMs)
                return;
            // With nobody ready the countdown is dropped, so it restarts once someone readies
            // again.
            if (ready == 0)
            {
                m_Level.readyToExit = false;
                return;
            }
            if (notReady == 0)
            {
                ExitLevel();
                return;
            }
            // The 10 s countdown starts at the first frame that has some, but not all, players
            // ready.
            if (!m_Level.readyToExit)
            {
                m_Level.readyToExit = true;
                m_Level.exitTime = Time;
            }
            if (Time >= m_Level.exitTime + k_ReadyTimeoutMs)
                ExitLevel();
        }

        /// <summary>
        /// Writes the same mask into stats[7] of every connected client.
        /// </summary>
        private void SetClientsReady(int readyMask)
        {
            foreach (GameRulesClient client in m_Clients)
            {
                if (client != null && client.connected == ClientConnected.CON_CONNECTED)
                    client.ps.stats[7] = readyMask;
            }
        }

        /// <summary>
        /// The restarted flag makes this run at most once until InitGame clears it.
        /// </summary>
        private void ExitLevel()
        {
            if (m_Level.restarted)
                return;
            m_Level.restarted = true;
            // An unfinished duel series replays the same map; a finished one resets records and
            // advances.
            if (Gametype == Jk2Gametype.GT_TOURNAMENT)
            {
                if (!DuelLimitHit())
                {
                    m_Host.MapRestart();
                    return;
                }
                DuelResetWinsLosses();
            }
            m_Host.NextMap();
        }

        /// <summary>
        /// Rebuilds counts and sortedClients from scratch: connecting and connected slots enter the
        /// list, non-spectators count as non-spectator clients, and only connected non-spectators
        /// count as playing and voting. Then it sorts, assigns ranks, publishes scores and re-runs
        /// exit rules.
        /// </summary>
        public void CalculateRanks()
        {
            m_Level.follow1 = -1;
            m_Level.follow2 = -1;
            m_Level.numConnectedClients = 0;
            m_Level.numNonSpectatorClients = 0;
            m_Level.numPlayingClients = 0;
            m_Level.numVotingClients = 0;
            for (var clientNum = 0; clientNum < m_Clients.Length; clientNum++)
            {
                GameRulesClient client = m_Clients[clientNum];
                if (client == null || client.connected == ClientConnected.CON_DISCONNECTED)
                    continue;
                // Slots go in ascending slot order, so the stable sort below keeps lower slot
                // numbers ahead on equal keys.
                m_Level.sortedClients[m_Level.numConnectedClients] = clientNum;
                m_Level.numConnectedClients++;
                if (client.sessionTeam == Jk2Team.TEAM_SPECTATOR)
                    continue;
                m_Level.numNonSpectatorClients++;
                if (client.connected != ClientConnected.CON_CONNECTED)
                    continue;
                m_Level.numPlayingClients++;
                m_Level.numVotingClients++;
                // follow1 and follow2 end up as the first two playing slot numbers, or -1 when
                // there are fewer.
                if (m_Level.follow1 == k_FollowFirstPlayer)
                    m_Level.follow1 = clientNum;
                else if (m_Level.follow2 == k_FollowFirstPlayer)
                    m_Level.follow2 = clientNum;
            }
            // With warmup disabled any leftover warmup state is cleared, which also unblocks
            // AddScore.
            if (m_Cvars.g_warmup == 0)
                m_Level.warmupTime = 0;
            SortClients();
            AssignRanks();
            PublishScores();
            CheckExitRules();
        }

        /// <summary>
        /// Relies on sortedClients being current; fewer than two players never count as tied.
        /// </summary>
        public bool ScoreIsTied()
        {
            if (m_Level.numPlayingClients < 2)
                return false;
            // Team gametypes compare team score indices 1 and 2; others compare the top two sorted
            // players.
            if (Gametype >= Jk2Gametype.GT_TEAM)
                return m_Level.teamScores[1] == m_Level.teamScores[2];
            int first = m_Clients[m_Level.sortedClients[0]].Score;
            int second = m_Clients[m_Level.sortedClients[1]].Score;
            return first == second;
        }

        /// <summary>
        /// Comparator for the sort: special spectators last, then connecting clients, then
        /// spectators ordered by earliest spectatorTime, and playing clients first by descending
        /// score.
        /// </summary>
        private int SortRanks(int a, int b)
        {
            GameRulesClient first = m_Clients[a];
            GameRulesClient second = m_Clients[b];
            if (IsSpecialSpectator(first))
                return 1;
            if (IsSpecialSpectator(second))
                return -1;
            if (first.connected == ClientConnected.CON_CONNECTING)
                return 1;
            if (second.connected == ClientConnected.CON_CONNECTING)
                return -1;
            bool firstSpectator = first.sessionTeam == Jk2Team.TEAM_SPECTATOR;
            bool secondSpectator = second.sessionTeam == Jk2Team.TEAM_SPECTATOR;
            if (firstSpectator && secondSpectator)
                return first.spectatorTime.CompareTo(second.spectatorTime);
            if (firstSpectator)
                return 1;
            if (secondSpectator)
                return -1;
            return second.Score.CompareTo(first.Score);
        }

        /// <summary>
        /// Scoreboard spectators and clients with a negative spectatorClient are excluded from the
        /// duel queue and sorted last.
        /// </summary>
        private static bool IsSpecialSpectator(GameRulesClient client)
        {
            return client.spectatorState == SpectatorState.SPECTATOR_SCOREBOARD ||
                client.spectatorClient < 0;
        }

        /// <summary>
        /// Stable insertion sort over the first numConnectedClients entries, shifting an entry back
        /// only while its predecessor compares strictly greater.
        /// </summary>
        private void SortClients()
        {
            int[] clients = m_Level.sortedClients;
            for (var index = 1; index < m_Level.numConnectedClients; index++)
            {
                int current = clients[index];
                int previous = index - 1;
                while (previous >= 0 && SortRanks(clients[previous], current) > 0)
                {
                    clients[previous + 1] = clients[previous];
                    previous--;
                }
                clients[previous + 1] = current;
            }
        }

        /// <summary>
        /// Team gametypes give every connected client the same lead code; otherwise each playing
        /// client gets its sorted index, with ties sharing the earlier index OR 0x4000.
        /// </summary>
        private void AssignRanks()
        {
            if (Gametype >= Jk2Gametype.GT_TEAM)
            {
                // Game rules publishes the team winner contract itself while
                // retaining the historical equal-score sentinel for scoreboard parity.
                int redScore = m_Level.teamScores[1];
                int blueScore = m_Level.teamScores[2];
                int teamLead = redScore > blueScore ? k_RankRedLeads
                    : redScore < blueScore ? k_RankBlueLeads : k_RankTeamsTied;
                for (var index = 0; index < m_Level.numConnectedClients; index++)
                    m_Clients[m_Level.sortedClients[index]].ps.persistant[2] = teamLead;
                return;
            }

            // Example: scores 10, 7, 7, 3 yield ranks 0, 1|0x4000, 1|0x4000, 3.
            int lastRank = -1;
            int lastScore = 0;
            for (var index = 0; index < m_Level.numPlayingClients; index++)
            {
                GameRulesClient client = m_Clients[m_Level.sortedClients[index]];
                int score = client.Score;
                if (index == 0 || score != lastScore)
                {
                    lastRank = index;
                    client.ps.persistant[2] = lastRank;
                }
                else
                {
                    int tiedRank = lastRank | 0x4000;
                    m_Clients[m_Level.sortedClients[index - 1]].ps.persistant[2] = tiedRank;
                    client.ps.persistant[2] = tiedRank;
                }
                lastScore = score;
            }
        }

        /// <summary>
        /// Team gametypes publish team score indices 1 and 2; others publish the top two player
        /// scores, with -9999 for a missing player.
        /// </summary>
        private void PublishScores()
        {
            if (Gametype >= Jk2Gametype.GT_TEAM)
            {
                m_Level.scores1 = m_Level.teamScores[1];
                m_Level.scores2 = m_Level.teamScores[2];
                return;
            }

            int count = m_Level.numConnectedClients;
            m_Level.scores1 = count >= 1 ? m_Clients[m_Level.sortedClients[0]].Score
                : -9999;
            m_Level.scores2 = count >= 2 ? m_Clients[m_Level.sortedClients[1]].Score
                : -9999;
            // Outside duels the leader's slot doubles as duelWinner; duels set it through
            // AdjustTournamentScores.
            if (Gametype != Jk2Gametype.GT_TOURNAMENT)
                m_Level.duelWinner = count >= 1 ? m_Level.sortedClients[0] : -1;
        }

        /// <summary>
        /// Team chat falls back to all-chat outside team gametypes; text is cut to 149 characters,
        /// and with no target every slot is offered to SayTo, which appends accepted recipients to
        /// the caller's list.
        /// </summary>
        public void Say(GameRulesClient ent, GameRulesClient target, SayMode mode, string chatText,
            System.Collections.Generic.List<ChatDelivery> deliveries)
        {
            if (Gametype < Jk2Gametype.GT_TEAM && mode == SayMode.SAY_TEAM)
                mode = SayMode.SAY_ALL;
            string namePrefix; char nameColor;
            switch (mode)
            {
                case SayMode.SAY_TEAM:
                    namePrefix = "(" + ent.netname + "^7): ";
                    nameColor = k_ColorCyan;
                    break;
                case SayMode.SAY_TELL:
                    namePrefix = "[" + ent.netname + "^7]: ";
                    nameColor = k_ColorMagenta;
                    break;
                default:
                    namePrefix = ent.netname + "^7: ";
                    nameColor = k_ColorGreen;
                    break;
            }
            string sanitized = chatText.Length > 149
                ? chatText.Substring(0, 149) : chatText;
            if (target != null)
                SayTo(ent, target, mode, nameColor, namePrefix, sanitized, deliveries);
            else
            {
                foreach (GameRulesClient other in m_Clients)
                    SayTo(ent, other, mode, nameColor, namePrefix, sanitized, deliveries);
            }
        }

        /// <summary>
        /// Skips empty or not fully connected slots, team chat to other teams, and, in duels,
        /// messages from non-duelists to duelists.
        /// </summary>
        private void SayTo(GameRulesClient ent, GameRulesClient other, SayMode mode, char color,
            string name, string message, System.Collections.Generic.List<ChatDelivery> deliveries)
        {
            if (other == null || other.connected != ClientConnected.CON_CONNECTED)
                return;
            if (mode == SayMode.SAY_TEAM && !OnSameTeam(ent, other))
                return;
            // In a duel, only the duelists may talk to the duelists.
            if (Gametype == Jk2Gametype.GT_TOURNAMENT && other.sessionTeam == Jk2Team.TEAM_FREE &&
                ent.sessionTeam != Jk2Team.TEAM_FREE)
                return;
            deliveries.Add(new ChatDelivery(other.clientNum, name, color, message, mode == SayMode.SAY_TEAM));
        }

        /// <summary>
        /// Always false before GT_TEAM, so free-for-all players are never teammates even though all
        /// share TEAM_FREE.
        /// </summary>
        public bool OnSameTeam(GameRulesClient ent1, GameRulesClient ent2)
        {
            return Gametype >= Jk2Gametype.GT_TEAM && ent1.sessionTeam == ent2.sessionTeam;
        }

        /// <summary>
        /// Rejects in order: voting off, vote running, three votes already called this map, caller
        /// spectating, a semicolon in either argument, then an unknown command. A passed vote still
        /// waiting to execute runs first so the new vote cannot overwrite it.
        /// </summary>
        public void CallVote(GameRulesClient client, string arg1, string arg2)
        {
            int clientNum = client.clientNum;
            if (!m_Cvars.g_allowVote)
            {
                m_Host.SendServerCommand(clientNum, "Voting not allowed here.");
                return;
            }
            if (m_Level.voteTime != 0)
            {
                m_Host.SendServerCommand(clientNum, "A vote is already in progress.");
                return;
            }
            if (client.voteCount >= 3)
            {
                m_Host.SendServerCommand(clientNum, "You have called the maximum number of votes.");
                return;
            }
            if (client.sessionTeam == Jk2Team.TEAM_SPECTATOR)
            {
                m_Host.SendServerCommand(clientNum, "Not allowed to call a vote as a spectator.");
                return;
            }

            arg1 = arg1 ?? string.Empty;
            arg2 = arg2 ?? string.Empty;
            if (arg1.IndexOf(';') >= 0 || arg2.IndexOf(';') >= 0)
            {
                m_Host.SendServerCommand(clientNum, k_InvalidVoteMessage);
                return;
            }

            string command = FindVoteCommand(arg1);
            if (command == null)
            {
                m_Host.SendServerCommand(clientNum, k_InvalidVoteMessage);
                m_Host.SendServerCommand(clientNum, k_VoteCommandsMessage);
                return;
            }
            if (m_Level.voteExecuteTime != 0)
            {
                m_Level.voteExecuteTime = 0;
                ExecuteVote();
            }
            // TryBuildVote reports its own error to the caller and leaves vote state untouched on
            // failure.
            if (!TryBuildVote(client, command, arg2))
                return;
            m_Host.SendServerCommand(-1, client.netname + " called a vote");
            m_Level.voteTime = Time;
            client.voteCount++;
            // The caller counts as one yes, and eFlags bit 16384 marks who has voted: cleared for
            // all, then set on the caller.
            m_Level.voteYes = 1;
            m_Level.voteNo = 0;
            foreach (GameRulesClient voter in m_Clients)
            {
                if (voter != null)
                    voter.ps.eFlags &= ~16384;
            }
            client.ps.eFlags |= 16384;
        }

        /// <summary>
        /// Accepts one vote per client per vote; the 16384 bit set in CallVote stops repeats.
        /// Example: "yes" counts as yes and "no" as no.
        /// </summary>
        public void Vote(GameRulesClient client, string msg)
        {
            int clientNum = client.clientNum;
            if (m_Level.voteTime == 0)
            {
                m_Host.SendServerCommand(clientNum, "No vote in progress.");
                return;
            }
            if ((client.ps.eFlags & 16384) != 0)
            {
                m_Host.SendServerCommand(clientNum, "Vote already cast.");
                return;
            }
            if (client.sessionTeam == Jk2Team.TEAM_SPECTATOR)
            {
                m_Host.SendServerCommand(clientNum, "Not allowed to vote as spectator.");
                return;
            }
            m_Host.SendServerCommand(clientNum, "Vote cast.");
            client.ps.eFlags |= 16384;
            msg = msg ?? string.Empty;
            char first = msg.Length > 0 ? msg[0] : '\0';
            char second = msg.Length > 1 ? msg[1] : '\0';
            if (first == 'y' || second == 'Y' || second == '1')
                m_Level.voteYes++;
            else
                m_Level.voteNo++;
        }

        /// <summary>
        /// Runs a passed vote once its 3 s delay ends, then judges a running vote: 30 s timeout
        /// fails it, a yes majority over half the voting clients passes it, and no votes reaching
        /// half fail it.
        /// </summary>
        public void CheckVote()
        {
            if (m_Level.voteExecuteTime != 0 && m_Level.voteExecuteTime < Time)
            {
                m_Level.voteExecuteTime = 0;
                ExecuteVote();
            }
            if (m_Level.voteTime == 0)
                return;
            if (Time - m_Level.voteTime >= 30000)
                m_Host.SendServerCommand(-1, "Vote failed.");
            else if (m_Level.voteYes > m_Level.numVotingClients / 2)
            {
                // Example with 5 voting clients: 5 / 2 = 2, so 3 yes votes pass and 2 no votes
                // fail.
                m_Host.SendServerCommand(-1, "Vote passed.");
                m_Level.voteExecuteTime = Time + k_VoteExecuteDelayMs;
            }
            else if (m_Level.voteNo >= m_Level.numVotingClients / 2)
                m_Host.SendServerCommand(-1, "Vote failed.");
            else
                return;
            // Reached for every decided outcome, ending the vote; the early return above keeps
            // undecided votes running.
            m_Level.voteTime = 0;
        }

        /// <summary>
        /// Case-insensitive match that returns the canonical spelling, or null when nothing
        /// matches.
        /// </summary>
        private static string FindVoteCommand(string arg1)
        {
            foreach (string command in s_VoteCommands)
            {
                if (string.Equals(command, arg1, StringComparison.OrdinalIgnoreCase))
                    return command;
            }
            return null;
        }

        /// <summary>
        /// Validates gametype, map and nextmap votes and builds the display string; the other
        /// commands accept arg2 as given.
        /// </summary>
        private bool TryBuildVote(GameRulesClient client, string command, string arg2)
        {
            string voteString = command + " \"" + arg2 + "\"";
            string voteArgument = arg2;
            switch (command)
            {
                case k_VoteGametype:
                    int gametype = ParseInt(arg2);
                    // Example: "3" parses to 3, in range and not single player, so the display
                    // reads "g_gametype Duel" and the stored argument is "3".
                    if (gametype == (int)Jk2Gametype.GT_SINGLE_PLAYER || gametype < 0 || gametype >= s_GameNames.Length)
                    {
                        m_Host.SendServerCommand(client.clientNum, "Invalid gametype.");
                        return false;
                    }
                    voteArgument = gametype.ToString();
                    voteString = command + " " + s_GameNames[gametype];
                    break;
                case k_VoteMap:
                    if (!m_Host.DoesMapSupportGametype(arg2, Gametype))
                    {
                        m_Host.SendServerCommand(client.clientNum, "You can't vote for this map, it isn't supported by the current gametype.");
                        return false;
                    }
                    voteString = command + " " + arg2;
                    break;
                case k_VoteNextMap:
                    if (!m_Host.HasNextMap)
                    {
                        m_Host.SendServerCommand(client.clientNum, "nextmap not set.");
                        return false;
                    }
                    voteString = "vstr nextmap";
                    break;
            }
            // Stored only after validation, so a rejected vote leaves the previous pending command
            // in place.
            m_VoteCommand = command;
            m_VoteArgument = voteArgument;
            m_Level.voteString = voteString;
            m_Level.voteDisplayString = voteString;
            return true;
        }

        /// <summary>
        /// Limit and warmup votes are applied straight to the cvars object; every other command is
        /// handed to the host.
        /// </summary>
        private void ExecuteVote()
        {
            switch (m_VoteCommand)
            {
                case k_VoteTimelimit:
                    m_Cvars.timelimit = ParseInt(m_VoteArgument);
                    break;
                case k_VoteFraglimit:
                    m_Cvars.fraglimit = ParseInt(m_VoteArgument);
                    break;
                case k_VoteDoWarmup:
                    m_Cvars.g_doWarmup = ParseInt(m_VoteArgument) != 0;
                    break;
                default:
                    m_Host.ExecuteVote(m_VoteCommand, m_VoteArgument);
                    break;
            }
        }

        private void ClearVote()
        {
            m_Level.voteTime = 0;
            m_Level.voteExecuteTime = 0;
            m_Level.voteYes = 0;
            m_Level.voteNo = 0;
            m_Level.voteString = string.Empty;
            m_Level.voteDisplayString = string.Empty;
            m_VoteCommand = string.Empty;
            m_VoteArgument = string.Empty;
        }

        /// <summary>
        /// Counts connecting as well as connected clients on the team, skipping one slot number.
        /// </summary>
        public int TeamCount(int ignoreClientNum, Jk2Team team)
        {
            int count = 0;
            foreach (GameRulesClient client in m_Clients)
            {
                if (client != null && client.clientNum != ignoreClientNum &&
                    client.connected != ClientConnected.CON_DISCONNECTED &&
                    client.sessionTeam == team)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Joins the smaller team; on equal counts blue is chosen when its score is not above
        /// red's.
        /// </summary>
        public Jk2Team PickTeam(int ignoreClientNum)
        {
            int blueCount = TeamCount(ignoreClientNum, Jk2Team.TEAM_BLUE);
            int redCount = TeamCount(ignoreClientNum, Jk2Team.TEAM_RED);
            if (blueCount > redCount)
                return Jk2Team.TEAM_RED;
            if (redCount > blueCount)
                return Jk2Team.TEAM_BLUE;
            return m_Level.teamScores[(int)Jk2Team.TEAM_BLUE] <= m_Level.teamScores[(int)Jk2Team.TEAM_RED]
                ? Jk2Team.TEAM_BLUE : Jk2Team.TEAM_RED;
        }

        /// <summary>
        /// An empty argument only reports the current team; otherwise a 5 s cooldown applies and a
        /// duelist leaving counts a loss.
        /// </summary>
        public void Team(GameRulesClient client, string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                m_Host.SendServerCommand(client.clientNum, TeamDisplayName(client.sessionTeam));
                return;
            }
            if (client.switchTeamTime > Time)
            {
                m_Host.SendServerCommand(client.clientNum, "May not switch teams more than once per 5 seconds.");
                return;
            }
            CountTournamentLoss(client);
            SetTeam(client, argument);
            client.switchTeamTime = Time + k_TeamSwitchDelayMs;
        }

        /// <summary>
        /// Resolves the request to a team and spectator mode, applies balance and player caps, then
        /// moves the client: dead bodies are copied, leaving players are killed, spectators get a
        /// queue time, and the client is announced and respawned.
        /// </summary>
        public void SetTeam(GameRulesClient client, string s)
        {
            Jk2Team team;
            SpectatorState state = SpectatorState.SPECTATOR_NOT;
            int follow = 0;
            // Matching is case-insensitive; unknown words in team gametypes fall through to
            // PickTeam.
            string requested = (s ?? string.Empty).ToLowerInvariant();
            if (requested == "scoreboard" || requested == "score")
            {
                team = Jk2Team.TEAM_SPECTATOR;
                state = SpectatorState.SPECTATOR_SCOREBOARD;
            }
            else if (requested == "follow1" || requested == "follow2")
            {
                team = Jk2Team.TEAM_SPECTATOR;
                state = SpectatorState.SPECTATOR_FOLLOW;
                follow = requested == "follow1" ? k_FollowFirstPlayer : k_FollowSecondPlayer;
            }
            else if (requested == "spectator" || requested == k_TeamArgumentSpectator)
            {
                team = Jk2Team.TEAM_SPECTATOR;
                state = SpectatorState.SPECTATOR_FREE;
            }
            else if (Gametype >= Jk2Gametype.GT_TEAM)
            {
                if (requested == "red" || requested == "r")
                    team = Jk2Team.TEAM_RED;
                else if (requested == "blue" || requested == "b")
                    team = Jk2Team.TEAM_BLUE;
                else
                    team = PickTeam(client.clientNum);
                // A refused balance request returns without changing anything.
                if (m_Cvars.g_teamForceBalance && IsTeamOverfull(client, team))
                    return;
            }
            else
            {
                team = Jk2Team.TEAM_FREE;
            }

            // These caps read the counts from the last CalculateRanks and override any request
            // with spectator.
            if (Gametype == Jk2Gametype.GT_TOURNAMENT && m_Level.numNonSpectatorClients >= 2)
            {
                team = Jk2Team.TEAM_SPECTATOR;
            }
            else if (m_Cvars.g_maxGameClients > 0 && m_Level.numNonSpectatorClients >= m_Cvars.g_maxGameClients)
            {
                team = Jk2Team.TEAM_SPECTATOR;
            }

            Jk2Team oldTeam = client.sessionTeam;
            // Re-choosing a spectator mode still goes through so follow and scoreboard switches
            // take effect.
            if (team == oldTeam && team != Jk2Team.TEAM_SPECTATOR)
                return;
            // only genuinely dead players are corpse-copied.
            if (client.Health <= 0)
                m_Host.CopyToBodyQue(client);
            if (oldTeam != Jk2Team.TEAM_SPECTATOR)
                m_Host.PlayerDie(client, 0);
            // spectatorTime orders the duel queue, so this puts the client at its back.
            if (team == Jk2Team.TEAM_SPECTATOR)
                client.spectatorTime = Time;

            client.sessionTeam = team;
            client.spectatorState = state;
            client.spectatorClient = follow;
            BroadcastTeamChange(client, (int)oldTeam);
            m_Host.ClientUserinfoChanged(client);
            ClientBegin(client, true);
        }

        /// <summary>
        /// A team is full when, ignoring the mover, it already has more than one player over the
        /// other. Example: red 3, blue 1 refuses red; red 2, blue 1 allows it.
        /// </summary>
        private bool IsTeamOverfull(GameRulesClient client, Jk2Team team)
        {
            int blueCount = TeamCount(client.clientNum, Jk2Team.TEAM_BLUE);
            int redCount = TeamCount(client.clientNum, Jk2Team.TEAM_RED);
            if (team == Jk2Team.TEAM_RED && redCount - blueCount > 1)
            {
                m_Host.SendServerCommand(client.clientNum, "Red team has too many players.");
                return true;
            }
            if (team == Jk2Team.TEAM_BLUE && blueCount - redCount > 1)
            {
                m_Host.SendServerCommand(client.clientNum, "Blue team has too many players.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets forceDoInit so force powers are set up again at spawn, then announces the new team;
        /// -1 as oldTeam marks a fresh connect.
        /// </summary>
        private void BroadcastTeamChange(GameRulesClient client, int oldTeam)
        {
            client.ps.fd.forceDoInit = 1;
            string name = client.netname + "^7";
            if (client.sessionTeam == Jk2Team.TEAM_RED)
                m_Host.SendServerCommand(-1, name + " joined the red team.", true);
            else if (client.sessionTeam == Jk2Team.TEAM_BLUE)
                m_Host.SendServerCommand(-1, name + " joined the blue team.", true);
            else if (client.sessionTeam == Jk2Team.TEAM_SPECTATOR && oldTeam != (int)Jk2Team.TEAM_SPECTATOR)
                m_Host.SendServerCommand(-1, name + " joined the spectators.", true);
            else if (client.sessionTeam == Jk2Team.TEAM_FREE && Gametype != Jk2Gametype.GT_TOURNAMENT)
                m_Host.SendServerCommand(-1, name + " joined the battle.", true);
        }

        /// <summary>
        /// Drops a follower back to free spectating with its own view: its own clientNum in ps,
        /// weapon 0 and pm_flags bit 4096 cleared.
        /// </summary>
        public void StopFollowing(GameRulesClient client)
        {
            client.ps.persistant[3] = (int)Jk2Team.TEAM_SPECTATOR;
            client.sessionTeam = Jk2Team.TEAM_SPECTATOR;
            client.spectatorState = SpectatorState.SPECTATOR_FREE;
            client.ps.pm_flags &= ~4096;
            client.ps.clientNum = client.clientNum;
            client.ps.weapon = 0;
            m_Host.ClientUserinfoChanged(client);
        }

        /// <summary>
        /// With no argument a follower stops following; otherwise the target must be a connected
        /// non-spectator other than the caller.
        /// </summary>
        public void Follow(GameRulesClient client, string argument)
        {
            if (string.IsNullOrEmpty(argument))
            {
                if (client.spectatorState == SpectatorState.SPECTATOR_FOLLOW)
                    StopFollowing(client);
                return;
            }
            // Returns -1 after messaging the caller when not found, which GetClient turns into
            // null.
            int follow = ClientNumberFromString(client, argument);
            GameRulesClient target = GetClient(follow);
            if (target == null || target == client || target.sessionTeam == Jk2Team.TEAM_SPECTATOR)
                return;
            CountTournamentLoss(client);
            if (client.sessionTeam != Jk2Team.TEAM_SPECTATOR)
                SetTeam(client, "spectator");
            client.spectatorState = SpectatorState.SPECTATOR_FOLLOW;
            client.spectatorClient = follow;
            m_Host.ClientUserinfoChanged(client);
        }

        /// <summary>
        /// Steps dir slots from the current target, wrapping between 0 and the last slot, for at
        /// most one full lap, and follows the first connected non-spectator. Example: dir 1 from
        /// slot 31 tries slot 0. If none is found, the client is left spectating unchanged.
        /// </summary>
        public void FollowCycle(GameRulesClient client, int dir)
        {
            CountTournamentLoss(client);
            if (client.spectatorState == SpectatorState.SPECTATOR_NOT)
                SetTeam(client, "spectator");
            int clientNum = client.spectatorClient;
            for (var attempt = 0; attempt < m_Clients.Length; attempt++)
            {
                clientNum += dir;
                if (clientNum >= m_Clients.Length)
                    clientNum = 0;
                if (clientNum < 0)
                    clientNum = m_Clients.Length - 1;
                GameRulesClient candidate = m_Clients[clientNum];
                if (candidate != null && candidate.connected == ClientConnected.CON_CONNECTED &&
                    candidate.sessionTeam != Jk2Team.TEAM_SPECTATOR)
                {
                    client.spectatorClient = clientNum;
                    client.spectatorState = SpectatorState.SPECTATOR_FOLLOW;
                    m_Host.ClientUserinfoChanged(client);
                    return;
                }
            }
        }

        /// <summary>
        /// Spectators and dead players are ignored; in a live duel with two players and no warmup
        /// suicide is refused.
        /// </summary>
        public void Kill(GameRulesClient client)
        {
            if (client.sessionTeam == Jk2Team.TEAM_SPECTATOR || client.Health <= 0)
                return;
            if (Gametype == Jk2Gametype.GT_TOURNAMENT && m_Level.numPlayingClients > 1 &&
                m_Level.warmupTime == 0)
            {
                m_Host.SendServerCommand(client.clientNum,
                    "You may not end yourself in the midst of a duel.");
                return;
            }
            m_Host.PlayerDie(client, k_KillHealth);
        }

        /// <summary>
        /// Input starting with a digit is read as a slot number that must be connected; anything
        /// else is compared by sanitized name, which ignores case and color escapes.
        /// </summary>
        public int ClientNumberFromString(GameRulesClient to, string s)
        {
            if (s.Length > 0 && s[0] >= '0' && s[0] <= '9')
            {
                int clientNum = ParseInt(s);
                if (clientNum < 0 || clientNum >= m_Clients.Length)
                {
                    m_Host.SendServerCommand(to.clientNum, "Bad client slot: " + clientNum);
                    return -1;
                }
                GameRulesClient client = m_Clients[clientNum];
                if (client == null || client.connected != ClientConnected.CON_CONNECTED)
                {
                    m_Host.SendServerCommand(to.clientNum, "Client " + clientNum + " is not active");
                    return -1;
                }
                return clientNum;
            }
            string cleanInput = SanitizeString(s);
            foreach (GameRulesClient client in m_Clients)
            {
                if (client == null || client.connected != ClientConnected.CON_CONNECTED)
                    continue;
                if (SanitizeString(client.netname) == cleanInput)
                    return client.clientNum;
            }
            m_Host.SendServerCommand(to.clientNum, "User " + s + " is not on the server");
            return -1;
        }

        /// <summary>
        /// Drops each escape character along with the one after it, drops other characters below
        /// space, and lowercases the rest. Example: "A\x1b3B\tc" becomes "abc".
        /// </summary>
        public static string SanitizeString(string input)
        {
            var output = new StringBuilder(input.Length);
            for (var index = 0; index < input.Length; index++)
            {
                char character = input[index];
                if (character == k_ConsoleColorEscape)
                {
                    index++;
                    continue;
                }
                if (character >= k_FirstPrintableChar)
                    output.Append(char.ToLowerInvariant(character));
            }
            return output.ToString();
        }

        /// <summary>
        /// Leaving a duel as a free player counts as a loss.
        /// </summary>
        private void CountTournamentLoss(GameRulesClient client)
        {
            if (Gametype == Jk2Gametype.GT_TOURNAMENT && client.sessionTeam == Jk2Team.TEAM_FREE)
                client.losses++;
        }

        private static string TeamDisplayName(Jk2Team team)
        {
            switch (team)
            {
                case Jk2Team.TEAM_BLUE: return "Blue team";
                case Jk2Team.TEAM_RED: return "Red team";
                case Jk2Team.TEAM_SPECTATOR: return "Spectator team";
                default: return "Free team";
            }
        }

        private static int ParseInt(string text)
        {
            // Skips leading spaces, reads an optional sign and decimal digits,
            // then saturates at signed int bounds.
            var index = 0;
            while (index < text.Length && text[index] == ' ')
                index++;
            bool negative = index < text.Length && text[index] == '-';
            if (negative || index < text.Length && text[index] == '+')
                index++;
            long value = 0;
            // The loop stops once the value reaches int.MaxValue. Example: " -42x" gives -42,
            // "99999999999" clamps to 2147483647, and empty or non-numeric text gives 0.
            while (index < text.Length && text[index] >= '0' && text[index] <= '9' && value < int.MaxValue)
            {
                value = value * 10 + (text[index] - '0');
                index++;
            }
            value = negative ? -value : value;
            return (int)Math.Clamp(value, int.MinValue, int.MaxValue);
        }

        public LevelState Level => m_Level;
        public GameRulesCvars Cvars => m_Cvars;

        private readonly IGameRulesHost m_Host;
        private readonly GameRulesCvars m_Cvars;
        private readonly LevelState m_Level = new LevelState();
        /// <summary>
        /// Fixed 32-slot table indexed by client number; ClientConnect does not range-check its
        /// clientNum.
        /// </summary>
        private readonly GameRulesClient[] m_Clients = new GameRulesClient[32];
        /// <summary>
        /// Starts in the restarted state with warmup waiting, so RunFrame is idle until InitGame
        /// runs.
        /// </summary>
        public GameRulesSystem(IGameRulesHost host, GameRulesCvars cvars)
        {
            m_Host = host;
            m_Cvars = cvars;
            m_Level.restarted = true;
            m_Level.warmupTime = -1;
        }

        public GameRulesClient GetClient(int clientNum)
        {
            return clientNum >= 0 && clientNum < m_Clients.Length ? m_Clients[clientNum] : null;
        }

        /// <summary>
        /// Resets level timers, team scores, duel and vote state, and per-client match data, then
        /// respawns connected clients and recalculates ranks; a new session also re-assigns every
        /// client's team.
        /// </summary>
        public void InitGame(bool isRestart, bool isNewSession)
        {
            m_Level.startTime = Time;
            // Warmup waits for players only on a fresh load with g_doWarmup set and outside duels;
            // a restart starts with warmup done.
            m_Level.warmupTime = !isRestart && m_Cvars.g_doWarmup && Gametype != Jk2Gametype.GT_TOURNAMENT ? -1 : 0;
            m_Level.intermissionQueued = 0;
            m_Level.intermissiontime = 0;
            m_Level.readyToExit = false;
            m_Level.exitTime = 0;
            m_Level.restarted = false;
            m_Level.teamScores[1] = 0;
            m_Level.teamScores[2] = 0;
            m_Level.gDidDuelStuff = false;
            m_Level.gDuelist1 = -1;
            m_Level.gDuelist2 = -1;
            ClearVote();
            TeamInitGame();
            for (var index = 0; index < m_Clients.Length; index++)
            {
                if (m_Clients[index] == null)
                    continue;
                m_Clients[index].readyToExit = false;
                m_Clients[index].voteCount = 0;
                m_Clients[index].switchTeamTime = 0;
                m_Clients[index].teamState.Clear();
                m_Clients[index].ps.persistant[0]= 0;
                m_Clients[index].ps.stats[7] = 0;
                m_Clients[index].ps.eFlags &= ~16384;
                // A new session first sends everyone to spectators, so the team counts used by
                // InitSessionData below build up from empty, and sets their force powers up again
                // at the spawn, under the new gametype's rules.
                if (isNewSession)
                {
                    m_Clients[index].sessionTeam = Jk2Team.TEAM_SPECTATOR;
                    m_Clients[index].ps.fd.forceDoInit = 1;
                }
            }
            // Second pass so every team was cleared before InitSessionData counts teams for
            // auto-join.
            for (var index = 0; index < m_Clients.Length; index++)
            {
                GameRulesClient client = m_Clients[index];
                if (client == null)
                    continue;
                if (isNewSession)
                {
                    InitSessionData(client, false);
                    m_Host.ClientUserinfoChanged(client);
                }
                if (client.connected == ClientConnected.CON_CONNECTED)
                    ClientBegin(client, false);
            }
            CalculateRanks();
        }

        /// <summary>
        /// Replaces whatever was in the slot, assigns a team while still connecting, and ranks the
        /// client so counts include it before ClientBegin.
        /// </summary>
        public GameRulesClient ClientConnect(int clientNum, PlayerState ps, bool wantsSpectator)
        {
            GameRulesClient client = new GameRulesClient(clientNum, ps)
            {
                connected = ClientConnected.CON_CONNECTING
            };
            m_Clients[clientNum] = client;
            InitSessionData(client, wantsSpectator);
            m_Host.ClientUserinfoChanged(client);
            if (Gametype >= Jk2Gametype.GT_TEAM && client.sessionTeam != Jk2Team.TEAM_SPECTATOR)
                BroadcastTeamChange(client, -1);
            CalculateRanks();
            return client;
        }

        /// <summary>
        /// An empty previous name means a first connect; later changes are only announced for
        /// connected clients whose name really changed.
        /// </summary>
        public void SetNetname(GameRulesClient client, string netname)
        {
            string previous = client.netname;
            client.netname = netname;
            if (string.IsNullOrEmpty(previous))
            {
                m_Host.SendServerCommand(-1, netname + "^7 connected");
            }
            else if (client.connected == ClientConnected.CON_CONNECTED && previous != netname)
            {
                m_Host.SendServerCommand(-1, previous + "^7 renamed to " + netname);
            }
        }

        /// <summary>
        /// The client becomes connected only if the host spawn succeeds; on failure teamState stays
        /// TEAM_BEGIN and false is returned.
        /// </summary>
        public bool ClientBegin(GameRulesClient client, bool isAnnounced)
        {
            client.teamState.state = PlayerTeamStateState.TEAM_BEGIN;
            if (!m_Host.ClientSpawn(client))
                return false;
            client.teamState.state = PlayerTeamStateState.TEAM_ACTIVE;
            client.connected = ClientConnected.CON_CONNECTED;
            if (isAnnounced && client.sessionTeam != Jk2Team.TEAM_SPECTATOR &&
                Gametype != Jk2Gametype.GT_TOURNAMENT)
            {
                m_Host.SendServerCommand(-1, client.netname + "^7 entered the game");
            }
            CalculateRanks();
            return true;
        }

        /// <summary>
        /// Frees followers of the leaving client and, in a live duel, gives the top sorted client a
        /// win if the runner-up leaves, then clears the slot and re-ranks.
        /// </summary>
        public void ClientDisconnect(int clientNum)
        {
            GameRulesClient client = GetClient(clientNum);
            if (client == null)
                return;
            foreach (GameRulesClient other in m_Clients)
            {
                if (other != null && other.IsFollowing && other.spectatorClient == clientNum)
                    StopFollowing(other);
            }
            if (Gametype == Jk2Gametype.GT_TOURNAMENT && !m_Level.IsIntermission &&
                m_Level.warmupTime == 0 && m_Level.numConnectedClients > 1 &&
                m_Level.sortedClients[1] == clientNum)
            {
                GameRulesClient remaining = m_Clients[m_Level.sortedClients[0]];
                if (remaining != null)
                {
                    remaining.wins++;
                    m_Host.ClientUserinfoChanged(remaining);
                }
            }
            client.connected = ClientConnected.CON_DISCONNECTED;
            client.ps.persistant[3] = 0;
            client.sessionTeam = Jk2Team.TEAM_FREE;
            m_Clients[clientNum] = null;
            CalculateRanks();
        }

        /// <summary>
        /// Tournament upkeep runs before exit checks so new duelists are counted, and votes are
        /// judged last.
        /// </summary>
        public void RunFrame()
        {
            if (m_Level.restarted)
                return;
            CheckTournament();
            CheckExitRules();
            CheckVote();
        }

        /// <summary>
        /// No points are given during warmup. In GT_TEAM the points also go to the team score at
        /// the index stored in persistant[3].
        /// </summary>
        public bool AddScore(GameRulesClient client, int score)
        {
            if (client == null || m_Level.warmupTime != 0)
                return false;

            client.ps.persistant[0] += score;
            if (Gametype == Jk2Gametype.GT_TEAM)
                m_Level.teamScores[client.ps.persistant[3]] += score;
            CalculateRanks();
            return true;
        }

        /// <summary>
        /// Team gametypes auto-join through PickTeam or start spectating; duels admit a player only
        /// while fewer than two others are playing; other gametypes respect g_maxGameClients.
        /// </summary>
        private void InitSessionData(GameRulesClient client, bool wantsSpectator)
        {
            if (Gametype >= Jk2Gametype.GT_TEAM)
                client.sessionTeam = m_Cvars.g_teamAutoJoin ? PickTeam(-1) : Jk2Team.TEAM_SPECTATOR;
            else if (wantsSpectator)
                client.sessionTeam = Jk2Team.TEAM_SPECTATOR;
            else if (Gametype == Jk2Gametype.GT_TOURNAMENT)
                client.sessionTeam = CountNonSpectators(client.clientNum) >= 2
                    ? Jk2Team.TEAM_SPECTATOR : Jk2Team.TEAM_FREE;
            else
            {
                bool full = m_Cvars.g_maxGameClients > 0 && CountNonSpectators(client.clientNum) >= m_Cvars.g_maxGameClients;
                client.sessionTeam = full ? Jk2Team.TEAM_SPECTATOR : Jk2Team.TEAM_FREE;
            }
            client.spectatorState = SpectatorState.SPECTATOR_FREE;
            client.spectatorTime = Time;
            client.ps.persistant[3] = (int)client.sessionTeam;
        }

        /// <summary>
        /// Like TeamCount but for every non-spectator team; connecting clients are included.
        /// </summary>
        private int CountNonSpectators(int ignoreClientNum)
        {
            int count = 0;
            foreach (GameRulesClient client in m_Clients)
            {
                if (client != null && client.clientNum != ignoreClientNum &&
                    client.connected != ClientConnected.CON_DISCONNECTED &&
                    client.sessionTeam != Jk2Team.TEAM_SPECTATOR)
                    count++;
            }
            return count;
        }
    }
}
