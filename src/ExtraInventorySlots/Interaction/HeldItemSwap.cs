using System.Collections;
using ExtraInventorySlots.Configuration;
using ExtraInventorySlots.Input;
using UnityEngine;

namespace ExtraInventorySlots.Interaction;

/// <summary>
/// Putting a held item into a full slot. With SwapWithItemInFullSlot on, the item in the slot comes
/// out and the held one goes in. With it off the game's own HandleInput runs, which never puts a
/// held item into a full slot.
/// </summary>
internal static class HeldItemSwap
{
    /// <summary>
    /// How long a swap waits for the slot to read empty before the held item goes in. A guest sees
    /// the slot empty only once the host's answer arrives; the host and single player see it at
    /// once.
    /// </summary>
    private const float SlotFreeTimeout = 1f;

    /// <summary>
    /// Prefix of InventorySpot.HandleInput. Returns false, skipping the game's HandleInput, only when
    /// a swap started: the setting is on, the slot's key went down this frame, the slot holds an
    /// item, the local player is alive and holds an equippable item that is not in a slot. Every
    /// other case returns true and the game handles the key as usual.
    /// </summary>
    internal static bool TryStartSwap(InventorySpot spot)
    {
        if (spot == null || SlotSettings.SwapWithItemInFullSlot?.Value != true)
        {
            return true;
        }

        int slotIndex = spot.inventorySpotIndex;
        if (!SlotHotkeys.KeyDown(slotIndex) || Inventory.instance == null || !spot.IsOccupied())
        {
            return true;
        }

        ItemEquippable? stored = spot.CurrentItem;
        if (stored == null || !stored.IsEquipped())
        {
            return true;
        }

        PlayerAvatar? player = PlayerAvatar.instance;
        if (player != null && player.deadSet)
        {
            return true;
        }

        PhysGrabber? grabber = PhysGrabber.instance;
        ItemEquippable? held = HeldItem(grabber);
        if (held == null || held == stored || held.IsEquipped())
        {
            return true;
        }

        int ownerViewId = grabber!.photonView != null ? grabber.photonView.ViewID : -1;

        // The hand lets go first. The held item goes into the slot anyway, and with the hand
        // empty the stow-on-switch option sees nothing to stow, so it cannot move the held item
        // into some other free slot or hold back the unequip below.
        grabber.ReleaseObject();
        stored.RequestUnequip();

        if (SlotIsFree(spot))
        {
            held.RequestEquip(slotIndex, ownerViewId);
        }
        else if (Plugin.Instance != null)
        {
            Plugin.Instance.StartCoroutine(EquipWhenFree(spot, held, slotIndex, ownerViewId,
                Time.time + SlotFreeTimeout));
        }
        else
        {
            // No object to wait on. The host handles one player's requests in the order sent,
            // so the unequip still comes before this equip.
            held.RequestEquip(slotIndex, ownerViewId);
        }

        return false;
    }

    /// <summary>
    /// The equippable item the local player's grabber holds, or null.
    /// </summary>
    private static ItemEquippable? HeldItem(PhysGrabber? grabber)
    {
        if (grabber == null || !grabber.grabbed || grabber.grabbedPhysGrabObject == null)
        {
            return null;
        }

        return grabber.grabbedPhysGrabObject.GetComponent<ItemEquippable>();
    }

    /// <summary>
    /// The slot reads empty, so the host will accept an item for it.
    /// </summary>
    private static bool SlotIsFree(InventorySpot spot)
    {
        return !spot.IsOccupied() || spot.CurrentItem == null;
    }

    /// <summary>
    /// Waits until the slot reads empty, then asks for the held item to go in. Gives up when the
    /// deadline passes, the spot is gone, or the held item is gone or already in a slot.
    /// </summary>
    private static IEnumerator EquipWhenFree(InventorySpot spot, ItemEquippable held,
        int slotIndex, int ownerViewId, float deadline)
    {
        while (spot != null && !SlotIsFree(spot) && Time.time < deadline)
        {
            yield return null;
        }

        if (spot == null || held == null || held.IsEquipped())
        {
            yield break;
        }

        if (!SlotIsFree(spot))
        {
            Plugin.Log.LogWarning($"Slot {SlotSettings.SlotLabel(slotIndex)} did not empty in time, so the held item was not put in.");
            yield break;
        }

        held.RequestEquip(slotIndex, ownerViewId);
    }
}
