// Stand-in for the game: ItemCartCannonMain, the cart cannon, which fires whole battery bars as shots.
using UnityEngine;

public partial class ItemCartCannonMain : MonoBehaviour
{
    public ItemBattery itemBattery;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!itemBattery) itemBattery = GetComponent<ItemBattery>();
        if (itemBattery) itemBattery.usesFullBars = true;
    }
}
