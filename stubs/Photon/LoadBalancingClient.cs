// Stand-in for Photon Realtime: LoadBalancingClient, the client behind PhotonNetwork.NetworkingClient (EventReceived, OpRaiseEvent).
using System;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class LoadBalancingClient
    {
        /// <summary>Raised for every event this client receives.</summary>
        public event Action<EventData> EventReceived;

        public Room CurrentRoom => PhotonNetwork.CurrentRoom;
        public Player LocalPlayer => PhotonNetwork.LocalPlayer;
        public bool InRoom => PhotonNetwork.InRoom;
        public string CloudRegion => PhotonNetwork.CloudRegion;

        public bool OpRaiseEvent(byte eventCode, object customEventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            PhotonNetwork.RaiseEvent(eventCode, customEventContent, raiseEventOptions, sendOptions);

        public void AddCallbackTarget(object target) => PhotonNetwork.AddCallbackTarget(target);
        public void RemoveCallbackTarget(object target) => PhotonNetwork.RemoveCallbackTarget(target);

        internal void OnEventReceived(EventData data) => EventReceived?.Invoke(data);
    }
}
