// Stand-in for the BepInEx mod loader: BaseUnityPlugin, the MonoBehaviour every plug-in derives from (Info, Config, Logger).
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = BepInPlugin.FromType(GetType())
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it has no [BepInPlugin] attribute.");
            // The chainloader lists every plug-in it creates; a plug-in the host created directly is listed here.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info == null)
            {
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
