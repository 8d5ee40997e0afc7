/*
 * Json.NET-mapped data classes describe map shaders: a file keyed by shader name and by map name,
 * shader definitions with their rendering stages, waves, texture-coordinate mods, deforms, sky,
 * sun and fog, plus surface sprite settings. After deserializing, a caller must run Initialize on
 * each MapShaderDefinition. That call resolves RenderClass from RenderClassName, then runs
 * Initialize on every stage to turn its blend names into Unity BlendMode values. Until then,
 * RenderClass, SrcBlend, DstBlend and IsBlended hold only their field defaults. Properties missing
 * from the JSON leave fields at their C# defaults or initializers, so lists and nested objects may
 * be null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    /// <summary>
    /// Root of the JSON document; either dictionary is null when its property is absent.
    /// </summary>
    [Serializable]
    public class MapShaderFile
    {
        [JsonProperty("shaders")] [SerializeField]
        public Dictionary<string, MapShaderDefinition> Shaders;

        [JsonProperty("maps")] [SerializeField]
        public Dictionary<string, MapShaderMap> Maps;
    }

    [Serializable]
    public class MapShaderMap
    {
        [JsonProperty("sky")] public string Sky;

        [JsonProperty("shaders")] public List<string> Shaders;

        [JsonProperty("surfaceShaders")] public int[] SurfaceShaders;
    }

    [Serializable]
    public class MapShaderDefinition
    {
        [JsonProperty("renderClass")] public string RenderClassName;
        [JsonProperty("fullbright")] public bool IsFullbright;

        [JsonProperty("texture")] public string Texture;
        [JsonProperty("editorImage")] public string EditorImage;

        [JsonProperty("twoSided")] public bool TwoSided;
        [JsonProperty("backSided")] public bool BackSided;

        [JsonProperty("surfaceParms")] public List<string> SurfaceParms;

        [JsonProperty("noLightmap")] public bool NoLightmap;
        [JsonProperty("polygonOffset")] public bool PolygonOffset;

        [JsonProperty("sort")] public string Sort;
        [JsonProperty("surfaceLight")] public float SurfaceLight;
        [JsonProperty("lightImage")] public string LightImage;
        [JsonProperty("transparency")] public float Transparency;

        [JsonProperty("deforms")] public List<MapShaderDeform> Deforms;

        [JsonProperty("sky")] public MapShaderSky Sky;

        [JsonProperty("sun")] public MapShaderSun Sun;

        [JsonProperty("fog")] public MapShaderFog Fog;

        [JsonProperty("surfaceSprites")] public bool HasSurfaceSprites;

        [JsonProperty("stages")] public List<MapShaderStage> Stages;

        /// <summary>
        /// Set only by Initialize; the JSON never fills it, so before that call it holds the enum's
        /// zero value.
        /// </summary>
        [JsonIgnore] public MapRenderClass RenderClass;

        /// <summary>
        /// Returns the first stage whose Role is exactly "base" under case-sensitive comparison, or
        /// null when Stages is null or no stage has that role.
        /// </summary>
        public MapShaderStage FindBaseStage()
        {
            if (Stages == null) return null;
            for (var i = 0; i < Stages.Count; i++)
                if (Stages[i].Role == "base")
                    return Stages[i];

            return null;
        }

        /// <summary>
        /// Matching ignores case, so "Sky" and "sky" both match; a null SurfaceParms list means the
        /// shader has no parameters.
        /// </summary>
        public bool HasSurfaceParm(string parm)
        {
            if (SurfaceParms == null) return false;
            for (var i = 0; i < SurfaceParms.Count; i++)
                if (string.Equals(SurfaceParms[i], parm, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        public void Initialize()
        {
            // Parsing ignores case; a null, empty or unrecognized RenderClassName falls back to
            // Opaque rather than keeping the value TryParse leaves on failure.
            if (!Enum.TryParse(RenderClassName, true, out RenderClass))
                RenderClass = MapRenderClass.Opaque;

            // Stages are resolved only after the render class, and a null list simply ends
            // initialization.
            if (Stages == null) return;
            for (var i = 0; i < Stages.Count; i++)
                Stages[i].Initialize();
        }
    }

    [Serializable]
    public class MapShaderStage
    {
        /// <summary>
        /// Expected Role values; FindBaseStage compares against the same "base" text, while Role
        /// itself is any string from the JSON.
        /// </summary>
        public const string k_RoleBase = "base";
        public const string k_RoleLayer = "layer";

        [JsonProperty("role")] public string Role;

        [JsonProperty("lightmap")] public bool IsLightmap;
        [JsonProperty("white")] public bool IsWhite;

        [JsonProperty("texture")] public string Texture;
        [JsonProperty("frames")] public List<string> Frames;

        [JsonProperty("frequency")] public float Frequency;

        [JsonProperty("oneShot")] public bool IsOneShot;
        [JsonProperty("clamp")] public bool IsClamped;

        [JsonProperty("srcBlend")] public string SrcBlendName;
        [JsonProperty("dstBlend")] public string DstBlendName;

        [JsonProperty("alphaFunc")] public string AlphaFunc;
        [JsonProperty("alphaCutoff")] public float AlphaCutoff;

        [JsonProperty("environment")] public bool IsEnvironment;
        [JsonProperty("detail")] public bool IsDetail;
        [JsonProperty("depthWrite")] public bool WritesDepth;

        [JsonProperty("rgbGen")] public string RgbGen;
        [JsonProperty("rgbWave")] public MapShaderWave RgbWave;
        [JsonProperty("rgbConst")] public float[] RgbConst;

        [JsonProperty("alphaGen")] public string AlphaGen;
        [JsonProperty("alphaWave")] public MapShaderWave AlphaWave;

        [JsonProperty("tcMods")] public List<MapShaderTcMod> TcMods;

        /// <summary>
        /// One for source and Zero for destination make the stage output replace the framebuffer
        /// color; Initialize rewrites both fields, so these defaults matter only before it runs.
        /// </summary>
        [JsonIgnore] public BlendMode SrcBlend = BlendMode.One;
        [JsonIgnore] public BlendMode DstBlend;
        [JsonIgnore] public bool IsBlended;

        /// <summary>
        /// True only for a stage that samples a texture: a lightmap or white stage never counts,
        /// even when Texture is set.
        /// </summary>
        [JsonIgnore] public bool HasImage => !IsLightmap && !IsWhite && !string.IsNullOrEmpty(Texture);

        public void Initialize()
        {
            // Evaluation short-circuits left to right, and both names must parse, ignoring case,
            // for the stage to count as blended. For example, srcBlend "SrcAlpha" with dstBlend
            // "OneMinusSrcAlpha" yields those two modes. A missing or unknown dstBlend makes
            // IsBlended false even though the first parse already overwrote SrcBlend.
            IsBlended = !string.IsNullOrEmpty(SrcBlendName) &&
                        Enum.TryParse(SrcBlendName, true, out SrcBlend) &&
                        Enum.TryParse(DstBlendName, true, out DstBlend);

            // A failed or skipped parse may leave partial values in SrcBlend or DstBlend, so both
            // are reset to the One and Zero pairing here.
            if (IsBlended) return;
            SrcBlend = BlendMode.One;
            DstBlend = BlendMode.Zero;
        }
    }

    [Serializable]
    public class MapShaderWave
    {
        [JsonProperty("func")] public string Func;
        [JsonProperty("base")] public float Base;
        [JsonProperty("amplitude")] public float Amplitude;
        [JsonProperty("phase")] public float Phase;
        [JsonProperty("frequency")] public float Frequency;
    }

    [Serializable]
    public class MapShaderTcMod
    {
        [JsonProperty("type")] public string Type;
        [JsonProperty("wave")] public MapShaderWave Wave;
        [JsonProperty("values")] public float[] Values;
    }

    [Serializable]
    public class MapShaderDeform
    {
        [JsonProperty("type")] public string Type;
        [JsonProperty("spread")] public float Spread;
        [JsonProperty("wave")] public MapShaderWave Wave;
        [JsonProperty("values")] public float[] Values;
    }

    [Serializable]
    public class MapShaderSky
    {
        [JsonProperty("farBox")] public string FarBox;
        [JsonProperty("nearBox")] public string NearBox;
        /// <summary>
        /// The initializer survives deserialization when cloudHeight is absent, because Json.NET
        /// assigns only the properties present in the JSON.
        /// </summary>
        [JsonProperty("cloudHeight")] public float CloudHeight = 512;
    }

    [Serializable]
    public class MapShaderSun
    {
        [JsonProperty("color")] public float[] Color;
        [JsonProperty("intensity")] public float Intensity;
        [JsonProperty("degrees")] public float Degrees;
        [JsonProperty("elevation")] public float Elevation;
    }

    [Serializable]
    public class MapShaderFog
    {
        [JsonProperty("color")] public float[] Color;
        [JsonProperty("distance")] public float Distance;
    }

    public class SurfaceSpriteDefinition
    {
        [JsonProperty("texture")] public string Texture;
        [JsonProperty("type")] public string Type;

        [JsonProperty("width")] public float Width;
        [JsonProperty("height")] public float Height;

        [JsonProperty("density")] public float Density;
        [JsonProperty("fadedist")] public float FadeDist;
        [JsonProperty("fademax")] public float FadeMax;
        /// <summary>
        /// Defaults to 1 when fadescale is missing, unlike the other numeric fields here, which
        /// default to 0.
        /// </summary>
        [JsonProperty("fadescale")] public float FadeScale = 1;

        [JsonProperty("variance")] public List<float> Variance;
        [JsonProperty("wind")] public float Wind;
        [JsonProperty("windidle")] public float WindIdle;

        [JsonProperty("hangdown")] public bool HangDown;
        [JsonProperty("faceup")] public bool FaceUp;
    }
}
