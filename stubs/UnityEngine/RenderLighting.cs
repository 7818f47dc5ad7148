// Stand-in for the Unity engine: Light, QualitySettings, RenderSettings (fog) and SystemInfo (the host machine; the stand-in graphics device).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class QualitySettings
    {
        static QualitySettings() { EngineHost.Resetting += HostReset; }

        public static float shadowDistance { get; set; } = 150f;

        static void HostReset()
        {
            shadowDistance = 150f;
        }
    }

    public static class RenderSettings
    {
        static RenderSettings() { EngineHost.Resetting += HostReset; }

        public static bool fog { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;

        static void HostReset()
        {
            fog = false; fogStartDistance = 0f; fogEndDistance = 300f;
        }
    }

    /// <summary>The machine the program runs on. There is no GPU here: the graphics device is the stand-in "Null" device, which follows the OpenGL conventions.</summary>
    public static class SystemInfo
    {
        static SystemInfo() { EngineHost.Resetting += () => graphicsDeviceName = "Null Device"; }

        /// <summary>The stand-in device's name; a host may name another card (reset with the engine).</summary>
        public static string graphicsDeviceName { get; set; } = "Null Device";
        /// <summary>False: texture v runs bottom to top (OpenGL convention).</summary>
        public static bool graphicsUVStartsAtTop => false;
        /// <summary>False: depth runs from -1 (near) to 1 (far), OpenGL convention.</summary>
        public static bool usesReversedZBuffer => false;
    }
}
