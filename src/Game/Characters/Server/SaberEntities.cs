/*
 * DeadSaber is a SaberEntity subtype whose ownerNum is the saber entity number it was created
 * from, and clients see it only while inuse is set. SaberClientState holds per-client saber trace
 * and timer values.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class DeadSaber : SaberEntity
    {
        public int bounceCount;
        public bool isExpired;

        public override bool IsVisibleToClients => inuse;

        internal DeadSaber(int saberEntityNumber) : base(1023)
        {
            ownerNum = saberEntityNumber;
        }
    }

    public sealed class SaberClientState
    {
        public Vector3 lastSaberTip;
        public Vector3 lastSaberBase;
        public bool hasCurrentPosition;
        public int saberCycleQueue;
        public int dangerTime;
        public int invulnerableTimer;

        /// <summary>
        /// Clears hasCurrentPosition along with the stored tip and base, so the next update starts
        /// with no previous saber position.
        /// </summary>
        public void Reset()
        {
            lastSaberTip = Vector3.zero;
            lastSaberBase = Vector3.zero;
            hasCurrentPosition = false;
            saberCycleQueue = 0;
            dangerTime = 0;
            invulnerableTimer = 0;
        }
    }
}
