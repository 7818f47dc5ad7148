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

        /// <summary>The player with that actor number; with findMaster, 0 means the master client.</summary>
        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out var player) ? player : null;
        }

        internal IEnumerable<Player> Active => Players.Values.Where(p => !p.IsInactive);

        public override string ToString() =>
            $"Room '{Name}' {PlayerCount}/{MaxPlayers} master #{MasterClientId} " + (IsOpen ? "open" : "closed") + (IsVisible ? " visible" : " hidden");
    }
}
