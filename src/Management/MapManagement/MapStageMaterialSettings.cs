/*
 * Per-stage material values for a map surface: a texture name, source and destination blend modes
 * as Unity BlendMode values, depth write, alpha cutoff, render queue and depth offset. It also
 * holds UV scale, scroll, rotation and turbulence, a Vector4 wave with an int wave function, a
 * tint color, an environment flag and a fog mode. As a struct of public fields, each copy is
 * independent, and unset fields default to zero, false or null.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Management.MapManagement
{
    public struct MapStageMaterialSettings
    {
        public string Texture;
        public BlendMode SrcBlend;
        public BlendMode DstBlend;
        public bool WritesDepth;
        public float AlphaCutoff;
        public int RenderQueue;
        public bool HasDepthOffset;
        public Vector2 UvScale;
        public Vector2 UvScroll;
        public float UvRotate;
        public Vector3 UvTurb;
        public Vector4 Wave;
        public int WaveFunction;
        public Color Color;
        public bool IsEnvironment;
        public int FogMode;
    }
}
