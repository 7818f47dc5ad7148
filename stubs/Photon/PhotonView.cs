// Stand-in for Photon PUN: PhotonView, the network identity of a GameObject (view id, owner, instantiation data, RPC by name).
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        int viewIdField;

        /// <summary>The network id; setting it registers the view so PhotonView.Find sees it.</summary>
        public int ViewID
        {
            get => viewIdField;
            set => PhotonNetwork.RegisterView(this, value);
        }

        internal void SetIdField(int id) => viewIdField = id;

        /// <summary>Actor number of the owner; 0 for scene and room objects.</summary>
        public int OwnerActorNr { get; internal set; }

        /// <summary>Actor number of whoever instantiated it; 0 for scene and room objects.</summary>
        public int CreatorActorNr { get; internal set; }

        /// <summary>The owner while present and active, otherwise the master client.</summary>
        public int ControllerActorNr
        {
            get
            {
                var room = PhotonNetwork.CurrentRoom;
                if (room == null) return OwnerActorNr != 0 ? OwnerActorNr : PhotonNetwork.LocalPlayer.ActorNumber;
                var owner = room.GetPlayer(OwnerActorNr);
                return owner != null && !owner.IsInactive ? OwnerActorNr : room.MasterClientId;
            }
        }

        public Player Owner
        {
            get
            {
                var room = PhotonNetwork.CurrentRoom;
                if (room != null) return room.GetPlayer(OwnerActorNr);
                return PhotonNetwork.OfflineMode && (OwnerActorNr == 0 || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber)
                    ? PhotonNetwork.LocalPlayer : null;
            }
        }

        /// <summary>Controlled by the local client (always, in offline mode).</summary>
        public bool IsMine => PhotonNetwork.InRoom ? ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber : PhotonNetwork.OfflineMode;

        /// <summary>A scene or room object (nobody created it as their own).</summary>
        public bool IsRoomView => CreatorActorNr == 0;

        /// <summary>Created by PhotonNetwork.Instantiate / InstantiateRoomObject (not placed in the scene).</summary>
        public bool isRuntimeInstantiated { get; internal set; }

        /// <summary>ViewID of the first view of the instantiated object this view belongs to (its own id for scene views).</summary>
        public int InstantiationId { get; internal set; }

        public object[] InstantiationData { get; set; }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.SendRpc(this, methodName, target, null, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.SendRpc(this, methodName, null, targetPlayer, parameters);

        public static PhotonView Find(int viewID) => PhotonNetwork.FindView(viewID);

        public static PhotonView Get(Component component) => component ? component.GetComponentInParent<PhotonView>(true) : null;

        void Awake()
        {
            if (viewIdField != 0) PhotonNetwork.RegisterView(this, viewIdField);
        }

        void OnDestroy() => PhotonNetwork.UnregisterView(this);

        public override string ToString() =>
            $"View {viewIdField} on {(gameObject ? gameObject.name : "null")} " + (IsRoomView ? "(scene/room)" : "(owner #" + OwnerActorNr + ")");
    }
}
