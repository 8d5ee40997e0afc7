/*
 * Host services that force-power code calls. They set health, test PVS visibility between two
 * points and get absolute bounds. Sounds can play on a tracked channel and be muted there later,
 * or play directly on an entity. The host also tosses a weapon, pushes or pulls doors, sends force
 * rank, and moves players to spectators.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IForceHost
    {
        void SetHealth(ICombatEntity entity, int health);
        bool InPVS(Vector3 pointA, Vector3 pointB);
        void GetAbsBounds(ICombatEntity entity, out Vector3 absmin, out Vector3 absmax);
        void PlayTrackedSound(ICombatEntity entity, ForceTrackChannel channel, string soundPath);
        void MuteTrackedSound(ICombatEntity entity, ForceTrackChannel channel);
        void PlayEntitySound(ICombatEntity entity, string soundPath);
        void TossClientWeapon(ICombatEntity entity, Vector3 direction, float speed);
        void ForceThrowDoors(ICombatEntity self, Vector3 forward, float radius, bool pull, int aimedEntityNum);
        void SendForceRank(ICombatEntity entity, int maxRank, bool showForceMenu, Shared.Jk2Team team);
        void MoveToSpectator(ICombatEntity entity);
    }
}
