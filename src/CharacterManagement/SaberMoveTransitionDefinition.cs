using System;

namespace Synotia.JediArena.Runtime.CharacterManagement
{
    /// <summary>
    /// One cell of the quadrant transition matrix: the move that carries the saber from one
    /// SaberQuadrant to another.
    /// </summary>
    [Serializable]
    public class SaberMoveTransitionDefinition
    {
        public string from;
        public string to;
        public string move;
    }
}
