// Stand-in for the game: ItemLight, the light an item carries, lit while the item is switched on and has charge.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemLight : MonoBehaviour
{
    public Light itemLight;
    public ItemToggle itemToggle;
    public ItemBattery itemBattery;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!itemLight) itemLight = GetComponentInChildren<Light>(true);
        if (!itemToggle) itemToggle = GetComponentInParent<ItemToggle>();
        if (!itemBattery) itemBattery = GetComponentInParent<ItemBattery>();
    }

    void Update()
    {
        if (!itemLight) return;
        itemLight.enabled = (!itemToggle || itemToggle.toggleState) && (!itemBattery || itemBattery.batteryLife > 0f);
    }
}
