using System;
using System.Diagnostics;

namespace REPOFidelity
{
    /// <summary>
    /// Adds up the time the CPU patches spend, per patch ("bucket"), for the overlay. The overlay
    /// reads the totals a few times a second and then starts a new window with <see cref="Reset"/>.
    /// </summary>
    internal static class FrameTimeMeter
    {
        internal const int SemiFuncCache = 0;
        internal const int PhysGrabObjectFix = 1;
        internal const int LightManagerBatch = 2;
        internal const int EnemyDirectorThrottle = 3;

        /// <summary>How many buckets there are.</summary>
        internal const int BucketCount = 4;

        private static readonly string[] Names = { "Enemy nearest object", "Idle props", "Light batch", "Enemy director" };
        private static readonly long[] _ticks = new long[BucketCount];
        private static readonly int[] _calls = new int[BucketCount];

        /// <summary>A timestamp to hand to <see cref="End"/>.</summary>
        internal static long Begin() => Stopwatch.GetTimestamp();

        /// <summary>Adds the time since <paramref name="t0"/> and one call to the bucket.</summary>
        internal static void End(int bucket, long t0)
        {
            _ticks[bucket] += Stopwatch.GetTimestamp() - t0;
            _calls[bucket]++;
        }

        internal static string Name(int bucket) => Names[bucket];

        /// <summary>Milliseconds added to the bucket since the last <see cref="Reset"/>.</summary>
        internal static double Milliseconds(int bucket) => _ticks[bucket] * 1000.0 / Stopwatch.Frequency;

        /// <summary>Calls counted in the bucket since the last <see cref="Reset"/>.</summary>
        internal static int Calls(int bucket) => _calls[bucket];

        /// <summary>Empties every bucket.</summary>
        internal static void Reset()
        {
            Array.Clear(_ticks, 0, BucketCount);
            Array.Clear(_calls, 0, BucketCount);
        }
    }
}
