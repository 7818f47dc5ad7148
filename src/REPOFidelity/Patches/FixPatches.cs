using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

#pragma warning disable IDE0060

namespace REPOFidelity.Patches {

    // ══════════════════════════════════════════════════════════════════════
    //  SemiFunc.EnemyGetNearestPhysObject — non-allocating lookup with short cache
    // ══════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.EnemyGetNearestPhysObject))]
    static class SemiFuncCachePatch {
        /// <summary>
        /// One scratch buffer shared by every enemy query. OverlapSphereNonAlloc stores at most 32
        /// colliders and silently drops the rest, so in a crowded spot the nearest object can be
        /// missed.
        /// </summary>
        static readonly Collider[] _buf = new Collider[32];
        /// <summary>
        /// -1 means the mask has not been resolved yet. It is looked up by layer name on first use
        /// only.
        /// </summary>
        static int _mask = -1;

        /// <summary>
        /// Keyed by enemy instance ID. Entries are never removed one at a time; ClearCache empties
        /// the whole cache.
        /// </summary>
        static readonly Dictionary<int, (Vector3 pos, float t)> _cache =
            new Dictionary<int, (Vector3, float)>();

        /// <summary>
        /// Returning false replaces the original method. Returning true hands the call back to the
        /// original when the mod or the CPU patches are off.
        /// </summary>
        static bool Prefix(Enemy enemy, ref Vector3 __result) {
            if (!Settings.ModEnabled)     return true;
            if (!Settings.CpuPatchesActive) return true;
            long t0 = FrameTimeMeter.Begin();

            int id = enemy.GetInstanceID();
            float now = Time.time;

            // 250 ms cache
            if (_cache.TryGetValue(id, out var cached) && now - cached.t < 0.25f) {
                // A cached result can be up to 0.25 s old, so the enemy may briefly use an object
                // position that has since changed.
                __result = cached.pos;
                FrameTimeMeter.End(FrameTimeMeter.SemiFuncCache, t0);
                return false;
            }

            if (_mask < 0) _mask = LayerMask.GetMask("PhysGrabObject");

            int count = Physics.OverlapSphereNonAlloc(
                enemy.CenterTransform.position, 3f, _buf, _mask);

            PhysGrabObject best = null;
            float bestD = 9999f;
            // Only the first count slots are fresh. Slots beyond count still hold colliders from
            // earlier queries.
            for (int i = 0; i < count; i++) {
                var col = _buf[i];
                var p = col.GetComponentInParent<PhysGrabObject>();
                if (!p) continue;
                // Objects that carry an EnemyRigidbody are never chosen.
                if (p.GetComponent<EnemyRigidbody>()) continue;
                float d = Vector3.Distance(enemy.CenterTransform.position, p.centerPoint);
                // Strict less-than keeps the first of two equally near objects. The 9999 start
                // value loses to anything inside the 3 m sphere.
                if (d < bestD) { bestD = d; best = p; }
            }

            // When nothing is found the result is Vector3.zero. That miss is cached as well, so
            // the sphere query is not repeated for 0.25 s.
            __result = best ? best.centerPoint : Vector3.zero;
            _cache[id] = (__result, now);

            FrameTimeMeter.End(FrameTimeMeter.SemiFuncCache, t0);
            return false;
        }

        // Called when level generation completes
        internal static void ClearCache() => _cache.Clear();
    }

    // ══════════════════════════════════════════════════════════════════════
    //  PhysGrabObject.Update — early-exit for idle world props
    //  We use a static cache of Rigidbody references to avoid GetComponent.
    // ══════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(PhysGrabObject), "Update")]
    static class PhysGrabObjectFixPatch {
        // Rigidbody cache: physGrab instance → Rigidbody
        static readonly Dictionary<PhysGrabObject, Rigidbody> _rbCache =
            new Dictionary<PhysGrabObject, Rigidbody>();

        internal static void ClearRbCache() => _rbCache.Clear();

        static bool Prefix(PhysGrabObject __instance) {
            if (!Settings.ModEnabled)       return true;
            if (!Settings.CpuPatchesActive)  return true;
            // Non-grabbed objects: skip the frame while the rigidbody sleeps
            if (!__instance.grabbed) {
                // A missing Rigidbody is stored as null, so GetComponent runs once per object.
                // Entries are removed only by ClearRbCache.
                if (!_rbCache.TryGetValue(__instance, out var rb)) {
                    rb = __instance.GetComponent<Rigidbody>();
                    _rbCache[__instance] = rb;
                }
                // A sleeping, ungrabbed body skips the whole original Update. An object with no
                // Rigidbody always runs it.
                if (rb != null && rb.IsSleeping()) return false; // skip frame
                return true;
            }
            long t0 = FrameTimeMeter.Begin();

            // For grabbed objects: run the normal body but clean the list
            for (int i = __instance.playerGrabbing.Count - 1; i >= 0; i--) {
                var grabber = __instance.playerGrabbing[i];
                // Drops destroyed grabbers and grabbers no longer grabbing before the original
                // Update reads the list.
                if (!grabber || !grabber.grabbed)
                    __instance.playerGrabbing.RemoveAt(i);
            }

            FrameTimeMeter.End(FrameTimeMeter.PhysGrabObjectFix, t0);
            return true;
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  LightManager.UpdateLights — single-pass cleanup loop
    // ══════════════════════════════════════════════════════════════════════
    [HarmonyPatch(typeof(LightManager), "UpdateLights")]
    static class LightManagerBatchPatch {
        // Prefix fully re-implements the method with the improved loop code.
        static bool Prefix(LightManager __instance) {
            if (!Settings.ModEnabled) return true;
            if (!Settings.CpuPatchesActive)  return true;
            long t0 = FrameTimeMeter.Begin();

            // The original body is skipped, so the last check position has to be stored here.
            __instance.lastCheckPos = __instance.lightCullTarget.position;

            // Single-pass loop: update live entries, drop destroyed ones
            var props = __instance.propLights;
            // Iterating backwards lets destroyed lights be removed in the same pass that updates
            // the live ones.
            for (int i = props.Count - 1; i >= 0; i--) {
                var light = props[i];
                if (light) { __instance.HandleLightActivation(light); }
                else         props.RemoveAt(i);
            }

            var emissions = __instance.propEmissions;
            for (int i = emissions.Count - 1; i >= 0; i--) {
                var emission = emissions[i];
                if (emission) { __instance.HandleEmissionActivation(emission); }
                else          emissions.RemoveAt(i);
            }

            FrameTimeMeter.End(FrameTimeMeter.LightManagerBatch, t0);
            return false; // skip original
        }
    }

    // Clear all caches when a new level generates
    [HarmonyPatch(typeof(LevelGenerator), "GenerateDone")]
    static class ClearCpuCachesOnLevel {
        /// <summary>
        /// Runs after each level finishes generating, so enemy IDs, avatar flags and the camera
        /// from the previous level are not reused.
        /// </summary>
        static void Postfix() {
            SemiFuncCachePatch.ClearCache();
            EnemyDirectorThrottlePatch.ResetCache();
            PlayerCosmeticThrottle.ResetCamera();
            PlayerCosmeticThrottle.ClearAvatarCache();
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    //  Distance-based culling for per-player cosmetic comps
    //  Per-frame per-player avatar comps: Eyelids, Expression, OverchargeVisuals,
    //  AnimNoise, FlashlightLightAim, FlashlightTilt
    // ══════════════════════════════════════════════════════════════════════
    internal static class PlayerCosmeticThrottle {
        static readonly Dictionary<Transform, bool> _isWorldAvatar = new Dictionary<Transform, bool>();
        static Camera _cam;

        internal static bool ShouldSkip(Transform t) {
            if (!Settings.CpuPatchesActive) return false;
            // The parent search runs once per transform. Its result, true or false, is kept until
            // ClearAvatarCache.
            if (!_isWorldAvatar.TryGetValue(t, out bool isAv)) {
                isAv = t.GetComponentInParent<PlayerAvatar>() != null;
                _isWorldAvatar[t] = isAv;
            }
            if (!isAv) return false;

            // Only skip player avatars beyond the fog distance (1.1x safety margin)
            float distEnd = Settings.ResolvedEffectiveFogEnd;
            // A fog end of zero or less gives no cull distance, so nothing is skipped.
            if (distEnd <= 0f) return false; // no fog → no cull

            // Fetches Camera.main again after the cached camera has been destroyed; Unity's
            // overloaded null check detects a destroyed camera.
            if (_cam == null || _cam.transform == null) _cam = Camera.main;
            if (_cam == null) return false;

            // 1.21 is 1.1 squared, so squared distances can be compared without a square root.
            // Example: fog end 20 gives cutSq 484, a 22 m radius.
            float cutSq = distEnd * distEnd * 1.21f; // 1.1x
            return (t.position - _cam.transform.position).sqrMagnitude > cutSq;
        }

        internal static void ResetCamera()   => _cam = null;
        internal static void ClearAvatarCache() => _isWorldAvatar.Clear();
    }

    // Eyelids
    [HarmonyPatch(typeof(PlayerAvatarEyelids), "Update")]
    static class PlayerAvatarEyelidsThrottlePatch {
        /// <summary>
        /// Returning false skips this component's Update for the frame.
        /// </summary>
        static bool Prefix(PlayerAvatarEyelids __instance)
            => !PlayerCosmeticThrottle.ShouldSkip(__instance.transform);
    }

    // Expression
    [HarmonyPatch(typeof(PlayerExpression), "Update")]
    static class PlayerExpressionThrottlePatch {
        static bool Prefix(PlayerExpression __instance)
            => !PlayerCosmeticThrottle.ShouldSkip(__instance.transform);
    }

    // OverchargeVisuals
    [HarmonyPatch(typeof(PlayerAvatarOverchargeVisuals), "Update")]
    static class PlayerAvatarOverchargeVisualsThrottlePatch {
        static bool Prefix(PlayerAvatarOverchargeVisuals __instance)
            => !PlayerCosmeticThrottle.ShouldSkip(__instance.transform);
    }

    // AnimNoise
    [HarmonyPatch(typeof(AnimNoise), "Update")]
    static class AnimNoiseThrottlePatch {
        static bool Prefix(AnimNoise __instance)
            => !PlayerCosmeticThrottle.ShouldSkip(__instance.transform);
    }

    // FlashlightLightAim
    [HarmonyPatch(typeof(FlashlightLightAim), "Update")]
    static class FlashlightLightAimThrottlePatch {
        static bool Prefix(FlashlightLightAim __instance)
            => !PlayerCosmeticThrottle.ShouldSkip(__instance.transform);
    }

    // FlashlightTilt
    [HarmonyPatch(typeof(FlashlightTilt), "Update")]
    static class FlashlightTiltThrottlePatch {
        static bool Prefix(FlashlightTilt __instance)
            => !PlayerCosmeticThrottle.ShouldSkip(__instance.transform);
    }
}
