using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace REPOFidelity
{
    /// <summary>
    /// Auto-tune: tries the presets from Ultra down, measures the frame times of each, and keeps the
    /// best one whose frames hold the budget. It runs as a coroutine on the plug-in, one preset after
    /// another, while the game goes on.
    /// </summary>
    internal static class OptimizerBenchmark
    {
        /// <summary>Frames of the first half second after a switch are not measured.</summary>
        private const float WarmupSeconds = 0.5f;

        private const float MeasureSeconds = 2f;

        /// <summary>60 frames a second.</summary>
        private const float BudgetMs = 1000f / 60f;

        /// <summary>
        /// Frames paced by vertical sync land on the budget itself, so up to 5% over still counts as
        /// holding it.
        /// </summary>
        private const float BudgetTolerance = 1.05f;

        /// <summary>The measured frame time is the 90th percentile: one slow frame in ten is allowed.</summary>
        private const float Percentile = 0.9f;

        private static readonly QualityPreset[] Order =
            { QualityPreset.Ultra, QualityPreset.High, QualityPreset.Medium, QualityPreset.Low };

        private static MonoBehaviour _host;
        private static Coroutine _routine;
        private static QualityPreset _before;

        internal static bool Running { get; private set; }

        /// <summary>What auto-tune is doing, or what it chose or why it stopped. Empty before the first run.</summary>
        internal static string Status { get; private set; } = "";

        /// <summary>Starts auto-tune, unless it is running or the plug-in is not.</summary>
        internal static void Launch()
        {
            // A run whose plug-in was destroyed under it is over.
            if (Running && _host != null) return;
            if (Running) Stop();
            MonoBehaviour host = Plugin.Instance;
            if (host == null || !host.isActiveAndEnabled)
            {
                Status = "Auto-tune needs the plug-in running.";
                return;
            }
            _before = Settings.Preset;
            _host = host;
            Running = true;
            Status = "Auto-tune starting";
            Plugin.Log.LogInfo($"Auto-tune started (preset was {_before})");
            _routine = host.StartCoroutine(Run());
        }

        /// <summary>Stops auto-tune and puts back the preset in effect before it started.</summary>
        internal static void Abort()
        {
            if (!Running) return;
            if (_host != null && _routine != null) _host.StopCoroutine(_routine);
            Stop();
            Settings.Preset = _before;
            Status = $"Auto-tune stopped; preset {_before} restored.";
            Plugin.Log.LogInfo(Status);
        }

        private static void Stop()
        {
            Running = false;
            _routine = null;
            _host = null;
        }

        private static IEnumerator Run()
        {
            var samples = new List<float>();
            QualityPreset chosen = QualityPreset.Low;
            float chosenMs = 0f;
            for (int i = 0; i < Order.Length; i++)
            {
                QualityPreset preset = Order[i];
                Settings.Preset = preset;
                string step = $"{preset} ({i + 1}/{Order.Length})";

                Status = "Auto-tune: warming up " + step;
                float until = Time.unscaledTime + WarmupSeconds;
                while (Time.unscaledTime < until) yield return null;

                Status = "Auto-tune: measuring " + step;
                samples.Clear();
                until = Time.unscaledTime + MeasureSeconds;
                while (Time.unscaledTime < until)
                {
                    yield return null;
                    samples.Add(Time.unscaledDeltaTime * 1000f);
                }

                float ms = PercentileOf(samples, Percentile);
                Plugin.Log.LogInfo($"Auto-tune: {preset} {ms:F1} ms (90th percentile of {samples.Count} frames, budget {BudgetMs:F1} ms)");
                chosen = preset;
                chosenMs = ms;
                // The first preset that holds the budget is the best one; Low is kept when none does.
                if (ms <= BudgetMs * BudgetTolerance) break;
            }

            Stop();
            Settings.AutoTunedPreset = chosen;
            Settings.Preset = chosen;
            Status = $"Auto-tune chose {chosen}: {chosenMs:F1} ms per frame (budget {BudgetMs:F1} ms).";
            Plugin.Log.LogInfo(Status);
        }

        private static float PercentileOf(List<float> values, float fraction)
        {
            if (values.Count == 0) return 0f;
            var sorted = new List<float>(values);
            sorted.Sort();
            int index = (int)Math.Ceiling(fraction * sorted.Count) - 1;
            return sorted[Math.Max(0, Math.Min(sorted.Count - 1, index))];
        }
    }
}
