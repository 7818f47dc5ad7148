// Stand-in for the game's ValuableObject: a loot object with a dollar value that players find and haul.
using Photon.Pun;
using UnityEngine;

public partial class ValuableObject : MonoBehaviour
{
    public PhotonView photonView;
    public PhysGrabObject physGrabObject;
    /// <summary>The size class of the valuable (which loot volumes and hauler boxes fit it).</summary>
    public ValuableVolume.Type volumeType = ValuableVolume.Type.Small;
    /// <summary>Value range rolled on spawn.</summary>
    public float valueMin = 100f;
    public float valueMax = 1000f;
    /// <summary>When positive, the value is this instead of a roll.</summary>
    public int dollarValueOverride;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;
    public bool discovered;
    /// <summary>True when the player should be reminded of this already discovered valuable.</summary>
    public bool discoveredReminder;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
        if (physGrabObject) physGrabObject.isValuable = true;
        if (ValuableDirector.instance && !ValuableDirector.instance.valuableList.Contains(this))
            ValuableDirector.instance.valuableList.Add(this);
    }

    void Start()
    {
        if (ValuableDirector.instance && !ValuableDirector.instance.valuableList.Contains(this))
            ValuableDirector.instance.valuableList.Add(this);
        // The master (or a single player) rolls the value and tells everyone.
        if (!dollarValueSet && SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic();
    }

    void OnDestroy()
    {
        if (ValuableDirector.instance) ValuableDirector.instance.valuableList.Remove(this);
    }

    /// <summary>Rolls (or takes the override for) the value and sends it to every client.</summary>
    public void DollarValueSetLogic()
    {
        float value = dollarValueOverride > 0 ? dollarValueOverride : Mathf.Round(Random.Range(valueMin, valueMax));
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("DollarValueSetRPC", RpcTarget.AllBuffered, value);
        else DollarValueSetRPC(value);
    }

    [PunRPC]
    public void DollarValueSetRPC(float value, PhotonMessageInfo _info = default)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    /// <summary>Loses part of the value (an impact); never below zero.</summary>
    public void DollarValueBreak(float loss)
    {
        if (loss <= 0f) return;
        float value = Mathf.Max(0f, dollarValueCurrent - loss);
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("DollarValueBreakRPC", RpcTarget.All, value);
        else DollarValueBreakRPC(value);
    }

    [PunRPC]
    public void DollarValueBreakRPC(float valueNew, PhotonMessageInfo _info = default)
    {
        dollarValueCurrent = Mathf.Max(0f, valueNew);
    }

    /// <summary>The local player saw the valuable.</summary>
    public void Discover(ValuableDiscoverGraphic.State _state)
    {
        discovered = true;
        if (_state == ValuableDiscoverGraphic.State.Reminder) discoveredReminder = false;
    }
}
