/*
 * Chooses which force-power ids the HUD shows. One path gives the icons on each side of the
 * selected power in the selection bar; the other gives the active powers that have a duration.
 * Both walk s_ForcePowerSorted, a table that maps each display position to its power id, built by
 * inverting ForceSelection.ProperForceIndex. A power counts only if its bit is set in the known
 * mask, it is below 18, and it is not one of four excluded powers.
 */
using UnityEngine;
using Synotia.JediArena.Runtime.Game.Characters.Shared;

namespace Synotia.JediArena.Runtime
{
    internal static class ForcePowerHud
    {
        internal const int k_SideMax      = 3;
        /// <summary>
        /// Three icons per side plus the selected one, which makes seven.
        /// </summary>
        internal const int k_MaxActivePowers = k_SideMax * 2 + 1;
        private  const int k_MaxShowPowers   = 18;

        internal static bool ForcePowerValid(int forcePower, int forcePowersKnown)
        {
            if (forcePower == (int)ForcePower.FP_LEVITATION
                || forcePower == (int)ForcePower.FP_SABERATTACK
                || forcePower == (int)ForcePower.FP_SABERDEFEND
                || forcePower == (int)ForcePower.FP_SABERTHROW)
                return false;
            // Bit n of the known mask marks power n. The range check keeps the shift and the later
            // table lookups inside 0 to 17.
            return forcePower >= 0 && forcePower < k_MaxShowPowers
                && (forcePowersKnown & (1 << forcePower)) != 0;
        }

        internal static bool DrawForceSelect(
            int forcePowersKnown,
            int forceSelect,
            int[] leftIcons, out int leftCount,
            int[] rightIcons, out int rightCount)
        {
            leftCount  = 0;
            rightCount = 0;
            if (forcePowersKnown == 0)
                return false;

            int count = 0;
            for (int i = 0; i < k_MaxShowPowers; i++)
            {
                if (ForcePowerValid(i, forcePowersKnown))
                    count++;
            }
            if (count == 0)
                return false;

            // The powers other than the selected one are split between the sides, with the extra
            // one going right. For example, 6 valid powers give 2 left and 3 right, and more than
            // 7 give 3 on each side.
            int rest = count - 1;
            int wantLeft;
            int wantRight;
            if (rest == 0)
            {
                wantLeft  = 0;
                wantRight = 0;
            }
            else if (count > k_MaxActivePowers)
            {
                wantLeft  = k_SideMax;
                wantRight = k_SideMax;
            }
            else
            {
                wantLeft  = rest / 2;
                wantRight = rest - wantLeft;
            }

            // Turns the power id into its position in the sorted table, so that the neighbours
            // found are display neighbours.
            int selected = ForceSelection.ProperForceIndex(forceSelect);
            leftCount  = CollectSide(forcePowersKnown, selected, -1, wantLeft, leftIcons);
            rightCount = CollectSide(forcePowersKnown, selected, +1, wantRight, rightIcons);
            return true;
        }

        internal static bool IsDurationPower(int forcePower)
        {
            return forcePower == (int)ForcePower.FP_HEAL
                || forcePower == (int)ForcePower.FP_SPEED
                || forcePower == (int)ForcePower.FP_TELEPATHY
                || forcePower == (int)ForcePower.FP_RAGE
                || forcePower == (int)ForcePower.FP_PROTECT
                || forcePower == (int)ForcePower.FP_ABSORB
                || forcePower == (int)ForcePower.FP_SEE;
        }

        internal static int DrawActivePowers(int forcePowersActive, int[] icons)
        {
            int count = 0;
            for (int i = 0; i < s_ForcePowerSorted.Length; i++)
            {
                int forcePower = s_ForcePowerSorted[i];
                // A power must be both active in the mask and a duration power. The caller's array
                // must hold every match.
                if ((forcePowersActive & (1 << forcePower)) != 0 && IsDurationPower(forcePower))
                {
                    icons[count] = forcePower;
                    count++;
                }
            }
            return count;
        }

        private static int CollectSide(
            int forcePowersKnown,
            int selectedIndex,
            int direction,
            int wanted,
            int[] icons)
        {
            int count = 0;
            // Starts one step from the selection and moves left (-1) or right (+1) through the
            // sorted order, wrapping at the ends.
            int sortedIndex = WrapSortedIndex(selectedIndex + direction);
            // The step limit ends the loop after one full pass of 19 positions even if fewer than
            // the wanted number of valid powers exist.
            for (int step = 0; count < wanted && step <= k_MaxShowPowers; step++)
            {
                // Position 18 lies past the end of the table, so it is skipped instead of being
                // read.
                if (sortedIndex < k_MaxShowPowers && ForcePowerValid(s_ForcePowerSorted[sortedIndex], forcePowersKnown))
                {
                    icons[count] = s_ForcePowerSorted[sortedIndex];
                    count++;
                }
                sortedIndex = WrapSortedIndex(sortedIndex + direction);
            }
            return count;
        }

        private static int WrapSortedIndex(int index)
        {
            // The index wraps across 0 to 18 inclusive: -1 becomes 18 and 19 becomes 0.
            if (index < 0)
                return k_MaxShowPowers;
            if (index > k_MaxShowPowers)
                return 0;
            return index;
        }

        private static int[] BuildForcePowerSorted()
        {
            int[] table = new int[k_MaxShowPowers];
            for (int i = 0; i < table.Length; i++)
                table[ForceSelection.ProperForceIndex(i)] = i;
            return table;
        }

        private static readonly int[] s_ForcePowerSorted = BuildForcePowerSorted();
    }
}
