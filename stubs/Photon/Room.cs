// Stand-in for Photon Realtime: Room, the one room held in process (players by actor number, master client, open/visible, limits, properties).
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Room
    {
        public Room(string name, int maxPlayers = 0)
        {
            Name = name;
            MaxPlayers = maxPlayers;
        }

        public string Name { get; internal set; }

        /// <summary>Everyone in the room by actor number (inactive players too).</summary>
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount => Players.Count;

        /// <summary>0 means no limit.</summary>
        public int MaxPlayers { get; set; }

        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;

        /// <summary>Whether each player's UserId is shown to the others.</summary>
        public bool PublishUserId { get; set; } = true;

        public int MasterClientId { get; internal set; }

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>The player with that actor number; with findMaster, 0 means the master client.</summary>
        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var player) ? player : null;
        }

        /// <summary>Merges the given properties (a null value removes the key) and tells the callback targets.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (expectedProperties != null)
                foreach (var expected in expectedProperties)
                    if (!Equals(CustomProperties[expected.Key], expected.Value)) return false;
            var changed = new Hashtable();
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
                changed[pair.Key] = pair.Value;
            }
            if (this == PhotonNetwork.CurrentRoom) PhotonNetwork.DispatchInRoom(t => t.OnRoomPropertiesUpdate(changed));
            return true;
        }

        internal IEnumerable<Player> Active => Players.Values.Where(p => !p.IsInactive);

        public override string ToString() =>
            $"Room '{Name}' {PlayerCount}/{MaxPlayers} master #{MasterClientId} " + (IsOpen ? "open" : "closed") + (IsVisible ? " visible" : " hidden");
    }
}
