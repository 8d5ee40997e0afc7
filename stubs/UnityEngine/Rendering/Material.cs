// Stand-in for the Unity engine: shaders, materials and property blocks as plain holders of their properties.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        /// <summary>The one shader object of that name (any name, as the shaders are not here to list).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            lock (s_Shaders)
            {
                // Unlike Unity, which returns null for a shader name it cannot find, every
                // non-empty name gets a shader here, so a misspelt name raises no null.
                if (!s_Shaders.TryGetValue(name, out var shader) || shader == null)
                    s_Shaders[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                    s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>Properties by id, as set; shared by materials and property blocks.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal T Get<T>(int id) => m_Values.TryGetValue(id, out var v) && v is T t ? t : default;

        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
        public Color GetColor(int nameID) => Get<Color>(nameID);
        public Vector4 GetVector(int nameID) => Get<Vector4>(nameID);
    }

    public class Material : Object
    {
        static readonly int s_BaseMap = Shader.PropertyToID("_BaseMap"), s_MainTex = Shader.PropertyToID("_MainTex");
        readonly MaterialPropertyBlock m_Properties = new MaterialPropertyBlock();
        readonly Dictionary<int, Vector2> m_TextureScales = new Dictionary<int, Vector2>();
        readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        /// <summary>The queue set, else the geometry queue (no shader here gives its own).</summary>
        public int renderQueue { get; set; } = (int)Rendering.RenderQueue.Geometry;

        public Texture mainTexture
        {
            get => GetTexture(s_BaseMap) ?? GetTexture(s_MainTex);
            // The setter writes _BaseMap only when that property already has a value, else
            // _MainTex; Unity instead picks the property the shader marks as its main texture.
            set => SetTexture(m_Properties.m_Values.ContainsKey(s_BaseMap) ? s_BaseMap : s_MainTex, value);
        }

        public void SetFloat(int nameID, float value) => m_Properties.m_Values[nameID] = value;
        public float GetFloat(int nameID) => m_Properties.Get<float>(nameID);
        public void SetColor(int nameID, Color value) => m_Properties.SetColor(nameID, value);
        public Color GetColor(int nameID) => m_Properties.GetColor(nameID);
        public void SetVector(int nameID, Vector4 value) => m_Properties.SetVector(nameID, value);
        public Vector4 GetVector(int nameID) => m_Properties.GetVector(nameID);
        public void SetTexture(int nameID, Texture value) => m_Properties.m_Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Properties.Get<Texture>(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTextureScale(int nameID, Vector2 value) => m_TextureScales[nameID] = value;
        public Vector2 GetTextureScale(int nameID) => m_TextureScales.TryGetValue(nameID, out var s) ? s : Vector2.one;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }
}
