// Stand-in for UnityEngine.Material, Shader and the UnityEngine.Rendering members the code reads (Unity engine): a
// material keeps what is set on it by property name (colours, floats, vectors, textures and their scale and offset,
// keywords); a shader is known by name with the properties it declares (Unity's built-in shaders, URP's and glTFast's;
// of the project's own shaders, which are not shipped, only the video overlay's chroma key), and nothing is drawn. The render pipeline is the built-in one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string> declared = new Dictionary<string, string>
        {
            ["Standard"] = "_Color:Color _MainTex:Texture _Cutoff:Range _Glossiness:Range _Metallic:Range _MetallicGlossMap:Texture " +
                "_BumpMap:Texture _OcclusionMap:Texture _EmissionColor:Color _EmissionMap:Texture",
            ["Unlit/Texture"] = "_MainTex:Texture",
            ["Unlit/Color"] = "_Color:Color",
            ["Sprites/Default"] = "_MainTex:Texture _Color:Color",
            ["UI/Default"] = "_MainTex:Texture _Color:Color",
            ["Universal Render Pipeline/Lit"] = "_BaseMap:Texture _BaseColor:Color _Cutoff:Range _Smoothness:Range _Metallic:Range " +
                "_MetallicGlossMap:Texture _BumpMap:Texture _OcclusionMap:Texture _EmissionColor:Color _EmissionMap:Texture _Cull:Float",
            ["Universal Render Pipeline/Unlit"] = "_BaseMap:Texture _BaseColor:Color _Cutoff:Range _Cull:Float",
            ["glTF/Unlit"] = "baseColorFactor:Color baseColorTexture:Texture baseColorTexture_Rotation:Vector " +
                "baseColorTexture_texCoord:Float alphaCutoff:Range _CullMode:Float",
            ["Hidden/AITuber/ChromaKeyFromCorner"] = "_MainTex:Texture _KeyTolerance:Range _KeySoftness:Range _SpillSuppression:Range _UseChromaKey:Float",
        };

        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        private static readonly List<string> propertyNames = new List<string>();

        private readonly (string name, ShaderPropertyType type)[] properties;

        private Shader(string name, string declaration)
        {
            this.name = name;
            properties = declaration.Split(' ')
                .Select(p => p.Split(':'))
                .Select(p => (p[0], Enum.Parse<ShaderPropertyType>(p[1])))
                .ToArray();
        }

        /// <summary>The shader of that name, or null when the project has none.</summary>
        public static Shader Find(string name)
        {
            if (name == null || !declared.TryGetValue(name, out var declaration)) return null;
            if (!found.TryGetValue(name, out var shader)) found[name] = shader = new Shader(name, declaration);
            return shader;
        }

        public static int PropertyToID(string name)
        {
            var id = propertyNames.IndexOf(name);
            if (id >= 0) return id;
            propertyNames.Add(name);
            return propertyNames.Count - 1;
        }

        internal static string NameOfID(int id) => propertyNames[id];

        /// <summary>
        /// Always true here; Unity reports false when the shader cannot run on the current graphics
        /// device.
        /// </summary>
        public bool isSupported => true;

        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;

        internal bool Declares(string propertyName) => properties.Any(p => p.name == propertyName);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        /// <summary>A renderer's default material (the Standard shader).</summary>
        internal Material() : this(Shader.Find("Standard")) { }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>
        /// Read-only in this stub; Unity's Material.shader can also be set.
        /// </summary>
        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        /// <summary>
        /// Always the _Color property here, even for URP shaders; Unity reads the shader's main
        /// colour property, which is _BaseColor on URP's Lit and Unlit.
        /// </summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>The shader's main texture: URP's _BaseMap where the shader has one, else _MainTex.</summary>
        public Texture mainTexture
        {
            get => GetTexture(MainTextureName);
            set => SetTexture(MainTextureName, value);
        }

        public Vector2 mainTextureScale
        {
            get => GetTextureScale(MainTextureName);
            set => SetTextureScale(MainTextureName, value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset(MainTextureName);
            set => SetTextureOffset(MainTextureName, value);
        }

        private string MainTextureName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";

        /// <summary>Whether the material's shader declares that property.</summary>
        public bool HasProperty(string name) => shader != null && shader.Declares(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOfID(nameID));

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOfID(nameID), value);
        /// <summary>
        /// An unset colour reads as white, and a value stored as another type counts as unset;
        /// Unity returns the shader's default value and logs an error when the shader lacks the
        /// property.
        /// </summary>
        public Color GetColor(string name) => Get(name, Color.white);

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOfID(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);

        public void SetVector(string name, Vector4 value) => values[name] = value;
        public Vector4 GetVector(string name) => Get(name, default(Vector4));

        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;

        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOfID(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);

        /// <summary>
        /// Scale and offset are kept under keys of their own, so GetVector of the name plus _ST
        /// does not see them; Unity keeps both in that one vector, with scale in xy and offset in
        /// zw.
        /// </summary>
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        /// <summary>Overrides a tag of the shader (such as RenderType), which only steers drawing: nothing to keep.</summary>
        public void SetOverrideTag(string tag, string val) { }

        private T Get<T>(string name, T unset) => values.TryGetValue(name, out var value) && value is T typed ? typed : unset;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum CullMode { Off = 0 }

    public enum RenderQueue { Transparent = 3000 }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>The built-in render pipeline: no pipeline asset.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}
