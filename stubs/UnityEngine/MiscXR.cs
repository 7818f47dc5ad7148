// Stand-in for the Unity engine: XR settings (no headset here).
namespace UnityEngine.XR
{
    public static class XRSettings
    {
        static XRSettings() { EngineHost.Resetting += () => { enabled = false; isDeviceActive = false; }; }

        public static bool enabled { get; set; }
        /// <summary>True when a headset is active; never here.</summary>
        public static bool isDeviceActive { get; private set; }
    }
}
