/*
 * Holds the surface shader's name, its two keyword names and its property IDs. Each ID is computed
 * once with Shader.PropertyToID when the class is first touched, so callers pass ints to material
 * setters instead of hashing strings on every call.
 */
using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Shared property IDs and shader/keyword names for "JK2/Surface".
    /// </summary>
    public static class SurfaceShaderProperties
    {
        public const string k_ShaderName = "JK2/Surface";
        public const string k_SpecMapKeyword  = "_SPECMAP_ON";
        public const string k_AlphaTestKeyword = "_ALPHATEST_ON";

        /// <summary>
        /// Each string must match a property name in the shader exactly. A misspelled name still
        /// gives an ID, but no shader property reads it.
        /// </summary>
        public static readonly int s_BaseMap       = Shader.PropertyToID("_BaseMap");
        public static readonly int s_BaseColor     = Shader.PropertyToID("_BaseColor");
        public static readonly int s_LightBlend    = Shader.PropertyToID("_LightBlend");
        public static readonly int s_Smoothness    = Shader.PropertyToID("_Smoothness");
        public static readonly int s_Metallic      = Shader.PropertyToID("_Metallic");
        public static readonly int s_BumpStrength  = Shader.PropertyToID("_BumpStrength");
        public static readonly int s_SpecMap       = Shader.PropertyToID("_SpecMap");
        public static readonly int s_Cutoff        = Shader.PropertyToID("_Cutoff");
        public static readonly int s_AlphaClip     = Shader.PropertyToID("_AlphaClip");
        public static readonly int s_Cull          = Shader.PropertyToID("_Cull");
    }
}
