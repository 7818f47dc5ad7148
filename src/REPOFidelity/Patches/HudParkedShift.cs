using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace REPOFidelity.Patches
{
    // Parked-position shift for HUD SemiUI elements on screens wider or taller
    // than 16:9. An element's hidePosition is mapped into HUD canvas space.
    // If it parks past a canvas edge, it is pushed further out by the widened
    // extent plus an 8 px margin. If it parks inside the canvas but slides
    // toward an edge, it is moved to 120 px past the visible edge. The shift
    // is applied to hidePosition (and to hidePositionCurrent when the element
    // is at rest in its park).
    //
    // Reversible: disable restores every shifted hidePosition exactly.
    internal static class HudParkedShift
    {
        /// <summary>
        /// The authored hidePosition is kept per node. A node in this list is never pushed again,
        /// so repeated rescans do not add up.
        /// </summary>
        private static readonly List<(SemiUI node, Vector2 authPos)> _shifted =
            new List<(SemiUI, Vector2)>();
        /// <summary>
        /// Nodes that have been logged once (skipped, inside or shifted); this only limits logging
        /// and never stops a node from being reconsidered.
        /// </summary>
        private static readonly HashSet<SemiUI> _classified = new HashSet<SemiUI>();
        private static readonly HashSet<SemiUI> _pendingLogged = new HashSet<SemiUI>();
        private static bool _summaryLogged;
        private static float _rescanTimer;
        private static bool _active;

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
            HUDCanvas hud = HUDCanvas.instance;
            if (hud == null || hud.rect == null)
                return;
            float aspect = (float)Screen.width / Screen.height;
            float xF = aspect > (16f / 9f) ? aspect / (16f / 9f) : 1f;
            float yF = aspect < (16f / 9f) ? (16f / 9f) / aspect : 1f;
            if (xF <= 1f && yF <= 1f)
                return;
            float halfX = hud.rect.sizeDelta.x * 0.5f;
            float halfY = hud.rect.sizeDelta.y * 0.5f;
            // Extra distance beyond the canvas edge that becomes visible on
            // the widened screen, plus a small margin.
            float extX = halfX * (xF - 1f) + 8f;
            float extY = halfY * (yF - 1f) + 8f;
            if (!_summaryLogged)
            {
                _summaryLogged = true;
                Plugin.Log.LogInfo(
                    $"[ultrawide] parked-shift scan: aspect={aspect:F3} "
                        + $"xF={xF:F3} yF={yF:F3} canvas={hud.rect.sizeDelta.x:F0}x{hud.rect.sizeDelta.y:F0} "
                        + $"ext=({extX:F1},{extY:F1})"
                );
            }
            SemiUI[] nodes = hud.rect.GetComponentsInChildren<SemiUI>(true);
            for (int i = 0; i < nodes.Length; i++)
            {
                SemiUI n = nodes[i];
                // A null allChildren is treated as not yet started; the node is left for a later
                // rescan instead of being recorded.
                if (n.allChildren == null)
                {
                    if (_pendingLogged.Add(n))
                        Plugin.Log.LogInfo(
                            $"[ultrawide] parked-shift: {n.gameObject.name} start pending"
                        );
                    continue;
                }
                bool known = false;
                for (int k = 0; k < _shifted.Count; k++)
                {
                    if (_shifted[k].node == n)
                    {
                        known = true;
                        break;
                    }
                }
                if (known)
                    continue;
                // This must match the transform the SemiUI animates, because hidePosition is
                // expressed in that transform's parent space.
                Transform mover = n.animateTheEntireObject ? n.transform : n.textRectTransform;
                if (mover == null || mover.parent == null)
                {
                    if (_classified.Add(n))
                        Plugin.Log.LogInfo(
                            $"[ultrawide] parked-shift: {n.gameObject.name} no mover (animateEntire={n.animateTheEntireObject})"
                        );
                    continue;
                }
                var inv = hud.rect.transform;
                Vector3 lAtHide = inv.InverseTransformPoint(
                    mover.parent.TransformPoint(
                        new Vector3(n.hidePosition.x, n.hidePosition.y, 0f)
                    )
                );
                Vector3 lAtShow = inv.InverseTransformPoint(
                    mover.parent.TransformPoint(
                        new Vector3(n.showPosition.x, n.showPosition.y, 0f)
                    )
                );
                Vector2 parked = new Vector2(lAtHide.x, lAtHide.y);
                Vector2 shown = new Vector2(lAtShow.x, lAtShow.y);
                // The direction of travel from show to park decides which edge a park inside the
                // canvas should be sent past.
                Vector2 travel = parked - shown;
                // Visible half-extents of the widened view in canvas units.
                float capX = halfX * xF;
                float capY = halfY * yF;
                Vector2 push = Vector2.zero;
                // Parks past a canvas edge are pushed out by the extra extent;
                // parks inside the canvas are moved past the visible edge in
                // the direction the element slides when hiding.
                if (xF > 1f)
                {
                    // The checks run in order, so a park on or past the edge gets the fixed extent
                    // and only an interior park uses travel. A travel of 1 unit or less counts as
                    // no slide.
                    if (parked.x >= halfX)
                        push.x = extX;
                    else if (parked.x <= -halfX)
                        push.x = -extX;
                    else if (travel.x < -1f)
                        push.x = -(capX + 120f) - parked.x;
                    else if (travel.x > 1f)
                        push.x = capX + 120f - parked.x;
                }
                if (yF > 1f)
                {
                    if (parked.y >= halfY)
                        push.y = extY;
                    else if (parked.y <= -halfY)
                        push.y = -extY;
                    else if (travel.y < -1f)
                        push.y = -(capY + 120f) - parked.y;
                    else if (travel.y > 1f)
                        push.y = capY + 120f - parked.y;
                }
                if (push == Vector2.zero)
                {
                    if (_classified.Add(n))
                        Plugin.Log.LogInfo(
                            $"[ultrawide] parked-shift: {n.gameObject.name} inside parked=({parked.x:F1},{parked.y:F1}) half=({halfX:F0},{halfY:F0})"
                        );
                    continue;
                }
                // Canvas-rect units -> the mover parent's anchored units.
                Vector3 local = mover.parent.InverseTransformVector(
                    inv.TransformVector(new Vector3(push.x, push.y, 0f))
                );
                Vector2 shift = new Vector2(local.x, local.y);
                // The authored value is recorded before it is modified.
                _shifted.Add((n, n.hidePosition));
                // An element resting at its park moves with the shifted park.
                bool atParked = n.hidePositionCurrent == n.hidePosition;
                n.hidePosition += shift;
                if (atParked)
                    n.hidePositionCurrent = n.hidePosition;
                _classified.Add(n);
                Plugin.Log.LogInfo(
                    $"[ultrawide] parked-shift: {n.gameObject.name} shifted push=({push.x:F1},{push.y:F1}) parked=({parked.x:F1},{parked.y:F1}) atPark={atParked}"
                );
            }
        }

        private static void RestoreAll()
        {
            for (int i = 0; i < _shifted.Count; i++)
            {
                var e = _shifted[i];
                if (e.node == null)
                    continue;
                // Uses the same at-park test as the shift, made against the shifted value, before
                // it is overwritten.
                bool atPark = e.node.hidePositionCurrent == e.node.hidePosition;
                e.node.hidePosition = e.authPos;
                if (atPark)
                    e.node.hidePositionCurrent = e.authPos;
            }
            _shifted.Clear();
            _classified.Clear();
            _pendingLogged.Clear();
            // Resetting this lets the next activation log its summary again for the new aspect.
            _summaryLogged = false;
        }
    }
}
