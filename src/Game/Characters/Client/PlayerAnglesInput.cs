/*
 * A player's per-frame view, velocity, movement, ground, death, animation, weapon and saber state,
 * with frame time, grouped so that one value carries them all.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    public struct PlayerAnglesInput
    {
        public Vector3 viewAngles;
        public Vector3 velocity;
        public int movementDir;
        public bool isDead;
        public bool isOnGround;
        public int legsAnim;
        public int torsoAnim;
        public int weapon;
        public int saberMove;
        public float frametime;
        public Vector3 motionForward;
    }
}
