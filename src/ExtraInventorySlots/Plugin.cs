/*
 * Gives the plugin a shared BepInEx log source and a shortcut to HostMenu.Instance.
 */
using BepInEx.Logging;

namespace ExtraInventorySlots;

internal static class Plugin
{
    internal static CalleNo.HostMenu Instance => CalleNo.HostMenu.Instance;

    internal static ManualLogSource Log { get; } =
        BepInEx.Logging.Logger.CreateLogSource("JaldeZo.ExtraSlots");
}
