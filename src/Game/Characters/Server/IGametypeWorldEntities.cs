/*
 * Lets CTF flag and item logic pick team spawn points, drop a dead client's items or saber, and
 * reset or find flags.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>Shared dependency for CTF flag and generic item thinking methods.</summary>
    public interface IGametypeWorldEntities
    {
        /// <summary>
        /// spotWouldTelefrag is the caller's test on a candidate origin, and the chosen spot comes
        /// back through origin and yaw.
        /// </summary>
        bool SelectCTFSpawnPoint(Jk2Team team, PlayerTeamStateState teamstate, Func<Vector3, bool> spotWouldTelefrag, out Vector3 origin, out float yaw);
        void TossClientItems(ICombatEntity self, int[]? powerups);
        void ThrowSaberToAttacker(ICombatEntity self, ICombatEntity attacker);
        bool ResetFlag(Jk2Team team, out Vector3 origin);
        bool FindFlag(Jk2Team team, out Vector3 origin);
        void ResetGametypeObjects();
    }
}
