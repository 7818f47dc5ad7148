// Stand-in for the game's ShopManager: the shop level's stock targets, prices and the team's money while shopping.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    /// <summary>The team's money while in the shop.</summary>
    public int totalCurrency;
    /// <summary>How many items the shelves hold in total, and how many of each kind.</summary>
    public int itemSpawnTargetAmount = 8;
    public int itemUpgradesAmount = 3;
    public int itemConsumablesAmount = 2;
    public int itemHealthPacksAmount = 2;
    /// <summary>The items the shop may stock, by kind.</summary>
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();
    /// <summary>The shelf spots, filled in order.</summary>
    public List<Transform> itemVolumes = new List<Transform>();
    /// <summary>The items put on the shelves by the last ShopPopulate.</summary>
    public List<GameObject> shopItems = new List<GameObject>();
    /// <summary>Price rise per upgrade of that kind already bought, per health pack level and per crystal level.</summary>
    public float upgradeValueIncrease = 0.5f;
    public float healthPackValueIncrease = 0.05f;
    public float crystalValueIncrease = 0.2f;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Start()
    {
        if (StatsManager.instance) totalCurrency = StatsManager.instance.runStats.GetValueOrDefault("currency");
    }

    /// <summary>On the master: chooses the stock through PunManager and puts it on the shelves.</summary>
    public void ShopPopulate()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !PunManager.instance) return;
        var stock = new List<PunManager.ItemSpawn>();
        PunManager.instance.ShopPopulateItemVolumes(stock);
        shopItems.Clear();
        for (int i = 0; i < stock.Count && i < itemVolumes.Count; i++)
        {
            Item item = stock[i].item;
            Transform spot = itemVolumes[i];
            if (!item || item.prefab == null || !item.prefab.IsValid() || !spot) continue;
            GameObject spawned = null;
            if (SemiFunc.IsMultiplayer()) spawned = PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, spot.position, spot.rotation);
            else if (item.prefab.Prefab) spawned = Instantiate(item.prefab.Prefab, spot.position, spot.rotation);
            if (spawned) shopItems.Add(spawned);
        }
    }

    /// <summary>An upgrade's price: dearer for each one of that kind the team already bought.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpgradeValueGet(float _value, Item item)
    {
        int bought = item && StatsManager.instance ? StatsManager.instance.itemsPurchased.GetValueOrDefault(item.itemName) : 0;
        return _value * (1f + upgradeValueIncrease * bought);
    }

    /// <summary>A health pack's price: dearer as the run goes on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float HealthPackValueGet(float _value)
    {
        int level = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        return _value * (1f + healthPackValueIncrease * level);
    }

    /// <summary>A power crystal's price: dearer as the run goes on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CrystalValueGet(float _value)
    {
        int level = RunManager.instance ? RunManager.instance.levelsCompleted : 0;
        return _value * (1f + crystalValueIncrease * level);
    }
}
