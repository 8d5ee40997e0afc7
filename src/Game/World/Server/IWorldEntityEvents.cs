/*
 * Outgoing server events for world entities: publishing or removing an entity's state by entity
 * number, and positional, global and looping sounds named by path string rather than by registered
 * handle as in IFxWorld. Further calls cover glass shattering, debris bursts, and item pickup and
 * respawn. Debris takes its kind as a plain int, the same type as the WorldDebris constants.
 */
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public interface IWorldEntityEvents
    {
        void PublishEntityState(in WorldEntityState state);
        void RemoveEntityState(int entityNumber);
        void PlaySound(Vector3 origin, string soundPath);
        void PlayGlobalSound(string soundPath);
        void SetLoopSound(int entityNumber, string soundPath);
        void GlassShatter(int entityNumber, Vector3 damagePoint, Vector3 damageDirection, float damageRadius, int maxShards);
        void Debris(Vector3 origin, Vector3 absMins, Vector3 absMaxs, int debrisKind, string debrisModel, string bounceSound);
        void ItemPickup(int itemEntityNumber, int clientNumber, int itemIndex);
        void ItemRespawn(int itemEntityNumber);
    }
}
