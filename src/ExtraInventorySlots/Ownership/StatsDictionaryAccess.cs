/*
 * Reads and writes the game's StatsManager dictionary of dictionaries through its private field.
 * Tables are keyed first by dictionary name and then by Steam ID. Reads (GetValue, Contains) and
 * edits (Remove, Clear, EnsureTable) work on the tables directly and quietly fall back when the
 * field, table or key is missing. SetValue instead hands the write to
 * StatsManager.DictionaryUpdateValue. If the field cannot be reached or read, one warning is
 * logged and every later call behaves as if there were no registry.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ExtraInventorySlots.Ownership;

internal static class StatsDictionaryAccess
{
    /// <summary>
    /// Looked up once when the type is first used. It is null when StatsManager has no field with
    /// this name, which makes IsAvailable false.
    /// </summary>
    private static readonly FieldInfo? RegistryField = AccessTools.Field(typeof(StatsManager), "dictionaryOfDictionaries");
    private static bool _reportedMissingRegistry;

    internal static bool IsAvailable => RegistryField != null;

    internal static IDictionary<string, Dictionary<string, int>>? GetRegistry(StatsManager? statsManager)
    {
        if (statsManager == null)
        {
            return null;
        }

        if (RegistryField == null)
        {
            ReportMissingRegistry();
            return null;
        }

        try
        {
            // The 'as' cast yields null instead of throwing if the field holds some other type.
            // Callers treat that the same as an unreachable registry.
            return RegistryField.GetValue(statsManager) as IDictionary<string, Dictionary<string, int>>;
        }
        catch (System.Exception ex)
        {
            ReportMissingRegistry(ex);
            return null;
        }
    }

    internal static bool TryGetTable(StatsManager? statsManager, string dictionaryName, out Dictionary<string, int>? table)
    {
        table = null;
        IDictionary<string, Dictionary<string, int>>? registry = GetRegistry(statsManager);
        // Succeeds only when the registry can be read, the name is present and the stored table is
        // not null, so callers may dereference table after a true result.
        return registry != null && registry.TryGetValue(dictionaryName, out table) && table != null;
    }

    internal static int GetValue(StatsManager? statsManager, string dictionaryName, string steamId, int fallback)
    {
        if (string.IsNullOrEmpty(steamId) || !TryGetTable(statsManager, dictionaryName, out Dictionary<string, int>? table))
        {
            return fallback;
        }

        // An unknown Steam ID returns the caller's fallback, as does a missing table.
        return table!.TryGetValue(steamId, out int value) ? value : fallback;
    }

    internal static bool Contains(StatsManager? statsManager, string dictionaryName, string steamId)
    {
        return !string.IsNullOrEmpty(steamId) &&
               TryGetTable(statsManager, dictionaryName, out Dictionary<string, int>? table) &&
               table!.ContainsKey(steamId);
    }

    /// <summary>
    /// Write one player's record through the game's own updater.
    /// </summary>
    internal static void SetValue(StatsManager? statsManager, string dictionaryName, string steamId, int value)
    {
        if (statsManager == null || string.IsNullOrEmpty(steamId))
        {
            return;
        }

        // Unlike the other helpers, this does not check that the table exists first. The name and
        // key go straight to the game's method.
        statsManager.DictionaryUpdateValue(dictionaryName, steamId, value);
    }

    internal static void Remove(StatsManager? statsManager, string dictionaryName, string steamId)
    {
        if (string.IsNullOrEmpty(steamId) || !TryGetTable(statsManager, dictionaryName, out Dictionary<string, int>? table))
        {
            return;
        }

        // Edits the table in place, without going through the game's updater.
        table!.Remove(steamId);
    }

    internal static void Clear(StatsManager? statsManager, string dictionaryName)
    {
        if (TryGetTable(statsManager, dictionaryName, out Dictionary<string, int>? table))
        {
            table!.Clear();
        }
    }

    /// <summary>
    /// Adds an empty table only when the name is absent, so a table that already has data is never
    /// replaced. Returns true whenever the registry is reachable, whether or not a table was
    /// created.
    /// </summary>
    internal static bool EnsureTable(StatsManager? statsManager, string dictionaryName)
    {
        IDictionary<string, Dictionary<string, int>>? registry = GetRegistry(statsManager);
        if (registry == null)
        {
            return false;
        }

        if (!registry.ContainsKey(dictionaryName))
        {
            registry[dictionaryName] = new Dictionary<string, int>();
        }

        return true;
    }

    private static void ReportMissingRegistry(System.Exception? ex = null)
    {
        // The flag lasts for the whole process, so the warning appears at most once no matter how
        // many calls fail.
        if (_reportedMissingRegistry)
        {
            return;
        }

        _reportedMissingRegistry = true;
        // Non-fatal: only cross-round restoration of extra-slot items depends on these dictionaries.
        Plugin.Log.LogWarning("StatsManager.dictionaryOfDictionaries could not be reached, so extra slots cannot remember " +
            $"which player carried which item between rounds. {(ex == null ? string.Empty : ex.GetType().Name + ": " + ex.Message)}");
    }
}
