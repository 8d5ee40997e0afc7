/*
 * Collision queries that movement code needs from the world: a box trace with a content mask, and
 * a point contents test, both taking a pass entity number.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public interface IPmoveWorld
    {
        PmoveTrace Trace(
            Vector3 start,
            Vector3 mins,
            Vector3 maxs,
            Vector3 end,
            int passEntityNum,
            int contentMask);

        int PointContents(Vector3 point, int passEntityNum);
    }
}
