/*
 * Converts a string with caret colour codes into Unity rich text in one pass, reusing one static
 * StringBuilder that is cleared on each call. Each caret is consumed together with its code.
 * AppendColor closes any open colour before opening the next, and a final closing tag is added if
 * a colour is still open, so the tags always balance.
 */
using System.Text;

namespace Synotia.JediArena.Runtime
{
   /// <summary>
   /// Uebersetzt Quake-Farbcodes (^N) in Unity-Rich-Text fuer die UI-Toolkit-
   /// Labels. Spieler-/Bot-Namen sind Daten vom Server: '&lt;' wird als
   /// inerter Text markiert, sonst koennten eingebettete Tags in der Anzeige
   /// greifen.
   /// </summary>
   internal static class HudRichText
   {
      private const char k_ColorEscape = '^';
      private const string k_ColorClose = "</color>";
      private const string k_EscapedLessThan = "<noparse><</noparse>";

      private static readonly string[] s_DigitColors =
      {
         "#000000", // ^0 black
         "#FF3333", // ^1 red
         "#33FF33", // ^2 green
         "#FFFF33", // ^3 yellow
         "#4D4DFF", // ^4 blue
         "#33FFFF", // ^5 cyan
         "#FF33FF", // ^6 magenta
         "#FFFFFF", // ^7 white
         "#FF8000", // ^8 orange
         "#808080", // ^9 grey
      };

      private static readonly StringBuilder s_Builder = new StringBuilder();

      internal static string ToRichText(string quakeText)
      {
         if (string.IsNullOrEmpty(quakeText))
         {
            return string.Empty;
         }

         s_Builder.Clear();
         bool isColorOpen = false;

         for (int i = 0; i < quakeText.Length; i++)
         {
            char current = quakeText[i];

            // A caret at the very end, or one followed by anything other than a caret, letter or
            // digit, is appended as plain text.
            if (current == k_ColorEscape && i + 1 < quakeText.Length)
            {
               char code = quakeText[i + 1];
               if (code == k_ColorEscape)
               {
                  s_Builder.Append(k_ColorEscape);
                  i++;
                  continue;
               }

               if (IsColorCode(code))
               {
                  // For example, "^1Hi^7x" becomes <color=#FF3333>Hi</color><color=#FFFFFF>x, and
                  // the check after the loop adds the last </color>.
                  isColorOpen = AppendColor(code, isColorOpen);
                  i++;
                  continue;
               }
            }

            if (current == '<')
            {
               s_Builder.Append(k_EscapedLessThan);
            }
            else
            {
               s_Builder.Append(current);
            }
         }

         if (isColorOpen)
         {
            s_Builder.Append(k_ColorClose);
         }

         return s_Builder.ToString();
      }

      /// <summary>
      /// Quake-Farbcode: ^0-9 plus ^a-z/^A-Z. Buchstaben schliessen nur die
      /// offene Farbe.
      /// </summary>
      private static bool IsColorCode(char code)
      {
         return code >= '0' && code <= '9' || code >= 'a' && code <= 'z' || code >= 'A' && code <= 'Z';
      }

      private static bool AppendColor(char code, bool isColorOpen)
      {
         if (isColorOpen)
         {
            s_Builder.Append(k_ColorClose);
         }

         // A letter code only closes the open colour and returns false, so the following text is
         // uncoloured.
         if (code < '0' || code > '9')
         {
            return false;
         }

         s_Builder.Append("<color=").Append(s_DigitColors[code - '0']).Append('>');
         return true;
      }
   }
}
