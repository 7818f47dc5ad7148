// Stand-in for the Unity engine: Shader (built-in and host-registered shaders with their properties) and Material (keeps its property values).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly string[] Common = { "_Color", "_MainTex" };

        internal readonly HashSet<string> m_Properties = new HashSet<string>(StringComparer.Ordinal);

        static Shader()
        {
            EngineHost.Resetting += () => { s_Shaders.Clear(); };
        }

        public int renderQueue { get; set; } = 2000;

        /// <summary>Finds a shader by name: the engine's built-in ones or those the host registered. Null when unknown.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_Shaders.TryGetValue(name, out var s) && s) return s;
            string[] builtIn = name switch
            {
                "Standard" => new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_Cutoff" },
                "Sprites/Default" => new[] { "_MainTex", "_Color" },
                "UI/Default" => new[] { "_MainTex", "_Color" },
                "Unlit/Color" => new[] { "_Color" },
                "Unlit/Texture" => new[] { "_MainTex" },
                "Unlit/Transparent" => new[] { "_MainTex" },
                "Legacy Shaders/VertexLit" => new[] { "_Color", "_SpecColor", "_Emission", "_Shininess", "_MainTex" },
                "Legacy Shaders/Diffuse" => new[] { "_Color", "_MainTex" },
                "Hidden/Internal-Colored" => new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest" },
                _ => null,
            };
            return builtIn == null ? null : HostRegister(name, builtIn);
        }

        /// <summary>Host API: makes a shader of this name (with these properties) findable, e.g. the game's own shaders.</summary>
        public static Shader HostRegister(string name, params string[] properties)
        {
            var s = new Shader { name = name };
            foreach (var p in properties ?? Array.Empty<string>()) s.m_Properties.Add(p);
            s_Shaders[name] = s;
            return s;
        }

        /// <summary>A stable id for a property name.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name ?? "", out int id)) s_Ids[name ?? ""] = id = s_Ids.Count + 1;
            return id;
        }

        internal static string NameOf(int id) => s_Ids.FirstOrDefault(kv => kv.Value == id).Key;
    }

    public class Material : Object
    {
        Shader m_Shader;
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>(StringComparer.Ordinal);
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>(StringComparer.Ordinal);
        readonly Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        readonly Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        readonly HashSet<string> m_Keywords = new HashSet<string>(StringComparer.Ordinal);
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Material needs a shader");
            m_Shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            foreach (var kv in source.m_Colors) m_Colors[kv.Key] = kv.Value;
            foreach (var kv in source.m_Floats) m_Floats[kv.Key] = kv.Value;
            foreach (var kv in source.m_Textures) m_Textures[kv.Key] = kv.Value;
            foreach (var kv in source.m_Offsets) m_Offsets[kv.Key] = kv.Value;
            foreach (var kv in source.m_Scales) m_Scales[kv.Key] = kv.Value;
            m_Keywords.UnionWith(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }

        /// <summary>Whether the shader declares the property (or a value was set on this material).</summary>
        public bool HasProperty(string name) =>
            (m_Shader && m_Shader.m_Properties.Contains(name)) || m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }

        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : new Color(0, 0, 0, 0);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);

        public float GetFloat(string name) => m_Floats.TryGetValue(name, out var f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);

        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var t) && t ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        public Vector2 GetTextureOffset(string name) => name != null && m_Offsets.TryGetValue(name, out var v) ? v : Vector2.zero;
        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[name] = value;
        public Vector2 GetTextureScale(string name) => name != null && m_Scales.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTextureScale(string name, Vector2 value) => m_Scales[name] = value;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }
}
