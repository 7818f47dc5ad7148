/*
 * Wraps the game's SetItemNameLOGIC. The prefix opens the restore scope, the postfix tries to
 * re-equip the named item into its remembered extra slot, and the finalizer closes the scope even
 * if the method throws, which keeps the depth counter balanced. While the scope is open,
 * ItemEquippablePatches can refuse equip requests.
 */
using ExtraInventorySlots.Ownership;
using HarmonyLib;

namespace ExtraInventorySlots.Patches;

/// <summary>
/// Watch item restoration without replacing its original restoration logic.
/// </summary>
[HarmonyPatch]
internal static class PunManagerPatches
{
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SetItemNameLOGIC))]
    [HarmonyPrefix]
    private static void SetItemNameLogicPrefix()
    {
        ItemNameRestoreScope.Enter();
    }

    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SetItemNameLOGIC))]
    [HarmonyPostfix]
    private static void SetItemNameLogicPostfix(string _name, int photonViewID, ItemAttributes _itemAttributes)
    {
        // The postfix runs before the finalizer, so Restore's own equip request is made while the
        // scope is still open.
        ExtraSlotOwnership.Restore(_name, photonViewID, _itemAttributes);
    }

    [HarmonyPatch(typeof(PunManager), nameof(PunManager.SetItemNameLOGIC))]
    [HarmonyFinalizer]
    private static void SetItemNameLogicFinalizer()
    {
        ItemNameRestoreScope.Exit();
    }
}
