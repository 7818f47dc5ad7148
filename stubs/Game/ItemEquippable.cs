// Stand-in for the game: ItemEquippable, an item that can be put into an inventory slot and taken back into the hand.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemEquippable : MonoBehaviour
{
    public enum ItemState
    {
        Idle = 0,
        Equipping = 1,
        Held = 2,
        Unequipping = 3,
    }

    public ItemState currentState = ItemState.Idle;
    /// <summary>The slot the item is in, or was in last (kept after it is taken out); -1 before it was ever equipped.</summary>
    public int inventorySpotIndex = -1;
    public bool isEquipping;
    public bool isUnequipping;
    public Sprite ItemIcon;
    public PhotonView photonView;
    public ItemAttributes itemAttributes;
    /// <summary>How long going into or out of a slot takes, in seconds.</summary>
    public float transitionTime = 0.1f;

    /// <summary>View ID of the avatar whose inventory holds the item (-1 in single player or when none).</summary>
    int ownerPlayerViewID = -1;
    PlayerAvatar ownerPlayerAvatar;
    float transitionEnd;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!itemAttributes) itemAttributes = GetComponent<ItemAttributes>();
        if (!ItemIcon && itemAttributes) ItemIcon = itemAttributes.icon;
    }

    void Update()
    {
        if ((isEquipping || isUnequipping) && Time.time >= transitionEnd)
        {
            isEquipping = false;
            if (isUnequipping)
            {
                isUnequipping = false;
                currentState = ItemState.Idle;
            }
        }
    }

    /// <summary>True while the item sits in (or is going into) a slot.</summary>
    public bool IsEquipped() => currentState == ItemState.Held || currentState == ItemState.Equipping;

    public PlayerAvatar GetOwnerPlayerAvatar() => IsEquipped() || isUnequipping ? ownerPlayerAvatar : null;

    /// <summary>Asks the host to put the item into slot <paramref name="spot"/> of the player behind the view ID.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int spot, int physGrabberPhotonViewID)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) RPC_RequestEquip(spot, physGrabberPhotonViewID);
        else if (photonView) photonView.RPC("RPC_RequestEquip", RpcTarget.MasterClient, spot, physGrabberPhotonViewID);
    }

    /// <summary>Asks the host to take the item out of its slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestUnequip()
    {
        if (!IsEquipped()) return;
        if (SemiFunc.IsMasterClientOrSingleplayer()) RPC_RequestUnequip();
        else if (photonView) photonView.RPC("RPC_RequestUnequip", RpcTarget.MasterClient);
    }

    /// <summary>Host side of an equip request: refused when the item is already in a slot or the slot is taken.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestEquip(int spotIndex, int physGrabberPhotonViewID)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || IsEquipped() || spotIndex < 0) return;
        PlayerAvatar owner = ResolveAvatar(physGrabberPhotonViewID);
        if (!owner) return;
        foreach (ItemEquippable other in FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
            if (other != this && other.IsEquipped() && other.inventorySpotIndex == spotIndex && other.ownerPlayerAvatar == owner)
                return;
        int ownerId = owner.photonView ? owner.photonView.ViewID : -1;
        if (SemiFunc.IsMultiplayer() && photonView)
            photonView.RPC("RPC_UpdateItemState", RpcTarget.All, (int)ItemState.Held, spotIndex, ownerId);
        else
            RPC_UpdateItemState((int)ItemState.Held, spotIndex, ownerId);
        RecordInventory(owner, spotIndex, true);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestUnequip()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !IsEquipped()) return;
        PlayerAvatar owner = ownerPlayerAvatar;
        if (SemiFunc.IsMultiplayer() && photonView)
            photonView.RPC("RPC_UpdateItemState", RpcTarget.All, (int)ItemState.Idle, inventorySpotIndex, ownerPlayerViewID);
        else
            RPC_UpdateItemState((int)ItemState.Idle, inventorySpotIndex, ownerPlayerViewID);
        RecordInventory(owner, inventorySpotIndex, false);
    }

    /// <summary>
    /// Everyone's copy of the item follows the host: Held/Equipping puts it into slot <paramref name="spotIndex"/> of the
    /// avatar with view <paramref name="ownerId"/> (the local inventory shows it when that avatar is ours); Idle takes it
    /// out in front of its owner.
    /// </summary>
    [PunRPC]
    public void RPC_UpdateItemState(int state, int spotIndex, int ownerId)
    {
        var newState = (ItemState)state;
        if (newState == ItemState.Held || newState == ItemState.Equipping)
        {
            ownerPlayerViewID = ownerId;
            ownerPlayerAvatar = ResolveAvatar(ownerId);
            inventorySpotIndex = spotIndex;
            currentState = ItemState.Held;
            isEquipping = true;
            isUnequipping = false;
            transitionEnd = Time.time + transitionTime;
            ReleaseFromHands();
            SetPhysical(false);
            if (OwnerIsLocal() && Inventory.instance)
            {
                InventorySpot spot = Inventory.instance.GetSpotByIndex(spotIndex);
                if (spot) spot.EquipItem(this);
            }
        }
        else
        {
            PlayerAvatar owner = ownerPlayerAvatar ? ownerPlayerAvatar : ResolveAvatar(ownerId);
            if (Inventory.instance)
                foreach (InventorySpot spot in Inventory.instance.GetAllSpots())
                    if (spot && spot.CurrentItem == this) spot.UnequipItem();
            currentState = ItemState.Unequipping;
            isEquipping = false;
            isUnequipping = true;
            transitionEnd = Time.time + transitionTime;
            if (owner)
            {
                Transform body = owner.transform;
                transform.position = body.position + body.forward * 1f + Vector3.up * 1f;
                transform.rotation = body.rotation;
            }
            SetPhysical(true);
            // Taken out of the local player's slot, the item goes into their hand.
            PhysGrabObject held = GetComponent<PhysGrabObject>();
            if (held && owner && owner == PlayerAvatar.instance && owner.physGrabber)
            {
                held.Teleport(transform.position, transform.rotation);
                owner.physGrabber.ForceGrabPhysObject(held);
            }
        }
    }

    bool OwnerIsLocal() => ownerPlayerAvatar ? ownerPlayerAvatar == PlayerAvatar.instance : !SemiFunc.IsMultiplayer();

    /// <summary>The avatar behind a view ID that is either the avatar's or its grabber's; -1 means the local avatar.</summary>
    static PlayerAvatar ResolveAvatar(int viewId)
    {
        if (viewId < 0) return PlayerAvatar.instance;
        PhotonView view = PhotonView.Find(viewId);
        if (!view) return SemiFunc.IsMultiplayer() ? null : PlayerAvatar.instance;
        PlayerAvatar avatar = view.GetComponent<PlayerAvatar>();
        if (!avatar) avatar = view.GetComponentInParent<PlayerAvatar>();
        if (!avatar)
        {
            PhysGrabber grabber = view.GetComponent<PhysGrabber>();
            if (grabber) avatar = grabber.playerAvatar;
        }
        return avatar;
    }

    /// <summary>The host writes who holds what in which slot into the stats tables (empty name when taken out).</summary>
    void RecordInventory(PlayerAvatar owner, int spotIndex, bool equipped)
    {
        if (!owner || !StatsManager.instance) return;
        if (!itemAttributes) itemAttributes = GetComponent<ItemAttributes>();
        string steamId = SemiFunc.PlayerGetSteamID(owner);
        if (string.IsNullOrEmpty(steamId)) return;
        string name = equipped && itemAttributes ? itemAttributes.instanceName : "";
        StatsManager.instance.PlayerInventoryUpdate(steamId, name ?? "", spotIndex);
    }

    /// <summary>A grabber holding the item lets go of it when it goes into a slot.</summary>
    void ReleaseFromHands()
    {
        PhysGrabObject body = GetComponent<PhysGrabObject>();
        if (!body) return;
        foreach (PhysGrabber grabber in FindObjectsByType<PhysGrabber>(FindObjectsSortMode.None))
            if (grabber && grabber.grabbed && grabber.grabbedPhysGrabObject == body) grabber.ReleaseObject();
    }

    /// <summary>An item in a slot has no body in the world: its renderers and colliders are off until it comes out.</summary>
    void SetPhysical(bool inWorld)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = inWorld;
        foreach (Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled = inWorld;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) body.isKinematic = !inWorld;
    }
}
