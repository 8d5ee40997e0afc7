/*
 * Builds a lookup of saber move data from parsed definition records, turning each text field into
 * its enum through Parse, plus a quadrant-to-quadrant transition grid. Moves are stored by their
 * enum value, not by file order, so the indexers map a SaberMove straight to its data.
 */
using System;
using Synotia.JediArena.Runtime.CharacterManagement;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// Aus JK2_SaberMoves.json geparster Eintrag eines Schwerttreffer-Moves.
    /// </summary>
    public readonly struct SaberMoveData
    {
        public readonly string name;
        public readonly Jk2Anim animToUse;
        public readonly SaberQuadrant startQuad;
        public readonly SaberQuadrant endQuad;
        public readonly int animSetFlags;
        public readonly int blendTime;
        public readonly SaberBlockType blocking;
        public readonly SaberMove chain_idle;
        public readonly SaberMove chain_attack;
        public readonly int trailLength;

        public SaberMoveData(SaberMoveDefinition definition)
        {
            name = definition.displayName;
            animToUse = Parse<Jk2Anim>(definition.animation);
            startQuad = Parse<SaberQuadrant>(definition.startQuadrant);
            endQuad = Parse<SaberQuadrant>(definition.endQuadrant);
            animSetFlags = definition.animSetFlags;
            blendTime = definition.blendTimeMs;
            blocking = Parse<SaberBlockType>(definition.blocking);
            chain_idle = Parse<SaberMove>(definition.chainIdle);
            chain_attack = Parse<SaberMove>(definition.chainAttack);
            trailLength = definition.trailLengthMs;
        }

        /// <summary>
        /// This Enum.TryParse overload is case-sensitive and also accepts numeric text, so a number
        /// that names no enum member still passes; null or unknown text throws.
        /// </summary>
        internal static TEnum Parse<TEnum>(string value)
            where TEnum : struct, Enum
        {
            if (!Enum.TryParse(value, out TEnum result))
            {
                throw new ArgumentException($"Unbekannter {typeof(TEnum).Name}-Wert in JK2_SaberMoves.json: '{value}'");
            }

            return result;
        }
    }

    /// <summary>
    /// Die aus JK2_SaberMoves.json geparste Tabelle der 118 Schwerttreffer-
    /// Moves plus der 8×8-Transitionsmatrix.
    /// </summary>
    public sealed class SaberMoveTable
    {
        private readonly SaberMoveData[] m_Moves = new SaberMoveData[118];
        private readonly SaberMove[,] m_Transitions = new SaberMove[8, 8];

        public SaberMoveTable(SaberMoveDefinitionFile file)
        {
            // Only the count is checked. A duplicate move name overwrites its earlier entry and
            // leaves some other slot at its default value, and a move whose enum value is 118 or
            // more throws IndexOutOfRangeException.
            if (file.moves.Length != m_Moves.Length)
            {
                throw new ArgumentException(
                    $"JK2_SaberMoves.json enthaelt {file.moves.Length} Moves, erwartet {m_Moves.Length}");
            }

            foreach (var definition in file.moves)
            {
                SaberMove move = SaberMoveData.Parse<SaberMove>(definition.move);
                m_Moves[(int)move] = new SaberMoveData(definition);
            }

            // Pairs that are missing from the file stay as default(SaberMove), and a repeated pair
            // keeps its last entry.
            foreach (var transition in file.transitions)
            {
                SaberQuadrant from = SaberMoveData.Parse<SaberQuadrant>(transition.from);
                SaberQuadrant to = SaberMoveData.Parse<SaberQuadrant>(transition.to);
                m_Transitions[(int)from, (int)to] = SaberMoveData.Parse<SaberMove>(transition.move);
            }
        }

        public SaberMoveData this[SaberMove move] => m_Moves[(int)move];
        /// <summary>
        /// Raw-index access; any index outside 0–117 throws IndexOutOfRangeException.
        /// </summary>
        public SaberMoveData this[int moveIndex] => m_Moves[moveIndex];

        /// <summary>
        /// Both quadrant values must lie in 0–7 to index the grid.
        /// </summary>
        public SaberMove GetTransition(SaberQuadrant from, SaberQuadrant to) => m_Transitions[(int)from, (int)to];
    }
}
