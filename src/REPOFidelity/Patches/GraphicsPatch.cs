using HarmonyLib;
using UnityEngine;
namespace REPOFidelity.Patches {
    [HarmonyPatch(typeof(ExtractionPoint))]
    internal static class ExtractionPointPatch {
        [HarmonyPrefix]
        [HarmonyPatch("Start")]
        public static void PrefixStart(ExtractionPoint __instance) {
            if (!Settings.ExtractionPointFlicker)
                return;
            // Moves the screen 0.002 units along local -z. This runs once per extraction point in
            // Start, so the offset does not build up.
            if (__instance.haulGoalScreen?.transform != null)
                __instance.haulGoalScreen.transform.localPosition += new Vector3(0f, 0f, -0.002f);
        }
    }
    [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
    internal static class RayCheckDiscoveryPatch {
        /// <summary>
        /// The original RayCheck still runs afterwards. This prefix only adds discovery checks, and
        /// only when not grabbing and while the player is neither disabled nor dead.
        /// </summary>
        private static void Prefix(PhysGrabber __instance, bool _grab) {
            if (!Settings.ModEnabled)
                return;
            if (!_grab) {
                bool inactive = __instance.playerAvatar.isDisabled || __instance.playerAvatar.deadSet;
                if (!inactive) {
                    Transform transform = __instance.playerCamera.transform;
                    // Sweeps a 1 m sphere 10 m forward from the camera into the shared 64-slot
                    // Hits buffer. The buffer holds valid data only until its next use.
                    int hitCount = Physics.SphereCastNonAlloc(transform.position, 1f, transform.forward, PhysicsBuffers.Hits, 10f, __instance.mask, QueryTriggerInteraction.Collide);
                    for (int i = 0; i < hitCount; i++) {
                        ValuableObject component = PhysicsBuffers.Hits[i].transform.GetComponent<ValuableObject>();
                        if (component) {
                            // Skips valuables that are already discovered unless a reminder is
                            // pending.
                            bool alreadyHandled = component.discovered && !component.discoveredReminder;
                            if (!alreadyHandled) {
                                Vector3 point = PhysicsBuffers.Hits[i].point;
                                // A tiny overlap at the hit point shows whether another collider
                                // shares that spot.
                                int overlapCount = Physics.OverlapSphereNonAlloc(point, 0.01f, PhysicsBuffers.Overlaps, __instance.mask);
                                bool overlapsOther = false;
                                for (int j = 0; j < overlapCount; j++) {
                                    // A collider with no ValuableObject parent also counts as
                                    // foreign, because null differs from component.
                                    bool foreign = PhysicsBuffers.Overlaps[j].transform.GetComponentInParent<ValuableObject>() != component;
                                    if (foreign) {
                                        overlapsOther = true;
                                        break;
                                    }
                                }
                                bool nudge = overlapsOther && component.physGrabObject;
                                if (nudge)
                                    point = Vector3.MoveTowards(point, component.physGrabObject.centerPoint, 0.1f);
                                // Points from the hit back to the camera. Its length is used as
                                // the cast distance.
                                Vector3 direction = transform.position - point;
                                if (component.discovered) {
                                    if (component.discoveredReminder) {
                                        // The reminder is blocked only by Wall-tagged colliders
                                        // between the point and the camera.
                                        int wallHits = Physics.RaycastNonAlloc(point, direction, PhysicsBuffers.Hits2, direction.magnitude, __instance.mask, QueryTriggerInteraction.Collide);
                                        bool clear = true;
                                        for (int k = 0; k < wallHits; k++) {
                                            bool isWall = PhysicsBuffers.Hits2[k].collider.transform.CompareTag("Wall");
                                            if (isWall) {
                                                clear = false;
                                                break;
                                            }
                                        }
                                        if (clear) {
                                            // The flag is cleared before Discover, so the reminder
                                            // fires once.
                                            component.discoveredReminder = false;
                                            component.Discover(ValuableDiscoverGraphic.State.Reminder);
                                        }
                                    }
                                } else {
                                    int blockHits = Physics.SphereCastNonAlloc(point, 0.01f, direction, PhysicsBuffers.Hits2, direction.magnitude, __instance.mask, QueryTriggerInteraction.Collide);
                                    bool visible = true;
                                    for (int l = 0; l < blockHits; l++) {
                                        // First discovery is stricter: any hit except a
                                        // Player-tagged object or the valuable's own transform
                                        // blocks it.
                                        bool blocked = !PhysicsBuffers.Hits2[l].transform.CompareTag("Player") && PhysicsBuffers.Hits2[l].transform != PhysicsBuffers.Hits[i].transform;
                                        if (blocked) {
                                            visible = false;
                                            break;
                                        }
                                    }
                                    if (visible)
                                        component.Discover(ValuableDiscoverGraphic.State.Discover);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    internal static class PhysicsBuffers {
        private static int _physGrabMask = -1;
        internal static int PhysGrabMask {
            get {
                if (_physGrabMask < 0)
                    _physGrabMask = LayerMask.GetMask("PhysGrabObject");
                return _physGrabMask;
            }
        }
        internal static readonly RaycastHit[] Hits = new RaycastHit[64];
        internal static readonly RaycastHit[] Hits2 = new RaycastHit[32];
        internal static readonly Collider[] Overlaps = new Collider[32];
    }
    [HarmonyPatch(typeof(PhysGrabber), "ForceGrabPhysObject")]
    internal static class ForceGrabPatch {
        private static bool Prefix(PhysGrabber __instance, PhysGrabObject _physObject) {
            if (!Settings.ModEnabled)
                return true;
            if (__instance.playerCamera == null || _physObject == null)
                return true;
            Vector3 direction = _physObject.midPoint - __instance.playerCamera.transform.position;
            // Casts from the camera up to the object's midpoint, on the PhysGrabObject layer only,
            // ignoring triggers.
            int hitCount = Physics.RaycastNonAlloc(__instance.playerCamera.transform.position, direction.normalized, PhysicsBuffers.Hits, direction.magnitude, PhysicsBuffers.PhysGrabMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++) {
                if (_physObject) {
                    // The collider may sit on a child object, so the owning PhysGrabObject is
                    // found through the parents.
                    PhysGrabObject physGrabObject = PhysicsBuffers.Hits[i].collider?.GetComponentInParent<PhysGrabObject>();
                    if (physGrabObject == _physObject) {
                        if (__instance.grabbed)
                            __instance.ReleaseObject(-1, 0.1f);
                        __instance.StartGrabbingPhysObject(PhysicsBuffers.Hits[i], _physObject);
                        // If the grab did not take, searching stops. The method still returns
                        // false.
                        if (!__instance.grabbed)
                            break;
                        __instance.toggleGrab = true;
                        return false;
                    }
                }
            }
            // The original is skipped even when no hit matched the target.
            return false;
        }
    }
    [HarmonyPatch(typeof(GraphicsManager))]
    internal static class GraphicsPatch {
        [HarmonyPrefix]
        [HarmonyPatch("UpdateRenderSize")]
        public static bool PrefixUpdateRenderSize() {
            if (!Settings.ModEnabled)
                return true;
            // The original render-size update runs only with VR compatibility or pixelation
            // enabled.
            return VRCompat.Active || Settings.Pixelation;
        }
    }
    [HarmonyPatch(typeof(ParticlePrefabExplosion), "Start")]
    internal static class ExplosionShadowPatch {
        private static void Postfix(ParticlePrefabExplosion __instance) {
            if (Settings.ShouldOptimize(Settings.PerfOpt.ExplosionShadows))
                SceneOptimizer.CullExplosionLightShadow(__instance.light);
        }
    }
    [HarmonyPatch(typeof(ItemLight), "Start")]
    internal static class ItemLightShadowPatch {
        private static void Postfix(ItemLight __instance) {
            if (Settings.ShouldOptimize(Settings.PerfOpt.ItemLightShadows))
                SceneOptimizer.CullItemLightShadow(__instance.itemLight);
        }
    }
    [HarmonyPatch(typeof(SpectateCamera), "LateUpdate")]
    internal static class SpectateShadowPatch {
        private static void Postfix() {
            // Runs every LateUpdate while spectating. It only lowers the shadow distance to the
            // resolved cap and never raises it.
            if (QualitySettings.shadowDistance > Settings.ResolvedShadowDistance)
                QualitySettings.shadowDistance = Settings.ResolvedShadowDistance;
        }
    }
}
