/*
 * Builds an off-screen saber preview for a UI element. The constructor creates a root at a distant
 * stage origin, an orthographic camera that renders only one layer, and a blade mesh on that
 * layer, and it listens for geometry changes. UpdateTexture sizes a render texture to the element
 * and shows it as the background, and FrameCamera fits the view around the measured hilt. SetHilt
 * swaps in a hilt prefab and measures it, and SetColor picks the blade materials. Tick spins the
 * hilt and draws the blade, and Dispose tears everything down.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.UIElements;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// A small render-texture stage where the selected saber - the selected hilt's prefab and its blade - is shown
    /// slowly turning. It renders on its own layer through its own camera, and the texture is shown as the background
    /// of the given element, sized from the element's content rect.
    /// </summary>
    sealed class SaberPreviewStage
    {
        const string k_TextureName = "SaberPreview";
        const int k_DepthBits = 24;

        /// <summary>
        /// The saber's axis inside every hilt prefab, and the direction the blade is drawn along on the stage.
        /// </summary>
        static readonly Vector3 s_HiltBladeAxis = Vector3.up;
        static readonly Vector3 s_BladeDirection = Vector3.forward;

        static readonly Vector3 s_ViewDirection = Vector3.left;    // world +Z appears as preview right
        static readonly Vector3 s_StageOrigin = new(0f, -50f, 0f); // far below gameplay scenes
        static readonly Color s_BackgroundColor = new(0.016f, 0.03f, 0.055f, 1f);

        /// <summary>
        /// The camera sits this far back from the frame centre along the view axis, inside the 0.1
        /// to 6 clip range.
        /// </summary>
        const float k_CameraDistance = 2f;
        const float k_CameraNear = 0.1f;
        const float k_CameraFar = 6f;

        // The frame is sized on the measured hilt length, with the hilt filling a fixed share of the frame width
        // and a small margin before its start.
        const float k_HiltWidthShare = 0.42f;
        const float k_LeftMarginShare = 0.07f;
        const float k_FallbackHiltLength = 0.25f;    // used when the hilt prefab cannot be loaded or measured

        const float k_SpinDegreesPerSecond = 40f;
        /// <summary>
        /// Distance of the blade base from the stage origin, converted through Jk2Units.ToMeters in
        /// Tick.
        /// </summary>
        const float k_BladeBaseOffsetUnits = 4.35f;

        readonly VisualElement m_Area;
        readonly int m_Layer;
        readonly GameObject m_Root;
        readonly Camera m_Camera;
        readonly SaberBladeMesh m_Blade;

        RenderTexture m_Texture;
        GameObject m_Hilt;
        /// <summary>
        /// -1 marks that nothing has been applied yet, so a first call with any other value is not
        /// skipped as a repeat.
        /// </summary>
        int m_HiltIndex = -1;
        int m_Color = -1;
        /// <summary>
        /// World Z at which the hilt's renderers begin; FrameCamera reads it together with
        /// m_HiltLength.
        /// </summary>
        float m_HiltMinZ;
        float m_HiltLength = k_FallbackHiltLength;
        float m_SpinDegrees;

        public SaberPreviewStage(VisualElement area, Transform parent, int layer)
        {
            m_Area = area;
            m_Layer = layer;

            m_Root = new GameObject(k_TextureName);
            m_Root.transform.SetParent(parent, false);
            m_Root.transform.position = s_StageOrigin;

            var cameraObject = new GameObject("SaberPreviewCamera");
            cameraObject.transform.SetParent(m_Root.transform, false);
            cameraObject.transform.rotation = Quaternion.LookRotation(s_ViewDirection, Vector3.up);

            m_Camera = cameraObject.AddComponent<Camera>();
            m_Camera.orthographic = true;
            m_Camera.clearFlags = CameraClearFlags.SolidColor;
            m_Camera.backgroundColor = s_BackgroundColor;
            // Only objects on this layer are rendered, which is why the blade and every hilt
            // renderer are moved onto it.
            m_Camera.cullingMask = 1 << layer;
            m_Camera.nearClipPlane = k_CameraNear;
            m_Camera.farClipPlane = k_CameraFar;
            // Stays disabled until UpdateTexture gives it a target.
            m_Camera.enabled = false;

            m_Blade = new SaberBladeMesh(k_TextureName);
            m_Blade.SetLayer(layer);

            m_Area.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);

            // Does nothing if the element is not laid out yet; the GeometryChangedEvent handler
            // retries once it has a size.
            UpdateTexture();
        }

        public void SetHilt(int hilt)
        {
            // Normalizing before the comparison stops inputs that map to the same hilt from
            // reloading it.
            hilt = SaberHilts.Normalize(hilt);
            if (hilt == m_HiltIndex)
            {
                return;
            }

            m_HiltIndex = hilt;

            if (m_Hilt != null)
            {
                Object.Destroy(m_Hilt);
                m_Hilt = null;
            }

            // Resetting first means a missing service or prefab still frames the camera on a
            // 0.25-long hilt starting at the origin's Z.
            m_HiltMinZ = s_StageOrigin.z;
            m_HiltLength = k_FallbackHiltLength;

            var key = SaberHilts.GetPrefabKey(hilt);
            var prefabManager = ServiceLocator.Get<PrefabManager>();
            // Without a PrefabManager the prefab stays null and no hilt is shown.
            var prefab = prefabManager?.LoadPrefab<GameObject>(key);

            if (prefab != null)
            {
                m_Hilt = Object.Instantiate(prefab, m_Root.transform);
                m_Hilt.name = "SaberPreviewHilt";
                // Spin 0 lays the blade axis along +Z, which is the axis MeasureHilt reads from
                // the world bounds.
                m_Hilt.transform.SetPositionAndRotation(s_StageOrigin, HiltRotation(0f));

                PrefabTextureApplier.ApplyTextures(m_Hilt, key);
                MeasureHilt();
            }

            FrameCamera();
        }

        public void SetColor(int saberColor)
        {
            if (saberColor == m_Color)
            {
                return;
            }

            // Stored before the service lookup; Tick draws only once this value is non-negative.
            m_Color = saberColor;

            var effects = ServiceLocator.Get<EffectFactory>();

            if (effects != null)
            {
                // The int is cast directly to SaberColor to pick the glow and core textures.
                var color = (SaberColor)saberColor;
                m_Blade.SetMaterials(
                    effects.GetMaterial(SaberColors.GetGlowTexture(color), useAlphaBlend: false),
                    effects.GetMaterial(SaberColors.GetCoreTexture(color), useAlphaBlend: false));
            }
        }

        public void Tick(float deltaTime)
        {
            // Until a texture exists and a non-negative colour has been set, the blade is hidden
            // on every tick.
            var displayed = m_Texture != null && m_Color >= 0;

            if (!displayed)
            {
                m_Blade.Hide();
                return;
            }

            // Example: 350 degrees plus 0.5 s at 40 degrees per second gives 370, which wraps to
            // 10.
            m_SpinDegrees = Mathf.Repeat(m_SpinDegrees + deltaTime * k_SpinDegreesPerSecond, 360f);

            if (m_Hilt != null)
            {
                m_Hilt.transform.rotation = HiltRotation(m_SpinDegrees);
            }

            // The blade is drawn fully extended from a fixed offset along the blade direction.
            var bladeBase = s_StageOrigin + s_BladeDirection * Jk2Units.ToMeters(k_BladeBaseOffsetUnits);
            m_Blade.DrawSaber(bladeBase, s_BladeDirection, k_SpinDegreesPerSecond, 1f, m_Camera.transform);
        }

        public void Dispose()
        {
            m_Area.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            // Clears the background so it no longer refers to the texture released below.
            m_Area.style.backgroundImage = StyleKeyword.Null;

            m_Blade.Dispose();

            if (m_Texture != null)
            {
                m_Camera.targetTexture = null;
                m_Camera.enabled = false;
                m_Texture.Release();
                Object.Destroy(m_Texture);
                m_Texture = null;
            }

            // Destroying the root also destroys its children, the camera and any hilt.
            Object.Destroy(m_Root);
        }

        static Quaternion HiltRotation(float spinDegrees)
        {
            // Applied right to left: the prefab's up axis is turned onto +Z first, then spun
            // around +Z.
            return Quaternion.AngleAxis(spinDegrees, s_BladeDirection) * Quaternion.FromToRotation(s_HiltBladeAxis, s_BladeDirection);
        }

        void MeasureHilt()
        {
            var renderers = m_Hilt.GetComponentsInChildren<Renderer>();
            var found = false;
            var min = 0f;
            var max = 0f;

            for (var i = 0; i < renderers.Length; i++)
            {
                // The layer is set on every renderer, disabled ones included, before the enabled
                // check.
                renderers[i].gameObject.layer = m_Layer;

                if (!renderers[i].enabled)
                {
                    continue;
                }

                var bounds = renderers[i].bounds;
                // The first enabled renderer sets min and max, and later renderers widen them.
                // Because the bounds are in world space, the span is measured along the stage Z
                // axis.
                min = found ? Mathf.Min(min, bounds.min.z) : bounds.min.z;
                max = found ? Mathf.Max(max, bounds.max.z) : bounds.max.z;
                found = true;
            }

            // With no enabled renderers, or a span no larger than Mathf.Epsilon, the fallback
            // start and length from SetHilt are kept.
            if (found && max - min > Mathf.Epsilon)
            {
                m_HiltMinZ = min;
                m_HiltLength = max - min;
            }
        }

        void FrameCamera()
        {
            // There is no aspect ratio without a texture; UpdateTexture calls this again once one
            // exists.
            if (m_Texture == null)
            {
                return;
            }

            // extent is the frame width in world units; a 0.25 hilt filling 0.42 of it gives about
            // 0.595.
            var extent = m_HiltLength / k_HiltWidthShare;
            var aspect = (float)m_Texture.width / m_Texture.height;

            // Orthographic size is half the view height, and the height is the width divided by
            // the aspect: a 400x200 texture gives 0.595 / 2 * 0.5 ≈ 0.149.
            m_Camera.orthographicSize = extent / aspect * 0.5f;

            // Centre the frame along Z past the left margin and back the camera off against the view direction.
            var center = m_HiltMinZ - k_LeftMarginShare * extent + extent * 0.5f;
            // With a min Z of -0.1 and an extent of 0.595, the centre is -0.1 - 0.042 + 0.298 ≈
            // 0.156. Subtracting the left-pointing view direction moves the camera 2 units towards
            // +X.
            m_Camera.transform.position = new Vector3(s_StageOrigin.x, s_StageOrigin.y, center) - s_ViewDirection * k_CameraDistance;
        }

        void OnGeometryChanged(GeometryChangedEvent evt)
        {
            UpdateTexture();
        }

        void UpdateTexture()
        {
            var size = m_Area.contentRect.size;

            // contentRect is NaN before the first layout pass, so nothing is created yet.
            if (float.IsNaN(size.x) || float.IsNaN(size.y))
            {
                return;
            }

            // Sizes under one pixel are skipped until layout gives a usable area.
            if (size.x < 1f || size.y < 1f)
            {
                return;
            }

            // Rounded to whole pixels, so 320.4 x 180.6 becomes 320 x 181.
            var width = Mathf.RoundToInt(size.x);
            var height = Mathf.RoundToInt(size.y);

            // Geometry events that keep the same pixel size reuse the current texture.
            if (m_Texture != null && m_Texture.width == width && m_Texture.height == height)
            {
                return;
            }

            if (m_Texture != null)
            {
                m_Texture.Release();
                Object.Destroy(m_Texture);
            }

            m_Texture = new RenderTexture(width, height, k_DepthBits, RenderTextureFormat.ARGB32)
            {
                name = k_TextureName,
            };
            m_Camera.targetTexture = m_Texture;
            m_Camera.enabled = true;
            m_Area.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(m_Texture));

            // Refits the orthographic size to the new aspect ratio.
            FrameCamera();
        }

    }
}
