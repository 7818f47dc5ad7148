// Stand-in for the Steam client API (Facepunch.Steamworks style): Friend and SteamFriends (the friends list the host sets, overlay opens recorded).
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId steamid) { Id = steamid; }

        /// <summary>The friend's name as Steam knows it (the local user's own name, a friend's, or the id).</summary>
        public string Name =>
            Id == SteamClient.SteamId && SteamClient.IsValid ? SteamClient.Name
            : SteamFriends.s_Friends.TryGetValue(Id.Value, out var name) ? name
            : Lobbies.KnownName(Id) ?? Id.ToString();

        /// <summary>On the local user's friends list.</summary>
        public bool IsFriend => SteamClient.IsValid && SteamFriends.s_Friends.ContainsKey(Id.Value);

        public override string ToString() => $"{Name} ({Id})";
    }

    public static class SteamFriends
    {
        internal static readonly Dictionary<ulong, string> s_Friends = new Dictionary<ulong, string>();

        static SteamFriends() { UnityEngine.EngineHost.Resetting += HostReset; }

        /// <summary>Host: every overlay this program opened, as "invite:&lt;lobby id&gt;" or the overlay's name.</summary>
        public static readonly List<string> HostOverlays = new List<string>();

        /// <summary>Opens Steam's invite dialog for the lobby.</summary>
        public static void OpenGameInviteOverlay(SteamId lobby) => HostOverlays.Add("invite:" + lobby.Value);

        /// <summary>Host: adds someone to the local user's friends list.</summary>
        public static void HostAddFriend(SteamId id, string name) => s_Friends[id.Value] = name ?? id.ToString();

        public static void HostReset()
        {
            s_Friends.Clear();
            HostOverlays.Clear();
        }
    }
}
