/*
 * Loads every *.sp file in one directory on the first lookup, reads them as Latin-1, and fills a
 * case-insensitive map from package_reference keys to the English text of each entry. Get and
 * GetMenuText trigger the load through EnsureLoaded. ClearCache empties the map so the next lookup
 * reads the files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Application = UnityEngine.Application;

namespace Synotia.JediArena.Runtime.DataManagement
{
    // Parst die `*.sp`-Textdateien und liefert den englischen Text je `(package, reference)`-Schlüssel.
    // Menüs referenzieren Strings in der Form `@<package>_<reference>`.
    public sealed class StripEdStrings
    {
        private const string k_FilePattern = "*.sp";
        private const string k_ReferenceKeyword = "REFERENCE";
        private const string k_EnglishTextKeyword = "TEXT_LANGUAGE1";
        private const string k_MenuReferencePrefix = "@";
        private const char k_PackageSeparator = '_';
        private const string k_EscapedLineBreak = "\\n";
        private const int k_Latin1CodePage = 28591;
        private readonly string m_Directory;
        private bool m_IsLoaded;
        /// <summary>
        /// The parameterless form reads from the strip folder under the application's data path.
        /// </summary>
        public StripEdStrings() : this(Path.Combine(Application.dataPath, "Art", "strip"))
        {
        }
        private readonly Dictionary<string, string> m_Texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public StripEdStrings(string directory)
        {
            m_Directory = directory;
        }

        // Englischer Text zum `(package, reference)`-Tupel; unbekannte Schlüssel liefern `fallback`.
        public string Get(string package, string reference, string fallback)
        {
            EnsureLoaded();
            string text;
            // Unknown keys return the caller's fallback, and so does every key when the directory
            // is missing.
            return m_Texts.TryGetValue(BuildKey(package, reference), out text) ? text : fallback;
        }

        // Löst eine Menü-String-table-Referenz auf: `@<package>_<reference>`.
        public string GetMenuText(string menuReference, string fallback)
        {
            if (string.IsNullOrEmpty(menuReference))
            {
                return fallback;
            }
            string stripped = menuReference.StartsWith(k_MenuReferencePrefix, StringComparison.Ordinal)
                ? menuReference.Substring(k_MenuReferencePrefix.Length) : menuReference;
            // Splits at the first underscore, so @MENUS_SAVE_GAME gives package MENUS and
            // reference SAVE_GAME; a leading underscore, a trailing underscore or no underscore
            // returns the fallback.
            int separator = stripped.IndexOf(k_PackageSeparator);
            if (separator <= 0 || separator == stripped.Length - 1)
            {
                return fallback;
            }
            return Get(stripped.Substring(0, separator), stripped.Substring(separator + 1), fallback);
        }

        public void ClearCache()
        {
            m_Texts.Clear();
            m_IsLoaded = false;
        }

        private void EnsureLoaded()
        {
            if (m_IsLoaded)
            {
                return;
            }
            // Marked loaded before the directory check, so a missing directory is not checked
            // again until ClearCache runs.
            m_IsLoaded = true;
            if (!Directory.Exists(m_Directory))
            {
                return;
            }
            Encoding encoding = Encoding.GetEncoding(k_Latin1CodePage);
            foreach (string file in Directory.GetFiles(m_Directory, k_FilePattern))
            {
                // All files share one map, so a key defined again in a later file overwrites the
                // earlier text.
                ParseFile(File.ReadAllLines(file, encoding));
            }
        }

        private void ParseFile(string[] lines)
        {
            // The package comes from a REFERENCE line outside braces and stays in force for all
            // following entries in the same file.
            string package = null;
            string currentReference = null;
            bool insideTentEntry = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line == "{")
                {
                    insideTentEntry = true;
                    // Each opening brace starts a new entry and forgets the previous reference, so
                    // a text line that comes before the entry's own REFERENCE is not stored.
                    currentReference = null;
                    continue;
                }
                if (line == "}")
                {
                    insideTentEntry = false;
                    continue;
                }
                if (line.StartsWith(k_ReferenceKeyword + " ", StringComparison.Ordinal))
                {
                    string reference = line.Substring(k_ReferenceKeyword.Length).Trim();
                    if (insideTentEntry)
                    {
                        currentReference = reference;
                    }
                    else
                    {
                        package = reference;
                    }
                    continue;
                }
                if (insideTentEntry && line.StartsWith(k_EnglishTextKeyword + " ", StringComparison.Ordinal))
                {
                    string text = ReadQuoted(line.Substring(k_EnglishTextKeyword.Length));
                    if (package != null && currentReference != null && text != null)
                    {
                        m_Texts[BuildKey(package, currentReference)] = text;
                    }
                }
            }
        }

        private static string ReadQuoted(string text)
        {
            int start = text.IndexOf('"');
            int end = text.LastIndexOf('"');
            if (start < 0 || end <= start)
            {
                return null;
            }
            // Takes everything between the first and last quote, so inner quotes are kept, and
            // turns each literal backslash-n into a newline; a line with fewer than two quotes
            // yields null and is not stored.
            return text.Substring(start + 1, end - start - 1).Replace(k_EscapedLineBreak, "\n");
        }

        private static string BuildKey(string package, string reference)
        {
            // Package MENUS with reference SAVE gives the key MENUS_SAVE, which matches a menu
            // reference once its @ is removed.
            return package + k_PackageSeparator + reference;
        }
    }
}
