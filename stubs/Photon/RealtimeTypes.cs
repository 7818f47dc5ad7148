// Stand-in for Photon Realtime: RaiseEventOptions, ReceiverGroup, EventCaching, DisconnectCause and the callback interfaces.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        /// <summary>Everyone in the room but the sender.</summary>
        Others = 0,
        /// <summary>Everyone in the room, the sender too.</summary>
        All = 1,
        /// <summary>Only the master client.</summary>
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        /// <summary>When set, only these actors get the event (Receivers is ignored).</summary>
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public enum DisconnectCause
    {
        None,
        DisconnectByClientLogic
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnJoinedRoom();
        void OnLeftRoom();
    }

    public interface IConnectionCallbacks
    {
        void OnDisconnected(DisconnectCause cause);
    }
}
