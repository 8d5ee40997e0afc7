/*
 * Loads force-power data from a definition file into fixed-size arrays and serves read-only
 * lookups by power, level and rank. The constructor first checks every array length. It then reads
 * each per-power entry, requiring entry i to name the power whose enum value is i, parses the
 * sorted order, copies mastery names and points, and copies the three per-level float tables. Any
 * mismatch throws ArgumentException, so a constructed table is always fully filled. The accessors
 * do no range checks of their own, so an out-of-range index raises the array's
 * IndexOutOfRangeException.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    using System;
    using Synotia.JediArena.Runtime.Game.Characters.Shared;

    /// <summary>
    /// JK2_ForcePowers.json als Tabelle: Force-Mindestrang pro Level, Kosten
    /// pro Level, dunkle/helle Seite, die sortierte Reihenfolge der Powers,
    /// die Meisterschaftsstufen sowie Sprunghoehe, Sprungkraft und Tempo pro
    /// Level.
    /// </summary>
    public sealed class ForcePowerTable
    {
        // Laenge von forceMasteryLevels in bg_misc.c.
        public const int k_MasteryLevelCount = 8;

        /// <summary>
        /// The 18 powers and 4 levels fix every array size below, and the file must match them
        /// exactly.
        /// </summary>
        private const int k_PowerCount = 18;
        private const int k_LevelCount = 4;

        /// <summary>
        /// This table is stored level-first, while the cost table below is power-first; each
        /// accessor takes its arguments in the matching order.
        /// </summary>
        private readonly int[,] m_ForcePowerMinRank = new int[k_LevelCount, k_PowerCount];
        private readonly int[,] m_BgForcePowerCost = new int[k_PowerCount, k_LevelCount];
        private readonly int[] m_ForcePowerDarkLight = new int[k_PowerCount];
        private readonly ForcePower[] m_ForcePowerSorted = new ForcePower[k_PowerCount];
        private readonly string[] m_ForceMasteryLevels = new string[k_MasteryLevelCount];
        private readonly int[] m_ForceMasteryPoints = new int[k_MasteryLevelCount];
        private readonly float[] m_ForceJumpHeight = new float[k_LevelCount];
        private readonly float[] m_ForceJumpStrength = new float[k_LevelCount];
        private readonly float[] m_ForceSpeedLevels = new float[k_LevelCount];

        public ForcePowerTable(ForcePowerDefinitionFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            RequireLength(file.powers, k_PowerCount, nameof(file.powers));
            RequireLength(file.forcePowerSorted, k_PowerCount, nameof(file.forcePowerSorted));
            RequireLength(file.forceMastery, k_MasteryLevelCount, nameof(file.forceMastery));
            RequireLength(file.forceJumpHeight, k_LevelCount, nameof(file.forceJumpHeight));
            RequireLength(file.forceJumpStrength, k_LevelCount, nameof(file.forceJumpStrength));
            RequireLength(file.forceSpeedLevels, k_LevelCount, nameof(file.forceSpeedLevels));

            for (var index = 0; index < k_PowerCount; index++)
            {
                this.ReadPower(file.powers[index], index);
                // Entries of the sorted list are only parsed one by one, and nothing rejects a
                // power that appears twice in it.
                this.m_ForcePowerSorted[index] = ParsePower(file.forcePowerSorted[index]);
            }

            for (var rank = 0; rank < k_MasteryLevelCount; rank++)
            {
                // Mastery names and points are paired by rank index from the same file entry.
                this.m_ForceMasteryLevels[rank] = file.forceMastery[rank].name;
                this.m_ForceMasteryPoints[rank] = file.forceMastery[rank].points;
            }

            // RequireLength has already checked that these arrays hold exactly four values, so
            // each copy fills its target completely.
            Array.Copy(file.forceJumpHeight, this.m_ForceJumpHeight, k_LevelCount);
            Array.Copy(file.forceJumpStrength, this.m_ForceJumpStrength, k_LevelCount);
            Array.Copy(file.forceSpeedLevels, this.m_ForceSpeedLevels, k_LevelCount);
        }

        /// <summary>
        /// forcePowerMinRank[force][power] aus bg_misc.c.
        /// </summary>
        public int ForcePowerMinRank(int level, ForcePower power)
        {
            // Example: ForcePowerMinRank(2, power) reads row 2 of the table, which was taken from
            // that power's forcePowerMinRank[2] in the file.
            return this.m_ForcePowerMinRank[level, (int)power];
        }

        /// <summary>
        /// bgForcePowerCost[power][level] aus bg_misc.c.
        /// </summary>
        public int BgForcePowerCost(ForcePower power, int level)
        {
            return this.m_BgForcePowerCost[(int)power, level];
        }

        public int ForcePowerDarkLight(ForcePower power)
        {
            return this.m_ForcePowerDarkLight[(int)power];
        }

        /// <summary>
        /// Die Power auf Position index der sortierten Reihenfolge.
        /// </summary>
        public ForcePower ForcePowerSorted(int index)
        {
            return this.m_ForcePowerSorted[index];
        }

        public string ForceMasteryLevels(int rank)
        {
            return this.m_ForceMasteryLevels[rank];
        }

        public int ForceMasteryPoints(int rank)
        {
            return this.m_ForceMasteryPoints[rank];
        }

        public float ForceJumpHeight(int level)
        {
            return this.m_ForceJumpHeight[level];
        }

        public float ForceJumpStrength(int level)
        {
            return this.m_ForceJumpStrength[level];
        }

        public float ForceSpeedLevels(int level)
        {
            return this.m_ForceSpeedLevels[level];
        }

        private void ReadPower(ForcePowerDefinition definition, int expectedIndex)
        {
            var power = ParsePower(definition.power);
            // Example: if powers[3] names a power whose enum value is 5, loading stops here. The
            // array position in the file therefore doubles as the power's index.
            if ((int)power != expectedIndex)
            {
                throw new ArgumentException(
                    $"JK2_ForcePowers.json: '{definition.power}' steht an Position {expectedIndex}, erwartet {(int)power}");
            }

            RequireLength(definition.bgForcePowerCost, k_LevelCount, definition.power + ".bgForcePowerCost");
            RequireLength(definition.forcePowerMinRank, k_LevelCount, definition.power + ".forcePowerMinRank");

            // The dark/light value is copied as given, and no range is checked.
            this.m_ForcePowerDarkLight[expectedIndex] = definition.forcePowerDarkLight;
            for (var level = 0; level < k_LevelCount; level++)
            {
                this.m_ForcePowerMinRank[level, expectedIndex] = definition.forcePowerMinRank[level];
                this.m_BgForcePowerCost[expectedIndex, level] = definition.bgForcePowerCost[level];
            }
        }

        private static ForcePower ParsePower(string name)
        {
            // Enum.TryParse is case-sensitive here, and values of 18 or more are rejected so they
            // cannot index past the arrays.
            if (!Enum.TryParse(name, out ForcePower power) || (int)power >= k_PowerCount)
            {
                throw new ArgumentException($"Unbekannte Force-Power in JK2_ForcePowers.json: '{name}'");
            }

            return power;
        }

        private static void RequireLength(Array values, int expected, string name)
        {
            // A null array counts as zero entries, so a missing field produces the same length
            // error, such as "has 0 entries, expected 4", rather than a NullReferenceException.
            var actual = values == null ? 0 : values.Length;
            if (actual != expected)
            {
                throw new ArgumentException($"JK2_ForcePowers.json: {name} hat {actual} Eintraege, erwartet {expected}");
            }
        }
    }
}
