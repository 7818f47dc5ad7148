// Stand-in for the game: Item, the asset describing one kind of shop item (name, prefab, type, value).
using UnityEngine;

public partial class Item : ScriptableObject
{
    public string itemName = "";
    public PrefabRef prefab;
    public bool disabled;
    public SemiFunc.itemType itemType;
    public int value;
    public Sprite icon;
    /// <summary>How many of this item the truck loads for a run by default.</summary>
    public int maxAmountInTruck = 1;
}
