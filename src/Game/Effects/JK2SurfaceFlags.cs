/*
 * Holds surface flag bit values and builds a combined bitmask from a JSON text of surface
 * parameter names. It also tests Unity raycast hits for sky by reading a SurfaceTypeMarker on the
 * hit collider or one of its parents.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>Quake surface flags.</summary>
    public static class JK2SurfaceFlags
    {
        public const int Sky = 0x00002000;
        public const int Slick = 0x00004000;
        public const int MetalSteps = 0x00008000;
        public const int NoDamage = 0x00040000;
        public const int NoImpact = 0x00080000;
        public const int NoMarks = 0x00100000;
        public const int NoDraw = 0x00200000;
        public const int NoSteps = 0x00400000;

        /// <summary>
        /// Names are matched as quoted, case-insensitive substrings rather than by parsing the
        /// JSON, so "sky" in quotes counts wherever it appears. Sky also adds NoImpact, and null or
        /// empty text gives 0.
        /// </summary>
        public static int FromSurfaceParms(string surfaceTypesJson)
        {
            if (string.IsNullOrEmpty(surfaceTypesJson))
                return 0;

            int flags = 0;
            if (ContainsToken(surfaceTypesJson, "sky"))
                flags |= Sky | NoImpact;
            if (ContainsToken(surfaceTypesJson, "slick"))
                flags |= Slick;
            if (ContainsToken(surfaceTypesJson, "metalsteps"))
                flags |= MetalSteps;
            if (ContainsToken(surfaceTypesJson, "nodamage"))
                flags |= NoDamage;
            if (ContainsToken(surfaceTypesJson, "noimpact"))
                flags |= NoImpact;
            if (ContainsToken(surfaceTypesJson, "nomarks"))
                flags |= NoMarks;
            if (ContainsToken(surfaceTypesJson, "nodraw"))
                flags |= NoDraw;
            if (ContainsToken(surfaceTypesJson, "nosteps"))
                flags |= NoSteps;

            return flags;
        }

        private static bool ContainsToken(string json, string token)
        {
            return json.IndexOf("\"" + token + "\"", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsSkyHit(RaycastHit hit)
        {
            if (hit.collider == null)
                return false;

            SurfaceTypeMarker marker = hit.collider.GetComponentInParent<SurfaceTypeMarker>();
            // HasFlag needs both bits here, so a marker with only Sky set is not a sky hit;
            // FromSurfaceParms always sets the two bits together.
            return marker != null && marker.HasFlag(Sky | NoImpact);
        }
    }
}
