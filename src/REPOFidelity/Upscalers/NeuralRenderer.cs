/*
 * Runs a native neural image pass over a camera's rendered frame and writes the result back into
 * the game's render texture. Probe checks once per process whether the pass is usable, and the
 * result is shared by every instance. Initialize records the camera and sizes, then Rebuild
 * allocates textures, hooks depth and motion capture onto the camera and creates a native feature
 * handle. Each frame, Apply sends the color, depth and motion textures to NGXBridge and copies the
 * output back. It can also resize, switch color paths or disable itself after repeated failures.
 * Dispose releases everything Rebuild created.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace REPOFidelity.Upscalers
{
    internal sealed class NeuralRenderer : IDisposable
    {
        /// <summary>
        /// Number of consecutive failed evaluations after which OnEvalFailed disables the pass.
        /// </summary>
        private const int MaxFailStreak = 30;
        /// <summary>
        /// Number of Apply calls after a rebuild during which a frame-size mismatch skips the frame
        /// instead of rebuilding again.
        /// </summary>
        private const int RebuildCooldownFrames = 30;
        /// <summary>
        /// Apply logs GPU timing once every this many successful evaluations.
        /// </summary>
        private const int TimingLogFrames = 900;

        /// <summary>
        /// Static, so one probe result is shared by all instances. _probed is set before any check,
        /// so a failed probe is never retried.
        /// </summary>
        private static bool _probed;
        private static bool _ready;
        private static string _reason = "not probed";

        private Camera _camera;
        /// <summary>
        /// Native feature handle. Zero means no feature exists, and Apply does nothing.
        /// </summary>
        private nint _handle;
        /// <summary>
        /// Model working size, taken from NeuralSupport.WorkingSize. The depth and motion textures
        /// are allocated at this size.
        /// </summary>
        private int _renderWidth, _renderHeight;
        private int _outputWidth, _outputHeight;
        private RenderTextureFormat _gameFormat;
        /// <summary>
        /// Holds only Direct or Half. Initialize maps any setting other than Half to Direct, and
        /// OnEvalFailed can switch the value to Half.
        /// </summary>
        private NeuralColorPath _path;

        private RenderTexture _output;
        private RenderTexture _halfIn;
        private RenderTexture _halfOut;
        private RenderTexture _linearIn;
        private RenderTexture _linearOut;
        private RenderTexture _depthRT;
        private RenderTexture _motionRT;
        private CommandBuffer _depthCmd;
        private CommandBuffer _motionCmd;

        /// <summary>
        /// When set, the next evaluation passes reset=1. It clears only after a successful
        /// evaluation.
        /// </summary>
        private bool _needsReset;
        private bool _wasBypassed;

        private int _failStreak;
        private int _framesSinceRebuild;
        private bool _disabled;
        private int _frameLog;
        private int _timingFrames;

        internal static bool Ready => _ready;
        internal static string Reason => _reason;

        internal bool Disabled => _disabled;
        internal int WorkingWidth => _renderWidth;
        internal int WorkingHeight => _renderHeight;

        internal static string ModelPath =>
            Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "", "nvngx_dlssnr.dll");

        // ---------- Probe ----------

        internal static bool Probe()
        {
            if (_probed)
                return _ready;
            _probed = true;
            try
            {
                // Fails early if the model file is absent or smaller than
                // NeuralSupport.MinModelBytes.
                string modelPath = ModelPath;
                if (!File.Exists(modelPath) || new FileInfo(modelPath).Length < NeuralSupport.MinModelBytes)
                {
                    _reason = "nvngx_dlssnr.dll missing or truncated";
                    Plugin.Log.LogWarning("Neural: " + _reason + "; neural rendering disabled. Reinstall the mod.");
                    return false;
                }

                if (!NGXBridge.EnsureSession())
                {
                    _reason = "NGX session unavailable";
                    Plugin.Log.LogWarning("Neural: NGX session unavailable; neural rendering disabled");
                    return false;
                }

                _ready = NGXBridge.NGXBridge_NeuralInit() == NeuralSupport.ResultSuccess;
                StringBuilder reason = new StringBuilder(256);
                NGXBridge.NGXBridge_NeuralReason(reason, reason.Capacity);
                _reason = reason.ToString();

                if (_ready)
                {
                    // Integer division truncates, so a 52,428,800-byte file logs as 50 MB.
                    Plugin.Log.LogInfo("Neural rendering ready (" + (new FileInfo(modelPath).Length / 1024L / 1024L) + " MB model)");
                }
                else
                {
                    Plugin.Log.LogWarning("Neural rendering unavailable: " + _reason
                        + " (init " + NeuralSupport.ResultName(NGXBridge.NGXBridge_NeuralLastInitResult()) + ")");
                }
                return _ready;
            }
            catch (Exception ex)
            {
                // The exception type name becomes the cached reason, and _ready stays false.
                _reason = ex.GetType().Name;
                Plugin.Log.LogWarning("Neural probe failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        // ---------- Lifecycle ----------

        internal bool Initialize(Camera camera, int outputWidth, int outputHeight, RenderTextureFormat gameFormat)
        {
            _camera = camera;
            // Sizes are set before Rebuild because it allocates textures and creates the feature
            // from these fields.
            SetSizes(outputWidth, outputHeight);
            _gameFormat = gameFormat;
            // This is the only place _disabled is cleared. Rebuild and OnResolutionChanged leave
            // it set, so a disabled pass needs Initialize to resume.
            _disabled = false;
            _failStreak = 0;
            _framesSinceRebuild = 0;

            NeuralColorPath pref = Settings.NeuralColorPathSetting;
            _path = pref == NeuralColorPath.Half ? NeuralColorPath.Half : NeuralColorPath.Direct;

            // Removing the handler before adding it keeps a single subscription when Initialize is
            // called more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;

            return Rebuild();
        }

        private void SetSizes(int outputWidth, int outputHeight)
        {
            // Clamps each dimension to at least 1, so a 0x0 request becomes 1x1 before the working
            // size is derived.
            _outputWidth = Mathf.Max(outputWidth, 1);
            _outputHeight = Mathf.Max(outputHeight, 1);
            (int width, int height) working = NeuralSupport.WorkingSize(_outputWidth, _outputHeight, Settings.NeuralResolution);
            _renderWidth = working.width;
            _renderHeight = working.height;
        }

        private bool Rebuild()
        {
            // Returns false if the probe did not succeed or Initialize has not supplied a camera,
            // which includes any call after Dispose.
            if (!_ready || _camera == null) return false;

            // The old feature and textures are freed before new ones are made. Because
            // ReleaseTextures also detaches the capture command buffers, SetupCapture never
            // attaches them twice.
            ReleaseFeature();
            ReleaseTextures();
            NGXBridge.NGXBridge_ClearSharedCache();
            CreateTextures();
            SetupCapture();

            int createResult;
            nint handle = NGXBridge.NGXBridge_NeuralCreate(
                (uint)_outputWidth, (uint)_outputHeight,
                (uint)_renderWidth, (uint)_renderHeight,
                NeuralSupport.StyleValue(Settings.NeuralLookSetting),
                NeuralSupport.PercentToIntensity(Settings.NeuralStrength),
                NeuralSupport.PercentToStrength(Settings.NeuralDetail),
                NeuralSupport.PercentToStrength(Settings.NeuralLighting),
                Settings.NeuralAutoMask ? 1 : 0,
                Settings.NeuralMaxRatio,
                out createResult);

            if (handle == IntPtr.Zero)
            {
                Plugin.Log.LogError("Neural: feature creation failed (" + NeuralSupport.ResultName(createResult) + ")");
                // On failure the textures and capture stay allocated, but the disabled flag makes
                // Apply return early.
                _disabled = true;
                return false;
            }

            _handle = handle;
            NGXBridge.NGXBridge_NeuralSetGain(NeuralSupport.PercentToGain(Settings.NeuralStrength));
            // A new feature starts with a reset frame. Clearing the counters restarts both the
            // resize cooldown and the timing log.
            _needsReset = true;
            _timingFrames = 0;
            _framesSinceRebuild = 0;

            Plugin.Log.LogDebug("Neural: frame " + _outputWidth + "x" + _outputHeight + ", model " + _renderWidth + "x" + _renderHeight + ", "
                + Settings.NeuralLookSetting + " " + Settings.NeuralStrength + "/" + Settings.NeuralDetail + "/" + Settings.NeuralLighting
                + "%, path " + _path);
            return true;
        }

        private void CreateTextures()
        {
            // The Direct path only needs one output texture in the game's format, because the game
            // texture itself is passed as input.
            if (_path == NeuralColorPath.Direct)
            {
                _output = new RenderTexture(_outputWidth, _outputHeight, 0, _gameFormat) { filterMode = FilterMode.Point, enableRandomWrite = true };
                _output.Create();
                Clear(_output);
                return;
            }

            // The Half path uses two ARGBHalf textures for the native call and two linear textures
            // in the game's format. These linear textures let Graphics.CopyTexture move data
            // between the game texture and the pipeline.
            _halfIn = new RenderTexture(_outputWidth, _outputHeight, 0, RenderTextureFormat.ARGBHalf)
            { filterMode = FilterMode.Point, enableRandomWrite = true };
            _halfOut = new RenderTexture(_outputWidth, _outputHeight, 0, RenderTextureFormat.ARGBHalf)
            { filterMode = FilterMode.Point, enableRandomWrite = true };
            _linearIn = new RenderTexture(_outputWidth, _outputHeight, 0, _gameFormat, RenderTextureReadWrite.Linear)
            { filterMode = FilterMode.Point };
            _linearOut = new RenderTexture(_outputWidth, _outputHeight, 0, _gameFormat, RenderTextureReadWrite.Linear)
            { filterMode = FilterMode.Point };

            _halfIn.Create();
            _halfOut.Create();
            _linearIn.Create();
            _linearOut.Create();
            Clear(_halfOut);
        }

        private static void Clear(RenderTexture rt)
        {
            // Saves and restores RenderTexture.active so the caller's render target is unchanged
            // after the clear.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = previous;
        }

        // ---------- Input capture ----------

        private void SetupCapture()
        {
            _depthRT = new RenderTexture(_renderWidth, _renderHeight, 0, RenderTextureFormat.RFloat)
            { filterMode = FilterMode.Point, enableRandomWrite = true };
            _depthRT.Create();

            _depthCmd = new CommandBuffer { name = "Neural Depth" };
            // Copies the camera's built-in depth into an RFloat texture at working size after the
            // depth texture is rendered.
            _depthCmd.Blit(BuiltinRenderTextureType.Depth, _depthRT);

            _motionRT = new RenderTexture(_renderWidth, _renderHeight, 0, RenderTextureFormat.RGHalf)
            { filterMode = FilterMode.Point, enableRandomWrite = true };
            _motionRT.Create();

            _motionCmd = new CommandBuffer { name = "Neural MV" };
            // Copies the camera's motion vectors into an RGHalf texture at working size at the end
            // of the camera's rendering.
            _motionCmd.Blit(BuiltinRenderTextureType.MotionVectors, _motionRT);

            _camera.AddCommandBuffer(CameraEvent.AfterDepthTexture, _depthCmd);
            _camera.AddCommandBuffer(CameraEvent.AfterEverything, _motionCmd);
        }

        /// <summary>
        /// After a scene load, the next evaluation runs with reset=1.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => _needsReset = true;

        // ---------- Per-frame ----------

        internal void Apply(RenderTexture gameRT)
        {
            if (_disabled || _handle == IntPtr.Zero || gameRT == null || !gameRT.IsCreated())
                return;

            if (Settings.NeuralBypassed)
            {
                // While bypassed, nothing is evaluated. The flag makes the first frame after
                // bypass ends start with a reset.
                _wasBypassed = true;
                return;
            }

            if (_wasBypassed)
            {
                _wasBypassed = false;
                _needsReset = true;
            }

            // Counts only Apply calls that get past the bypass check. Rebuild sets it back to
            // zero.
            _framesSinceRebuild++;

            // Resolution follows the game; rebuild on size change, but not
            // continuously during a drag.
            if (gameRT.width != _outputWidth || gameRT.height != _outputHeight)
            {
                // Within RebuildCooldownFrames calls of the last rebuild, a size mismatch skips the
                // pass for that frame instead of rebuilding.
                if (_framesSinceRebuild < RebuildCooldownFrames) return;
                // For example, with the feature built for 1920x1080 and a 2560x1440 game texture,
                // calls 1 to 29 after the rebuild skip the frame. Once the counter reaches 30, the
                // sizes and format are adopted and Rebuild runs.
                SetSizes(gameRT.width, gameRT.height);
                _gameFormat = gameRT.format;
                if (!Rebuild()) return;
            }

            nint colorPtr, outputPtr;

            if (_path == NeuralColorPath.Direct)
            {
                colorPtr = gameRT.GetNativeTexturePtr();
                outputPtr = _output.GetNativeTexturePtr();
            }
            else
            {
                // The Half path copies the frame into a linear texture of the same size and
                // format, then blits it into the half-float input.
                Graphics.CopyTexture(gameRT, _linearIn);
                Graphics.Blit(_linearIn, _halfIn);
                colorPtr = _halfIn.GetNativeTexturePtr();
                outputPtr = _halfOut.GetNativeTexturePtr();
            }

            int result = NGXBridge.NGXBridge_NeuralEval(
                _handle,
                colorPtr,
                _depthRT != null ? _depthRT.GetNativeTexturePtr() : IntPtr.Zero,
                _motionRT != null ? _motionRT.GetNativeTexturePtr() : IntPtr.Zero,
                outputPtr,
                (uint)_renderWidth, (uint)_renderHeight,
                -(float)_renderWidth, -(float)_renderHeight,
                SystemInfo.usesReversedZBuffer ? 1 : 0,
                _needsReset ? 1 : 0);

            if (result != NeuralSupport.ResultSuccess)
            {
                OnEvalFailed(result);
                return;
            }

            // Only a successful evaluation clears the reset request and the failure streak.
            _needsReset = false;
            _failStreak = 0;
            if (++_timingFrames % TimingLogFrames == 0)
            {
                Plugin.Log.LogDebug("Neural: GPU " + NGXBridge.NGXBridge_LastGpuMs(NeuralSupport.GpuTimingNeural).ToString("F2") + " ms at "
                    + _renderWidth + "x" + _renderHeight + " for " + _outputWidth + "x" + _outputHeight);
            }

            if (_path == NeuralColorPath.Direct)
            {
                // The game texture is overwritten only after a successful evaluation. Failed
                // frames leave it untouched.
                Graphics.CopyTexture(_output, gameRT);
                return;
            }

            // Reverses the input conversion: half-float output is blitted to a linear texture,
            // then copied into the game texture.
            Graphics.Blit(_halfOut, _linearOut);
            Graphics.CopyTexture(_linearOut, gameRT);
        }

        private void OnEvalFailed(int result)
        {
            _failStreak++;
            // _frameLog is never reset, so this warning is logged at most five times per instance.
            if (_frameLog++ < 5)
            {
                Plugin.Log.LogWarning("Neural: evaluate failed (" + NeuralSupport.ResultName(result) + ") "
                    + _outputWidth + "x" + _outputHeight + " path " + _path);
            }

            // A rejected input format on the automatic path falls back to the
            // 16-bit copy instead of giving up.
            if (NeuralSupport.IsFormatRejection(result) && _path == NeuralColorPath.Direct
                && Settings.NeuralColorPathSetting == NeuralColorPath.Auto)
            {
                Plugin.Log.LogInfo("Neural: switching to the 16-bit color path");
                _path = NeuralColorPath.Half;
                Rebuild();
                return;
            }

            if (_failStreak >= MaxFailStreak)
            {
                Plugin.Log.LogWarning("Neural: " + _failStreak + " frames refused in a row (last "
                    + NeuralSupport.ResultName(result) + "); pass disabled until the pipeline rebuilds");
                // From here on, Apply returns immediately until Initialize runs again.
                _disabled = true;
            }
        }

        internal void OnResolutionChanged(int outputWidth, int outputHeight)
        {
            // Rebuilds immediately, ignoring the cooldown and keeping the current _gameFormat. A
            // false result from Rebuild is ignored.
            SetSizes(outputWidth, outputHeight);
            Rebuild();
        }

        // ---------- Cleanup ----------

        private void ReleaseFeature()
        {
            // Zeroing the handle makes repeated calls harmless.
            if (_handle == IntPtr.Zero) return;
            NGXBridge.NGXBridge_NeuralRelease(_handle);
            _handle = IntPtr.Zero;
        }

        private void ReleaseTextures()
        {
            // Command buffers are detached from the camera before they are disposed. The camera
            // check covers calls made before Initialize.
            if (_camera != null)
            {
                if (_depthCmd != null)
                    _camera.RemoveCommandBuffer(CameraEvent.AfterDepthTexture, _depthCmd);
                if (_motionCmd != null)
                    _camera.RemoveCommandBuffer(CameraEvent.AfterEverything, _motionCmd);
            }

            _depthCmd?.Dispose();
            _depthCmd = null;
            _motionCmd?.Dispose();
            _motionCmd = null;

            Release(ref _depthRT);
            Release(ref _motionRT);
            Release(ref _output);
            Release(ref _halfIn);
            Release(ref _halfOut);
            Release(ref _linearIn);
            Release(ref _linearOut);
        }

        private static void Release(ref RenderTexture rt)
        {
            // Releases the GPU memory, destroys the object and clears the caller's field, so a
            // second call is a no-op.
            if (rt == null) return;
            rt.Release();
            UnityEngine.Object.Destroy(rt);
            rt = null;
        }

        public void Dispose()
        {
            // Unsubscribes from scene loads and frees the feature, textures and shared cache.
            // Clearing the camera makes any later Rebuild return false.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            ReleaseFeature();
            ReleaseTextures();
            NGXBridge.NGXBridge_ClearSharedCache();
            _camera = null;
        }
    }
}
