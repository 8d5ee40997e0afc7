/*
 * Missile output to the network and effects layer: publishing missile state and removing it by
 * entity number, weapon events, temporary entity events and positional sounds.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>Network/event publishing callbacks supplied by the server game context.</summary>
    public interface IMissileEvents
    {
        void PublishMissileState(in MissileState state);
        void RemoveMissileState(int entityNumber);
        void WeaponEvent(in WeaponEvent weaponEvent);
        void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int parameter = 0);
        void PlaySoundAtPosition(Vector3 origin, string? soundPath);
    }
}
