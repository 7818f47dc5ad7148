using ExtraInventorySlots.Configuration;
using HarmonyLib;
using Photon.Pun;

namespace ExtraInventorySlots.Patches;

/// <summary>
/// Validate host authority over extra equip requests.
/// </summary>
[HarmonyPatch]
internal static class ItemEquippablePatches
{
    [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
    [HarmonyPrefix]
    private static bool RequestEquipPrefix(int spotIndex)
    {
        if (Ownership.ItemNameRestoreScope.InProgress &&
            SlotSettings.EmptyInventoriesBetweenLevels.Value)
        {
            // Inventories are emptied between levels, so do not refill them while items are restored.
            return false;
        }

        // Anything above the host's slot count is refused.
        if (SemiFunc.IsMultiplayer() &&
            SlotSettings.LimitClientsToHostSlots.Value &&
            spotIndex >= SlotSettings.EffectiveSlotCount)
        {
            // Indices are zero-based, so with 5 slots, index 5 and above are refused.
            return false;
        }

        return true;
    }
}
