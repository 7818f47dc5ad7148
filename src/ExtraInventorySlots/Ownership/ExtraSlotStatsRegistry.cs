/*
 * Names and creates the StatsManager dictionaries that hold extra-slot ownership. Slot index i
 * uses playerInventorySpot{i+1} and playerInventorySpot{i+1}Taken, so index 3 maps to
 * playerInventorySpot4. EnsureRegistered adds any missing pair for indices 3 to 9 and leaves
 * existing tables as they are. ClearTakenMarks empties only the Taken tables.
 */
namespace ExtraInventorySlots.Ownership;

/// <summary>
/// Registers permanent ownership dictionaries for additional slots.
/// </summary>
internal static class ExtraSlotStatsRegistry
{
    private const int Vanilla = 3;
    private const int Limit = 10;

    /// <summary>
    /// EnsureRegistered is called on every Record and Restore, so this flag keeps the registration
    /// message to one log line.
    /// </summary>
    private static bool _reportedRegistration;

    internal static string SpotDictionary(int slotIndex)
    {
        return $"playerInventorySpot{slotIndex + 1}";
    }

    internal static string TakenDictionary(int slotIndex)
    {
        return $"playerInventorySpot{slotIndex + 1}Taken";
    }

    internal static void EnsureRegistered(StatsManager? statsManager)
    {
        if (statsManager == null || !StatsDictionaryAccess.IsAvailable)
        {
            return;
        }

        int populated = 0;
        for (int slotIndex = Vanilla; slotIndex < Limit; slotIndex++)
        {
            // A slot counts only when both of its tables are reachable. EnsureTable returns false
            // only when the registry itself cannot be read.
            if (StatsDictionaryAccess.EnsureTable(statsManager, SpotDictionary(slotIndex)) &&
                StatsDictionaryAccess.EnsureTable(statsManager, TakenDictionary(slotIndex)))
            {
                populated++;
            }
        }

        if (populated > 0 && !_reportedRegistration)
        {
            _reportedRegistration = true;
            Plugin.Log.LogInfo($"Registered stat dictionaries for slots {Vanilla + 1}-{Limit}, " +
                "so their contents are saved, loaded and synchronised like the vanilla slots.");
        }
    }

    /// <summary>
    /// Clear the per-level "already restored" marks.
    /// </summary>
    internal static void ClearTakenMarks(StatsManager? statsManager)
    {
        if (statsManager == null)
        {
            return;
        }

        // Spot dictionaries are left alone, so the stored ownership survives; only the claims made
        // during the level are cleared.
        for (int slotIndex = Vanilla; slotIndex < Limit; slotIndex++)
        {
            StatsDictionaryAccess.Clear(statsManager, TakenDictionary(slotIndex));
        }
    }
}
