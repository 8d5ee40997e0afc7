using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Gibt den Renderern eines instanziierten Modell-Prefabs die Materialien ihrer Texturen. Der
    /// Import benennt jedes Material nach der Textur seiner Surface ("models/weapons/saber");
    /// je Textur wird ein Material gebaut und geteilt.
    /// </summary>
    public static class PrefabTextureApplier
    {
        /// <summary>
        /// Keys compare ignoring case, like the TextureManager's.
        /// </summary>
        private static readonly Dictionary<string, Material> s_Materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> s_ReportedMissing = new HashSet<string>();

        /// <summary>
        /// Inactive parts are included. A material whose texture is missing stays as it is; each
        /// model key is warned about once.
        /// </summary>
        public static void ApplyTextures(GameObject instance, string key)
        {
            if (instance == null)
            {
                return;
            }

            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i] != null ? FindMaterial(materials[i].name) : null;
                    if (material != null)
                    {
                        materials[i] = material;
                    }
                    else if (materials[i] != null && s_ReportedMissing.Add(key))
                    {
                        Debug.LogWarning($"[PrefabTextureApplier] Textur '{materials[i].name}' fehlt fuer Modell '{key}'.");
                    }
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// The shared surface material of a texture key; null when the texture is missing.
        /// </summary>
        public static Material FindMaterial(string textureKey)
        {
            if (string.IsNullOrEmpty(textureKey))
            {
                return null;
            }

            // The null test also treats a destroyed material as missing, so it is built anew.
            if (s_Materials.TryGetValue(textureKey, out Material cached) && cached != null)
            {
                return cached;
            }

            Texture2D texture = ServiceLocator.Get<TextureManager>()?.GetTextureData(textureKey)?.Texture;
            if (texture == null)
            {
                return null;
            }

            Material material = new Material(Shader.Find(SurfaceShaderProperties.k_ShaderName))
            {
                name = textureKey
            };
            material.SetTexture(SurfaceShaderProperties.s_BaseMap, texture);
            s_Materials[textureKey] = material;
            return material;
        }
    }
}
