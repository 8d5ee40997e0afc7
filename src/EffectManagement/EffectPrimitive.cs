using System.Collections.Generic;

namespace Synotia.JediArena.Runtime.EffectManagement
{
    /// <summary>
    /// One primitive of an effect definition, as FxPrimitiveTemplate.FromDefinition reads it. A
    /// range is one value or a min and a max; a vector range is three values or a min vector then
    /// a max vector. Flags are the names FxFlags knows. A missing range is 0, except Count, the
    /// colours and AlphaStart/AlphaEnd, which are 1.
    /// </summary>
    public class EffectPrimitive
    {
        /// <summary>An FxPrimitiveType name ("Particle", "Line", ...); anything else is skipped.</summary>
        public string Type;
        public List<string> Flags;
        public List<string> SpawnFlags;
        public List<string> AlphaFlags;
        public List<string> RgbFlags;
        public List<string> SizeFlags;
        public List<string> LengthFlags;
        public List<string> Size2Flags;

        /// <summary>Distance from the view beyond which the primitive is not spawned; 0 never culls.</summary>
        public float Cull;
        public float[] Min;
        public float[] Max;

        public float[] Count;
        public float[] Delay;
        public float[] Life;
        public float[] Origin;
        public float[] Origin2;
        public float[] Radius;
        public float[] Height;
        public float[] Velocity;
        public float[] Acceleration;
        public float[] Gravity;
        public float[] Wind;
        public float[] RgbStart;
        public float[] RgbEnd;
        public float[] RgbParm;
        public float[] AlphaStart;
        public float[] AlphaEnd;
        public float[] AlphaParm;
        public float[] SizeStart;
        public float[] SizeEnd;
        public float[] SizeParm;
        public float[] Size2Start;
        public float[] Size2End;
        public float[] Size2Parm;
        public float[] LengthStart;
        public float[] LengthEnd;
        public float[] LengthParm;
        public float[] Rotation;
        public float[] RotationDelta;
        /// <summary>Bounce for moving primitives, chaos for electricity, intensity for a camera shake.</summary>
        public float[] Elasticity;
        public float[] Angles;
        public float[] AngleDelta;
        public float[] Density;
        public float[] Variance;

        public List<string> Shaders;
        public List<string> Models;
        public List<string> Sounds;
        public List<string> ImpactFx;
        public List<string> DeathFx;
        public List<string> EmitFx;
        public List<string> PlayFx;
    }
}
