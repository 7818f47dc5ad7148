// Stand-in for the BepInEx mod loader: the Chainloader's list of loaded plug-ins, which the host fills.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static Chainloader() { UnityEngine.EngineHost.Resetting += () => PluginInfos.Clear(); }

        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host: lists a plug-in as loaded (another mod in the profile, or one the host created).</summary>
        public static PluginInfo HostAddPlugin(string guid, string name, string version, BaseUnityPlugin instance = null, string location = null)
        {
            var info = new PluginInfo
            {
                Metadata = new BepInPlugin(guid, name, version),
                Instance = instance,
                Location = location ?? (instance != null ? instance.GetType().Assembly.Location : null)
            };
            PluginInfos[guid] = info;
            return info;
        }
    }
}
