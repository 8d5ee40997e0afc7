using System;
using UnityEngine;

namespace Synotia.JediArena.Runtime.DataManagement
{
    /// <summary>Eine Pickup-/Item-Definition.</summary>
    [Serializable]
    public class ItemDefinition
    {
        /// <summary>Eindeutiger Klassenname, z.B. "ammo_blaster" oder "holdable_remote".</summary>
        public string classname;

        /// <summary>Sound beim Aufsammeln.</summary>
        public string pickup_sound;

        /// <summary>Anzeige-Modell-Pfade.</summary>
        public string[] world_model;

        /// <summary>Viewweapon-Modell.</summary>
        public string view_model;

        /// <summary>Anzeige-Icon fuer HUD/Kill-Feed.</summary>
        public string icon;

        /// <summary>Menge pro Pickup.</summary>
        public int quantity;

        /// <summary>Spieler-Effekt: armor/health/ammo/weapon/holdable/powerup/key.</summary>
        public string giType;

        /// <summary>Numerischer Wert des Spieler-Effekts.</summary>
        public int giTypeValue;

        /// <summary>Tag des Items.</summary>
        public string giTag;

        /// <summary>Numerischer Wert des Tags.</summary>
        public int giTagValue;
    }

    /// <summary>
    /// Wurzel-Objekt der JSON-Datei.
    /// </summary>
    [Serializable]
    public class ItemDefinitionFile
    {
        /// <summary>Quelle der extrahierten Daten.</summary>
        public string source;

        /// <summary>Alle extrahierten Item-Definitionen.</summary>
        public ItemDefinition[] items;
    }
}
