// Stand-in for the Unity engine: Camera (projects for real with perspective/orthographic math from its transform and the screen; Render runs its command buffers).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1 }

    public class Camera : Behaviour
    {
        float m_Aspect = -1f;
        Matrix4x4? m_Projection;
        Matrix4x4? m_WorldToCamera;
        readonly Dictionary<CameraEvent, List<CommandBuffer>> m_Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        /// <summary>Normalised viewport rect on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None)
            .Where(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")).OrderBy(c => c.depth).FirstOrDefault();

        // ---------------------------------------------------------------- size

        int TargetWidth => targetTexture ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture ? targetTexture.height : Screen.height;

        public Rect pixelRect
        {
            get
            {
                Rect r = rect;
                float x0 = Mathf.Clamp01(r.xMin), x1 = Mathf.Clamp01(r.xMax), y0 = Mathf.Clamp01(r.yMin), y1 = Mathf.Clamp01(r.yMax);
                return Rect.MinMaxRect(x0 * TargetWidth, y0 * TargetHeight, x1 * TargetWidth, y1 * TargetHeight);
            }
            set => rect = TargetWidth > 0 && TargetHeight > 0
                ? new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight) : rect;
        }

        /// <summary>Width over height; follows the viewport unless set (ResetAspect returns it to automatic).</summary>
        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f;
            set => m_Aspect = value;
        }
        public void ResetAspect() => m_Aspect = -1f;

        // ---------------------------------------------------------------- matrices

        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Projection = value;
        }

        /// <summary>World to view space (the camera looks down -z in view space).</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }

        // ---------------------------------------------------------------- projection

        /// <summary>Viewport point (0..1 across the camera's rect, y up); z is the distance in front of the camera (negative behind).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w;
            if (Mathf.Abs(w) < 1e-8f) w = 1e-8f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        // ---------------------------------------------------------------- drawing

        /// <summary>Draws one frame into the target: creates the target texture and executes the attached command buffers (which draw nothing here).</summary>
        public void Render()
        {
            if (targetTexture) targetTexture.EnsureCreated();
            foreach (var list in m_Buffers.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToArray())
                foreach (var buffer in list.ToArray()) Graphics.ExecuteCommandBuffer(buffer);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (!m_Buffers.TryGetValue(evt, out var list)) m_Buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_Buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }
    }
}
