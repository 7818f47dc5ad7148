/*
 * Host-side admin plugin for BepInEx that holds its settings, cached UI styles and per-level
 * references, and acts on players, team money, extraction points and the spawn catalog. Upgrade
 * levels are read from the StatsManager upgrade dictionaries and changed by sending a level
 * difference through PunManager's tester upgrade command. Player moves go through MoveNear, which
 * searches rings of floor spots around a destination and records used spots so a group move does
 * not stack bodies. Extraction opening picks an idle point and can recover a round left marked
 * active, while AllowExtractionRequest lets the host reject requests for points that are not idle
 * and unlocked. DiscoverSpawns rebuilds the spawn list from items, level valuables, surplus cash,
 * enemies and cosmetics, and marks it ready only when it is complete.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalleNo
{
    [BepInPlugin(Id, "NoxaraAdminMenu by Bravinex", Version)]
    public sealed partial class HostMenu : BaseUnityPlugin
    {
        bool catalogReady;
        string notesPath;
        string auditPath;
        Dictionary<string, string> notes;
        string noteFor;
        const int VisibleAuditRows = 150;
        ConfigEntry<bool> showPersonalStats;
        ConfigEntry<bool> showEnemyHealthBars;
        ConfigEntry<bool> showDamageNumbers;
        ConfigEntry<bool> showRadar;
        ConfigEntry<bool> readableNameTags;
        ConfigEntry<int> radarRange;
        ConfigEntry<int> enemyBarRange;
        ConfigEntry<bool> showMapValue;
        ConfigEntry<bool> showDeathMap;
        ConfigEntry<bool> showMinimapValuables;
        ConfigEntry<bool> showMinimapEnemies;
        ConfigEntry<bool> showMinimapHeads;
        ConfigEntry<bool> showMinimapItems;
        ConfigEntry<bool> showMinimapPlayers;
        ConfigEntry<bool> showMinimapCarts;
        ConfigEntry<bool> showMinimapExtraction;
        HudPanel statsPanel;
        HudPanel mapPanel;
        Camera minimapCamera;
        RenderTexture minimapTexture;
        LevelGenerator minimapLevel;
        Mesh minimapGeometry;
        Material minimapFloor;
        Material minimapOutline;
        CommandBuffer minimapDraw;
        int minimapLevelHandle;
        float nextMapFrame;
        bool healthHudSupported;
        bool nameTagsSupported;
        RoundDirector haulRound;
        int completedPoints;
        int settledHaul;
        int cachedMapValue;
        float mapValueRefresh;
        bool mapValuePending;
        Texture2D brand;
        ConfigEntry<bool> fullerShop;
        ConfigEntry<bool> truckItems;
        ConfigEntry<bool> unlimitedOrbs;
        ConfigEntry<bool> extraTruckHeal;
        ConfigEntry<bool> extraReviveHealth;
        ConfigEntry<bool> discountShop;
        ConfigEntry<int> stockMultiplier;
        ConfigEntry<int> pricePercent;
        ConfigEntry<int> truckHealBonus;
        ConfigEntry<int> reviveBonus;
        bool shopHook;
        bool truckHook;
        bool unlimitedOrbHook;
        bool truckHealHook;
        bool reviveHealHook;
        bool priceHook;
        /// <summary>
        /// Resource path of the valuable prefab used for the extraction confirm object; the marker
        /// string below shares the plugin Id's text.
        /// </summary>
        const string ExtractionClownResource = "valuables/03 medium/valuable manor clown";
        const float ConfirmClownSize = 0.55f;
        const string ConfirmClownMarker = "bravinex.repo.noxaraadminmenu.confirm";
        const float NosePressCooldown = 0.65f;
        const float MaxClownDrift = 0.65f;
        ExtractionClown extractionClown;
        ExtractionPoint clownFailedAt;
        ExtractionPoint clownPlacementAt;
        float clownRetryAt;
        GameObject clownPrefab;
        Bounds clownBounds;
        /// <summary>
        /// Photon event codes for extraction state, team and protection messages are 175, 176 and
        /// 173, so each message kind has its own code.
        /// </summary>
        const byte ExtractionStateEvent = 175;
        const float StateLeaseSeconds = 5f;
        const float GrabDistanceMeters = 6f;
        ExtractionButtonState confirmButton;
        int sentExtractionPoint;
        int remoteExtractionPoint;
        ConfirmState sentExtractionState;
        ConfirmState remoteExtractionState;
        float nextExtractionSync;
        float remoteExtractionUntil;
        bool extraSlotsSupported;
        bool fidelitySupported;
        ConfigEntry<bool> haulerNoLimit;
        ConfigEntry<bool> stickyGun;
        ConfigEntry<bool> cartFix;
        ConfigEntry<bool> crouchCrawlSprint;
        ConfigEntry<float> cartLoadFactor;
        ConfigEntry<KeyboardShortcut> crawlKey;
        bool haulerSupported;
        bool stickyGunSupported;
        bool cartFixSupported;
        bool movementSupported;
        float nextHaulerRefresh;
        /// <summary>
        /// Used both as the BepInPlugin id in the attribute above and as the identity string for
        /// this plugin.
        /// </summary>
        internal const string Id = "bravinex.repo.noxaraadminmenu";
        internal const string Version = "1.4.0";
        /// <summary>
        /// Static handle that static members such as AllowExtractionRequest use to read host state
        /// from the plugin object.
        /// </summary>
        internal static HostMenu Instance;
        ConfigEntry<KeyboardShortcut> hotkey;
        ConfigEntry<bool> showHud;
        ConfigEntry<bool> showAlerts;
        ConfigEntry<bool> showLevelValue;
        ConfigEntry<bool> showTabTotal;
        ConfigEntry<int> menuOpacity;
        ConfigEntry<int> hudOpacity;
        ConfigEntry<int> joinNoticeSeconds;
        ConfigEntry<int> maximumUpgrade;
        ConfigEntry<float> hudPositionX;
        ConfigEntry<float> hudPositionY;
        Room room;
        int masterActor;
        LevelGenerator level;
        float pollAt;
        bool open;
        bool forceClosed;
        bool manualLobby;
        bool lateJoin;
        bool available;
        bool friendsOnly;
        string conflict;
        string banPath;
        string moderatorPath;
        Action pending;
        bool wasSolo;
        bool? lastSteamAccept;
        LevelGenerator preparedLevel;
        LevelGenerator completionOwned;
        LevelGenerator startOwned;
        LevelGenerator layoutLevel;
        bool joinSupported;
        bool sceneTransition;
        Rect window;
        const int HudWindowId = 777104;
        Rect hudWindow;
        Vector2 hudAnchor;
        bool hudAnchorLoaded;
        bool hudMoved;
        Vector2 scroll;
        GUIStyle selectedTabStyle;
        GUIStyle title;
        GUIStyle caption;
        GUIStyle label;
        GUIStyle button;
        GUIStyle windowStyle;
        Action confirmation;
        string confirmationText;
        int tab;
        int spawnGroup;
        int spawnSize;
        int selectedActor;
        int spawnPage;
        Vector2 guestScroll;
        int upgradesFor;
        const string TeamProtocol = "noxara.team.1";
        const byte TeamEvent = 176;
        Rights myRights;
        int guestSelection;
        bool noteLoaded;
        ConfigEntry<bool> shareUpgrades;
        ConfigEntry<bool> sharedHealth;
        ConfigEntry<bool> confirmExtraction;
        ConfigEntry<bool> reviveHeads;
        ConfigEntry<bool> mergeOrbs;
        ConfigEntry<bool> infiniteAmmo;
        ConfigEntry<bool> unlimitedItemEnergy;
        bool itemEnergySupported;
        ConfigEntry<int> sharingChance;
        ConfigEntry<int> healthPercent;
        ConfigEntry<int> revivePercent;
        ConfigEntry<int> orbMergeLimit;
        bool upgradesSupported;
        bool packsSupported;
        bool confirmSupported;
        bool orbsSupported;
        bool ammoSupported;
        bool headsSupported;
        ExtractionPoint confirmedExtraction;
        ConfigEntry<bool> noSwapDrop;
        ConfigEntry<bool> preferOriginalSlot;
        ConfigEntry<float> swapWaitSeconds;
        bool noSwapDropSupported;
        static bool swapBypass;
        float nextOrbCheck;
        bool ownsOverlayCursor;
        bool savedCursorVisible;
        CursorLockMode savedCursorLock;
        PlayerAvatar equipmentOwner;
        float equipmentRefreshAt;
        const string CapabilityKey = "bravinex.noxaraadminmenu";
        const byte ProtectionEvent = 173;
        EnemyDirector ignoreDirector;
        bool godSupported;
        bool tumbleSupported;
        bool targetSupported;
        bool staminaSupported;
        float godUntil;
        float staminaUntil;
        float nextGrant;
        ConfigEntry<bool> keepSaves;
        bool saveHook;
        string saveRoot;
        string backupRoot;
        string[] saves;
        string[] backups;
        int soloPage;
        bool soloGod;
        bool soloStamina;
        LevelGenerator cosmeticCountLevel;
        float cosmeticScanAt;
        float nextEnemySpawn;
        bool enemySpawnInProgress;
        GUIStyle sectionTitle;
        GUIStyle hudTitle;
        GUIStyle railButton;
        GUIStyle railSelected;
        GUIStyle inputStyle;
        GUIStyle sliderTrack;
        GUIStyle sliderKnob;
        GUIStyle navigationButton;
        GUIStyle navigationSelected;
        float navigationWidth;
        Map markerMap;
        float nextMarkerScan;
        Sprite yellowDot;
        Texture2D dotTexture;

        static int UpgradeLevel(Upgrade upgrade, PlayerAvatar avatar)
        {
            // Returns 0 if stats are not loaded, the avatar is gone, it has no Steam id, or the
            // upgrade key has no dictionary.
            if (!StatsManager.instance || !avatar || string.IsNullOrEmpty(avatar.steamID) ||
                !StatsManager.instance.dictionaryOfDictionaries.TryGetValue(
                    upgrade.Key,
                    out var levels)) return 0;
            // Players with no entry in the dictionary count as level 0.
            return levels.GetValueOrDefault(avatar.steamID);
        }

        void ApplyUpgrade(PlayerAvatar avatar, Upgrade upgrade, int value)
        {
            // Does nothing unless the world, avatar, PunManager and stats are ready and the
            // upgrade has a dictionary to read the current level from.
            if (!AdminWorldReady || !avatar || !PunManager.instance ||
                !StatsManager.instance ||
                string.IsNullOrEmpty(avatar.steamID) ||
                !StatsManager.instance.dictionaryOfDictionaries.TryGetValue(
                    upgrade.Key,
                    out var levels)) return;
            var current = levels.GetValueOrDefault(avatar.steamID);
            // The cap is the larger of the current level and the configured maximum, so a level
            // already above the cap can be kept but not raised. With current 3, cap 10 and a
            // request of 15, the value becomes 10 and the difference 7 is sent.
            value = Mathf.Clamp(value, 0, UpgradeEditorMaximum(current));
            // The command takes a change, not a target level, so only the difference is sent; a
            // request equal to the current level sends nothing.
            var amount = value - current;
            if (amount == 0) return;
            // In solo the command method is called directly; otherwise it is sent as an RPC to
            // every client so all copies apply the same change.
            if (SoloRun)
                PunManager.instance.TesterUpgradeCommandRPC(
                    avatar.steamID, upgrade.GameName, amount);
            else PunManager.instance.photonView.RPC(
                "TesterUpgradeCommandRPC", RpcTarget.All,
                avatar.steamID, upgrade.GameName, amount);
        }

        /// <summary>
        /// Upper bound for the editor, never below the player's current level, so opening the
        /// editor cannot lower a level by clamping.
        /// </summary>
        int UpgradeEditorMaximum(int current) => Math.Max(current, maximumUpgrade.Value);

        void SelectedAction(int actor, Action<Member> action, bool needsAvatar = true)
        {
            // The action is queued, and the member is looked up again when it runs, because the
            // player may have left or respawned since the click.
            Queue(() =>
            {
                // When an avatar is needed it must exist, still belong to this actor number and
                // not be leaving; otherwise only a message is shown.
                if (!TryMember(actor, out var player) || (needsAvatar &&
                    (!player.Avatar || Actor(player.Avatar) != actor ||
                        player.State == MemberState.Leaving)))
                    Report("The player is unavailable or still loading.");
                else action(player);
            }, needsAvatar);
        }

        void Revive(PlayerAvatar avatar, int percent = 0)
        {
            // Needs a dead player whose death head, tumble and health parts exist; anything less
            // only reports that revive is unavailable.
            if (!AdminWorldReady || !avatar || !avatar.deadSet ||
                !avatar.playerDeathHead || !avatar.tumble || !avatar.playerHealth)
            {
                Report("Revive is unavailable until the player and death head are ready.");
                return;
            }
            // The death head's inExtractionPoint flag is set to true only around the Revive call,
            // and the finally block restores the saved value even if Revive throws.
            var saved = avatar.playerDeathHead.inExtractionPoint;
            try
            {
                avatar.playerDeathHead.inExtractionPoint = true;
                avatar.Revive(false);
            }
            finally { if (avatar.playerDeathHead) avatar.playerDeathHead.inExtractionPoint = saved; }
            // Heals to about percent of max health, minus one because the revived player already
            // has some health. With max 100 and 50 percent it heals 49, and Math.Max stops a tiny
            // percent from giving a negative amount.
            if (percent > 0) avatar.playerHealth.HealOther(
                Math.Max(0, avatar.playerHealth.maxHealth * percent / 100 - 1), true);
            // The player may still show as dead right after the call, so the message separates a
            // request from a confirmed revive.
            Report(avatar.deadSet ? "Revive requested. Check the player's status."
                : "Revive confirmed.");
        }

        void ReturnPlayerToTruck(PlayerAvatar avatar)
        {
            var truck = TruckSafetySpawnPoint.instance;
            if (!truck)
            {
                Report("This level has no truck spawn point.");
                return;
            }
            // A dead player's grabbable death head is teleported, and a living player is respawned
            // at the truck point. A dead player without a grabbable head is left where it is.
            var destination = truck.transform;
            if (avatar.deadSet && avatar.playerDeathHead && avatar.playerDeathHead.physGrabObject)
                avatar.playerDeathHead.physGrabObject.Teleport(
                    destination.position, destination.rotation);
            else if (!avatar.deadSet) avatar.Spawn(
                destination.position, destination.rotation);
        }

        void TeleportToPlayer(PlayerAvatar target)
        {
            var admin = PlayerAvatar.instance;
            if (!admin || !target || target == admin) return;
            // A dead target is reached through its death head, because the body is not where the
            // player is.
            var destination = target.deadSet && target.playerDeathHead
                ? target.playerDeathHead.transform : target.transform;
            // A new empty reserved list is passed because only one spot is needed.
            if (!MoveNear(admin, destination, new List<Vector3>()))
                Report("No clear floor beside that player.");
        }

        static bool MoveNear(
            PlayerAvatar avatar, Transform destination, List<Vector3> reserved)
        {
            // Fails for a missing destination, or for a dead avatar with no grabbable death head
            // to move.
            if (!destination || (avatar.deadSet && (!avatar.playerDeathHead ||
                !avatar.playerDeathHead.physGrabObject))) return false;
            // Tries 24 spots: three rings of eight at 45 degree steps, starting 90 degrees right
            // of the destination's facing, at radii 1.1, 1.95 and 2.8 m. For i = 10 the angle is
            // 90 + 2 × 45 = 180 degrees from facing and the radius is 1.1 + 1 × 0.85 = 1.95 m.
            for (var i = 0; i < 24; i++)
            {
                var offset = Quaternion.Euler(0f, destination.eulerAngles.y + 90f + i % 8 * 45f, 0f) *
                             Vector3.forward * (1.1f + i / 8 * 0.85f);
                // Casts down 2.5 m from 1 m above the spot with mask ~4, which skips layer 2,
                // Unity's Ignore Raycast layer. A hit normal with y below 0.75, about 41 degrees
                // of slope, is not floor.
                if (!Physics.Raycast(destination.position + offset + Vector3.up,
                        Vector3.down, out var floor, 2.5f, ~4, QueryTriggerInteraction.Ignore) ||
                    floor.normal.y < 0.75f) continue;
                var position = floor.point + Vector3.up * 0.15f;
                // Rejects spots within about 0.74 m (squared 0.55) of a spot already used in this
                // batch, and spots where a 0.24 m capsule from about 0.03 to 1.08 m above the
                // floor hits geometry.
                if (reserved.Any(other => (other - position).sqrMagnitude < 0.55f) ||
                    Physics.CheckCapsule(position + Vector3.up * 0.27f,
                        position + Vector3.up * 0.84f, 0.24f, ~4, QueryTriggerInteraction.Ignore))
                    continue;
                // A dead avatar keeps the destination's full rotation on its head, while a living
                // one is spawned turned only around the vertical axis.
                if (avatar.deadSet) avatar.playerDeathHead.physGrabObject.Teleport(
                    position, destination.rotation);
                else avatar.Spawn(position, Quaternion.Euler(
                    0f, destination.eulerAngles.y, 0f));
                // The spot is recorded so later players moved with the same list land elsewhere.
                reserved.Add(position);
                return true;
            }
            return false;
        }

        void ApplyGroupAction(GroupAction action)
        {
            if (!Ready) return;
            var admin = PlayerAvatar.instance;
            // ToTruck goes to the truck safety spawn. The other actions aim at the admin, or at
            // the admin's death head when the admin is dead; only the moving actions use this
            // target.
            var destination = action == GroupAction.ToTruck
                ? TruckSafetySpawnPoint.instance?.transform
                : admin && admin.deadSet && admin.playerDeathHead
                    ? admin.playerDeathHead.transform
                    : admin ? admin.transform : null;
            var moves = action == GroupAction.ToTruck || action == GroupAction.BringHere;
            if (moves && !destination) { Report("The destination is unavailable."); return; }
            var reserved = new List<Vector3>();
            var affected = 0;
            var skipped = 0;
            // Loops over a copy of the member keys, so the member collection can change while
            // players are acted on.
            foreach (var actor in members.Keys.ToArray())
            {
                // Members who are missing, bound to another actor, leaving or still waiting for
                // gameplay are counted as unavailable.
                if (!TryMember(actor, out var member) || !member.Avatar ||
                    Actor(member.Avatar) != actor || member.State == MemberState.Leaving ||
                    member.awaitingGameplay) { skipped++; continue; }
                var avatar = member.Avatar;
                if (moves)
                {
                    // BringHere leaves the local admin in place without counting them in either
                    // total.
                    if (action == GroupAction.BringHere && member.Player.IsLocal) continue;
                    if (!MoveNear(avatar, destination, reserved)) { skipped++; continue; }
                }
                else if (action == GroupAction.Heal)
                {
                    // Dead players, players with no health part and players already at full health
                    // are skipped without being counted as unavailable.
                    if (avatar.deadSet || !avatar.playerHealth ||
                        avatar.playerHealth.health >= avatar.playerHealth.maxHealth) continue;
                    avatar.playerHealth.HealOther(avatar.playerHealth.maxHealth);
                }
                else
                {
                    // The remaining action revives: living players are passed over, and dead
                    // players missing parts Revive needs count as unavailable.
                    if (!avatar.deadSet) continue;
                    if (!avatar.playerDeathHead || !avatar.tumble || !avatar.playerHealth)
                    {
                        skipped++;
                        continue;
                    }
                    Revive(avatar);
                }
                affected++;
            }
            // Revive also reports for each player, so this summary is the last message shown.
            Report($"Group action {action}: requested for {affected} player(s), {skipped} unavailable.");
        }

        void SetMoney(int amount, bool add)
        {
            if (!PunManager.instance || !StatsManager.instance)
            {
                Report("The team balance is still loading.");
                return;
            }
            // A missing currency stat is read as 0.
            var current = StatsManager.instance.runStats.GetValueOrDefault("currency");
            // The sum is done in long so adding to a large balance cannot overflow int before
            // clamping. Current 9,999,000 plus 5,000 gives 10,004,000, clamped to 9,999,999; a
            // negative amount can lower the balance, with a floor of 0.
            var requested = add ? (long)current + amount : amount;
            var value = (int)Math.Clamp(requested, 0L, 9999999L);
            // The value returned by SetRunStatSet is what gets shown and copied into the shop
            // total while in the shop.
            var actual = PunManager.instance.SetRunStatSet("currency", value);
            if (SemiFunc.RunIsShop() && ShopManager.instance)
                ShopManager.instance.totalCurrency = actual;
            Report($"Team money set to ${actual:N0}.");
        }

        void OpenExtraction()
        {
            var round = RoundDirector.instance;
            if (!round || !SemiFunc.RunIsLevel())
            {
                Report("Extraction points are only available in a loaded level.");
                return;
            }
            if (round.extractionPointsCompleted >= round.extractionPoints)
            {
                Report("All extraction points are complete. Return to the truck.");
                return;
            }
            // Keeps live, enabled, non-shop points. In multiplayer a point's view must also still
            // be the one Photon finds for its id.
            var points = round.extractionPointList
                .Where(go => (bool)go).Select(go => go.GetComponent<ExtractionPoint>())
                .Where(p => p && p.isActiveAndEnabled &&
                    !p.isShop && (SoloRun || (p.photonView &&
                        PhotonView.Find(p.photonView.ViewID) == p.photonView)))
                .ToArray();
            // A round can stay marked active after its current point is complete. It counts as
            // stale only when that point is complete and every point is idle or complete with no
            // state change pending.
            var current = round.extractionPointCurrent;
            // Reopen only after the round and every point are quiet.
            var stale = round.extractionPointActive && current && points.Contains(current) &&
                current.StateIs(ExtractionPoint.State.Complete) && !current.stateStart &&
                points.All(p => !p.settingState && p.stateSetTo == ExtractionPoint.State.None &&
                    (p.StateIs(ExtractionPoint.State.Idle) ||
                     p.StateIs(ExtractionPoint.State.Complete)));
            // A real activation in progress is left alone and only described.
            if (round.extractionPointActive && !stale)
            {
                Report(current && current.photonView
                    ? $"Already targeting {ExtractionLocation(current)} ({current.currentState})."
                    : "The round is activating an extraction point.");
                return;
            }
            var player = PlayerAvatar.instance;
            // Picks an idle point with no pending change; lock flags are ignored when recovering a
            // stale round. Because false sorts before true, the start-room point comes last, then
            // the nearest point to the local player wins, and the view id breaks ties so the
            // choice is repeatable.
            var point = points
                .Where(p => (stale || !p.isLocked) && p.StateIs(ExtractionPoint.State.Idle) &&
                    !p.settingState && p.stateSetTo == ExtractionPoint.State.None)
                .OrderBy(p => p.inStartRoom)
                .ThenBy(p => player ? (p.transform.position - player.transform.position).sqrMagnitude : 0f)
                .ThenBy(p => p.photonView ? p.photonView.ViewID : p.GetInstanceID())
                .FirstOrDefault();
            if (!point) { Report("No unused extraction point is available."); return; }
            // The stale active flag is cleared and points unlocked before the click, so the round
            // can accept a new point.
            if (stale)
            {
                round.extractionPointActive = false;
                round.ExtractionPointsUnlock();
            }
            point.OnClick();
            // The round may not take the point at once, so the message depends on whether it is
            // now current and active.
            Report(round.extractionPointCurrent == point && round.extractionPointActive
                ? "Opened " + ExtractionLocation(point) + "."
                : "Requested " + ExtractionLocation(point) + ".");
        }

        static string ExtractionLocation(ExtractionPoint point)
        {
            var player = PlayerAvatar.instance;
            // Labels the start-room point as the spawn extraction, other points by a positive view
            // id, and adds the distance in whole metres when a local player exists.
            var place = point.inStartRoom ? "the spawn extraction"
                : point.photonView && point.photonView.ViewID > 0
                    ? $"extraction #{point.photonView.ViewID}" : "extraction point";
            if (!player) return place;
            return $"{place}, {Vector3.Distance(player.transform.position, point.transform.position):0} m away";
        }

        static bool AllowExtractionRequest(RoundDirector __instance, int photonViewID)
        {
            // The __instance parameter name follows the Harmony patch convention. Non-hosts, other
            // directors and non-level scenes get true, so nothing is filtered there.
            if (Instance?.IsHost != true || __instance != RoundDirector.instance ||
                !SemiFunc.RunIsLevel()) return true;
            var view = PhotonView.Find(photonViewID);
            // For the host, the id must resolve to an enabled point in this round's list that is
            // unlocked, idle and has no pending state change.
            return view && view.TryGetComponent<ExtractionPoint>(out var point) &&
                point.isActiveAndEnabled && __instance.extractionPointList.Contains(point.gameObject) &&
                !point.isLocked && !point.settingState && point.stateSetTo == ExtractionPoint.State.None &&
                point.StateIs(ExtractionPoint.State.Idle);
        }

        void FinishExtraction(bool waiveQuota)
        {
            var round = RoundDirector.instance;
            // Works only while the round's current point is in the Active state.
            if (!round || !round.extractionPointActive || !round.extractionPointCurrent ||
                !round.extractionPointCurrent.StateIs(ExtractionPoint.State.Active))
            { Report("No extraction point is active."); return; }
            var point = round.extractionPointCurrent;
            // Without waiving, the haul goal must already be fetched and met, and completion then
            // goes through ConfirmExtractionPoint.
            if (!waiveQuota && (!point.haulGoalFetched || point.haulCurrent < point.haulGoal))
            { Report("The extraction quota has not been met."); return; }
            if (!waiveQuota) { ConfirmExtractionPoint(point); return; }
            // Waiving marks the point to complete right away and forces it into Extracting.
            point.isCompletedRightAway = true;
            point.StateSet(ExtractionPoint.State.Extracting);
            // If a state change is now pending or the point has left Active, the confirm object is
            // removed.
            if (point.settingState || !point.StateIs(ExtractionPoint.State.Active))
                RemoveExtractionClown();
        }

        void ResetSpawnCatalog()
        {
            // Previews are cleared with the list, and catalogReady stays false until
            // DiscoverSpawns finishes again.
            ClearPreviews();
            spawns.Clear();
            catalogReady = false;
        }

        void DiscoverSpawns()
        {
            // Starts from an empty catalog and stops there if the world is not ready.
            ResetSpawnCatalog();
            if (!AdminWorldReady) return;
            // One ordinal set is passed to every AddSpawnChoice call below, across items,
            // valuables and cash.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // Enabled items with a valid prefab are added; player and item upgrades are grouped
            // apart from other items.
            if (StatsManager.instance)
                foreach (var item in StatsManager.instance.itemDictionary.Values)
                    if (item && !item.disabled && item.prefab != null &&
                        item.prefab.IsValid())
                        AddSpawnChoice(item.itemName, item.prefab.ResourcePath,
                            item.itemType == SemiFunc.itemType.player_upgrade ||
                            item.itemType == SemiFunc.itemType.item_upgrade
                                ? "Upgrade Packs" : "Items",
                            "", item, null, null, seen);

            if (level.Level && level.Level.ValuablePresets != null)
                foreach (var preset in level.Level.ValuablePresets)
                {
                    if (!preset) continue;
                    // The seven size lists are read in a fixed order, and index i gets label
                    // SpawnSizes[i + 1], so preset.tiny uses SpawnSizes[1].
                    List<PrefabRef>[] groups = {
                        preset.tiny, preset.small, preset.medium, preset.big,
                        preset.wide, preset.tall, preset.veryTall };
                    for (var i = 0; i < groups.Length; i++)
                        if (groups[i] != null)
                            foreach (var prefab in groups[i])
                                if (prefab != null && prefab.IsValid())
                                    AddSpawnChoice(prefab.PrefabName, prefab.ResourcePath,
                                        "Valuables", SpawnSizes[i + 1],
                                        null, prefab, null, seen);
                }

            if (AssetManager.instance)
            {
                // Surplus small, medium and big use SpawnSizes[2] to [4], the same labels as
                // preset.small, medium and big above.
                var surplus = new[] {
                    AssetManager.instance.surplusValuableSmall,
                    AssetManager.instance.surplusValuableMedium,
                    AssetManager.instance.surplusValuableBig };
                for (var i = 0; i < surplus.Length; i++)
                    if (surplus[i]) AddSpawnChoice("Surplus cash " + SpawnSizes[i + 2],
                        "Valuables/" + surplus[i].name, "Cash Objects",
                        SpawnSizes[i + 2], null, null, surplus[i], seen);
            }

            AddEnemyChoices();
            AddCosmeticChoices();
            // Sorted by name ignoring case, and only then marked ready, so a partial list is never
            // flagged as ready.
            spawns.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            catalogReady = true;
        }
    }
}
