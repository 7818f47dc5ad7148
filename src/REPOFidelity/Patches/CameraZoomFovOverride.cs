using System.Collections.Generic;
using UnityEngine;

namespace REPOFidelity.Patches
{
    // ----------------------------------------------------------------------
    //  PLAYER-CAMERA FOV
    // ----------------------------------------------------------------------
    // The player cameras' default field of view lives on CameraZoom. It is set
    // from the game's own value (captured once per CameraZoom), the user's
    // vertical FOV override, and the screen's aspect.
    internal static class CameraZoomFovOverride
    {
        private const float Aspect16x9 = 16f / 9f;

        private const float AspectTolerance = 0.01f;

        /// <summary>The game's own default per CameraZoom, taken before the first change.</summary>
        private static readonly Dictionary<CameraZoom, float> _vanilla = new Dictionary<CameraZoom, float>();

        /// <summary>
        /// Sets the zoom's default field of view from its vanilla value, or puts the vanilla value
        /// back while the module is off or a headset drives the view.
        /// </summary>
        internal static void Apply(CameraZoom zoom)
        {
            if (zoom == null) return;
            if (!_vanilla.TryGetValue(zoom, out float vanilla))
            {
                vanilla = zoom.playerZoomDefault;
                _vanilla[zoom] = vanilla;
            }
            float fov = Settings.ModEnabled && !VRCompat.Active ? ComputeAspectAwareDefault(vanilla) : vanilla;
            if (!Mathf.Approximately(zoom.playerZoomDefault, fov))
                zoom.playerZoomDefault = fov;
        }

        /// <summary>Applies to every CameraZoom in the scene and forgets destroyed ones.</summary>
        internal static void RefreshAll()
        {
            var gone = new List<CameraZoom>();
            foreach (CameraZoom zoom in _vanilla.Keys)
                if (zoom == null) gone.Add(zoom);
            foreach (CameraZoom zoom in gone)
                _vanilla.Remove(zoom);
            foreach (CameraZoom zoom in Object.FindObjectsOfType<CameraZoom>())
                Apply(zoom);
        }

        /// <summary>
        /// The default vertical field of view for <paramref name="baseFov"/>: the user's override
        /// when set; on screens narrower than 16:9 the vertical view that keeps the horizontal view
        /// of 16:9 (tan(v/2) = tan(base/2) * (16/9) / aspect, so 70 at 4:3 gives about 86.1); else
        /// the base.
        /// </summary>
        internal static float ComputeAspectAwareDefault(float baseFov)
        {
            int overrideFov = Settings.VerticalFovOverride;
            if (overrideFov > 0) return overrideFov;
            if (Screen.height <= 0) return baseFov;
            float aspect = (float)Screen.width / Screen.height;
            if (aspect >= Aspect16x9 - AspectTolerance) return baseFov;
            float halfTan = Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad) * Aspect16x9 / aspect;
            return Mathf.Min(170f, 2f * Mathf.Atan(halfTan) * Mathf.Rad2Deg);
        }
    }
}
