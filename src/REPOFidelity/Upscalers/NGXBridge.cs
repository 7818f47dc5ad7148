using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace REPOFidelity.Upscalers
{
    /// <summary>
    /// Bindings to NGXBridge, the module's native library beside the plug-in, which drives the GPU
    /// vendor's NGX runtime on the game's graphics device. Results are NGX result codes, 1 for
    /// success (see <see cref="NeuralSupport.ResultName"/>). Features are native handles.
    /// </summary>
    internal static class NGXBridge
    {
        private const string Library = "NGXBridge";

        private static bool _session;
        private static bool _failed;

        /// <summary>
        /// Opens the NGX session once per process, with the game's data folder for the runtime's
        /// own files. A missing library or a refused session is logged once and stays final.
        /// </summary>
        internal static bool EnsureSession()
        {
            if (_session) return true;
            if (_failed) return false;
            try
            {
                int result = NGXBridge_Init(Application.persistentDataPath);
                if (result != NeuralSupport.ResultSuccess)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("NGX: session refused (" + NeuralSupport.ResultName(result) + ")");
                    return false;
                }
                _session = true;
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            {
                _failed = true;
                Plugin.Log.LogWarning("NGX: native bridge " + Library + " not usable: " + ex.Message);
                return false;
            }
        }

        /// <summary>Opens the NGX session on the game's device.</summary>
        [DllImport(Library, CharSet = CharSet.Ansi)]
        private static extern int NGXBridge_Init(string appDataPath);

        /// <summary>Loads the neural model; 1 when it is ready.</summary>
        [DllImport(Library)]
        internal static extern int NGXBridge_NeuralInit();

        /// <summary>Writes why the model is or is not ready, at most <paramref name="capacity"/> characters.</summary>
        [DllImport(Library, CharSet = CharSet.Ansi)]
        internal static extern void NGXBridge_NeuralReason(StringBuilder reason, int capacity);

        /// <summary>The result code of the last <see cref="NGXBridge_NeuralInit"/>.</summary>
        [DllImport(Library)]
        internal static extern int NGXBridge_NeuralLastInitResult();

        /// <summary>Drops the scratch memory features share, before a rebuild and on shutdown.</summary>
        [DllImport(Library)]
        internal static extern void NGXBridge_ClearSharedCache();

        /// <summary>
        /// Creates a feature that renders <paramref name="renderWidth"/> x <paramref name="renderHeight"/>
        /// input into <paramref name="outputWidth"/> x <paramref name="outputHeight"/>. Returns zero on
        /// failure, with the reason in <paramref name="result"/>.
        /// </summary>
        [DllImport(Library)]
        internal static extern nint NGXBridge_NeuralCreate(uint outputWidth, uint outputHeight, uint renderWidth, uint renderHeight,
            uint style, float intensity, float detail, float lighting, int autoMask, float maxRatio, out int result);

        /// <summary>Output gain, 1 to 2, for every feature.</summary>
        [DllImport(Library)]
        internal static extern void NGXBridge_NeuralSetGain(float gain);

        /// <summary>
        /// Evaluates one frame: colour, depth and motion textures in, output texture written. Motion
        /// vectors are scaled by the two factors; <paramref name="reset"/> drops the history.
        /// </summary>
        [DllImport(Library)]
        internal static extern int NGXBridge_NeuralEval(nint feature, nint color, nint depth, nint motion, nint output,
            uint renderWidth, uint renderHeight, float motionScaleX, float motionScaleY, int reversedDepth, int reset);

        /// <summary>GPU milliseconds of the last evaluation of that kind (<see cref="NeuralSupport.GpuTimingNeural"/> and the like).</summary>
        [DllImport(Library)]
        internal static extern float NGXBridge_LastGpuMs(int timing);

        [DllImport(Library)]
        internal static extern void NGXBridge_NeuralRelease(nint feature);
    }
}
