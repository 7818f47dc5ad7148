// Stand-in for the game's BatteryVisualLogic: the battery bar drawn on an inventory slot of the HUD, used by the extra slots.
using UnityEngine;

public class BatteryVisualLogic : MonoBehaviour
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
