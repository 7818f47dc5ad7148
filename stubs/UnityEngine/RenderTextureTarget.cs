// Stand-in for the Unity engine: RenderTexture (a render target that keeps its size, format and created state) and its enums.
using System;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, DefaultHDR = 9, RGHalf = 13, RFloat = 14 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        bool m_Created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height;
            this.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format == RenderTextureFormat.DefaultHDR ? RenderTextureFormat.ARGBHalf : format;
        }

        /// <summary>Size; changing it while created logs an error and keeps the size, as in the engine (Release first).</summary>
        public override int width { get => m_Width; set { if (SizeLocked()) return; m_Width = value; } }
        public override int height { get => m_Height; set { if (SizeLocked()) return; m_Height = value; } }
        bool SizeLocked()
        {
            if (!m_Created) return false;
            Debug.LogError("Setting the size of a created RenderTexture is not supported; Release it first.");
            return true;
        }
        public RenderTextureFormat format { get; set; }
        public bool enableRandomWrite { get; set; }

        /// <summary>The render target GL and Graphics draw into (null: the screen).</summary>
        public static RenderTexture active { get => s_Active ? s_Active : null; set => s_Active = value; }

        public bool Create() { if (!this) return false; m_Created = true; return true; }
        public bool IsCreated() => m_Created && this;
        public void Release() => m_Created = false;

        /// <summary>Used by Camera.Render, Graphics and command buffers: drawing into a texture creates it.</summary>
        internal void EnsureCreated() { if (this) m_Created = true; }

        public override IntPtr GetNativeTexturePtr() => IsCreated() ? base.GetNativeTexturePtr() : IntPtr.Zero;

        internal override void DestroyCore() { m_Created = false; if (ReferenceEquals(s_Active, this)) s_Active = null; base.DestroyCore(); }
    }
}
