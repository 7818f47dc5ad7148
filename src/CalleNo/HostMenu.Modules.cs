/*
 * Adds optional modules to the host menu plugin: extraction confirmation sync, extra inventory
 * slots, integrated graphics settings and several gameplay tweaks. Each Register method first
 * calls ModuleFree so a separately loaded mod with the same feature takes precedence, then applies
 * Harmony patches and sets a supported flag. The Tick and Draw methods test that flag before
 * touching the module. Static patch methods reach the plugin through Instance and leave the game's
 * behaviour unchanged when it is missing or the option is off. The host sends extraction state to
 * guests running the same mod, and guests keep it only for a limited lease.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using ExtraInventorySlots;
using ExtraInventorySlots.Configuration;
using ExtraInventorySlots.Ownership;
using ExtraInventorySlots.Slots;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOFidelity;
using REPOFidelity.Patches;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Player = Photon.Realtime.Player;
using Vector3 = UnityEngine.Vector3;

namespace CalleNo
{
    public sealed partial class HostMenu : BaseUnityPlugin
    {
        /// <summary>
        /// Finishes the extraction only when this plugin is Ready as host, the grabbed object is
        /// the current confirm button, and that button's point reports ConfirmState.Ready; any
        /// other grab returns without effect.
        /// </summary>
        private static void ConfirmFromGrab(StaticGrabObject __instance, int playerPhotonID, PhotonMessageInfo _info)
        {
            HostMenu self = Instance;
            ExtractionButtonState button;
            if (self == null || !self.Ready || (button = self.confirmButton) == null ||
                button.Grab != __instance || self.PointConfirmState(button.Point) != ConfirmState.Ready) return;
            PhotonView view = PhotonView.Find(playerPhotonID);
            Player sender = _info.Sender;
            // The view must belong to the sender, who must still be active in the room, run the
            // same mod, actually be among the button's grabbers and have a live, enabled avatar; a
            // message naming someone else's view ID therefore does nothing.
            if (!view || sender == null || sender.IsInactive || view.Owner != sender ||
                self.room.GetPlayer(sender.ActorNumber) != sender || !HostMenu.SameMod(sender) ||
                !view.TryGetComponent(out PhysGrabber grabber) || !button.Grab.playerGrabbing.Contains(grabber) ||
                !grabber.playerAvatar || grabber.playerAvatar.deadSet || grabber.playerAvatar.isDisabled) return;
            Vector3 point = button.Renderer.transform.position;
            // Squared distances avoid a square root; if GrabDistanceMeters were 3, the avatar
            // would have to be within 9 squared metres of the button renderer.
            if ((grabber.playerAvatar.transform.position - point).sqrMagnitude > GrabDistanceMeters * GrabDistanceMeters) return;
            self.FinishExtraction(false);
            self.AddHistory(HostMenu.Clean(sender.NickName) + " confirmed the extraction.", false);
        }
        /// <summary>
        /// Host-side broadcast of the current point's confirm state to guests, called repeatedly;
        /// it sends only on change or as a periodic refresh.
        /// </summary>
        private void SyncExtractionState()
        {
            if (!IsHost || !confirmSupported) return;
            ExtractionPoint point = RoundDirector.instance ? RoundDirector.instance.extractionPointCurrent : null;
            ConfirmState state = PointConfirmState(point);
            // Idle is always sent with point 0, and every other state with the point's view ID,
            // matching the pairing ReceiveExtractionState enforces.
            int pointId = state == ConfirmState.Idle ? 0 : point.photonView.ViewID;
            float now = Time.unscaledTime;
            // Unchanged Idle is never resent, while an unchanged non-idle state is resent every
            // 1.5 seconds so guests' leases keep renewing.
            if (sentExtractionPoint == pointId && sentExtractionState == state &&
                (state == ConfirmState.Idle || now < nextExtractionSync)) return;
            // Only other active players running the same mod are targeted, so clients without this
            // mod never receive the custom event.
            int[] targets = room.Players.Values.Where(p => p != null && !p.IsLocal &&
                !p.IsInactive && SameMod(p)).Select(p => p.ActorNumber).ToArray();
            if (targets.Length > 0) PhotonNetwork.RaiseEvent(ExtractionStateEvent,
                new object[] { Id, pointId, (int)state }, new RaiseEventOptions { TargetActors = targets },
                SendOptions.SendReliable);
            // The sent values and the next resend time are recorded even when there were no
            // targets.
            sentExtractionPoint = pointId; sentExtractionState = state; nextExtractionSync = now + 1.5f;
        }

        /// <summary>
        /// Guest-side handler; it accepts the event only from the recorded master actor who is
        /// still master and runs the same mod.
        /// </summary>
        private void ReceiveExtractionState(EventData data)
        {
            // The payload must be exactly {Id, pointId, state} with state 0 to 3; state 0 must
            // come with point 0 and any other state with a positive point, so {Id, 0, 0} is
            // accepted while {Id, 5, 0} and {Id, 0, 2} are dropped.
            if (data.Code != ExtractionStateEvent || room == null || room != PhotonNetwork.CurrentRoom || IsHost ||
                data.Sender != masterActor || room.MasterClientId != masterActor ||
                room.GetPlayer(masterActor) is not Player master || !SameMod(master) ||
                data.CustomData is not object[] values || values.Length != 3 || !Equals(values[0], Id) ||
                values[1] is not int pointId || values[2] is not int rawState ||
                rawState < 0 || rawState > 3 || (rawState == 0 ? pointId != 0 : pointId <= 0)) return;
            remoteExtractionPoint = pointId;
            remoteExtractionState = (ConfirmState)rawState;
            // The received state is stamped with an expiry, so it lapses if the host's periodic
            // resends stop arriving.
            remoteExtractionUntil = Time.unscaledTime + StateLeaseSeconds;
        }

        private void ResetExtractionState()
        {
            // The button is restored before the fields are zeroed; clearing sentExtractionPoint
            // and sentExtractionState makes the next host sync send fresh state.
            RestoreExtractionButton();
            remoteExtractionPoint = sentExtractionPoint = 0;
            remoteExtractionState = sentExtractionState = ConfirmState.Idle;
            nextExtractionSync = remoteExtractionUntil = 0f;
        }

        /// <summary>
        /// Undoes the confirm-button styling; confirmButton is cleared first so the button is no
        /// longer treated as active even if restoration stops partway.
        /// </summary>
        private void RestoreExtractionButton()
        {
            ExtractionButtonState button = confirmButton;
            if (button == null) return;
            confirmButton = null;
            // Each property goes back only while it still holds the value this code set, so later
            // changes by the game or other code are left alone; the grab's enabled flag is only
            // touched while its hover text is still ours.
            if (button.Grab && button.Grab.hoverText == button.OurHover)
            {
                button.Grab.hoverText = button.PreviousHover;
                if (button.Grab.enabled == button.OurGrabEnabled) button.Grab.enabled = button.PreviousGrabEnabled;
            }
            if (button.Renderer && button.Renderer.sharedMaterial == button.OurMaterial)
                button.Renderer.sharedMaterial = button.PreviousMaterial;
            if (button.Light)
            {
                if (button.Light.color == button.OurColor) button.Light.color = button.PreviousColor;
                if (button.Light.enabled == button.OurLightEnabled) button.Light.enabled = button.PreviousLightEnabled;
            }
        }

        private void RegisterExtraSlots()
        {
            // Settings are bound even when the module turns out to be unavailable, so the config
            // entries always exist.
            SlotSettings.Bind(Config);
            if (!ModuleFree("extraslots", "extrainventoryslots")) return;
            try
            {
                patches.CreateClassProcessor(typeof(ExtraInventorySlots.Patches.InventoryPatches)).Patch();
                patches.CreateClassProcessor(typeof(ExtraInventorySlots.Patches.InventorySpotPatches)).Patch();
                patches.CreateClassProcessor(typeof(ExtraInventorySlots.Patches.InventoryUiPatches)).Patch();
                patches.CreateClassProcessor(typeof(ExtraInventorySlots.Patches.ItemEquippablePatches)).Patch();
                patches.CreateClassProcessor(typeof(ExtraInventorySlots.Patches.PunManagerPatches)).Patch();
                patches.CreateClassProcessor(typeof(ExtraInventorySlots.Patches.StatsManagerPatches)).Patch();
                // The flag is set only after all six class processors patch without throwing.
                extraSlotsSupported = true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Extra inventory slots could not be enabled: " + exception);
            }
        }

        private void DrawExtraSlotsSettings()
        {
            Title("Inventory");
            Text("On this PC · Slot count, slot keys and swapping apply to your inventory.", Amber);
            if (!extraSlotsSupported)
            {
                Text("Five inventory slots unavailable because an overlapping slot mod is loaded.", Muted);
                return;
            }
            // Slot count is offered in the range 3 to 10, and changes go through
            // ChangeInventorySlots rather than being written directly.
            Amount("Inventory slots", "inventory-slots", SlotSettings.SlotCount.Value, 3, 10,
                ChangeInventorySlots);
            // Counts non-null spots in the live inventory, or shows 0 before an inventory exists.
            int local = Inventory.instance
                ? Inventory.instance.GetAllSpots().Count(spot => spot)
                : 0;
            Text($"Local slots ready: {local}. Extra slots require a compatible mod on each player's PC.", Muted);
            if (IsHost && SlotSettings.LimitClientsToHostSlots.Value)
                Text($"Host limit: up to {SlotSettings.EffectiveSlotCount} slots per player. Guests with the base game keep their three slots.", Muted);
            Text("Empty the slots you want to remove before reducing the count.", Muted);
            // Toggle reports a click, so the setting is inverted rather than assigned.
            if (Toggle("Numpad keys for extra slots", SlotSettings.NumpadKeys.Value))
                SlotSettings.NumpadKeys.Value = !SlotSettings.NumpadKeys.Value;
            if (Toggle("Swap with an item in a full slot", SlotSettings.SwapWithItemInFullSlot.Value))
                SlotSettings.SwapWithItemInFullSlot.Value = !SlotSettings.SwapWithItemInFullSlot.Value;
            DrawNoSwapSettings();
        }

        /// <summary>
        /// Only a reduction is checked; raising the count is always stored. The comparison uses
        /// EffectiveSlotCount, the count currently in force.
        /// </summary>
        private void ChangeInventorySlots(int count)
        {
            int old = SlotSettings.EffectiveSlotCount;
            if (count < old)
            {
                Inventory inventory = Inventory.instance;
                // Example: going from 6 to 4 slots is refused if spot index 4 or 5 (slots 5 or 6)
                // holds an item or is occupied.
                if (inventory && inventory.GetAllSpots().Any(spot => spot && spot.inventorySpotIndex >= count &&
                    (spot.CurrentItem || spot.IsOccupied())))
                {
                    Report("Empty the higher numbered slots first. Your inventory has not changed.");
                    return;
                }
                // With the host limit on, saved team-item dictionaries for the removed indices are
                // also checked; any stored value other than -1 counts as a saved item and blocks
                // the change.
                if (IsHost && SlotSettings.LimitClientsToHostSlots.Value && StatsManager.instance)
                {
                    for (int index = count; index < old; index++)
                    {
                        string key = ExtraSlotStatsRegistry.SpotDictionary(index);
                        if (StatsManager.instance.dictionaryOfDictionaries.TryGetValue(key, out Dictionary<string, int> stored) &&
                            stored.Values.Any(item => item != -1))
                        {
                            Report($"Slot {index + 1} still has a saved team item. Empty it before reducing the host limit.");
                            return;
                        }
                    }
                }
            }
            SlotSettings.SlotCount.Value = count;
            // The UI is rebuilt only outside the arena and only when its spot count (inactive
            // spots included) differs from the new count.
            if (InventoryUI.instance && !SemiFunc.RunIsArena() &&
                InventoryUI.instance.GetComponentsInChildren<InventorySpot>(true).Length != count)
                SlotLayoutBuilder.Rebuild(InventoryUI.instance, true);
        }

        private void RegisterFidelity()
        {
            if (!ModuleFree("repofidelity", "repo_hd")) return;
            try
            {
                // Initialises the graphics settings against this plugin's config before any
                // graphics patch is applied.
                REPOFidelity.Bootstrap.InitSettings(Config, false);
                // Collects every type in the REPOFidelity.Patches namespaces that carries a
                // HarmonyPatch attribute, so new patch classes there are picked up without listing
                // them.
                IEnumerable<Type> patchTypes = typeof(REPOFidelity.Settings).Assembly.GetTypes()
                    .Where(type => (type.Namespace?.StartsWith("REPOFidelity.Patches", StringComparison.Ordinal) ?? false) &&
                        type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
                foreach (Type patch in patchTypes)
                {
                    // Patches are applied one class at a time; a failing class is logged as a
                    // warning and skipped without disabling the rest.
                    try { fidelityPatches.CreateClassProcessor(patch).Patch(); }
                    catch (Exception exception) { Logger.LogWarning($"Graphics patch {patch.Name} unavailable: {exception.Message}"); }
                }
                // Support is flagged even if some patch classes failed, but not if InitSettings or
                // type enumeration threw.
                fidelitySupported = true;
                REPOFidelity.Bootstrap.LogBanner(false);
            }
            catch (Exception exception) { Logger.LogError("Bravezo graphics could not initialize: " + exception); }
        }

        /// <summary>
        /// Per-frame graphics work, skipped entirely when the graphics module could not initialise.
        /// </summary>
        private void TickFidelity()
        {
            if (!fidelitySupported) return;
            REPOFidelity.Settings.UpdateCpuGate();
            SceneOptimizer.TickDeferredApply();
            UltrawideResolutionWatcher.Tick(); UltrawideCompareResolution.TickEnforcement(); GameCameraAspectGuard.Tick();
            OverlayCameraWiden.Tick(); UltrawideMenuTweaks.Tick(); REPOFidelity.Upscalers.NeuralPass.Tick();
            Overlay.UpdateLines();
        }

        private void DrawFidelityOverlay()
        {
            if (fidelitySupported) Overlay.Draw();
        }

        private void DrawFidelitySettings()
        {
            Title("Graphics and performance");
            Text("On this PC · Presets, upscaling and field of view change your own game's rendering.", Amber);
            if (!fidelitySupported)
            {
                Text("Integrated graphics are unavailable while REPOFidelity or REPO HD is loaded separately.", Muted);
                return;
            }
            Text("Current preset: " + REPOFidelity.Settings.Preset, Amber);
            if (Button(OptimizerBenchmark.Running ? "Stop auto-tune" : "Auto-tune this PC", 170f))
            {
                if (OptimizerBenchmark.Running) OptimizerBenchmark.Abort();
                else OptimizerBenchmark.Launch();
            }
            if (!string.IsNullOrWhiteSpace(OptimizerBenchmark.Status)) Text(OptimizerBenchmark.Status, Muted);
            GUILayout.BeginHorizontal();
            foreach (QualityPreset preset in new[] { QualityPreset.Auto, QualityPreset.Low, QualityPreset.Medium,
                QualityPreset.High, QualityPreset.Ultra })
                if (Button(preset.ToString())) REPOFidelity.Settings.Preset = preset;
            GUILayout.EndHorizontal();
            Text("Upscaler: " + REPOFidelity.Settings.UpscaleModeSetting + "   ·   AA: " + REPOFidelity.Settings.AntiAliasingMode, Amber);
            GUILayout.BeginHorizontal();
            // FSR_Temporal is shown with the shorter label FSR; the other modes use their enum
            // names.
            foreach (UpscaleMode mode in new[] { UpscaleMode.Auto, UpscaleMode.DLSS, UpscaleMode.FSR_Temporal, UpscaleMode.Off })
                if (Button(mode == UpscaleMode.FSR_Temporal ? "FSR" : mode.ToString())) REPOFidelity.Settings.UpscaleModeSetting = mode;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            foreach (AAMode mode in new[] { AAMode.Auto, AAMode.SMAA, AAMode.FXAA, AAMode.Off })
                if (Button(mode.ToString())) REPOFidelity.Settings.AntiAliasingMode = mode;
            GUILayout.EndHorizontal();
            // Field of view ranges from 0 to 110, where 0 leaves it automatic.
            Amount("Vertical FOV (0 = automatic)", "graphics-fov", REPOFidelity.Settings.VerticalFovOverride, 0, 110,
                value => REPOFidelity.Settings.VerticalFovOverride = value);
            if (Toggle("Real ultrawide UI", REPOFidelity.Settings.UltrawideUiFix))
                REPOFidelity.Settings.UltrawideUiFix = !REPOFidelity.Settings.UltrawideUiFix;
            if (Toggle("Unstretched ultrawide HUD", REPOFidelity.Settings.UltrawideHudUnstretch))
                REPOFidelity.Settings.UltrawideHudUnstretch = !REPOFidelity.Settings.UltrawideHudUnstretch;
            if (Toggle("Sharp HUD", REPOFidelity.Settings.SharpHud))
                REPOFidelity.Settings.SharpHud = !REPOFidelity.Settings.SharpHud;
        }

        private void RegisterGameplayModules()
        {
            // All gameplay config entries are bound before the availability checks, so they exist
            // even when a feature cannot be patched.
            haulerNoLimit = Config.Bind("Gameplay", "Hauler no limits", false);
            stickyGun = Config.Bind("Gameplay", "Sticky guns", false);
            cartFix = Config.Bind("Gameplay", "Loaded cart fix", false);
            crouchCrawlSprint = Config.Bind("Gameplay", "Crouch and crawl sprint", false);
            // The load factor is constrained to 0 to 5 by its AcceptableValueRange.
            cartLoadFactor = Config.Bind("Gameplay", "Cart load mass factor", 2f,
                new ConfigDescription("Extra cart mass per unit of payload while steering.", new AcceptableValueRange<float>(0f, 5f)));
            crawlKey = Config.Bind("Gameplay", "Instant crawl key", new KeyboardShortcut(KeyCode.LeftAlt));
            // && short-circuits, so no patch is attempted when an overlapping mod is present.
            haulerSupported = ModuleFree("haulernolimit", "hauleroverhaul") &&
                PatchFeature(typeof(PhysGrabObjectComponentInsideBoxChecker), "MatchesValuableTypeFilter", "AcceptAnyHaulerValuable");
            stickyGunSupported = ModuleFree("stickygun") && PatchFeature(typeof(HurtCollider), "PhysObjectHurt", nameof(ProtectHeldGun));
            // The three cart patches are chained; if one fails, the later ones are not attempted
            // and the fix is reported unsupported. StabilizeCartPayload consumes the velocity
            // RememberCartVelocity stored for the same detector.
            cartFixSupported = ModuleFree("cartfix")
                && PatchFeature(typeof(PhysGrabCart), "CartMassOverride", nameof(ScaleCartMass))
                && PatchFeature(typeof(PhysGrabObjectImpactDetector), "FixedUpdate", nameof(RememberCartVelocity))
                && PatchFeature(typeof(PhysGrabObjectImpactDetector), "FixedUpdate", nameof(StabilizeCartPayload), true);
            movementSupported = ModuleFree("crouchandcrawlsprint") && RegisterCrouchSprint();
        }

        /// <summary>
        /// Following Harmony prefix convention, returning true lets the original filter run, and
        /// returning false with __result set to true accepts the object; that override applies only
        /// to checkers recorded by RefreshHaulerLimits and only to valuables.
        /// </summary>
        private static bool AcceptAnyHaulerValuable(PhysGrabObjectComponentInsideBoxChecker __instance,
            PhysGrabObject _physGrabObject, ref bool __result)
        {
            HostMenu self = Instance;
            if (self?.haulerNoLimit.Value != true || !__instance || !_physGrabObject ||
                !self.haulerCheckers.Contains(__instance) || !_physGrabObject.GetComponent<ValuableObject>()) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// With the option off, restores saved box limits and forgets all boxes; with it on,
        /// rescans at most once per second unless force is set.
        /// </summary>
        private void RefreshHaulerLimits(bool force = false)
        {
            if (!haulerSupported) return;
            if (!haulerNoLimit.Value)
            {
                foreach (var item in haulerDefaults)
                {
                    if (!item.Key) continue;
                    item.Key.valueLimit = item.Value.valueLimit;
                    item.Key.typeLimit = item.Value.typeLimit;
                }
                haulerDefaults.Clear();
                haulerCheckers.Clear();
                return;
            }
            if (!force && Time.unscaledTime < nextHaulerRefresh) return;
            nextHaulerRefresh = Time.unscaledTime + 1f;
            foreach (ItemValuableBox box in Object.FindObjectsOfType<ItemValuableBox>())
            {
                if (!box) continue;
                // Original limits are recorded only the first time a box is seen, so later scans
                // never overwrite them with the raised values.
                if (!haulerDefaults.ContainsKey(box)) haulerDefaults[box] = (box.valueLimit, box.typeLimit);
                if (box.boxChecker) haulerCheckers.Add(box.boxChecker);
                // Raises both limits to very large values: a value limit of one billion and every
                // bit set in the type limit.
                box.valueLimit = 1000000000f;
                box.typeLimit = (ValuableVolume.Type)int.MaxValue;
            }
            // Destroyed checkers and boxes are pruned so the collections do not keep stale Unity
            // objects.
            haulerCheckers.RemoveWhere(checker => !checker);
            foreach (ItemValuableBox box in new List<ItemValuableBox>(haulerDefaults.Keys))
                if (!box) haulerDefaults.Remove(box);
        }

        /// <summary>
        /// Acts only on held objects and never on the cart cannon; guns are recognised by an
        /// ItemGun component or by the item_gun item type.
        /// </summary>
        private static void ProtectHeldGun(PhysGrabObject physGrabObject)
        {
            if (Instance?.stickyGun.Value != true || !physGrabObject || physGrabObject.playerGrabbing == null ||
                physGrabObject.playerGrabbing.Count == 0 || physGrabObject.GetComponentInChildren<ItemCartCannonMain>(true)) return;
            var attributes = physGrabObject.GetComponent<ItemAttributes>();
            if (physGrabObject.GetComponentInChildren<ItemGun>(true) ||
                (attributes && attributes.itemType == SemiFunc.itemType.item_gun))
                physGrabObject.OverrideKnockOutOfGrabDisable(0.1f);
        }

        private static void ScaleCartMass(PhysGrabCart __instance, ref float mass)
        {
            HostMenu self = Instance;
            // Adjusts only base masses of exactly 4 or 8; any other mass passes through unchanged.
            if (self?.cartFix.Value != true || !__instance || (mass != 4f && mass != 8f)) return;
            float payload = 0f;
            foreach (var item in __instance.itemsInCart)
                if (item && item.rb) payload += item.massOriginal > 0f ? item.massOriginal : item.rb.mass;
            mass += payload * self.cartLoadFactor.Value;
        }

        private static void RememberCartVelocity(PhysGrabObjectImpactDetector __instance)
        {
            HostMenu self = Instance;
            if (self?.cartFix.Value != true || !__instance || !__instance.inCart || !__instance.rb) return;
            // Stores the velocity of in-cart objects so the later stabiliser can tell whether
            // anything changed it in between.
            self.cartVelocities[__instance] = __instance.rb.velocity;
        }

        private static void StabilizeCartPayload(PhysGrabObjectImpactDetector __instance)
        {
            HostMenu self = Instance;
            // Remove consumes the stored velocity. Nothing is corrected if the velocity changed
            // since it was stored, or for kinematic, enemy, held or tumbling-player objects, or on
            // a non-master client in multiplayer (gameMode 1).
            if (self?.cartFix.Value != true || !__instance || !self.cartVelocities.Remove(__instance, out Vector3 velocity) ||
                !__instance.inCart || !__instance.rb || __instance.rb.isKinematic || __instance.rb.velocity != velocity ||
                __instance.isEnemy || __instance.physGrabObject.playerGrabbing.Count != 0 ||
                (GameManager.instance.gameMode == 1 && !PhotonNetwork.IsMasterClient) ||
                __instance.GetComponent<PlayerTumble>()) return;
            PhysGrabCart cart = __instance.currentCart;
            // Only acts while the cart moves at 1 m/s or less.
            if (!cart || !cart.rb || cart.actualVelocity.magnitude > 1f) return;
            // The target is the velocity of that point if it moved rigidly with the cart: linear
            // velocity plus angular velocity crossed with the offset between the two centres of
            // mass.
            Vector3 target = cart.actualVelocity + Vector3.Cross(cart.rb.angularVelocity,
                __instance.rb.worldCenterOfMass - cart.rb.worldCenterOfMass);
            // Larger deviations of more than 1.5 m/s are left alone, so real impacts are not
            // damped.
            if ((__instance.rb.velocity - target).magnitude > 1.5f) return;
            // At a fixed step of 0.02 s the blend factor is 0.3, moving the velocity 30% of the
            // way to the target each physics step.
            Vector3 fix = Vector3.Lerp(__instance.rb.velocity, target, 15f * Time.fixedDeltaTime);
            // Upward speed is never increased, so the correction cannot lift the payload out of
            // the cart.
            if (fix.y > __instance.rb.velocity.y) fix.y = __instance.rb.velocity.y;
            __instance.rb.velocity = fix;
        }

        private bool RegisterCrouchSprint()
        {
            try
            {
                // A transpiler that throws makes this call fail, which reports the feature as
                // unsupported.
                patches.Patch(AccessTools.Method(typeof(PlayerController), "FixedUpdate"),
                    transpiler: new HarmonyMethod(typeof(HostMenu), nameof(UseCrouchMovementSpeed)));
                return true;
            }
            catch (Exception exception) { Logger.LogError("Crouch sprint unavailable: " + exception.Message); return false; }
        }

        /// <summary>
        /// Replaces the read of CrouchSpeed with a static call taking the PlayerController; the
        /// object reference the field load would have consumed becomes the call's argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseCrouchMovementSpeed(IEnumerable<CodeInstruction> instructions)
        {
            var speed = AccessTools.Field(typeof(PlayerController), nameof(PlayerController.CrouchSpeed));
            var read = AccessTools.Method(typeof(HostMenu), nameof(CrouchMovementSpeed));
            int matches = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.LoadsField(speed)) { instruction.opcode = OpCodes.Call; instruction.operand = read; matches++; }
                yield return instruction;
            }
            // Exactly one replacement is required; any other count throws so the patch is rejected
            // rather than altering unknown code.
            if (matches != 1) throw new InvalidOperationException("Unexpected crouch movement calculation.");
        }

        private static float CrouchMovementSpeed(PlayerController player)
        {
            float crouch = player.CrouchSpeed;
            // Falls back to CrouchSpeed unless the option is on, this is the local player, sprint
            // is held, energy remains and sprint is actually faster.
            if (Instance?.crouchCrawlSprint.Value != true || PlayerController.instance != player ||
                !SemiFunc.InputHold(InputKey.Sprint) || player.EnergyCurrent <= 0f || player.SprintSpeed <= crouch) return crouch;
            // Energy drains only while moving and never below zero, at least 0.1 per second; with
            // a drain of 1 plus 2 upgrades at 0.02 s per step, each step costs 0.06.
            if (!player.DebugEnergy && player.InputDirection.sqrMagnitude > 0f)
                player.EnergyCurrent = Mathf.Max(0f, player.EnergyCurrent -
                    Mathf.Max(0.1f, player.EnergySprintDrain + player.SprintSpeedUpgrades) * Time.fixedDeltaTime);
            return player.SprintSpeed;
        }

        private void TickClientGameplay()
        {
            // The instant crawl key works only while input is enabled and the avatar is not
            // tumbling.
            if (movementSupported && crouchCrawlSprint.Value && crawlKey.Value.IsDown() &&
                PlayerController.instance && PlayerController.instance.InputDisableTimer <= 0f &&
                !PlayerController.instance.playerAvatarScript.isTumbling) PlayerController.instance.SetCrawl();
        }

        private void TickGameplayModules()
        {
            RefreshHaulerLimits();
            // Drops stored velocities for detectors destroyed before their stabiliser step
            // consumed them.
            foreach (PhysGrabObjectImpactDetector detector in new List<PhysGrabObjectImpactDetector>(cartVelocities.Keys))
                if (!detector) cartVelocities.Remove(detector);
        }

        private void DrawGameplayModules()
        {
            Title("Vehicles and weapons");
            Text("Lobby-wide · The host applies these settings to shared vehicles, carts and held guns.", Amber);
            ModuleToggle("Hauler: no size or value limit", haulerNoLimit, haulerSupported);
            Text("Lets the Hauler accept valuables above its normal size or value limit.", Muted);
            ModuleToggle("Loaded cart steering and payload fix", cartFix, cartFixSupported);
            if (cartFixSupported && cartFix.Value)
                Amount("Cart load factor (x10)", "cart-load", Mathf.RoundToInt(cartLoadFactor.Value * 10f), 0, 50,
                    value => cartLoadFactor.Value = value / 10f);
            ModuleToggle("Sticky guns", stickyGun, stickyGunSupported);
            Text("Helps you keep hold of a gun when an impact would knock it out of your grip.", Muted);
            DrawLocalMovementSettings();
        }

        private void DrawLocalMovementSettings()
        {
            Title("Movement");
            Text("On this PC · Each player needs the feature enabled on their own PC to use it.", Amber);
            ModuleToggle("Sprint while crouching or crawling", crouchCrawlSprint, movementSupported);
            if (movementSupported && crouchCrawlSprint.Value)
                Text("Instant crawl: " + crawlKey.Value.MainKey + " (changeable in the config).", Muted);
        }

        /// <summary>
        /// The host lists its own members table, and guests list the crew they were sent.
        /// </summary>
        private IReadOnlyCollection<Member> Crew => IsHost ? members.Values : guestCrew;

        /// <summary>
        /// Host status requires Photon's master flag and the recorded masterActor to agree, in the
        /// same room this plugin tracks.
        /// </summary>
        internal bool IsHost =>
            available && room != null && room == PhotonNetwork.CurrentRoom &&
            PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && room.MasterClientId == masterActor;
        /// <summary>
        /// A solo run is an active, non-menu level in game mode 0 with no Photon room.
        /// </summary>
        private bool SoloRun => available && !PhotonNetwork.InRoom && GameManager.instance &&
            GameManager.instance.gameMode == 0 && RunManager.instance && RunManager.instance.levelCurrent &&
            !SemiFunc.MenuLevel();
        private bool Ready => IsHost && WorldLoaded;
    }
}
