// Stand-in for the game's SemiUI: a HUD element that slides between a shown and a hidden (parked) position.
using System.Collections.Generic;
using UnityEngine;

public partial class SemiUI : MonoBehaviour
{
    /// <summary>The element's child objects, collected when the element starts (null before that).</summary>
    public List<GameObject> allChildren;
    /// <summary>
    /// Where the element rests when shown and when hidden, in its animated transform's parent space. Left at zero,
    /// they become the position the element starts at, and that position moved down by hideDistance.
    /// </summary>
    public Vector2 showPosition;
    public Vector2 hidePosition;
    public float hideDistance = 300f;
    /// <summary>The current position of the slide (moves toward hidePosition or showPosition).</summary>
    public Vector2 hidePositionCurrent;
    /// <summary>True to slide the whole object; false to slide only the text.</summary>
    public bool animateTheEntireObject = true;
    public RectTransform textRectTransform;
    /// <summary>How fast the element slides, in units per second.</summary>
    public float slideSpeed = 2000f;
    /// <summary>Seconds the element stays shown after Show.</summary>
    public float showTimer;

    /// <summary>Collects the children and parks the element. Subclasses with their own Start call base.Start().</summary>
    protected virtual void Start()
    {
        SemiUIStart();
    }

    void SemiUIStart()
    {
        allChildren = new List<GameObject>();
        foreach (Transform child in transform) allChildren.Add(child.gameObject);
        if (!textRectTransform) textRectTransform = GetComponentInChildren<RectTransform>(true);
        Transform mover = animateTheEntireObject ? transform : textRectTransform;
        Vector2 rest = mover is RectTransform rect ? rect.anchoredPosition : mover ? (Vector2)mover.localPosition : Vector2.zero;
        if (showPosition == Vector2.zero && hidePosition == Vector2.zero)
        {
            showPosition = rest;
            hidePosition = rest + new Vector2(0f, -hideDistance);
        }
        hidePositionCurrent = hidePosition;
    }

    /// <summary>Slides the element toward its shown or hidden position (after the subclass's own Update).</summary>
    void LateUpdate()
    {
        if (allChildren == null) SemiUIStart();
        if (showTimer > 0f) showTimer = Mathf.Max(0f, showTimer - Time.deltaTime);
        Vector2 target = showTimer > 0f ? showPosition : hidePosition;
        hidePositionCurrent = Vector2.MoveTowards(hidePositionCurrent, target, slideSpeed * Time.deltaTime);
        Transform mover = animateTheEntireObject ? transform : textRectTransform;
        if (mover is RectTransform rect) rect.anchoredPosition = hidePositionCurrent;
        else if (mover) mover.localPosition = new Vector3(hidePositionCurrent.x, hidePositionCurrent.y, mover.localPosition.z);
    }
}
