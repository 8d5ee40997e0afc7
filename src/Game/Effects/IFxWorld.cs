/*
 * World queries the effects code depends on: traces with optional bounds that report through an
 * FxTrace out parameter, point tests for solidity and no-drop, an entity's interpolated origin
 * through a Try pattern, sound registration and playback by handle, and a wind vector.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    public interface IFxWorld
    {
        void Trace(out FxTrace trace, Vector3 start, bool useBounds, Vector3 mins, Vector3 maxs, Vector3 end);
        bool IsPointSolid(Vector3 point);
        bool IsPointNoDrop(Vector3 point);
        bool TryGetLerpOrigin(int entNum, out Vector3 origin);
        int RegisterSound(string soundPath);
        void PlaySound(Vector3 origin, int soundHandle);
        Vector3 WindVector { get; }
    }
}
