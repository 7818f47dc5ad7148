using ExtraInventorySlots.Slots;
using HarmonyLib;

namespace ExtraInventorySlots.Patches;

[HarmonyPatch]
internal static class InventoryPatches
{
    [HarmonyPatch(typeof(Inventory), "Awake")]
    [HarmonyPostfix]
    private static void AwakePostfix(Inventory __instance)
    {
        // Sizes the slot list before anything fills a slot.
        InventorySlotList.EnsureSlots(__instance);
    }

    /// <summary>
    /// Without this, an index past the array would fail on the game's first read.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.InventorySpotAddAtIndex))]
    [HarmonyPrefix]
    private static void InventorySpotAddAtIndexPrefix(Inventory __instance, int index)
    {
        // The game's method assigns without growing, and the first thing it does is read the spot it is filling.
        InventorySlotList.EnsureSlots(__instance, index + 1);
    }
}
