#nullable enable

using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    /// <summary>
    /// Pool of impact decals and saber-trail polys. Records poly state, fades
    /// color or alpha over the mark's lifetime, and submits live polys to the
    /// renderer through FxSystem's AddPoly hook.
    /// </summary>
    public sealed class FxMarks
    {
        /// <summary>
        /// This is the ring size. The 257th mark overwrites the oldest slot regardless of its age.
        /// </summary>
        public const int MAX_MARK_POLYS = 256;
        /// <summary>
        /// A mark lives 10000 ms and fades during its final 1000 ms.
        /// </summary>
        public const int MARK_TOTAL_TIME = 10000;
        public const int MARK_FADE_TIME = 1000;

        // Impact-mark projection trace and the four-vertex quad every mark uses.
        private const float k_ProjectionDepth = 20f;
        private const float k_ProjectionStart = 1f;
        private const int k_QuadVertexCount = 4;

        // Saber-mark quad half-width and glow time offset.
        private const float k_SaberMarkRadius = 0.65f;
        /// <summary>
        /// Glow marks are stamped 8500 ms in the past. They therefore live 1500 ms and start fading
        /// after 500 ms.
        /// </summary>
        private const int k_SaberGlowTimeOffset = 8500;

        private readonly FxSystem m_System;

        private int m_NextMark;

        /// <summary>Number of slots currently holding an active mark.</summary>
        public int ActiveCount { get; private set; }

        /// <summary>
        /// When true, ImpactMark and SaberMarks return before allocating.
        /// </summary>
        public bool IsSuppressed { get; set; }

        private readonly MarkPoly[] m_MarkPolys = new MarkPoly[MAX_MARK_POLYS];

        // Scratch storage filled by SaberMarks before duplicating verts/ST into
        // the burn and glow allocations.
        private readonly Vector3[] m_SaberVerts = new Vector3[4];
        private readonly Vector2[] m_SaberST = new Vector2[4];

        internal FxMarks(FxSystem system)
        {
            m_System = system;
            for (int i = 0; i < MAX_MARK_POLYS; i++)
            {
                m_MarkPolys[i] = new MarkPoly();
            }
        }

        /// <summary>
        /// Traces 20 units back along dir and, on a hit, places a quad rotated by
        /// orientation about the surface normal at the trace endpos.
        /// </summary>
        public void ImpactMark(int markShader, Vector3 origin, Vector3 dir, float orientation,
                               float red, float green, float blue, float alpha, bool alphaFade, float radius)
        {
            // A zero shader or a non-positive radius produces nothing and uses no slot.
            if (IsSuppressed || markShader == 0 || radius <= 0f)
            {
                return;
            }

            Vector3 normalized = dir;
            if (FxMath.VectorNormalize(ref normalized) == 0f)
            {
                return;
            }

            // No mark unless the trace hits something before its endpoint and
            // does not start in solid.
            m_System.World.Trace(out FxTrace trace, origin + k_ProjectionStart * normalized, false,
                Vector3.zero, Vector3.zero, origin - k_ProjectionDepth * normalized);
            if (trace.fraction >= 1f || trace.allsolid)
            {
                return;
            }

            // up is a perpendicular rotated about the normal by orientation. left is then rebuilt
            // from the cross product so all three are mutually perpendicular.
            Vector3 left = FxMath.PerpendicularVector(normalized);
            Vector3 up = FxMath.RotatePointAroundVector(normalized, left, orientation);
            left = Vector3.Cross(normalized, up);

            // A slot is taken only after the trace has hit, so misses cost no slot.
            MarkPoly mark = AllocMark();
            Vector3 start = trace.endpos;
            // Each quad side is 2 * radius: a radius of 4 gives an 8 x 8 unit square centred on
            // the hit point.
            mark.Verts[0] = start - radius * left - radius * up;
            mark.Verts[1] = start + radius * left - radius * up;
            mark.Verts[2] = start + radius * left + radius * up;
            mark.Verts[3] = start - radius * left + radius * up;
            mark.ST[0] = new Vector2(0f, 0f);
            mark.ST[1] = new Vector2(1f, 0f);
            mark.ST[2] = new Vector2(1f, 1f);
            mark.ST[3] = new Vector2(0f, 1f);
            mark.Time = m_System.Time;
            mark.AlphaFade = alphaFade;
            mark.MarkShader = markShader;
            mark.Red = red;
            mark.Green = green;
            mark.Blue = blue;
            mark.Alpha = alpha;
        }

        /// <summary>
        /// Projects a randomized ST grid onto a four-vertex quad and allocates
        /// up to one burn and one glow mark for the same trail start/end/normal.
        /// A zero burnShader or glowShader disables that half.
        /// </summary>
        public void SaberMarks(int burnShader, int glowShader, Vector3 start, Vector3 end, Vector3 normal)
        {
            if (IsSuppressed)
            {
                return;
            }

            Vector3 lengthDir = end - start;
            if (FxMath.VectorNormalize(ref lengthDir) == 0f)
            {
                return;
            }

            // widthDir has unit length only when normal is a unit vector perpendicular to the
            // trail. Otherwise the quad's width scales by the sine of the angle between them.
            Vector3 widthDir = Vector3.Cross(lengthDir, normal);

            // Clockwise winding.
            m_SaberVerts[0] = start - k_SaberMarkRadius * lengthDir - k_SaberMarkRadius * widthDir;
            // Both ends extend 0.65 beyond start and end, so a 10-unit trail gives an 11.3 by 1.3
            // quad.
            m_SaberVerts[1] = end + k_SaberMarkRadius * lengthDir - k_SaberMarkRadius * widthDir;
            m_SaberVerts[2] = end + k_SaberMarkRadius * lengthDir + k_SaberMarkRadius * widthDir;
            m_SaberVerts[3] = start - k_SaberMarkRadius * lengthDir + k_SaberMarkRadius * widthDir;

            FxRandom random = m_System.Random;
            Vector3 midpoint = (end + start) * 0.5f;
            for (int i = 0; i < 4; i++)
            {
                // Texture coordinates are centred on 0.5. A corner 5 units along the trail at
                // scale 0.06 gets s = 0.8. Each corner draws its own scale, which stretches the
                // texture unevenly.
                Vector3 delta = m_SaberVerts[i] - midpoint;
                m_SaberST[i] = new Vector2(
                    0.5f + Vector3.Dot(delta, lengthDir) * (0.05f + random.random() * 0.03f),
                    0.5f + Vector3.Dot(delta, widthDir) * (0.15f + random.random() * 0.05f));
            }

            if (burnShader != 0)
            {
                // Burn marks stay white and fade by alpha.
                MarkPoly mark = AllocSaberMark(burnShader, m_System.Time, true);
                mark.Red = 255f;
                mark.Green = 255f;
                mark.Blue = 255f;
            }

            if (glowShader != 0)
            {
                // Glow marks fade by color instead of alpha.
                MarkPoly mark = AllocSaberMark(glowShader, m_System.Time - k_SaberGlowTimeOffset, false);
                mark.Red = 215f + random.random() * 40f;
                mark.Green = 96f + random.random() * 32f;
                mark.Blue = random.random() * 15f;
            }
        }

        /// <summary>
        /// Fades or expires each active mark's vertex color, frees expired slots,
        /// and submits live polys to the renderer.
        /// </summary>
        public void AddMarks()
        {
            if (ActiveCount == 0)
            {
                return;
            }

            int now = m_System.Time;
            for (int i = 0; i < MAX_MARK_POLYS; i++)
            {
                MarkPoly mark = m_MarkPolys[i];
                if (!mark.IsActive)
                {
                    continue;
                }

                // The comparison is strictly greater, so on its exact expiry time a mark is still
                // drawn with a zero fade.
                if (now > mark.Time + MARK_TOTAL_TIME)
                {
                    mark.IsActive = false;
                    ActiveCount--;
                    continue;
                }

                m_System.Renderer.AddPoly(mark.MarkShader, 0f, mark.Verts, mark.ST, k_QuadVertexCount,
                    FadeColor(mark, now));
            }
        }

        /// <summary>Frees every outstanding mark.</summary>
        public void Clear()
        {
            for (int i = 0; i < MAX_MARK_POLYS; i++)
            {
                m_MarkPolys[i].IsActive = false;
            }
            ActiveCount = 0;
        }

        /// <summary>
        /// Exposed for tests: the color a mark is drawn with at the given time.
        /// Within MARK_FADE_TIME of expiring, alpha-fading marks fade their alpha
        /// and the others fade their color.
        /// </summary>
        public static Color32 ComputeMarkColor(float red, float green, float blue, float alpha,
                                               bool alphaFade, int markTime, int time)
        {
            // Alpha is stored from 0 to 1: 0.5 becomes 127. Red, green and blue are already on the
            // 0-255 scale.
            byte alphaByte = (byte)(alpha * 255f);

            int expireIn = markTime + MARK_TOTAL_TIME - time;
            if (expireIn < MARK_FADE_TIME)
            {
                if (alphaFade)
                {
                    // This uses integer math: with 500 ms left, 255 * 500 / 1000 = 127.
                    int fade = 255 * expireIn / MARK_FADE_TIME;
                    return new Color32((byte)red, (byte)green, (byte)blue, (byte)fade);
                }

                // With 500 ms left, red, green and blue are halved while alpha stays as stored.
                float fraction = (float)expireIn / MARK_FADE_TIME;
                return new Color32(
                    (byte)(red * fraction),
                    (byte)(green * fraction),
                    (byte)(blue * fraction),
                    alphaByte);
            }

            return new Color32((byte)red, (byte)green, (byte)blue, alphaByte);
        }

        private static Color32 FadeColor(MarkPoly mark, int time)
        {
            return ComputeMarkColor(mark.Red, mark.Green, mark.Blue, mark.Alpha, mark.AlphaFade, mark.Time, time);
        }

        // Allocates a mark, copies scratch verts/ST, sets time/alphaFade, and
        // returns the poly so the caller can set the method-specific color.
        private MarkPoly AllocSaberMark(int markShader, int time, bool alphaFade)
        {
            MarkPoly mark = AllocMark();
            for (int i = 0; i < 4; i++)
            {
                mark.Verts[i] = m_SaberVerts[i];
                mark.ST[i] = m_SaberST[i];
            }

            // The caller's time may lie in the past, which shortens the mark's life.
            mark.Time = time;
            mark.AlphaFade = alphaFade;
            mark.MarkShader = markShader;
            // An alpha of 1 becomes 255 in ComputeMarkColor.
            mark.Alpha = 1f;
            return mark;
        }

        // Recycles the next ring-buffer slot.
        private MarkPoly AllocMark()
        {
            // Round robin. Reusing an active slot leaves ActiveCount unchanged.
            MarkPoly mark = m_MarkPolys[m_NextMark];
            m_NextMark = (m_NextMark + 1) % MAX_MARK_POLYS;

            if (!mark.IsActive)
            {
                mark.IsActive = true;
                ActiveCount++;
            }

            return mark;
        }

        private sealed class MarkPoly
        {
            public bool IsActive;

            public int Time;
            public bool AlphaFade;
            public int MarkShader;

            public readonly Vector3[] Verts = new Vector3[k_QuadVertexCount];
            public readonly Vector2[] ST = new Vector2[k_QuadVertexCount];

            public float Red;
            public float Green;
            public float Blue;
            public float Alpha;
        }
    }
}
