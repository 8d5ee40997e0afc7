using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>Lets the server expose active saber blades without owning player body presentation.</summary>
    public interface ISaberBladeSource
    {
        /// <summary>
        /// Returns false when there is no blade to report. The out vectors are still assigned.
        /// </summary>
        bool TryGetBlade(ICombatEntity entity, out Vector3 basePoint, out Vector3 direction);
    }
}
