using System;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>Ein Spielmodus aus Data/Gametypes.json.</summary>
    [Serializable]
    public class GametypeDefinition
    {
        /// <summary>Id des Modus, wie GametypeFactory sie kennt, z.B. "ffa" oder "ctf".</summary>
        public string id;

        /// <summary>Anzeigename, z.B. "Free For All".</summary>
        public string gametypeName;

        /// <summary>Zahlenwert von Jk2Gametype.</summary>
        public int jk2Gametype;
    }

    /// <summary>
    /// Wurzel-Objekt der JSON-Datei.
    /// </summary>
    [Serializable]
    public class GametypeDefinitionFile
    {
        public GametypeDefinition[] gametypes;
    }
}
