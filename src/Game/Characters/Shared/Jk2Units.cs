/*
 * Scales lengths between Quake-style units and meters, and maps Quake-style coordinates onto Unity
 * axes.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public static class Jk2Units
    {
        // Quake-style units
        public const float k_UnitScale = 0.0254f;

        public static float ToMeters(float quakeUnits)
        {
            return quakeUnits * k_UnitScale;
        }

        public static float ToQuakeUnits(float meters)
        {
            return meters / k_UnitScale;
        }

        public static Vector3 ToUnity(float quakeX, float quakeY, float quakeZ)
        {
            // Axes swap: Unity X is -quakeY, Y is quakeZ, Z is quakeX; (100, 0, 0) gives (0, 0,
            // 2.54).
            return new Vector3(-quakeY * k_UnitScale, quakeZ * k_UnitScale, quakeX * k_UnitScale);
        }
    }
}
