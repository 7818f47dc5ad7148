// Stand-in for the game's PunManager: the network side of run stats (upgrades, money, item names, stat sync, shop stock).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

public partial class PunManager : MonoBehaviour
{
    public static PunManager instance;

    /// <summary>One item chosen for a shop shelf.</summary>
    public class ItemSpawn
    {
        public Item item;
        public ItemSpawn() { }
        public ItemSpawn(Item item) { this.item = item; }
    }

    public PhotonView photonView;

    void Awake()
    {
        instance = this;
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Adds <paramref name="upgradeNum"/> levels of an upgrade to a player's entry in "playerUpgrade" + name (never below 0).</summary>
    [PunRPC]
    public void TesterUpgradeCommandRPC(string _steamID, string upgradeName, int upgradeNum, PhotonMessageInfo _info = default)
    {
        StatsManager stats = StatsManager.instance;
        if (!stats || string.IsNullOrEmpty(_steamID) || string.IsNullOrEmpty(upgradeName)) return;
        string tableName = "playerUpgrade" + upgradeName;
        if (!stats.dictionaryOfDictionaries.TryGetValue(tableName, out var table) || table == null)
            stats.dictionaryOfDictionaries[tableName] = table = new Dictionary<string, int>();
        table[_steamID] = Mathf.Max(0, table.GetValueOrDefault(_steamID) + upgradeNum);
    }

    /// <summary>Sets a run stat (for everyone when networked) and returns the value now stored.</summary>
    public int SetRunStatSet(string statName, int value)
    {
        if (SemiFunc.IsMultiplayer() && photonView && SemiFunc.IsMasterClient())
            photonView.RPC("SetRunStatRPC", RpcTarget.Others, statName, value);
        SetRunStatRPC(statName, value);
        return StatsManager.instance ? StatsManager.instance.runStats.GetValueOrDefault(statName) : value;
    }

    [PunRPC]
    public void SetRunStatRPC(string statName, int value, PhotonMessageInfo _info = default)
    {
        if (StatsManager.instance && !string.IsNullOrEmpty(statName)) StatsManager.instance.runStats[statName] = value;
    }

    /// <summary>Chooses the shop's stock: upgrades, consumables and health packs up to their amounts, then anything up to the total.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes(List<ItemSpawn> itemSpawns)
    {
        ShopManager shop = ShopManager.instance;
        if (!shop || itemSpawns == null) return;
        int total = Mathf.Max(0, shop.itemSpawnTargetAmount);
        void Take(List<Item> from, int amount)
        {
            if (from == null || from.Count == 0) return;
            for (int i = 0; i < amount && itemSpawns.Count < total; i++)
            {
                Item item = from[i % from.Count];
                if (item && !item.disabled) itemSpawns.Add(new ItemSpawn(item));
            }
        }
        Take(shop.potentialItemUpgrades, shop.itemUpgradesAmount);
        Take(shop.potentialItemConsumables, shop.itemConsumablesAmount);
        Take(shop.potentialItemHealthPacks, shop.itemHealthPacksAmount);
        Take(shop.potentialItems, total - itemSpawns.Count);
    }

    /// <summary>Gives an item instance its saved name (for everyone when networked).</summary>
    public void SetItemName(string _name, ItemAttributes _itemAttributes, int photonViewID)
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("SetItemNameRPC", RpcTarget.All, _name, photonViewID);
        else SetItemNameLOGIC(_name, photonViewID, _itemAttributes);
    }

    [PunRPC]
    public void SetItemNameRPC(string _name, int photonViewID, PhotonMessageInfo _info = default)
    {
        SetItemNameLOGIC(_name, photonViewID, null);
    }

    /// <summary>
    /// Names the item instance; on the master it is then given back to the player who carried it in one of the
    /// three inventory slots (per the playerInventorySpot tables), once per level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemNameLOGIC(string _name, int photonViewID, ItemAttributes _itemAttributes)
    {
        ItemAttributes attributes = _itemAttributes;
        if (SemiFunc.IsMultiplayer())
        {
            PhotonView view = PhotonView.Find(photonViewID);
            attributes = view ? view.GetComponent<ItemAttributes>() : null;
        }
        if (!attributes || string.IsNullOrEmpty(_name)) return;
        attributes.instanceName = _name;
        StatsManager stats = StatsManager.instance;
        if (!stats || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        ItemEquippable equippable = attributes.GetComponent<ItemEquippable>();
        if (!equippable || equippable.IsEquipped()) return;
        int hash = _name.GetHashCode();
        foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
        {
            string steamID = SemiFunc.PlayerGetSteamID(player);
            if (string.IsNullOrEmpty(steamID)) continue;
            for (int spot = 0; spot < 3; spot++)
            {
                if (!stats.dictionaryOfDictionaries.TryGetValue("playerInventorySpot" + (spot + 1), out var carried) ||
                    carried.GetValueOrDefault(steamID, -1) != hash) continue;
                if (!stats.dictionaryOfDictionaries.TryGetValue("playerInventorySpot" + (spot + 1) + "Taken", out var taken) ||
                    taken.ContainsKey(steamID)) continue;
                taken[steamID] = 1;
                int owner = SemiFunc.IsMultiplayer() && player.photonView ? player.photonView.ViewID : -1;
                equippable.RequestEquip(spot, owner);
                return;
            }
        }
    }

    /// <summary>A client receives a chunk of the master's stat tables.</summary>
    [PunRPC]
    public void ReceiveSyncData(Hashtable data, bool finalChunk, PhotonMessageInfo _info = default)
    {
        StatsManager stats = StatsManager.instance;
        if (!stats || data == null) return;
        foreach (var entry in data)
        {
            if (entry.Key is not string tableName || entry.Value is not Hashtable values) continue;
            if (!stats.dictionaryOfDictionaries.TryGetValue(tableName, out var table) || table == null)
                stats.dictionaryOfDictionaries[tableName] = table = new Dictionary<string, int>();
            table.Clear();
            foreach (var value in values)
                if (value.Key is string key && value.Value is int number) table[key] = number;
        }
    }

    /// <summary>A client learns the level's extracted haul.</summary>
    [PunRPC]
    public void SyncHaul(int value, PhotonMessageInfo _info = default)
    {
        if (RoundDirector.instance) RoundDirector.instance.totalHaul = value;
    }
}
