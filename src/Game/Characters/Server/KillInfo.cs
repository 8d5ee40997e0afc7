/*
 * Facts about one kill, from victim and attacker through scoring and Jedi Master saber handling to
 * the death animation, dismemberment and the victim's powerups.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Parameters for broadcast obituary.
    /// </summary>
    public struct KillInfo
    {
        public ICombatEntity? victim;
        public ICombatEntity? attacker;
        public int killerEntityNumber;
        public MeansOfDeath mod;
        public int damage;
        public bool wasSuicide;
        public bool wasTeamKill;
        /// <summary>
        /// scoreRecipient is kept apart from attacker, so the entity credited and the scoreDelta it
        /// gets can differ from the killer.
        /// </summary>
        public ICombatEntity? scoreRecipient;
        public int scoreDelta;
        public bool wasJediMaster;
        public bool isJediMasterSaberReleased;
        public ICombatEntity? jediMasterSaberTarget;
        public Jk2Anim deathAnim;
        public Vector3 hitPoint;
        public bool hasDismemberment;
        public DismemberLimb dismemberLimb;
        public int[]? victimPowerups;
    }
}
