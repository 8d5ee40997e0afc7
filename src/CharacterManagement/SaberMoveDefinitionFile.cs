using System;

namespace Synotia.JediArena.Runtime.CharacterManagement
{
    /// <summary>
    /// Root object of JK2_SaberMoves.json.
    /// </summary>
    [Serializable]
    public class SaberMoveDefinitionFile
    {
        public SaberMoveDefinition[] moves;
        public SaberMoveTransitionDefinition[] transitions;
    }
}
