// Stand-in for the game: what a battery display (BatteryVisualLogic) of an inventory slot shows, used by the extra slots.
using UnityEngine;

public partial class BatteryVisualLogic
{
    /// <summary>The battery whose charge the display shows; null while it shows none.</summary>
    public ItemBattery itemBattery;
    /// <summary>Bars of a full battery, as last drawn.</summary>
    public int barsTotal;

    /// <summary>Draws the bars of <see cref="itemBattery"/>'s charge now; with no battery every bar is off.</summary>
    public void BatteryBarsUpdate()
    {
        if (itemBattery)
        {
            barsTotal = Mathf.Max(0, itemBattery.batteryBars);
        }
        else
        {
            barsTotal = 0;
        }
    }
}
