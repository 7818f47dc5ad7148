// Stand-in for the game's ValuableDiscoverGraphic: the on-screen frame drawn around a discovered valuable.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover, Reminder }

    public State state;
    /// <summary>The object the frame is drawn around.</summary>
    public GameObject target;
    /// <summary>Half size of the framed box around the target's position, in metres (used when it has no collider).</summary>
    public Vector3 targetExtents = new Vector3(0.25f, 0.25f, 0.25f);

    void Update()
    {
    }

    /// <summary>The target's bounds projected by the main camera, as a viewport rect (0..1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Rect RendererBoundsInScreenSpace()
    {
        Camera camera = Camera.main;
        if (!target || !camera) return new Rect(0f, 0f, 0f, 0f);
        Bounds bounds = new Bounds(target.transform.position, targetExtents * 2f);
        var colliders = target.GetComponentsInChildren<Collider>();
        if (colliders.Length > 0)
        {
            bounds = colliders[0].bounds;
            for (int i = 1; i < colliders.Length; i++) bounds.Encapsulate(colliders[i].bounds);
        }
        Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 point = new Vector3(
                (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
            Vector3 viewport = camera.WorldToViewportPoint(point);
            min = Vector2.Min(min, new Vector2(viewport.x, viewport.y));
            max = Vector2.Max(max, new Vector2(viewport.x, viewport.y));
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
}
