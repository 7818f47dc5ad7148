using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace REPOFidelity.Patches
{
    // Menu edge plate extension. On screens wider or taller than 16:9, gradient
    // edge plates on the HUD canvas that touch exactly one canvas edge are
    // scaled outward so they cover the widened view (and scaled vertically by
    // the tall factor). Only centre-pivoted Image/RawImage plates with
    // "gradient" in their object or texture name, 100-600 units wide and close
    // to the full canvas height, are touched. While active, the canvas is
    // rescanned every 0.4 s.
    //
    // Reversible: every extended plate keeps its authored scale and position
    // (disable = restore).
    internal static class MenuEdgeArtExtend
    {
        /// <summary>
        /// Each entry records the authored localScale and anchoredPosition so a restore returns the
        /// plate exactly; the list also marks plates already extended, so a rescan never scales one
        /// twice.
        /// </summary>
        private static readonly List<(
            RectTransform rt,
            Vector3 authScale,
            Vector2 authPos
        )> _extended = new List<(RectTransform, Vector3, Vector2)>();
        private static float _rescanTimer;
        private static bool _active;

        /// <summary>
        /// Call once per frame. A rising edge of widenActive scans at once, a falling edge restores
        /// everything, and in between the canvas is rescanned every 0.4 s of unscaled time, so it
        /// keeps running while the game is paused.
        /// </summary>
        internal static void Tick(bool widenActive)
        {
            if (widenActive && !_active)
            {
                _active = true;
                _rescanTimer = 0f;
                Rescan();
            }
            else if (!widenActive && _active)
            {
                _active = false;
                RestoreAll();
            }
            else if (_active)
            {
                _rescanTimer += Time.unscaledDeltaTime;
                if (_rescanTimer >= 0.4f)
                {
                    _rescanTimer = 0f;
                    Rescan();
                }
            }
        }

        internal static void Rescan()
        {
            if (!_active || Screen.height == 0)
                return;
            var hud = HUDCanvas.instance;
            if (hud == null || hud.rect == null)
                return;
            float aspect = (float)Screen.width / Screen.height;
            // xF and yF are never both above 1. For 21:9 (2.333), xF = 2.333 / 1.778 ≈ 1.31 and yF
            // = 1; for 16:10 (1.6), yF ≈ 1.11 and xF = 1.
            float xF = aspect > (16f / 9f) ? aspect / (16f / 9f) : 1f;
            float yF = aspect < (16f / 9f) ? (16f / 9f) / aspect : 1f;
            if (xF <= 1f && yF <= 1f)
                return;
            float canvasHalfX = hud.rect.sizeDelta.x * 0.5f;
            float canvasHeight = hud.rect.sizeDelta.y;
            // Half-width of the visible view in canvas units. With a 1920-wide canvas at xF 1.31
            // this gives 960 * 1.31 ≈ 1260.
            float capX = canvasHalfX * xF;

            var graphics = hud.rect.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic g = graphics[i];
                if (!(g is Image) && !(g is RawImage))
                    continue;
                RectTransform rt = g.rectTransform;
                // Horizontally point-anchored, centre-pivoted plates only.
                if (
                    rt.anchorMin.x != rt.anchorMax.x
                    || !Mathf.Approximately(rt.pivot.x, 0.5f)
                    || !Mathf.Approximately(rt.pivot.y, 0.5f)
                )
                    continue;
                string texName =
                    g is Image im
                        ? (im.sprite != null ? im.sprite.name : "")
                        : (g is RawImage ri
                            ? (ri.texture != null ? ri.texture.name : "")
                            : "");
                string sig = (g.gameObject.name + "|" + texName).ToLowerInvariant();
                bool edgeArt = sig.Contains("gradient");
                if (!edgeArt)
                    continue;
                float w = rt.rect.width * Mathf.Abs(rt.lossyScale.x);
                float h = rt.rect.height * Mathf.Abs(rt.lossyScale.y);
                // w and h include lossyScale, so plates that are already scaled are measured by
                // their on-screen size.
                if (w < 100f || w >= 600f || h < canvasHeight * 0.9f)
                    continue;
                // Only plates whose parent is not scaled horizontally.
                RectTransform parent = rt.parent as RectTransform;
                if (parent != null && Mathf.Abs(parent.lossyScale.x - 1f) > 0.05f)
                    continue;
                Vector2 pos = rt.anchoredPosition;
                float leftEdge = pos.x - w * 0.5f;
                float rightEdge = pos.x + w * 0.5f;
                // Only plates touching exactly one canvas edge.
                bool onLeft = leftEdge <= -canvasHalfX + 8f;
                bool onRight = rightEdge >= canvasHalfX - 8f;
                // A plate that touches both edges or neither has no single outward direction to
                // grow in.
                if (onLeft == onRight)
                    continue;
                // Already extended.
                bool dup = false;
                foreach (var e in _extended)
                {
                    if (e.rt == rt)
                    {
                        dup = true;
                        break;
                    }
                }
                if (dup)
                    continue;
                Vector3 authScale = rt.localScale;
                Vector2 authPos = rt.anchoredPosition;
                _extended.Add((rt, authScale, authPos));
                if (xF > 1f)
                {
                    // Grow toward the outer edge until the plate reaches past
                    // the visible edge plus a small margin; the inner edge
                    // stays where it was.
                    float ex = onLeft
                        ? (rightEdge + capX + 16f) / w
                        : (capX + 16f - leftEdge) / w;
                    // The scale grows around the centre pivot, so the centre shifts by half the
                    // added width to keep the inner edge fixed.
                    float grow = (ex - 1f) * w * 0.5f;
                    rt.localScale = new Vector3(authScale.x * ex, authScale.y * yF, authScale.z);
                    rt.anchoredPosition = new Vector2(authPos.x + (onLeft ? -grow : grow), authPos.y);
                }
                else
                {
                    rt.localScale = new Vector3(authScale.x, authScale.y * yF, authScale.z);
                }
                float nw = rt.rect.width * Mathf.Abs(rt.lossyScale.x);
                float npos = rt.anchoredPosition.x;
                Plugin.Log.LogDebug(
                    "[ultrawide] edge art extended: "
                        + g.gameObject.name
                        + " ("
                        + texName
                        + ")"
                        + $" span=[{npos - nw * 0.5f:F1},{npos + nw * 0.5f:F1}]"
                        + $" capture=[{-capX:F1},{capX:F1}]"
                );
            }
        }

        /// <summary>
        /// Also true for descendants of an extended plate; entries whose plate has been destroyed
        /// are skipped.
        /// </summary>
        internal static bool Manages(Transform t)
        {
            foreach (var e in _extended)
            {
                if (e.rt == null)
                    continue;
                if (t == e.rt || t.IsChildOf(e.rt))
                    return true;
            }
            return false;
        }

        private static void RestoreAll()
        {
            // Destroyed plates are skipped, but the whole list is cleared anyway so the next
            // activation starts fresh.
            for (int i = 0; i < _extended.Count; i++)
            {
                var e = _extended[i];
                if (e.rt == null)
                    continue;
                e.rt.localScale = e.authScale;
                e.rt.anchoredPosition = e.authPos;
            }
            _extended.Clear();
        }
    }
}
