/*
 * Adds host-side gameplay options to the plugin's overlay menu, along with the hooks and per-frame
 * work behind them. Each frame, TickOptions runs orb merging and dead-head revival, and it clears
 * their pending state whenever the level is not Ready. Orb contacts come from a collision prefix
 * and from a half-second overlap scan. They are queued as view-id pairs and resolved later in
 * MergePendingOrbs, outside physics callbacks. A slot-switch prefix stows the held item before an
 * unequip, deferring to a coroutine when needed and guarding re-entry with swapBypass. LateUpdate
 * takes over the system cursor while the overlay is open and focused, and restores the saved lock
 * state afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static ExtractionPoint;
using TMPro;

namespace CalleNo
{
    public sealed partial class HostMenu : BaseUnityPlugin
    {
        /// <summary>
        /// Works on a copy of the method's instructions and inserts a call to RevolverAmmoEnabled
        /// directly after the single load of debugInfiniteBattery. The loaded bool is consumed by
        /// that call and replaced by its result, so the rest of the method sees the combined flag.
        /// Zero or several loads throw, so a method with an unexpected shape is not rewritten.
        /// </summary>
        private static IEnumerable<CodeInstruction> PreserveRevolverRound(IEnumerable<CodeInstruction> instructions)
        {
            var values = instructions.ToList();
            var charge = AccessTools.Field(typeof(RoundDirector), nameof(RoundDirector.debugInfiniteBattery));
            var loads = values.Where(i => i.LoadsField(charge)).ToArray();
            if (loads.Length != 1)
            {
                throw new InvalidOperationException("Unrecognized revolver chamber logic.");
            }
            values.Insert(values.IndexOf(loads[0]) + 1, new CodeInstruction(
                OpCodes.Call, AccessTools.Method(typeof(HostMenu), nameof(RevolverAmmoEnabled))));
            return values;
        }

        /// <summary>
        /// Passes through a true native flag unchanged. Otherwise it reports true only when the
        /// plugin instance exists, the admin world is ready, ammo patching is supported, the config
        /// option is on and the run is not in the shop.
        /// </summary>
        private static bool RevolverAmmoEnabled(bool native)
        {
            return native || (Instance && Instance.AdminWorldReady && Instance.ammoSupported &&
                              Instance.infiniteAmmo.Value && !SemiFunc.RunIsShop());
        }

        /// <summary>
        /// Runs orb merging and head revival each frame for the host menu; the revival timers are
        /// keyed by actor number.
        /// </summary>
        private void TickOptions()
        {
            if (!Ready)
            {
                // Queued contacts and revive timers are dropped while not Ready, so stale entries
                // cannot act in the next level.
                orbContacts.Clear();
                reviveSince.Clear();
                return;
            }
            // With merging off, contacts queued by the collision prefix are discarded instead of
            // accumulating.
            if (orbsSupported && mergeOrbs.Value) MergePendingOrbs();
            else orbContacts.Clear();
            if (!reviveHeads.Value || !SemiFunc.RunIsLevel() || !headsSupported)
            {
                reviveSince.Clear();
                return;
            }
            // Only members in the Dead state are checked; a player who leaves that state keeps no
            // timer because the whole map is cleared whenever the option or level check fails.
            var dead = members.Values
                .Where(m => m.State == MemberState.Dead);
            foreach (var member in dead)
            {
                var avatar = member.Avatar;
                var head = avatar ? avatar.playerDeathHead : null;
                var playerNumber = member.Player.ActorNumber;
                // A head qualifies only if it is triggered and has a room check, and it is either
                // in the truck or in an extraction point while the round director reports an
                // active extraction. Failing any of this resets that player's timer.
                if (!head || !head.roomVolumeCheck || !head.triggered ||
                    (!head.roomVolumeCheck.inTruck &&
                     (!head.inExtractionPoint || !RoundDirector.instance ||
                      !RoundDirector.instance.extractionPointActive)))
                {
                    reviveSince.Remove(playerNumber);
                    continue;
                }
                // The first qualifying frame records a start time, and revival needs 1.5
                // continuous seconds in unscaled time. For example, a head that qualifies at 10.0
                // is revived on the first frame at or after 11.5, unless it stops qualifying in
                // between.
                if (!reviveSince.TryGetValue(playerNumber, out var since))
                {
                    reviveSince[playerNumber] = Time.unscaledTime;
                }
                else if (Time.unscaledTime - since >= 1.5f)
                {
                    // The timer entry is removed before reviving, so a later death starts a fresh
                    // 1.5-second wait.
                    reviveSince.Remove(playerNumber);
                    Revive(avatar, revivePercent.Value);
                }
            }
        }
        
        /// <summary>
        /// Clears every per-scene module state: extraction confirmation, the clown, tracked orbs
        /// and revive timers.
        /// </summary>
        private void ResetModuleScene()
        {
            ResetExtractionState();
            ResetExtractionClown();
            ResetOrbMerge();
            reviveSince.Clear();
        }

        /// <summary>
        /// Returns a user-facing reason why the lobby return is blocked, or null when it is
        /// allowed. The checks run in order: level loaded, no transition, not already in the lobby,
        /// Ready, not in the arena. The first match supplies the message.
        /// </summary>
        private string LobbyReturnUnavailable()
        {
            var manager = RunManager.instance;
            if (!manager || !manager.levelCurrent)
            {
                return "Waiting for the level to load.";
            }

            if (manager.restarting || manager.SceneHandoffActive || sceneTransition)
            {
                return "A level change is in progress.";
            }

            if (manager.levelCurrent == manager.levelLobbyMenu)
            {
                return "Already in the lobby menu.";
            }

            if (!Ready)
            {
                return "Waiting for the level to load.";
            }
            if (SemiFunc.RunIsArena())
            {
                return "Return is available after the arena ends.";
            }
            return null;
        }

        /// <summary>
        /// BackToLobby treats any non-null reason as blocking and reports it instead of changing
        /// level.
        /// </summary>
        private void BackToLobby()
        {
            var blocked = LobbyReturnUnavailable();
            if (blocked != null)
            {
                Report(blocked);
                return;
            }
            // Save the run before leaving the shop.
            if (SemiFunc.RunIsShop() && StatsManager.instance &&
                !string.IsNullOrEmpty(StatsManager.instance.saveFileCurrent))
            {
                SemiFunc.SaveFileSave();
            }
            // The level change targets the lobby menu; the save above only runs when in the shop
            // with a current save file name.
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
        }

        // ---- Options: shared gameplay systems ---------------------------------
        
        private void Options()
        {
            // Each module row is a ModuleToggle, followed by its numeric setting only while the
            // module is both enabled and supported. Ranges: sharing 0–100, healing and revive
            // 1–100, merge limit 1–30.
            Title("Team gameplay");
            Text("Lobby-wide · The host applies these rules to shared items and players. Guests can use them with the base game.", Amber);
            ModuleToggle("Shared Upgrades", shareUpgrades, upgradesSupported);
            if (shareUpgrades.Value && upgradesSupported)
            {
                Amount("Sharing chance (%)", "share-chance", sharingChance.Value, 0, 100,
                    n => sharingChance.Value = n);
            }
            ModuleToggle("Shared Health Packs", sharedHealth, packsSupported);
            if (sharedHealth.Value && packsSupported)
            {
                Amount("Healing per player (%)", "heal-percent", healthPercent.Value, 1, 100,
                    n => healthPercent.Value = n);
            }
            ModuleToggle("Require extraction confirmation", confirmExtraction, confirmSupported);
            // The clown hint depends only on support, so it stays visible even while confirmation
            // is switched off.
            if (confirmSupported)
            {
                Text("Grab the clown's nose once the quota is met. Everyone can use the clown. The host can also confirm in Run.", Muted);
            }
            ModuleToggle("Revive heads in the truck or active extraction", reviveHeads, headsSupported);
            if (reviveHeads.Value && headsSupported)
            {
                Amount("Revive health (%)", "revive-percent", revivePercent.Value, 1, 100,
                    n => revivePercent.Value = n);
            }
            ModuleToggle("Enemy Orb Merge", mergeOrbs, orbsSupported);
            if (mergeOrbs.Value && orbsSupported)
            {
                Amount("Merge limit per orb", "merge-limit", orbMergeLimit.Value, 1, 30,
                    n => orbMergeLimit.Value = n);
            }
            ModuleToggle("Infinite Ammo for guns", infiniteAmmo, ammoSupported);
            ModuleToggle("Unlimited item energy", unlimitedItemEnergy, itemEnergySupported);
            Text("Keeps drones and battery-powered gear charged for everyone during levels. Gun ammo and vehicle durability use separate rules.", Muted);
            DrawEconomy();
            DrawGameplayModules();
        }
        
        /// <summary>
        /// An unsupported module is shown as muted text with no control. Otherwise, a Toggle that
        /// reports true flips the config value and records the new state through Audit.
        /// </summary>
        private void ModuleToggle(string title, ConfigEntry<bool> setting,
            bool supported = true)
        {
            if (!supported)
            {
                Text(title + " · unavailable on this build or with an overlapping mod", Muted);
                return;
            }
            if (Toggle(title, setting.Value))
            {
                setting.Value = !setting.Value;
                Audit(title + (setting.Value ? " enabled." : " disabled."));
            }
        }

        private void RegisterNoSwapDrop()
        {
            // Binds the inventory options; the wait time defaults to 1 second and is limited to
            // 0–2 seconds.
            noSwapDrop = Config.Bind("Inventory", "Stow held item when switching slots", true);
            preferOriginalSlot = Config.Bind("Inventory", "Prefer original slot", true);
            swapWaitSeconds = Config.Bind("Inventory", "Maximum switch wait seconds", 1f,
                new ConfigDescription("How long a slot switch waits for the held item to settle.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Support needs no overlapping module, and the && means the RequestUnequip patch is
            // only attempted when that check passes.
            noSwapDropSupported = ModuleFree(new[] { "noswapdrop" }) &&
                PatchFeature(typeof(ItemEquippable), nameof(ItemEquippable.RequestUnequip),
                    nameof(StowInsteadOfDrop), false, false);
        }

        /// <summary>
        /// Reads the grabber's grabbed object through a reflected field while it is grabbing, then
        /// falls back to the override-grab field. A missing field yields null through the ?.
        /// operator. Returns the object's ItemEquippable, or null.
        /// </summary>
        private static ItemEquippable HeldEquippable()
        {
            var grabber = PhysGrabber.instance;
            if (!grabber)
            {
                return null;
            }
            var held = grabber.grabbed
                ? GrabbedObjectField?.GetValue(grabber) as PhysGrabObject : null;
            held ??= OverrideGrabField?.GetValue(grabber) as PhysGrabObject;
            return held ? held.GetComponent<ItemEquippable>() : null;
        }

        /// <summary>
        /// Returns -1 when the inventory or its spots are not yet available. With the preference
        /// on, the item's previous index wins if it is in range and empty; otherwise the first
        /// empty slot wins. Example: slots [full, empty, empty] with previous index 2 give 2, or 1
        /// with the preference off.
        /// </summary>
        private static int FreeSlot(ItemEquippable held)
        {
            if (!Inventory.instance || !Inventory.instance.spotsFeched)
            {
                return -1;
            }
            var slots = Inventory.instance.GetAllSpots();
            if ((Instance?.preferOriginalSlot.Value ?? false) &&
                held.inventorySpotIndex >= 0 &&
                held.inventorySpotIndex < slots.Count &&
                slots[held.inventorySpotIndex] && !slots[held.inventorySpotIndex].IsOccupied())
            {
                return held.inventorySpotIndex;
            }
            for (var i = 0; i < slots.Count; i++)
            {
                if (slots[i] && !slots[i].IsOccupied())
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// An item can be stowed only when idle, not mid-equip or mid-unequip, and not already
        /// equipped.
        /// </summary>
        private static bool ReadyToStow(ItemEquippable held)
        {
            return held && held.currentState == ItemEquippable.ItemState.Idle &&
                   !held.isEquipping && !held.isUnequipping && Inventory.instance &&
                   !Inventory.instance.IsItemEquipped(held);
        }

        /// <summary>
        /// A prefix on RequestUnequip, where returning true lets the game's unequip run. It passes
        /// through when bypassing, unsupported, switched off, or the item is not equipped. It also
        /// passes through when nothing else is held, the held item is this one, or no slot is free.
        /// </summary>
        private static bool StowInsteadOfDrop(ItemEquippable __instance)
        {
            var module = Instance;
            if (swapBypass || module?.noSwapDropSupported != true ||
                !module.noSwapDrop.Value || !__instance || !__instance.IsEquipped())
            {
                return true;
            }
            var held = HeldEquippable();
            if (!held || held == __instance || FreeSlot(held) < 0)
            {
                return true;
            }
            // A settled held item is equipped into a free slot and the original unequip then
            // proceeds; -1 is sent as the view id when the grabber has no photon view.
            if (ReadyToStow(held))
            {
                held.RequestEquip(FreeSlot(held),
                    PhysGrabber.instance && PhysGrabber.instance.photonView
                        ? PhysGrabber.instance.photonView.ViewID : -1);
                return true;
            }
            // A wait of zero disables deferral, so an unsettled held item is left to the game's
            // normal behaviour.
            if (module.swapWaitSeconds.Value <= 0)
            {
                return true;
            }
            // Otherwise the unequip is skipped (false) and the coroutine finishes it; the deadline
            // uses scaled Time.time, matching the loop's check.
            module.StartCoroutine(module.FinishSlotSwitch(
                __instance, held, Time.time + module.swapWaitSeconds.Value));
            return false;
        }

        /// <summary>
        /// Polls once per frame until the held item can be stowed, the requested item is no longer
        /// equipped, the held item is gone, or the deadline passes.
        /// </summary>
        private IEnumerator FinishSlotSwitch(ItemEquippable requested,
            ItemEquippable held, float deadline)
        {
            while (requested && requested.IsEquipped() && held && Time.time < deadline)
            {
                var slot = FreeSlot(held);
                if (slot >= 0 && ReadyToStow(held))
                {
                    held.RequestEquip(slot,
                        PhysGrabber.instance && PhysGrabber.instance.photonView
                            ? PhysGrabber.instance.photonView.ViewID : -1);
                    break;
                }
                yield return null;
            }
            // If the requested item was unequipped meanwhile, nothing more is done; otherwise the
            // unequip runs whether or not the stow succeeded.
            if (!requested || !requested.IsEquipped())
            {
                yield break;
            }
            // swapBypass makes the prefix pass the re-issued call straight through instead of
            // starting another coroutine, and finally resets it even if the call throws.
            swapBypass = true;
            try
            {
                requested.RequestUnequip();
            }
            finally
            {
                swapBypass = false;
            }
        }

        /// <summary>
        /// Shows nothing when unsupported. The slot preference is only offered while stowing is on,
        /// and these flips, unlike ModuleToggle, are not audited.
        /// </summary>
        private void DrawNoSwapSettings()
        {
            if (!noSwapDropSupported)
            {
                return;
            }
            if (Toggle("Stow held item when switching slots", noSwapDrop.Value))
            {
                noSwapDrop.Value = !noSwapDrop.Value;
            }
            if (noSwapDrop.Value && Toggle("Prefer the item's previous slot",
                    preferOriginalSlot.Value))
            {
                preferOriginalSlot.Value = !preferOriginalSlot.Value;
            }
        }


        /// <summary>
        /// Registers an enemy orb for the host only, keyed by its positive network view id. The
        /// body is found through the impact detector, then the parent, then the children, and it
        /// must carry a ValuableObject.
        /// </summary>
        private static void TrackEnemyOrb(EnemyValuable __instance)
        {
            var module = Instance;
            if (module == null || !module.IsHost || !__instance)
            {
                return;
            }
            var body = __instance.impactDetector
                ? __instance.impactDetector.physGrabObject
                : null;
            body = body ? body : __instance.GetComponentInParent<PhysGrabObject>();
            body = body ? body : __instance.GetComponentInChildren<PhysGrabObject>();
            var valuable = body ? body.GetComponent<ValuableObject>() : null;
            if (!body || !valuable || !body.photonView || body.photonView.ViewID <= 0)
            {
                return;
            }
            // Orbs are tracked per network view; an already tracked marker is kept.
            var viewId = body.photonView.ViewID;
            if (module.enemyOrbs.TryGetValue(viewId, out var existing) &&
                existing.Marker == __instance)
            {
                return;
            }
            // A differing marker replaces the entry with a fresh Orb, so merge count and spark
            // times are not carried over.
            module.enemyOrbs[viewId] = new Orb
            {
                Marker = __instance,
                Body = body,
                Value = valuable,
                // Use the orb's solid collider for contact tests, preferring a sphere.
                Shape = body.GetComponentsInChildren<Collider>(false)
                    .Where(c => c && c.enabled && !c.isTrigger &&
                        c.attachedRigidbody == body.rb &&
                        (c is SphereCollider || c is CapsuleCollider || c is BoxCollider ||
                            (c is MeshCollider mesh && mesh.convex)))
                    .OrderByDescending(c => c is SphereCollider)
                    .ThenByDescending(c => c.bounds.size.sqrMagnitude)
                    .FirstOrDefault()
            };
        }
        
        /// <summary>
        /// Collision prefix: unrelated collisions return true so the game's impact handling runs. A
        /// pair of tracked orbs returns false, skipping that handling, even when the queue is full.
        /// </summary>
        private static bool TouchingEnemyOrbs(
            PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            var module = Instance;
            if (module == null || !module.Ready || !module.orbsSupported ||
                !module.mergeOrbs.Value || !__instance.physGrabObject ||
                !collision.rigidbody)
            {
                return true;
            }
            var first = __instance.physGrabObject.photonView;
            var body = collision.rigidbody.GetComponent<PhysGrabObject>();
            body = body ? body : collision.rigidbody.GetComponentInParent<PhysGrabObject>();
            var other = body ? body.photonView : null;
            if (!first || !other || first == other ||
                !module.enemyOrbs.ContainsKey(first.ViewID) ||
                !module.enemyOrbs.ContainsKey(other.ViewID))
            {
                return true;
            }
            // Do not merge directly inside the contact callback. A rapid
            // second collision can reference an orb before any replacement is
            // observable and can consume its value more than once.
            if (module.orbContacts.Count < 64)
            {
                // Ordering the ids as (lower, higher) makes both collision directions produce the
                // same tuple. At most 64 entries are queued per pass.
                module.orbContacts.Add((Math.Min(first.ViewID, other.ViewID),
                    Math.Max(first.ViewID, other.ViewID)));
            }
            return false;
        }
        
        /// <summary>
        /// Runs once per tick while merging is enabled. It first rescans every 0.5 seconds, then
        /// plays spark effects, then resolves queued contacts once, then clears the queue.
        /// </summary>
        private void MergePendingOrbs()
        {
            if (Time.unscaledTime >= nextOrbCheck)
            {
                nextOrbCheck = Time.unscaledTime + 0.5f;
                foreach (var marker in FindObjectsByType<EnemyValuable>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    TrackEnemyOrb(marker);
                }
                // Entries whose objects are no longer valid are removed before pair testing.
                foreach (var dead in enemyOrbs
                    .Where(x => !x.Value.IsValid).Select(x => x.Key).ToArray())
                {
                    enemyOrbs.Remove(dead);
                }
                // Only the first 64 tracked orbs are compared, which caps the scan at 64×63/2 =
                // 2016 pair tests.
                var live = enemyOrbs.Take(64).ToArray();
                for (var i = 0; i < live.Length; i++)
                {
                    for (var j = i + 1; j < live.Length; j++)
                    {
                        var first = live[i];
                        var other = live[j];
                        if (OrbShapesTouch(first.Value.Shape, other.Value.Shape))
                        {
                            orbContacts.Add((Math.Min(first.Key, other.Key),
                                Math.Max(first.Key, other.Key)));
                        }
                    }
                }
            }
            // A merge sets the window to t+5 and the next spark to t+2.4, so effects play at t,
            // t+2.4 and t+4.8, and then stop.
            foreach (var orb in enemyOrbs.Values)
            {
                if (orb.IsValid && Time.time < orb.sparkUntil && Time.time >= orb.nextSpark)
                {
                    orb.Body.DeathPitEffectCreate();
                    orb.nextSpark = Time.time + 2.4f;
                }
            }
            foreach (var contact in orbContacts)
            {
                // Pairs whose orbs are gone, invalid or not yet valued are skipped; a target
                // removed by an earlier merge in this loop is caught here.
                if (!enemyOrbs.TryGetValue(contact.lowerView, out var firstOrb) ||
                    !enemyOrbs.TryGetValue(contact.higherView, out var secondOrb) ||
                    !firstOrb.IsValid || !secondOrb.IsValid ||
                    !firstOrb.Value.dollarValueSet || !secondOrb.Value.dollarValueSet)
                {
                    continue;
                }
                // The combined orb's count is the larger of the two plus one. With limit 3, counts
                // 2 and 0 merge into 3, and that orb can merge no further.
                var priorMerges = Math.Max(firstOrb.Merges, secondOrb.Merges);
                if (priorMerges >= orbMergeLimit.Value)
                {
                    continue;
                }
                // The protected, held or more valuable orb survives the merge.
                var firstHeld = firstOrb.Body.playerGrabbing.Count > 0;
                var secondHeld = secondOrb.Body.playerGrabbing.Count > 0;
                var firstProtected = firstOrb.Marker.indestructibleTimer > 0f;
                var secondProtected = secondOrb.Marker.indestructibleTimer > 0f;
                // Ties at each step fall through to the next step, and equal values favour the
                // first (lower view id) orb. Example: unprotected, unheld orbs worth 300 and 500
                // leave the 500 orb holding 800.
                var firstSurvives = firstProtected != secondProtected ? firstProtected
                    : firstHeld != secondHeld ? firstHeld
                    : firstOrb.Value.dollarValueCurrent >= secondOrb.Value.dollarValueCurrent;
                var source = firstSurvives ? firstOrb : secondOrb;
                var target = firstSurvives ? secondOrb : firstOrb;
                var totalValue = firstOrb.Value.dollarValueCurrent +
                    secondOrb.Value.dollarValueCurrent;
                // The merge is skipped unless the sum is finite and positive, this client owns the
                // target view, and the id still resolves to that same view.
                if (!float.IsFinite(totalValue) || totalValue <= 0f ||
                    !target.Body.photonView.IsMine ||
                    PhotonView.Find(target.Body.photonView.ViewID) != target.Body.photonView)
                {
                    continue;
                }
                var targetView = target.Body.photonView.ViewID;
                var impactSpot = (firstOrb.Body.centerPoint +
                    secondOrb.Body.centerPoint) * 0.5f;
                // The target is flagged dead before its network destroy, and the survivor's value
                // is set to the sum on all clients by RPC.
                target.Body.dead = true;
                PhotonNetwork.Destroy(target.Body.gameObject);
                source.Body.photonView.RPC(
                    "DollarValueSetRPC", RpcTarget.All, totalValue);
                // The survivor gets 5 seconds of protection, on both the marker timer used for
                // survivor choice and the body.
                source.Marker.indestructibleTimer = 5f;
                source.Body.OverrideIndestructible(5f);
                source.Merges = priorMerges + 1;
                // Removing the target entry makes any later contact naming it fail the lookup
                // above.
                enemyOrbs.Remove(targetView);
                source.Body.DeathPitEffectCreate();
                source.sparkUntil = Time.time + 5f;
                source.nextSpark = Time.time + 2.4f;
                source.Body.photonView.RPC(
                    "ImpactEffectRPC", RpcTarget.All,
                    impactSpot);
                Report($"Enemy orbs merged · ${totalValue:N0}.");
            }
            orbContacts.Clear();
        }

        /// <summary>
        /// Reports whether two orb colliders touch, using a bounds pre-check, then a penetration
        /// test, then a closest-point gap.
        /// </summary>
        private static bool OrbShapesTouch(Collider left, Collider right)
        {
            if (!left || !right || !left.enabled || !right.enabled)
            {
                return false;
            }
            // A small margin lets resting orbs still count as touching.
            var region = left.bounds;
            // Bounds.Expand grows the size, so 0.05 adds 0.025 on each side before the
            // intersection test.
            region.Expand(0.05f);
            if (!region.Intersects(right.bounds))
            {
                return false;
            }
            // Overlapping shapes touch; otherwise the closest-point distance
            // decides whether they are in contact.
            if (Physics.ComputePenetration(
                    left, left.transform.position, left.transform.rotation,
                    right, right.transform.position, right.transform.rotation,
                    out var _, out var _))
            {
                return true;
            }
            // The gap is measured from left's point nearest to right's centre to right's point
            // nearest that. 0.000625 is 0.025 squared, so shapes within 0.025 units count as
            // touching.
            var closest = left.ClosestPoint(right.bounds.center);
            var delta = right.ClosestPoint(closest) - closest;
            return delta.sqrMagnitude <= 0.000625f;
        }
        
        private void ResetOrbMerge()
        {
            // Resetting nextOrbCheck to 0 makes the next tick rescan at once.
            enemyOrbs.Clear();
            orbContacts.Clear();
            nextOrbCheck = 0f;
        }

        private bool WantsOverlayCursor => open && Application.isFocused;

        /// <summary>
        /// Runs after the game's Update, so the cursor state set here is the one that holds for the
        /// frame.
        /// </summary>
        private void LateUpdate()
        {
            TickValuableMarkers();
            TickMinimap();
            UpdateOverlayCursor();
            TickFidelity();
        }

        /// <summary>
        /// Takes over the cursor while the overlay wants it, and otherwise releases it.
        /// </summary>
        private void UpdateOverlayCursor()
        {
            if (!WantsOverlayCursor)
            {
                ReleaseOverlayCursor();
                return;
            }
            if (!ownsOverlayCursor)
            {
                // The prior lock state and visibility are saved only on the first frame of
                // ownership, so ReleaseOverlayCursor restores what the game had before opening.
                savedCursorLock = Cursor.lockState;
                savedCursorVisible = Cursor.visible;
                ownsOverlayCursor = true;
                if (MenuCursor.instance)
                {
                    MenuCursor.instance.OverrideHide(0.06f);
                }
            }
            // Set our state after the game's own cursor handling this frame.
            if (CursorManager.instance)
            {
                // The 0.12-second unlock is renewed every frame, so it only lapses once the
                // overlay stops calling.
                CursorManager.instance.Unlock(0.12f);
            }
            EnsureSystemCursor();
        }

        /// <summary>
        /// Each property is written only when it differs from the wanted unlocked, visible state.
        /// </summary>
        private static void EnsureSystemCursor()
        {
            if (Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None;
            }
            if (!Cursor.visible)
            {
                Cursor.visible = true;
            }
        }

        // Keeps the cursor unlocked and visible while the overlay owns it.
        private static bool KeepOverlayCursorUnlocked(float _time, ref float ___unlockTimer)
        {
            // Returning true lets the game's own unlock run whenever the overlay does not own the
            // cursor.
            if (Instance?.ownsOverlayCursor != true || !Instance.WantsOverlayCursor)
            {
                return true;
            }
            // The timer only ever grows: with 0.05 remaining and a request of 0.12 it becomes
            // 0.12, and the original method is skipped.
            ___unlockTimer = Mathf.Max(___unlockTimer, _time);
            EnsureSystemCursor();
            return false;
        }

        /// <summary>
        /// The game's menu cursor is allowed except while the overlay owns the cursor and still
        /// wants it.
        /// </summary>
        private static bool AllowNativeMenuCursor()
        {
            return Instance?.ownsOverlayCursor != true || !Instance.WantsOverlayCursor;
        }

        /// <summary>
        /// Restores the saved state once; later calls do nothing until ownership is taken again.
        /// </summary>
        private void ReleaseOverlayCursor()
        {
            if (!ownsOverlayCursor)
            {
                return;
            }
            ownsOverlayCursor = false;
            Cursor.lockState = savedCursorLock;
            Cursor.visible = savedCursorVisible;
        }

        /// <summary>
        /// Disabling the plugin removes markers, returns the cursor, restores the extraction button
        /// and saves the HUD position.
        /// </summary>
        private void OnDisable()
        {
            ClearValuableMarkers();
            ReleaseOverlayCursor();
            RestoreExtractionButton();
            SaveHudPosition();
        }

        /// <summary>
        /// Losing focus restores the cursor immediately. On refocus with the overlay open, the next
        /// LateUpdate saves the state again and takes over.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            if (!focused)
            {
                ReleaseOverlayCursor();
            }
        }

        /// <summary>
        /// Shows the avatar's held item and its equipment. The held name comes from ItemAttributes,
        /// then the object name without "(Clone)", and otherwise "Empty".
        /// </summary>
        private void DrawEquipment(PlayerAvatar avatar)
        {
            Title("Equipped items");
            if (!avatar.deadSet && avatar.physGrabber)
            {
                var grabber = avatar.physGrabber;
                var held = grabber.grabbed ? grabber.grabbedPhysGrabObject : null;
                var item = held ? held.GetComponent<ItemAttributes>() : null;
                var heldName = item && item.item ? item.item.itemName
                    : held ? held.gameObject.name.Replace("(Clone)", "").Trim() : "Empty";
                GUILayout.BeginHorizontal();
                Text("In hand   " + heldName, held ? Color.white : Muted);
                // The drop button appears only for items with attributes and a network view.
                if (item && held.photonView && Button("Drop item", 100))
                {
                    SelectedAction(Actor(avatar), member =>
                    {
                        // The host can request this for another player, who
                        // still owns the PhysGrabObject. The existing public
                        // grab override makes that owner release it normally.
                        var owner = member.Avatar.physGrabber;
                        // This check runs when the action executes, not when drawn, so a player
                        // who has since switched or released the item is reported rather than
                        // forced.
                        if (!held || !held.photonView || member.Avatar.deadSet ||
                            !owner || !owner.grabbed || owner.grabbedPhysGrabObject != held)
                        {
                            Report("The player is no longer holding that item.");
                            return;
                        }
                        owner.OverrideGrabRelease(held.photonView.ViewID, 0.5f);
                        Report($"Drop requested for {member.Name}: {heldName}.");
                    }, true);
                }
                GUILayout.EndHorizontal();
            }

            var inventory = Inventory.instance;
            // The host may inspect another player's equipment. Their Unity
            // inventory is not available client-side, so show a compact
            // networked summary instead of this host's three-slot layout.
            if ((avatar.isLocal && (!inventory || !inventory.spotsFeched)) ||
                !avatar.photonView)
            {
                Text("Inventory is loading.", Muted);
                return;
            }
            // The slot names are rebuilt when the inspected avatar changes or every 0.5 seconds in
            // unscaled time.
            if (equipmentOwner != avatar || Time.unscaledTime >= equipmentRefreshAt)
            {
                equipmentOwner = avatar;
                equipmentRefreshAt = Time.unscaledTime + 0.5f;
                equipmentNames.Clear();
                // Inactive objects are included, and only equipped items at a non-negative slot
                // owned by this avatar are kept; two items on one slot leave the last one found.
                foreach (var equipped in FindObjectsByType<ItemEquippable>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    var slot = equipped.inventorySpotIndex;
                    if (slot < 0 || !equipped.IsEquipped() ||
                        equipped.GetOwnerPlayerAvatar() != avatar)
                    {
                        continue;
                    }
                    var attributes = equipped.GetComponent<ItemAttributes>();
                    var item = attributes ? attributes.item : null;
                    equipmentNames[slot] = item && !string.IsNullOrWhiteSpace(item.itemName)
                        ? item.itemName
                        : equipped.gameObject.name.Replace("(Clone)", "").Trim();
                }
            }
            // A local avatar uses its real slot count, while others are assumed to have 3.
            var slotCount = avatar.isLocal ? inventory.GetAllSpots().Count : 3;
            if (!avatar.isLocal)
            {
                Text("Guest inventory · Extra slots appear here when an equipped item is visible to the host.", Muted);
            }
            for (var index = 0; index < slotCount; index++)
            {
                var hasItem = equipmentNames.TryGetValue(index, out var name);
                Text($"Slot {index + 1}   {name ?? "Empty"}",
                    hasItem ? Color.white : Muted);
            }
            // A dynamically extended local inventory may hold a fourth item.
            foreach (var entry in equipmentNames.Where(x => x.Key >= slotCount))
            {
                // For example, a guest item at index 3 is listed as "Slot 4" after the three
                // standard rows.
                Text($"Slot {entry.Key + 1}   {entry.Value}", Color.white);
            }
        }

        private void RegisterProtectionPatches()
        {
            // The non-short-circuit & attempts every patch in a group, and the support flag is
            // true only if all of them succeed.
            godSupported = PatchFeature(typeof(PlayerHealth), nameof(PlayerHealth.Hurt),
                nameof(AllowLocalHurt), false, false) &
                PatchFeature(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther),
                    nameof(AllowHostHurt), false, false);
            tumbleSupported = PatchFeature(typeof(PlayerTumble),
                nameof(PlayerTumble.TumbleRequestRPC), nameof(AllowTumble), false, false) &
                PatchFeature(typeof(PlayerTumble),
                nameof(PlayerTumble.TumbleOverrideRPC), nameof(AllowTumbleOverride), false, false) &
                PatchFeature(typeof(PlayerTumble),
                    nameof(PlayerTumble.TumbleStunTimeRPC), nameof(AllowTumbleStun), false, false);
            targetSupported = PatchFeature(typeof(Enemy), nameof(Enemy.SetChaseTarget),
                nameof(AllowChase), false, false) &
                PatchFeature(typeof(Enemy), nameof(Enemy.Update), nameof(ClearExistingChase), false, false);
            // Block the passive trigger and the direct investigation entry points.
            PatchFeature(typeof(EnemyVision), nameof(EnemyVision.VisionTrigger),
                nameof(AllowVisionCheck), false, true);
            PatchFeature(typeof(EnemyStateInvestigate), nameof(EnemyStateInvestigate.Set),
                nameof(AllowInvestigation), false, false);
            // Remove this host avatar from the candidate list used by the enemy vision scan.
            PatchFeature(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRange),
                nameof(FilterEnemyTargets), true, true);
            staminaSupported = PatchFeature(typeof(PlayerController),
                nameof(PlayerController.FixedUpdate), nameof(RefillStamina), true, false);
            PatchFeature(typeof(EnemySnatcher), nameof(EnemySnatcher.SetPlayerTarget),
                nameof(AllowPonyTarget), false, false);
            PatchFeature(typeof(EnemySnatcher), nameof(EnemySnatcher.PlayerTargetLost),
                nameof(CheckPonyTarget), false, false);
            PatchFeature(typeof(EnemySnatcher), nameof(EnemySnatcher.BackKickHitApply),
                nameof(AllowPonyTarget), false, false);
            PatchFeature(typeof(EnemySnatcher), nameof(EnemySnatcher.FrontPunchHitApply),
                nameof(AllowPonyTarget), false, false);
            PatchFeature(typeof(EnemySnatcher), nameof(EnemySnatcher.DeathZapPlayerApply),
                nameof(AllowPonyTarget), false, false);
        }
    }
}
