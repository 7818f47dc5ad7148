// Stand-in for the Unity engine: RectTransform (anchored 2D layout on a Transform), CanvasRenderer and CanvasGroup.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_AnchorMin; set { var p = anchoredPosition; m_AnchorMin = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get => m_AnchorMax; set { var p = anchoredPosition; m_AnchorMax = value; anchoredPosition = p; } }
        public Vector2 pivot { get => m_Pivot; set { var p = anchoredPosition; m_Pivot = value; anchoredPosition = p; } }
        /// <summary>Size relative to the anchors' span (equal anchors: the size itself).</summary>
        public Vector2 sizeDelta { get => m_SizeDelta; set { var p = anchoredPosition; m_SizeDelta = value; anchoredPosition = p; } }

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The rect in local space: the anchors' span of the parent rect plus sizeDelta, placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = new Vector2(pr.width * (m_AnchorMax.x - m_AnchorMin.x), pr.height * (m_AnchorMax.y - m_AnchorMin.y)) + m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where the pivot sits in the parent's space when anchoredPosition is zero.</summary>
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                float ax = Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), ay = Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y);
                return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
            }
        }

        /// <summary>Position of the pivot relative to the anchor reference point.</summary>
        public Vector2 anchoredPosition
        {
            get { Vector3 l = localPosition; return new Vector2(l.x, l.y) - AnchorReference; }
            set { Vector2 r = AnchorReference + value; localPosition = new Vector3(r.x, r.y, localPosition.z); }
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    /// <summary>The renderer of a UI graphic; cull hides it.</summary>
    public class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
