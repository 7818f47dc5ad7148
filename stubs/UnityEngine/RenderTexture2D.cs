// Stand-in for the Unity engine: textures (Texture, Texture2D with real pixels, TextureFormat, FilterMode, TextureWrapMode).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only RGBA32 exists here, with Unity's value 4. Every texture in this stub stores Color32
    /// pixels whatever format is asked for.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// <summary>A handle standing for the GPU texture: nonzero while the texture exists on the "GPU".</summary>
        public virtual IntPtr GetNativeTexturePtr() => this ? new IntPtr(0x10000 + GetInstanceID()) : IntPtr.Zero;
    }

    public class Texture2D : Texture
    {
        static Texture2D s_White;
        Color32[] m_Pixels;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored: no mip levels are made, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size must not be negative");
            m_Width = width; m_Height = height;
            m_Pixels = new Color32[width * height];
        }

        public override int width { get => m_Width; set => throw new UnityException("Texture2D width is read only"); }
        public override int height { get => m_Height; set => throw new UnityException("Texture2D height is read only"); }

        /// <summary>A small all-white texture (IMGUI draws plain colours with it).</summary>
        public static Texture2D whiteTexture => s_White ? s_White : (s_White = Solid("UnityWhite", new Color32(255, 255, 255, 255)));

        static Texture2D Solid(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Array.Fill(t.m_Pixels, c);
            return t;
        }

        void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }

        public Color32[] GetPixels32() { Readable(); return (Color32[])m_Pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("SetPixels32 needs width*height colours");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored. The only effect is that
        /// makeNoLongerReadable makes later GetPixels32 and SetPixels32 calls throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        internal void HostLoadPixels(int width, int height, Color32[] pixels, bool markNonReadable)
        {
            m_Width = width; m_Height = height; m_Pixels = pixels;
            isReadable = !markNonReadable;
        }
    }
}
