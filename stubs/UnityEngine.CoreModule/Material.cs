// Stand-in for UnityEngine.Material, Shader, MaterialGlobalIlluminationFlags and
// UnityEngine.Rendering.ShaderPropertyType. A material keeps its shader, property values
// (floats, colours/vectors, textures with scale and offset), keywords and render queue; a shader
// knows the properties (type and default) of the shaders the game has, found by Shader.Find.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5
    }
}

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        EmissiveIsBlack = 4
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// The shaders known here: name, render queue, then the properties as "name:Type=default".
        /// The game's armor and body shaders carry the properties the mod reads and sets; the others
        /// are Unity's built-ins that the mod may look for.
        /// </summary>
        private static readonly string[][] Known =
        {
            new[] { "Standard", "2000", "_Color:Color=1,1,1,1 _MainTex:Texture _Cutoff:Range=0.5 _Glossiness:Range=0.5 _GlossMapScale:Range=1 _Metallic:Range=0 _MetallicGlossMap:Texture _BumpScale:Float=1 _BumpMap:Texture _OcclusionStrength:Range=1 _OcclusionMap:Texture _EmissionColor:Color=0,0,0,1 _EmissionMap:Texture _Mode:Float=0 _SrcBlend:Float=1 _DstBlend:Float=0 _ZWrite:Float=1" },
            new[] { "Custom/Creature", "2000", "_Color:Color=1,1,1,1 _MainTex:Texture _Cutoff:Range=0.5 _BumpMap:Texture _BumpScale:Float=1 _MetallicGlossMap:Texture _UseGlossmap:Float=0 _Metallic:Range=0 _Glossiness:Range=0.5 _MetalGloss:Range=0.5 _EmissionMap:Texture _EmissionColor:Color=0,0,0,1 _StyleTex:Texture _Cull:Float=2" },
            new[] { "Custom/Player", "2000", "_Color:Color=1,1,1,1 _MainTex:Texture _Cutoff:Range=0.5 _BumpMap:Texture _BumpScale:Float=1 _MetallicGlossMap:Texture _UseGlossmap:Float=0 _Metallic:Range=0 _Glossiness:Range=0.5 _MetalGloss:Range=0.5 _EmissionMap:Texture _EmissionColor:Color=0,0,0,1 _StyleTex:Texture _Cull:Float=2" },
            new[] { "Sprites/Default", "3000", "_MainTex:Texture _Color:Color=1,1,1,1" },
            new[] { "UI/Default", "3000", "_MainTex:Texture _Color:Color=1,1,1,1" },
            new[] { "Unlit/Color", "2000", "_Color:Color=1,1,1,1" },
            new[] { "Hidden/Internal-Colored", "2000", "_Color:Color=1,1,1,1 _SrcBlend:Float=5 _DstBlend:Float=10 _ZWrite:Float=1 _ZTest:Float=4 _Cull:Float=2 _ZBias:Float=0" },
        };

        private static Dictionary<string, Shader> s_Shaders;

        private string[] m_Names;
        private ShaderPropertyType[] m_Types;
        private Vector4[] m_Defaults;

        private Shader()
        {
        }

        /// <summary>
        /// This stub always gives true, while Unity reports whether the shader can run on the
        /// current graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue { get; private set; }

        /// <summary>The shader of that name, the same object each time, or null when the game has none.</summary>
        public static Shader Find(string name)
        {
            if (s_Shaders == null)
            {
                s_Shaders = new Dictionary<string, Shader>();
                foreach (string[] k in Known) s_Shaders[k[0]] = Build(k[0], int.Parse(k[1], CultureInfo.InvariantCulture), k[2]);
            }
            return name != null && s_Shaders.TryGetValue(name, out Shader s) ? s : null;
        }

        private static Shader Build(string name, int queue, string props)
        {
            var names = new List<string>();
            var types = new List<ShaderPropertyType>();
            var defaults = new List<Vector4>();
            foreach (string p in props.Split(' '))
            {
                string[] nameRest = p.Split(':');
                string[] typeDef = nameRest[1].Split('=');
                names.Add(nameRest[0]);
                types.Add((ShaderPropertyType)Enum.Parse(typeof(ShaderPropertyType), typeDef[0]));
                var d = new Vector4();
                if (typeDef.Length > 1)
                {
                    string[] f = typeDef[1].Split(',');
                    for (int i = 0; i < f.Length; i++) d[i] = float.Parse(f[i], CultureInfo.InvariantCulture);
                }
                defaults.Add(d);
            }
            return new Shader { name = name, renderQueue = queue, m_Names = names.ToArray(), m_Types = types.ToArray(), m_Defaults = defaults.ToArray() };
        }

        public int GetPropertyCount() => m_Names.Length;
        public string GetPropertyName(int propertyIndex) => m_Names[Check(propertyIndex)];
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Types[Check(propertyIndex)];

        private int Check(int i)
        {
            if (i < 0 || i >= m_Names.Length) throw new ArgumentOutOfRangeException("propertyIndex", "Property index is out of bounds.");
            return i;
        }

        internal bool Has(string property) => Array.IndexOf(m_Names, property) >= 0;

        internal bool TryDefault(string property, out Vector4 value)
        {
            int i = Array.IndexOf(m_Names, property);
            value = i >= 0 ? m_Defaults[i] : default(Vector4);
            return i >= 0;
        }
    }

    public class Material : Object
    {
        private Shader m_Shader;
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        /// <summary>Scale (xy) and offset (zw) of each texture property that was given one.</summary>
        private Dictionary<string, Vector4> m_TextureST = new Dictionary<string, Vector4>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;
        /// <summary>The renderer whose .materials copy this is (Unity makes that copy once per renderer).</summary>
        internal Renderer m_InstanceOwner;

        /// <summary>For Object.Instantiate, which fills in every field.</summary>
        private Material()
        {
        }

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = "";
        }

        /// <summary>A copy of source: shader, name, values, keywords and queue.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            m_RenderQueue = source.m_RenderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        /// <summary>Changing the shader keeps the values set so far, as Unity does for properties of the same name.</summary>
        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : (m_Shader != null ? m_Shader.renderQueue : 2000);
            set => m_RenderQueue = value;
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => m_Shader != null && m_Shader.Has(name);

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetInt(string name, int value) => m_Floats[name] = value;
        public void SetColor(string name, Color value) => m_Vectors[name] = value;

        public void SetTexture(string name, Texture value) => m_Textures[name] = value;

        public float GetFloat(string name)
        {
            if (m_Floats.TryGetValue(name, out float f)) return f;
            return m_Shader != null && m_Shader.TryDefault(name, out Vector4 d) ? d.x : 0f;
        }

        public Color GetColor(string name)
        {
            if (m_Vectors.TryGetValue(name, out Vector4 v)) return v;
            return m_Shader != null && m_Shader.TryDefault(name, out Vector4 d) ? d : default(Vector4);
        }

        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = TextureST(name);
            m_TextureST[name] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = TextureST(name);
            m_TextureST[name] = new Vector4(st.x, st.y, value.x, value.y);
        }

        private Vector4 TextureST(string name) => m_TextureST.TryGetValue(name, out Vector4 st) ? st : new Vector4(1f, 1f, 0f, 0f);

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        /// <summary>Takes every value and keyword of mat (the shader stays).</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            m_Floats = new Dictionary<string, float>(mat.m_Floats);
            m_Vectors = new Dictionary<string, Vector4>(mat.m_Vectors);
            m_Textures = new Dictionary<string, Texture>(mat.m_Textures);
            m_TextureST = new Dictionary<string, Vector4>(mat.m_TextureST);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
        }
    }
}
