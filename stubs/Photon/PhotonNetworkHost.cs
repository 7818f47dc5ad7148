// Stand-in for Photon PUN: the host's controls for the in-process room (create/join, guests come and go, roles, incoming events and RPCs).
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        /// <summary>Host: creates a room with the local player as its only member and master client.</summary>
        public static Room HostCreateRoom(string name = "Room", int maxPlayers = 6, int localActor = 1, string localUserId = null, string localNickName = null)
        {
            if (s_Room != null) LeaveRoom(false);
            s_Offline = false;
            s_Connected = true;
            var room = new Room(name, maxPlayers);
            EnterLocal(room, localActor, localUserId, localNickName);
            room.MasterClientId = localActor;
            s_Room = room;
            DispatchMatchmaking(t => t.OnCreatedRoom());
            DispatchMatchmaking(t => t.OnJoinedRoom());
            return room;
        }

        /// <summary>Host: joins, as a guest, a room whose master client is another (remote) player.</summary>
        public static Room HostJoinRoom(string name, int masterActor, string masterNickName, string masterUserId = null,
            int localActor = 2, int maxPlayers = 6, string localUserId = null, string localNickName = null)
        {
            if (masterActor == localActor) throw new ArgumentException("The master must be another actor than the local player.");
            if (s_Room != null) LeaveRoom(false);
            s_Offline = false;
            s_Connected = true;
            var room = new Room(name, maxPlayers);
            var master = new Player(masterActor, masterNickName, masterUserId) { RoomReference = room };
            room.Players[masterActor] = master;
            room.MasterClientId = masterActor;
            EnterLocal(room, localActor, localUserId, localNickName);
            s_Room = room;
            DispatchMatchmaking(t => t.OnJoinedRoom());
            return room;
        }

        static void EnterLocal(Room room, int localActor, string userId, string nickName)
        {
            s_Local.ActorNumber = localActor;
            if (userId != null) s_Local.UserId = userId;
            if (nickName != null) s_Local.NickName = nickName;
            s_Local.IsInactive = false;
            s_Local.RoomReference = room;
            room.Players[localActor] = s_Local;
        }

        /// <summary>
        /// Host: a remote player joins the current room (callback targets get OnPlayerEnteredRoom). A closed or full
        /// room turns the player away (null) unless force is set.
        /// </summary>
        public static Player HostAddGuest(int actorNumber, string nickName, string userId = null, bool force = false)
        {
            if (s_Room == null) throw new InvalidOperationException("No room: call HostCreateRoom or HostJoinRoom first.");
            if (s_Room.Players.ContainsKey(actorNumber)) throw new ArgumentException("Actor " + actorNumber + " is already in the room.");
            if (!force && (!s_Room.IsOpen || (s_Room.MaxPlayers > 0 && s_Room.PlayerCount >= s_Room.MaxPlayers)))
            {
                Console.WriteLine($"[Photon] {nickName} (#{actorNumber}) can't join: the room is " + (s_Room.IsOpen ? "full." : "closed."));
                return null;
            }
            var player = new Player(actorNumber, nickName, userId) { RoomReference = s_Room };
            s_Room.Players[actorNumber] = player;
            DispatchInRoom(t => t.OnPlayerEnteredRoom(player));
            return player;
        }

        /// <summary>Host: a remote player leaves the room (OnPlayerLeftRoom; the master role moves on if it was theirs).</summary>
        public static bool HostRemoveGuest(int actorNumber)
        {
            var player = s_Room?.GetPlayer(actorNumber);
            if (player == null || player.IsLocal) return false;
            RemovePlayer(player);
            return true;
        }

        /// <summary>Host: a solo game, no room, offline mode (this client counts as master).</summary>
        public static void HostSetSolo()
        {
            if (s_Room != null) LeaveRoom(false);
            s_Offline = true;
        }

        /// <summary>Host: disconnected, no room, not offline.</summary>
        public static void HostDisconnect()
        {
            if (s_Room != null) LeaveRoom(false);
            s_Offline = false;
            s_Connected = false;
            DispatchConnection(t => t.OnDisconnected(DisconnectCause.DisconnectByClientLogic));
        }

        /// <summary>Host: an event arrives from a remote player of the room (to EventReceived and IOnEventCallback targets).</summary>
        public static EventData HostReceiveEvent(int senderActor, byte code, object content)
        {
            var data = new EventData { Code = code, CustomData = content, Sender = senderActor };
            DispatchEvent(data);
            return data;
        }

        /// <summary>Host: an RPC arrives from a remote player for a view; returns whether a method took it.</summary>
        public static bool HostReceiveRpc(int senderActor, int viewId, string methodName, params object[] args)
        {
            var view = FindView(viewId);
            if (!view) throw new ArgumentException("No PhotonView with id " + viewId);
            var sender = s_Room?.GetPlayer(senderActor) ?? new Player(senderActor, "", null);
            return ExecuteRpc(view, methodName, args ?? new object[0], sender);
        }

        /// <summary>Host: an object that a remote player instantiated arrives here (views owned by that actor).</summary>
        public static GameObject HostSpawnRemote(string prefabName, int ownerActor, Vector3 position, Quaternion rotation, object[] data = null) =>
            NetInstantiate(prefabName, position, rotation, 0, data, ownerActor, false);

        /// <summary>Host: forgets what was recorded as sent.</summary>
        public static void HostClearRecords()
        {
            HostSentEvents.Clear();
            HostSentRpcs.Clear();
        }

        /// <summary>Host: back to the start (no room, not connected, no views, no records, no callback targets).</summary>
        public static void HostReset()
        {
            s_Room = null;
            s_Local = new Player(-1, "", null);
            s_Offline = false;
            s_Connected = false;
            CloudRegion = null;
            s_Targets.Clear();
            s_Views.Clear();
            s_LastId.Clear();
            s_BufferedRpcs.Clear();
            HostClearRecords();
            NetworkingClient = new LoadBalancingClient();
        }
    }
}
