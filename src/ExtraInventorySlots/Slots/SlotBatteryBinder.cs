using System.Linq;
using ExtraInventorySlots.Configuration;
using UnityEngine;

namespace ExtraInventorySlots.Slots;

/// <summary>
/// Gives every extra slot a battery display of its own and keeps it showing the charge of the item
/// in the slot, the way the game's three slots show theirs. The game's own slots are left to the
/// game.
/// </summary>
internal static class SlotBatteryBinder
{
    /// <summary>
    /// Binds an extra spot to the battery display among its own children, so it never drives another
    /// slot's display, then refreshes it. placeNeedle is the first bind (before the spot's Start):
    /// it also places the display within the spot where the template's display sits in the
    /// template. Called every frame while the slot is occupied, so it stays cheap once bound.
    /// </summary>
    internal static void Bind(InventorySpot spot, bool placeNeedle = false)
    {
        if (spot == null || !SlotSettings.IsExtraSlot(spot.inventorySpotIndex))
        {
            return;
        }

        BatteryVisualLogic? display = OwnDisplay(spot);
        if (display == null)
        {
            return;
        }

        if (placeNeedle)
        {
            PlaceLikeTemplate(spot, display);
        }

        Refresh(spot);
    }

    /// <summary>
    /// Shows the charge of the item in an extra slot on the slot's own display. An empty slot, or an
    /// item without a battery, hides the display.
    /// </summary>
    internal static void Refresh(InventorySpot spot)
    {
        if (spot == null || !SlotSettings.IsExtraSlot(spot.inventorySpotIndex))
        {
            return;
        }

        BatteryVisualLogic? display = OwnDisplay(spot);
        if (display == null)
        {
            return;
        }

        ItemEquippable? item = spot.IsOccupied() ? spot.CurrentItem : null;
        ItemBattery? battery = item != null ? item.GetComponent<ItemBattery>() : null;

        display.itemBattery = battery;
        display.BatteryBarsUpdate();

        bool show = battery != null;
        if (display.gameObject.activeSelf != show)
        {
            display.gameObject.SetActive(show);
        }
    }

    /// <summary>
    /// Runs on a spot just cloned from the template, before it is configured (its index is still the
    /// template's). The clone keeps the display it copied from the template's children, or gets a
    /// copy of templateBattery when it has none, and is never left pointing at the template's
    /// display. The display starts empty and hidden until a refresh shows an item's charge.
    /// </summary>
    internal static void PrepareFreshClone(InventorySpot spot, BatteryVisualLogic? templateBattery)
    {
        if (spot == null)
        {
            return;
        }

        BatteryVisualLogic? display = FindOwnDisplay(spot);
        if (display == null && templateBattery != null)
        {
            // Parented without keeping world position, so it sits in the clone as the template's
            // sits in the template when both hang directly under their spot. Bind places it exactly.
            display = Object.Instantiate(templateBattery, spot.transform, false);
            display.name = templateBattery.name;
        }

        spot.batteryVisualLogic = display;
        if (display == null)
        {
            return;
        }

        // Whatever the template's display showed was copied with it.
        display.itemBattery = null;
        display.BatteryBarsUpdate();
        display.gameObject.SetActive(false);
    }

    /// <summary>
    /// The spot's own display. A reference to a display outside the spot is replaced by the first
    /// display among the spot's children, or by null when it has none.
    /// </summary>
    private static BatteryVisualLogic? OwnDisplay(InventorySpot spot)
    {
        BatteryVisualLogic? own = FindOwnDisplay(spot);
        if (spot.batteryVisualLogic != own)
        {
            spot.batteryVisualLogic = own;
        }

        return own;
    }

    /// <summary>
    /// The display the spot refers to when it sits among the spot's children, else the first
    /// display among them.
    /// </summary>
    private static BatteryVisualLogic? FindOwnDisplay(InventorySpot spot)
    {
        BatteryVisualLogic? current = spot.batteryVisualLogic;
        if (current != null && current.transform.IsChildOf(spot.transform))
        {
            return current;
        }

        return spot.GetComponentsInChildren<BatteryVisualLogic>(true).FirstOrDefault();
    }

    /// <summary>
    /// Puts the display at the template's display's offset from the template spot, with its
    /// rotation and scale. The template is the lowest numbered game slot in the same row, the one
    /// SlotLayoutBuilder copies.
    /// </summary>
    private static void PlaceLikeTemplate(InventorySpot spot, BatteryVisualLogic display)
    {
        Transform? row = spot.transform.parent;
        if (row == null)
        {
            return;
        }

        InventorySpot? template = row.GetComponentsInChildren<InventorySpot>(true)
            .Where(other => other != spot &&
                other.inventorySpotIndex >= 0 &&
                other.inventorySpotIndex < SlotSettings.VanillaSlotCount)
            .OrderBy(other => other.inventorySpotIndex)
            .FirstOrDefault();
        if (template == null)
        {
            return;
        }

        BatteryVisualLogic? templateDisplay = FindOwnDisplay(template);
        if (templateDisplay == null || templateDisplay == display)
        {
            return;
        }

        Vector3 offset = template.transform.InverseTransformPoint(templateDisplay.transform.position);
        display.transform.position = spot.transform.TransformPoint(offset);
        display.transform.localRotation = templateDisplay.transform.localRotation;
        display.transform.localScale = templateDisplay.transform.localScale;
    }
}
