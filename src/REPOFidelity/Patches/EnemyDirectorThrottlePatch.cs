using HarmonyLib;
using UnityEngine;

namespace REPOFidelity.Patches
{
    // ══════════════════════════════════════════════════════════════════════
    //  EnemyDirector.Update — run the director at most every 0.1 s
    // ══════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    internal static class EnemyDirectorThrottlePatch
    {
        /// <summary>Shortest time between two runs of the director's Update, in game time.</summary>
        internal const float Interval = 0.1f;

        private static EnemyDirector _director;
        private static float _lastRun;

        /// <summary>
        /// Returning false skips the director's Update for this frame. It runs when no run is
        /// remembered, for a new director, when the interval has passed, and when game time went
        /// back (a new session). The original runs every frame while the mod or the CPU patches are
        /// off.
        /// </summary>
        private static bool Prefix(EnemyDirector __instance)
        {
            if (!Settings.ModEnabled) return true;
            if (!Settings.CpuPatchesActive) return true;
            long t0 = FrameTimeMeter.Begin();

            float now = Time.time;
            bool run = _director == null || _director != __instance || now - _lastRun >= Interval || now < _lastRun;
            if (run)
            {
                _director = __instance;
                _lastRun = now;
            }

            FrameTimeMeter.End(FrameTimeMeter.EnemyDirectorThrottle, t0);
            return run;
        }

        /// <summary>
        /// Forgets the last run, so the director of a newly generated level runs on its first frame.
        /// </summary>
        internal static void ResetCache()
        {
            _director = null;
            _lastRun = 0f;
        }
    }
}
