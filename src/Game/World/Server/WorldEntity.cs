/*
 * Mutable server-side record for one world entity, held as public fields that the server world
 * code reads and writes directly. It covers identity and lifecycle, spawn keys, trajectories,
 * bounds, mover data and callback selectors. Its think, touch and use values are what the dispatch
 * switches map to handlers, and nextthink schedules the think. A final group tracks the kinematic
 * body binding and the last published network state. The read-only properties at the end expose a
 * few fields through IDamageableWorldEntity.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.World.Shared;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    /// <summary>
    /// gentity_t — the simplified Unity-physics reimplementation.
    /// </summary>
    public sealed class WorldEntity : IDamageableWorldEntity
    {
        // --- identity & lifecycle (entityState_t / gentity_t header) ---
        public int number;                  // index into the entity array == network entity number
        /// <summary>
        /// FreeEntity clears this, and Spawn only reuses entries where it is false.
        /// </summary>
        public bool inuse;
        public int freetime;                // level.time when FreeEntity() last ran
        public string classname;

        // --- spawn data, null for runtime-spawned dynamic entities ---
        public MapEntityData spawnData;
        public int spawnflags;

        // --- entityState_t fields ---
        public int flags;
        public int svFlags;
        /// <summary>
        /// BuildState tests the EF_RESPAWNING bit and the k_HolocronModelOffset bits of this field.
        /// </summary>
        public int eFlags;
        public EntityType eType;
        /// <summary>
        /// Set by LinkEntity and cleared by UnlinkEntity. IsSolid requires it.
        /// </summary>
        public bool linked;
        /// <summary>
        /// Bit 1 marks solid. SetBrushModel stores -1, and a brush model with exactly 1024 is drawn
        /// as NoDraw.
        /// </summary>
        public int contents;
        public int clipmask;
        public bool bmodel;

        // --- brush model ---
        public BrushModel brushModel;       // non-null for bmodel entities only

        // --- spawn-time keys ---
        public string target;
        public string targetname;
        public string team;
        public string message;
        public float speed;
        public float wait;
        public float random;
        public int count;
        public int health;
        public int damage;
        public int delay;

        // --- trajectories ---
        public Vector3 s_origin;
        public Vector3 s_angles;
        public Vector3 s_origin2;
        public Vector3 movedir;
        /// <summary>
        /// Published as-is in every state. The client evaluates it at server time to place the
        /// model.
        /// </summary>
        public Trajectory pos;
        public Trajectory apos;

        // current transform in server world space
        public Vector3 currentOrigin;
        public Vector3 currentAngles;

        // --- bounds ---
        public Vector3 mins;
        public Vector3 maxs;
        /// <summary>
        /// Written by LinkEntity: mins and maxs, or a radius cube for rotated brushes, plus
        /// k_LinkPad.
        /// </summary>
        public Vector3 absmin;
        public Vector3 absmax;

        // --- move types (g_mover.cs) ---
        public MoverState moverState;
        public Vector3 pos1;
        public Vector3 pos2;
        public string sound1to2;
        public string sound2to1;
        public string soundPos1;
        public string soundPos2;
        public string soundLoop;
        public string loopSound;            // snapshot attachment
        public string noise_index;

        // --- misc ---
        public WorldEntity parent;
        public WorldEntity nextTrain;
        public WorldEntity teamchain;
        public WorldEntity teammaster;
        public EntityRef activator;
        public EntityRef enemy;
        public int last_move_time;

        // --- think / callbacks ---
        public int nextthink;
        public EntityThink think;
        public EntityReached reached;
        public EntityBlocked blocked;
        public EntityTouch touch;
        public EntityUse use;
        public EntityPain pain;
        public EntityDie die;
        public bool takedamage;
        public int timestamp;

        // --- combat state ---
        public int splashDamage;
        public float splashRadius;
        public int bolt_Head;
        public int boltpoint2;
        public int boltpoint3;
        public int boltpoint4;
        public string breakSound;
        public string debrisModel;
        public string debrisSound;
        public string fxFile;
        public string roffname;
        public int setTime;
        public int fly_sound_debounce_time;
        public bool physicsObject;
        public float physicsBounce;
        public ICombatEntity parentClient;
        public int noDamageTeam;
        public int aimDebounceTime;
        public int painDebounceTime;
        public int attackDebounceTime;
        public int bounceCount;
        public int bolt_LLeg;
        public int bolt1;
        public int bolt2;
        public int fireflag;
        public int time2;
        public int otherEntityNum2;
        public int trickedentindex;
        public int owner;
        public int teamowner;
        public bool shouldtarget;
        /// <summary>
        /// Sent as the state's modelindex for item entities that have no spawn data.
        /// </summary>
        public int item;
        public int generic1;
        public int powerups;
        /// <summary>
        /// A holocron with 0 here is published with NoDraw.
        /// </summary>
        public int modelindex;

        // --- server-only networking state ---
        public bool isReplicated;
        public bool hasBody;             // true once BindBody has bound a kinematic Unity body
        /// <summary>
        /// The origin the body was bound at. Body poses are offsets from it.
        /// </summary>
        public Vector3 bodyOrigin;
        public bool isPublished;
        /// <summary>
        /// Last state sent, compared against each new BuildState result.
        /// </summary>
        public WorldEntityState publishedState;

        public int EntityNumber => number;
        public bool TakesDamage => takedamage;
        public int Health => health;
        public bool IsInUse => inuse;
        public Vector3 Origin => currentOrigin;
        /// <summary>
        /// Tests bit 1024 of flags.
        /// </summary>
        public bool IsTeamSlave => (flags & 1024) != 0;

        /// <summary>
        /// Starts as ENTITYNUM_NONE, that is, no ground entity.
        /// </summary>
        public int groundEntityNum = Jk2Constants.ENTITYNUM_NONE;
    }
}
