/*
 * Holds the state of one server-side missile as public mutable fields. Only EntityNumber is fixed,
 * and it is set by the internal constructor, so instances can be created only from within this
 * assembly. Every other field keeps its default or initializer until other code assigns it.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;
using MeansOfDeath = Synotia.JediArena.Runtime.Game.Characters.Shared.MeansOfDeath;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class MissileEntity
    {
        public const int k_UnlimitedBounces = -5;

        public int EntityNumber { get; }

        /// <summary>
        /// A new missile counts as in use from the moment it is constructed.
        /// </summary>
        public bool inuse = true;
        public string classname;

        public EntityType eType;
        public int weapon;
        public int eFlags;
        public Trajectory pos;
        public Vector3 currentOrigin;

        public Vector3 mins;
        public Vector3 maxs;
        public int contents;
        public int clipmask;
        public bool ownerNotShared;

        /// <summary>
        /// The owner starts as ENTITYNUM_NONE, so a missile has no owner number until one is
        /// assigned.
        /// </summary>
        public int ownerNum = Jk2Constants.ENTITYNUM_NONE;
        public ICombatEntity parent;
        public ICombatEntity activator;
        public ICombatEntity enemy;

        public int passThroughNum;
        public int damage;
        public int dflags;
        public int splashDamage;
        public float splashRadius;
        public MeansOfDeath methodOfDeath;
        public MeansOfDeath splashMethodOfDeath;
        public int bounceCount;

        /// <summary>
        /// These callback slots stay null unless assigned, so any caller that invokes them must
        /// first check for null.
        /// </summary>
        public MissileThink think;
        public MissileTouch touch;
        public MissileDie die;
        public MissileDie pain;

        public int nextthink;
        public bool takedamage;
        public int health;
        public int count;

        public int bolt_Head;
        public float bolt_LArm;
        public Vector3 pos1;
        public Vector3 pos2;

        public int setTime;
        public int mass;
        public bool physicsObject;
        public float physicsBounce;

        public int generic1;
        public Vector3 movedir;
        public float random;

        public int time;
        public string loopSound;

        internal MissileEntity(int entityNumber)
        {
            EntityNumber = entityNumber;
        }
    }
}
