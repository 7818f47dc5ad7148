// Stand-in for Photon PUN: MonoBehaviourPun (cached photonView) and MonoBehaviourPunCallbacks (registered for room callbacks while enabled).
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView pvCache;

        /// <summary>The PhotonView on this object (or its parents).</summary>
        public PhotonView photonView
        {
            get
            {
                if (!pvCache) pvCache = PhotonView.Get(this);
                return pvCache;
            }
        }
    }

    /// <summary>
    /// Unlike PUN's MonoBehaviourPunCallbacks, this stub implements only the connection,
    /// matchmaking and in-room callback interfaces, not the lobby, WebRPC or error-info ones.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
