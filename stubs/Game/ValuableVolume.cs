// Stand-in for the game's ValuableVolume: a spot in a level module where a valuable of one size class can spawn.
using UnityEngine;

public partial class ValuableVolume : MonoBehaviour
{
    /// <summary>Size classes, smallest first.</summary>
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall }

    public Type VolumeType = Type.Small;
}
