/*
 * Result of one crosshair probe: the hit entity number, its networked player, a mind-trick flag,
 * and an end point with hasEndPoint recording whether one was set.
 */
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    internal struct CrosshairHit
    {
        public int entityNum;
        public NetworkedPlayerCharacter player;
        public bool isMindTricked;
        public Vector3 endPoint;
        public bool hasEndPoint;
    }
}
