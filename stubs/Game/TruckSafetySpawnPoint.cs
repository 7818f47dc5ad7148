// Stand-in for the game's TruckSafetySpawnPoint: the safe spot inside the truck players are returned to.
using UnityEngine;

public partial class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
