// Stand-in for the game's PhysGrabObjectComponentInsideBoxChecker: decides which valuables a hauler box accepts.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PhysGrabObjectComponentInsideBoxChecker : MonoBehaviour
{
    /// <summary>Largest valuable size accepted when no hauler box owns this checker.</summary>
    public ValuableVolume.Type typeLimit = ValuableVolume.Type.Medium;

    /// <summary>True when the object is a valuable no larger than the owning box's size limit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MatchesValuableTypeFilter(PhysGrabObject _physGrabObject)
    {
        if (!_physGrabObject) return false;
        var valuable = _physGrabObject.GetComponent<ValuableObject>();
        if (!valuable) return false;
        var box = GetComponentInParent<ItemValuableBox>();
        ValuableVolume.Type limit = box ? box.typeLimit : typeLimit;
        return (int)valuable.volumeType <= (int)limit;
    }
}
