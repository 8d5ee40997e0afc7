/*
 * Builds an in-memory skin catalog at construction. For each model name from the catalog, it lists
 * that model's model_*.skin files and parses each one into surface entries. Each result goes into
 * a case-insensitive name lookup and a load-order list. Within a model, files are sorted with
 * model_default first, and the default and neighbour queries rely on that order. After
 * construction, the lookups only read these two collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Synotia.JediArena.Runtime.PlayerSkinManagement;
using UnityEngine;
using Application = UnityEngine.Application;

namespace Synotia.JediArena.Runtime.DataManagement
{
    // Parst die *.skin-Dateien aus Art/models/players/<modell>/; eine Zeile pro Oberflaeche:
    // "<oberflaeche>,<textur>" bzw. "<oberflaeche>,*off" = Teil ausblenden.
    public class SkinDefinitionLoader
    {
        private const string k_SkinFilePrefix = "model_";
        private const string k_SkinFileExtension = ".skin";
        private const string k_OffMarker = "*off";

        /// <summary>
        /// Keyed by skin name without the model_ prefix, ignoring case; a name loaded again
        /// replaces the earlier definition, while the order list still gains one entry per file.
        /// </summary>
        private readonly Dictionary<string, SkinDefinition> m_Skins = new Dictionary<string, SkinDefinition>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> m_SkinOrder = new List<string>();

        public SkinDefinitionLoader(PlayerModelCatalog modelCatalog)
        {
            string playersDirectory = Path.Combine(Application.dataPath, "Art", "models", "players");
            foreach (string modelName in modelCatalog.ModelNames)
            {
                LoadModelSkins(playersDirectory, modelName);
            }
            Debug.Log(String.Format("[SkinDefinitionLoader] {0} Skins geladen.", m_Skins.Count));
        }

        public SkinDefinition GetByName(string skinName)
        {
            if (string.IsNullOrEmpty(skinName))
            {
                return null;
            }
            SkinDefinition definition;
            // TryGetValue leaves definition null for an unknown name, so callers get null for both
            // unknown and empty names.
            m_Skins.TryGetValue(skinName, out definition);
            return definition;
        }

        public List<string> GetAllSkinNames()
        {
            return new List<string>(m_SkinOrder);
        }

        public string GetDefaultSkinName()
        {
            if (m_SkinOrder.Count <= 0)
            {
                return null;
            }
            // The first loaded skin, which is the first model's model_default file when that file
            // exists.
            return m_SkinOrder[0];
        }

        public SkinDefinition GetDefaultSkin(string modelName)
        {
            foreach (string skinName in m_SkinOrder)
            {
                // Every name in the order list was also stored in the dictionary, so the indexer
                // finds it; the first match for a model is its default-first sorted file.
                SkinDefinition definition = m_Skins[skinName];
                if (string.Equals(definition.ModelName, modelName, StringComparison.OrdinalIgnoreCase))
                {
                    return definition;
                }
            }
            return null;
        }

        // Zyklische Nachbarn in Lade-Reihenfolge. Unbekannte Namen liefern den ersten Eintrag.
        public string GetNextSkinName(string currentSkinName)
        {
            return GetNeighbour(currentSkinName, 1);
        }

        public string GetPreviousSkinName(string currentSkinName)
        {
            return GetNeighbour(currentSkinName, -1);
        }

        private string GetNeighbour(string currentSkinName, int step)
        {
            if (m_SkinOrder.Count == 0)
            {
                return null;
            }
            int currentIndex = m_SkinOrder.FindIndex(name => String.Equals(name, currentSkinName, StringComparison.OrdinalIgnoreCase));
            // Adding Count before the second modulo keeps negative steps in range: with 4 skins,
            // index 0 and step -1 gives (-1 % 4 + 4) % 4 = 3, and index 3 with step 1 wraps to 0;
            // an unknown name starts at 0 whatever the step.
            int wrappedIndex = (((currentIndex < 0 ? 0 : currentIndex + step) % m_SkinOrder.Count) + m_SkinOrder.Count) % m_SkinOrder.Count;
            return m_SkinOrder[wrappedIndex];
        }

        private void LoadModelSkins(string playersDirectory, string modelName)
        {
            string modelDirectory = Path.Combine(playersDirectory, modelName);
            if (!Directory.Exists(modelDirectory))
            {
                Debug.LogError(String.Format("[SkinDefinitionLoader] Modell-Ordner fehlt: {0}", modelDirectory));
                return;
            }
            // Only files named model_<name>.skin are picked up; the prefix is cut off later to
            // form the skin name, so model_blue.skin becomes blue.
            string[] skinFiles = Directory.GetFiles(modelDirectory, k_SkinFilePrefix + "*" + k_SkinFileExtension);
            // model_default zuerst, die uebrigen alphabetisch danach.
            Array.Sort(skinFiles, CompareDefaultFirst);
            foreach (string skinFile in skinFiles)
            {
                string skinName = Path.GetFileNameWithoutExtension(skinFile).Substring(k_SkinFilePrefix.Length);
                List<SkinSurface> surfaces = ParseSkinFile(skinFile);
                SkinDefinition definition = new SkinDefinition(modelName, skinName, surfaces);
                m_Skins[definition.SkinName] = definition;
                m_SkinOrder.Add(definition.SkinName);
            }
        }

        private static int CompareDefaultFirst(string left, string right)
        {
            // Matches on the end of the full path, so only a file named model_default.skin is
            // pulled to the front; ties fall back to case-insensitive ordinal path order.
            bool leftIsDefaultSuffix = left.EndsWith("model_default" + k_SkinFileExtension, StringComparison.OrdinalIgnoreCase);
            bool rightIsDefaultSuffix = right.EndsWith("model_default" + k_SkinFileExtension, StringComparison.OrdinalIgnoreCase);
            if (leftIsDefaultSuffix != rightIsDefaultSuffix)
            {
                return leftIsDefaultSuffix ? -1 : 1;
            }
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

        private static List<SkinSurface> ParseSkinFile(string skinFile)
        {
            List<SkinSurface> surfaces = new List<SkinSurface>();
            string[] lines = File.ReadAllLines(skinFile);
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                int commaIndex = trimmed.IndexOf(',');
                // Skips blank lines, lines without a comma and lines whose comma comes first,
                // since they name no surface.
                if (commaIndex <= 0)
                {
                    continue;
                }
                string surfaceName = trimmed.Substring(0, commaIndex).Trim();
                string textureToken = trimmed.Substring(commaIndex + 1).Trim();
                // An empty texture after the comma counts the same as *off.
                bool isDisabled = textureToken.Length == 0 || String.Equals(textureToken, k_OffMarker, StringComparison.OrdinalIgnoreCase);
                // Strips the extension and turns backslashes into slashes, so models\blue\body.tga
                // becomes models/blue/body.
                string textureName = isDisabled ? string.Empty : Path.ChangeExtension(textureToken, null).Replace('\\', '/');
                surfaces.Add(new SkinSurface(surfaceName, textureName, isDisabled));
            }
            return surfaces;
        }
    }
}
