using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Joint angles broadcast by the server for third-person rotation.
    /// Client applies these every frame to override local animation rotations.
    /// </summary>
    public struct ServerPoseAngles
    {
        /// <summary>
        /// legsPitch is a single angle, and the three joint entries are full Vector3 angle triples.
        /// </summary>
        public float legsPitch;
        public Vector3 upperLumbarAngles;
        public Vector3 lowerLumbarAngles;
        public Vector3 thoracicAngles;
    }
}
