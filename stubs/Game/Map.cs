// Stand-in for the game: Map, the player's Tab map: open while the map key is held, with a marker for each valuable added to it.
using UnityEngine;

public partial class Map : MonoBehaviour
{
    public static Map Instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static Map() => UnityEngine.EngineHost.Resetting += () => Instance = null;

    /// <summary>Whether the map is open.</summary>
    public bool Active;
    /// <summary>Parent of the markers drawn over the floor plan.</summary>
    public Transform OverLayerParent;
    /// <summary>The marker prefab for a valuable (it carries a MapValuable).</summary>
    public GameObject ValuableObject;
    /// <summary>Height of one floor of the level; markers are grouped by it.</summary>
    public float LayerHeight = 4f;
    /// <summary>World units per map unit.</summary>
    public float Scale = 0.1f;

    void Awake()
    {
        Instance = this;
        if (!OverLayerParent) OverLayerParent = transform;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        if (InputManager.instance) Active = InputManager.instance.KeyHold(InputKey.Map);
    }

    /// <summary>Adds a marker for the valuable under the overlay (once per valuable).</summary>
    public MapValuable AddValuable(ValuableObject valuable)
    {
        if (!valuable || !ValuableObject || !OverLayerParent) return null;
        foreach (MapValuable existing in OverLayerParent.GetComponentsInChildren<MapValuable>(true))
            if (existing.target == valuable) return existing;
        GameObject marker = Instantiate(ValuableObject, OverLayerParent);
        marker.SetActive(true);
        MapValuable mapValuable = marker.GetComponent<MapValuable>();
        if (!mapValuable) mapValuable = marker.AddComponent<MapValuable>();
        mapValuable.target = valuable;
        mapValuable.map = this;
        mapValuable.Place();
        return mapValuable;
    }
}
