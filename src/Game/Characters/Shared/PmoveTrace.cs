/*
 * Value struct of public fields carrying a movement trace result: solid flags, fraction, end
 * position, plane normal, surface and contents bits, and an entity number. As a struct, it is
 * copied on assignment.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public struct PmoveTrace
    {
        public bool allsolid;
        public bool startsolid;
        public float fraction;
        public Vector3 endpos;
        public Vector3 planeNormal;
        public int surfaceFlags;
        public int contents;
        public int entityNum;
    }
}
