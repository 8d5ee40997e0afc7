/*
 * Holds a shader as prepared for effect rendering: a name and its passes. Each pass keeps its map
 * stage, frame materials and batches, depth-hack counterparts, frame frequency, one-shot flag, and
 * color, alpha and texture-modification settings.
 */
using Synotia.JediArena.Runtime.Management.MapManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace Synotia.JediArena.Runtime.Game.Effects
{
    internal sealed class FxShaderPass
    {
        public MapShaderStage Stage;
        public Material[] Frames;
        public FxBatch[] Batches;
        public Material[] DepthHackFrames;
        public FxBatch[] DepthHackBatches;
        public float Frequency;
        public bool IsOneShot;
        public FxColorGen ColorGen;
        public FxAlphaGen AlphaGen;
        public Color32 ConstColor;
        public bool HasTcMods;
    }

    internal sealed class FxShader
    {
        public string Name;
        public FxShaderPass[] Passes;
    }
}
