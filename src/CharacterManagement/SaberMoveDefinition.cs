using System;

namespace Synotia.JediArena.Runtime.CharacterManagement
{
    /// <summary>
    /// One saber move of JK2_SaberMoves.json. The text fields hold enum member names (SaberMove,
    /// Jk2Anim, SaberQuadrant, SaberBlockType), matched case-sensitively.
    /// </summary>
    [Serializable]
    public class SaberMoveDefinition
    {
        public string move;
        public string displayName;
        public string animation;
        public string startQuadrant;
        public string endQuadrant;
        public int animSetFlags;
        public int blendTimeMs;
        public string blocking;
        public string chainIdle;
        public string chainAttack;
        public int trailLengthMs;
    }
}
