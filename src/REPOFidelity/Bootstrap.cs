using BepInEx.Configuration;
using REPOFidelity.Patches;

namespace REPOFidelity
{
    /// <summary>
    /// Starts the graphics module: binds its settings and writes its start line. The host plug-in
    /// applies the module's Harmony patches itself.
    /// </summary>
    internal static class Bootstrap
    {
        /// <summary>The module's version, shown in its start line.</summary>
        internal const string Version = "1.0.0";

        /// <summary>
        /// Binds the settings to <paramref name="config"/>. From here on a changed setting refreshes
        /// the ultrawide fixes at once, not only after the first level, and reaches the scene on the
        /// next frame.
        /// </summary>
        internal static void InitSettings(ConfigFile config, bool standalone)
        {
            Settings.Bind(config);
            SceneOptimizer.Hook();
            UltrawideSettingsWatcher.Register();
        }

        /// <summary>Logs the module's start line with the settings it starts with.</summary>
        internal static void LogBanner(bool standalone)
        {
            Plugin.Log.LogInfo($"REPOFidelity {Version} running inside the admin menu: "
                + (Settings.ModEnabled ? "enabled" : "disabled")
                + $", preset {Settings.Preset} ({Settings.EffectivePreset}), upscaler {Settings.UpscaleModeSetting}, AA {Settings.AntiAliasingMode}");
        }
    }
}
