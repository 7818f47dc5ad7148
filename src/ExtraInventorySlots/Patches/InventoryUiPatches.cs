/*
 * Rebuilds the slot row after the game's own InventoryUI.Start has run, using a non-live rebuild,
 * which does nothing at or below the vanilla slot count.
 */
using ExtraInventorySlots.Slots;
using HarmonyLib;

namespace ExtraInventorySlots.Patches;

[HarmonyPatch]
internal static class InventoryUiPatches
{
    [HarmonyPatch(typeof(InventoryUI), "Start")]
    [HarmonyPostfix]
    private static void StartPostfix(InventoryUI __instance)
    {
        SlotLayoutBuilder.Rebuild(__instance);
    }
}
