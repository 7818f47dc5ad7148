using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace REPOFidelity
{
    /// <summary>
    /// Applies the preset to the scene: the engine's shadow distance and the game camera's
    /// anti-aliasing once a change or a level load has happened, and the shadows of short-lived
    /// lights as the patches meet them.
    /// </summary>
    internal static class SceneOptimizer
    {
        private static bool _pending;
        private static bool _applied;
        /// <summary>The game's own shadow distance, found before the first apply.</summary>
        private static float _vanillaShadowDistance;
        /// <summary>The game camera's post-processing layer and the anti-aliasing the game gave it.</summary>
        private static PostProcessLayer _layer;
        private static PostProcessLayer.Antialiasing _vanillaAntialiasing;

        /// <summary>Turns off the shadows of an explosion's flash light.</summary>
        internal static void CullExplosionLightShadow(Light light) => CullShadow(light);

        /// <summary>Turns off the shadows of a light carried on an item.</summary>
        internal static void CullItemLightShadow(Light light) => CullShadow(light);

        private static void CullShadow(Light light)
        {
            // A missing or destroyed light, or one without shadows, is left alone.
            if (light == null || light.shadows == LightShadows.None) return;
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Listens for settings changes and level loads from now on, and marks the settings read at
        /// start-up for the next tick. Calling it again does not listen twice.
        /// </summary>
        internal static void Hook()
        {
            Settings.OnSettingsChanged -= MarkPending;
            Settings.OnSettingsChanged += MarkPending;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            _pending = true;
        }

        /// <summary>
        /// Runs once a frame from the plug-in's LateUpdate. A settings change or a level load only
        /// marks the work; it is done here on the next tick, outside the GUI call or load that
        /// caused it.
        /// </summary>
        internal static void TickDeferredApply()
        {
            if (!_pending) return;
            _pending = false;
            Apply();
        }

        private static void MarkPending() => _pending = true;

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => _pending = true;

        private static void Apply()
        {
            ApplyAntialiasing();
            if (!Settings.ModEnabled)
            {
                // Turning the module off puts back the value found before the first apply.
                if (!_applied) return;
                QualitySettings.shadowDistance = _vanillaShadowDistance;
                _applied = false;
                Plugin.Log.LogDebug("Scene settings restored to the game's own");
                return;
            }
            if (!_applied)
            {
                _vanillaShadowDistance = QualitySettings.shadowDistance;
                _applied = true;
            }
            QualitySettings.shadowDistance = Settings.ResolvedShadowDistance;
            Plugin.Log.LogDebug($"Scene settings for {Settings.EffectivePreset}: shadow distance {QualitySettings.shadowDistance:F0} m");
        }

        /// <summary>
        /// SMAA and FXAA select those modes on the game camera's layer and Off none; Auto, or the
        /// module turned off, gives back the game's own choice.
        /// </summary>
        private static void ApplyAntialiasing()
        {
            Camera camera = Camera.main;
            PostProcessLayer layer = camera != null ? camera.GetComponent<PostProcessLayer>() : null;
            if (layer == null) return;
            if (layer != _layer)
            {
                _layer = layer;
                _vanillaAntialiasing = layer.antialiasingMode;
            }
            AAMode mode = Settings.ModEnabled ? Settings.AntiAliasingMode : AAMode.Auto;
            layer.antialiasingMode = mode == AAMode.SMAA ? PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing
                : mode == AAMode.FXAA ? PostProcessLayer.Antialiasing.FastApproximateAntialiasing
                : mode == AAMode.Off ? PostProcessLayer.Antialiasing.None : _vanillaAntialiasing;
        }
    }
}
