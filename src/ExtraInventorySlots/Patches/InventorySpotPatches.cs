/*
 * Hooks each inventory spot's lifecycle into the mod's helpers. The battery display is bound with
 * needle placement before the game's Start and refreshed after it. Every Update polls the slot
 * hotkeys. HandleInput defers to HeldItemSwap, whose result decides whether the game's handler
 * runs. Equipping, UI updates and entering the occupied state rebind or refresh the battery
 * display.
 */
using ExtraInventorySlots.Input;
using ExtraInventorySlots.Interaction;
using ExtraInventorySlots.Slots;
using HarmonyLib;

namespace ExtraInventorySlots.Patches;

[HarmonyPatch]
internal static class InventorySpotPatches
{
    [HarmonyPatch(typeof(InventorySpot), "Start")]
    [HarmonyPrefix]
    private static void StartPrefix(InventorySpot __instance)
    {
        SlotBatteryBinder.Bind(__instance, placeNeedle: true);
    }

    [HarmonyPatch(typeof(InventorySpot), "Start")]
    [HarmonyPostfix]
    private static void StartPostfix(InventorySpot __instance)
    {
        SlotBatteryBinder.Refresh(__instance);
    }

    [HarmonyPatch(typeof(InventorySpot), "Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(InventorySpot __instance)
    {
        SlotHotkeys.Poll(__instance);
    }

    [HarmonyPatch(typeof(InventorySpot), "HandleInput")]
    [HarmonyPrefix]
    private static bool HandleInputPrefix(InventorySpot __instance)
    {
        // A Harmony prefix returning false skips the original, so the game's HandleInput runs only
        // when TryStartSwap returns true.
        return HeldItemSwap.TryStartSwap(__instance);
    }

    [HarmonyPatch(typeof(InventorySpot), "EquipItem")]
    [HarmonyPostfix]
    private static void EquipItemPostfix(InventorySpot __instance)
    {
        SlotBatteryBinder.Refresh(__instance);
    }

    [HarmonyPatch(typeof(InventorySpot), "UpdateUI")]
    [HarmonyPostfix]
    private static void UpdateUiPostfix(InventorySpot __instance)
    {
        SlotBatteryBinder.Refresh(__instance);
    }

    [HarmonyPatch(typeof(InventorySpot), "StateOccupied")]
    [HarmonyPrefix]
    private static void StateOccupiedPrefix(InventorySpot __instance)
    {
        SlotBatteryBinder.Bind(__instance);
    }
}
