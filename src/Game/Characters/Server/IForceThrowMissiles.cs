/*
 * Single hook that pushes or pulls missiles within a radius along a direction.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IForceThrowMissiles
    {
        void ForceThrowMissiles(ICombatEntity self, Vector3 forward, float radius, bool pull);
    }
}
