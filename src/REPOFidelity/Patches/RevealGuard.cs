using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace REPOFidelity.Patches
{
    // Reveal guard. On screens wider or taller than 16:9, HUD graphics that
    // reach past the authored canvas become visible in the widened view. Every
    // 0.2 s the active HUD graphics are scanned. A graphic that reaches past
    // the canvas and either overlaps the visible view or belongs to a SemiUI
    // resting at its park is reported. If a hiding SemiUI owns it, it is
    // culled until that element starts showing again. Plates extended by the
    // cover/edge-art patches, menu pages, the menu cursor and faded-out canvas
    // groups are left alone.
    internal static class RevealGuard
    {
        /// <summary>
        /// Each culled graphic is paired with the SemiUI whose showing lifts the cull; the owner
        /// can be null if it is destroyed later.
        /// </summary>
        private static readonly List<(Graphic, SemiUI)> _culled = new List<(Graphic, SemiUI)>();
        /// <summary>
        /// Instance IDs already reported, so each graphic is logged only once for as long as the
        /// process runs.
        /// </summary>
        private static readonly HashSet<int> _logged = new HashSet<int>();
        private static readonly Vector3[] _corners = new Vector3[4];
        private static float _timer;
        private static bool _active;

        internal static void Tick(bool widenActive)
        {
            if (widenActive && !_active)
            {
                _active = true;
                _timer = 0f;
                Scan();
            }
            else if (!widenActive && _active)
            {
                _active = false;
                UncullAll();
            }
            else if (_active)
            {
                // Uncull checks run every frame so a showing element reappears at once instead of
                // waiting up to 0.2 s for the next scan.
                WatchCulled();
                _timer += Time.unscaledDeltaTime;
                if (_timer >= 0.2f)
                {
                    _timer = 0f;
                    Scan();
                }
            }
        }

        // The SemiUI among the graphic's ancestors that is currently hiding,
        // if any. hidePosition == showPosition marks a no-op node; otherwise
        // the node is hiding when hidePositionCurrent is at least as close to
        // hidePosition as to showPosition.
        private static SemiUI HidingOwner(Graphic g)
        {
            foreach (var n in g.GetComponentsInParent<SemiUI>(true))
            {
                // A node whose hide and show positions are equal cannot be told apart by position,
                // so it is never treated as hiding.
                if (n.hidePosition == n.showPosition)
                    continue;
                float dHide = (n.hidePositionCurrent - n.hidePosition).sqrMagnitude;
                float dShow = (n.hidePositionCurrent - n.showPosition).sqrMagnitude;
                if (dHide <= dShow)
                    return n;
            }
            return null;
        }

        // Reverses a cull when the graphic is inactive or its owner has moved
        // closer to showPosition than to hidePosition.
        private static void WatchCulled()
        {
            for (int i = _culled.Count - 1; i >= 0; i--)
            {
                var (g, n) = _culled[i];
                if (g == null)
                {
                    _culled.RemoveAt(i);
                    continue;
                }
                // A strict less-than keeps the cull at the exact midpoint, matching the <= in
                // HidingOwner.
                bool showing =
                    n == null
                    || (n.hidePositionCurrent - n.showPosition).sqrMagnitude
                        < (n.hidePositionCurrent - n.hidePosition).sqrMagnitude;
                if (g.isActiveAndEnabled == false || showing)
                {
                    g.canvasRenderer.cull = false;
                    _culled.RemoveAt(i);
                }
            }
        }

        private static void Scan()
        {
            HUDCanvas hud = HUDCanvas.instance;
            if (hud == null || hud.rect == null || Screen.height == 0)
                return;
            float aspect = (float)Screen.width / Screen.height;
            float xF = aspect > (16f / 9f) ? aspect / (16f / 9f) : 1f;
            float yF = aspect < (16f / 9f) ? (16f / 9f) / aspect : 1f;
            if (xF <= 1f && yF <= 1f)
                return;
            float halfX = hud.rect.sizeDelta.x * 0.5f;
            float halfY = hud.rect.sizeDelta.y * 0.5f;
            // Visible half-extents of the widened view in canvas units.
            float capX = halfX * xF;
            float capY = halfY * yF;
            // With false, graphics on inactive objects are never scanned or culled.
            var graphics = hud.rect.GetComponentsInChildren<Graphic>(false);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (!g.enabled || g.color.a < 0.01f)
                    continue;
                RectTransform rt = g.rectTransform;
                rt.GetWorldCorners(_corners);
                Vector2 lmin = new Vector2(float.MaxValue, float.MaxValue);
                Vector2 lmax = new Vector2(float.MinValue, float.MinValue);
                for (int c = 0; c < 4; c++)
                {
                    // Corners are taken into canvas-local space so they can be compared with the
                    // authored half-extents; min and max also hold for rotated rects.
                    Vector2 p = hud.rect.transform.InverseTransformPoint(_corners[c]);
                    lmin = Vector2.Min(lmin, p);
                    lmax = Vector2.Max(lmax, p);
                }
                // Only graphics reaching past the authored canvas.
                bool pastCanvas =
                    lmin.x < -halfX - 1f
                    || lmax.x > halfX + 1f
                    || lmin.y < -halfY - 1f
                    || lmax.y > halfY + 1f;
                if (!pastCanvas)
                    continue;
                bool overlapsView = lmin.x < capX && lmax.x > -capX && lmin.y < capY && lmax.y > -capY;
                if (
                    HudCoverStretch.Manages(rt)
                    || MenuEdgeArtExtend.Manages(rt)
                    || g.GetComponentInParent<MenuCursor>() != null
                    || g.GetComponentInParent<MenuPage>() != null
                )
                    continue;
                CanvasGroup group = g.GetComponentInParent<CanvasGroup>();
                if (group != null && group.alpha < 0.01f)
                    continue;
                SemiUI owner = HidingOwner(g);
                bool hiding = owner != null;
                bool atPark =
                    owner != null
                    && (owner.hidePositionCurrent - owner.hidePosition).sqrMagnitude < 1f;
                // A graphic off-screen even in the widened view is ignored unless its owner rests
                // at its park (within 1 unit).
                if (!overlapsView && !atPark)
                    continue;
                // Only used to label the log entry: the rect lies wholly beyond one canvas edge.
                bool outside =
                    lmax.x <= -halfX + 1f
                    || lmin.x >= halfX - 1f
                    || lmax.y <= -halfY + 1f
                    || lmin.y >= halfY - 1f;
                // Only hiding-owned graphics are culled; others that spill are reported only. A
                // graphic that is already culled is not re-added, so it never appears twice in the
                // list.
                if (hiding && !g.canvasRenderer.cull)
                {
                    g.canvasRenderer.cull = true;
                    _culled.Add((g, owner));
                }
                if (_logged.Add(g.GetInstanceID()))
                {
                    Transform parent = g.transform.parent;
                    string path =
                        parent != null
                            ? parent.name + "/" + g.gameObject.name
                            : g.gameObject.name;
                    Plugin.Log.LogInfo(
                        "[ultrawide] reveal: "
                            + path
                            + " <"
                            + g.GetType().Name
                            + "> "
                            + (hiding ? "hiding" : outside ? "outside" : "spills")
                            + " "
                            + $"rect=({lmin.x:F0},{lmin.y:F0})..({lmax.x:F0},{lmax.y:F0}) "
                            + $"canvas=({halfX:F0},{halfY:F0}) cap=({capX:F0},{capY:F0}) a={g.color.a:F2}"
                    );
                }
            }
        }

        private static void UncullAll()
        {
            for (int i = 0; i < _culled.Count; i++)
            {
                Graphic g = _culled[i].Item1;
                if (g != null)
                    g.canvasRenderer.cull = false;
            }
            _culled.Clear();
        }
    }
}
