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

        internal static State Get(SteamId id) => id.IsValid && s_All.TryGetValue(id.Value, out var state) ? state : null;

        internal static string KnownName(SteamId member) =>
            s_All.Values.SelectMany(s => s.Members).Where(m => m.id == member).Select(m => m.name).FirstOrDefault();
    }
}

namespace Steamworks.Data
{
    public enum LobbyVisibility { Public, FriendsOnly, Private, Invisible }

    public struct Lobby
    {
        public Lobby(SteamId id) { Id = id; }

        public SteamId Id { get; internal set; }

        Lobbies.State State => Lobbies.Get(Id);

        public Friend Owner
        {
            get => new Friend(State?.Owner ?? default);
            set { if (State != null && IsMember(value.Id)) State.Owner = value.Id; }
        }

        public IEnumerable<Friend> Members => State == null ? Enumerable.Empty<Friend>() : State.Members.Select(m => new Friend(m.id)).ToArray();

        public int MemberCount => State?.Members.Count ?? 0;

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

        public bool DeleteData(string key) => State != null && key != null && State.Data.Remove(key);

        public IEnumerable<KeyValuePair<string, string>> Data =>
            State == null ? Enumerable.Empty<KeyValuePair<string, string>>() : State.Data.ToArray();

        public bool SetJoinable(bool b)
        {
            if (State == null) return false;
            State.Joinable = b;
            return true;
        }

        public bool SetPublic() => SetVisibility(LobbyVisibility.Public);
        public bool SetFriendsOnly() => SetVisibility(LobbyVisibility.FriendsOnly);
        public bool SetPrivate() => SetVisibility(LobbyVisibility.Private);
        public bool SetInvisible() => SetVisibility(LobbyVisibility.Invisible);

        bool SetVisibility(LobbyVisibility visibility)
        {
            if (State == null) return false;
            State.Visibility = visibility;
            return true;
        }

        /// <summary>Leaves the lobby: the local user is no longer a member; the next member owns it.</summary>
        public void Leave()
        {
            var state = State;
            if (state == null) return;
            var me = SteamClient.SteamId;
            state.Members.RemoveAll(m => m.id == me);
            if (state.Owner == me) state.Owner = state.Members.Count > 0 ? state.Members[0].id : default;
        }

        bool IsMember(SteamId id) => State != null && State.Members.Any(m => m.id == id);

        // ---- host ----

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

        public bool HostRemoveMember(SteamId id) => State != null && State.Members.RemoveAll(m => m.id == id) > 0;

        /// <summary>Host: whether the lobby accepts joins (SetJoinable).</summary>
        public bool HostJoinable => State?.Joinable ?? false;

        /// <summary>Host: the visibility last set (SetPublic / SetFriendsOnly / SetPrivate / SetInvisible).</summary>
        public LobbyVisibility HostVisibility => State?.Visibility ?? LobbyVisibility.Private;

        public override string ToString() => "Lobby " + Id;
    }
}
