using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using REPOFidelity.Patches;
using UnityEngine;

namespace REPOFidelity
{
    /// <summary>
    /// Overall quality level. Auto resolves to what auto-tune chose, or failing that to Medium.
    /// </summary>
    internal enum QualityPreset
    {
        Auto,
        Low,
        Medium,
        High,
        Ultra
    }

    /// <summary>
    /// Which upscaler renders the frame. Auto and DLSS use the neural renderer where the GPU
    /// supports it.
    /// </summary>
    internal enum UpscaleMode
    {
        Auto,
        DLSS,
        FSR_Temporal,
        Off
    }

    /// <summary>The anti-aliasing the user asked for.</summary>
    internal enum AAMode
    {
        Auto,
        SMAA,
        FXAA,
        Off
    }

    /// <summary>
    /// How the neural renderer hands the frame to the GPU runtime: straight from the game's texture
    /// (Direct), through a 16-bit copy (Half), or Direct with a fall-back to Half (Auto).
    /// </summary>
    internal enum NeuralColorPath
    {
        Auto,
        Direct,
        Half
    }

    /// <summary>
    /// The look the neural renderer aims for. Default is the runtime's own look (style value 0).
    /// </summary>
    internal enum NeuralLook
    {
        Default,
        Natural,
        Cinematic
    }

    /// <summary>
    /// The graphics module's settings. Each stored setting is bound to the plug-in's config file by
    /// <see cref="Bootstrap.InitSettings"/>; before that the defaults are read and writes stay in
    /// memory. A change through a setter is saved to the file and raises
    /// <see cref="OnSettingsChanged"/>.
    /// </summary>
    internal static class Settings
    {
        /// <summary>Optimisations that the preset switches on or off.</summary>
        internal enum PerfOpt
        {
            /// <summary>No shadows from explosion flashes (on at Low, Medium and High).</summary>
            ExplosionShadows,

            /// <summary>No shadows from lights carried on items (on at Low and Medium).</summary>
            ItemLightShadows
        }

        /// <summary>
        /// Raised after any stored setting changed, whether through a setter or a config reload.
        /// </summary>
        internal static event Action OnSettingsChanged;

        private static readonly Stored<bool> _modEnabled = new Stored<bool>(true);
        private static readonly Stored<QualityPreset> _preset = new Stored<QualityPreset>(QualityPreset.Auto);
        private static readonly Stored<QualityPreset> _autoTunedPreset = new Stored<QualityPreset>(QualityPreset.Auto);
        private static readonly Stored<UpscaleMode> _upscaleMode = new Stored<UpscaleMode>(UpscaleMode.Auto);
        private static readonly Stored<AAMode> _aaMode = new Stored<AAMode>(AAMode.Auto);
        private static readonly Stored<int> _verticalFov = new Stored<int>(0);
        private static readonly Stored<bool> _ultrawideUiFix = new Stored<bool>(true);
        private static readonly Stored<bool> _ultrawideHudUnstretch = new Stored<bool>(true);
        private static readonly Stored<bool> _sharpHud = new Stored<bool>(false);
        private static readonly Stored<bool> _pixelation = new Stored<bool>(false);
        private static readonly Stored<bool> _extractionPointFlicker = new Stored<bool>(true);
        private static readonly Stored<bool> _showOverlay = new Stored<bool>(false);

        private static readonly Stored<NeuralColorPath> _neuralColorPath = new Stored<NeuralColorPath>(NeuralColorPath.Auto);
        private static readonly Stored<int> _neuralResolution = new Stored<int>(NeuralSupport.ResolutionPercentDefault);
        private static readonly Stored<NeuralLook> _neuralLook = new Stored<NeuralLook>(NeuralLook.Default);
        private static readonly Stored<int> _neuralStrength = new Stored<int>(100);
        private static readonly Stored<int> _neuralDetail = new Stored<int>(100);
        private static readonly Stored<int> _neuralLighting = new Stored<int>(100);
        private static readonly Stored<bool> _neuralAutoMask = new Stored<bool>(true);
        private static readonly Stored<float> _neuralMaxRatio = new Stored<float>(NeuralSupport.MaxRatioDefault);
        private static readonly Stored<bool> _neuralBypassed = new Stored<bool>(false);

        // ---------- Stored settings ----------

        /// <summary>Master switch. Off gives the game's own rendering and behaviour.</summary>
        internal static bool ModEnabled { get => _modEnabled.Value; set => _modEnabled.Value = value; }

        internal static QualityPreset Preset { get => _preset.Value; set => _preset.Value = value; }

        /// <summary>
        /// The preset auto-tune chose last, which Auto resolves to. Auto here means auto-tune never
        /// finished.
        /// </summary>
        internal static QualityPreset AutoTunedPreset { get => _autoTunedPreset.Value; set => _autoTunedPreset.Value = value; }

        internal static UpscaleMode UpscaleModeSetting { get => _upscaleMode.Value; set => _upscaleMode.Value = value; }

        internal static AAMode AntiAliasingMode { get => _aaMode.Value; set => _aaMode.Value = value; }

        /// <summary>Vertical field of view in degrees, 0 for automatic. The file accepts 0 to 110.</summary>
        internal static int VerticalFovOverride { get => _verticalFov.Value; set => _verticalFov.Value = value; }

        /// <summary>The 3D view fills screens that are not 16:9, behind the 16:9 HUD.</summary>
        internal static bool UltrawideUiFix { get => _ultrawideUiFix.Value; set => _ultrawideUiFix.Value = value; }

        /// <summary>The HUD overlay camera is widened too, so the HUD is not stretched.</summary>
        internal static bool UltrawideHudUnstretch { get => _ultrawideHudUnstretch.Value; set => _ultrawideHudUnstretch.Value = value; }

        /// <summary>The HUD overlay renders at the screen's resolution.</summary>
        internal static bool SharpHud { get => _sharpHud.Value; set => _sharpHud.Value = value; }

        /// <summary>Keeps the game's pixelated render size.</summary>
        internal static bool Pixelation { get => _pixelation.Value; set => _pixelation.Value = value; }

        /// <summary>Moves extraction screens off the surface behind them so they do not flicker.</summary>
        internal static bool ExtractionPointFlicker { get => _extractionPointFlicker.Value; set => _extractionPointFlicker.Value = value; }

        /// <summary>Shows the performance overlay.</summary>
        internal static bool ShowOverlay { get => _showOverlay.Value; set => _showOverlay.Value = value; }

        internal static NeuralColorPath NeuralColorPathSetting { get => _neuralColorPath.Value; set => _neuralColorPath.Value = value; }

        /// <summary>Working size of the neural model in percent of the output, 25 to 100.</summary>
        internal static int NeuralResolution { get => _neuralResolution.Value; set => _neuralResolution.Value = value; }

        internal static NeuralLook NeuralLookSetting { get => _neuralLook.Value; set => _neuralLook.Value = value; }

        /// <summary>0 to 200 percent: intensity up to 100, output gain from 100 up.</summary>
        internal static int NeuralStrength { get => _neuralStrength.Value; set => _neuralStrength.Value = value; }

        internal static int NeuralDetail { get => _neuralDetail.Value; set => _neuralDetail.Value = value; }

        internal static int NeuralLighting { get => _neuralLighting.Value; set => _neuralLighting.Value = value; }

        internal static bool NeuralAutoMask { get => _neuralAutoMask.Value; set => _neuralAutoMask.Value = value; }

        /// <summary>Largest output-to-working size ratio the model may take, 1 to 16.</summary>
        internal static float NeuralMaxRatio { get => _neuralMaxRatio.Value; set => _neuralMaxRatio.Value = value; }

        /// <summary>Frames pass through untouched while set.</summary>
        internal static bool NeuralBypassed { get => _neuralBypassed.Value; set => _neuralBypassed.Value = value; }

        // ---------- Derived ----------

        /// <summary>
        /// The CPU patches' gate, read by their prefixes on hot paths. It is a plain field that
        /// <see cref="UpdateCpuGate"/> sets once a frame, so no prefix reads the config entries.
        /// </summary>
        internal static bool CpuPatchesActive { get; private set; }

        /// <summary>Sets <see cref="CpuPatchesActive"/> for this frame: on while the module is.</summary>
        internal static void UpdateCpuGate() => CpuPatchesActive = ModEnabled;

        /// <summary>
        /// The preset in effect: the stored one, or for Auto what auto-tune chose, or failing that
        /// Medium.
        /// </summary>
        internal static QualityPreset EffectivePreset
        {
            get
            {
                QualityPreset preset = Preset;
                if (preset != QualityPreset.Auto) return preset;
                QualityPreset tuned = AutoTunedPreset;
                return tuned != QualityPreset.Auto ? tuned : QualityPreset.Medium;
            }
        }

        /// <summary>Shadow distance in metres for the preset in effect.</summary>
        internal static float ResolvedShadowDistance
        {
            get
            {
                switch (EffectivePreset)
                {
                    case QualityPreset.Low: return 25f;
                    case QualityPreset.Medium: return 45f;
                    case QualityPreset.High: return 75f;
                    default: return 120f;
                }
            }
        }

        /// <summary>
        /// Whether the preset in effect applies this optimisation. Low applies the most, Ultra none.
        /// Always false while the module is off.
        /// </summary>
        internal static bool ShouldOptimize(PerfOpt opt)
        {
            if (!ModEnabled) return false;
            QualityPreset preset = EffectivePreset;
            switch (opt)
            {
                case PerfOpt.ExplosionShadows: return preset <= QualityPreset.High;
                case PerfOpt.ItemLightShadows: return preset <= QualityPreset.Medium;
                default: return false;
            }
        }

        /// <summary>
        /// The scene's fog end distance while fog is on, else 0, which readers take as "no fog".
        /// </summary>
        internal static float ResolvedEffectiveFogEnd =>
            RenderSettings.fog ? Mathf.Max(0f, RenderSettings.fogEndDistance) : 0f;

        // ---------- Binding ----------

        /// <summary>
        /// Binds every stored setting to the config file, under "Graphics" sections. Binding again
        /// (a new config) moves every setting to the new file.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            string main = "Graphics";
            string neural = "Graphics - Neural";

            _modEnabled.Bind(config, main, "Enabled", "Turns the graphics module on. Off gives the game's own rendering.");
            _preset.Bind(config, main, "Preset", "Quality preset. Auto uses the auto-tune result, or Medium.");
            _autoTunedPreset.Bind(config, main, "Auto-tuned preset", "The preset auto-tune chose last (Auto: not tuned yet).");
            _upscaleMode.Bind(config, main, "Upscaler", "Upscaler. Auto and DLSS use neural rendering on a supported GPU.");
            _aaMode.Bind(config, main, "Anti-aliasing", "Anti-aliasing mode.");
            _verticalFov.Bind(config, main, "Vertical FOV", "Vertical field of view in degrees. 0 is automatic.",
                new AcceptableValueRange<int>(0, 110));
            _ultrawideUiFix.Bind(config, main, "Ultrawide UI fix", "On screens other than 16:9 the 3D view fills the screen behind the 16:9 HUD.");
            _ultrawideHudUnstretch.Bind(config, main, "Ultrawide HUD unstretch", "Widens the HUD camera too, so the HUD is not stretched.");
            _sharpHud.Bind(config, main, "Sharp HUD", "Renders the HUD at the screen's resolution.");
            _pixelation.Bind(config, main, "Pixelation", "Keeps the game's pixelated render size.");
            _extractionPointFlicker.Bind(config, main, "Extraction point flicker fix", "Stops extraction screens flickering.");
            _showOverlay.Bind(config, main, "Show overlay", "Shows the performance overlay.");

            _neuralColorPath.Bind(config, neural, "Color path", "Direct, Half (16-bit copy) or Auto (Direct, falling back to Half).");
            _neuralResolution.Bind(config, neural, "Resolution", "Model working size in percent of the output.",
                new AcceptableValueRange<int>(NeuralSupport.ResolutionPercentMin, NeuralSupport.ResolutionPercentMax));
            _neuralLook.Bind(config, neural, "Look", "The look the neural renderer aims for.");
            _neuralStrength.Bind(config, neural, "Strength", "Effect strength in percent.",
                new AcceptableValueRange<int>(NeuralSupport.PercentMin, NeuralSupport.StrengthPercentMax));
            _neuralDetail.Bind(config, neural, "Detail", "Detail in percent.",
                new AcceptableValueRange<int>(NeuralSupport.PercentMin, NeuralSupport.PercentMax));
            _neuralLighting.Bind(config, neural, "Lighting", "Lighting in percent.",
                new AcceptableValueRange<int>(NeuralSupport.PercentMin, NeuralSupport.PercentMax));
            _neuralAutoMask.Bind(config, neural, "Auto mask", "Lets the model mask the HUD and effects by itself.");
            _neuralMaxRatio.Bind(config, neural, "Max ratio", "Largest output-to-working size ratio.",
                new AcceptableValueRange<float>(NeuralSupport.MaxRatioMin, NeuralSupport.MaxRatioMax));
            _neuralBypassed.Bind(config, neural, "Bypassed", "Passes frames through untouched.");
        }

        /// <summary>
        /// Runs after every stored change. Switching the module off on a wide screen first starts
        /// the compare view and switching it on ends it, then everyone hears of the change.
        /// </summary>
        private static void Changed(object setting)
        {
            if (setting == _modEnabled)
                UltrawideCompareResolution.HandleToggle(!ModEnabled);
            OnSettingsChanged?.Invoke();
        }

        /// <summary>
        /// One stored setting: its config entry once bound, else an in-memory value that starts at
        /// the default.
        /// </summary>
        private sealed class Stored<T>
        {
            private readonly T _default;
            private T _unbound;
            private ConfigEntry<T> _entry;

            internal Stored(T defaultValue)
            {
                _default = defaultValue;
                _unbound = defaultValue;
            }

            internal T Value
            {
                get => _entry != null ? _entry.Value : _unbound;
                set
                {
                    // The entry clamps, saves and raises its own change event, which lands in
                    // OnEntryChanged. An unchanged value raises nothing.
                    if (_entry != null)
                    {
                        _entry.Value = value;
                        return;
                    }
                    if (EqualityComparer<T>.Default.Equals(_unbound, value)) return;
                    _unbound = value;
                    Changed(this);
                }
            }

            internal void Bind(ConfigFile config, string section, string key, string description,
                AcceptableValueBase acceptable = null)
            {
                if (_entry != null) _entry.SettingChanged -= OnEntryChanged;
                _entry = config.Bind(section, key, _default, new ConfigDescription(description, acceptable));
                _entry.SettingChanged += OnEntryChanged;
            }

            private void OnEntryChanged(object sender, EventArgs e) => Changed(this);
        }
    }
}
