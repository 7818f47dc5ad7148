// Stand-in for the game's StatsManager: the run's saved tables (money, upgrades, health, items, inventories) and save files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>Every named table, keyed by table name; each table maps a key (a steam ID, a stat or item name) to a number.</summary>
    public Dictionary<string, Dictionary<string, int>> dictionaryOfDictionaries = new Dictionary<string, Dictionary<string, int>>();

    /// <summary>Run-wide numbers: "currency", "level", "lives", ...</summary>
    public Dictionary<string, int> runStats = new Dictionary<string, int>();
    /// <summary>How many of each item (by item name) the team bought.</summary>
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    /// <summary>Each player's saved health, by steam ID.</summary>
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStamina = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeExtraJump = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeLaunch = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeMapPlayerCount = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeSpeed = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeStrength = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeRange = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeThrow = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeCrouchRest = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeTumbleWings = new Dictionary<string, int>();
    /// <summary>What each player carries in the three inventory slots (item name hash, -1 for empty), by steam ID.</summary>
    public Dictionary<string, int> playerInventorySpot1 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2 = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3 = new Dictionary<string, int>();
    /// <summary>Marks for slots already restored in this level, by steam ID.</summary>
    public Dictionary<string, int> playerInventorySpot1Taken = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot2Taken = new Dictionary<string, int>();
    public Dictionary<string, int> playerInventorySpot3Taken = new Dictionary<string, int>();

    /// <summary>Every item the game knows, by item name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// <summary>The team's item instances: instance name to item name.</summary>
    public Dictionary<string, string> items = new Dictionary<string, string>();
    /// <summary>The save file of this run (empty before the run is saved).</summary>
    public string saveFileCurrent = "";
    /// <summary>Extra maximum health per health upgrade.</summary>
    public int healthPerUpgrade = 20;

    public StatsManager()
    {
        RegisterTables();
    }

    void RegisterTables()
    {
        dictionaryOfDictionaries["runStats"] = runStats;
        dictionaryOfDictionaries["itemsPurchased"] = itemsPurchased;
        dictionaryOfDictionaries["playerHealth"] = playerHealth;
        dictionaryOfDictionaries["playerUpgradeHealth"] = playerUpgradeHealth;
        dictionaryOfDictionaries["playerUpgradeStamina"] = playerUpgradeStamina;
        dictionaryOfDictionaries["playerUpgradeExtraJump"] = playerUpgradeExtraJump;
        dictionaryOfDictionaries["playerUpgradeLaunch"] = playerUpgradeLaunch;
        dictionaryOfDictionaries["playerUpgradeMapPlayerCount"] = playerUpgradeMapPlayerCount;
        dictionaryOfDictionaries["playerUpgradeSpeed"] = playerUpgradeSpeed;
        dictionaryOfDictionaries["playerUpgradeStrength"] = playerUpgradeStrength;
        dictionaryOfDictionaries["playerUpgradeRange"] = playerUpgradeRange;
        dictionaryOfDictionaries["playerUpgradeThrow"] = playerUpgradeThrow;
        dictionaryOfDictionaries["playerUpgradeCrouchRest"] = playerUpgradeCrouchRest;
        dictionaryOfDictionaries["playerUpgradeTumbleWings"] = playerUpgradeTumbleWings;
        dictionaryOfDictionaries["playerInventorySpot1"] = playerInventorySpot1;
        dictionaryOfDictionaries["playerInventorySpot2"] = playerInventorySpot2;
        dictionaryOfDictionaries["playerInventorySpot3"] = playerInventorySpot3;
        dictionaryOfDictionaries["playerInventorySpot1Taken"] = playerInventorySpot1Taken;
        dictionaryOfDictionaries["playerInventorySpot2Taken"] = playerInventorySpot2Taken;
        dictionaryOfDictionaries["playerInventorySpot3Taken"] = playerInventorySpot3Taken;
        RunStatsDefaults();
    }

    void RunStatsDefaults()
    {
        runStats["level"] = 0;
        runStats["currency"] = 0;
        runStats["lives"] = 3;
        runStats["totalHaul"] = 0;
    }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        // Items the host registered under Resources/Items are known by name.
        foreach (Item item in Resources.FindObjectsOfTypeAll<Item>())
            if (item && !string.IsNullOrEmpty(item.itemName) && !itemDictionary.ContainsKey(item.itemName))
                itemDictionary[item.itemName] = item;
    }

    /// <summary>Sets one entry of an existing table (a missing table is left alone).</summary>
    public void DictionaryUpdateValue(string dictionaryName, string key, int value)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (dictionaryOfDictionaries.TryGetValue(dictionaryName, out var table) && table != null) table[key] = value;
    }

    /// <summary>Records what a player carries in an inventory slot (empty name: nothing).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerInventoryUpdate(string _steamID, string itemName, int spot)
    {
        if (string.IsNullOrEmpty(_steamID) || spot < 0) return;
        DictionaryUpdateValue("playerInventorySpot" + (spot + 1), _steamID, string.IsNullOrEmpty(itemName) ? -1 : itemName.GetHashCode());
    }

    /// <summary>End-of-scene cleanup: the per-level restore marks are cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StuffNeedingResetAtTheEndOfAScene()
    {
        playerInventorySpot1Taken.Clear();
        playerInventorySpot2Taken.Clear();
        playerInventorySpot3Taken.Clear();
    }

    /// <summary>Starts a fresh run: every table is emptied and the run numbers go back to their defaults.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        foreach (var table in dictionaryOfDictionaries.Values) table?.Clear();
        items.Clear();
        saveFileCurrent = "";
        RunStatsDefaults();
    }

    /// <summary>The extra maximum health a player's health upgrades give.</summary>
    public int GetPlayerMaxHealth(string steamID) =>
        string.IsNullOrEmpty(steamID) ? 0 : playerUpgradeHealth.GetValueOrDefault(steamID) * healthPerUpgrade;

    /// <summary>The player's saved health (0 when none is saved).</summary>
    public int GetPlayerHealth(string steamID) =>
        string.IsNullOrEmpty(steamID) ? 0 : playerHealth.GetValueOrDefault(steamID);

    public void SetPlayerHealth(string steamID, int health)
    {
        if (!string.IsNullOrEmpty(steamID)) playerHealth[steamID] = Mathf.Max(0, health);
    }

    /// <summary>Adds an item instance to the team's items (and counts the purchase).</summary>
    public void ItemAdd(string itemName, string instanceName)
    {
        if (string.IsNullOrEmpty(itemName) || string.IsNullOrEmpty(instanceName)) return;
        items[instanceName] = itemName;
        itemsPurchased[itemName] = itemsPurchased.GetValueOrDefault(itemName) + 1;
    }

    /// <summary>Removes a used-up item instance from the team's items.</summary>
    public void ItemRemove(string instanceName)
    {
        if (string.IsNullOrEmpty(instanceName) || !items.TryGetValue(instanceName, out string itemName)) return;
        items.Remove(instanceName);
        if (itemsPurchased.TryGetValue(itemName, out int count))
        {
            if (count <= 1) itemsPurchased.Remove(itemName);
            else itemsPurchased[itemName] = count - 1;
        }
    }

    static string SaveRoot => Path.Combine(Application.persistentDataPath, "saves");

    /// <summary>Writes every table to the run's save file (saves/NAME/NAME.es3 under persistentDataPath).</summary>
    public void SaveFileSave()
    {
        if (string.IsNullOrEmpty(saveFileCurrent)) saveFileCurrent = "REPO_SAVE_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
        string folder = Path.Combine(SaveRoot, saveFileCurrent);
        Directory.CreateDirectory(folder);
        var text = new StringBuilder();
        foreach (var table in dictionaryOfDictionaries)
        {
            if (table.Value == null) continue;
            foreach (var entry in table.Value) text.Append(table.Key).Append('\t').Append(entry.Key).Append('\t').Append(entry.Value).Append('\n');
        }
        File.WriteAllText(Path.Combine(folder, saveFileCurrent + ".es3"), text.ToString());
    }

    /// <summary>Deletes a run's save folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileDelete(string saveFileName)
    {
        if (string.IsNullOrEmpty(saveFileName)) return;
        string folder = Path.Combine(SaveRoot, saveFileName);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        if (saveFileCurrent == saveFileName) saveFileCurrent = "";
    }
}
