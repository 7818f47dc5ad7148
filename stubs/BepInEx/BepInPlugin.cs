// Stand-in for the BepInEx mod loader: the [BepInPlugin] attribute that names a plug-in (GUID, name, version).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        /// <summary>The attribute on a plug-in type, or null.</summary>
        internal static BepInPlugin FromType(Type pluginType) =>
            (BepInPlugin)GetCustomAttribute(pluginType, typeof(BepInPlugin), true);
    }
}
