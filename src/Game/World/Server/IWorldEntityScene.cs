/*
 * Scene binding for server world entities: a body is bound by entity number with a model index,
 * first line, origin, bounds and collider need, and the pose, solidity and visibility calls
 * address it by that same number.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    public interface IWorldEntityScene
    {
        void BindBody(int entityNumber, int modelIndex, int firstLine, Vector3 origin, Vector3 mins, Vector3 maxs, bool needsCollider);
        void SetBodyPose(int entityNumber, Vector3 offset, Vector3 angles);
        void SetBodySolid(int entityNumber, bool isSolid);
        void SetBodyVisible(int entityNumber, bool isVisible);
    }
}
