using ExtraInventorySlots.Configuration;
using UnityEngine;

namespace ExtraInventorySlots.Input;

/// <summary>
/// The keys of the extra slots. The game reads only its own three slot keys, so every extra spot
/// checks its number here after its Update, and a press is handled the way the game handles a
/// press of keys 1 to 3.
/// </summary>
/// <remarks>
/// Inside this namespace the name Input means the namespace itself, so the engine's input is
/// always written out as UnityEngine.Input.
/// </remarks>
internal static class SlotHotkeys
{
    /// <summary>
    /// Runs after every InventorySpot.Update. Only an extra slot reacts, to the number of its label
    /// going down on the number row, or on the keypad when NumpadKeys is on. With 5 slots, index 3
    /// answers to 4 and index 4 to 5; the tenth slot (index 9) answers to 0. A press runs the spot's
    /// HandleInput, the same method the game runs for its own slot keys, so the swap prefix and the
    /// game's equip and unequip apply to extra slots as well.
    /// </summary>
    internal static void Poll(InventorySpot spot)
    {
        if (spot == null || !SlotSettings.IsExtraSlot(spot.inventorySpotIndex))
        {
            return;
        }

        if (!KeyDown(spot.inventorySpotIndex))
        {
            return;
        }

        spot.HandleInput();
    }

    /// <summary>
    /// Whether the key of a slot went down this frame. The game's three slots read the game's own
    /// bindings. An extra slot reads the number of its label, and only while the game takes its own
    /// slot keys: whatever blocks key 1 (an open menu, the chat) blocks the extra keys too.
    /// </summary>
    internal static bool KeyDown(int slotIndex)
    {
        if (slotIndex < 0)
        {
            return false;
        }

        if (slotIndex < SlotSettings.VanillaSlotCount)
        {
            return InputManager.Down(InputKey.Inventory1 + slotIndex);
        }

        if (!SlotSettings.IsExtraSlot(slotIndex))
        {
            return false;
        }

        if (InputManager.instance != null && !InputManager.instance.Allowed(InputKey.Inventory1))
        {
            return false;
        }

        // The label is a single digit: "4" to "9", then "0" for the tenth slot.
        int digit = SlotSettings.SlotLabel(slotIndex)[0] - '0';
        if (UnityEngine.Input.GetKeyDown(KeyCode.Alpha0 + digit))
        {
            return true;
        }

        return SlotSettings.NumpadKeys?.Value == true && UnityEngine.Input.GetKeyDown(KeyCode.Keypad0 + digit);
    }
}
