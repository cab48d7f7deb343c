// Stand-in for the Unity engine (CoreModule: UnityEngine.Material, MaterialPropertyBlock): real, properties held by name; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private static readonly int s_Color = Shader.PropertyToID("_Color");
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        private readonly PropertySheet m_Properties = new PropertySheet();
        private readonly Dictionary<int, Vector2> m_TextureOffsets = new Dictionary<int, Vector2>();
        private readonly List<string> m_Keywords = new List<string>();
        private int m_RenderQueue = -1;

        private Material()
        {
        }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            // A queue left at -1 reads as 2000 whatever the shader is, while Unity then gives the
            // shader's own queue.
            get => m_RenderQueue < 0 ? 2000 : m_RenderQueue;
            set => m_RenderQueue = value;
        }

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set
            {
                m_Keywords.Clear();
                if (value != null) m_Keywords.AddRange(value);
            }
        }

        public Color color
        {
            get => GetColor(s_Color);
            set => SetColor(s_Color, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(s_MainTex);
            set => SetTexture(s_MainTex, value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset(s_MainTex);
            set => SetTextureOffset(s_MainTex, value);
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Properties.CopyFrom(mat.m_Properties);
            m_TextureOffsets.Clear();
            foreach (KeyValuePair<int, Vector2> pair in mat.m_TextureOffsets) m_TextureOffsets[pair.Key] = pair.Value;
            m_Keywords.Clear();
            m_Keywords.AddRange(mat.m_Keywords);
            m_RenderQueue = mat.m_RenderQueue;
        }

        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => m_Properties.Get(nameID, default(Color));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID) => m_Properties.Get(nameID, 0f);

        // Unity stores integers as floats.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetInt(int nameID, int value) => SetFloat(nameID, value);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);

        public void SetMatrix(string name, Matrix4x4 value) => SetMatrix(Shader.PropertyToID(name), value);

        public void SetMatrix(int nameID, Matrix4x4 value) => m_Properties.Set(nameID, value);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Texture GetTexture(int nameID) => m_Properties.Get<Texture>(nameID, null);

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);

        public void SetTextureOffset(int nameID, Vector2 value) => m_TextureOffsets[nameID] = value;

        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));

        public Vector2 GetTextureOffset(int nameID) => m_TextureOffsets.TryGetValue(nameID, out Vector2 v) ? v : Vector2.zero;
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly PropertySheet m_Properties = new PropertySheet();

        // Stand-in only: the renderer copies blocks in and out, as the engine does.
        internal void CopyFrom(MaterialPropertyBlock other) => m_Properties.CopyFrom(other.m_Properties);

        public void Clear() => m_Properties.Clear();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => m_Properties.Set(nameID, value);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => m_Properties.Get(nameID, default(Color));

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => m_Properties.Set(nameID, value);

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID) => m_Properties.Get(nameID, 0f);

        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetInt(int nameID, int value) => SetFloat(nameID, value);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => m_Properties.Set(nameID, value);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => m_Properties.Set(nameID, value);
    }
}
