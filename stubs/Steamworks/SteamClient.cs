// Stand-in for the Steam client API (Facepunch.Steamworks style): SteamClient, the local Steam user (the host sets it up).
namespace Steamworks
{
    public static class SteamClient
    {
        static SteamClient() { UnityEngine.EngineHost.Resetting += HostReset; }

        /// <summary>Whether the Steam client is running and logged in.</summary>
        public static bool IsValid { get; private set; }

        public static SteamId SteamId { get; private set; }

        public static string Name { get; private set; } = "";

        /// <summary>Host: Steam is running with this local user.</summary>
        public static void HostSet(SteamId id, string name, bool valid = true)
        {
            SteamId = id;
            Name = name ?? "";
            IsValid = valid;
        }

        public static void HostReset()
        {
            IsValid = false;
            SteamId = default;
            Name = "";
        }
    }
}
