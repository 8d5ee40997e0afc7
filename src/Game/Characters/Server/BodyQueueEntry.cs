/*
 * One body queue slot: active flag, owner number, origin, yaw, legs animation, weapon, timestamp
 * and next think time.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public struct BodyQueueEntry
    {
        public bool isActive;
        public int ownerNum;
        public Vector3 origin;
        public float yaw;
        public int legsAnim;
        public int weapon;
        public int timestamp;
        public int nextthink;
    }
}
