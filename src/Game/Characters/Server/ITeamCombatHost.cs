/*
 * One team-combat hook; the alias makes Vector3 mean the UnityEngine type even though
 * System.Numerics is imported.
 */
using System.Numerics;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Vector3 = UnityEngine.Vector3;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface ITeamCombatHost
    {
        void CheckHurtCarrier(ICombatEntity targ, ICombatEntity attacker);
    }
}
