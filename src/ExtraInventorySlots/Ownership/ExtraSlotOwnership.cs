/*
 * Remembers which item each player held in an extra inventory slot and puts it back there when the
 * game restores items by name. Record runs after the game's own inventory update. For each
 * player's Steam ID it stores a hash of the item name in that slot's spot dictionary and removes
 * the player's taken mark. Restore runs after the game names an item. It looks through players and
 * extra slots for a matching hash that is not yet marked taken, marks that slot, and asks the item
 * to equip there. The taken marks are cleared once per scene through
 * ExtraSlotStatsRegistry.ClearTakenMarks.
 */
using ExtraInventorySlots.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ExtraInventorySlots.Ownership;

internal static class ExtraSlotOwnership
{
    /// <summary>
    /// Written when a slot is emptied, and also used as the fallback when reading, so a missing
    /// record reads the same as an emptied slot.
    /// </summary>
    private const int EmptySlot = -1;
    /// <summary>
    /// Indices 0 to 2 are left to the game's own dictionaries, so only indices 3 up to, but not
    /// including, Limit are recorded here.
    /// </summary>
    private const int Vanilla = 3;
    private const int Limit = 10;
    private const int Taken = 1;

    /// <summary>
    /// Example: a player fills spot 4, so the item's hash goes into playerInventorySpot5 and the
    /// player's entry is removed from playerInventorySpot5Taken.
    /// </summary>
    internal static void Record(string steamId, string itemName, int slotIndex)
    {
        // Host-only, like the game's own handler.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || slotIndex < Vanilla || slotIndex >= Limit || string.IsNullOrEmpty(steamId))
        {
            return;
        }

        StatsManager? statsManager = StatsManager.instance;
        if (statsManager == null)
        {
            return;
        }

        ExtraSlotStatsRegistry.EnsureRegistered(statsManager);

        string spotDictionary = ExtraSlotStatsRegistry.SpotDictionary(slotIndex);
        string takenDictionary = ExtraSlotStatsRegistry.TakenDictionary(slotIndex);

        // PlayerInventoryUpdate fires with an empty item name when an extra slot is emptied.
        StatsDictionaryAccess.SetValue(statsManager, spotDictionary, steamId,
            string.IsNullOrEmpty(itemName) ? EmptySlot : itemName.GetHashCode());
        // Removing the taken mark lets a later Restore in the same scene claim the newly recorded
        // item for this player.
        StatsDictionaryAccess.Remove(statsManager, takenDictionary, steamId);
    }

    /// <summary>
    /// Returns true only when an equip request was sent. The item is skipped when inventories are
    /// emptied between levels, when the item cannot be found, or when it is already equipped.
    /// </summary>
    internal static bool Restore(string itemName, int photonViewId, ItemAttributes? itemAttributes)
    {
        if (SlotSettings.EmptyInventoriesBetweenLevels.Value || string.IsNullOrEmpty(itemName))
        {
            return false;
        }

        StatsManager? statsManager = StatsManager.instance;
        if (statsManager == null)
        {
            return false;
        }

        ItemEquippable? item = ResolveItem(photonViewId, itemAttributes);
        if (item == null || item.IsEquipped())
        {
            return false;
        }

        ExtraSlotStatsRegistry.EnsureRegistered(statsManager);

        System.Collections.Generic.List<PlayerAvatar>? players = SemiFunc.PlayerGetList();
        if (players == null)
        {
            return false;
        }

        // This must be the same hash that Record stored, so both sides use string.GetHashCode on
        // the item name.
        int itemHash = itemName.GetHashCode();
        for (int index = 0; index < players.Count; index++)
        {
            PlayerAvatar player = players[index];
            string steamId = SemiFunc.PlayerGetSteamID(player);
            if (string.IsNullOrEmpty(steamId))
            {
                continue;
            }

            // Stops at the current effective slot count rather than Limit, so a record for a slot
            // that has since been disabled is not refilled. The first match wins, taking players
            // in list order and then the lowest slot index.
            for (int slotIndex = Vanilla; slotIndex < SlotSettings.EffectiveSlotCount; slotIndex++)
            {
                if (!HoldsUnclaimedItem(statsManager, slotIndex, steamId, itemHash))
                {
                    continue;
                }

                // The slot is marked before equipping, so a second item with the same name
                // restored later goes to another slot or player instead of this one.
                StatsDictionaryAccess.SetValue(statsManager, ExtraSlotStatsRegistry.TakenDictionary(slotIndex), steamId, Taken);
                item.RequestEquip(slotIndex, OwnerViewId(player));
                return true;
            }
        }

        return false;
    }

    private static bool HoldsUnclaimedItem(StatsManager statsManager, int slotIndex, string steamId, int itemHash)
    {
        if (StatsDictionaryAccess.GetValue(statsManager, ExtraSlotStatsRegistry.SpotDictionary(slotIndex), steamId, EmptySlot) != itemHash)
        {
            return false;
        }

        return !StatsDictionaryAccess.Contains(statsManager, ExtraSlotStatsRegistry.TakenDictionary(slotIndex), steamId);
    }

    /// <summary>
    /// Returns -1 in singleplayer, or when the player or its Photon view is missing. That -1 is
    /// what RequestEquip receives as the owner.
    /// </summary>
    private static int OwnerViewId(PlayerAvatar player)
    {
        if (!SemiFunc.IsMultiplayer())
        {
            return -1;
        }

        return player == null || player.photonView == null ? -1 : player.photonView.ViewID;
    }

    /// <summary>
    /// In multiplayer the item is found through its Photon view ID, and the passed-in attributes
    /// are not used. In singleplayer the passed-in attributes are used directly.
    /// </summary>
    private static ItemEquippable? ResolveItem(int photonViewId, ItemAttributes? itemAttributes)
    {
        ItemAttributes? attributes = itemAttributes;

        if (SemiFunc.IsMultiplayer())
        {
            PhotonView? photonView = PhotonView.Find(photonViewId);
            if (photonView == null)
            {
                return null;
            }

            attributes = photonView.GetComponent<ItemAttributes>();
        }

        return attributes == null ? null : attributes.GetComponent<ItemEquippable>();
    }
}
