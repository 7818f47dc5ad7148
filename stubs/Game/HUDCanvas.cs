// Stand-in for the game's HUDCanvas: the canvas the game's HUD is laid out on.
using UnityEngine;

public partial class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;

    public RectTransform rect;

    void Awake()
    {
        instance = this;
        if (!rect) rect = GetComponent<RectTransform>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
