using UnityEngine;

namespace REPOFidelity.Upscalers
{
    /// <summary>
    /// Runs the neural renderer from the plug-in's per-frame tick: started while the upscaler
    /// setting asks for DLSS (or Auto) on a supported GPU, fed the game's world texture each frame,
    /// and disposed when the setting leaves it.
    /// </summary>
    internal static class NeuralPass
    {
        private static NeuralRenderer _renderer;
        private static Camera _camera;
        private static RenderTexture _texture;
        private static int _screenWidth;
        private static int _screenHeight;

        /// <summary>Whether a renderer is running.</summary>
        internal static bool Active => _renderer != null;

        private static bool ModeWanted =>
            Settings.ModEnabled
            && (Settings.UpscaleModeSetting == UpscaleMode.DLSS || Settings.UpscaleModeSetting == UpscaleMode.Auto);

        /// <summary>
        /// Once a frame. The probe runs once, on the first frame that wants the pass; when it fails
        /// (no model beside the plug-in, no NGX session) it has logged why and nothing more runs. A
        /// new camera or world texture (a new level) gets a new renderer, a new screen size a rebuild.
        /// </summary>
        internal static void Tick()
        {
            if (!ModeWanted || !NeuralSupport.IsSupportedGpu(SystemInfo.graphicsDeviceName) || !NeuralRenderer.Probe())
            {
                Stop();
                return;
            }
            RenderTextureMain main = RenderTextureMain.instance;
            RenderTexture texture = main != null ? main.renderTexture : null;
            Camera camera = MainCamera(main, texture);
            if (texture == null || camera == null)
            {
                Stop();
                return;
            }
            if (_renderer == null || camera != _camera || texture != _texture)
            {
                Stop();
                // A renderer whose feature could not be created stays in place, disabled, so the
                // failure is logged once rather than every frame.
                _renderer = new NeuralRenderer();
                _renderer.Initialize(camera, texture.width, texture.height, texture.format);
                _camera = camera;
                _texture = texture;
                _screenWidth = Screen.width;
                _screenHeight = Screen.height;
            }
            else if (Screen.width != _screenWidth || Screen.height != _screenHeight)
            {
                _screenWidth = Screen.width;
                _screenHeight = Screen.height;
                _renderer.OnResolutionChanged(texture.width, texture.height);
            }
            _renderer.Apply(texture);
        }

        /// <summary>What the pass is doing, for the overlay.</summary>
        internal static string Describe()
        {
            if (_renderer != null)
                return _renderer.Disabled ? "unavailable (pass disabled, see the log)" : $"neural {_renderer.WorkingWidth}x{_renderer.WorkingHeight}";
            if (!ModeWanted) return "off";
            if (!NeuralSupport.IsSupportedGpu(SystemInfo.graphicsDeviceName)) return "GPU not supported";
            return NeuralRenderer.Ready ? "waiting for the game camera" : "unavailable (" + NeuralRenderer.Reason + ")";
        }

        /// <summary>
        /// The game's main render camera: the first of RenderTextureMain's cameras drawing into the
        /// world texture, else Camera.main.
        /// </summary>
        private static Camera MainCamera(RenderTextureMain main, RenderTexture texture)
        {
            if (main != null && main.cameras != null && texture != null)
            {
                foreach (Camera camera in main.cameras)
                    if (camera != null && camera.targetTexture == texture) return camera;
            }
            return Camera.main;
        }

        private static void Stop()
        {
            if (_renderer != null)
            {
                _renderer.Dispose();
                Plugin.Log.LogDebug("Neural: pass stopped");
            }
            _renderer = null;
            _camera = null;
            _texture = null;
        }
    }
}
