/*
 * Holds a fixed 4-by-18 table of force-power costs, with one row per power level and one column
 * per ForcePower ordinal, and looks costs up in it. BuildTable checks the shape once during static
 * initialization and exposes each row and the outer array as read-only views. The PlayerState
 * overload reads that player's level for the given power and passes it to the level-based lookup.
 */
using System;
using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    // forcePowerNeeded[4 Level][18 ForcePowers].
    // Indexed mit forcePowerLevel[p]-Level + ForcePower-Enum-Position. 999 = UNUSABLE.
    public static class ForcePowerCosts
    {
        public const int k_Unusable = 999;

        // Zeilen = Level 0..3, Spalten = ForcePower ordinals.
        public static readonly IReadOnlyList<IReadOnlyList<int>> forcePowerNeeded = BuildTable(new[]
        {
            new[] {   k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable, k_Unusable }, // Never available for level 0
            new[] {   25, 10, 50, 20, 20, 20, 30, 1, 50, 50, 50, 50, 50,   10, 20,  0,  2, 20 }, // Level 1
            new[] {   25, 10, 50, 20, 20, 20, 30, 1, 50, 25, 25, 33, 33,   10, 20,  0,  1, 20 }, // Level 2
            new[] {   25, 10, 50, 20, 20, 20, 60, 1, 50, 10, 10, 25, 25,   10, 20,  0,  0, 20 }, // Level 3
        });

        public static int GetNeeded(int forcePowerLevel, ForcePower forcePower)
        {
            // There is no range check here, so a level outside 0..3 or an ordinal outside 0..17
            // throws from the list indexer; for example, level 1 with ordinal 6 returns 30.
            return forcePowerNeeded[forcePowerLevel][(int)forcePower];
        }

        public static int GetNeeded(PlayerState ps, ForcePower forcePower)
        {
            return GetNeeded(ps.fd.forcePowerLevel[(int)forcePower], forcePower);
        }

        private static IReadOnlyList<IReadOnlyList<int>> BuildTable(int[][] rows)
        {
            if (rows.Length != 4)
                throw new ArgumentException($"forcePowerNeeded braucht {4} Level, hat {rows.Length}");
            IReadOnlyList<int>[] table = new IReadOnlyList<int>[rows.Length];
            for (int level = 0; level < rows.Length; level++)
            {
                // A wrong row count or row length fails type initialization, so every later use of
                // the class throws.
                if (rows[level].Length != 18)
                    throw new ArgumentException($"forcePowerNeeded[{level}] hat {rows[level].Length} Eintraege");
                table[level] = Array.AsReadOnly(rows[level]);
            }
            return Array.AsReadOnly(table);
        }
    }
}
