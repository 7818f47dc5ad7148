// Stand-in for the BepInEx mod loader: PluginInfo, what the chainloader knows about one loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        /// <summary>Path of the plug-in's assembly file.</summary>
        public string Location { get; set; }

        public override string ToString() => Metadata == null ? "(no metadata)" : Metadata.Name + " " + Metadata.Version;
    }
}
