/*
 * Validates and rewrites a force-power configuration string laid out as rank-side-levels, where
 * levels holds one digit per power for 18 powers. LegalizedForcePowers drives the work in order:
 * it parses the side and the digits, zeroes powers that the side, gametype or fpDisabled bitmask
 * forbid, and prices the remaining levels against the mastery points for the rank through
 * ForcePowerTable. It then cuts levels until they fit, applies mandatory levels and formats the
 * result. The boolean result reports whether the input needed correcting, while powerOut receives
 * the rewritten string.
 */
using System;
using System.Text;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Plain serializable data record with no logic of its own.
    /// </summary>
    [Serializable]
    public class ForcePowerDefinition
    {
        public string power;
        public int forcePowerDarkLight;
        public int[] bgForcePowerCost;
        public int[] forcePowerMinRank;
    }

    [Serializable]
    public class ForceMasteryDefinition
    {
        public string name;
        public int points;
    }

    [Serializable]
    public class ForcePowerDefinitionFile
    {
        public string source;
        public ForcePowerDefinition[] powers;
        public string[] forcePowerSorted;
        public ForceMasteryDefinition[] forceMastery;
        public float[] forceJumpHeight;
        public float[] forceJumpStrength;
        public float[] forceSpeedLevels;
    }

    public sealed class ForcePowerLegalizer
    {
        /// <summary>
        /// Used in place of any input of 128 characters or more; it follows the same
        /// rank-side-levels layout, and its rank field is skipped on parsing like any other.
        /// </summary>
        public const string k_FallbackConfig = "7-1-032330000000001333";
        private const int k_PowerCount = 18;
        private const int k_MaxConfigLength = 128;
        private const char k_FieldSeparator = '-';
        private const char k_LineEnd = '\n';
        /// <summary>
        /// Starting level bound for ReducePowers: the first pass lowers only powers now at level 1,
        /// and the bound rises by one each pass.
        /// </summary>
        private const int k_FirstReductionCycle = 2;
        /// <summary>
        /// Highest level accepted from the input digits, and also the level that saber attack and
        /// defense are forced to when any power is disabled.
        /// </summary>
        private const int k_DisabledSaberLevel = 3;

        private readonly ForcePowerTable m_Table;

        public ForcePowerLegalizer(ForcePowerTable table) => m_Table = table ?? throw new System.ArgumentNullException(nameof(table));

        /// <summary>
        /// Order matters: forbidden powers are zeroed before points are counted, so they cost
        /// nothing. Mandatory levels are added after the budget cut, so the levels they add are
        /// never charged. A non-zero teamForce replaces the side without marking the input illegal.
        /// The rank written back is maxRank, not the rank read from the input.
        /// </summary>
        public bool LegalizedForcePowers(ref string powerOut, int maxRank, bool freeSaber, int teamForce, Jk2Gametype gametype, int fpDisabled)
        {
            bool isLegal = true;
            string config = powerOut ?? string.Empty;
            if (config.Length >= k_MaxConfigLength)
            {
                config = k_FallbackConfig;
                isLegal = false;
            }
            int position = 0;
            // Skips the rank field; its value is discarded.
            ReadField(config, ref position);
            // An empty or non-numeric side field parses to 0, which is then rejected below.
            int side = Atoi(ReadField(config, ref position));
            if (side != Jk2Constants.FORCE_LIGHTSIDE && side != Jk2Constants.FORCE_DARKSIDE)
            {
                side = Jk2Constants.FORCE_DARKSIDE;
                isLegal = false;
            }
            if (teamForce != 0 && side != teamForce) side = teamForce;
            int[] finalPowers = new int[k_PowerCount];
            // position now points just past the second separator, at the first level digit; if
            // digits are missing at the end, those powers stay at 0.
            if (!ReadPowerLevels(config, position, finalPowers)) isLegal = false;
            RemoveForbiddenPowers(finalPowers, side, gametype, fpDisabled);
            int allowedPoints = m_Table.ForceMasteryPoints(maxRank);
            int usedPoints = CountUsedPoints(finalPowers, freeSaber);
            if (usedPoints > allowedPoints)
            {
                isLegal = false;
                usedPoints = ReducePowers(finalPowers, usedPoints, allowedPoints, freeSaber);
                // If lowering cannot reach the budget, every power drops to its free level:
                // levitation goes to 1, saber attack and defense go to 1 with freeSaber, and all
                // others go to 0.
                if (usedPoints > allowedPoints) KeepOnlyFreePowers(finalPowers, freeSaber);
            }
            ApplyMandatoryLevels(finalPowers, freeSaber, fpDisabled);
            powerOut = Format(maxRank, side, finalPowers);
            return isLegal;
        }

        /// <summary>
        /// Skips leading whitespace, then parses an optional sign and decimal digits, stopping at
        /// the first other character; " -12x" gives -12, and text with no digits gives 0.
        /// </summary>
        public static int Atoi(string text)
        {
            int index = 0;
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            bool negative = false;
            if (index < text.Length && (text[index] == '-' || text[index] == '+'))
            {
                negative = text[index] == '-';
                index++;
            }
            int value = 0;
            while (index < text.Length && text[index] >= '0' && text[index] <= '9')
            {
                value = value * 10 + (text[index] - '0');
                index++;
            }
            return negative ? -value : value;
        }

        /// <summary>
        /// Returns the text from position up to the next '-' or the end, and moves position one
        /// past that separator; a position past the end gives an empty string rather than throwing.
        /// </summary>
        internal static string ReadField(string text, ref int position)
        {
            int start = Math.Min(position, text.Length);
            int end = start;
            while (end < text.Length && text[end] != k_FieldSeparator) end++;
            position = end + 1;
            return text.Substring(start, end - start);
        }

        /// <summary>
        /// Reads one character per power and stops at a newline, at the end of the text or after 18
        /// characters. A non-digit counts as level 0 without affecting the result, while a digit
        /// above 3 is clamped to 3 and makes the method return false; "0390" gives 0,3,3,0 and
        /// false.
        /// </summary>
        private static bool ReadPowerLevels(string text, int position, int[] finalPowers)
        {
            bool isLegal = true;
            for (int power = 0; position < text.Length && text[position] != k_LineEnd && power < k_PowerCount; power++, position++)
            {
                char character = text[position];
                int level = character >= '0' && character <= '9' ? character - '0' : 0;
                if (level > k_DisabledSaberLevel)
                {
                    level = k_DisabledSaberLevel;
                    isLegal = false;
                }
                finalPowers[power] = level;
            }
            return isLegal;
        }

        private void RemoveForbiddenPowers(int[] finalPowers, int finalSide, Jk2Gametype gametype, int fpDisabled)
        {
            for (int index = 0; index < k_PowerCount; index++)
            {
                // A non-zero value is the only side allowed the power; 0 lets either side use it.
                int required = m_Table.ForcePowerDarkLight((ForcePower)index);
                bool wrongSide = required != 0 && required != finalSide;
                // Bit n of fpDisabled disables power n.
                bool disabled = (fpDisabled & (1 << index)) != 0;
                if (wrongSide || disabled) finalPowers[index] = 0;
            }
            // Team-only powers are removed in gametypes ordered before GT_TEAM.
            if (gametype < Jk2Gametype.GT_TEAM)
            {
                finalPowers[(int)ForcePower.FP_TEAM_HEAL] = 0;
                finalPowers[(int)ForcePower.FP_TEAM_FORCE] = 0;
            }
        }

        /// <summary>
        /// Adds the table cost of every level from 1 up to the current level, skipping level 1 for
        /// powers that are free there; levitation at 3 is charged only for levels 2 and 3.
        /// </summary>
        private int CountUsedPoints(int[] finalPowers, bool freeSaber)
        {
            int used = 0;
            for (int index = 0; index < k_PowerCount; index++)
            {
                bool freeAtLevelOne = IsFreeAtLevelOne((ForcePower)index, freeSaber);
                for (int level = finalPowers[index]; level > 0; level--)
                {
                    if (level <= 1 && freeAtLevelOne) continue;
                    used += m_Table.BgForcePowerCost((ForcePower)index, level);
                }
            }
            return used;
        }

        /// <summary>
        /// Makes repeated passes over all powers, and pass n touches only powers whose level is
        /// below 2+n, so low-level powers are stripped before higher ones. Each touched power, or
        /// the substitute from ChooseReductionVictim, is lowered until the budget is met or it
        /// reaches 0 or its free level. Levels are at most 3 here, so from the third pass every
        /// non-zero power qualifies. There are at most 19 passes.
        /// </summary>
        private int ReducePowers(int[] finalPowers, int usedPoints, int allowedPoints, bool freeSaber)
        {
            int minimumDefense = freeSaber ? 1 : 0;
            int maximumCost = k_FirstReductionCycle;
            for (int usedCycle = 0; usedPoints > allowedPoints && usedCycle <= k_PowerCount; usedCycle++)
            {
                for (int power = 0; power < k_PowerCount && usedPoints > allowedPoints; power++)
                {
                    if (finalPowers[power] == 0 || finalPowers[power] >= maximumCost) continue;
                    ForcePower victim = ChooseReductionVictim(finalPowers, (ForcePower)power, minimumDefense);
                    usedPoints = LowerPower(finalPowers, victim, usedPoints, allowedPoints, freeSaber);
                }
                maximumCost++;
            }
            return usedPoints;
        }

        /// <summary>
        /// Keeps saber attack in place while defense is above its minimum or throw is above 0,
        /// lowering throw first and then defense; with freeSaber and attack 1, defend 2, throw 0,
        /// defend is lowered instead of attack.
        /// </summary>
        private static ForcePower ChooseReductionVictim(int[] finalPowers, ForcePower power, int minimumDefense)
        {
            bool defenseIsProtected = finalPowers[(int)ForcePower.FP_SABERDEFEND] > minimumDefense || finalPowers[(int)ForcePower.FP_SABERTHROW] > 0;
            if (power != ForcePower.FP_SABERATTACK || !defenseIsProtected) return power;
            return finalPowers[(int)ForcePower.FP_SABERTHROW] > 0 ? ForcePower.FP_SABERTHROW : ForcePower.FP_SABERDEFEND;
        }

        /// <summary>
        /// Subtracts the cost of the current level before decrementing, matching how
        /// CountUsedPoints priced it; stops once within budget, at 0, or at level 1 for a free
        /// power.
        /// </summary>
        private int LowerPower(int[] finalPowers, ForcePower power, int usedPoints, int allowedPoints, bool freeSaber)
        {
            int index = (int)power;
            bool freeAtLevelOne = IsFreeAtLevelOne(power, freeSaber);
            while (finalPowers[index] > 0 && usedPoints > allowedPoints)
            {
                if (finalPowers[index] <= 1 && freeAtLevelOne) break;
                usedPoints -= m_Table.BgForcePowerCost(power, finalPowers[index]);
                finalPowers[index]--;
            }
            return usedPoints;
        }

        private static void KeepOnlyFreePowers(int[] finalPowers, bool freeSaber)
        {
            for (int index = 0; index < k_PowerCount; index++) finalPowers[index] = IsFreeAtLevelOne((ForcePower)index, freeSaber) ? 1 : 0;
        }

        /// <summary>
        /// Defense and throw are cleared when attack is 0, and this happens before freeSaber raises
        /// attack and defense, so with freeSaber they end at 1 and throw at 0. Any non-zero
        /// fpDisabled then forces fixed saber levels whatever was chosen.
        /// </summary>
        private static void ApplyMandatoryLevels(int[] finalPowers, bool freeSaber, int fpDisabled)
        {
            if (finalPowers[(int)ForcePower.FP_SABERATTACK] < 1)
            {
                finalPowers[(int)ForcePower.FP_SABERDEFEND] = 0;
                finalPowers[(int)ForcePower.FP_SABERTHROW] = 0;
            }
            if (freeSaber)
            {
                RaiseToLevelOne(finalPowers, ForcePower.FP_SABERATTACK);
                RaiseToLevelOne(finalPowers, ForcePower.FP_SABERDEFEND);
            }
            RaiseToLevelOne(finalPowers, ForcePower.FP_LEVITATION);
            if (fpDisabled != 0)
            {
                finalPowers[(int)ForcePower.FP_LEVITATION] = 1;
                finalPowers[(int)ForcePower.FP_SABERATTACK] = k_DisabledSaberLevel;
                finalPowers[(int)ForcePower.FP_SABERDEFEND] = k_DisabledSaberLevel;
                finalPowers[(int)ForcePower.FP_SABERTHROW] = 0;
            }
        }

        private static void RaiseToLevelOne(int[] finalPowers, ForcePower power)
        {
            if (finalPowers[(int)power] < 1) finalPowers[(int)power] = 1;
        }

        private static bool IsFreeAtLevelOne(ForcePower power, bool freeSaber)
        {
            return power == ForcePower.FP_LEVITATION || (freeSaber && (power == ForcePower.FP_SABERATTACK || power == ForcePower.FP_SABERDEFEND));
        }

        /// <summary>
        /// Each level is written as one character, '0' plus the level, which is a single digit
        /// while levels stay between 0 and 3.
        /// </summary>
        private static string Format(int maxRank, int finalSide, int[] finalPowers)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(maxRank).Append(k_FieldSeparator).Append(finalSide).Append(k_FieldSeparator);
            for (int index = 0; index < k_PowerCount; index++) builder.Append((char)('0' + finalPowers[index]));
            return builder.ToString();
        }
    }
}
