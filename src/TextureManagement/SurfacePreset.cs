/*
 * Maps Q3map material type names and texture keys to a smoothness, metallic and bump-strength
 * triple, and writes that triple onto a Unity material. Callers get a preset from
 * SurfacePresetTable.Resolve and then call ApplyTo on the target material. Resolve first checks
 * the texture key for a roof fragment, then looks the type up without regard to case, and falls
 * back to s_Default. ApplyTo sets the three floats through the property IDs in
 * SurfaceShaderProperties. Presets are immutable values, so one table row can be applied to many
 * materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synotia.JediArena.Runtime.TextureManagement
{
    /// <summary>
    /// Per-material parameters that map JKA's plain Blinn-Phong to PBR. One row per Q3map material
    /// type (concrete, metal, glass, ...), applied to a surface material.
    /// </summary>
    public readonly struct SurfacePreset
    {
        public float Smoothness { get; }
        public float Metallic { get; }
        public float BumpStrength { get; }

        public SurfacePreset(float smoothness, float metallic, float bumpStrength)
        {
            Smoothness = smoothness;
            Metallic = metallic;
            BumpStrength = bumpStrength;
        }

        /// <summary>Writes Smoothness/Metallic/BumpStrength.</summary>
        public void ApplyTo(Material material)
        {
            // A null material is skipped without error, so callers need not check before applying.
            if (material == null) { return; }
            material.SetFloat(SurfaceShaderProperties.s_Smoothness, Smoothness);
            material.SetFloat(SurfaceShaderProperties.s_Metallic, Metallic);
            material.SetFloat(SurfaceShaderProperties.s_BumpStrength, BumpStrength);
        }
    }

    /// <summary>
    /// Q3map material type -> SurfacePreset. Roughness trend by type: concrete/rock
    /// dead-matte, metal smooth + slightly metal, glass near-mirror. Unknown types fall back to s_Default.
    /// </summary>
    public static class SurfacePresetTable
    {
        /// <summary>
        /// Returned for a null, empty or unknown Q3map type, for example "Lava" gives 0.20
        /// smoothness, 0 metallic and 0.6 bump.
        /// </summary>
        public static readonly SurfacePreset s_Default = new SurfacePreset(0.20f, 0.00f, 0.6f);
        public static readonly SurfacePreset s_Weapon = new SurfacePreset(0.55f, 0.45f, 0.3f);
        public static readonly SurfacePreset s_Character = new SurfacePreset(0.25f, 0.00f, 0.25f);
        public static readonly SurfacePreset s_Gore = new SurfacePreset(0.45f, 0.00f, 0.3f);
        /// <summary>
        /// Returned by the two-argument Resolve whenever the texture key contains the roof
        /// fragment, overriding any row the Q3map type would select.
        /// </summary>
        public static readonly SurfacePreset s_Roof = new SurfacePreset(0.18f, 0.10f, 0.9f);
        /// <summary>
        /// Matched as a substring ignoring case, so "wall_ROOF1" and "roofing" both hit it.
        /// </summary>
        const string k_RoofKeyFragment = "roof";

        /// <summary>
        /// With OrdinalIgnoreCase, "glass" and "GLASS" both find the Glass row. Two keys that
        /// differ only in case would make the initializer's Add throw when the class is first used.
        /// </summary>
        static readonly Dictionary<string, SurfacePreset> s_Presets = new Dictionary<string, SurfacePreset>(StringComparer.OrdinalIgnoreCase)
        {
            { "Concrete",      new SurfacePreset(0.15f, 0.00f, 1.0f) },
            { "Rock",          new SurfacePreset(0.12f, 0.00f, 1.2f) },
            { "Plaster",       new SurfacePreset(0.18f, 0.00f, 0.7f) },
            { "Marble",        new SurfacePreset(0.85f, 0.00f, 0.2f) },
            { "Tiles",         new SurfacePreset(0.45f, 0.00f, 0.5f) },
            { "Gravel",        new SurfacePreset(0.10f, 0.00f, 1.2f) },
            { "Dirt",          new SurfacePreset(0.08f, 0.00f, 0.9f) },
            { "Mud",           new SurfacePreset(0.35f, 0.00f, 0.6f) },
            { "Sand",          new SurfacePreset(0.08f, 0.00f, 0.6f) },
            { "Snow",          new SurfacePreset(0.30f, 0.00f, 0.5f) },
            { "LongGrass",     new SurfacePreset(0.12f, 0.00f, 0.6f) },
            { "ShortGrass",    new SurfacePreset(0.12f, 0.00f, 0.6f) },
            { "GreenLeaves",   new SurfacePreset(0.30f, 0.00f, 0.5f) },
            { "DryLeaves",     new SurfacePreset(0.10f, 0.00f, 0.8f) },
            { "SolidWood",     new SurfacePreset(0.32f, 0.00f, 0.8f) },
            { "HollowWood",    new SurfacePreset(0.30f, 0.00f, 0.8f) },
            { "SolidMetal",    new SurfacePreset(0.50f, 0.45f, 0.5f) },
            { "HollowMetal",   new SurfacePreset(0.50f, 0.50f, 0.5f) },
            { "Armor",         new SurfacePreset(0.45f, 0.60f, 0.4f) },
            { "Plastic",       new SurfacePreset(0.50f, 0.00f, 0.3f) },
            { "Rubber",        new SurfacePreset(0.25f, 0.00f, 0.4f) },
            { "Computer",      new SurfacePreset(0.55f, 0.10f, 0.2f) },
            { "Canvas",        new SurfacePreset(0.10f, 0.00f, 0.7f) },
            { "Fabric",        new SurfacePreset(0.08f, 0.00f, 0.6f) },
            { "Carpet",        new SurfacePreset(0.05f, 0.00f, 0.8f) },
            { "Flesh",         new SurfacePreset(0.35f, 0.00f, 0.3f) },
            { "Glass",         new SurfacePreset(0.90f, 0.00f, 0.0f) },
            { "BPGlass",       new SurfacePreset(0.90f, 0.00f, 0.0f) },
            { "ShatterGlass",  new SurfacePreset(0.90f, 0.00f, 0.0f) },
            { "Ice",           new SurfacePreset(0.80f, 0.00f, 0.3f) },
            { "Water",         new SurfacePreset(0.95f, 0.00f, 0.0f) },
        };

        /// <summary>Resolves the preset for a material. textureKey names the texture ("textures/base_wall/wall_roof1"):
        /// roof-named textures get a dedicated preset regardless of their Q3map type.</summary>
        public static SurfacePreset Resolve(string q3mapMaterial, string textureKey)
        {
            // Resolve("SolidMetal", "textures/base_wall/wall_roof1") yields s_Roof rather than the
            // SolidMetal row. A null or empty key skips this check, and the type alone decides.
            if (!string.IsNullOrEmpty(textureKey) && textureKey.IndexOf(k_RoofKeyFragment, StringComparison.OrdinalIgnoreCase) >= 0)
                return s_Roof;
            return Resolve(q3mapMaterial);
        }

        public static SurfacePreset Resolve(string q3mapMaterial)
        {
            // Dictionary.TryGetValue throws on a null key, so null and empty are turned into the
            // default here.
            if (string.IsNullOrEmpty(q3mapMaterial))
                return s_Default;
            // "concrete" finds the Concrete row (0.15, 0, 1.0). Any name absent from the table
            // gets s_Default.
            return s_Presets.TryGetValue(q3mapMaterial, out SurfacePreset preset) ? preset : s_Default;
        }
    }
}
