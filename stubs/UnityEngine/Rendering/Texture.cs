// Stand-in for the Unity engine: textures as plain holders of their size and pixels; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }

        /// <summary>Stand-in: the limits last given to <see cref="SetGlobalAnisotropicFilteringLimits"/>.</summary>
        public static (int forcedMin, int globalMax) anisotropicFilteringLimits { get; private set; } = (-1, -1);

        /// <summary>
        /// Only records the limits here; Unity applies them to the anisotropic filtering of
        /// textures.
        /// </summary>
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) => anisotropicFilteringLimits = (forcedMin, globalMax);
    }

    public class Texture2D : Texture
    {
        static Texture2D s_Black;
        readonly Color32[] m_Pixels;

        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        /// <summary>A small texture whose pixels are all zero.</summary>
        public static Texture2D blackTexture => s_Black ??= new Texture2D(4, 4) { name = "black" };

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Pixels.Length)
                throw new ArgumentException($"Texture {width}x{height} needs {m_Pixels.Length} pixels, got {colors.Length}.");
            colors.CopyTo(m_Pixels, 0);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// The format, like the depth, is dropped: only the size is kept.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }

        public void Release() { }
    }
}
