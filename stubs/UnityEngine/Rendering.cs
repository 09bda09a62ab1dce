// Stand-in for the Unity engine: renderers, mesh filters and colliders, the camera, materials, shaders and
// textures. Nothing is drawn: each of these stores what the mod sets and returns it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>The main camera; null unless the driving program sets one.</summary>
        public static Camera main { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public Material sharedMaterial
        {
            get { return materials.Length > 0 ? materials[0] : null; }
            set { materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>Every name is found: the same Shader object for the same name.</summary>
        public static Shader Find(string name)
        {
            string key = name ?? "";
            Shader shader;
            if (!Found.TryGetValue(key, out shader))
            {
                shader = new Shader();
                shader.name = key;
                Found[key] = shader;
            }
            return shader;
        }
    }

    /// <summary>
    /// Stores the shader, colour, main texture, render queue, named properties and keywords. The colour is the
    /// "_Color" property and the main texture the "_MainTex" property, as in the engine.
    /// </summary>
    public class Material : Object
    {
        /// <summary>Properties the "Standard" shader has (those the mod looks for, plus colour and main texture).</summary>
        private static readonly HashSet<string> StandardProperties = new HashSet<string>
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap",
            "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite",
        };

        private readonly Shader shaderValue;
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            shaderValue = shader;
            renderQueue = (int)Rendering.RenderQueue.Geometry;
        }

        /// <summary>A copy of source: shader, name, render queue, properties and keywords.</summary>
        public Material(Material source)
        {
            shaderValue = source.shaderValue;
            name = source.name;
            renderQueue = source.renderQueue;
            floats = new Dictionary<string, float>(source.floats);
            colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get { return shaderValue; } }

        /// <summary>The "_Color" property; white until set.</summary>
        public Color color
        {
            get
            {
                Color c;
                return colors.TryGetValue("_Color", out c) ? c : Color.white;
            }
            set { colors["_Color"] = value; }
        }

        /// <summary>The "_MainTex" property.</summary>
        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { textures["_MainTex"] = value; }
        }

        public int renderQueue { get; set; }

        /// <summary>True for a property that was set on this material, or one the "Standard" shader has.</summary>
        public bool HasProperty(string name)
        {
            if (floats.ContainsKey(name) || colors.ContainsKey(name) || textures.ContainsKey(name)) return true;
            return (object)shaderValue != null && shaderValue.name == "Standard" && StandardProperties.Contains(name);
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        /// <summary>Stored as a float, as the engine does.</summary>
        public void SetInt(string name, int value)
        {
            floats[name] = value;
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        /// <summary>The value set for name, or 0.</summary>
        public float GetFloat(string name)
        {
            float f;
            return floats.TryGetValue(name, out f) ? f : 0f;
        }

        /// <summary>The colour set for name ("_Color" is white until set), or clear.</summary>
        public Color GetColor(string name)
        {
            if (name == "_Color") return color;
            Color c;
            return colors.TryGetValue(name, out c) ? c : Color.clear;
        }

        /// <summary>The texture set for name, or null.</summary>
        public Texture GetTexture(string name)
        {
            Texture t;
            return textures.TryGetValue(name, out t) ? t : null;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }
    }

    public class Texture : Object
    {
        protected Texture()
        {
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public int anisoLevel { get; set; } = 1;

        internal void SetSize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
        }
    }

    /// <summary>Keeps its size and sampling settings; the pixel data is not kept (nothing reads it back).</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            SetSize(width, height);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            SetSize(width, height);
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void SetPixels(Color[] colors)
        {
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum RenderQueue
    {
        Geometry = 2000,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }
}
