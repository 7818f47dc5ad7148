using BepInEx.Logging;

namespace REPOFidelity
{
    /// <summary>
    /// The graphics module's handles on the plug-in that hosts it: its log and the running plug-in
    /// object.
    /// </summary>
    internal static class Plugin
    {
        /// <summary>
        /// The module's log. This name is the source tag on every line the graphics module writes.
        /// </summary>
        internal static ManualLogSource Log { get; } =
            BepInEx.Logging.Logger.CreateLogSource("REPOFidelity");

        /// <summary>
        /// The running admin-menu plug-in, or null before it starts and after it is destroyed. The
        /// module runs its coroutines (auto-tune) on it.
        /// </summary>
        internal static CalleNo.HostMenu Instance => CalleNo.HostMenu.Instance;
    }
}
