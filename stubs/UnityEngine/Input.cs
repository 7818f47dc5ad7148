// Stand-in for the Unity engine: Input (keys held/pressed/released this frame and the mouse, as the host sets them).
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static Vector3 mouse;

        public static Vector3 mousePosition => mouse;

        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>Keys that went down this frame (for the IMGUI key passes).</summary>
        internal static KeyCode[] KeysDownThisFrame() { var a = new KeyCode[down.Count]; down.CopyTo(a); System.Array.Sort(a); return a; }

        // Host API -------------------------------------------------------------
        /// <summary>Key goes down this frame and stays held until HostRelease.</summary>
        public static void HostPress(KeyCode key) { if (!held.Contains(key)) down.Add(key); held.Add(key); }
        /// <summary>Key goes down and up within this frame (not held afterwards).</summary>
        public static void HostTap(KeyCode key) { down.Add(key); up.Add(key); }
        /// <summary>Key released this frame.</summary>
        public static void HostRelease(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static void HostMouse(Vector3 position) => mouse = position;
        /// <summary>Called by the frame loop at the start of a frame (nothing to do: host input set before Frame counts for it).</summary>
        public static void HostBeginFrame() { }
        /// <summary>Called by the frame loop at the end of a frame: clears the keys pressed/released this frame.</summary>
        public static void HostEndFrame() { down.Clear(); up.Clear(); }
        public static void HostReset() { held.Clear(); down.Clear(); up.Clear(); mouse = Vector3.zero; }
    }
}
