// Stand-in for the game's RoomVolumeCheck: which kind of room an object currently stands in.
using UnityEngine;

public partial class RoomVolumeCheck : MonoBehaviour
{
    /// <summary>True while the object is inside the truck.</summary>
    public bool inTruck;
}
