// Stand-in for the Unity engine: Sprite (a rectangle of a texture with a pivot and pixels-per-unit).
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>Pivot in pixels from the rect's lower-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>True for a sprite packed into an atlas (its textureRect is then not the source rect).</summary>
        public bool packed { get; set; }

        /// <summary>Local bounds in world units: the rect divided by pixels-per-unit, centred by the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }

        /// <summary>pivot is normalised (0..1) within rect, as callers pass it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture is null) throw new System.ArgumentNullException(nameof(texture));
            if (pixelsPerUnit <= 0) pixelsPerUnit = 100f;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture.name,
            };
        }
    }
}
