/*
 * Holds stateless helpers that check whether a GPU name qualifies, turn percentage settings into
 * clamped float factors and a style code, compute a reduced working resolution, and map native
 * integer result codes to readable names. Every member is a constant or a static function with no
 * shared mutable state, so callers may use them in any order.
 */
using System;
using System.Text.RegularExpressions;

namespace REPOFidelity
{
    internal static class NeuralSupport
    {
        internal const long MinModelBytes = 100000000L;
        internal const int PercentMin = 0;
        internal const int PercentMax = 200;
        internal const int StrengthPercentMax = 200;
        internal const int ResolutionPercentMin = 25;
        internal const int ResolutionPercentMax = 100;
        internal const int ResolutionPercentDefault = 75;
        private const int WorkingMin = 64;
        internal const float MaxRatioMin = 1.0f;
        internal const float MaxRatioMax = 16.0f;
        internal const float MaxRatioDefault = 4.0f;

        internal const int GpuTimingDlss = 0;
        internal const int GpuTimingNeural = 1;
        internal const int ResultSuccess = 1;

        /// <summary>
        /// Null or empty names return false before the regex runs.
        /// </summary>
        internal static bool IsSupportedGpu(string gpuName) =>
            !string.IsNullOrEmpty(gpuName) && Rtx50.IsMatch(gpuName);

        internal static float PercentToStrength(int percent) =>
            (float)Math.Max(0, Math.Min(PercentMax, percent)) / 100.0f;

        internal static float PercentToIntensity(int percent) =>
            (float)Math.Max(0, Math.Min(ResolutionPercentMax, percent)) / 100.0f;

        /// <summary>
        /// The lower bound here is ResolutionPercentMax, so the gain never drops below 1.0: 50
        /// gives 1.0, 150 gives 1.5 and 300 gives 2.0.
        /// </summary>
        internal static float PercentToGain(int percent) =>
            (float)Math.Max(ResolutionPercentMax, Math.Min(StrengthPercentMax, percent)) / 100.0f;

        /// <summary>
        /// Any look other than Natural or Cinematic maps to 0.
        /// </summary>
        internal static uint StyleValue(NeuralLook look) =>
            look == NeuralLook.Natural ? 1u : look == NeuralLook.Cinematic ? 2u : 0u;

        internal static (int Width, int Height) WorkingSize(int outputWidth, int outputHeight, int percent)
        {
            var clamped = Math.Max(ResolutionPercentMin, Math.Min(ResolutionPercentMax, percent));
            // At the upper bound the output size is returned as is, lifted only to at least 1 so a
            // zero size never comes back.
            if (clamped >= ResolutionPercentMax)
            {
                return (Math.Max(outputWidth, 1), Math.Max(outputHeight, 1));
            }

            // Each side is scaled, rounded, raised to at least 64, made even by clearing the low
            // bit, then capped at the output size; 1920x1080 at 75 gives 1440x810, and a request
            // of 10 is clamped to 25, giving 480x270.
            var w = Math.Max(WorkingMin, (int)Math.Round(outputWidth * clamped / 100.0)) & ~1;
            var h = Math.Max(WorkingMin, (int)Math.Round(outputHeight * clamped / 100.0)) & ~1;
            return (Math.Min(w, outputWidth), Math.Min(h, outputHeight));
        }

        internal static bool IsFormatRejection(int result)
        {
            // Both constants reinterpret the unsigned bits as a negative int to match raw results;
            // they are the codes ResultName calls UnsupportedInputFormat and UnsupportedFormat.
            const int unsupportedInputFormat = unchecked((int)0xBAD00008);
            const int unsupportedFormat = unchecked((int)0xBAD0000E);
            return result == unsupportedInputFormat || result == unsupportedFormat;
        }

        internal static string ResultName(int result)
        {
            const uint unsupportedInputFormat = 0xBAD00008u;

            // Casting to uint keeps the bit pattern, so negative int results match the unsigned
            // case labels.
            switch ((uint)result)
            {
                case 0u: return "BridgeUnavailable";
                case ResultSuccess: return "Success";
                case 0xBAD00000u: return "Fail";
                case 0xBAD00001u: return "FeatureNotSupported";
                case 0xBAD00002u: return "PlatformError";
                case 0xBAD00003u: return "FeatureAlreadyExists";
                case 0xBAD00004u: return "FeatureNotFound";
                case 0xBAD00005u: return "InvalidParameter";
                case 0xBAD00006u: return "ScratchBufferTooSmall";
                case 0xBAD00007u: return "NotInitialized";
                case unsupportedInputFormat: return "UnsupportedInputFormat";
                case 0xBAD00009u: return "RWFlagMissing";
                case 0xBAD0000Au: return "MissingInput";
                case 0xBAD0000Bu: return "UnableToInitializeFeature";
                case 0xBAD0000Cu: return "OutOfDate";
                case 0xBAD0000Du: return "OutOfGPUMemory";
                case 0xBAD0000Eu: return "UnsupportedFormat";
                case 0xBAD0000Fu: return "UnableToWriteToAppDataPath";
                case 0xBAD00010u: return "UnsupportedParameter";
                case 0xBAD00011u: return "Denied";
                case 0xBAD00012u: return "NotImplemented";
                // Unknown codes come back as eight hex digits, so -1 reads 0xFFFFFFFF.
                default: return $"0x{(uint)result:X8}";
            }
        }

        /// <summary>
        /// Matches RTX, optional whitespace and a four-digit number starting with 5, ignoring case,
        /// so RTX 5090 and rtx5070 pass while RTX 4090 and RTX 50900 do not.
        /// </summary>
        private static readonly Regex Rtx50 = new Regex(@"\bRTX\s*5\d{3}\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    }
}
