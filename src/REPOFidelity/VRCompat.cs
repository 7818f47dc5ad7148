/*
 * Reports whether an XR device is both enabled and currently active.
 */
using UnityEngine.XR;

namespace REPOFidelity
{
    internal static class VRCompat
    {
        internal static bool Active => XRSettings.enabled && XRSettings.isDeviceActive;
    }
}
