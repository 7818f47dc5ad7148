// Stand-in for the game: MapValuable, a valuable's marker on the Tab map, which follows the valuable and goes when it does.
using UnityEngine;

public partial class MapValuable : MonoBehaviour
{
    public ValuableObject target;
    public SpriteRenderer spriteRenderer;
    /// <summary>The marker sprite for small valuables.</summary>
    public Sprite spriteSmall;
    public Map map;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!spriteRenderer) spriteRenderer = GetComponent<SpriteRenderer>();
        if (spriteRenderer && !spriteRenderer.sprite) spriteRenderer.sprite = spriteSmall;
    }

    void Update()
    {
        if (!target)
        {
            Destroy(gameObject);
            return;
        }
        Place();
    }

    /// <summary>Puts the marker where its valuable lies, scaled onto the map's plane.</summary>
    public void Place()
    {
        if (!target) return;
        float scale = map ? map.Scale : 0.1f;
        Vector3 world = target.transform.position;
        transform.localPosition = new Vector3(world.x * scale, 0f, world.z * scale);
    }
}
