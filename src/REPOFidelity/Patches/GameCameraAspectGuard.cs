using UnityEngine;

namespace REPOFidelity.Patches
{
    // Keeps the gameplay cameras' aspect in line with their current render
    // target (or the window when they have none): any camera whose aspect
    // differs by more than 0.01 has its aspect reset.
    internal static class GameCameraAspectGuard
    {
        internal static void Tick()
        {
            // The VR and compare-resolution modes are skipped entirely.
            if (VRCompat.Active || UltrawideCompareResolution.IsCompareActive)
                return;
            if (!Settings.ModEnabled || !Settings.UltrawideUiFix)
                return;
            if (!UltrawideCanvasFix.RequiresAspectFix() || Screen.height == 0)
                return;
            RenderTextureMain rtm = RenderTextureMain.instance;
            if (rtm == null || rtm.cameras == null)
                return;
            for (int i = 0; i < rtm.cameras.Length; i++)
            {
                var cam = rtm.cameras[i];
                if (cam == null)
                    continue;
                RenderTexture rt = cam.targetTexture;
                // Max(1, ...) guards against a zero-height texture; Screen.height is already
                // checked above.
                float desired =
                    rt != null
                        ? (float)rt.width / Mathf.Max(1, rt.height)
                        : (float)Screen.width / Screen.height;
                // The 0.01 tolerance stops ResetAspect from being called every frame because of
                // rounding.
                if (Mathf.Abs(cam.aspect - desired) > 0.01f)
                    cam.ResetAspect();
            }
        }
    }
}
