// Stand-in for the game: InventoryUI, the HUD row that holds the inventory spots and centres them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InventoryUI : SemiUI
{
    public static InventoryUI instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static InventoryUI() => UnityEngine.EngineHost.Resetting += () => instance = null;

    /// <summary>The spots of the row in index order, as the last layout found them.</summary>
    public List<InventorySpot> inventorySpots = new List<InventorySpot>();
    /// <summary>The x of the row's centre, in the row's local space.</summary>
    public float slotCenterX;
    /// <summary>True once Start has laid out the row.</summary>
    public bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Start()
    {
        base.Start();
        slotCenterX = 0f;
        LayoutSetup();
        started = true;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Collects the row's spots in index order and adds their mean x to <see cref="slotCenterX"/> (callers zero it
    /// first), so the row's centre is known.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LayoutSetup()
    {
        inventorySpots = GetComponentsInChildren<InventorySpot>(true)
            .Where(spot => spot && spot.gameObject.activeSelf)
            .OrderBy(spot => spot.inventorySpotIndex)
            .ToList();
        if (inventorySpots.Count == 0) return;
        slotCenterX += inventorySpots.Average(spot => spot.transform.localPosition.x);
    }
}
