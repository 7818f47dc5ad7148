/*
 * Harmony postfixes re-apply the ultrawide fixes after each menu page starts and after level
 * generation finishes. The level hook also subscribes UltrawideSettingsWatcher to settings
 * changes, which re-runs the canvas, camera-zoom FOV and menu FOV fixes; the HUD and edge-art
 * rescans run only from the menu hook.
 */
using HarmonyLib;

namespace REPOFidelity.Patches;

[HarmonyPatch(typeof(MenuPage), "Start")]
internal static class MenuPageStartUltrawidePatch
{
    [HarmonyPostfix]
    private static void Postfix(MenuPage __instance)
    {
        UltrawideCanvasFix.RefreshAll();
        MenuCameraFovOverride.Apply();
        HudCoverStretch.Rescan();
        MenuEdgeArtExtend.Rescan();
        HudParkedShift.Rescan();
    }
}

[HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
internal static class LevelGeneratorUltrawidePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        UltrawideCanvasFix.RefreshAll();
        CameraZoomFovOverride.RefreshAll();
        UltrawideSettingsWatcher.Register();
    }
}

/// <summary>
/// Re-applies our fixes when the settings change, so they take effect live
/// instead of requiring a restart or level reload.
/// </summary>
internal static class UltrawideSettingsWatcher
{
    private static bool _registered;

    internal static void Register()
    {
        // Without the flag each generated level would add another subscription, running every
        // refresh once more per change.
        if (_registered) return;
        _registered = true;
        Settings.OnSettingsChanged += OnChanged;
    }

    private static void OnChanged()
    {
        // Separate try blocks let a failing fix be logged without stopping the ones after it.
        try { UltrawideCanvasFix.RefreshAll(); }
        catch (System.Exception e) { Plugin.Log.LogError($"[ultrawide] canvas RefreshAll threw: {e}"); }

        try { CameraZoomFovOverride.RefreshAll(); }
        catch (System.Exception e) { Plugin.Log.LogError($"[ultrawide] FOV RefreshAll threw: {e}"); }

        try { MenuCameraFovOverride.Apply(); }
        catch (System.Exception e) { Plugin.Log.LogError($"[ultrawide] menu FOV Apply threw: {e}"); }
    }
}
