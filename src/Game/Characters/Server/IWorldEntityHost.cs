/*
 * Calls that world entities make on characters: playing-client count, bounds and damage
 * eligibility, respawn, view angle, linking, prints, score, events, the saber-only setting,
 * health, entity sounds and radius damage.
 */
using UnityEngine;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IWorldEntityHost
    {
        int NumPlayingClients { get; }
        void GetBounds(ICombatEntity ent, out Vector3 mins, out Vector3 maxs);
        bool TakesDamage(ICombatEntity ent);
        void Respawn(ICombatEntity ent);
        void SetClientViewAngle(ICombatEntity ent, Vector3 angles);
        void LinkEntity(ICombatEntity ent);
        void SendPrint(ICombatEntity ent, string? message, bool isCenterPrint);
        void AddScore(ICombatEntity ent, int score);
        void TempEntityEvent(EntityEvent entityEvent, Vector3 origin, Vector3 direction, int parameter);
        bool IsSaberOnly { get; }
        void SetHealth(ICombatEntity ent, int health);
        void PlayEntitySound(ICombatEntity ent, string? soundPath);
        /// <summary>
        /// Unlike IWeaponHost.RadiusDamage, damage here is an int, no entity is ignored and nothing
        /// is returned.
        /// </summary>
        void RadiusDamage(Vector3 origin, ICombatEntity attacker, int damage, float radius, MeansOfDeath mod);
    }
}
