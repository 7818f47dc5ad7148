/*
 * Lets a host admit players into a level that is already generated, by holding back some
 * level-start RPCs and replaying them to each newcomer in order. Harmony transpilers built on
 * ChangeRpcRoute pass the target of selected RPC calls through route methods. For the current
 * level, these send the start, navigation and completion RPCs unbuffered and buffer the prefab
 * preloads, recording the level in startOwned, preparedLevel and completionOwned. RecordArrival
 * opens a Join entry and calls SetJoinability(false), ApplyHostAdmission keeps joining shut while
 * any entry is pending, and readiness hooks on the guest's RPCs set that entry's flags.
 * TickLateJoin moves each entry through avatar, layout, navigation, spawn, run data and completion
 * steps, removing it after the animation handshake or when the player leaves or the level changes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;

namespace CalleNo;

public sealed partial class HostMenu : BaseUnityPlugin
{
    /// <summary>
    /// Transpiler for the call that sends AllPlayerSpawnedRPC to AllBuffered; after it, that target
    /// passes through GenerationStartRoute before the call uses it.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> HoldBackGenerationStart(System.Collections.Generic.IEnumerable<CodeInstruction> source) => ChangeRpcRoute(source, "AllPlayerSpawnedRPC", RpcTarget.AllBuffered, nameof(GenerationStartRoute));

    static System.Collections.Generic.IEnumerable<CodeInstruction> HoldBackNavigation(System.Collections.Generic.IEnumerable<CodeInstruction> source) => ChangeRpcRoute(source, "NavMeshSetupRPC", RpcTarget.AllBuffered, nameof(NavigationRoute));
    /// <summary>
    /// Uses unbuffered All only when both GenerationStartRoute and PreloadRoute claimed the current
    /// generator. TickLateJoin then sends NavMeshSetupRPC to each joiner itself; in every other
    /// case the original buffered target is kept.
    /// </summary>
    static RpcTarget NavigationRoute(RpcTarget original) {
        var instance = Instance;
        return instance && instance.IsHost && instance.startOwned && instance.startOwned == LevelGenerator.Instance &&
            instance.preparedLevel == instance.startOwned ? RpcTarget.All : original;
    }
    /// <summary>
    /// Unbuffers the generation start for a level or shop run and records the generator in
    /// startOwned. A player arriving later then gets AllPlayerSpawnedRPC only from TickLateJoin,
    /// after UpdateLevelRPC has told them which level to build.
    /// </summary>
    static RpcTarget GenerationStartRoute(RpcTarget original) {
        var instance = Instance;
        if (!instance || !instance.joinSupported || !instance.IsHost || !LevelGenerator.Instance || !RunManager.instance ||
            (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())) return original;
        instance.startOwned = LevelGenerator.Instance;
        return RpcTarget.All;
    }
    /// <summary>
    /// Works the opposite way from the other routes: buffers the call whenever the feature is
    /// available and joining is supported during a level or shop run.
    /// </summary>
    static RpcTarget AnimationRoute(RpcTarget original) => Instance && Instance.available && Instance.joinSupported &&
        RunManager.instance && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop()) ? RpcTarget.AllBuffered : original;

    /// <summary>
    /// PrefabsLoadRPC is expected to target Others; PreloadRoute may upgrade it to OthersBuffered.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> BufferPreloads(System.Collections.Generic.IEnumerable<CodeInstruction> source) => ChangeRpcRoute(source, "PrefabsLoadRPC", RpcTarget.Others, nameof(PreloadRoute));
    static System.Collections.Generic.IEnumerable<CodeInstruction> HoldBackLevelCompletion(System.Collections.Generic.IEnumerable<CodeInstruction> source) => ChangeRpcRoute(source, "GenerateDone", RpcTarget.AllBuffered, nameof(CompletionRoute));
    /// <summary>
    /// Finds the single place where the RPC name is loaded and is directly followed by the expected
    /// RpcTarget constant, then inserts a call to the named route method. That method takes the
    /// constant from the stack and leaves its own result in its place. For example, ldstr
    /// "GenerateDone" followed by a load of AllBuffered becomes ldstr, constant, call
    /// CompletionRoute.
    /// </summary>
    static System.Collections.Generic.IEnumerable<CodeInstruction> ChangeRpcRoute(System.Collections.Generic.IEnumerable<CodeInstruction> source, string name, RpcTarget expected, string route) {
        var instructions = source.ToList();
        // Stops two short of the end, so index + 1 always exists; lists with fewer than three
        // instructions yield no candidates.
        var indexes = Enumerable.Range(0, Math.Max(0, instructions.Count - 2)).Where(index =>
            instructions[index].Is(OpCodes.Ldstr, name) && instructions[index + 1].LoadsConstant((long)expected)).ToArray();
        // Zero matches or several matches both fail the patch rather than rerouting the wrong
        // call.
        if (indexes.Length != 1) throw new InvalidOperationException("Unexpected RPC structure for " + name + ".");
        instructions.Insert(indexes[0] + 2, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HostMenu), route)));
        return instructions;
    }
    /// <summary>
    /// Acts only while the current generator has not finished. The preload is buffered for Others
    /// so a later joiner receives it, and preparedLevel marks this level as eligible for the
    /// unbuffered navigation and completion routes.
    /// </summary>
    static RpcTarget PreloadRoute(RpcTarget original) {
        var instance = Instance;
        if (instance == null || !instance.joinSupported || !instance.IsHost || !LevelGenerator.Instance ||
            LevelGenerator.Instance.Generated || (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())) return original;
        instance.preparedLevel = LevelGenerator.Instance;
        return RpcTarget.OthersBuffered;
    }
    /// <summary>
    /// Unbuffers GenerateDone only for the level PreloadRoute prepared, and records it in
    /// completionOwned; TickLateJoin sends GenerateDone to each joiner once they have spawned.
    /// </summary>
    static RpcTarget CompletionRoute(RpcTarget original) {
        var instance = Instance;
        if (instance == null || !instance.IsHost || !instance.joinSupported || !LevelGenerator.Instance ||
            instance.preparedLevel != LevelGenerator.Instance) return original;
        instance.completionOwned = LevelGenerator.Instance;
        return RpcTarget.All;
    }
    /// <summary>
    /// Shuts joining for the whole transition; TickLateJoin also pauses every pending join while
    /// sceneTransition is set.
    /// </summary>
    static void BeforeSceneTransition() {
        var instance = Instance;
        // The && binds first, so this returns when neither lateJoin nor manualLobby is enabled.
        if (instance == null || !instance.IsHost || !instance.lateJoin && !instance.manualLobby) return;
        instance.sceneTransition = true;
        instance.SetJoinability(false);
    }
    /// <summary>
    /// Runs only for a positive result on the host. Clears the start, navigation and completion
    /// RPCs that masterActor left buffered, and retires the lobby start room. It then
    /// network-destroys the local avatar's parent room, but only if every PhotonView under that
    /// parent is owned here and belongs to the avatar's own instantiation.
    /// </summary>
    static void RetireLocalAvatar(int __result) {
        var instance = Instance;
        PlayerAvatar avatar = PlayerAvatar.instance;
        if (__result <= 0 || !instance || !instance.IsHost) return;
        var networkManager = NetworkManager.instance;
        if (networkManager && networkManager.photonView && networkManager.photonView.ViewID > 0)
            PhotonNetwork.RemoveBufferedRPCs(networkManager.photonView.ViewID, "AllPlayerSpawnedRPC", new[] { instance.masterActor });
        var currentLevel = LevelGenerator.Instance;
        if (currentLevel && currentLevel.PhotonView && currentLevel.PhotonView.ViewID > 0) {
            PhotonNetwork.RemoveBufferedRPCs(currentLevel.PhotonView.ViewID, "NavMeshSetupRPC", new[] { instance.masterActor });
            PhotonNetwork.RemoveBufferedRPCs(currentLevel.PhotonView.ViewID, "GenerateDone", new[] { instance.masterActor });
        }
        instance.RetireLobbyStartRoom();
        if (!avatar || !avatar.photonView || !avatar.photonView.IsMine) return;
        // The avatar's InstantiationId leads to the root view of its network instantiation; that
        // root must be runtime-instantiated, owned here and sit under the avatar's parent.
        var rootView = PhotonView.Find(avatar.photonView.InstantiationId);
        if (!rootView || !rootView.IsMine || !rootView.isRuntimeInstantiated) return;
        Transform levelRoom = avatar.transform.parent;
        if (!levelRoom || !rootView.transform.IsChildOf(levelRoom) || levelRoom.GetComponentsInChildren<PhotonView>(true).Any(view => !view.IsMine ||
            view.InstantiationId != avatar.photonView.InstantiationId)) return;
        instance.Logger.LogInfo("Late Join: retiring outgoing host avatar " + avatar.photonView.ViewID + ".");
        PhotonNetwork.Destroy(levelRoom.gameObject);
    }
    /// <summary>
    /// Applies only when the current level is the lobby menu level and the lobby menu sits under
    /// LevelParent. Walks up to the direct child of LevelParent and network-destroys that subtree
    /// when it is one owned, runtime-instantiated room-view instantiation.
    /// </summary>
    void RetireLobbyStartRoom() {
        var currentLevel = LevelGenerator.Instance;
        var lobbyMenu = LobbyMenuOpen.instance;
        if (!currentLevel || !currentLevel.LevelParent || currentLevel.Level != RunManager.instance.levelLobbyMenu ||
            !lobbyMenu || !lobbyMenu.transform.IsChildOf(currentLevel.LevelParent.transform)) return;
        Transform start = lobbyMenu.transform;
        while (start.parent && start.parent != currentLevel.LevelParent.transform) start = start.parent;
        // IsChildOf also accepts the menu being LevelParent itself; in that case the walk starts
        // at LevelParent and this check returns.
        if (start.parent != currentLevel.LevelParent.transform) return;
        PhotonView[] views = start.GetComponentsInChildren<PhotonView>(true);
        if (views.Length == 0 || !views[0].IsRoomView || !views[0].isRuntimeInstantiated ||
            views.Any(view => !view.IsMine || view.InstantiationId != views[0].InstantiationId)) return;
        Logger.LogInfo("Late Join: retiring outgoing lobby room " + start.name + " (" + views[0].InstantiationId + ").");
        PhotonNetwork.Destroy(start.gameObject);
    }
    /// <summary>
    /// Returns false only while the host has pending joins for the tracked, already generated
    /// level, so the generator's initial roster spawn does not run again; joiners are spawned by
    /// StartLateSpawn instead.
    /// </summary>
    static bool AllowInitialRosterSpawn(LevelGenerator __instance) {
        var instance = Instance;
        return instance == null || !instance.IsHost || !__instance.Generated || __instance != instance.level || instance.joins.Count == 0;
    }
    /// <summary>
    /// Only ever turns an open request into closed, never the reverse. A pending join, a scene
    /// transition or forceClosed each keep the room shut, so at most one join is admitted at a
    /// time.
    /// </summary>
    static void ApplyHostAdmission(ref bool _open) {
        var instance = Instance;
        if (!_open || instance == null || !instance.IsHost || !instance.manualLobby && !instance.lateJoin) return;
        if (instance.forceClosed || instance.sceneTransition || instance.joins.Count > 0) _open = false;
    }
    /// <summary>
    /// Ignores the local player and banned players. In friends-only mode, anyone the host is not
    /// friends with is rejected before the late-join check.
    /// </summary>
    static void RecordArrival(Player newPlayer) {
        var instance = Instance;
        if (instance == null || !instance.IsHost || newPlayer == null || newPlayer.IsLocal || instance.IsBanned(newPlayer)) return;
        if (instance.friendsOnly && !IsHostFriend(newPlayer)) {
            instance.RejectArrival(newPlayer);
            return;
        }
        if (!instance.lateJoin || !instance.CanLateJoin) return;
        // Keyed by actor number, so a repeat arrival replaces the earlier entry. The 40-second
        // deadline only marks the join as slow; it never removes it.
        instance.joins[newPlayer.ActorNumber] = new Join {
            Player = newPlayer,
            Level = instance.level,
            Deadline = Time.unscaledTime + 40f
        };
        instance.Logger.LogInfo("Late Join " + newPlayer.ActorNumber + ": admitted to " + instance.level.Level.name + ".");
        instance.SetJoinability(false);
    }
    /// <summary>
    /// Each readiness hook records one flag through UpdateReadiness. Module readiness counts only
    /// for the generator the join was admitted to, and position readiness only after the host has
    /// sent the spawn.
    /// </summary>
    static void AvatarReady(PhotonMessageInfo _info) => UpdateReadiness(_info, join => join.ConnectedAvatar = true);
    static void ModulesReady(LevelGenerator __instance, PhotonMessageInfo _info) => UpdateReadiness(
        _info, join => { if (__instance == join.Level) join.ModulesReady = true; });
    static void PositionReady(LevelGenerator __instance, PhotonMessageInfo _info) => UpdateReadiness(
        _info, join => { if (__instance == join.Level && join.SpawnSent) join.PositionReady = true; });
    static void UpdateReadiness(PhotonMessageInfo info, Action<Join> record) {
        var instance = Instance;
        // The sender must hold a join entry, be the same Player object stored in it, and still be
        // that actor in the room.
        if (instance == null || !instance.IsHost || info.Sender == null || !instance.joins.TryGetValue(info.Sender.ActorNumber, out var join) ||
            join.Player != info.Sender || instance.room.GetPlayer(info.Sender.ActorNumber, false) != info.Sender) return;
        bool avatar = join.ConnectedAvatar, modules = join.ModulesReady, positioned = join.PositionReady;
        record(join);
        // Any flag change counts as progress: the deadline restarts 40 seconds out and the slow
        // warning may fire again later.
        if (avatar != join.ConnectedAvatar || modules != join.ModulesReady || positioned != join.PositionReady) {
            join.Deadline = Time.unscaledTime + 40f;
            join.Slow = false;
            instance.Logger.LogInfo("Late Join " + join.Player.ActorNumber + ": avatar=" + join.ConnectedAvatar + ", modules=" +
                join.ModulesReady + ", positioned=" + join.PositionReady + ".");
        }
    }
    /// <summary>
    /// Returns false only when the grabber view's owner is a pending late joiner. With no pending
    /// joins, or with a missing view or owner, it returns true.
    /// </summary>
    static bool WaitForInventory(int physGrabberPhotonViewID) {
        var instance = Instance;
        if (instance == null || !instance.IsHost || instance.joins.Count == 0) return true;
        PhotonView physGrabber = PhotonView.Find(physGrabberPhotonViewID);
        return !physGrabber || physGrabber.Owner == null || !instance.joins.ContainsKey(physGrabber.OwnerActorNr);
    }
    /// <summary>
    /// Runs on a guest whose inventory has not fetched its spots yet. Fills each empty slot with
    /// the InventorySpot of the same index found in the generator's scene, skipping indexes outside
    /// the slot list.
    /// </summary>
    static void RegisterGuestInventory(LevelGenerator __instance) {
        Inventory inventory = Inventory.instance;
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || !__instance.Generated || !inventory ||
            inventory.spotsFeched || (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())) return;
        var spots = inventory.GetAllSpots();
        foreach (InventorySpot spot in UnityEngine.Object.FindObjectsByType<InventorySpot>(FindObjectsSortMode.None)) {
            int index = spot.inventorySpotIndex;
            if (spot.gameObject.scene == __instance.gameObject.scene && index >= 0 && index <
                spots.Count && !spots[index]) inventory.InventorySpotAddAtIndex(spot, index);
        }
    }
    /// <summary>
    /// Registers a single spot, with the same guest-only and bounds rules, outside menu and arena
    /// levels.
    /// </summary>
    static void RegisterUsedGuestSlot(InventorySpot __instance) {
        Inventory inventory = Inventory.instance;
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || !inventory || inventory.spotsFeched ||
            !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || SemiFunc.MenuLevel() || SemiFunc.RunIsArena()) return;
        int index = __instance.inventorySpotIndex;
        if (index >= 0 && index < inventory.GetAllSpots().Count && !inventory.GetSpotByIndex(index)) inventory.InventorySpotAddAtIndex(__instance, index);
    }

    /// <summary>
    /// Advances each pending join by at most the steps currently possible, keeping progress in the
    /// Join flags so later ticks resume where this one stopped.
    /// </summary>
    void TickLateJoin() {
        // Iterates a copy, because entries are removed inside the loop.
        foreach (var entry in joins.ToArray()) {
            Join join = entry.Value;
            if (room.GetPlayer(entry.Key, false) != join.Player || join.Player.IsInactive) {
                joins.Remove(entry.Key);
                continue;
            }
            if (join.Level != level) {
                joins.Remove(entry.Key);
                continue;
            }
            // A failed step waits out RetryAt. Entries are still dropped above during a scene
            // transition, but nothing else is sent.
            if (sceneTransition || Time.unscaledTime < join.RetryAt) continue;
            if (!join.Slow && Time.unscaledTime > join.Deadline) {
                join.Slow = true;
                Logger.LogWarning("Late Join " + entry.Key + " still loading: avatar=" + join.ConnectedAvatar +
                    ", layout sent=" + join.ModulesSent + "/" + level.ModulesSpawnedTarget + ", modules=" + join.ModulesReady +
                    ", spawned=" + join.SpawnSent + ", positioned=" + join.PositionReady + ", completion=" + join.CompletionSent + ".");
            }
            if (!join.ConnectedAvatar) continue;
            // First releases the guest's generation by sending the current level, levelsCompleted
            // and gameOver, then the AllPlayerSpawnedRPC that was kept out of the buffer.
            if (!join.StartReleased) {
                PhotonView networkView = NetworkManager.instance ? NetworkManager.instance.photonView : null;
                RunManager run = RunManager.instance;
                if (!networkView || !Ready || !run.runManagerPUN || !run.runManagerPUN.photonView || !level.Level || level.Level != run.levelCurrent) continue;
                run.runManagerPUN.photonView.RPC("UpdateLevelRPC", join.Player, level.Level.name, run.levelsCompleted, run.gameOver);
                networkView.RPC("AllPlayerSpawnedRPC", join.Player);
                join.StartReleased = true;
                Logger.LogInfo("Late Join " + entry.Key + ": sent " + level.Level.name + " before releasing client level generation.");
            }
            try {
                if (!Ready) continue;
                // Layout is sent once. A failed SendModuleLayout keeps its ModulesSent count and
                // resumes from there on the next tick.
                if (!join.ModulesReady && !join.LayoutSent) {
                    if (!SendModuleLayout(join)) continue;
                    join.LayoutSent = true;
                    Logger.LogInfo("Late Join " + entry.Key + ": sent " + join.ModulesSent + " module connections and the level module count.");
                }
                if (!join.ModulesReady) continue;
                PlayerAvatar avatar = FindAvatar(join.Player);
                if (!avatar || !avatar.photonView || avatar.photonView.Owner != join.Player) continue;
                // Navigation waits until the guest reports modules ready and their avatar is found
                // owned by them.
                if (!join.NavigationSent) {
                    level.PhotonView.RPC("NavMeshSetupRPC", join.Player);
                    join.NavigationSent = true;
                    Logger.LogInfo("Late Join " + entry.Key + ": requested navigation build after module readiness.");
                }
                if (!join.SpawnSent) { if (!StartLateSpawn(avatar, join)) continue; join.SpawnSent = true; }
                if (join.SpawnSent && !join.CompletionSent) {
                    ApplyMissingTeamUpgrades(avatar);
                    // SendRunSnapshot returning false stops here, so completion is not sent until
                    // run data has gone out.
                    if (!SendRunSnapshot(join.Player)) continue;
                    PlayerHealth health = avatar.playerHealth;
                    if (health && health.photonView && !health.healthSet && !avatar.deadSet && IsSteamId(avatar.steamID) &&
                        avatar.steamID == join.Player.UserId) {
                        StatsManager stats = StatsManager.instance;
                        // The maximum is 100 plus the stored bonus, and the current value is
                        // clamped to 1..maximum; bonus 20 with stored health 0 gives 1 of 120. The
                        // update goes to every client.
                        int maximum = 100 + stats.GetPlayerMaxHealth(avatar.steamID);
                        int current = Mathf.Clamp(stats.GetPlayerHealth(avatar.steamID), 1, maximum);
                        health.photonView.RPC("UpdateHealthRPC", RpcTarget.All, current, maximum, false, false);
                    }
                    level.PhotonView.RPC("GenerateDone", join.Player);
                    join.CompletionSent = true;
                    Logger.LogInfo("Late Join " + entry.Key + ": sent level completion; spawn acknowledgement is informational.");
                }
                if (join.CompletionSent && avatar.levelAnimationCompleted) {
                    PlayerAvatar local = PlayerAvatar.instance;
                    if (!local || !local.photonView || !local.photonView.IsMine) continue;
                    // Holds the confirmation until the host's own level animation has finished or
                    // the game has reached the main state.
                    if (!local.levelAnimationCompleted && GameDirector.instance.currentState != GameDirector.gameState.Main) continue;
                    local.photonView.RPC("LoadingLevelAnimationCompletedRPC", join.Player);
                    SendExtractionSnapshot(join.Player);
                    StartCoroutine(SendObjectSnapshot(join));
                    if (members.TryGetValue(entry.Key, out Member member)) member.awaitingGameplay = level;
                    // Removing the entry ends the late join; from here the Member record tracks
                    // the player through awaitingGameplay.
                    joins.Remove(entry.Key);
                    Logger.LogInfo("Late Join " + entry.Key + ": guest animation acknowledged; resent host animation confirmation.");
                    AddHistory(Clean(join.Player.NickName) + " spawned in the current level.", false);
                }
            } catch (Exception exception) {
                // Any exception pauses only this join for 5 seconds; the flags already set are
                // kept.
                join.RetryAt = Time.unscaledTime + 5f;
                Logger.LogError("Late Join " + entry.Key + ": synchronization will retry. " + exception);
            }
        }
    }
    /// <summary>
    /// Needs a recorded layout for this generator whose entry count equals ModulesSpawnedTarget. A
    /// target of 0 skips the check and the loop and just sends a module count of 0.
    /// </summary>
    bool SendModuleLayout(Join join) {
        LevelGenerator level = join.Level;
        int amount = level.ModulesSpawnedTarget;
        if (amount > 0 && (layoutLevel != level || moduleLayout.Count != amount)) return false;
        while (join.ModulesSent < amount) {
            var layout = moduleLayout[join.ModulesSent];
            // A view that is missing or replaced stops the send without advancing ModulesSent.
            if (!layout.View || PhotonView.Find(layout.View.ViewID) != layout.View) return false;
            layout.View.RPC(layout.Method, join.Player, layout.Arguments);
            join.ModulesSent++;
        }
        level.PhotonView.RPC("ModuleAmountRPC", join.Player, amount);
        return true;
    }
    /// <summary>
    /// Returns false with no side effects if no spawn point exists or a missing death head or
    /// tumble cannot be created. Once it instantiates anything, it always returns true.
    /// </summary>
    bool StartLateSpawn(PlayerAvatar avatar, Join join) {
        Vector3[] occupied = GameDirector.instance.PlayerList
            .Where(player => player && player != avatar && player.spawned && !player.deadSet).Select(player => player.transform.position).ToArray();
        // Spawn points in the level's scene are ranked by their squared distance to the nearest
        // living spawned player. With nearest distances of 4 and 25 the second wins; with no other
        // players all score 0 and the first point is taken.
        Transform best = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None).Where(point => point && !point.debug &&
            point.gameObject.scene == level.gameObject.scene).Select(point => point.transform).OrderByDescending(transform =>
            occupied.Length == 0 ? 0f : occupied.Min(position => (position - transform.position).sqrMagnitude)).FirstOrDefault();
        if (!best) return false;
        // The death head and tumble objects are network-instantiated at physDisabledPosition and
        // linked to the avatar in both directions.
        if (!avatar.playerDeathHead || !avatar.tumble) {
            if (!AssetManager.instance || !level.PlayerDeathHeadPrefab || !level.PlayerTumblePrefab) return false;
            Vector3 position = AssetManager.instance.physDisabledPosition;
            if (!avatar.playerDeathHead) {
                PlayerDeathHead head = PhotonNetwork.Instantiate(level.PlayerDeathHeadPrefab.name, position, Quaternion.identity).GetComponent<PlayerDeathHead>();
                head.playerAvatar = avatar;
                avatar.playerDeathHead = head;
            }
            if (!avatar.tumble) {
                PlayerTumble tumble = PhotonNetwork.Instantiate(level.PlayerTumblePrefab.name, position, Quaternion.identity).GetComponent<PlayerTumble>();
                tumble.playerAvatar = avatar;
                avatar.tumble = tumble;
            }
        }
        if (ValuableDirector.instance && ValuableDirector.instance.PhotonView) {
            PhotonView directorView = ValuableDirector.instance.PhotonView;
            directorView.RPC("ValuablesTargetSetRPC", join.Player, 0);
            directorView.RPC("CosmeticWorldObjectTargetSetRPC", join.Player, 0);
            directorView.RPC("VolumesAndSwitchSetupRPC", join.Player);
        }
        // Replays each living, spawned player's position to the joiner only, before the joiner's
        // own avatar spawns.
        foreach (PlayerAvatar existing in GameDirector.instance.PlayerList) {
            if (!existing || existing == avatar || !existing.spawned || existing.deadSet || !existing.photonView) continue;
            existing.photonView.RPC("SpawnRPC", join.Player, existing.transform.position, existing.transform.rotation, false);
        }
        avatar.Spawn(best.position, best.rotation, false);
        Logger.LogInfo("Late Join " + join.Player.ActorNumber + ": spawned at " + best.name + " " + best.position + ".");
        return true;
    }
    /// <summary>
    /// Sends every StatsManager dictionary, repacked into Photon Hashtables, to the target alone,
    /// four per ReceiveSyncData call. The last call carries end = true: 10 dictionaries go out as
    /// 4, 4 and 2.
    /// </summary>
    bool SendRunSnapshot(Player target) {
        if (!IsHost || !StatsManager.instance || !PunManager.instance || !PunManager.instance.photonView) return false;
        PhotonView punView = PunManager.instance.photonView;
        var entries = StatsManager.instance.dictionaryOfDictionaries.ToArray();
        var chunk = new ExitGames.Client.Photon.Hashtable();
        for (int index = 0; index < entries.Length; index++) {
            var values = new ExitGames.Client.Photon.Hashtable();
            foreach (var item in entries[index].Value) values.Add(item.Key, item.Value);
            chunk.Add(entries[index].Key, values);
            bool end = index == entries.Length - 1;
            if (chunk.Count >= 4 || end) { punView.RPC("ReceiveSyncData", target, chunk, end); chunk = new ExitGames.Client.Photon.Hashtable(); }
        }
        // With no dictionaries nothing is sent and false is returned, so TickLateJoin retries on a
        // later tick.
        if (entries.Length == 0) return false;
        // Haul total and round goal follow the stats only when a RoundDirector exists; the round
        // start also needs its view.
        if (RoundDirector.instance) {
            var round = RoundDirector.instance;
            punView.RPC("SyncHaul", target, round.totalHaul);
            if (round.photonView) round.photonView.RPC("StartRoundRPC", target, round.haulGoal);
        }
        return true;
    }
}
