/*
 * World entity system that characters drive: a per-frame run, use and trigger touches, movement
 * impacts, teleports, lookup and damage of damageable world entities, shield and sentry items,
 * weapon tossing and Force-thrown doors.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IServerWorldEntities
    {
        void RunFrame();
        void TryUse(ICombatEntity ent);
        void TouchTriggers(ICombatEntity ent);
        void ClientImpacts(ICombatEntity ent, Shared.PmoveExtras extras);
        void TeleportPlayer(ICombatEntity player, Vector3 origin, Vector3 angles);
        IDamageableWorldEntity? GetWorldEntity(int entityNumber);
        void Damage(IDamageableWorldEntity target, ICombatEntity attacker, Vector3 direction, Vector3 point, int damage, int dflags, Shared.MeansOfDeath mod);
        /// <summary>
        /// Has a setter, so the launcher it exposes can be replaced from outside.
        /// </summary>
        ITurretMissileLauncher MissileLauncher { get; set; }
        void ItemUseShield(ICombatEntity ent);
        void ItemUseSentry(ICombatEntity ent);
        void TossClientWeapon(ICombatEntity self, Vector3 direction, float speed);
        void ForceThrowDoors(ICombatEntity self, Vector3 forward, float radius, bool pull, int aimedEntityNum);
    }
}
