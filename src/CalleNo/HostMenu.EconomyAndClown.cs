/*
 * Adds host-side economy tweaks, a physical clown that confirms the final extraction, and two
 * preview-cache helpers. RegisterEconomy binds the shop, truck, orb and healing settings and
 * installs each Harmony hook only when ModuleFree allows it; every hook rechecks host status and
 * its setting each time it runs, so toggling takes effect without re-patching. For the clown,
 * TickExtractionClown decides when one should exist, CreateExtractionClown spawns it as a Photon
 * room object, and FixedUpdate pins it to its anchor. Trap prefixes suppress its normal trap
 * behaviour, and a nose grab calls FinishExtraction once the quota is met. PointConfirmState feeds
 * ApplyExtractionButton, which restyles the extraction point's button to match.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CalleNo
{
    public sealed partial class HostMenu : BaseUnityPlugin
    {
        /// <summary>
        /// Walks from part up through its parents, stopping before root, and reports the part
        /// hidden when any level is itself inactive or has "collider" or "particle" anywhere in its
        /// name, ignoring case. For example, a "Mesh" under a "Particles_FX" child returns true.
        /// Root itself is never tested, and a part outside root walks until the parent is null.
        /// </summary>
        private static bool HiddenPreviewPart(Transform part, Transform root)
        {
            for (Transform current = part; current && current != root; current = current.parent)
            {
                // activeSelf is checked at each level separately, so an object disabled only
                // through an ancestor is still caught when the loop reaches that ancestor.
                if (!current.gameObject.activeSelf
                    || current.name.IndexOf("collider", StringComparison.OrdinalIgnoreCase) >= 0
                    || current.name.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Releases the GPU memory of each cached render texture before destroying it, and destroys
        /// the baked item textures and preview materials. itemIcons and packLabels are only
        /// emptied; nothing is destroyed for their entries.
        /// </summary>
        private void ClearPreviews()
        {
            foreach (RenderTexture preview in previews.Values)
            {
                if (preview)
                {
                    preview.Release();
                    Destroy(preview);
                }
            }

            // Each dictionary is cleared only after its loop finishes, because changing a
            // dictionary while enumerating it would throw.
            previews.Clear();
            itemIcons.Clear();
            foreach (Texture2D texture in bakedItems.Values)
            {
                Destroy(texture);
            }

            bakedItems.Clear();
            packLabels.Clear();
            foreach (Material material in previewMaterials.Values)
            {
                Destroy(material);
            }

            previewMaterials.Clear();
        }

        // ---------- Shop, truck, and base-game rule enhancements ----------
        private void RegisterEconomy()
        {
            fullerShop = Config.Bind("Shop", "Increase stock", false);
            stockMultiplier = Config.Bind("Shop", "Stock multiplier", 2, Range(2, 8));
            discountShop = Config.Bind("Shop", "Custom shop prices", false);
            pricePercent = Config.Bind("Shop", "Shop price percent", 100, Range(10, 300));
            truckItems = Config.Bind("Truck", "Lift purchased item limits", false);
            unlimitedOrbs = Config.Bind("Modules", "Unlimited enemy orbs", false);
            extraTruckHeal = Config.Bind("Truck", "Extra return healing", false);
            truckHealBonus = Config.Bind("Truck", "Additional return HP", 25, Range(1, 100));
            extraReviveHealth = Config.Bind("Players", "Extra revive health", false);
            reviveBonus = Config.Bind("Players", "Additional revive HP", 24, Range(1, 100));

            if (ModuleFree("moreshopitems"))
            {
                // The explicit parameter list selects the overload taking a List of ItemSpawn; if
                // none exists, shopHook stays false and the stock toggle is shown as unavailable.
                MethodInfo populate = AccessTools.Method(typeof(PunManager), "ShopPopulateItemVolumes", new[] { typeof(List<PunManager.ItemSpawn>) });
                if (populate != null)
                {
                    // The prefix raises the shop's targets, and the postfix puts them back, using
                    // the array passed between them through Harmony's __state.
                    patches.Patch(populate, prefix: new HarmonyMethod(typeof(HostMenu), "RaiseShelfTargets"), postfix: new HarmonyMethod(typeof(HostMenu), "RestoreShelfTargets"));
                    shopHook = true;
                }
            }

            // The && chain stops at the first PatchFeature call that returns false, so a flag is
            // true only when every call in its chain succeeded.
            priceHook = ModuleFree("scalingprices")
                && PatchFeature(typeof(ShopManager), "UpgradeValueGet", "AdjustPrice", true, false)
                && PatchFeature(typeof(ShopManager), "HealthPackValueGet", "AdjustPrice", true, false)
                && PatchFeature(typeof(ShopManager), "CrystalValueGet", "AdjustPrice", true, false);
            truckHook = ModuleFree("noitemspawnlimit") && PatchFeature(typeof(ItemManager), "GetPurchasedItems", "AddTruckStock", true, false);
            unlimitedOrbHook = ModuleFree("unlimitedorbs") && PatchFeature(typeof(EnemyDirector), "AddEnemyValuable", "KeepAllOrbs", false, false);
            truckHealHook = ModuleFree("bettertruckheals")
                && PatchFeature(typeof(PlayerAvatar), "FinalHealRPC", "BeforeTruckHeal", false, false)
                && PatchFeature(typeof(PlayerAvatar), "FinalHealRPC", "AfterTruckHeal", true, false);
            reviveHealHook = ModuleFree("morerevivehp")
                && PatchFeature(typeof(PlayerAvatar), "ReviveRPC", "BeforeRevive", false, false)
                && PatchFeature(typeof(PlayerAvatar), "ReviveRPC", "AfterRevive", true, false);
        }

        /// <summary>
        /// Saves the four stock targets and then multiplies them for the duration of one population
        /// pass. For example, 3 upgrades with a multiplier of 4 become 12 while shelves fill, and
        /// the postfix restores 3. When the client is not host, the shop is missing or the setting
        /// is off, __state stays null and the postfix does nothing.
        /// </summary>
        private static void RaiseShelfTargets(out int[] __state)
        {
            __state = null;
            HostMenu host = HostMenu.Instance;
            ShopManager shop = ShopManager.instance;
            if (host?.IsHost != true || !shop || !host.fullerShop.Value) return;

            __state = new[] { shop.itemSpawnTargetAmount, shop.itemUpgradesAmount, shop.itemConsumablesAmount, shop.itemHealthPacksAmount };
            int multiplier = host.stockMultiplier.Value;
            shop.itemSpawnTargetAmount *= multiplier;
            shop.itemUpgradesAmount *= multiplier;
            shop.itemConsumablesAmount *= multiplier;
            shop.itemHealthPacksAmount *= multiplier;
        }

        /// <summary>
        /// Index order here must match the array built in RaiseShelfTargets: spawn target,
        /// upgrades, consumables, then health packs.
        /// </summary>
        private static void RestoreShelfTargets(int[] __state)
        {
            ShopManager shop = ShopManager.instance;
            if (__state == null || !shop) return;
            shop.itemSpawnTargetAmount = __state[0];
            shop.itemUpgradesAmount = __state[1];
            shop.itemConsumablesAmount = __state[2];
            shop.itemHealthPacksAmount = __state[3];
        }

        /// <summary>
        /// Scales the price the base method computed, rounds up, and never returns less than 1. For
        /// example, 15 at 10% gives 1.5, which rounds to 2, and 7 at 150% gives 10.5, which rounds
        /// to 11. Results of zero or less are left untouched.
        /// </summary>
        private static void AdjustPrice(ref float __result)
        {
            if (HostMenu.Instance?.IsHost == true && HostMenu.Instance.discountShop.Value && __result > 0f)
                __result = Mathf.Max(1f, Mathf.Ceil(__result * HostMenu.Instance.pricePercent.Value / 100f));
        }

        /// <summary>
        /// Runs after GetPurchasedItems. It counts how many of each item the base method already
        /// loaded, then appends copies up to the number bought, capped at the number of item
        /// volumes. For example, 5 bought, 2 loaded and 3 volumes gives a target of 3, so one copy
        /// is added. Items the base method loaded none of are not added at all.
        /// </summary>
        private static void AddTruckStock(ItemManager __instance)
        {
            if (Instance?.IsHost != true || !Instance.truckItems.Value || !StatsManager.instance) return;

            Dictionary<Item, int> loaded = new Dictionary<Item, int>();
            foreach (Item item in __instance.purchasedItems)
                loaded[item] = loaded.GetValueOrDefault(item) + 1;

            foreach (KeyValuePair<string, int> purchase in StatsManager.instance.itemsPurchased)
            {
                if (!StatsManager.instance.itemDictionary.TryGetValue(purchase.Key, out Item item)
                    || !loaded.TryGetValue(item, out int alreadyLoaded))
                    continue;
                // When the already-loaded count meets or exceeds the target, the loop below does
                // not run.
                int target = Mathf.Min(purchase.Value, __instance.itemVolumes.Count);
                for (int extra = alreadyLoaded; extra < target; extra++)
                    __instance.purchasedItems.Add(item);
            }
        }

        /// <summary>
        /// Replaces AddEnemyValuable for the host while the setting is on. Destroyed entries are
        /// pruned, the new orb is added unless it is null or already present, and returning false
        /// skips the original. Otherwise it returns true and the original runs unchanged.
        /// </summary>
        private static bool KeepAllOrbs(EnemyDirector __instance, EnemyValuable _newValuable)
        {
            if (Instance?.IsHost != true || !Instance.unlimitedOrbs.Value) return true;
            __instance.enemyValuables.RemoveAll(orb => !orb);
            if (_newValuable && !__instance.enemyValuables.Contains(_newValuable))
                __instance.enemyValuables.Add(_newValuable);
            return false;
        }

        /// <summary>
        /// Records whether the final heal had already happened before FinalHealRPC runs, for the
        /// matching postfix.
        /// </summary>
        private static void BeforeTruckHeal(PlayerAvatar __instance, out bool __state)
        {
            __state = __instance.finalHeal;
        }

        /// <summary>
        /// The bonus applies only on the change from not healed to healed, so repeated RPCs after
        /// the heal do not stack extra HP.
        /// </summary>
        private static void AfterTruckHeal(PlayerAvatar __instance, bool __state)
        {
            if (!__state && __instance.finalHeal && Instance?.IsHost == true && Instance.extraTruckHeal.Value && __instance.playerHealth)
                __instance.playerHealth.HealOther(Instance.truckHealBonus.Value, true);
        }

        /// <summary>
        /// Records whether the player was dead before ReviveRPC runs, for the matching postfix.
        /// </summary>
        private static void BeforeRevive(PlayerAvatar __instance, out bool __state)
        {
            __state = __instance.deadSet;
        }

        /// <summary>
        /// The bonus is granted only when this RPC took the player from dead to alive, so a revive
        /// call on a living player adds nothing.
        /// </summary>
        private static void AfterRevive(PlayerAvatar __instance, bool __state)
        {
            if (__state && !__instance.deadSet && Instance?.IsHost == true && Instance.extraReviveHealth.Value && __instance.playerHealth)
                __instance.playerHealth.HealOther(Instance.reviveBonus.Value, true);
        }

        /// <summary>
        /// Each amount control appears only when its hook is installed and its toggle is on. Its
        /// bounds match the Range given when the setting was bound.
        /// </summary>
        private void DrawEconomy()
        {
            Title("Shop and truck");
            Text("Lobby-wide · The host controls shop stock, prices, truck items and bonus healing.", Amber);
            ModuleToggle("Fuller shelves on next shop entry", fullerShop, shopHook);
            if (shopHook && fullerShop.Value) Amount("Stock multiplier", "stock", stockMultiplier.Value, 2, 8, n => stockMultiplier.Value = n);
            ModuleToggle("Scale upgrade, health pack and crystal prices", discountShop, priceHook);
            if (priceHook && discountShop.Value) Amount("Price (%)", "prices", pricePercent.Value, 10, 300, n => pricePercent.Value = n);
            ModuleToggle("Remove per-item truck limits on next level", truckItems, truckHook);
            ModuleToggle("Keep enemy orbs beyond the level cap", unlimitedOrbs, unlimitedOrbHook);
            ModuleToggle("Extra truck healing", extraTruckHeal, truckHealHook);
            if (truckHealHook && extraTruckHeal.Value) Amount("Bonus HP", "truck-healing", truckHealBonus.Value, 1, 100, n => truckHealBonus.Value = n);
            ModuleToggle("Extra revive health", extraReviveHealth, reviveHealHook);
            if (reviveHealHook && extraReviveHealth.Value) Amount("Bonus HP", "revive-hp", reviveBonus.Value, 1, 100, n => reviveBonus.Value = n);
        }

        // ---------- Physical final-extraction confirmation ----------
        private bool ClownAvailableAt(ExtractionPoint point)
        {
            // The clown counts as available only while its body stays within MaxClownDrift
            // (0.65 units) of the anchor. The room check rejects a clown left
            // over from an earlier room, and PhotonView.Find rejects a view that is no longer
            // registered.
            ExtractionClown clown = extractionClown;
            // Unity's overloaded bool test fails for destroyed objects, so a despawned object,
            // view, body, nose or rigidbody makes the clown count as unavailable.
            return clown != null
                && ReferenceEquals(clown.Room, room)
                && clown.Point == point
                && clown.Object
                && clown.View
                && clown.View.IsMine
                && clown.View.ViewID > 0
                && PhotonView.Find(clown.View.ViewID) == clown.View
                && clown.Body
                && !clown.Body.dead
                && clown.Nose
                && clown.Rigidbody
                && (clown.Rigidbody.position - clown.Anchor).sqrMagnitude <= MaxClownDrift * MaxClownDrift;
        }

        /// <summary>
        /// Decides whether a confirmation clown should exist for the current extraction, removes
        /// one that no longer fits, and spawns a new one once the failure retry time has passed.
        /// </summary>
        private void TickExtractionClown()
        {
            ExtractionPoint point = Ready && RoundDirector.instance ? RoundDirector.instance.extractionPointCurrent : null;
            // The clown is wanted only for a non-shop, unlocked extraction that is Active and not
            // in the middle of changing state.
            bool confirmationNeeded = confirmSupported
                && confirmExtraction.Value
                && point
                && !point.isShop
                && !point.isLocked
                && point.StateIs(ExtractionPoint.State.Active)
                && !point.settingState
                && point.stateSetTo == ExtractionPoint.State.None;
            if (!confirmationNeeded)
            {
                RemoveExtractionClown();
                // Placement memory and the retry timer are cleared only when the feature is off or
                // no extraction is active. A temporarily locked or transitioning point keeps its
                // cooldown.
                if (!confirmExtraction.Value || !point || !point.StateIs(ExtractionPoint.State.Active))
                    ClearClownPlacement();
                return;
            }

            if (clownPlacementAt != point)
            {
                // A newly reached extraction is retried immediately even if the
                // previous failure cooldown has not elapsed.
                ClearClownPlacement();
                clownPlacementAt = point;
            }

            if (extractionClown != null)
            {
                if (ClownAvailableAt(point))
                    return;
                // Only losing the clown of the current point counts as a failure. A clown left
                // over from another point is removed silently, and creation proceeds under the
                // existing retry time.
                bool removedCurrent = extractionClown.Point == point;
                RemoveExtractionClown();
                if (removedCurrent)
                {
                    ClownUnavailable(point, "The extraction clown is no longer available.");
                    return;
                }
            }

            // clownRetryAt is set 4 seconds ahead by ClownUnavailable and reset to 0 by
            // ClearClownPlacement.
            if (Time.unscaledTime < clownRetryAt)
                return;

            CreateExtractionClown(point);
        }

        /// <summary>
        /// Loads and checks the clown prefab once, finds clear floor beside the extraction, spawns
        /// a room object, and verifies its components. It then records the clown, freezes it in
        /// place, disables its timer and damage, and zeroes its value on every client.
        /// </summary>
        private void CreateExtractionClown(ExtractionPoint point)
        {
            GameObject instance = null;
            try
            {
                // The prefab and its measured bounds are cached across calls; a failed check
                // resets the prefab to null, so the next attempt loads it again.
                if (!clownPrefab)
                {
                    clownPrefab = Resources.Load<GameObject>(ExtractionClownResource);
                    if (!clownPrefab
                        || !clownPrefab.GetComponent<ClownTrap>()
                        || !clownPrefab.GetComponent<PhysGrabObjectGrabArea>()
                        || !clownPrefab.GetComponent<PhotonView>()
                        || !TryGetClownBounds(clownPrefab, out clownBounds))
                    {
                        clownPrefab = null;
                        ClownUnavailable(point, "Could not load the base-game extraction clown.");
                        return;
                    }
                }

                // Vanilla succeeds by itself when no clown can be prepared.
                // If no safe local space can be measured, do not block that path.
                if (!TryPlaceClown(point, out Vector3 position, out Quaternion rotation))
                {
                    ClownUnavailable(point, "No clear floor space beside this extraction yet.");
                    return;
                }

                // The three size values plus the marker form the instantiation data that
                // SetConfirmClownContacts checks (length 4, marker at index 3) to recognise this
                // clown on every client.
                instance = PhotonNetwork.InstantiateRoomObject(
                    ExtractionClownResource,
                    position,
                    rotation,
                    0,
                    new object[] { ConfirmClownSize, ConfirmClownSize, ConfirmClownSize, ConfirmClownMarker });

                if (!instance
                    || !instance.TryGetComponent(out PhotonView clownView)
                    || !clownView.IsMine
                    || !instance.TryGetComponent(out ClownTrap clownTrap)
                    || !instance.TryGetComponent(out ValuableObject valuable)
                    || !instance.TryGetComponent(out PhysGrabObject body)
                    || !instance.TryGetComponent(out Rigidbody rb)
                    || !instance.TryGetComponent(out PhysGrabObjectGrabArea nose)
                    || !instance.TryGetComponent(out PhysGrabObjectImpactDetector impact))
                {
                    throw new InvalidOperationException("The clown did not spawn with the required base-game components.");
                }

                // The clown is recorded before it is adjusted, so if any later step throws, the
                // catch block removes it through RemoveExtractionClown.
                extractionClown = new ExtractionClown
                {
                    Point = point,
                    Room = room,
                    Object = instance,
                    View = clownView,
                    Trap = clownTrap,
                    Body = body,
                    Rigidbody = rb,
                    Nose = nose,
                    Anchor = position,
                    AnchorRotation = rotation
                };

                clownTrap.triggerOnTimer = false;
                rb.constraints = RigidbodyConstraints.FreezeAll;
                // A mask of -1 makes the rigidbody exclude every layer from contacts, and
                // MaintainExtractionClownPose snaps it to the anchor straight away.
                rb.excludeLayers = -1;
                MaintainExtractionClownPose();
                impact.destroyDisable = true;
                impact.canHurtLogic = false;
                valuable.dollarValueOriginal = 0;
                valuable.dollarValueCurrent = 0;
                valuable.dollarValueSet = true;
                // The value is set locally above and sent OthersBuffered, so players who join
                // later also receive the zero value.
                clownView.RPC("DollarValueSetRPC", RpcTarget.OthersBuffered, 0f);
                // Clearing the failure marker means a later failure at this same point is reported
                // again.
                clownFailedAt = null;
                Report("Extraction clown ready. Grab its nose to confirm.");
            }
            catch (Exception ex)
            {
                // A successful room object whose component validation later
                // failed is still network-owned by the local host. Remove and
                // unregister it rather than leaving a physical trap behind.
                if (extractionClown != null)
                    RemoveExtractionClown();
                else if (instance && IsHost)
                    PhotonNetwork.Destroy(instance);
                ClownUnavailable(point, "Could not create the extraction clown.");
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Builds a bounding box in the prefab's own local space from every MeshRenderer, inactive
        /// ones included, skipping renderers whose bounds are nearly empty. The box is accepted
        /// only if it is taller than 0.1 and its squared size is under 30: 3×3×3 gives 27 and
        /// passes, while 4×3×3 gives 34 and fails.
        /// </summary>
        private static bool TryGetClownBounds(GameObject prefab, out Bounds bounds)
        {
            bounds = new Bounds();
            bool initialized = false;
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                Bounds local = renderer.localBounds;
                if (local.size.sqrMagnitude < .0001f) continue;
                // This matrix maps the renderer's local space to world space and then into the
                // prefab's local space, so the prefab's own position, rotation and scale drop out.
                Matrix4x4 toPrefab = prefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                // Accumulate all eight transformed corners.
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of corner choose max over min for x, y and z. For example,
                    // corner 5 (binary 101) is max x, min y, max z.
                    Vector3 localPoint = new Vector3(
                        (corner & 1) == 0 ? local.min.x : local.max.x,
                        (corner & 2) == 0 ? local.min.y : local.max.y,
                        (corner & 4) == 0 ? local.min.z : local.max.z);
                    Vector3 point = toPrefab.MultiplyPoint3x4(localPoint);
                    if (!initialized)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        initialized = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return initialized && bounds.size.y > .1f && bounds.size.sqrMagnitude < 30f;
        }

        /// <summary>
        /// Starts from a fixed offset beside the extraction, measured in the frame of its "Scale"
        /// child or the point itself, with the clown facing the point's flattened forward.
        /// Candidates are tried in the order of ClownFloorOffsets, and the first spot that has
        /// floor under its centre and all four footprint corners, a level surface and an empty box
        /// above is used.
        /// </summary>
        private bool TryPlaceClown(ExtractionPoint point, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            Transform scale = point.transform.Find("Scale");
            Transform basis = scale ? scale : point.transform;

            Vector3 pedestal = basis.position + basis.rotation * new Vector3(1.9917f, 0f, 1.12559f);
            Vector3 forward = Vector3.ProjectOnPlane(basis.forward, Vector3.up);
            // A basis whose forward points almost straight up or down has no usable horizontal
            // facing, so placement fails.
            if (forward.sqrMagnitude < .001f) return false;
            rotation = Quaternion.LookRotation(forward);

            // sampleX and sampleZ are the scaled half-widths along the rotated axes, so the sample
            // point plus or minus each gives the four footprint corners.
            Vector3 sampleX = rotation * Vector3.right * clownBounds.extents.x * ConfirmClownSize;
            Vector3 sampleZ = rotation * Vector3.forward * clownBounds.extents.z * ConfirmClownSize;
            Vector3 localCenter = rotation * clownBounds.center * ConfirmClownSize;
            Vector3 halfExtents = clownBounds.extents * ConfirmClownSize;
            foreach (Vector2 offset in ClownFloorOffsets)
            {
                Vector3 sample = pedestal + rotation * new Vector3(offset.x, 0f, offset.y);
                if (!StationFloor(sample, point, out float centerFloor))
                    continue;
                float maxFloor = centerFloor;
                float minimumFloor = centerFloor;
                bool supported = true;
                for (int corner = 0; corner < 4; corner++)
                {
                    // Corner 0 is −X−Z, 1 is +X−Z, 2 is −X+Z and 3 is +X+Z.
                    Vector3 edge = ((corner & 1) == 0 ? -sampleX : sampleX) + ((corner & 2) == 0 ? -sampleZ : sampleZ);
                    if (!StationFloor(sample + edge, point, out float floor))
                    {
                        supported = false;
                        break;
                    }
                    minimumFloor = Mathf.Min(minimumFloor, floor);
                    maxFloor = Mathf.Max(maxFloor, floor);
                }

                // Floors at 0.00, 0.05 and 0.10 give a spread of 0.10 and pass; a spread of 0.15
                // is rejected as uneven.
                if (!supported || maxFloor - minimumFloor > 0.12f)
                    continue;
                Vector3 boxCenter = new Vector3(sample.x, maxFloor + halfExtents.y + .025f, sample.z);
                // A mask of -5 sets every bit except bit 2, Unity's built-in Ignore Raycast layer.
                // The box sits 0.025 above the highest floor, so the floor itself does not count
                // as an overlap.
                if (Physics.CheckBox(boxCenter, halfExtents, rotation, -5, QueryTriggerInteraction.Ignore))
                    continue;

                // Keep the bounding box's lowest part on the measured floor.
                // Its centre may also be offset by a rotated mesh.
                position = new Vector3(
                    sample.x - localCenter.x,
                    maxFloor - clownBounds.min.y * ConfirmClownSize,
                    sample.z - localCenter.z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Casts down 1.65 from ConfirmClownSize above the sample and keeps the highest hit on a
        /// near-horizontal surface (normal y of at least 0.9). Hits on rigidbodies, grabbable
        /// objects and the extraction's own ramp, platform and tube are ignored, and it returns
        /// false when no hit qualifies.
        /// </summary>
        private static bool StationFloor(Vector3 sample, ExtractionPoint point, out float y)
        {
            y = float.NegativeInfinity;
            RaycastHit[] hits = Physics.RaycastAll(sample + Vector3.up * ConfirmClownSize, Vector3.down, 1.65f, -5, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (hit.normal.y < .9f || hit.rigidbody || hit.collider.GetComponentInParent<PhysGrabObject>()) continue;
                if (point.ramp && hit.transform.IsChildOf(point.ramp)) continue;
                if (point.platform && hit.transform.IsChildOf(point.platform)) continue;
                if (point.extractionTube && hit.transform.IsChildOf(point.extractionTube)) continue;
                y = Mathf.Max(y, hit.point.y);
            }
            return !float.IsNegativeInfinity(y);
        }

        // Reassert the anchor even if something pushes the grabbable body.
        private void FixedUpdate()
        {
            MaintainExtractionClownPose();
        }

        /// <summary>
        /// Only the host adjusts the clown, and only while it still owns the view. Position is
        /// rewritten when the body has drifted more than 0.001 units, and rotation when it is off
        /// by more than 0.1 degrees.
        /// </summary>
        private void MaintainExtractionClownPose()
        {
            ExtractionClown clown = extractionClown;
            if (clown == null || !IsHost || !ReferenceEquals(clown.Room, room)
                || !clown.View || !clown.View.IsMine || !clown.Body || clown.Body.dead || !clown.Rigidbody)
                return;
            // The kinematic override lasts at least 0.25 s, or three physics steps if that is
            // longer. With a 0.02 step that is 0.06, so 0.25 is used, and renewing it each step
            // keeps it from lapsing.
            clown.Body.OverrideKinematic(Mathf.Max(.25f, 3f * Time.fixedDeltaTime));
            Rigidbody rb = clown.Rigidbody;
            if ((rb.position - clown.Anchor).sqrMagnitude > .000001f) rb.position = clown.Anchor;
            if (Quaternion.Angle(rb.rotation, clown.AnchorRotation) > .1f) rb.rotation = clown.AnchorRotation;
        }

        /// <summary>
        /// Runs for every ClownTrap on every client. It recognises the confirmation clown by its
        /// room view and instantiation marker, so remote copies also stop colliding, not just the
        /// host's.
        /// </summary>
        private static void SetConfirmClownContacts(ClownTrap __instance)
        {
            PhotonView photonView = __instance.GetComponent<PhotonView>();
            if (!photonView || !photonView.IsRoomView)
                return;
            object[] data = photonView.InstantiationData;
            if (data == null || data.Length != 4 || !Equals(data[3], ConfirmClownMarker)
                || !__instance.TryGetComponent(out Rigidbody rb))
                return;
            rb.excludeLayers = -1; // every physics layer
        }

        /// <summary>
        /// The match is by reference to the recorded trap, and only CreateExtractionClown records
        /// one, so on any other client this is always false.
        /// </summary>
        private static bool IsExtractionClown(Trap trap)
        {
            return Instance?.extractionClown != null && Instance.extractionClown.Trap == trap;
        }

        /// <summary>
        /// Returning false skips the base trap start for the confirmation clown; every other trap
        /// runs normally.
        /// </summary>
        private static bool AllowClownTrapStart(Trap __instance)
        {
            return !IsExtractionClown(__instance);
        }

        /// <summary>
        /// Returning false skips the base explosion for the confirmation clown only.
        /// </summary>
        private static bool AllowClownExplosion(ClownTrap __instance)
        {
            return !IsExtractionClown(__instance);
        }

        /// <summary>
        /// Takes over the nose grab for the confirmation clown and always returns false, so the
        /// base nose logic never runs for it. A press counts only when the feature is on, the clown
        /// is intact and off cooldown, and the latest grabber is a current, active, living, enabled
        /// player within GrabDistanceMeters of the anchor.
        /// </summary>
        private static bool HandleClownNose(ClownTrap __instance)
        {
            if (!IsExtractionClown(__instance))
                return true;
            HostMenu host = Instance;
            ExtractionClown clown = host.extractionClown;
            if (!host.Ready || !host.confirmExtraction.Value || !host.ClownAvailableAt(clown.Point)
                || Time.unscaledTime < clown.NextPress)
                return false;

            PlayerAvatar presser = clown.Nose.GetLatestGrabber();
            Player player = presser && presser.photonView ? presser.photonView.Owner : null;
            // Comparing against room.GetPlayer rejects a Player object that is no longer the
            // room's entry for that actor number.
            if (player == null || player.IsInactive || host.room.GetPlayer(player.ActorNumber, false) != player
                || presser.deadSet || presser.isDisabled
                || (presser.transform.position - clown.Anchor).sqrMagnitude > GrabDistanceMeters * GrabDistanceMeters)
                return false;

            // The cooldown starts before the quota check, so both a confirmation and a "quota not
            // met" report are throttled.
            clown.NextPress = Time.unscaledTime + NosePressCooldown;
            if (host.PointConfirmState(clown.Point) == ConfirmState.Ready)
            {
                host.FinishExtraction(false);
                // History is written only if FinishExtraction actually started a state change or
                // moved the point out of Active.
                if (clown.Point.settingState || !clown.Point.StateIs(ExtractionPoint.State.Active))
                    host.AddHistory(Clean(player.NickName) + " confirmed the extraction with the clown.", false);
            }
            else
            {
                host.Report("Extraction quota has not been met.");
            }
            return false;
        }

        /// <summary>
        /// Every failure pushes the next attempt 4 seconds out, but the message is shown only once
        /// per extraction until clownFailedAt is cleared.
        /// </summary>
        private void ClownUnavailable(ExtractionPoint point, string message)
        {
            clownRetryAt = Time.unscaledTime + 4f;
            if (clownFailedAt == point) return;
            clownFailedAt = point;
            Report(message + " Will retry while this extraction is active. Automatic extraction is available.");
        }

        /// <summary>
        /// The network object is destroyed only when this client is master, owns the view, and the
        /// view is still registered in the same room; its colliders are disabled first. The local
        /// reference is dropped in every case.
        /// </summary>
        private void RemoveExtractionClown()
        {
            ExtractionClown clown = extractionClown;
            if (clown == null) return;
            if (clown.Object
                && clown.View
                && clown.View.IsMine
                && PhotonNetwork.InRoom
                && PhotonNetwork.IsMasterClient
                && ReferenceEquals(clown.Room, PhotonNetwork.CurrentRoom)
                && PhotonView.Find(clown.View.ViewID) == clown.View)
            {
                foreach (Collider collider in clown.Object.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                PhotonNetwork.Destroy(clown.Object);
            }
            extractionClown = null;
        }

        private void ResetExtractionClown()
        {
            RemoveExtractionClown();
            ClearClownPlacement();
        }

        /// <summary>
        /// A retry time of 0 lets the next tick try to create a clown immediately.
        /// </summary>
        private void ClearClownPlacement()
        {
            clownFailedAt = clownPlacementAt = null;
            clownRetryAt = 0f;
        }

        /// <summary>
        /// Runs as a patch on ExtractionPoint. When the point should show nothing, the button is
        /// restored only if the saved styling belongs to this point; otherwise it is styled for the
        /// current state.
        /// </summary>
        private static void UpdatePhysicalConfirmButton(ExtractionPoint __instance)
        {
            HostMenu host = Instance;
            if (host == null || !host.confirmSupported)
                return;

            ConfirmState state = host.PointConfirmState(__instance);
            if (state == ConfirmState.Hidden)
            {
                if (host.confirmButton?.Point == __instance)
                    host.RestoreExtractionButton();
                return;
            }

            host.ApplyExtractionButton(__instance, state);
        }

        /// <summary>
        /// Returns Hidden for a stale room, a changed master, an unready level, or a point that is
        /// not a usable active extraction. A non-host shows the state last received for this view
        /// ID until it expires. The host shows Automatic when the feature is off or the clown is
        /// unavailable, WaitingForQuota until the haul goal is fetched and reached, and Ready after
        /// that.
        /// </summary>
        private ConfirmState PointConfirmState(ExtractionPoint point)
        {
            if (!available || room == null || !ReferenceEquals(room, PhotonNetwork.CurrentRoom) || masterActor != room.MasterClientId
                || !level || !level.Generated || level != LevelGenerator.Instance
                || !point || point.isShop || !point.StateIs(ExtractionPoint.State.Active) || point.settingState
                || point.stateSetTo != ExtractionPoint.State.None || point.isLocked
                || !point.photonView || !point.button || !point.buttonLight || !point.buttonGrabObject
                || !point.buttonOriginalMaterial)
                return ConfirmState.Hidden;

            if (!IsHost)
            {
                return point.photonView.ViewID == remoteExtractionPoint && Time.unscaledTime < remoteExtractionUntil
                    ? remoteExtractionState
                    : ConfirmState.Hidden;
            }

            if (!Ready || !RoundDirector.instance || RoundDirector.instance.extractionPointCurrent != point)
                return ConfirmState.Hidden;
            if (!confirmExtraction.Value || !ClownAvailableAt(point))
                return ConfirmState.Automatic;
            // With a haul goal of 5000, a haul of 4999 waits and a haul of 5000 is Ready.
            if (!point.haulGoalFetched || point.haulCurrent < point.haulGoal)
                return ConfirmState.WaitingForQuota;
            return ConfirmState.Ready;
        }

        /// <summary>
        /// On the first call for a point, it restores any other point's button and then saves this
        /// button's material, enabled flags, colour and hover text for RestoreExtractionButton.
        /// Each call then writes only the properties that differ from the wanted values.
        /// </summary>
        private void ApplyExtractionButton(ExtractionPoint point, ConfirmState mode)
        {
            if (confirmButton == null || confirmButton.Point != point)
            {
                RestoreExtractionButton();
                confirmButton = new ExtractionButtonState
                {
                    Point = point,
                    Grab = point.buttonGrabObject,
                    Renderer = point.button,
                    Light = point.buttonLight,
                    PreviousMaterial = point.button.sharedMaterial,
                    PreviousGrabEnabled = point.buttonGrabObject.enabled,
                    PreviousLightEnabled = point.buttonLight.enabled,
                    PreviousColor = point.buttonLight.color,
                    PreviousHover = point.buttonGrabObject.hoverText
                };
            }

            ExtractionButtonState state = confirmButton;
            // Ready gives grab on, green light, original material and "Confirm extraction".
            // WaitingForQuota gives grab off, red light and the deny material, or the off material
            // if there is none. Automatic gives grab and light off with the off material.
            state.OurGrabEnabled = mode == ConfirmState.Ready;
            state.OurLightEnabled = mode != ConfirmState.Automatic;
            state.OurMaterial = mode == ConfirmState.WaitingForQuota
                ? (point.buttonDenyMaterial ? point.buttonDenyMaterial : point.buttonOff)
                : mode == ConfirmState.Ready ? point.buttonOriginalMaterial : point.buttonOff;
            state.OurColor = mode == ConfirmState.Ready
                ? new Color(.2f, 1f, .35f)
                : new Color(1f, .18f, .12f);
            state.OurHover = mode == ConfirmState.Ready
                ? "Confirm extraction"
                : mode == ConfirmState.WaitingForQuota ? "Extraction quota not met" : "Automatic extraction";

            // If the chosen material is missing, the renderer keeps whatever material it already
            // has.
            if (state.OurMaterial && state.Renderer.sharedMaterial != state.OurMaterial)
                state.Renderer.sharedMaterial = state.OurMaterial;
            if (state.Light.color != state.OurColor)
                state.Light.color = state.OurColor;
            if (state.Light.enabled != state.OurLightEnabled)
                state.Light.enabled = state.OurLightEnabled;
            if (state.Grab.enabled != state.OurGrabEnabled)
                state.Grab.enabled = state.OurGrabEnabled;
            if (state.Grab.hoverText != state.OurHover)
                state.Grab.hoverText = state.OurHover;
        }
    }
}
