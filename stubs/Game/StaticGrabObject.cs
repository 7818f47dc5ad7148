// Stand-in for the game's StaticGrabObject: a fixed thing players can grab (a button, a lever), not a loose object.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class StaticGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    /// <summary>The text shown when a player aims at it.</summary>
    public string hoverText = "";
    /// <summary>The grabbers holding it.</summary>
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    void Awake()
    {
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
    }

    void Update()
    {
        playerGrabbing.RemoveAll(grabber => !grabber || !grabber.grabbed);
    }

    /// <summary>A player's grabber takes hold (told to everyone when networked).</summary>
    public void GrabStarted(PhysGrabber grabber)
    {
        if (!grabber || !enabled) return;
        int id = grabber.photonView ? grabber.photonView.ViewID : -1;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("GrabStartedRPC", RpcTarget.All, id);
        else GrabStartedLocal(grabber);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStartedRPC(int playerPhotonID, PhotonMessageInfo _info = default)
    {
        PhotonView view = PhotonView.Find(playerPhotonID);
        PhysGrabber grabber = view ? view.GetComponent<PhysGrabber>() : null;
        if (grabber) GrabStartedLocal(grabber);
    }

    void GrabStartedLocal(PhysGrabber grabber)
    {
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
    }
}
