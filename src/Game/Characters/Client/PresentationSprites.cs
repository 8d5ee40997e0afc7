/*
 * Keeps short-lived camera-facing sprites in four fixed-size pools, one per sprite kind, and
 * rebuilds each kind's quads every frame. Callers reach the lazily created singleton and call Add,
 * which builds that kind's material, mesh and pool on first use. LateUpdate then ages every pool
 * against Time.time, drops expired entries and writes the survivors into the kind's
 * DynamicQuadMesh so they face the local viewer's camera. Nothing is drawn while LocalViewer
 * reports no camera, but expiry is still judged against Time.time, so sprites that outlive that
 * stretch are dropped on the next drawn frame.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Effects;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Billboard "CG_DrawSprite" renderer for the temporary entities that JK2 draws as sprites:
    /// force-push spirals, lightning flashes and saber impact glows. The scene's
    /// &lt;see cref="EffectFactory"/&gt; cache supplies the &lt;see cref="Material"/&gt;; everything else is a
    /// managed sprite array decayed here and outlined through a &lt;see cref="DynamicQuadMesh"/&gt; per material.
    /// </summary>
    [DefaultExecutionOrder(100)]
    internal sealed class PresentationSprites : MonoBehaviour
    {
        private const string k_ObjectName = "PresentationSprites";
        /// <summary>
        /// Fixed pool size per kind; Add silently drops new sprites once a kind holds this many.
        /// </summary>
        private const int k_SpritesPerKind = 192;
        private const int k_KindCount = 4;

        private static PresentationSprites s_Instance;

        /// <summary>
        /// Indexed by the integer value of SpriteKind, so the enum's values must run 0 to 3 in this
        /// order and match k_KindCount.
        /// </summary>
        private static readonly string[] s_Textures =
        {
            "gfx/effects/forcePush",
            "gfx/effects/sabers/red_glow",
            "gfx/effects/yellow_glow",
            "gfx/misc/lightningFlash",
        };

        /// <summary>Created on first access.</summary>
        public static PresentationSprites Instance
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed component as null, so a
                // destroyed singleton is replaced here by a fresh GameObject.
                if (s_Instance == null)
                {
                    s_Instance = new GameObject(k_ObjectName).AddComponent<PresentationSprites>();
                }

                return s_Instance;
            }
        }

        /// <summary>
        /// Per-kind pools; m_Sprites and m_Meshes stay null for a kind until its first Add, and
        /// m_Counts gives how many live entries sit at the front of each pool.
        /// </summary>
        private readonly Sprite[][] m_Sprites = new Sprite[k_KindCount][];
        private readonly int[] m_Counts = new int[k_KindCount];
        /// <summary>
        /// Quads written on the previous draw of each kind, so DrawKind can clear the slots it no
        /// longer fills.
        /// </summary>
        private readonly int[] m_DrawnCounts = new int[k_KindCount];
        private readonly DynamicQuadMesh[] m_Meshes = new DynamicQuadMesh[k_KindCount];

        private void LateUpdate()
        {
            if (!LocalViewer.TryGetCamera(out Camera camera))
            {
                return;
            }

            Transform view = camera.transform;
            for (int kind = 0; kind < k_KindCount; kind++)
            {
                // Kinds that were never added have no mesh or pool, so they are skipped.
                if (m_Meshes[kind] == null)
                {
                    continue;
                }

                DrawKind(kind, view.position, view.right, view.up);
            }
        }

        private void OnDestroy()
        {
            for (int kind = 0; kind < k_KindCount; kind++)
            {
                // Kinds that were never used have no mesh, hence the null-conditional.
                m_Meshes[kind]?.Dispose();
                m_Meshes[kind] = null;
            }

            // Only clears the static if it still points here, so destroying a stray duplicate does
            // not drop the live instance.
            if (s_Instance == this)
            {
                s_Instance = null;
            }
        }

        /// <summary>
        /// Queues one sprite for growing from <paramref name="startRadius"/> to <paramref name="endRadius"/> over
        /// <paramref name="lifeSeconds"/> seconds. A non-positive <paramref name="lifeSeconds"/> lives for exactly
        /// one frame. <paramref name="isFading"/> scales the colour as the radius grows. Beyond the pool capacity
        /// quads are dropped like any overflow particle.
        /// </summary>
        public void Add(SpriteKind kind, Vector3 origin, Vector3 velocity, float startRadius, float endRadius,
            Color32 color, float rotationDegrees, float lifeSeconds, bool isFading)
        {
            int index = (int)kind;
            if (m_Meshes[index] == null)
            {
                // An EffectFactory must already be registered with ServiceLocator when the first
                // sprite of a kind is added.
                Material material = ServiceLocator.Get<EffectFactory>().GetMaterial(s_Textures[index], false);
                m_Meshes[index] = new DynamicQuadMesh(string.Format("{0}.{1}", k_ObjectName, kind), k_SpritesPerKind,
                    material);
                m_Sprites[index] = new Sprite[k_SpritesPerKind];
            }

            if (m_Counts[index] >= k_SpritesPerKind)
            {
                return;
            }

            // Rotation is stored in radians and the start time is taken now, so age is measured
            // from the frame of this call.
            m_Sprites[index][m_Counts[index]++] = new Sprite
            {
                origin = origin, velocity = velocity, startRadius = startRadius, endRadius = endRadius,
                color = color, rotation = rotationDegrees * Mathf.Deg2Rad, startTime = Time.time,
                life = lifeSeconds, isFading = isFading,
            };
        }

        private void DrawKind(int kind, Vector3 viewPosition, Vector3 viewRight, Vector3 viewUp)
        {
            Sprite[] sprites = m_Sprites[kind];
            DynamicQuadMesh mesh = m_Meshes[kind];
            float now = Time.time;
            int count = m_Counts[kind];
            int drawn = 0;
            // Walks backwards so swap-removal is safe: the entry moved into a freed slot comes
            // from the end, which has already been processed this frame.
            for (int index = count - 1; index >= 0; index--)
            {
                Sprite particle = sprites[index];
                float age = now - particle.startTime;
                bool isOneFrame = particle.life <= 0f;

                if (!isOneFrame && age >= particle.life)
                {
                    sprites[index] = sprites[--count];
                    continue;
                }

                // frac runs from 1 at birth to 0 at death, and the lerp gives startRadius at 1 and
                // endRadius at 0; start 4, end 16, life 0.5 s and age 0.25 s give frac 0.5 and
                // radius 10. One-frame sprites use frac 1, so they show startRadius at full
                // colour.
                float frac = isOneFrame ? 1f : 1f - age / particle.life;
                float radius = Mathf.Lerp(particle.endRadius, particle.startRadius, frac);
                Vector3 center = particle.origin + particle.velocity * age;

                // No quad is written while the camera lies within the sprite's radius of its
                // centre; the sprite itself is kept and may show again once the camera moves out.
                if ((center - viewPosition).sqrMagnitude > radius * radius)
                {
                    Color32 color = particle.isFading ? Scale(particle.color, frac) : particle.color;
                    // cos and sin already carry the radius, so across and down are the quad's
                    // rotated half-extents in the camera plane.
                    float cos = Mathf.Cos(particle.rotation) * radius;
                    float sin = Mathf.Sin(particle.rotation) * radius;
                    Vector3 across = viewRight * cos + viewUp * sin;
                    Vector3 down = viewUp * cos - viewRight * sin;

                    mesh.SetQuad(drawn++, center - across - down, center - across + down,
                        center + across + down, center + across - down, color);
                }

                // One-frame sprites are removed after their single pass, whether or not they were
                // drawn.
                if (isOneFrame)
                {
                    sprites[index] = sprites[--count];
                }
            }

            // Quads filled on the previous draw but not on this one are cleared, otherwise they
            // would keep showing stale sprites.
            for (int cleared = drawn; cleared < m_DrawnCounts[kind]; cleared++)
            {
                mesh.ClearQuad(cleared);
            }

            m_Counts[kind] = count;
            m_DrawnCounts[kind] = drawn;
            mesh.Apply(drawn > 0);
        }

        private static Color32 Scale(Color32 color, float factor)
        {
            // Colour channels are truncated to bytes and alpha is kept; DrawKind passes factors
            // from 0 to 1, so no channel grows.
            return new Color32((byte)(color.r * factor), (byte)(color.g * factor), (byte)(color.b * factor), color.a);
        }

        private struct Sprite
        {
            public Vector3 origin;
            public Vector3 velocity;
            public float startRadius;
            public float endRadius;
            public Color32 color;
            public float rotation;
            public float startTime;
            public float life;
            public bool isFading;
        }
    }
}
