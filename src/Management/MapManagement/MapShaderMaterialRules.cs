/*
 * Static rules that turn a parsed map shader definition and its stages into rendering choices: the
 * kind of surface shader a definition needs, which stages become layers, and the blend, depth,
 * colour, fog, UV animation and render-queue values for one stage's material. No state is kept, so
 * results depend only on the arguments. MapShaderMaterialBuilder calls CollectLayers and
 * BuildStageSettings, and BuildStageSettings draws on ComposeTcMods, StageColor, FogModeFor,
 * WaveFunctionIndex and QueueFor to fill one MapStageMaterialSettings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    public static class MapShaderMaterialRules
    {
        public const int k_MaxLayers = 3;
        private const string k_WaterParm = "water";
        private const int k_OpaqueQueue = (int)RenderQueue.Geometry;
        private const int k_AlphaTestQueue = (int)RenderQueue.AlphaTest;
        private const int k_TransparentQueue = (int)RenderQueue.Transparent;

        /// <summary>
        /// Fog modes chosen per stage from its blend factors and written to the material's _FogMode
        /// property.
        /// </summary>
        private const int k_FogToBlack = 1;
        private const int k_FogToFogColor = 2;
        private const int k_FogToWhite = 3;

        public static MapSurfaceShaderKind ResolveKind(MapShaderDefinition definition)
        {
            // A missing definition falls back to the lit path.
            if (definition == null)
                return MapSurfaceShaderKind.Lit;

            switch (definition.RenderClass)
            {
                case MapRenderClass.Sky:
                case MapRenderClass.NoDraw:
                    return MapSurfaceShaderKind.Hidden;

                case MapRenderClass.Glass:
                    return MapSurfaceShaderKind.Glass;

                case MapRenderClass.Opaque:
                case MapRenderClass.AlphaTest:
                    // Opaque and alpha-tested definitions without a base stage have nothing to
                    // draw and are hidden; of the rest, only fullbright ones skip lighting.
                    if (definition.FindBaseStage() == null)
                        return MapSurfaceShaderKind.Hidden;
                    else
                        return definition.IsFullbright
                            ? MapSurfaceShaderKind.Unlit
                            : MapSurfaceShaderKind.Lit;

                // Every other render class is hidden without a base stage, treated as water when
                // it carries the "water" surface parameter, and drawn unlit otherwise.
                default:
                    if (definition.FindBaseStage() == null)
                        return MapSurfaceShaderKind.Hidden;
                    else
                        return definition.HasSurfaceParm(k_WaterParm)
                            ? MapSurfaceShaderKind.Water
                            : MapSurfaceShaderKind.Unlit;
            }
        }

        public static float GetAlphaCutoff(MapShaderDefinition definition)
        {
            // Only alpha-tested definitions have a cutoff, taken from the first stage with any
            // alphaFunc; stages [none, func with 0.5, func with 0.25] give 0.5.
            if (definition == null || definition.RenderClass != MapRenderClass.AlphaTest || definition.Stages == null)
                return 0f;

            for (int index = 0; index < definition.Stages.Count; index++)
            {
                if (!string.IsNullOrEmpty(definition.Stages[index].AlphaFunc))
                    return definition.Stages[index].AlphaCutoff;
            }

            return 0f;
        }

        public static void CollectLayers(MapShaderDefinition definition, List<MapShaderStage> layers)
        {
            layers.Clear();
            if (definition?.Stages == null)
                return;

            // Only blended stages with role "layer" count, in definition order, and at most three
            // are taken; further qualifying stages are dropped.
            for (int index = 0; index < definition.Stages.Count && layers.Count < 3; index++)
            {
                MapShaderStage stage = definition.Stages[index];
                if (stage.Role == "layer" && stage.IsBlended)
                    layers.Add(stage);
            }
        }

        /// <summary>
        /// Translates a shader stage into material settings. A negative layer index marks the base stage.
        /// </summary>
        public static MapStageMaterialSettings BuildStageSettings(MapShaderDefinition definition, MapShaderStage stage, int layerIndex, bool isOverOpaqueBase)
        {
            // isLayer only drives the depth offset here; QueueFor receives the raw index.
            bool isLayer = layerIndex >= 0;
            var settings = new MapStageMaterialSettings
            {
                Texture = stage.Texture,
                SrcBlend = stage.IsBlended ? stage.SrcBlend : BlendMode.One,
                DstBlend = stage.IsBlended ? stage.DstBlend : BlendMode.Zero,
                WritesDepth = !stage.IsBlended,
                AlphaCutoff = string.IsNullOrEmpty(stage.AlphaFunc) ? 0f : stage.AlphaCutoff,
                HasDepthOffset = isLayer || definition != null && definition.PolygonOffset,
                IsEnvironment = stage.IsEnvironment,
                Color = StageColor(stage),
                FogMode = FogModeFor(stage)
            };

            ComposeTcMods(stage, out settings.UvScale, out settings.UvScroll, out settings.UvRotate, out settings.UvTurb);

            // Without an rgbGen wave the wave becomes a constant base of 1 with zero amplitude,
            // and WaveFunction is left as initialised.
            if (stage.RgbGen == "wave" && stage.RgbWave != null)
            {
                settings.Wave = new Vector4(stage.RgbWave.Base, stage.RgbWave.Amplitude, stage.RgbWave.Phase, stage.RgbWave.Frequency);
                settings.WaveFunction = WaveFunctionIndex(stage.RgbWave.Func);
            }
            else
            {
                settings.Wave = new Vector4(1f, 0f, 0f, 0f);
            }

            // Computed last because it depends on the cutoff chosen above.
            settings.RenderQueue = QueueFor(stage, settings.AlphaCutoff, layerIndex, isOverOpaqueBase);
            return settings;
        }

        /// <summary>
        /// Folds the stage's tcMod list into one scale, scroll, rotation and turbulence set.
        /// </summary>
        public static void ComposeTcMods(MapShaderStage stage, out Vector2 scale, out Vector2 scroll, out float rotate, out Vector3 turb)
        {
            // Identity values, also returned as they are when the stage or its tcMod list is null.
            scale = Vector2.one;
            scroll = Vector2.zero;
            rotate = 0f;
            turb = Vector3.zero;

            if (stage?.TcMods == null)
                return;

            // Mods apply in list order, so order matters: scroll (0.5, 0) then scale (2, 2) gives
            // scroll (1, 0), while scale then scroll leaves scroll (0.5, 0). Entries with too few
            // values and unknown types are ignored.
            for (int index = 0; index < stage.TcMods.Count; index++)
            {
                MapShaderTcMod tcMod = stage.TcMods[index];
                float[] values = tcMod.Values;

                switch (tcMod.Type)
                {
                    case "scale":
                        if (values == null || values.Length < 2)
                            break;
                        var factor = new Vector2(values[0], values[1]);
                        scale = Vector2.Scale(scale, factor);
                        scroll = Vector2.Scale(scroll, factor);
                        // Only the turbulence amplitude follows the horizontal scale factor.
                        turb.x *= values[0];
                        break;

                    case "scroll":
                        if (values == null || values.Length < 2)
                            break;
                        scroll += new Vector2(values[0], values[1]);
                        break;

                    case "rotate":
                        if (values == null || values.Length < 1)
                            break;
                        // A later rotate replaces an earlier one rather than adding to it.
                        rotate = values[0];
                        break;

                    case "turb":
                        if (tcMod.Wave != null)
                            turb = new Vector3(tcMod.Wave.Amplitude, tcMod.Wave.Phase, tcMod.Wave.Frequency);
                        break;
                }
            }
        }

        /// <summary>
        /// A null or unknown name falls to the default case and gives 0; random and noise share
        /// index 6.
        /// </summary>
        public static int WaveFunctionIndex(string function)
        {
            switch (function)
            {
                case "sin":
                    return 1;
                case "square":
                    return 2;
                case "triangle":
                    return 3;
                case "sawtooth":
                    return 4;
                case "inversesawtooth":
                    return 5;
                case "random":
                case "noise":
                    return 6;
                default:
                    return 0;
            }
        }

        private static Color StageColor(MapShaderStage stage)
        {
            Color color = Color.white;
            // RGB changes only for a const rgbGen with at least three values; alpha stays 1 unless
            // alphaGen is const, when the alpha wave's base supplies it.
            if (stage.RgbGen == "const" && stage.RgbConst != null && stage.RgbConst.Length >= 3)
                color = new Color(stage.RgbConst[0], stage.RgbConst[1], stage.RgbConst[2], 1f);

            if (stage.AlphaGen == "const" && stage.AlphaWave != null)
                color.a = stage.AlphaWave.Base;

            return color;
        }

        private static int FogModeFor(MapShaderStage stage)
        {
            // Opaque stages fog toward the fog colour; additive stages (destination One) toward
            // black, so fog fades what they add; alpha-style blends toward the fog colour; any
            // other blend toward white.
            if (!stage.IsBlended)
                return k_FogToFogColor;

            if (stage.DstBlend == BlendMode.One)
                return k_FogToBlack;

            if (stage.SrcBlend == BlendMode.SrcAlpha || stage.DstBlend == BlendMode.OneMinusSrcAlpha)
                return k_FogToFogColor;

            return k_FogToWhite;
        }

        private static int QueueFor(MapShaderStage stage, float alphaCutoff, int layerIndex, bool isOverOpaqueBase)
        {
            // A base stage goes to the transparent queue when blended, otherwise to alpha test
            // when it has a cutoff, else to the geometry queue.
            if (layerIndex < 0)
            {
                if (stage.IsBlended)
                    return k_TransparentQueue;

                return alphaCutoff > 0f ? k_AlphaTestQueue : k_OpaqueQueue;
            }

            // Layers sit just above their base's queue, one step per index: over an opaque base
            // layer 0 gets 2451 and layer 2 gets 2453; otherwise layer 0 gets 3001.
            return (isOverOpaqueBase ? k_AlphaTestQueue : k_TransparentQueue) + 1 + layerIndex;
        }
    }
}
