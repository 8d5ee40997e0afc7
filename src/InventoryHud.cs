namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Inventar-Leiste: Auswahl der links und rechts neben dem gewaehlten
   /// Item anzuzeigenden Items sowie deren Namen.
   /// </summary>
   internal static class InventoryHud
   {
      /// <summary>Seiten-Anzeige: max 3 Item-Nummern je Seite.</summary>
      internal const int k_SideMax = 3;

      /// <summary>
      /// Holdable bits 0 to 6. The same count bounds the wrap-around in CollectSide.
      /// </summary>
      private const int k_HoldableCount = 7;

      /// <summary>Name des Items (leer = kein Item in diesem Slot).</summary>
      internal static string GetItemName(int holdable)
      {
         if (holdable < 0 || holdable >= s_ItemNames.Length)
         {
            return string.Empty;
         }

         return s_ItemNames[holdable];
      }

      /// <summary>
      /// Linke/rechte Nummern rund um den Auswahlmittelpunkt. Rueckgabe false,
      /// wenn gar kein Item vorliegt. Items ohne Grafik (Grafikmaske) tauchen
      /// nicht als Nummer auf.
      /// </summary>
      internal static bool DrawInvenSelect(
         int holdableItems, int itemSelect, int iconMask,
         int[] leftIcons, out int leftCount,
         int[] rightIcons, out int rightCount)
      {
         leftCount = 0;
         rightCount = 0;

         int count = 0;
         for (int i = 0; i < k_HoldableCount; i++)
         {
            // Bit i set means item i is held.
            if ((holdableItems & (1 << i)) != 0)
            {
               count++;
            }
         }

         if (count == 0)
         {
            return false;
         }

         int remaining = count - 1; // die Auswahl selbst ist der Mittelpunkt
         int leftWanted;
         int rightWanted;
         // A single held item is the centre alone, so both sides stay empty.
         if (remaining == 0)
         {
            leftWanted = 0;
            rightWanted = 0;
         }
         else if (count > k_HoldableCount - 1)
         {
            // This branch applies only when all 7 items are held, giving 3 on each side.
            leftWanted = k_SideMax;
            rightWanted = k_SideMax;
         }
         else
         {
            // The left side gets the smaller half. For example, 4 items leave 3 others: 1 on the
            // left, 2 on the right.
            leftWanted = remaining / 2;
            rightWanted = remaining - leftWanted;
         }

         // Each icons array must hold at least the wanted count for its side, which is at most 3.
         leftCount = CollectSide(holdableItems, itemSelect, iconMask, -1, leftWanted, leftIcons);
         rightCount = CollectSide(holdableItems, itemSelect, iconMask, 1, rightWanted, rightIcons);
         return true;
      }

      private static int CollectSide(
         int holdableItems, int itemSelect, int iconMask,
         int step, int wanted, int[] icons)
      {
         int collected = 0;  // erreichte Items (auch ohne Grafik)
         int visible = 0;
         int current = itemSelect;

         // Items without a graphic still count toward wanted, so the returned count can be smaller
         // than wanted.
         for (int i = 0; i < k_HoldableCount && collected < wanted; i++)
         {
            current += step;
            // The index wraps between 0 and 6 in both directions.
            if (current < 0)
            {
               current = k_HoldableCount - 1;
            }
            else if (current > k_HoldableCount - 1)
            {
               current = 0;
            }

            int bit = 1 << current;
            // Unheld items and the selection itself are skipped. A full lap comes back to
            // itemSelect.
            if ((holdableItems & bit) == 0 || current == itemSelect)
            {
               continue;
            }

            collected++;
            if ((iconMask & bit) != 0)
            {
               icons[visible++] = current;
            }
         }

         return visible;
      }

      /// <summary>
      /// Index 0 has an empty name, and GetItemName treats empty as no item.
      /// </summary>
      private static readonly string[] s_ItemNames =
      {
         string.Empty,
         "Seeker Drone",
         "Forcefield",
         "BioTech Bacta Canister",
         "Datapad",
         "Neuro-Saav Model TD2.3 Electrobinoculars",
         "Portable Assault Sentry",
      };
   }
}
