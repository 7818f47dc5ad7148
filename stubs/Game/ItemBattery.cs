// Stand-in for the game: ItemBattery, an item's charge (0-100) shown as bars, drained by use and set by the host.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemBattery : MonoBehaviour
{
    /// <summary>Charge in percent, 0 to 100.</summary>
    public float batteryLife = 100f;
    /// <summary>Charge in whole bars, 0 to <see cref="batteryBars"/>.</summary>
    public int batteryLifeInt;
    public int batteryBars = 6;
    /// <summary>Items that spend whole bars per use (guns, cannons) rather than draining over time.</summary>
    public bool usesFullBars;
    /// <summary>While true the battery drains by <see cref="batteryDrainRate"/> percent per second.</summary>
    public bool batteryActive;
    public float batteryDrainRate = 1f;
    public ItemAttributes itemAttributes;
    public PhotonView photonView;
    ItemToggle itemToggle;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!itemAttributes) itemAttributes = GetComponent<ItemAttributes>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!itemToggle) itemToggle = GetComponent<ItemToggle>();
        batteryLifeInt = BarsFor(batteryLife);
    }

    int BarsFor(float life) => Mathf.Clamp(Mathf.CeilToInt(life / 100f * batteryBars - 0.0001f), 0, batteryBars);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        batteryLife = Mathf.Clamp(batteryLife, 0f, 100f);
        // An item that spends no whole bars (a drone) is active while its user has it switched on.
        if (itemToggle && !usesFullBars) batteryActive = itemToggle.toggleState;
        if (batteryActive && batteryLife > 0f) DrainContinuous(batteryDrainRate);
        batteryLifeInt = BarsFor(batteryLife);
    }

    /// <summary>Drains <paramref name="drainAmount"/> percent per second for this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainContinuous(float drainAmount)
    {
        batteryLife = Mathf.Max(0f, batteryLife - drainAmount * Time.deltaTime);
        batteryLifeInt = BarsFor(batteryLife);
    }

    /// <summary>Spends whole bars (one bar is 100 / batteryBars percent).</summary>
    public void RemoveFullBar(int bars)
    {
        SetBatteryLife(Mathf.RoundToInt(Mathf.Max(0f, batteryLife - bars * 100f / Mathf.Max(1, batteryBars))));
    }

    /// <summary>Sets the charge in percent; the host shares it with everyone.</summary>
    public void SetBatteryLife(int _batteryLife)
    {
        float life = Mathf.Clamp(_batteryLife, 0, 100);
        int bars = BarsFor(life);
        if (SemiFunc.IsMultiplayer() && photonView && SemiFunc.IsMasterClientOrSingleplayer())
            photonView.RPC("BatteryFullPercentChangeRPC", RpcTarget.All, bars, false, life, false);
        else
            BatteryFullPercentChangeRPC(bars, false, life, false);
    }

    [PunRPC]
    public void BatteryFullPercentChangeRPC(int _batteryLifeInt, bool _charge, float _batteryLife, bool _effect)
    {
        batteryLife = Mathf.Clamp(_batteryLife, 0f, 100f);
        batteryLifeInt = Mathf.Clamp(_batteryLifeInt, 0, batteryBars);
    }
}
