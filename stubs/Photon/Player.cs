// Stand-in for Photon Realtime: Player, one client in the room (actor number, nickname, user id, custom properties).
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName, string userId)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            UserId = userId;
        }

        /// <summary>The room this player is in (null outside a room).</summary>
        public Room RoomReference { get; internal set; }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }

        /// <summary>A player who dropped but may still come back; the host sets it.</summary>
        public bool IsInactive { get; set; }

        public Hashtable CustomProperties { get; set; } = new Hashtable();

        public bool IsLocal => ReferenceEquals(this, PhotonNetwork.LocalPlayer);

        public bool IsMasterClient =>
            RoomReference != null ? RoomReference.MasterClientId == ActorNumber : IsLocal && PhotonNetwork.OfflineMode;

        /// <summary>Merges the given properties into CustomProperties (a null value removes the key) and tells the callback targets.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            if (expectedValues != null)
                foreach (var expected in expectedValues)
                    if (!Equals(CustomProperties[expected.Key], expected.Value)) return false;
            var changed = new Hashtable();
            foreach (var pair in propertiesToSet)
            {
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
                changed[pair.Key] = pair.Value;
            }
            if (RoomReference != null && RoomReference == PhotonNetwork.CurrentRoom)
                PhotonNetwork.DispatchInRoom(t => t.OnPlayerPropertiesUpdate(this, changed));
            return true;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'" + (IsInactive ? " (inactive)" : "");
    }
}
