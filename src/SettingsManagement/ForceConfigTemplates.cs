using System;
using System.Collections.Generic;
using System.IO;

namespace Synotia.JediArena.Runtime.SettingsManagement
{
    /// <summary>
    /// Vorlagen fuer die ForceConfig aus dem Datenordner: *.fcf-Dateien in den Unterordnern
    /// light und dark. Jede Liste beginnt mit dem Eintrag "Custom" ohne Konfiguration; die
    /// Dateien folgen nach Namen sortiert, leere Dateien werden uebersprungen.
    /// </summary>
    public sealed class ForceConfigTemplates
    {
        #region Constructors

        /// <summary>
        /// Einlesen aus dem Ordner Art/forcecfg unter Application.dataPath.
        /// </summary>
        public ForceConfigTemplates()
            : this(Path.Combine(UnityEngine.Application.dataPath, "Art", "forcecfg"))
        {
        }

        /// <summary>
        /// Einlesen aus einem Ordner (Tests).
        /// </summary>
        /// <param name="directory">forcecfg-Ordner mit den Unterordnern light und dark.</param>
        public ForceConfigTemplates(string directory)
        {
            // Dark and light are read independently; each list gets its own "Custom" entry.
            Load(Path.Combine(directory, k_DarkFolder), m_Dark);
            Load(Path.Combine(directory, k_LightFolder), m_Light);
        }

        #endregion

        #region Members

        /// <summary>
        /// Kein Template - der Eintrag fuer eigene Einstellungen.
        /// </summary>
        public const string k_CustomName = "Custom";

        private const string k_FilePattern = "*.fcf";
        private const string k_LightFolder = "light";
        private const string k_DarkFolder = "dark";

        /// <summary>
        /// Wert der dunklen Seite; alle anderen Werte gelten als helle Seite.
        /// </summary>
        private const int k_DarkSide = 2;

        /// <summary>
        /// Config is null only for the "Custom" entry.
        /// </summary>
        private readonly struct Template
        {
            public readonly string Name;
            public readonly string Config;

            public Template(string name, string config)
            {
                Name = name;
                Config = config;
            }
        }

        private readonly List<Template> m_Light = new List<Template>();
        private readonly List<Template> m_Dark = new List<Template>();

        #endregion

        #region Public methods

        /// <summary>
        /// Anzahl der Templates einer Seite (erster Eintrag "Custom").
        /// </summary>
        public int GetCount(int forceSide)
        {
            // This is always at least 1, because "Custom" is added even when the folder is
            // missing.
            return GetList(forceSide).Count;
        }

        public string GetName(int forceSide, int index)
        {
            // Index 0 is "Custom"; an index outside 0..GetCount-1 throws from the list indexer.
            return GetList(forceSide)[index].Name;
        }

        public string GetConfig(int forceSide, int index)
        {
            // Index 0 returns null; the others return the trimmed file text.
            return GetList(forceSide)[index].Config;
        }

        #endregion

        #region Private methods

        private List<Template> GetList(int forceSide)
        {
            // Every value other than 2 selects the light list; for example, 0 and 1 both do.
            return forceSide == k_DarkSide ? m_Dark : m_Light;
        }

        private static void Load(string directory, List<Template> templates)
        {
            // "Custom" is added first, so it stays at index 0 whatever files exist.
            templates.Add(new Template(k_CustomName, null));
            if (!Directory.Exists(directory))
            {
                return;
            }
            string[] files = Directory.GetFiles(directory, k_FilePattern);
            // The paths share one folder, so this orders by file name without regard to case; for
            // example, "a.fcf" comes before "B.fcf".
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                // A file that holds only whitespace counts as empty and is skipped; read errors
                // propagate out of the constructor.
                string config = File.ReadAllText(file).Trim();
                if (config.Length > 0)
                {
                    // The name is the file name without extension; for example, "x.fcf" gives "x".
                    templates.Add(new Template(Path.GetFileNameWithoutExtension(file), config));
                }
            }
        }

        #endregion
    }
}
