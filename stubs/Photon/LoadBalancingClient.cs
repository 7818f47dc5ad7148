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

        internal void OnEventReceived(EventData data) => EventReceived?.Invoke(data);
    }
}
