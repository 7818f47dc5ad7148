/*
 * Harmony patches and repeatedly called Tick helpers that adapt the game's cameras and HUD to
 * panels whose aspect differs from 16:9. The menu camera's FOV is captured once per camera and
 * replaced with an aspect-aware value, and main-menu fog is pulled closer after a settle period. A
 * compare mode forces the known cameras to 16:9 and suspends the UI fix. OverlayCameraWiden.Tick
 * widens the overlay camera, resizes its render texture, sets HudCursorRemap.Active for the cursor
 * patches and then drives the HUD helpers. State lives in static fields that persist between
 * calls, so each Tick expects to be called again with the same camera to restore what it changed.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace REPOFidelity.Patches
{
    /// <summary>
    /// Postfix on CameraZoom.Awake that passes each newly awakened instance to
    /// CameraZoomFovOverride.Apply.
    /// </summary>
    [HarmonyPatch(typeof(CameraZoom), "Awake")]
    internal static class CameraZoomAwakePatch
    {
        [HarmonyPostfix]
        static void Postfix(CameraZoom __instance)
        {
            CameraZoomFovOverride.Apply(__instance);
        }
    }

    // ----------------------------------------------------------------------
    //  VERTICAL MENU-CAMERA FOV
    // ----------------------------------------------------------------------
    internal static class MenuCameraFovOverride
    {
        /// <summary>
        /// Camera whose FOV was captured; a different camera triggers a fresh capture.
        /// </summary>
        private static Camera _trackedCam;

        /// <summary>
        /// FOV read when the tracked camera was first seen, written back by Restore.
        /// </summary>
        private static float _vanillaFov;

        private static bool _captured;

        /// <summary>
        /// Bails out under VR, and restores the vanilla values when the mod is disabled instead of
        /// just returning.
        /// </summary>
        internal static void Apply()
        {
            if (VRCompat.Active)
            {
                return;
            }
            if (!Settings.ModEnabled)
            {
                Restore();
                return;
            }
            CameraNoPlayerTarget instance = CameraNoPlayerTarget.instance;
            if (instance == null || instance.cam == null)
            {
                return;
            }
            Camera cam = instance.cam;
            // An FOV under 5 degrees is not taken as a usable vanilla value, so nothing is
            // captured or changed from it.
            if (cam.fieldOfView < 5f)
            {
                return;
            }
            // Capturing only once per camera keeps repeated calls from reading the
            // already-corrected FOV as vanilla and correcting it again.
            if (!_captured || _trackedCam != cam)
            {
                _trackedCam = cam;
                _vanillaFov = cam.fieldOfView;
                _captured = true;
            }
            float fov = ApplyAspectCorrection(_vanillaFov);
            // Approximately skips writes when the value already matches.
            if (!Mathf.Approximately(cam.fieldOfView, fov))
            {
                cam.fieldOfView = fov;
            }
            if (Screen.height != 0)
            {
                float aspect = (float)Screen.width / Screen.height;
                // The aspect is forced only above 16:9 plus a 0.01 tolerance, e.g. 3440x1440 gives
                // about 2.389, which is written to cam.aspect; at 1920x1080 nothing is set.
                if (aspect > 16f / 9f + 0.01f && !Mathf.Approximately(cam.aspect, aspect))
                {
                    cam.aspect = aspect;
                }
            }
        }

        /// <summary>
        /// ResetAspect makes the camera follow the screen's aspect again; state is cleared even
        /// when nothing was captured so the next Apply captures afresh.
        /// </summary>
        internal static void Restore()
        {
            if (_captured && _trackedCam != null)
            {
                _trackedCam.fieldOfView = _vanillaFov;
                _trackedCam.ResetAspect();
            }
            _captured = false;
            _trackedCam = null;
        }

        private static float ApplyAspectCorrection(float baseFov)
        {
            return CameraZoomFovOverride.ComputeAspectAwareDefault(baseFov);
        }
    }

    /// <summary>
    /// Postfix on CameraNoPlayerTarget.Awake so the menu camera is corrected as soon as it exists.
    /// </summary>
    [HarmonyPatch(typeof(CameraNoPlayerTarget), "Awake")]
    internal static class CameraNoPlayerTargetAwakePatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            MenuCameraFovOverride.Apply();
        }
    }

    // ----------------------------------------------------------------------
    //  MAIN-MENU POLISH
    // ----------------------------------------------------------------------
    internal static class UltrawideMenuTweaks
    {
        /// <summary>
        /// Fog start and end are scaled to 60% of vanilla, e.g. an end distance of 100 becomes 60.
        /// </summary>
        private const float FogMult = 0.6f;

        /// <summary>
        /// Number of qualifying calls counted before the fog is touched.
        /// </summary>
        private const int StabilizationFrames = 30;

        private static bool _applied;

        private static Camera _trackedCam;

        private static float _vanillaFogStart;

        private static float _vanillaFogEnd;

        private static int _menuFrames;

        /// <summary>
        /// Acts only with the mod and UI fix on, in a menu level, with a menu camera, on a panel
        /// wider than 16:9 by more than 0.01.
        /// </summary>
        internal static void Tick()
        {
            CameraNoPlayerTarget cameraNoPlayerTarget = CameraNoPlayerTarget.instance;
            Camera camera = ((cameraNoPlayerTarget != null) ? cameraNoPlayerTarget.cam : null);
            if (Settings.ModEnabled && Settings.UltrawideUiFix && Screen.height > 0 && (float)Screen.width / Screen.height > 1.7877778f && SemiFunc.MenuLevel() && camera != null)
            {
                _menuFrames++;
                // The counter goes 1, 2, ... and returns while below 30, so the first 29
                // qualifying calls do nothing and the 30th captures and applies.
                if (_menuFrames < StabilizationFrames)
                {
                    return;
                }
                // A new menu camera causes the current fog to be captured again.
                if (!_applied || _trackedCam != camera)
                {
                    ApplyOnce(camera);
                }
                // ApplyOnce can refuse, leaving _applied false, so the scaled fog is written only
                // once a capture succeeded; it is rewritten on every qualifying call rather than
                // once.
                if (_applied && _trackedCam == camera) EnforceEachFrame();
            }
            else
            {
                // Resetting the counter means each return to a qualifying state waits another 29
                // calls.
                _menuFrames = 0;
                if (_applied)
                {
                    // Fog is written back only while still in a menu level with the same camera;
                    // otherwise the flags are dropped and the current render settings are left as
                    // they are.
                    if (SemiFunc.MenuLevel() && camera != null && camera == _trackedCam)
                    {
                        Restore();
                    }
                    else
                    {
                        ClearWithoutRestoringRenderSettings();
                    }
                }
            }
        }

        /// <summary>
        /// A fog end of 1 or less is refused with no state changed, so the capture is retried on
        /// the next call.
        /// </summary>
        private static void ApplyOnce(Camera cam)
        {
            float fogStartDistance = RenderSettings.fogStartDistance;
            float fogEndDistance = RenderSettings.fogEndDistance;
            if (fogEndDistance <= 1f)
            {
                return;
            }
            _trackedCam = cam;
            _vanillaFogStart = fogStartDistance;
            _vanillaFogEnd = fogEndDistance;
            _applied = true;
        }

        private static void EnforceEachFrame()
        {
            RenderSettings.fogStartDistance = _vanillaFogStart * FogMult;
            RenderSettings.fogEndDistance = _vanillaFogEnd * FogMult;
        }

        private static void Restore()
        {
            RenderSettings.fogStartDistance = _vanillaFogStart;
            RenderSettings.fogEndDistance = _vanillaFogEnd;
            _applied = false;
            _trackedCam = null;
        }

        private static void ClearWithoutRestoringRenderSettings()
        {
            _applied = false;
            _trackedCam = null;
        }
    }

    // ----------------------------------------------------------------------
    //  RESOLUTION COMPARE
    // ----------------------------------------------------------------------
    internal static class UltrawideCompareResolution
    {
        /// <summary>
        /// True while 16:9 compare mode is forcing camera aspects.
        /// </summary>
        private static bool _active;

        /// <summary>
        /// The UI-fix setting in force before compare mode turned it off, put back when compare
        /// mode ends.
        /// </summary>
        private static bool _savedUiFix;

        internal static bool IsCompareActive => _active;

        /// <summary>
        /// Enabling works only on panels wider than 16:9 by more than 0.01; disabling does
        /// something only when compare mode is active.
        /// </summary>
        internal static void HandleToggle(bool enabling)
        {
            if (Screen.height <= 0)
            {
                return;
            }
            float aspect = (float)Screen.width / Screen.height;
            if (enabling)
            {
                // A repeated enable is ignored, otherwise the already-false UI fix would be saved
                // over the real setting.
                if (_active)
                {
                    return;
                }
                if (aspect <= 1.7877778f)
                {
                    return;
                }
                _savedUiFix = Settings.UltrawideUiFix;
                Settings.UltrawideUiFix = false;
                ApplyAspectOverrideToAllCameras(1.7777778f);
                _active = true;
            }
            else if (_active)
            {
                ResetAspectOnAllCameras();
                Settings.UltrawideUiFix = _savedUiFix;
                _active = false;
            }
        }

        /// <summary>
        /// Reapplying 16:9 on each call while active also covers cameras that were replaced or
        /// reset after the toggle.
        /// </summary>
        internal static void TickEnforcement()
        {
            if (_active)
            {
                ApplyAspectOverrideToAllCameras(1.7777778f);
            }
        }

        /// <summary>
        /// Covers Camera.main, every non-null camera in RenderTextureMain.cameras and the menu
        /// camera; the same camera may be hit more than once.
        /// </summary>
        private static void ApplyAspectOverrideToAllCameras(float aspect)
        {
            if (Camera.main != null)
            {
                Camera.main.aspect = aspect;
            }
            RenderTextureMain main = RenderTextureMain.instance;
            if (main != null && main.cameras != null)
            {
                foreach (Camera camera in main.cameras)
                {
                    if (camera != null)
                    {
                        camera.aspect = aspect;
                    }
                }
            }
            CameraNoPlayerTarget menuTarget = CameraNoPlayerTarget.instance;
            if (menuTarget != null && menuTarget.cam != null)
            {
                menuTarget.cam.aspect = aspect;
            }
        }

        /// <summary>
        /// Mirrors ApplyAspectOverrideToAllCameras, letting each camera follow the screen's aspect
        /// again.
        /// </summary>
        private static void ResetAspectOnAllCameras()
        {
            if (Camera.main != null)
            {
                Camera.main.ResetAspect();
            }
            RenderTextureMain main = RenderTextureMain.instance;
            if (main != null && main.cameras != null)
            {
                foreach (Camera camera in main.cameras)
                {
                    if (camera != null)
                    {
                        camera.ResetAspect();
                    }
                }
            }
            CameraNoPlayerTarget menuTarget = CameraNoPlayerTarget.instance;
            if (menuTarget != null && menuTarget.cam != null)
            {
                menuTarget.cam.ResetAspect();
            }
        }
    }

    // ----------------------------------------------------------------------
    //  HUD UN-STRETCH + CURSOR REMAP
    // ----------------------------------------------------------------------
    internal static class HudCursorRemap
    {
        /// <summary>
        /// Set by OverlayCameraWiden.Tick to whether the overlay widening is applied; when false,
        /// positions pass through unchanged.
        /// </summary>
        internal static bool Active;

        /// <summary>
        /// Maps a full-screen position onto the centered 16:9 band stretched across the screen. At
        /// 3440x1440 the band is 2560 wide with a 440 margin, so x=440 becomes 0 and x=3000 becomes
        /// 3440. At 1280x1024 the band is 720 high with a 152 margin, so y is remapped instead.
        /// Aspects within 0.01 of 16:9 and the z component are left alone.
        /// </summary>
        internal static Vector3 Correct(Vector3 screenPos)
        {
            if (Screen.height == 0)
            {
                return screenPos;
            }
            if (Active)
            {
                float aspect = (float)Screen.width / Screen.height;
                if (aspect > 1.7877778f)
                {
                    float bandWidth = Screen.height * 1.7777778f;
                    float margin = (Screen.width - bandWidth) * 0.5f;
                    screenPos.x = (screenPos.x - margin) * (Screen.width / bandWidth);
                }
                else if (aspect < 1.7677778f)
                {
                    float bandHeight = Screen.width / 1.7777778f;
                    float margin = (Screen.height - bandHeight) * 0.5f;
                    screenPos.y = (screenPos.y - margin) * (Screen.height / bandHeight);
                }
            }
            return screenPos;
        }

        /// <summary>
        /// Static, parameterless and returning Vector3, so it can stand in for the
        /// Input.mousePosition getter without changing the stack.
        /// </summary>
        internal static Vector3 CorrectedMousePosition()
        {
            return Correct(Input.mousePosition);
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "UIMousePosToUIPos", new Type[] { })]
    internal static class UIMousePosRemapPatch
    {
        // Replaces every call to the Input.mousePosition getter inside SemiFunc.UIMousePosToUIPos
        // with CorrectedMousePosition; all other instructions pass through unchanged.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getMouse = AccessTools.PropertyGetter(typeof(Input), nameof(Input.mousePosition));
            var corrected = AccessTools.Method(typeof(HudCursorRemap), nameof(HudCursorRemap.CorrectedMousePosition));
            int swapped = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, getMouse))
                {
                    // The opcode stays Call since the replacement is also a static method.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = corrected;
                    yield return instruction;
                    swapped++;
                }
                else
                {
                    yield return instruction;
                }
            }
            // Because the method yields lazily, this check runs only after every instruction has
            // been consumed, so the count is final.
            if (swapped == 0)
            {
                Plugin.Log.LogWarning("[ultrawide] UIMousePosToUIPos transpiler matched nothing; HUD-unstretch cursor remap is inactive this session. Report this if it appears after a game update.");
            }
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "UIPositionToUIPosition")]
    internal static class UIPositionRemapPatch
    {
        /// <summary>
        /// Corrects the position argument before the original method uses it.
        /// </summary>
        private static void Prefix(ref Vector3 position)
        {
            position = HudCursorRemap.Correct(position);
        }
    }

    // ----------------------------------------------------------------------
    //  VALUABLES-FOUND WORLD-TRACKER ULTRAWIDE SCALE
    // ----------------------------------------------------------------------
    [HarmonyPatch(typeof(SemiFunc), "UIWorldToCanvasPosition")]
    internal static class WorldToCanvasUltrawidePatch
    {
        /// <summary>
        /// Postfix that rescales the canvas position SemiFunc.UIWorldToCanvasPosition returns.
        /// </summary>
        private static void Postfix(ref Vector3 __result)
        {
            UltrawideWorldTrackScale.Apply(ref __result);
        }
    }

    [HarmonyPatch(typeof(ValuableDiscoverGraphic), "RendererBoundsInScreenSpace")]
    internal static class ValuableDiscoverUltrawidePatch
    {
        /// <summary>
        /// Scales the rect's edges away from 0.5 along the axis wider than 16:9. At 3440x1440 xF is
        /// 1.34375, so xMin 0.2 becomes about 0.097; y is scaled instead on narrower panels.
        /// </summary>
        private static void Postfix(ref Rect __result)
        {
            if (!Settings.ModEnabled || !Settings.UltrawideUiFix || VRCompat.Active)
            {
                return;
            }
            if (!UltrawideCanvasFix.RequiresAspectFix() || Screen.height == 0)
            {
                return;
            }
            float aspect = (float)Screen.width / Screen.height;
            float xF = aspect > 16f / 9f ? aspect / (16f / 9f) : 1f;
            float yF = aspect < 16f / 9f ? (16f / 9f) / aspect : 1f;
            __result = Rect.MinMaxRect(0.5f + (__result.xMin - 0.5f) * xF, 0.5f + (__result.yMin - 0.5f) * yF, 0.5f + (__result.xMax - 0.5f) * xF, 0.5f + (__result.yMax - 0.5f) * yF);
        }
    }

    internal static class UltrawideWorldTrackScale
    {
        /// <summary>
        /// Stretches the canvas position along the axis that departs from 16:9: at 3440x1440 x is
        /// multiplied by 1.34375, so 100 becomes about 134.4. At exactly 16:9 the else branch
        /// multiplies y by 1, leaving it unchanged.
        /// </summary>
        internal static void Apply(ref Vector3 canvasPos)
        {
            if (!Settings.ModEnabled || !Settings.UltrawideUiFix || VRCompat.Active)
            {
                return;
            }
            if (!UltrawideCanvasFix.RequiresAspectFix() || Screen.height == 0)
            {
                return;
            }
            float aspect = (float)Screen.width / Screen.height;
            if (aspect > 1.7777778f)
            {
                canvasPos.x *= aspect / 1.7777778f;
            }
            else
            {
                canvasPos.y *= 1.7777778f / aspect;
            }
        }
    }

    // ----------------------------------------------------------------------
    //  OVERLAY-CAMERA WIDEN
    // ----------------------------------------------------------------------
    internal static class OverlayCameraWiden
    {
        /// <summary>
        /// Overlay camera seen on the previous call; a different one triggers a fresh capture of
        /// its size.
        /// </summary>
        private static Camera _cam;

        /// <summary>
        /// Orthographic size captured when the camera was first seen, restored when widening stops.
        /// </summary>
        private static float _vanillaSize;

        private static bool _applied;

        /// <summary>
        /// Keeps the panel-size log to a single line per session.
        /// </summary>
        private static bool _panelLogged;

        // The overlay RenderTexture the game content is rendered into. The un-stretch
        // path must grow THIS as well as the camera backing it -- a 16:9 RT shown on an
        // ultrawide panel is the 32:9->16:9 stretch through the back door. Restored when
        // compare mode or the toggle takes over.
        private static RenderTexture _overlayRT;

        /// <summary>
        /// Original render-texture width, used both to keep its aspect when not widened and to
        /// restore it.
        /// </summary>
        private static int _overlayOrigW;

        private static int _overlayOrigH;

        /// <summary>
        /// Keeps the overlay diagnostic log to a single line per session.
        /// </summary>
        private static bool _overlayDiagLogged;

        /// <summary>
        /// Order per call: capture the camera, widen or restore it, set the cursor remap flag, lift
        /// or restore the render texture, then tick the HUD helpers.
        /// </summary>
        internal static void Tick()
        {
            if (!_panelLogged && Screen.height > 0)
            {
                _panelLogged = true;
                Plugin.Log.LogInfo($"[ultrawide] panel {Screen.width}x{Screen.height} aspect={(float)Screen.width / Screen.height:F3} requiresFix={UltrawideCanvasFix.RequiresAspectFix()}");
            }
            Camera camera = ((CameraOverlay.instance != null) ? CameraOverlay.instance.overlayCamera : null);
            // With no overlay camera there is nothing to restore, so state is dropped and the
            // cursor remap turned off.
            if (camera == null)
            {
                _cam = null;
                _applied = false;
                HudCursorRemap.Active = false;
                return;
            }
            if (_cam != camera)
            {
                _cam = camera;
                _vanillaSize = camera.orthographicSize;
                _applied = false;
            }
            if (Settings.ModEnabled && Settings.UltrawideUiFix && Settings.UltrawideHudUnstretch && !VRCompat.Active && !UltrawideCompareResolution.IsCompareActive && UltrawideCanvasFix.RequiresAspectFix() && UltrawideCanvasFix.UnderlayActive && Screen.height > 0)
            {
                float aspect = (float)Screen.width / Screen.height;
                // Orthographic size is half the visible height and width follows size times
                // aspect. Wider panels keep the vanilla size, so more width shows; narrower ones
                // grow it, e.g. vanilla 5 at aspect 1.25 gives about 7.11, whose half-width 8.89
                // equals the vanilla 16:9 half-width.
                float size = Mathf.Max(_vanillaSize, _vanillaSize * (16f / 9f) / aspect);
                if (!Mathf.Approximately(camera.aspect, aspect))
                {
                    camera.aspect = aspect;
                }
                if (!Mathf.Approximately(camera.orthographicSize, size))
                {
                    camera.orthographicSize = size;
                }
                _applied = true;
            }
            else if (_applied)
            {
                camera.orthographicSize = _vanillaSize;
                camera.ResetAspect();
                _applied = false;
            }
            HudCursorRemap.Active = _applied;
            // Render-texture lifting follows the SharpHud setting and runs whether or not widening
            // applied.
            if (Settings.ModEnabled && Settings.SharpHud && !VRCompat.Active && !UltrawideCompareResolution.IsCompareActive && Screen.height > 0)
            {
                LiftOverlayResolution(camera, _applied);
            }
            else
            {
                RestoreOverlayResolution(camera);
            }
            // _lastHudAspect starts at -1, so the first call always counts as a change. Each
            // helper is first ticked with false and then with the real flag; for HudCoverStretch
            // this restores the old scales and rescans with factors for the new aspect.
            float hudAspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 0f;
            if (Mathf.Abs(hudAspect - _lastHudAspect) > 0.01f)
            {
                _lastHudAspect = hudAspect;
                HudCoverStretch.Tick(widenActive: false);
                MenuEdgeArtExtend.Tick(widenActive: false);
                HudParkedShift.Tick(widenActive: false);
                RevealGuard.Tick(widenActive: false);
            }
            HudCoverStretch.Tick(_applied);
            MenuEdgeArtExtend.Tick(_applied);
            HudParkedShift.Tick(_applied);
            RevealGuard.Tick(_applied);
        }

        /// <summary>
        /// The texture's original size is captured whenever the camera targets a different one.
        /// Widened, it matches the screen; otherwise its height matches the screen and its width
        /// keeps the original aspect, e.g. 640x360 at 1440 high becomes 2560x1440.
        /// </summary>
        private static void LiftOverlayResolution(Camera cam, bool widened)
        {
            RenderTexture targetTexture = cam.targetTexture;
            if (targetTexture == null)
            {
                return;
            }
            if (_overlayRT != targetTexture)
            {
                _overlayRT = targetTexture;
                _overlayOrigW = targetTexture.width;
                _overlayOrigH = targetTexture.height;
            }
            if (!_overlayDiagLogged)
            {
                _overlayDiagLogged = true;
                RenderTextureMain main = RenderTextureMain.instance;
                UnityEngine.Texture texture = main != null && main.overlayRawImage != null ? main.overlayRawImage.texture : null;
                Plugin.Log.LogInfo($"[ultrawide] overlay RT {targetTexture.width}x{targetTexture.height} id={targetTexture.GetInstanceID()} " + "displayedTex=" + ((texture != null) ? $"{texture.width}x{texture.height} id={texture.GetInstanceID()}" : "null") + $" screen={Screen.width}x{Screen.height} widened={widened}");
            }
            int width;
            int height;
            if (widened)
            {
                width = Screen.width;
                height = Screen.height;
            }
            else
            {
                height = Screen.height;
                width = ((_overlayOrigH > 0) ? Mathf.Max(1, Mathf.RoundToInt((float)height * _overlayOrigW / _overlayOrigH)) : Screen.width);
            }
            if (width <= 0 || height <= 0)
            {
                return;
            }
            // Skips the release and recreate when the size is already right, so steady calls cost
            // nothing.
            if (targetTexture.width == width && targetTexture.height == height)
            {
                return;
            }
            ResizeBoundRT(cam, targetTexture, width, height);
        }

        /// <summary>
        /// Forgetting the texture afterwards makes the next lift capture its original size again.
        /// </summary>
        private static void RestoreOverlayResolution(Camera cam)
        {
            if (_overlayRT == null)
            {
                return;
            }
            if (_overlayRT.width != _overlayOrigW || _overlayRT.height != _overlayOrigH)
            {
                ResizeBoundRT(cam, _overlayRT, _overlayOrigW, _overlayOrigH);
            }
            _overlayRT = null;
        }

        /// <summary>
        /// The texture is released before its size changes and recreated after; the camera is
        /// detached meanwhile and rebound only if it was targeting this texture.
        /// </summary>
        private static void ResizeBoundRT(Camera cam, RenderTexture rt, int w, int h)
        {
            bool bound = cam.targetTexture == rt;
            if (bound)
            {
                cam.targetTexture = null;
            }
            rt.Release();
            rt.width = w;
            rt.height = h;
            rt.Create();
            if (bound)
            {
                cam.targetTexture = rt;
            }
        }

        private static float _lastHudAspect = -1f;
    }

    internal static class HudCoverStretch
    {
        /// <summary>
        /// Each stretched transform with its scale before stretching, used to skip it on later
        /// rescans and to restore it.
        /// </summary>
        private static readonly List<(RectTransform rt, Vector3 vanillaScale)> _stretched = new List<(RectTransform, Vector3)>();

        private static float _rescanTimer;

        private static bool _active;

        /// <summary>
        /// Activation scans at once, deactivation restores everything, and while active a rescan
        /// runs every 0.4 seconds of unscaled time, so it continues when the game's time scale is
        /// zero.
        /// </summary>
        internal static void Tick(bool widenActive)
        {
            if (widenActive && !_active)
            {
                _active = true;
                _rescanTimer = 0f;
                Rescan();
            }
            else if (!widenActive && _active)
            {
                _active = false;
                RestoreAll();
            }
            else if (_active)
            {
                _rescanTimer += Time.unscaledDeltaTime;
                if (_rescanTimer >= 0.4f)
                {
                    _rescanTimer = 0f;
                    Rescan();
                }
            }
        }

        /// <summary>
        /// Scale factors match ValuableDiscoverUltrawidePatch, e.g. xF 1.34375 at 3440x1440.
        /// </summary>
        internal static void Rescan()
        {
            if (!_active || Screen.height == 0)
            {
                return;
            }
            HUDCanvas hud = HUDCanvas.instance;
            if (hud == null || hud.rect == null)
            {
                return;
            }
            float aspect = (float)Screen.width / Screen.height;
            float xF = aspect > 16f / 9f ? aspect / (16f / 9f) : 1f;
            float yF = aspect < 16f / 9f ? (16f / 9f) / aspect : 1f;
            // At exactly 16:9 both factors are 1 and there is nothing to stretch.
            if (xF <= 1f && yF <= 1f)
            {
                return;
            }
            // Inactive children are included so covers are scaled before they first appear.
            foreach (Graphic graphic in hud.rect.GetComponentsInChildren<Graphic>(includeInactive: true))
            {
                if (!(graphic is Image) && !(graphic is RawImage))
                {
                    continue;
                }
                RectTransform rect = graphic.rectTransform;
                // An edge plate the edge-art extension widened is its own, not a cover.
                if (!IsCover(graphic, rect) || MenuEdgeArtExtend.Manages(rect))
                {
                    continue;
                }
                // A linear scan for an existing entry ensures each cover is stretched only once;
                // scaling again would compound the factor.
                bool known = false;
                foreach (var (rt, _) in _stretched)
                {
                    if (rt == rect)
                    {
                        known = true;
                        break;
                    }
                }
                if (!known)
                {
                    Vector3 localScale = rect.localScale;
                    _stretched.Add((rect, localScale));
                    // The factor multiplies the existing local scale, whose value was recorded
                    // just above for RestoreAll.
                    rect.localScale = new Vector3(localScale.x * xF, localScale.y * yF, localScale.z);
                    Plugin.Log.LogDebug("[ultrawide] cover stretched: " + graphic.gameObject.name + " (" + ArtName(graphic) + ")");
                }
            }
        }

        /// <summary>
        /// A cover must span at least 600x290 on screen, from rect size times lossy scale. An
        /// untextured graphic of that size counts as a cover; a textured one counts only if its
        /// object or art name contains one of the listed words.
        /// </summary>
        private static bool IsCover(Graphic g, RectTransform rt)
        {
            float w = rt.rect.width * Mathf.Abs(rt.lossyScale.x);
            float h = rt.rect.height * Mathf.Abs(rt.lossyScale.y);
            if (w < 600f || h < 290f)
            {
                return false;
            }
            string artName = ArtName(g);
            if (artName.Length == 0)
            {
                return true;
            }
            string sig = (g.gameObject.name + "|" + artName).ToLowerInvariant();
            return sig.Contains("vignette") || sig.Contains("fade") || sig.Contains("background") || sig.Contains("gradient") || sig.Contains("dark") || sig.Contains("dim");
        }

        /// <summary>
        /// Empty when there is no sprite or texture, or the graphic is neither Image nor RawImage.
        /// </summary>
        private static string ArtName(Graphic g)
        {
            Image image = g as Image;
            if (image != null)
            {
                if (image.sprite == null)
                {
                    return "";
                }
                return image.sprite.name;
            }
            RawImage rawImage = g as RawImage;
            if (rawImage != null)
            {
                if (rawImage.texture == null)
                {
                    return "";
                }
                return rawImage.texture.name;
            }
            return "";
        }

        /// <summary>
        /// True for any stretched transform or any descendant of one; destroyed entries are
        /// skipped.
        /// </summary>
        internal static bool Manages(Transform t)
        {
            foreach (var (rt, _) in _stretched)
            {
                if (rt != null && (t == rt || t.IsChildOf(rt)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Destroyed entries are skipped; clearing the list lets the next activation start a fresh
        /// scan.
        /// </summary>
        private static void RestoreAll()
        {
            foreach (var (rt, localScale) in _stretched)
            {
                if (rt != null)
                {
                    rt.localScale = localScale;
                }
            }
            _stretched.Clear();
        }
    }

}
