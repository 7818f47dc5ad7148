// Stand-in for the Steam client API (Facepunch.Steamworks style): Steamworks.Data.Lobby, a Steam lobby held in process (data, owner, members, joinable, visibility).
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    /// <summary>The lobbies the host created, by id (a Lobby value is only its id).</summary>
    internal static class Lobbies
    {
        internal sealed class State
        {
            public SteamId Owner;
            public int MaxMembers;
            public bool Joinable = true;
            public Steamworks.Data.LobbyVisibility Visibility = Steamworks.Data.LobbyVisibility.Public;
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly List<(SteamId id, string name)> Members = new List<(SteamId, string)>();
        }

        internal static readonly Dictionary<ulong, State> s_All = new Dictionary<ulong, State>();

        static Lobbies() { UnityEngine.EngineHost.Resetting += () => s_All.Clear(); }

        /// <summary>
        /// A lobby id that this process never created gives null here, so every Lobby member
        /// reading State falls back to its empty default (0, "", false, Private). Steam would look
        /// the lobby up on its backend instead.
        /// </summary>
        internal static State Get(SteamId id) => id.IsValid && s_All.TryGetValue(id.Value, out var state) ? state : null;

        internal static string KnownName(SteamId member) =>
            s_All.Values.SelectMany(s => s.Members).Where(m => m.id == member).Select(m => m.name).FirstOrDefault();
    }
}

namespace Steamworks.Data
{
    public enum LobbyVisibility { Public, FriendsOnly, Private }

    public struct Lobby
    {
        public Lobby(SteamId id) { Id = id; }

        public SteamId Id { get; internal set; }

        Lobbies.State State => Lobbies.Get(Id);

        public int MaxMembers
        {
            get => State?.MaxMembers ?? 0;
            set { if (State != null) State.MaxMembers = value; }
        }

        public bool IsOwnedBy(SteamId k) => State != null && State.Owner == k;

        public string GetData(string key) => State != null && key != null && State.Data.TryGetValue(key, out var value) ? value : "";

        public bool SetData(string key, string value)
        {
            if (State == null || key == null) return false;
            State.Data[key] = value ?? "";
            return true;
        }

        public bool SetJoinable(bool b)
        {
            if (State == null) return false;
            State.Joinable = b;
            return true;
        }

        public bool SetPublic() => SetVisibility(LobbyVisibility.Public);
        public bool SetFriendsOnly() => SetVisibility(LobbyVisibility.FriendsOnly);

        bool SetVisibility(LobbyVisibility visibility)
        {
            if (State == null) return false;
            State.Visibility = visibility;
            return true;
        }

        bool IsMember(SteamId id) => State != null && State.Members.Any(m => m.id == id);

        // ---- host ----

        /// <summary>Host: whether the lobby takes joins, and who may see it.</summary>
        public bool HostJoinable => State != null && State.Joinable;
        public LobbyVisibility HostVisibility => State?.Visibility ?? LobbyVisibility.Private;

        /// <summary>Host: a lobby with that id, owned by owner (who is its first member).</summary>
        public static Lobby HostCreate(SteamId id, SteamId owner, string ownerName = null, int maxMembers = 6)
        {
            var state = new Lobbies.State { Owner = owner, MaxMembers = maxMembers };
            state.Members.Add((owner, ownerName ?? owner.ToString()));
            Lobbies.s_All[id.Value] = state;
            return new Lobby(id);
        }

        /// <summary>Host: someone joins the lobby.</summary>
        public void HostAddMember(SteamId id, string name)
        {
            if (State != null && !IsMember(id)) State.Members.Add((id, name ?? id.ToString()));
        }

        public override string ToString() => "Lobby " + Id;
    }
}
