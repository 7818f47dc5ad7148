// Stand-in for the game: Inventory, the local player's row of inventory spots (three in the game) and which items sit in them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory : MonoBehaviour
{
    public static Inventory instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static Inventory() => UnityEngine.EngineHost.Resetting += () => instance = null;

    /// <summary>True once the spots of the inventory row have been fetched and registered.</summary>
    public bool spotsFeched;

    /// <summary>One entry per slot; an entry is null until its spot registers.</summary>
    List<InventorySpot> inventorySpots = new List<InventorySpot>();

    public const int VanillaSpotCount = 3;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        inventorySpots = new List<InventorySpot>(new InventorySpot[VanillaSpotCount]);
    }

    void Start()
    {
        StartCoroutine(FetchSpots());
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Waits for the inventory row and registers every spot in it under its index.</summary>
    IEnumerator FetchSpots()
    {
        // The row must have started (and laid itself out) before its spots are read.
        while (!InventoryUI.instance || !InventoryUI.instance.started) yield return null;
        yield return null;
        if (!InventoryUI.instance) yield break;
        foreach (InventorySpot spot in InventoryUI.instance.GetComponentsInChildren<InventorySpot>()
                     .Where(s => s.inventorySpotIndex >= 0).OrderBy(s => s.inventorySpotIndex))
        {
            if (spot.inventorySpotIndex < inventorySpots.Count && inventorySpots[spot.inventorySpotIndex] == spot) continue;
            InventorySpotAddAtIndex(spot, spot.inventorySpotIndex);
        }
        spotsFeched = true;
    }

    public List<InventorySpot> GetAllSpots() => inventorySpots;

    public InventorySpot GetSpotByIndex(int index) =>
        index >= 0 && index < inventorySpots.Count ? inventorySpots[index] : null;

    /// <summary>Puts the spot into its slot. The slot must exist: the list is not grown here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InventorySpotAddAtIndex(InventorySpot spot, int index)
    {
        InventorySpot previous = inventorySpots[index];
        if (previous == spot) return;
        inventorySpots[index] = spot;
    }

    public bool IsItemEquipped(ItemEquippable item) =>
        item && inventorySpots.Any(spot => spot && spot.CurrentItem == item);
}
