// Stand-in for Photon PUN: PhotonNetwork state (the one in-process room, local player, master client, callback targets, view registry).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static partial class PhotonNetwork
    {
        static Room s_Room;
        static Player s_Local = new Player(-1, "", null);
        static bool s_Offline;
        static bool s_Connected;
        static readonly List<object> s_Targets = new List<object>();
        static readonly Dictionary<int, PhotonView> s_Views = new Dictionary<int, PhotonView>();
        static readonly Dictionary<int, int> s_LastId = new Dictionary<int, int>();

        static PhotonNetwork() { UnityEngine.EngineHost.Resetting += HostReset; }

        public static LoadBalancingClient NetworkingClient { get; private set; } = new LoadBalancingClient();

        /// <summary>Offline mode: no server; everything runs locally and this client counts as master.</summary>
        public static bool OfflineMode
        {
            get => s_Offline;
            set => s_Offline = value;
        }

        public static bool InRoom => s_Room != null;
        public static Room CurrentRoom => s_Room;
        public static Player LocalPlayer => s_Local;

        public static string NickName
        {
            get => s_Local.NickName;
            set => s_Local.NickName = value;
        }

        /// <summary>The region of the server this client is connected to (set by the host).</summary>
        public static string CloudRegion { get; set; }

        public static bool IsMasterClient => s_Offline || (s_Room != null && s_Room.MasterClientId == s_Local.ActorNumber);

        /// <summary>Everyone in the room (inactive players too), ordered by actor number.</summary>
        public static Player[] PlayerList =>
            s_Room != null ? s_Room.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : s_Offline ? new[] { s_Local } : new Player[0];

        /// <summary>Server time in milliseconds (follows the engine clock here).</summary>
        public static int ServerTimestamp => unchecked((int)(long)(UnityEngine.Time.unscaledTimeAsDouble * 1000.0));

        // ---- callbacks ----

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !s_Targets.Contains(target)) s_Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => s_Targets.Remove(target);

        static IEnumerable<T> Targets<T>()
        {
            foreach (var target in s_Targets.ToArray())
            {
                if (target is UnityEngine.Object o && !o) { s_Targets.Remove(target); continue; }
                if (target is T typed) yield return typed;
            }
        }

        internal static void DispatchInRoom(Action<IInRoomCallbacks> call) { foreach (var t in Targets<IInRoomCallbacks>()) call(t); }
        internal static void DispatchMatchmaking(Action<IMatchmakingCallbacks> call) { foreach (var t in Targets<IMatchmakingCallbacks>()) call(t); }
        internal static void DispatchConnection(Action<IConnectionCallbacks> call) { foreach (var t in Targets<IConnectionCallbacks>()) call(t); }

        /// <summary>Hands a received event to NetworkingClient.EventReceived and to every IOnEventCallback target.</summary>
        internal static void DispatchEvent(EventData data)
        {
            NetworkingClient.OnEventReceived(data);
            foreach (var t in Targets<IOnEventCallback>()) t.OnEvent(data);
        }

        // ---- room control ----

        /// <summary>Opens or closes the current room to joiners (master client only).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetRoomOpen(bool _open)
        {
            if (s_Room == null || !IsMasterClient) return;
            s_Room.IsOpen = _open;
        }

        /// <summary>Disconnects another player from the room (master client only): the player leaves the room.</summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (s_Room == null || !IsMasterClient || kickPlayer == null || kickPlayer.IsLocal ||
                s_Room.GetPlayer(kickPlayer.ActorNumber) != kickPlayer) return false;
            Record(PunEvent.CloseConnection, null, new[] { kickPlayer.ActorNumber }, null, SendOptions.SendReliable);
            // In this stub the kicked player leaves the room at once, which raises
            // OnPlayerLeftRoom and any master switch. PUN's CloseConnection only sends the
            // close-connection event, and the player leaves when that client disconnects.
            RemovePlayer(kickPlayer);
            return true;
        }

        /// <summary>Leaves the current room.</summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            // The becomeInactive argument is ignored in this stub, so the local player is simply
            // dropped from the room, whereas PUN can keep it as inactive for a later rejoin.
            if (s_Room == null) return false;
            var room = s_Room;
            s_Room = null;
            room.Players.Remove(s_Local.ActorNumber);
            s_Local.RoomReference = null;
            s_BufferedRpcs.Clear();
            // OnLeftRoom fires here before LeaveRoom returns, whereas in PUN leaving is a server
            // operation and the callback comes later, once the client has actually left.
            DispatchMatchmaking(t => t.OnLeftRoom());
            return true;
        }

        static void SwitchMaster(int actor)
        {
            if (s_Room == null || s_Room.MasterClientId == actor) return;
            s_Room.MasterClientId = actor;
            var master = s_Room.GetPlayer(actor);
            DispatchInRoom(t => t.OnMasterClientSwitched(master));
        }

        /// <summary>Takes a player out of the room: their own instantiated objects go, the master role moves on if it was theirs.</summary>
        static void RemovePlayer(Player player)
        {
            if (s_Room == null || !s_Room.Players.Remove(player.ActorNumber)) return;
            player.RoomReference = null;
            foreach (var view in s_Views.Values.ToArray())
                if (view && view.isRuntimeInstantiated && !view.IsRoomView && view.CreatorActorNr == player.ActorNumber && view.gameObject)
                {
                    UnregisterView(view);
                    UnityEngine.Object.Destroy(view.gameObject);
                }
            s_BufferedRpcs.RemoveAll(r => r.SenderActor == player.ActorNumber);
            DispatchInRoom(t => t.OnPlayerLeftRoom(player));
            if (s_Room != null && s_Room.MasterClientId == player.ActorNumber)
            {
                var next = s_Room.Players.Values.Where(p => !p.IsInactive).OrderBy(p => p.ActorNumber).FirstOrDefault();
                if (next != null) SwitchMaster(next.ActorNumber);
            }
        }

        // ---- view registry ----

        internal static PhotonView FindView(int viewID) =>
            viewID != 0 && s_Views.TryGetValue(viewID, out var view) && view ? view : null;

        internal static void RegisterView(PhotonView view, int id)
        {
            int old = view.ViewID;
            if (old != 0 && s_Views.TryGetValue(old, out var registered) && ReferenceEquals(registered, view))
            {
                if (old == id) return;
                s_Views.Remove(old);
            }
            view.SetIdField(id);
            if (!view.isRuntimeInstantiated) view.InstantiationId = id;
            if (id == 0 || !view.gameObject || view.gameObject.isAsset) return;
            if (s_Views.TryGetValue(id, out var other) && other && !ReferenceEquals(other, view))
                UnityEngine.Debug.LogWarning($"PhotonView ID duplicate found: {id}. {other} is replaced by {view}.");
            s_Views[id] = view;
        }

        internal static void UnregisterView(PhotonView view)
        {
            int id = view.ViewID;
            if (id != 0 && s_Views.TryGetValue(id, out var registered) && ReferenceEquals(registered, view)) s_Views.Remove(id);
        }

        /// <summary>A free view id in the range of that owner (owner 0: scene and room objects).</summary>
        public static int AllocateViewID(int ownerId)
        {
            int start = Math.Max(0, ownerId) * 1000;
            s_LastId.TryGetValue(ownerId, out int last);
            for (int step = 1; step < 1000; step++)
            {
                int n = (last + step - 1) % 999 + 1;
                int id = start + n;
                if (FindView(id) == null)
                {
                    s_LastId[ownerId] = n;
                    return id;
                }
            }
            throw new InvalidOperationException("No free view id for owner " + ownerId);
        }

        static int LocalActorForObjects => s_Local.ActorNumber > 0 ? s_Local.ActorNumber : 1;
    }
}
