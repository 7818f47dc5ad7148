// Stand-in for the game's ExtractionPoint: a station valuables are hauled into, with its state machine (idle, active, extracting, complete) and haul goal.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        /// <summary>Used for "no state change pending".</summary>
        None,
        Idle,
        Active,
        Extracting,
        Complete
    }

    public PhotonView photonView;

    public State currentState = State.Idle;
    /// <summary>The state a change has been requested to; None when nothing is pending.</summary>
    public State stateSetTo = State.None;
    /// <summary>True while a requested change has not arrived yet.</summary>
    public bool settingState;
    /// <summary>True on the first update of a new state.</summary>
    public bool stateStart = true;

    public bool isLocked;
    public bool isShop;
    public bool inStartRoom;

    public int haulGoal;
    public int haulCurrent;
    public bool haulGoalFetched;
    /// <summary>When set, extraction skips its wait and completes at once.</summary>
    public bool isCompletedRightAway;

    /// <summary>Radius around the point within which valuables count toward the haul (host-facing).</summary>
    public float haulRadius = 2.5f;
    /// <summary>Seconds an extraction takes before it completes.</summary>
    public float extractingSeconds = 2f;
    public float stateTimer;

    /// <summary>Death heads this point currently holds (their inExtractionPoint flag is set).</summary>
    readonly HashSet<PlayerDeathHead> headsInside = new HashSet<PlayerDeathHead>();

    public Transform ramp;
    public Transform platform;
    public Transform extractionTube;
    public GameObject haulGoalScreen;

    public MeshRenderer button;
    public Light buttonLight;
    public StaticGrabObject buttonGrabObject;
    public Material buttonOriginalMaterial;
    public Material buttonDenyMaterial;
    public Material buttonOff;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        // Level points register with the round so it can pick and count them.
        RoundDirector round = RoundDirector.instance;
        if (round && !isShop && round.extractionPointList != null && !round.extractionPointList.Contains(gameObject))
            round.extractionPointList.Add(gameObject);
    }

    public bool StateIs(State state) => currentState == state;

    /// <summary>
    /// Moves the point to <paramref name="newState"/>. Only the master client (or a single player game) decides;
    /// in a networked game the change reaches every client through StateSetRPC.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State newState)
    {
        if (newState == State.None || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (newState == currentState && !settingState) return;
        stateSetTo = newState;
        settingState = true;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("StateSetRPC", RpcTarget.All, newState);
        else StateSetRPC(newState);
    }

    [PunRPC]
    public void StateSetRPC(State _state)
    {
        if (stateSetTo == _state || stateSetTo == State.None)
        {
            stateSetTo = State.None;
            settingState = false;
        }
        if (_state == State.None || _state == currentState) return;
        currentState = _state;
        stateStart = true;
        stateTimer = 0f;
    }

    [PunRPC]
    public void HaulGoalSetRPC(int value)
    {
        haulGoal = value;
        haulGoalFetched = true;
        RoundDirector round = RoundDirector.instance;
        if (round && round.extractionPointCurrent == this) round.extractionHaulGoal = value;
    }

    /// <summary>The point's button was pressed: ask the round to make this the active extraction.</summary>
    public void OnClick()
    {
        if (isLocked || isShop || !StateIs(State.Idle) || settingState) return;
        RoundDirector round = RoundDirector.instance;
        if (!round || round.extractionPointActive) return;
        if (photonView)
        {
            round.RequestExtractionPointActivation(photonView.ViewID);
            return;
        }
        // A point without a network view (single player) activates itself the same way the round would.
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        round.extractionPointActive = true;
        round.extractionPointCurrent = this;
        round.currentHaul = 0;
        round.ExtractionPointsLock(gameObject);
        StateSet(State.Active);
    }

    /// <summary>Total value of the live valuables inside the haul radius.</summary>
    public int HaulInside()
    {
        float total = 0f;
        foreach (ValuableObject valuable in ValuablesInside()) total += valuable.dollarValueCurrent;
        return Mathf.RoundToInt(total);
    }

    List<ValuableObject> ValuablesInside()
    {
        var inside = new List<ValuableObject>();
        foreach (ValuableObject valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (!valuable || !valuable.isActiveAndEnabled) continue;
            if (valuable.physGrabObject && valuable.physGrabObject.dead) continue;
            if (Inside(valuable.transform.position)) inside.Add(valuable);
        }
        return inside;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        bool master = SemiFunc.IsMasterClientOrSingleplayer();
        RoundDirector round = RoundDirector.instance;
        // A change made during this update starts its state on the next one.
        bool entering = stateStart;
        stateStart = false;
        stateTimer += Time.deltaTime;
        TrackDeathHeads();
        switch (currentState)
        {
            case State.Idle:
                if (entering) ButtonLit(false);
                break;
            case State.Active:
                if (entering)
                {
                    ButtonLit(true);
                    // A point set active directly (not through the round) still becomes the round's current one.
                    if (round && round.extractionPointCurrent != this && !round.extractionPointActive)
                    {
                        round.extractionPointActive = true;
                        round.extractionPointCurrent = this;
                        round.ExtractionPointsLock(gameObject);
                    }
                    // The master shares the goal: the round's goal split over its points.
                    if (master && !haulGoalFetched)
                    {
                        int points = round ? Mathf.Max(1, round.extractionPoints) : 1;
                        int goal = round ? Mathf.CeilToInt((float)round.haulGoal / points) : 0;
                        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("HaulGoalSetRPC", RpcTarget.All, goal);
                        else HaulGoalSetRPC(goal);
                    }
                }
                if (master)
                {
                    haulCurrent = HaulInside();
                    if (round && round.extractionPointCurrent == this) round.currentHaul = haulCurrent;
                    // The quota met, the extraction completes by itself.
                    if (haulGoalFetched && haulCurrent >= haulGoal && !settingState) StateSet(State.Complete);
                }
                break;
            case State.Extracting:
                if (master && !settingState && (isCompletedRightAway || stateTimer >= extractingSeconds)) StateSet(State.Complete);
                break;
            case State.Complete:
                if (entering) Completed(master, round);
                break;
        }
    }

    void Completed(bool master, RoundDirector round)
    {
        ButtonLit(false);
        isCompletedRightAway = false;
        if (master)
        {
            // Players whose death heads were brought in come back.
            foreach (PlayerDeathHead head in headsInside)
                if (head && head.playerAvatar && head.playerAvatar.deadSet) head.playerAvatar.Revive(false);
            // The valuables inside are taken away.
            foreach (ValuableObject valuable in ValuablesInside())
            {
                PhotonView view = valuable.GetComponent<PhotonView>();
                if (SemiFunc.IsMultiplayer() && view) PhotonNetwork.Destroy(valuable.gameObject);
                else Destroy(valuable.gameObject);
            }
        }
        if (!round || round.extractionPointCurrent != this) return;
        round.extractionPointsCompleted++;
        round.totalHaul += haulCurrent;
        round.currentHaul = 0;
        round.extractionPointActive = false;
        if (round.extractionPointsCompleted >= round.extractionPoints) round.allExtractionPointsCompleted = true;
        round.ExtractionPointsUnlock();
    }

    bool Inside(Vector3 position) => (position - transform.position).sqrMagnitude <= haulRadius * haulRadius;

    /// <summary>Marks the death heads lying in this point as inside an extraction point, and unmarks those that left.</summary>
    void TrackDeathHeads()
    {
        var now = new HashSet<PlayerDeathHead>();
        foreach (PlayerDeathHead head in FindObjectsByType<PlayerDeathHead>(FindObjectsSortMode.None))
            if (head && head.triggered && Inside(head.transform.position)) now.Add(head);
        foreach (PlayerDeathHead head in headsInside)
        {
            if (!head || now.Contains(head)) continue;
            bool elsewhere = false;
            foreach (ExtractionPoint other in FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
                if (other != this && other.headsInside.Contains(head)) elsewhere = true;
            if (!elsewhere) head.inExtractionPoint = false;
        }
        foreach (PlayerDeathHead head in now) head.inExtractionPoint = true;
        headsInside.Clear();
        headsInside.UnionWith(now);
    }

    void ButtonLit(bool active)
    {
        if (button)
        {
            Material material = active ? buttonOriginalMaterial : buttonOff;
            if (material) button.sharedMaterial = material;
        }
        if (buttonLight) buttonLight.enabled = active;
    }
}
