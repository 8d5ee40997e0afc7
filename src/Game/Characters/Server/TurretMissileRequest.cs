/*
 * Launch parameters for one turret or emplaced missile, filled in by the caller and passed by
 * readonly reference to ITurretMissileLauncher.FireMissile.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Parameters for launching a turret/emplaced missile.
    /// </summary>
    public struct TurretMissileRequest
    {
        public Vector3 start;
        public Vector3 direction;
        public float velocity;
        public int life;
        /// <summary>
        /// owner is nullable, so a request can carry no owner.
        /// </summary>
        public ICombatEntity? owner;
        public bool altFire;
        public int damage;
        public int splashDamage;
        public float splashRadius;
        public int dflags;
        public MeansOfDeath methodOfDeath;
        public Jk2Weapon weapon;
        public int clipmask;
        public int passThroughNum;
        public int bounceCount;
        public string? classname;
    }
}
