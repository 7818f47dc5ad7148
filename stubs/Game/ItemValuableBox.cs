// Stand-in for the game: ItemValuableBox, the hauler's box, which only takes valuables up to a value and a size.
using System.Collections.Generic;
using UnityEngine;

public partial class ItemValuableBox : MonoBehaviour
{
    /// <summary>The highest value a valuable may have to go into the box.</summary>
    public float valueLimit = 1000f;
    /// <summary>The largest valuable size the box takes.</summary>
    public ValuableVolume.Type typeLimit;
    public PhysGrabObjectComponentInsideBoxChecker boxChecker;
    /// <summary>The valuables the box holds (those lying within half a metre that it takes), as of the last physics step.</summary>
    public List<ValuableObject> contents = new List<ValuableObject>();

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!boxChecker) boxChecker = GetComponentInChildren<PhysGrabObjectComponentInsideBoxChecker>(true);
    }

    void FixedUpdate()
    {
        contents.Clear();
        foreach (ValuableObject valuable in FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            if ((valuable.transform.position - transform.position).sqrMagnitude <= 0.25f && boxChecker &&
                boxChecker.MatchesValuableTypeFilter(valuable.physGrabObject) && valuable.dollarValueCurrent <= valueLimit)
                contents.Add(valuable);
    }
}
