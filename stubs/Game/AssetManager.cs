// Stand-in for the game's AssetManager: the scene-wide holder of shared prefabs and constants.
using UnityEngine;

public partial class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    /// <summary>Prefabs of the surplus cash bags, by size.</summary>
    public GameObject surplusValuableSmall;
    public GameObject surplusValuableMedium;
    public GameObject surplusValuableBig;
    /// <summary>Out-of-the-way spot where objects are parked while their physics is disabled.</summary>
    public Vector3 physDisabledPosition = new Vector3(0f, -1000f, 0f);

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
