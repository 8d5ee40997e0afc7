/*
 * Saber entity thrown by a client. Its entity number is 32 plus the client number, which gives
 * each client its own slot. It stays hidden from clients while noClient is set.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public sealed class ThrownSaber : SaberEntity
    {
        public const int k_FirstEntityNumber = 32;

        public SaberThink think;
        public SaberTouch touch;
        public int damage;
        public Vector3 pos1;
        public bool noClient = true;
        public bool saberInFlight;

        public override bool IsVisibleToClients => inuse && !noClient;

        internal ThrownSaber(int clientNum) : base(k_FirstEntityNumber + clientNum)
        {
            ownerNum = clientNum;
        }
    }
}
