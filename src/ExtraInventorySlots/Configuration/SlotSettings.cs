using BepInEx.Configuration;
using UnityEngine;

namespace ExtraInventorySlots.Configuration
{
    /// <summary>
    /// Every setting of the mod, and the label the game gives each slot's hotbar number.
    /// </summary>
    internal static class SlotSettings
    {
        /// <summary>How many slots the game itself has. Everything above this index is an extra one.</summary>
        internal const int VanillaSlotCount = 3;

        /// <summary>Largest value the slot count setting accepts.</summary>
        internal const int MaxSlotCount = 10;

        /// <summary>How many slots the single player inventory has.</summary>
        internal static ConfigEntry<int> SlotCount { get; private set; }

        /// <summary>Whether inventories are emptied between levels.</summary>
        internal static ConfigEntry<bool> EmptyInventoriesBetweenLevels { get; private set; }

        /// <summary>Whether putting a held item into a full slot swaps it with the item in that slot.</summary>
        internal static ConfigEntry<bool> SwapWithItemInFullSlot { get; private set; }

        /// <summary>The host's slot count becomes the maximum for the lobby, regardless of the clients' own setting.</summary>
        internal static ConfigEntry<bool> LimitClientsToHostSlots { get; private set; }

        /// <summary>Whether the numpad numbers reach the extra slots, not only the number row.</summary>
        internal static ConfigEntry<bool> NumpadKeys { get; private set; }

        /// <summary>Usable slot count, clamped to what the rest of the mod can handle.</summary>
        internal static int EffectiveSlotCount =>
            Mathf.Clamp(SlotCount?.Value ?? VanillaSlotCount, VanillaSlotCount, MaxSlotCount);

        /// <summary>
        /// An index counts as extra only from 3 up to one below the effective count. With 5 slots,
        /// indices 3 and 4 are extra. Before Bind runs the count falls back to 3, so no index is
        /// extra.
        /// </summary>
        internal static bool IsExtraSlot(int slotIndex) => slotIndex >= VanillaSlotCount && slotIndex < EffectiveSlotCount;

        /// <summary>
        /// Must run before any setting is read. Until then the entries are null and
        /// EffectiveSlotCount reports only the game's own 3 slots.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The default of 5 gives two extra slots. The range limits values read from the config
            // file, and EffectiveSlotCount clamps again as well.
            SlotCount = config.Bind("Slots", "Inventory Slot Count", 5,
                new ConfigDescription(
                    "How many inventory slots you have in total. The game gives you 3. Apply a change in the admin menu to resize the local inventory during play.",
                    new AcceptableValueRange<int>(VanillaSlotCount, MaxSlotCount)));

            // The section and key strings name the entries in the saved config file. Renaming one
            // starts that setting over from its default.
            EmptyInventoriesBetweenLevels = config.Bind("Slots", "Empty Inventories Between Levels", false,
                "If on, nobody keeps what they were carrying when a level ends. Every item is left in the truck for the group to pick up again, instead of going back to whoever held it.");

            SwapWithItemInFullSlot = config.Bind("Slots", "Swap With Item In Full Slot", true,
                "If on, putting a held item into a slot that is already full swaps the two: the item in the slot comes out and the one you are holding goes in. If off, the slot simply refuses.");

            LimitClientsToHostSlots = config.Bind("Multiplayer", "Limit Clients To Host Slot Count", true,
                "If on, nobody in your lobby can use more slots than you have set, even if they configured more for themselves. Only matters when you are the host.");

            NumpadKeys = config.Bind("Controls", "Numpad Keys For Extra Slots", true,
                "If on, the numpad numbers work for the extra slots as well as the number row.");
        }

        /// <summary>The number the hotbar shows for a slot. The tenth slot is 0, the rest are 1-9.</summary>
        internal static string SlotLabel(int slotIndex) => slotIndex == 9 ? "0" : (slotIndex + 1).ToString();
    }
}
