/*
 * An immutable snapshot of a flag entity: whether it is dropped, its current origin and its trBase
 * position.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public readonly struct FlagEntityInfo
    {
        public readonly bool isDropped;
        public readonly Vector3 currentOrigin;
        public readonly Vector3 trBase;

        public FlagEntityInfo(bool isDropped, Vector3 currentOrigin, Vector3 trBase)
        {
            this.isDropped = isDropped;
            this.currentOrigin = currentOrigin;
            this.trBase = trBase;
        }
    }
}
