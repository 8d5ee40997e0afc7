using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>
    /// Die Player-Modelle: ein Ordner je Modell unter Art/models/players/. Skin-Namen haben die
    /// Form "&lt;modell&gt;/&lt;variante&gt;".
    /// </summary>
    public class PlayerModelCatalog
    {
        private const char k_SkinSeparator = '/';

        private readonly List<string> m_ModelNames = new List<string>();

        /// <summary>Sorted by name, ignoring case; the first one is the default model.</summary>
        public IReadOnlyList<string> ModelNames => m_ModelNames;

        public PlayerModelCatalog() : this(Path.Combine(Application.dataPath, "Art", "models", "players"))
        {
        }

        public PlayerModelCatalog(string playersDirectory)
        {
            if (Directory.Exists(playersDirectory))
            {
                foreach (string modelDirectory in Directory.GetDirectories(playersDirectory))
                {
                    m_ModelNames.Add(Path.GetFileName(modelDirectory));
                }
            }
            m_ModelNames.Sort(StringComparer.OrdinalIgnoreCase);
            Debug.Log(String.Format("[PlayerModelCatalog] {0} Modelle gefunden.", m_ModelNames.Count));
        }

        /// <summary>
        /// The model of a skin ("kyle/blue" and "kyle" give "kyle"). A null, empty or unknown
        /// name gives the default model; null only when there is no model at all.
        /// </summary>
        public string ResolveModelName(string skinName)
        {
            if (!string.IsNullOrEmpty(skinName))
            {
                int separator = skinName.IndexOf(k_SkinSeparator);
                string modelName = separator < 0 ? skinName : skinName.Substring(0, separator);
                string found = m_ModelNames.Find(name => string.Equals(name, modelName, StringComparison.OrdinalIgnoreCase));
                if (found != null)
                {
                    return found;
                }
            }
            return m_ModelNames.Count > 0 ? m_ModelNames[0] : null;
        }
    }
}
