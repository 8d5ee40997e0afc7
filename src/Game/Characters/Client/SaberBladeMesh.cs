using Synotia.JediArena.Runtime.Game.Characters.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// JK2's procedural saber sprite stack (CG_AddSaberBlade): billboard glow sprites trace the blade from the
    /// tip down to a bright hilt sprite at the base, plus a thin core quad stretched between the blade ends.
    /// Both are quads through a <see cref="DynamicQuadMesh"/>.
    /// </summary>
    internal sealed class SaberBladeMesh
    {
        /// <summary>
        /// Total visible blade length in JK2 units.
        /// </summary>
        public const float k_SaberLengthUnits = 40f;

        private const float k_SaberGlowRadiusUnits = 2.8f;
        private const float k_SaberCoreRadiusUnits = 1.0f;
        private const float k_SaberRadiusFlickerUnits = 0.2f;
        private const float k_SaberCoreStartOffsetUnits = 1.0f;

        private const float k_GlowStepPerRadius = 0.65f;
        private const float k_GlowRadiusGrowthUnits = 0.017f;

        private const float k_HiltGlowRadiusUnits = 5.5f;
        private const float k_HiltGlowFlickerUnits = 0.25f;

        /// <summary>
        /// Bounds the traced glow loop regardless of length/radius.
        /// </summary>
        private const int k_MaxGlowSprites = 32;

        private const int k_CoreQuads = 1;

        /// <summary>
        /// View-axis degeneracy floor for the core billboard's cross product.
        /// </summary>
        private const float k_MinViewAxisSqrMagnitude = 1e-10f;

        private static readonly Color32 s_White = new Color32(255, 255, 255, 255);

        private readonly DynamicQuadMesh m_Glow;
        private readonly DynamicQuadMesh m_Core;
        private int m_GlowCount;

        public SaberBladeMesh(string objectName)
        {
            // The material stays null until SetMaterials.
            m_Glow = new DynamicQuadMesh(objectName + ".SaberGlow", k_MaxGlowSprites, null);
            m_Core = new DynamicQuadMesh(objectName + ".SaberCore", k_CoreQuads, null);
        }

        public void SetMaterials(Material glow, Material core)
        {
            m_Glow.SetMaterial(glow);
            m_Core.SetMaterial(core);
        }

        public void SetLayer(int layer)
        {
            m_Glow.SetLayer(layer);
            m_Core.SetLayer(layer);
        }

        /// <summary>
        /// Draws the full CG_AddSaberBlade procedural stack (jittered glow trace + core) along
        /// <paramref name="direction"/> up to <paramref name="lengthUnits"/>, scaled by
        /// <paramref name="radiusScale"/>.
        /// </summary>
        public void DrawSaber(Vector3 origin, Vector3 direction, float lengthUnits, float radiusScale,
            Transform view)
        {
            // Flicker is rolled on every call, so the width shimmers per frame: 2.6 to 3.0 units
            // for the glow and 0.8 to 1.2 for the core, before radiusScale.
            float glowRadiusUnits =
                (k_SaberGlowRadiusUnits + Random.Range(-k_SaberRadiusFlickerUnits, k_SaberRadiusFlickerUnits))
                * radiusScale;
            float coreRadiusUnits =
                (k_SaberCoreRadiusUnits + Random.Range(-k_SaberRadiusFlickerUnits, k_SaberRadiusFlickerUnits))
                * radiusScale;
            Draw(origin, direction, lengthUnits, glowRadiusUnits, coreRadiusUnits, k_SaberCoreStartOffsetUnits,
                view);
        }

        /// <summary>
        /// The CG_AddSaberBlade procedural stack: a contiguous glow trace from the tip (radius growing slightly
        /// with each sprite, stepping back by a fraction of the current radius), a bright hilt sprite at the
        /// base, then a thin core stretched between the blade ends.
        /// </summary>
        public void Draw(Vector3 origin, Vector3 direction, float lengthUnits, float glowRadiusUnits,
            float coreRadiusUnits, float coreStartOffsetUnits, Transform view)
        {
            // Glow sprites are unrotated camera-facing squares.
            Vector3 viewRight = view.right;
            Vector3 viewUp = view.up;
            int index = 0;
            float radius = glowRadiusUnits;
            float remaining = lengthUnits;
            // The last slot is kept for the hilt sprite, so the trace places at most 31 sprites.
            while (remaining > 0f && index < k_MaxGlowSprites - 1)
            {
                SetSprite(index++, origin + direction * Jk2Units.ToMeters(remaining),
                    Jk2Units.ToMeters(radius), viewRight, viewUp);
                // The radius grows before the step, so each step is 0.65 of the new radius.
                // Example: length 40, radius 2.8, scale 1 and no flicker step about 1.83 units at
                // first and place 21 trace sprites.
                radius += k_GlowRadiusGrowthUnits;
                remaining -= radius * k_GlowStepPerRadius;
            }

            // Hilt radius is 5.5 to 5.75 units, rolled on each call.
            float hiltRadiusUnits = k_HiltGlowRadiusUnits + Random.value * k_HiltGlowFlickerUnits;
            SetSprite(index++, origin, Jk2Units.ToMeters(hiltRadiusUnits), viewRight, viewUp);

            // Slots filled on the last call beyond this call's count are cleared.
            for (int cleared = index; cleared < m_GlowCount; cleared++)
            {
                m_Glow.ClearQuad(cleared);
            }

            m_GlowCount = index;
            m_Glow.Apply(true);

            // The core starts coreStartOffsetUnits behind the origin.
            Vector3 coreFrom = origin - direction * Jk2Units.ToMeters(coreStartOffsetUnits);
            Vector3 coreTo = origin + direction * Jk2Units.ToMeters(lengthUnits);
            Vector3 viewPosition = view.position;
            // Crossing the camera-to-end vectors gives an axis perpendicular to both the blade and
            // the line of sight, so the quad faces the camera. Looking straight down the blade
            // leaves it near zero, and the core is hidden for this frame.
            Vector3 across = Vector3.Cross(coreFrom - viewPosition, coreTo - viewPosition);
            if (across.sqrMagnitude < k_MinViewAxisSqrMagnitude)
            {
                m_Core.Apply(false);
                return;
            }

            // Half-width of coreRadiusUnits on each side.
            across = across.normalized * Jk2Units.ToMeters(coreRadiusUnits);
            m_Core.SetQuad(0, coreFrom + across, coreTo + across, coreTo - across, coreFrom - across, s_White);
            m_Core.Apply(true);
        }

        public void Hide()
        {
            m_Glow.Apply(false);
            m_Core.Apply(false);
        }

        public void Dispose()
        {
            m_Glow.Dispose();
            m_Core.Dispose();
        }

        private void SetSprite(int quad, Vector3 center, float radius, Vector3 viewRight, Vector3 viewUp)
        {
            Vector3 across = viewRight * radius;
            Vector3 down = viewUp * radius;
            m_Glow.SetQuad(quad, center - across - down, center - across + down, center + across + down,
                center + across - down, s_White);
        }
    }
}
