// Stand-in for the game's CosmeticWorldObject: a cosmetic box lying in the level that players can haul out.
using UnityEngine;

public partial class CosmeticWorldObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public SemiFunc.Rarity rarity;
    /// <summary>True while the box is blowing up (it is then no longer counted on the map).</summary>
    public bool exploding;

    void Awake()
    {
        if (!physGrabObject) physGrabObject = GetComponent<PhysGrabObject>();
    }
}
