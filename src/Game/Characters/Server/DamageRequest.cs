/*
 * Inputs to one damage call, passed by read-only reference to ICombatWorld.Damage: target,
 * attacker, direction, impact point, amount, dflags and means of death.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public struct DamageRequest
    {
        public ICombatEntity target;
        public ICombatEntity attacker;
        public Vector3 direction;
        public Vector3 point;
        public int damage;
        public int dflags;
        public MeansOfDeath mod;
    }
}
