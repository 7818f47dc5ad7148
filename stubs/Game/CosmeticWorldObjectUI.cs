// Stand-in for the game's CosmeticWorldObjectUI: the HUD list of cosmetic boxes, holding the prefab of one list element.
using UnityEngine;

public partial class CosmeticWorldObjectUI : MonoBehaviour
{
    public static CosmeticWorldObjectUI instance;

    public GameObject elementPrefab;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
