/*
 * Value struct carrying an effect trace result, filled through the out parameter of
 * IFxWorld.Trace: fraction, end point, plane normal, surface flags and two solid flags.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    public struct FxTrace
    {
        public float fraction;
        public Vector3 endpos;
        public Vector3 planeNormal;
        public int surfaceFlags;
        public bool startsolid;
        public bool allsolid;
    }
}
