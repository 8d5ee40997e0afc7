/*
 * Turns caret color codes in plain text into Unity rich text `<color>` tags, or removes them. A
 * caret followed by a digit picks the color at that index in s_Colors. A doubled caret stands for
 * a literal caret. ToRichText and StripColors scan the text left to right with the same escape
 * rules, so both read a string the same way. ToRichText also breaks up every '<' so that text from
 * the input cannot form its own tags.
 */
using System.Text;

namespace Synotia.JediArena.Runtime.Core
{
    /// <summary>
    /// Shared conversion between classic Quake color codes and Unity rich text.
    /// </summary>
    public static class QuakeColorText
    {
        const char k_ColorEscape = '^';
        const char k_TagOpen = '<';
        const char k_ZeroWidthSpace = '\u200B';
        const string k_ColorClose = "</color>";

        static readonly string[] s_Colors =
        {
            "#000000",
            "#FF3333",
            "#33FF33",
            "#FFFF33",
            "#4D4DFF",
            "#33FFFF",
            "#FF33FF",
            "#FFFFFF",
            "#FF8000",
            "#808080"
        };

        public static string ToRichText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var result = new StringBuilder(text.Length + 16);
            bool colorOpen = false;

            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                bool hasNext = i + 1 < text.Length;

                // This is checked before the digit case, so "^^1" comes out as the literal text
                // "^1" rather than a color. A lone trailing caret has no next character and is
                // copied as-is.
                if (current == k_ColorEscape && hasNext && text[i + 1] == k_ColorEscape)
                {
                    result.Append(k_ColorEscape);
                    i++;
                    continue;
                }

                if (current == k_ColorEscape && hasNext && IsDigit(text[i + 1]))
                {
                    if (colorOpen)
                        result.Append(k_ColorClose);

                    // For example, "^1hi^7x" becomes
                    // "<color=#FF3333>hi</color><color=#FFFFFF>x</color>".
                    result.Append("<color=").Append(s_Colors[text[i + 1] - '0']).Append('>');
                    colorOpen = true;
                    i++;
                    continue;
                }

                if (current == k_TagOpen)
                {
                    // Zero-width space neutralizes Unity rich text without changing
                    // the visible chat/input text.
                    result.Append(k_TagOpen).Append(k_ZeroWidthSpace);
                    continue;
                }

                result.Append(current);
            }

            if (colorOpen)
                result.Append(k_ColorClose);

            return result.ToString();
        }

        public static string StripColors(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var result = new StringBuilder(text.Length);

            for (int i = 0; i < text.Length; i++)
            {
                char current = text[i];
                bool hasNext = i + 1 < text.Length;

                if (current == k_ColorEscape && hasNext && text[i + 1] == k_ColorEscape)
                {
                    result.Append(k_ColorEscape);
                    i++;
                    continue;
                }

                // Both the caret and the digit are dropped, so "^1hi" becomes "hi".
                if (current == k_ColorEscape && hasNext && IsDigit(text[i + 1]))
                {
                    i++;
                    continue;
                }

                result.Append(current);
            }

            return result.ToString();
        }

        static bool IsDigit(char character) => character >= '0' && character <= '9';
    }
}
