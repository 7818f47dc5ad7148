using UnityEngine;

namespace REPOFidelity.Patches
{
    // Tracks Screen.width/Screen.height; on change, refreshes the aspect-dependent UI and camera state.
    // Also retries the canvas fix every 0.5 s while it is needed but the underlay is not yet active.
    internal static class UltrawideResolutionWatcher
    {
        private static int _w;
        private static int _h;
        private static float _retryTimer;

        internal static void Tick()
        {
            // This retry runs on every tick, independent of the resolution check below.
            if (
                Settings.ModEnabled
                && Settings.UltrawideUiFix
                && UltrawideCanvasFix.RequiresAspectFix()
                && !UltrawideCanvasFix.UnderlayActive
            )
            {
                _retryTimer += Time.unscaledDeltaTime;
                if (_retryTimer >= 0.5f)
                {
                    _retryTimer = 0f;
                    UltrawideCanvasFix.RefreshAll();
                }
            }
            else
            {
                // Resetting the timer means a later need waits a full 0.5 s before the first
                // retry.
                _retryTimer = 0f;
            }
            if (Screen.width == _w && Screen.height == _h)
                return;
            // The first observation only records the size. Nothing is refreshed at start-up, only
            // on later changes.
            bool first = _w == 0;
            _w = Screen.width;
            _h = Screen.height;
            if (first)
                return;
            Plugin.Log.LogDebug($"[ultrawide] resolution change -> {_w}x{_h}, refreshing aspect state");
            UltrawideCanvasFix.RefreshAll();
            CameraZoomFovOverride.RefreshAll();
            MenuCameraFovOverride.Apply();
        }
    }
}
