/*
 * Fires one turret or emplaced missile from a request passed by readonly reference.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface ITurretMissileLauncher
    {
        void FireMissile(in TurretMissileRequest request);
    }
}
