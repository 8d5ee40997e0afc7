/*
 * Packs a portable shield's axis, height and two side widths into one int. From that int it
 * rebuilds the shield's collision box and the four corners of its quad. Encode and Decode hold all
 * of the bit layout code. GetBox and GetQuad both decode first and then scale the integer sizes
 * with WorldMath.Units around a placement point.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Shared
{
    /// <summary>
    /// Tragbares Energieschild.
    /// <para>
    /// Achse, Höhe und Breiten liegen gemeinsam in einem <c>int</c>-Wort:
    /// <code>
    /// bit 24      Achse (1 = X-Achse)
    /// bits 16..23 Höhe
    /// bits  8..15 Breite in positiver Richtung
    /// bits  0.. 7 Breite in negativer Richtung
    /// </code>
    /// </para>
    /// </summary>
    public static class PortableShield
    {
        public const int k_MaxHeight = 254;
        public const int k_MaxHalfWidth = 255;
        /// <summary>Halbe Dicke der Kollisionsbox.</summary>
        public const int k_HalfThickness = 4;
        private const int k_AxisShift = 24;
        private const int k_HeightShift = 16;
        private const int k_PosWidthShift = 8;
        private const int k_ByteMask = 0xFF;

        /// <summary>
        /// Inputs are not masked, so callers keep height within k_MaxHeight and widths within
        /// k_MaxHalfWidth; larger values would spill into the next field. Example: Encode(true,
        /// 100, 20, 10) sets bit 24 and stores 100, 20 and 10 in the three lower bytes.
        /// </summary>
        public static int Encode(bool isXAxis, int height, int posWidth, int negWidth)
        {
            return ((isXAxis ? 1 : 0) << k_AxisShift)
                 | (height << k_HeightShift)
                 | (posWidth << k_PosWidthShift)
                 | negWidth;
        }

        public static void Decode(int time2, out bool isXAxis, out int height, out int posWidth, out int negWidth)
        {
            isXAxis = ((time2 >> k_AxisShift) & 1) != 0;
            height = (time2 >> k_HeightShift) & k_ByteMask;
            posWidth = (time2 >> k_PosWidthShift) & k_ByteMask;
            negWidth = time2 & k_ByteMask;
        }

        /// <summary>
        /// Positive Querrichtung als Einheitsvektor.
        /// </summary>
        public static Vector3 PositiveAxis(bool isXAxis)
        {
            return isXAxis
                ? WorldMath.ToUnityDirection(1.0f, 0.0f, 0.0f)
                : WorldMath.ToUnityDirection(0.0f, 1.0f, 0.0f);
        }

        /// <summary>
        /// AABB des Schilds relativ zum verschobenen Ursprung.
        /// </summary>
        public static void GetBox(int time2, Vector3 placement, out Vector3 origin, out Vector3 mins, out Vector3 maxs)
        {
            Decode(time2, out bool isXAxis, out int height, out int posWidth, out int negWidth);
            // Half the total width, and the offset that centers the box between both sides.
            // Example: posWidth 20 and negWidth 10 give width 15 and shift 5, so the box spans
            // from 10 units on the negative side to 20 units on the positive side of the
            // placement.
            int width = (posWidth + negWidth) >> 1;
            int shift = width - negWidth;
            int halfHeight = height >> 1;

            // The origin is also raised by half the height, so the box stands on the placement
            // point instead of being centered on it.
            origin = placement + PositiveAxis(isXAxis) * WorldMath.Units(shift) + Vector3.up * WorldMath.Units(halfHeight);
            float halfThickness = WorldMath.Units(k_HalfThickness);
            float halfWidth = WorldMath.Units(width);
            // The width goes on the first component for the X axis and on the third otherwise; the
            // thickness takes the other horizontal component.
            if (isXAxis)
            {
                mins = new Vector3(-halfWidth, -WorldMath.Units(halfHeight), -halfThickness);
                maxs = new Vector3(halfWidth, WorldMath.Units(halfHeight), halfThickness);
            }
            else
            {
                mins = new Vector3(-halfThickness, -WorldMath.Units(halfHeight), -halfWidth);
                maxs = new Vector3(halfThickness, WorldMath.Units(halfHeight), halfWidth);
            }
        }

        /// <summary>
        /// Eckpunkte des gerenderten Quads.
        /// </summary>
        public static void GetQuad(int time2, Vector3 placement,
            out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 d)
        {
            Decode(time2, out bool isXAxis, out int height, out int posWidth, out int negWidth);
            Vector3 axis = PositiveAxis(isXAxis);
            Vector3 up = Vector3.up * WorldMath.Units(height / 2);
            Vector3 back = Vector3.up * WorldMath.Units(height * 0.5f);
            // Each edge starts at the placement, moved out by that side's width. Points a and d
            // are the bottom corners and b and c the top ones, since the edges are lifted by half
            // the height and then extended half the height down and up.
            Vector3 negEdge = placement - axis * WorldMath.Units(negWidth) + up;
            Vector3 posEdge = placement + axis * WorldMath.Units(posWidth) + up;
            a = negEdge - back;
            b = negEdge + back;
            c = posEdge + back;
            d = posEdge - back;
        }
    }
}
