// Stand-in for the game's RoundDirector: a level's extraction round (which point is active, haul and goals).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public PhotonView photonView;
    /// <summary>Debug switch: item batteries (and the revolver's rounds) are never used up.</summary>
    public bool debugInfiniteBattery;

    /// <summary>How many extraction points the level has.</summary>
    public int extractionPoints;
    public int extractionPointsCompleted;
    public List<GameObject> extractionPointList = new List<GameObject>();
    public ExtractionPoint extractionPointCurrent;
    public bool extractionPointActive;
    public bool allExtractionPointsCompleted;

    /// <summary>Every grabbable object alive in the level.</summary>
    public List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();

    /// <summary>Dollars extracted so far this level.</summary>
    public int totalHaul;
    /// <summary>Dollars inside the current extraction point.</summary>
    public int currentHaul;
    /// <summary>The level's haul goal.</summary>
    public int haulGoal;
    /// <summary>The goal of the current extraction point.</summary>
    public int extractionHaulGoal;
    /// <summary>Rarities of the cosmetic boxes extracted this level.</summary>
    public List<SemiFunc.Rarity> cosmeticWorldObjectsExtracted = new List<SemiFunc.Rarity>();

    void Awake()
    {
        instance = this;
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        // The level's points register themselves; the count follows them.
        int alive = extractionPointList.FindAll(entry => entry).Count;
        if (alive > extractionPoints) extractionPoints = alive;
    }

    /// <summary>Asks the master to activate the point with this view ID.</summary>
    public void RequestExtractionPointActivation(int photonViewID)
    {
        if (SemiFunc.IsMultiplayer() && photonView && !PhotonNetwork.IsMasterClient)
            photonView.RPC("RequestExtractionPointActivationRPC", RpcTarget.MasterClient, photonViewID);
        else RequestExtractionPointActivationRPC(photonViewID);
    }

    /// <summary>On the master: activates the requested point unless one is already active.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestExtractionPointActivationRPC(int photonViewID, PhotonMessageInfo _info = default)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || extractionPointActive || allExtractionPointsCompleted) return;
        ExtractionPoint point = FindPoint(photonViewID);
        if (!point || point.isLocked || point.isShop || !point.StateIs(ExtractionPoint.State.Idle)) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ExtractionPointActivateRPC", RpcTarget.All, photonViewID);
        else ExtractionPointActivateRPC(photonViewID);
        point.StateSet(ExtractionPoint.State.Active);
    }

    [PunRPC]
    public void ExtractionPointActivateRPC(int photonViewID, PhotonMessageInfo _info = default)
    {
        ExtractionPoint point = FindPoint(photonViewID);
        if (!point) return;
        extractionPointActive = true;
        extractionPointCurrent = point;
        currentHaul = 0;
        ExtractionPointsLock(point.gameObject);
    }

    /// <summary>Locks every point except the given one.</summary>
    public void ExtractionPointsLock(GameObject except)
    {
        foreach (GameObject entry in extractionPointList)
            if (entry && entry != except && entry.TryGetComponent(out ExtractionPoint point)) point.isLocked = true;
    }

    /// <summary>Unlocks every point of the round.</summary>
    public void ExtractionPointsUnlock()
    {
        foreach (GameObject entry in extractionPointList)
            if (entry && entry.TryGetComponent(out ExtractionPoint point)) point.isLocked = false;
    }

    [PunRPC]
    public void ExtractionCompletedAllRPC(PhotonMessageInfo _info = default)
    {
        allExtractionPointsCompleted = true;
        extractionPointActive = false;
    }

    [PunRPC]
    public void StartRoundRPC(int value, PhotonMessageInfo _info = default)
    {
        haulGoal = value;
    }

    ExtractionPoint FindPoint(int photonViewID)
    {
        foreach (GameObject entry in extractionPointList)
            if (entry && entry.TryGetComponent(out ExtractionPoint point) && point.photonView && point.photonView.ViewID == photonViewID)
                return point;
        PhotonView view = PhotonView.Find(photonViewID);
        return view ? view.GetComponent<ExtractionPoint>() : null;
    }
}
