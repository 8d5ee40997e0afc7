using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Key/value properties the import stores on a map object ("surface_id", "content_flags_N",
    /// "sky_types_json_N", ...), each value kept as text.
    /// </summary>
    public class Ghoul2Meta : MonoBehaviour
    {
        [Serializable]
        public struct Property
        {
            public string key;
            public string value;
        }

        [SerializeField] private List<Property> m_Properties = new List<Property>();

        public bool HasProperty(string key)
        {
            return IndexOf(key) >= 0;
        }

        public string GetString(string key, string defaultValue)
        {
            int index = IndexOf(key);
            return index >= 0 ? m_Properties[index].value : defaultValue;
        }

        /// <summary>
        /// The value as an integer; a missing key or text that is no number gives defaultValue.
        /// "12.0" gives 12.
        /// </summary>
        public int GetProperty(string key, int defaultValue)
        {
            return double.TryParse(GetString(key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                ? (int)value
                : defaultValue;
        }

        private int IndexOf(string key)
        {
            // Keys match exactly; with a key stored twice the first one wins.
            return m_Properties.FindIndex(property => string.Equals(property.key, key, StringComparison.Ordinal));
        }
    }
}
