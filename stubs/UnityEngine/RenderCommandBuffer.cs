// Stand-in for the Unity engine: command buffers (CommandBuffer keeps its commands; executing them creates the targets and draws nothing), Graphics and GL.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeImageEffects = 18, AfterEverything = 20,
    }

    public enum BuiltinRenderTextureType
    {
        None = 0, CurrentActive = 1, Depth = 3, MotionVectors = 15,
    }

    /// <summary>Names a render target: a texture, a built-in target or a shader property id.</summary>
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        public readonly BuiltinRenderTextureType Builtin;
        public readonly Texture Texture;
        public readonly int NameID;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Builtin = type; Texture = null; NameID = 0; }
        public RenderTargetIdentifier(Texture texture) { Builtin = BuiltinRenderTextureType.None; Texture = texture; NameID = 0; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture texture) => new RenderTargetIdentifier(texture);

        public bool Equals(RenderTargetIdentifier o) => Builtin == o.Builtin && ReferenceEquals(Texture, o.Texture) && NameID == o.NameID;
        public override bool Equals(object o) => o is RenderTargetIdentifier r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Builtin, Texture, NameID);
        public override string ToString() => Texture is not null ? "Texture " + Texture.name : NameID != 0 ? "Property " + NameID : Builtin.ToString();
    }

    /// <summary>A list of rendering commands; the host can read them (Commands) to see what would be drawn.</summary>
    public class CommandBuffer : IDisposable
    {
        /// <summary>One recorded command: its name and its arguments.</summary>
        public sealed class Command
        {
            public string Name;
            public object[] Args;
            public override string ToString() => Name + "(" + string.Join(", ", Args) + ")";
        }

        readonly List<Command> m_Commands = new List<Command>();

        public string name { get; set; } = "Unnamed command buffer";
        public bool HostReleased { get; private set; }

        void Add(string name, params object[] args)
        {
            if (HostReleased) throw new ObjectDisposedException("CommandBuffer '" + this.name + "' was released");
            m_Commands.Add(new Command { Name = name, Args = args });
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Add("Blit", source, dest);
        public void SetRenderTarget(RenderTargetIdentifier rt) => Add("SetRenderTarget", rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add("ClearRenderTarget", clearDepth, clearColor, backgroundColor);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => Add("SetViewProjectionMatrices", view, proj);

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => DrawMesh(mesh, matrix, material, 0, -1);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) => DrawMesh(mesh, matrix, material, submeshIndex, -1);
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            if (mesh is null) throw new ArgumentNullException(nameof(mesh));
            if (material is null) throw new ArgumentNullException(nameof(material));
            Add("DrawMesh", mesh, matrix, material, submeshIndex, shaderPass);
        }

        public void Release() { m_Commands.Clear(); HostReleased = true; }
        public void Dispose() => Release();

        /// <summary>Runs the commands: targets written to are created; nothing is drawn.</summary>
        internal void Execute()
        {
            if (HostReleased) throw new ObjectDisposedException("CommandBuffer '" + name + "' was released");
            foreach (var c in m_Commands)
            {
                if (c.Name == "Blit" && c.Args[1] is RenderTargetIdentifier dest) Graphics.Touch(dest);
                else if (c.Name == "SetRenderTarget" && c.Args[0] is RenderTargetIdentifier target) Graphics.Touch(target);
            }
        }
    }
}

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Runs the buffer's commands now.</summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            buffer.Execute();
        }

        /// <summary>Copies source into dest (null: the screen); the stand-in creates dest and keeps no pixels for render targets.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (dest) dest.EnsureCreated();
        }

        /// <summary>Copies one texture into another of the same size (Texture2D pixels are copied).</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is null || dst is null) throw new ArgumentNullException(src is null ? nameof(src) : nameof(dst));
            if (src.width != dst.width || src.height != dst.height)
            {
                Debug.LogError($"Graphics.CopyTexture called with mismatching sizes ({src.width}x{src.height} into {dst.width}x{dst.height})");
                return;
            }
            if (dst is RenderTexture rt) rt.EnsureCreated();
            if (src is Texture2D a && dst is Texture2D b && a.isReadable && b.isReadable) b.SetPixels32(a.GetPixels32());
        }

        internal static void Touch(RenderTargetIdentifier id)
        {
            if (id.Texture is RenderTexture rt) rt.EnsureCreated();
            else if (id.Builtin == BuiltinRenderTextureType.CurrentActive) RenderTexture.active?.EnsureCreated();
        }
    }

    public static class GL
    {
        /// <summary>Clears the active render target (creating it); the stand-in keeps no pixels for render targets.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => RenderTexture.active?.EnsureCreated();

        /// <summary>The projection as the GPU wants it. The stand-in device follows the OpenGL conventions (see SystemInfo), so it is unchanged.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            Matrix4x4 m = proj;
            if (renderIntoTexture && SystemInfo.graphicsUVStartsAtTop)
            {
                m.m10 = -m.m10; m.m11 = -m.m11; m.m12 = -m.m12; m.m13 = -m.m13;
            }
            if (SystemInfo.usesReversedZBuffer)
            {
                // z from [-1, 1] to [1, 0]
                m.m20 = -0.5f * m.m20 + 0.5f * m.m30; m.m21 = -0.5f * m.m21 + 0.5f * m.m31;
                m.m22 = -0.5f * m.m22 + 0.5f * m.m32; m.m23 = -0.5f * m.m23 + 0.5f * m.m33;
            }
            return m;
        }
    }
}
