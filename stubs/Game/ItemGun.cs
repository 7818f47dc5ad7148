// Stand-in for the game: ItemGun, a gun item that shoots when its holder uses it and pays each shot from its battery.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemGun : MonoBehaviour
{
    public ItemBattery itemBattery;
    public ItemToggle itemToggle;
    public PhotonView photonView;
    /// <summary>Percent of battery one shot costs, unless <see cref="batteryDrainFullBar"/> makes it one whole bar.</summary>
    public float batteryDrain = 10f;
    public bool batteryDrainFullBar = true;
    public float shootCooldown = 0.5f;

    float shootCooldownTimer;
    bool prevToggleState;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!itemBattery) itemBattery = GetComponent<ItemBattery>();
        if (!itemToggle) itemToggle = GetComponent<ItemToggle>();
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    /// <summary>The holder's use (a change of the item toggle) fires one shot on the host while the battery holds charge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (shootCooldownTimer > 0f) shootCooldownTimer -= Time.deltaTime;
        if (!itemToggle || itemToggle.toggleState == prevToggleState) return;
        prevToggleState = itemToggle.toggleState;
        if (SemiFunc.IsMasterClientOrSingleplayer() && !GetComponent<ItemGunRevolver>()) Shoot();
    }

    public bool HasCharge() => !itemBattery || itemBattery.batteryLife > 0f;

    /// <summary>The shot itself, without paying for it.</summary>
    public void ShotEffect()
    {
    }

    public void Shoot()
    {
        if (shootCooldownTimer > 0f || !HasCharge()) return;
        shootCooldownTimer = shootCooldown;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ShootRPC", RpcTarget.All);
        else ShootRPC();
    }

    /// <summary>One shot: counted, and the battery pays for it (on the host, which shares the new charge).</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootRPC()
    {
        ShotEffect();
        if (!itemBattery || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (batteryDrainFullBar) itemBattery.RemoveFullBar(1);
        else if (batteryDrain > 0f) itemBattery.SetBatteryLife(Mathf.RoundToInt(itemBattery.batteryLife - batteryDrain));
    }
}
