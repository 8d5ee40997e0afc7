/*
 * World services that weapon code relies on: cheat and gravity settings, box traces, damage
 * eligibility, bounds, radius and world-entity damage, team checks, hit locations, Jedi dodge and
 * saber block tests, saber owner lookup and clearing contents.
 */
using UnityEngine;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public interface IWeaponHost
    {
        bool CheatsOn { get; }
        float Gravity { get; }
        /// <summary>
        /// contentMask is an int bit mask such as ContentFlags.MASK_SHOT, which is 0x01 | 0x100 |
        /// 0x200 = 0x301.
        /// </summary>
        PmoveTrace Trace(Vector3 start, Vector3 mins, Vector3 maxs, Vector3 end, int passEntityNum, int contentMask);
        bool TakesDamage(ICombatEntity ent);
        void GetBounds(ICombatEntity ent, out Vector3 mins, out Vector3 maxs);
        bool RadiusDamage(Vector3 origin, ICombatEntity attacker, float damage, float radius, ICombatEntity ignore, MeansOfDeath mod);
        bool OnSameTeam(ICombatEntity ent1, ICombatEntity ent2);
        int GetHitLocation(ICombatEntity target, Vector3 point);
        bool Jedi_DodgeEvasion(ICombatEntity self, ICombatEntity shooter, in PmoveTrace tr, int hitLoc);
        bool SaberCanBlock(ICombatEntity self, Vector3 point, int dflags, MeansOfDeath mod, bool projectile, int attackStr);
        ICombatEntity? GetSaberOwner(int entityNumber);
        IDamageableWorldEntity? GetWorldEntity(int entityNumber);
        void DamageWorldEntity(IDamageableWorldEntity target, ICombatEntity attacker, Vector3 direction, Vector3 point, int damage, int dflags, MeansOfDeath mod);
        void ClearContents(ICombatEntity ent);
    }
}
