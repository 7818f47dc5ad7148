// Stand-in for the game: ItemManager, which works out which bought items the truck carries into a level.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static ItemManager() => UnityEngine.EngineHost.Resetting += () => instance = null;

    /// <summary>The items to load into the truck this level, one entry per copy.</summary>
    public List<Item> purchasedItems = new List<Item>();
    /// <summary>The truck's item places; their count caps how many items fit.</summary>
    public List<ItemVolume> itemVolumes = new List<ItemVolume>();

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        if (itemVolumes.Count == 0) itemVolumes = FindObjectsByType<ItemVolume>(FindObjectsSortMode.None).ToList();
        if (SemiFunc.IsMasterClientOrSingleplayer()) GetPurchasedItems();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Rebuilds <see cref="purchasedItems"/> from the stats table of bought items: each bought kind up to its
    /// truck amount (one by default), while the truck's item places last.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        StatsManager stats = StatsManager.instance;
        if (!stats) return;
        foreach (KeyValuePair<string, int> purchase in stats.itemsPurchased)
        {
            if (purchase.Value <= 0 || !stats.itemDictionary.TryGetValue(purchase.Key, out Item item) || !item) continue;
            int copies = Mathf.Min(purchase.Value, Mathf.Max(1, item.maxAmountInTruck));
            for (int i = 0; i < copies && purchasedItems.Count < itemVolumes.Count; i++)
                purchasedItems.Add(item);
        }
    }
}
