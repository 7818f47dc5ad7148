// Stand-in for the BepInEx mod loader: Paths, the folders the loader uses (the host chooses them).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static string s_ConfigPath;

        /// <summary>The folder holding the .cfg files (and whatever plug-ins keep next to them). Settable by the host.</summary>
        public static string ConfigPath
        {
            get => s_ConfigPath ??= Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            set => s_ConfigPath = value;
        }
    }
}
