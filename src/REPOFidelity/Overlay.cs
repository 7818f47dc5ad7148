using System.Collections.Generic;
using REPOFidelity.Upscalers;
using UnityEngine;

namespace REPOFidelity
{
    /// <summary>
    /// The performance overlay: frame time, preset, upscaler and the CPU patches' timings, drawn in
    /// the top left corner while <see cref="Settings.ShowOverlay"/> is on.
    /// </summary>
    internal static class Overlay
    {
        /// <summary>The text is composed four times a second, from the frames in between.</summary>
        private const float Interval = 0.25f;

        private const float LineHeight = 20f;
        private const float Width = 420f;

        private static readonly List<string> _lines = new List<string>();
        private static float _elapsed;
        private static int _frames;

        /// <summary>
        /// Runs once a frame from the plug-in's LateUpdate. Every <see cref="Interval"/> seconds of
        /// unscaled time it composes the lines from the frames since the last time, and starts a new
        /// timing window.
        /// </summary>
        internal static void UpdateLines()
        {
            _elapsed += Time.unscaledDeltaTime;
            _frames++;
            if (_elapsed < Interval) return;

            _lines.Clear();
            if (Settings.ShowOverlay) Compose(_elapsed / _frames);

            FrameTimeMeter.Reset();
            _elapsed = 0f;
            _frames = 0;
        }

        private static void Compose(float frameSeconds)
        {
            float ms = frameSeconds * 1000f;
            float fps = frameSeconds > 0f ? 1f / frameSeconds : 0f;
            _lines.Add($"REPOFidelity  {fps:F0} fps  {ms:F1} ms");
            if (!Settings.ModEnabled)
            {
                _lines.Add("Module off: the game's own rendering");
                return;
            }

            QualityPreset preset = Settings.Preset;
            _lines.Add("Preset " + preset
                + (preset == QualityPreset.Auto ? " (" + Settings.EffectivePreset + ")" : "")
                + $"  shadows {QualitySettings.shadowDistance:F0} m");
            _lines.Add($"Upscaler {Settings.UpscaleModeSetting}: {NeuralPass.Describe()}  AA {Settings.AntiAliasingMode}");
            if (OptimizerBenchmark.Running) _lines.Add(OptimizerBenchmark.Status);

            // Each bucket as milliseconds per frame, averaged over the window.
            int frames = _frames > 0 ? _frames : 1;
            for (int bucket = 0; bucket < FrameTimeMeter.BucketCount; bucket++)
            {
                _lines.Add($"{FrameTimeMeter.Name(bucket)}: {FrameTimeMeter.Milliseconds(bucket) / frames:F3} ms/frame, "
                    + $"{(float)FrameTimeMeter.Calls(bucket) / frames:F1} calls");
            }
        }

        /// <summary>Draws the lines on a dark panel. Called from the plug-in's OnGUI.</summary>
        internal static void Draw()
        {
            if (!Settings.ShowOverlay || _lines.Count == 0) return;
            Rect panel = new Rect(8f, 8f, Width, _lines.Count * LineHeight + 8f);
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = previous;
            for (int i = 0; i < _lines.Count; i++)
                GUI.Label(new Rect(panel.x + 6f, panel.y + 4f + i * LineHeight, Width - 12f, LineHeight), _lines[i]);
        }
    }
}
