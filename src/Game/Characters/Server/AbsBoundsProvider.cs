/*
 * Delegate that returns an entity's absolute min and max bounds through out parameters.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    public delegate void AbsBoundsProvider(ICombatEntity entity, out Vector3 absmin, out Vector3 absmax);
}
