/*
 * Team game services: CTF messages and global team sounds, flag status for both teams, scores and
 * reward times for each client, and resets of flags and gametype objects.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface ITeamGameHost
    {
        /// <summary>
        /// team is a plain int here, unlike the Jk2Team parameters used elsewhere.
        /// </summary>
        void SendCtfMessage(int clientNum, int team, CtfMessage message);
        void PlayGlobalTeamSound(Vector3 origin, GlobalTeamSound sound);
        void SetFlagStatus(FlagStatus redStatus, FlagStatus blueStatus);
        void AddScore(GameRulesClient client, int score);
        void SetRewardTime(GameRulesClient client, int rewardTime);
        bool ResetFlag(Jk2Team team, out Vector3 origin);
        bool FindFlag(Jk2Team team, out Vector3 origin);
        void ResetGametypeObjects();
    }
}
