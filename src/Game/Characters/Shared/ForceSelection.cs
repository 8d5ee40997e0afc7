/*
 * Cycles the selected force power through a fixed display order, skipping powers the player does
 * not know and four powers that can never be selected.
 */
using Synotia.JediArena.Runtime.DataManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
   // g_active.c: forcePowerSorted[NUM_FORCE_POWERS_CLIENTSIDE] + g_cylceForcePower.
   public static class ForceSelection
   {
      /// <summary>
      /// Cycling walks positions in this 18-entry order, not the numeric order of the enum.
      /// </summary>
      private static readonly ForcePower[] s_SortedPowers =
      {
         ForcePower.FP_TELEPATHY,    ForcePower.FP_FIRST,        ForcePower.FP_ABSORB,      ForcePower.FP_PROTECT,       ForcePower.FP_TEAM_HEAL,
         ForcePower.FP_LEVITATION,   ForcePower.FP_SPEED,        ForcePower.FP_PUSH,        ForcePower.FP_PULL,          ForcePower.FP_SEE,
         ForcePower.FP_LIGHTNING,    ForcePower.FP_DRAIN,        ForcePower.FP_RAGE,        ForcePower.FP_GRIP,          ForcePower.FP_TEAM_FORCE,
         ForcePower.FP_SABERATTACK,  ForcePower.FP_SABERDEFEND,  ForcePower.FP_SABERTHROW
      };

      // ProperForceIndex(): forceSelect ist ein FORCE_POWERS-Prop-Index, die Zyklisierung
      // laeuft aber ueber die forcePowerSorted[]-Position - die beiden Listen haben verschiedene Reihenfolge.
      public static int ProperForceIndex(int power)
      {
         for (int i = 0; i < s_SortedPowers.Length; ++i)
         {
            if ((int)s_SortedPowers[i] == power)
            {
               return i;
            }
         }
         // -1 means the power is not in the list.
         return -1;
      }

      // g_cylceForcePower(): direction ist 1 (vor) oder -1 (zurueck); Levitation,
      // SaberAttack, SaberDefend und SaberThrow sind nicht waehlbar.
      public static int Cycle(int forcePowersKnown, int selected, int direction)
      {
         // selected is a power number but is checked against the list length. It is returned
         // unchanged when out of range, or when nothing is known and nothing is selected.
         if ((forcePowersKnown == 0 && selected == 0) || selected >= s_SortedPowers.Length || selected < 0)
         {
            return selected;
         }

         int begin = ProperForceIndex(selected);
         // Any direction other than 1 steps backwards.
         int i = Wrap(begin + (direction == 1 ? 1 : -1));
         // Visits every other position once; if none qualifies, the current selection is kept.
         while (i != begin)
         {
            int selectTest = (int)s_SortedPowers[i];
            // A power qualifies when bit (1 << power) is set in forcePowersKnown.
            if ((forcePowersKnown & (1 << selectTest)) != 0 && selectTest != selected && IsSelectable(selectTest))
            {
               return selectTest;
            }
            i = Wrap(i + (direction == 1 ? 1 : -1));
         }
         return selected;
      }

      private static bool IsSelectable(int power)
      {
         return power != (int)ForcePower.FP_LEVITATION &&
               power != (int)ForcePower.FP_SABERTHROW && power != (int)ForcePower.FP_SABERDEFEND && power != (int)ForcePower.FP_SABERATTACK;
      }

      /// <summary>
      /// Handles one step past either end: 18 wraps to 0 and -1 wraps to 17.
      /// </summary>
      private static int Wrap(int index)
      {
         if (index >= s_SortedPowers.Length)
         {
            return 0;
         }
         return index < 0 ? s_SortedPowers.Length - 1 : index;
      }
   }
}
