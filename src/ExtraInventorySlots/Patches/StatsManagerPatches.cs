/*
 * Ties the extra-slot ownership tables to the StatsManager lifecycle. The tables are registered
 * after its Start. Every inventory update the game records is mirrored for extra slots through
 * Record. The end-of-scene reset also clears the taken marks, so the next level's restores can
 * claim items again.
 */
using ExtraInventorySlots.Ownership;
using HarmonyLib;

namespace ExtraInventorySlots.Patches;

[HarmonyPatch]
internal static class StatsManagerPatches
{
    [HarmonyPatch(typeof(StatsManager), "Start")]
    [HarmonyPostfix]
    private static void StartPostfix(StatsManager __instance)
    {
        ExtraSlotStatsRegistry.EnsureRegistered(__instance);
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.PlayerInventoryUpdate))]
    [HarmonyPostfix]
    private static void PlayerInventoryUpdatePostfix(string _steamID, string itemName, int spot)
    {
        ExtraSlotOwnership.Record(_steamID, itemName, spot);
    }

    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.StuffNeedingResetAtTheEndOfAScene))]
    [HarmonyPostfix]
    private static void StuffNeedingResetAtTheEndOfAScenePostfix(StatsManager __instance)
    {
        ExtraSlotStatsRegistry.ClearTakenMarks(__instance);
    }
}
