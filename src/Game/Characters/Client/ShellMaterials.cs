/*
 * Creates and caches one shell material per texture path and blend mode, all using a single shader
 * that is found by name and kept in a static field. Get returns the cached material or builds one.
 * Build returns null when the shader cannot be found, and that null is cached but rebuilt on the
 * next request. Clear destroys every cached material, so later requests build fresh ones.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Legt Huellenmaterialien je Textur und Mischart an und haelt sie vor.
    /// </summary>
    internal static class ShellMaterials
    {
        /// <summary>
        /// Public so that ShellLayer can set color and offset per renderer through a property block
        /// instead of per material.
        /// </summary>
        public static readonly int s_BaseColorId = Shader.PropertyToID("_BaseColor");
        public static readonly int s_WorldOffsetId = Shader.PropertyToID("_WorldOffset");
        private static readonly int s_BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int s_SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int s_DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int s_ZTestId = Shader.PropertyToID("_ZTest");
        private static readonly int s_PremultiplyAlphaId = Shader.PropertyToID("_PremultiplyAlpha");
        private static readonly int s_ExtrudeId = Shader.PropertyToID("_Extrude");
        private const string k_ShaderName = "JK2/ForceShell";

        /// <summary>Durch Wände sichtbare Hüllen werden nach gleich prioren Geometriefragmenten gezeichnet.</summary>
        private const int k_ThroughWallsQueueOffset = 10;

        private static readonly Dictionary<(string, ShellBlend), Material> s_Materials =
            new Dictionary<(string, ShellBlend), Material>();
        private static Shader s_Shader;
        private static bool s_HasReportedMissingShader;

        public static Material Get(string texturePath, ShellBlend blend)
        {
            // A null path and an empty path share one cache entry.
            var key = (texturePath ?? string.Empty, blend);
            // A null entry or a destroyed material fails the Unity null check and is built again.
            if (s_Materials.TryGetValue(key, out var cached) && cached != null)
            {
                return cached;
            }

            cached = Build(texturePath, blend);
            s_Materials[key] = cached;
            return cached;
        }

        public static void Clear()
        {
            foreach (var material in s_Materials.Values)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }
            s_Materials.Clear();
        }

        private static Material Build(string texturePath, ShellBlend blend)
        {
            if (s_Shader == null)
            {
                s_Shader = Shader.Find(k_ShaderName);
            }
            if (s_Shader == null)
            {
                // The warning is written only once, while the shader lookup is retried on every
                // build.
                if (!s_HasReportedMissingShader)
                {
                    s_HasReportedMissingShader = true;
                    Debug.LogWarning($"[ShellMaterials] Shader '{k_ShaderName}' fehlt - Force-Huellen werden nicht gezeichnet.");
                }
                return null;
            }

            var material = new Material(s_Shader) { name = $"Shell_{texturePath}_{blend}" };
            if (!string.IsNullOrEmpty(texturePath))
            {
                // A missing texture manager or texture only logs a warning, and the material is
                // still returned without a base map.
                var textureData = ServiceLocator.Get<TextureManager>()?.GetTextureData(texturePath);
                if (textureData != null && textureData.HasTexture())
                {
                    material.SetTexture(s_BaseMapId, textureData.Texture);
                }
                else
                {
                    Debug.LogWarning($"[ShellMaterials] Textur fehlt: {texturePath}");
                }
            }

            // Alpha blends source alpha over the destination without premultiplying. Every other
            // mode adds the source onto the destination with premultiplied alpha.
            var isAlpha = blend == ShellBlend.Alpha;
            material.SetFloat(s_SrcBlendId, (float)(isAlpha ? BlendMode.SrcAlpha : BlendMode.One));
            material.SetFloat(s_DstBlendId, (float)(isAlpha ? BlendMode.OneMinusSrcAlpha : BlendMode.One));
            material.SetFloat(s_PremultiplyAlphaId, isAlpha ? 0f : 1f);
            // Only AdditiveThroughWalls ignores depth and so draws over walls, while the others
            // are depth-tested with LessEqual.
            material.SetFloat(s_ZTestId, (float)(blend == ShellBlend.AdditiveThroughWalls
                ? CompareFunction.Always
                : CompareFunction.LessEqual));
            if (isAlpha)
            {
                // Alpha-Huellen liegen exakt auf der Oberflaeche.
                material.SetFloat(s_ExtrudeId, 0f);
            }
            // A queue of Q becomes Q + 10, so these shells draw after materials of the same shader
            // left at the default queue.
            if (blend == ShellBlend.AdditiveThroughWalls)
            {
                material.renderQueue += k_ThroughWallsQueueOffset;
            }
            return material;
        }
    }
}
