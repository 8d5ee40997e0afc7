using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
   /// <summary>Pflicht-Element-Zugriff fuer die HUD-Outlets (UXML-Vertrag).</summary>
   internal static class HudQuery
   {
      /// <summary>
      /// Das benannte Template-Element; fehlt es, passt die View nicht zum
      /// Layout - laut melden und ein leeres Ersatz-Element liefern.
      /// </summary>
      internal static T Require<T>(VisualElement root, string elementName, string viewName) where T : VisualElement, new()
      {
         // Q returns the first descendant with this name and type.
         T element = root.Q<T>(elementName);
         if (element != null)
         {
            return element;
         }

         Debug.LogError("[" + viewName + "] UXML-Element '" + elementName + "' (" + typeof(T).Name + ") fehlt.");
         // The replacement is never added to root. Callers can use it without null checks, but it
         // stays invisible.
         return new T();
      }

      /// <summary>
      /// Element und alle Kinder als rein dekorativ markieren (Klicks gehen
      /// an tiefer liegende Sensoren).
      /// </summary>
      internal static void IgnorePicking(VisualElement element)
      {
         element.pickingMode = PickingMode.Ignore;
         for (int i = 0; i < element.childCount; i++)
         {
            // This only covers children present at the time of the call. Elements added later keep
            // their own picking mode.
            IgnorePicking(element[i]);
         }
      }
   }
}
