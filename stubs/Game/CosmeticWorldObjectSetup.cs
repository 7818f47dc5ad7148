// Stand-in for the game's CosmeticWorldObjectSetup: one entry of the cosmetic-box table (prefab, rarity, spawn chance, volume type).
using UnityEngine;

[System.Serializable]
public partial class CosmeticWorldObjectSetup
{
    public PrefabRef prefab;
    public SemiFunc.Rarity rarity;
    /// <summary>Spawn chance (0..1) over run progress.</summary>
    public AnimationCurve chanceCurve;
    /// <summary>The kind of loot volume this box is placed in.</summary>
    public ValuableVolume.Type volume;
}
