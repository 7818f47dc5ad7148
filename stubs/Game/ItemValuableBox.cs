// Stand-in for the game: ItemValuableBox, the hauler's box, which only takes valuables up to a value and a size.
using UnityEngine;

public partial class ItemValuableBox : MonoBehaviour
{
    /// <summary>The highest value a valuable may have to go into the box.</summary>
    public float valueLimit = 1000f;
    /// <summary>The largest valuable size the box takes.</summary>
    public ValuableVolume.Type typeLimit;
    public PhysGrabObjectComponentInsideBoxChecker boxChecker;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!boxChecker) boxChecker = GetComponentInChildren<PhysGrabObjectComponentInsideBoxChecker>(true);
    }

    /// <summary>Whether a valuable of this value and size fits the box's limits.</summary>
    public bool Accepts(float value, ValuableVolume.Type type) => value <= valueLimit && (int)type <= (int)typeLimit;
}
