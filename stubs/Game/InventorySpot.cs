// Stand-in for the game: InventorySpot, one slot of the inventory row: its key, the item in it, its label and battery display.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class InventorySpot : MonoBehaviour
{
    public enum SpotState
    {
        Empty = 0,
        Occupied = 1,
    }

    /// <summary>Zero-based slot index; the game's keys 1-3 reach indices 0-2.</summary>
    public int inventorySpotIndex;
    /// <summary>The number shown while the slot is empty.</summary>
    public TMP_Text noItem;
    /// <summary>The battery display of the item in the slot, shown only for items with a battery.</summary>
    public BatteryVisualLogic batteryVisualLogic;
    public UnityEngine.UI.Image itemIcon;

    public ItemEquippable CurrentItem { get; private set; }

    SpotState currentState = SpotState.Empty;
    bool stateStart = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!noItem) noItem = GetComponentInChildren<TMP_Text>(true);
        if (!batteryVisualLogic) batteryVisualLogic = GetComponentInChildren<BatteryVisualLogic>(true);
        stateStart = true;
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (currentState == SpotState.Occupied) StateOccupied();
        else StateEmpty();
        if (SpotKeyDown()) HandleInput();
    }

    /// <summary>The game's own keys: Inventory1-3 for the first three slots.</summary>
    bool SpotKeyDown()
    {
        if (inventorySpotIndex < 0 || inventorySpotIndex > 2) return false;
        return InputManager.Down(InputKey.Inventory1 + inventorySpotIndex);
    }

    /// <summary>
    /// What pressing the slot's key does: an occupied slot gives its item back to the hand, an empty slot takes the
    /// equippable item the local player holds.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleInput()
    {
        if (!Inventory.instance) return;
        PlayerAvatar local = PlayerAvatar.instance;
        if (local && local.deadSet) return;
        if (IsOccupied())
        {
            if (CurrentItem) CurrentItem.RequestUnequip();
            return;
        }
        PhysGrabber grabber = PhysGrabber.instance;
        if (!grabber || !grabber.grabbed || !grabber.grabbedPhysGrabObject) return;
        ItemEquippable held = grabber.grabbedPhysGrabObject.GetComponent<ItemEquippable>();
        if (!held || held.IsEquipped()) return;
        held.RequestEquip(inventorySpotIndex, grabber.photonView ? grabber.photonView.ViewID : -1);
    }

    public bool IsOccupied() => currentState == SpotState.Occupied;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipItem(ItemEquippable item)
    {
        CurrentItem = item;
        SetState(item ? SpotState.Occupied : SpotState.Empty);
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem()
    {
        CurrentItem = null;
        SetState(SpotState.Empty);
        UpdateUI();
    }

    void SetState(SpotState state)
    {
        currentState = state;
        stateStart = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void StateOccupied()
    {
        if (stateStart)
        {
            stateStart = false;
            UpdateUI();
        }
        // The item left this slot (taken out, moved, or destroyed).
        if (!CurrentItem || !CurrentItem.IsEquipped() || CurrentItem.inventorySpotIndex != inventorySpotIndex)
        {
            UnequipItem();
            return;
        }
        // The display follows the item's charge while it sits here.
        if (batteryVisualLogic && batteryVisualLogic.itemBattery) batteryVisualLogic.BatteryBarsUpdate();
    }

    void StateEmpty()
    {
        if (stateStart)
        {
            stateStart = false;
            UpdateUI();
        }
    }

    /// <summary>Shows the number while empty, the item's icon while occupied, and the battery of an item that has one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        bool occupied = IsOccupied() && CurrentItem;
        if (noItem) noItem.enabled = !occupied;
        if (itemIcon)
        {
            itemIcon.enabled = occupied;
            itemIcon.sprite = occupied ? CurrentItem.ItemIcon : null;
        }
        if (batteryVisualLogic)
        {
            ItemBattery battery = occupied ? CurrentItem.GetComponent<ItemBattery>() : null;
            batteryVisualLogic.itemBattery = battery;
            batteryVisualLogic.BatteryBarsUpdate();
            bool show = battery;
            if (batteryVisualLogic.gameObject.activeSelf != show) batteryVisualLogic.gameObject.SetActive(show);
        }
    }
}
