// Stand-in for the Unity engine: Shader (built-in and host-registered shaders with their properties) and Material (keeps its property values).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>(StringComparer.Ordinal);

        internal readonly HashSet<string> m_Properties = new HashSet<string>(StringComparer.Ordinal);

        static Shader()
        {
            EngineHost.Resetting += () => { s_Shaders.Clear(); };
        }

        /// <summary>Finds a shader by name: the engine's built-in ones or those the host registered. Null when unknown.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_Shaders.TryGetValue(name, out var s) && s) return s;
            // Only these built-in names are known here, each with a short fixed property list. Any
            // other name the host has not registered gives null, as Unity's Shader.Find does for a
            // shader it cannot find.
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
    }

    public class Material : Object
    {
        Shader m_Shader;
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>(StringComparer.Ordinal);
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>(StringComparer.Ordinal);
        readonly Dictionary<string, Vector2> m_Offsets = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        readonly Dictionary<string, Vector2> m_Scales = new Dictionary<string, Vector2>(StringComparer.Ordinal);

        public Material(Shader shader)
        {
            if (shader is null) throw new ArgumentNullException(nameof(shader), "Material needs a shader");
            m_Shader = shader;
            name = "";
        }

        /// <summary>Whether the shader declares the property (or a value was set on this material).</summary>
        public bool HasProperty(string name) =>
            (m_Shader && m_Shader.m_Properties.Contains(name)) || m_Colors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        /// <summary>
        /// An unset _Color reads as white and any other unset colour as transparent black. The
        /// shader makes no difference here, unlike Unity, where unset values come from the shader's
        /// defaults.
        /// </summary>
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : new Color(0, 0, 0, 0);
        public void SetColor(string name, Color value) => m_Colors[name] = value;

        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var t) && t ? t : null;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;

        public Vector2 GetTextureOffset(string name) => name != null && m_Offsets.TryGetValue(name, out var v) ? v : Vector2.zero;
        public void SetTextureOffset(string name, Vector2 value) => m_Offsets[name] = value;
        public Vector2 GetTextureScale(string name) => name != null && m_Scales.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTextureScale(string name, Vector2 value) => m_Scales[name] = value;
    }
}
