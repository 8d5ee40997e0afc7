/*
 * Weapon-specific behavior that the server context plugs into missiles: per-frame thinking,
 * contact, destruction and damage reactions, each given the MissileEntity involved.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>Concrete weapon callbacks supplied by the server game context.</summary>
    public interface IMissileCallbacks
    {
        void Think(MissileEntity ent);
        /// <summary>
        /// other and trace arrive by readonly reference, so neither struct is copied.
        /// </summary>
        void Touch(MissileEntity ent, in MissileSystem.TraceEntity other, in PmoveTrace trace);
        void Die(MissileEntity ent, ICombatEntity attacker, int damage, MeansOfDeath mod);
        void Pain(MissileEntity ent, ICombatEntity attacker, int damage);
    }
}
