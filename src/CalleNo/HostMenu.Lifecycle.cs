/*
 * Runs the plugin's lifecycle and its per-frame host and guest loop. Awake binds settings and
 * loads the ban and moderator lists. Start looks for a conflicting plugin and, if there is none,
 * installs Harmony patches and Photon event handlers, which OnDestroy removes again. Update clears
 * session state whenever the room, master client or solo flag changes, then takes a guest path
 * that reads the crew or a host path that polls members, late join, lobby admission and modules
 * every quarter second. Menu actions are deferred through Queue and run at the end of Update only
 * after the room and level are checked again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using CalleNo.Util;

namespace CalleNo;

public sealed partial class HostMenu : BaseUnityPlugin
{
    /// <summary>
    /// True only for the host or a solo run, and only once the current level is fully loaded.
    /// Queued world actions check it again just before they run.
    /// </summary>
    private bool AdminWorldReady => (IsHost || SoloRun) && WorldLoaded;
    /// <summary>
    /// The level must be generated and must still be the live LevelGenerator singleton, with no
    /// restart or scene handoff in progress. This keeps actions out of half-loaded or outgoing
    /// scenes.
    /// </summary>
    private bool WorldLoaded => level && level.Generated && LevelGenerator.Instance == level &&
        RunManager.instance && !RunManager.instance.restarting && !RunManager.instance.SceneHandoffActive;

    private void Awake()
    {
        // Set before any patch is installed, because static hooks such as ObserveSteamLock and
        // RecordModule reach this object through Instance.
        Instance = this;
        hotkey = Config.Bind("Menu", "Hotkey", new KeyboardShortcut(KeyCode.F8));
        showHud = Config.Bind("HUD", "Team status", true);
        showLevelValue = Config.Bind("HUD", "Level and remaining map value", true);
        showTabTotal = Config.Bind("HUD", "Remaining value on Tab map", true);
        showAlerts = Config.Bind("HUD", "Join notifications", true);
        joinNoticeSeconds = Config.Bind("HUD", "Join notification seconds", 5, Range(1, 30));
        menuOpacity = Config.Bind("Appearance", "Menu opacity percent", 98, Range(20, 100));
        hudOpacity = Config.Bind("Appearance", "HUD opacity percent", 92, Range(20, 100));
        maximumUpgrade = Config.Bind("Upgrades", "Editor maximum", 100, Range(1, 1000));
        // One description is shared by both axes. Each value is a 0–1 fraction of the usable
        // screen, so X = 1 and Y = 0.20 place the HUD at the right edge, a fifth of the way along
        // the vertical axis.
        var position = new ConfigDescription("Position relative to the usable screen area.", new AcceptableValueRange<float>(0f, 1f));
        hudPositionX = Config.Bind("HUD", "Position X", 1f, position);
        hudPositionY = Config.Bind("HUD", "Position Y", 0.20f, position);
        // Both lists are tab-separated files next to the BepInEx config, named after the plugin
        // Id.
        banPath = Path.Combine(Paths.ConfigPath, Id + ".bans.tsv");
        moderatorPath = Path.Combine(Paths.ConfigPath, Id + ".moderators.tsv");
        // Loaded before any polling, so IsBanned already has the list when the first host poll
        // runs.
        ReadBans();
        ReadModerators();
        LoadAdministration();
        // The cursor patches go in during Awake, before the conflict check. The menu cursor
        // therefore still works in the reduced mode Update uses when the plugin is disabled.
        PatchFeature(typeof(CursorManager), nameof(CursorManager.Unlock), nameof(KeepOverlayCursorUnlocked));
        PatchFeature(typeof(MenuCursor), nameof(MenuCursor.Show), nameof(AllowNativeMenuCursor));
    }

    private void Start()
    {
        // Takes the name of the first other loaded plugin whose GUID and name match a known
        // overlapping feature. The plugin's own Id is excluded, so it never conflicts with itself.
        conflict = Chainloader.PluginInfos.Values.Select(p => p.Metadata)
            .Where(p => p.GUID != Id && IsConflictingPlugin(p.GUID, p.Name))
            .Select(p => p.Name).FirstOrDefault();
        if (conflict != null)
        {
            Logger.LogWarning($"Admin menu disabled. This profile already loads {conflict}.");
            // Returning here leaves available false. Update then only toggles the menu, and
            // OnDestroy skips the event unsubscription.
            return;
        }
        available = true;
        RegisterProtectionPatches();
        // Sets joinSupported only if every late-join patch installs. The log line at the end of
        // Start reports the result.
        RegisterLateJoinPatches();
        PatchFeature(typeof(SteamLobbyManager), nameof(SteamLobbyManager.LockLobby), nameof(ObserveSteamLock), true);
        PatchFeature(typeof(SteamLobbyManager), nameof(SteamLobbyManager.UnlockLobby), nameof(ObserveSteamUnlock), true);
        RegisterOptions();
        RegisterSaveLibrary();
        RegisterEconomy();
        RegisterExtraSlots();
        RegisterNoSwapDrop();
        RegisterBetterHud();
        RegisterFidelity();
        RegisterGameplayModules();
        PatchFeature(typeof(ValuableDirector), nameof(ValuableDirector.SpawnValuable), nameof(MarkLootVolume), true);
        // These three handlers are subscribed only on this path, which is why OnDestroy removes
        // them only when available is true.
        PhotonNetwork.NetworkingClient.EventReceived += ReceiveProtection;
        PhotonNetwork.NetworkingClient.EventReceived += OnTeamEvent;
        PhotonNetwork.NetworkingClient.EventReceived += ReceiveExtractionState;
        Logger.LogInfo($"NoxaraAdminMenu by Bravinex {Version}, game {typeof(LevelGenerator).Assembly.ManifestModule.ModuleVersionId}, Late Join: {joinSupported}");
    }

    private static bool IsConflictingPlugin(string id, string name)
    {
        // GUID and name are joined, stripped of spaces and underscores, and lowercased. For
        // example, a name of "Late_Join Plus" becomes "latejoinplus" and matches "latejoin".
        string n = (id + name).Replace(" ", "").Replace("_", "").ToLowerInvariant();
        return n.Contains("latejoin") || n.Contains("repoadminmenu") || n.Contains("bravinexmod") ||
            n.Contains("teamstatus") || n.Contains("moreplayers") || n.Contains("robounion");
    }

    private void OnDestroy()
    {
        ClearValuableMarkers();
        ReleaseMinimap();
        DisposeTerminalStyles();
        ReleaseOverlayCursor();
        RestoreExtractionButton();
        ResetExtractionClown();
        ClearPreviews();
        if (brand) Destroy(brand);
        ClearOwnedEnemyIgnores();
        // Mirrors Start: the handlers were added only when no conflict was found.
        if (available)
        {
            PhotonNetwork.NetworkingClient.EventReceived -= ReceiveProtection;
            PhotonNetwork.NetworkingClient.EventReceived -= OnTeamEvent;
            PhotonNetwork.NetworkingClient.EventReceived -= ReceiveExtractionState;
        }
        joinPatches.UnpatchSelf();
        patches.UnpatchSelf();
        fidelityPatches.UnpatchSelf();
        // Cleared last. Static hooks test Instance, so after this they do nothing.
        Instance = null;
    }

    private void Update()
    {
        // Reduced mode after a conflict: only the hotkey, Escape and cursor handling run.
        if (!available)
        {
            if (hotkey.Value.IsDown()) open = !open;
            if (open && Input.GetKeyDown(KeyCode.Escape)) open = false;
            UpdateOverlayCursor();
            return;
        }
        Room current = PhotonNetwork.CurrentRoom;
        bool solo = SoloRun;
        // A change of master client counts as a new session, because host rights move with it. The
        // solo flag is compared too, so switching between solo and networked play also resets
        // everything.
        if (room != current || masterActor != (current?.MasterClientId ?? 0) || wasSolo != solo)
        {
            // Everything keyed to the old room, its actors or its grants is discarded, so no state
            // carries over into the next session.
            wasSolo = solo; soloPage = 0; soloGod = soloStamina = false;
            room = current; masterActor = current?.MasterClientId ?? 0;
            members.Clear(); guestCrew.Clear(); pollAt = 0;
            grants.Clear(); deliveredGrants.Clear(); lastCommand.Clear();
            myRights = Rights.None; guestSelection = 0; guestPage = GuestPage.Settings;
            noteLoaded = false; friendsOnly = false; rejectedArrivals.Clear(); admittedActors.Clear(); guestScroll = Vector2.zero; history.Clear();
            ResetProtection();
            ResetLateJoin();
            ResetModuleScene();
            ResetTeamCredits();
            manualLobby = forceClosed = lateJoin = open = false; confirmation = pending = null; selectedActor = 0;
            // Publishes this client's version and team-protocol support as player properties that
            // other clients can read.
            if (room != null)
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [CapabilityKey] = Version, [TeamProtocol] = true });
            // initial = true keeps players who are already in the room from being logged as new
            // arrivals.
            PollMembers(true);
        }
        TickClientGameplay();
        // Runs once per new LevelGenerator. RemoveWhere(v => !v) drops loot volumes whose Unity
        // objects were destroyed with the old scene.
        if (level != LevelGenerator.Instance)
        {
            level = LevelGenerator.Instance;
            mapValueRefresh = 0;
            sceneTransition = false;
            ResetSpawnCatalog();
            ResetModuleScene();
            confirmation = pending = null;
            haulRound = null;
            usedLootVolumes.RemoveWhere(v => !v);
            if (IsHost) CancelObsoleteJoins();
        }
        // Guest path: a client that is neither host nor solo only reads the crew and uses its own
        // pages. It never reaches the host polling or the pending action.
        if (!IsHost && !solo)
        {
            if (room != null && Time.unscaledTime >= pollAt)
            {
                // Throttled to four reads per second on unscaled time, so polling continues even
                // when the game's time scale is zero.
                pollAt = Time.unscaledTime + 0.25f;
                ReadGuestCrew();
            }
            if (room != null && hotkey.Value.IsDown()) open = !open;
            if (room == null || Input.GetKeyDown(KeyCode.Escape)) open = false;
            // A page can stop being available when rights change. The view then falls back to
            // Settings, and any open confirmation is dropped.
            if (!CanShowGuestPage(guestPage))
            {
                guestPage = GuestPage.Settings;
                guestScroll = Vector2.zero;
                confirmation = null;
            }
            UpdateOverlayCursor();
            if (open) CaptureInput();
            else confirmation = null;
            return;
        }
        // Solo non-host runs skip this block but still reach the menu handling and the pending
        // action below.
        if (IsHost && Time.unscaledTime >= pollAt)
        {
            pollAt = Time.unscaledTime + 0.25f;
            // The first exception skips the remaining ticks for this poll. The catch then delays
            // the next poll by 2 seconds instead of 0.25.
            try
            {
                PollMembers();
                PollRoundHaul();
                TickLateJoin();
                TickLobbyAdmission();
                RefreshProtectionGrants();
                UpdateEnemyIgnoreList();
                TickExtractionClown();
                SyncExtractionState();
                TickOptions();
                TickGameplayModules();
            }
            catch (Exception e)
            {
                Logger.LogError(e);
                pollAt = Time.unscaledTime + 2f;
                // After a failure, late join is shut off and the lobby is forced closed.
                // TickLobbyAdmission then keeps rejecting joins until the host reopens the lobby.
                if (lateJoin)
                {
                    lateJoin = false;
                    manualLobby = forceClosed = true;
                    SetJoinability(false);
                    AddHistory("Late Join locked after a runtime error. See the BepInEx log.");
                }
            }
        }
        if (hotkey.Value.IsDown()) open = !open;
        if (open && Input.GetKeyDown(KeyCode.Escape)) open = false;
        UpdateOverlayCursor();
        if (open) CaptureInput(); else confirmation = null;
        // pending is cleared before the action runs, so the action can queue a follow-up. An
        // exception becomes a status message instead of breaking Update.
        Action action = pending;
        pending = null;
        if (action != null)
        {
            try { action(); }
            catch (Exception e) { Report("Action failed. See the BepInEx log."); Logger.LogError(e); }
        }
    }

    /// <summary>
    /// Each disable lasts 0.12 seconds and is renewed every frame while the menu is open. Game
    /// controls therefore return within about 0.12 seconds after the menu closes.
    /// </summary>
    private void CaptureInput()
    {
        if (InputManager.instance)
        {
            InputManager.instance.DisableControlsExcept(0.12f, allowedInputs);
            InputManager.instance.DisableAiming(0.12f);
            InputManager.instance.DisableMovement(0.12f);
        }
        if (PlayerController.instance) PlayerController.instance.InputDisable(0.12f);
    }

    /// <summary>
    /// Only one action can wait at a time, and further calls are ignored until Update consumes it.
    /// The room, level and solo flag are captured now and compared when the action runs.
    /// </summary>
    private void Queue(Action action, bool world = true)
    {
        bool solo = SoloRun;
        if ((!IsHost && !solo) || pending != null) return;
        Room origin = room;
        LevelGenerator originLevel = level;
        pending = () =>
        {
            // Cancels the action if the mode (solo or host) changed, or if the room changed. World
            // actions are also cancelled if the level is no longer ready or has been replaced.
            if ((solo ? !SoloRun : !IsHost) || room != origin || (world && (!AdminWorldReady || originLevel != level)))
            {
                Report("Action cancelled because the lobby or level changed.");
                return;
            }
            action();
        };
    }

    /// <summary>
    /// Reuses the Member objects already in guestCrew, fills them in order, then trims the list.
    /// With 4 entries and 3 active players, index 3 is removed.
    /// </summary>
    private void ReadGuestCrew()
    {
        int count = 0;
        foreach (Player player in room.Players.Values.Where(p => !p.IsInactive))
        {
            if (count == guestCrew.Count) guestCrew.Add(new Member());
            Member member = guestCrew[count++];
            member.Player = player;
            member.Name = Clean(player.NickName);
            PlayerAvatar avatar = FindAvatar(player);
            // A missing avatar counts as Missing, deadSet as Dead, spawned as Alive, and anything
            // else as Missing.
            member.State = !avatar ? MemberState.Missing : avatar.deadSet ? MemberState.Dead : avatar.spawned ? MemberState.Alive : MemberState.Missing;
        }
        if (count < guestCrew.Count) guestCrew.RemoveRange(count, guestCrew.Count - count);
    }

    private void PollMembers(bool initial = false)
    {
        if (!IsHost) return;
        // Keyed by actor number, which Photon keeps unique within a room. Inactive players count
        // as gone.
        Dictionary<int, Player> connected = PhotonNetwork.PlayerList.Where(p => !p.IsInactive).ToDictionary(p => p.ActorNumber);
        // ToArray takes a snapshot, because entries are removed from members inside the loop.
        foreach (int actor in members.Keys.Where(id => !connected.ContainsKey(id)).ToArray())
        {
            AddHistory($"{members[actor].Name} left the lobby.");
            ForgetPlayer(actor);
            rejectedArrivals.Remove(actor);
            admittedActors.Remove(actor);
            members.Remove(actor);
            if (selectedActor == actor) selectedActor = 0;
        }
        foreach (Player player in connected.Values)
        {
            int actor = player.ActorNumber;
            if (!members.TryGetValue(actor, out Member member))
            {
                member = new Member { Player = player, Name = Clean(player.NickName), JoinedAt = Time.unscaledTime, StateAt = Time.unscaledTime };
                members.Add(actor, member);
                if (!initial) AddHistory($"{member.Name} joined the lobby.", true);
            }
            // Rejected or banned players are kicked and skipped, so they never get an avatar, a
            // moderator grant or state tracking.
            if (rejectedArrivals.Contains(actor) || IsBanned(player))
            {
                RejectArrival(player);
                continue;
            }
            // Friends-only rejects only players who were never admitted. Switching it on therefore
            // does not remove people already in the lobby.
            if (friendsOnly && !admittedActors.Contains(actor) && !IsHostFriend(player))
            {
                RejectArrival(player);
                continue;
            }
            admittedActors.Add(actor);
            PlayerAvatar avatar = FindAvatar(player);
            RefreshModeratorGrant(player);
            // Keeps the avatar only when its PhotonView is owned by this exact player.
            member.Avatar = avatar && avatar.photonView && avatar.photonView.Owner == player ? avatar : null;
            if (member.awaitingGameplay)
            {
                // The wait ends on a level change, a death, or real movement input. A squared
                // magnitude of 0.01 means an input length of 0.1.
                if (member.awaitingGameplay != level || (member.Avatar && (member.Avatar.deadSet || member.Avatar.InputDirectionRaw.sqrMagnitude > 0.01f)))
                    member.awaitingGameplay = null;
            }
            // A player who is still in joins reads as Missing even if spawned, so a late joiner's
            // transient avatar produces no death or revive messages.
            MemberState state = Ready && member.Avatar && member.Avatar.spawned && !joins.ContainsKey(actor)
                ? member.Avatar.deadSet ? MemberState.Dead : MemberState.Alive : MemberState.Missing;
            if (member.State != state)
            {
                // Only death and a Dead-to-Alive change are logged. A Missing-to-Alive change,
                // such as a normal spawn, is silent.
                if (state == MemberState.Dead) AddHistory($"{member.Name} died.");
                if (state == MemberState.Alive && member.State == MemberState.Dead) AddHistory($"{member.Name} was revived.");
                member.State = state;
                member.StateAt = Time.unscaledTime;
            }
        }
    }

    /// <summary>
    /// Confirms the actor is still the same active, admitted and unbanned player in the current
    /// room before a host action targets them.
    /// </summary>
    private bool TryMember(int actor, out Member member)
    {
        member = null;
        return IsHost && members.TryGetValue(actor, out member) &&
            !member.Player.IsInactive && room.GetPlayer(actor, false) == member.Player &&
            !rejectedArrivals.Contains(actor) && !IsBanned(member.Player);
    }

    private void AddHistory(string message, bool alert = false)
    {
        Audit(message);
        history.Add(new HistoryEntry
        {
            Time = DateTime.Now,
            Text = message,
            AlertUntil = alert ? Time.unscaledTime + joinNoticeSeconds.Value : 0
        });
        // The list is capped at 100 entries by dropping the oldest.
        if (history.Count > 100) history.RemoveAt(0);
    }

    private void Report(string message)
    {
        status = message;
        Audit(message);
        Logger.LogInfo(message);
    }

    private static bool IsSteamId(string text)
    {
        // NumberStyles.None accepts digits only, with no sign, whitespace or separators. The
        // number must also fall inside the fixed inclusive range.
        return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) &&
            id >= 76561197960265728UL && id <= 76561202255233023UL;
    }

    private static PlayerAvatar FindAvatar(Player player)
    {
        return player != null && GameDirector.instance
            ? GameDirector.instance.PlayerList.FirstOrDefault(a => a && a.photonView && a.photonView.Owner == player)
            : null;
    }

    /// <summary>
    /// The local player can never be banned, even if their ID is listed.
    /// </summary>
    private bool IsBanned(Player player) => player != null && !player.IsLocal && IsSteamId(player.UserId) && bans.ContainsKey(player.UserId);

    private static bool IsHostFriend(Player player)
    {
        // The local player always counts as a friend. ulong.Parse cannot fail here because
        // IsSteamId has already accepted the same text.
        return player.IsLocal || (SteamClient.IsValid && IsSteamId(player.UserId) &&
            new Friend(ulong.Parse(player.UserId, CultureInfo.InvariantCulture)).IsFriend);
    }

    private void RejectArrival(Player player)
    {
        // rejectedArrivals.Add returns false for an actor already rejected, so the kick and the
        // history entry happen once per actor until PollMembers forgets them on leave.
        if (!NetworkManager.instance || !rejectedArrivals.Add(player.ActorNumber)) return;
        NetworkManager.instance.KickPlayer(player);
        AddHistory(Clean(player.NickName) + (IsBanned(player) ? " is on the ban list." : " could not join the friends-only lobby."));
    }

    private static string Clean(string s) =>
        string.IsNullOrWhiteSpace(s) ? "Player" : new string(s.Where(c => !char.IsControl(c)).Take(64).ToArray());

    private void ReadBans()
    {
        try
        {
            // Entries read before a failure stay in bans, and the error is only logged.
            foreach (var ban in BanListStore.Read(banPath, IsSteamId))
                bans[ban.Key] = Clean(ban.Value);
        }
        catch (Exception e) { Logger.LogError("Could not load ban list: " + e.Message); }
    }

    private void SetBan(string id, string name)
    {
        // Passing a null name removes the ban. The file is written from a copy first, so if Write
        // throws, the in-memory list is unchanged.
        if (!IsSteamId(id)) throw new InvalidOperationException("Invalid Steam ID.");
        var next = new Dictionary<string, string>(bans, StringComparer.Ordinal);
        if (name == null) next.Remove(id); else next[id] = Clean(name);
        BanListStore.Write(banPath, next);
        bans.Clear();
        foreach (var ban in next) bans.Add(ban.Key, ban.Value);
    }

    private void ApplyLimit(int requested)
    {
        if (!GameManager.instance || (!room.IsOpen && sceneTransition)) { Report("The player limit is locked during the level transition."); return; }
        // The limit can be set from the current player count up to the Photon maximum. With 3
        // players and a maximum of 10, 2 is rejected and 3 to 10 are accepted.
        if (requested < room.PlayerCount || requested > GameManager.instance.maxPlayersPhoton)
        {
            Report($"Enter a limit from {room.PlayerCount} to {GameManager.instance.maxPlayersPhoton}.");
            return;
        }
        GameManager.instance.SetMaxPlayers(requested);
        Report("Requested player limit: " + requested + ". Check both live limits below.");
    }

    private static string SteamMemberLimit()
    {
        if (!SteamLobbyManager.instance) return "not connected";
        Lobby lobby = SteamLobbyManager.instance.currentLobby;
        // A lobby with an invalid Id is reported as not connected instead of showing a member
        // count.
        return lobby.Id.IsValid ? lobby.MaxMembers.ToString(CultureInfo.InvariantCulture) : "not connected";
    }

    private static bool InEntryLobby => RunManager.instance &&
        (SemiFunc.RunIsLobbyMenu() || SemiFunc.RunIsLobby());

    private void TickLobbyAdmission()
    {
        // Does nothing unless the host manages the lobby manually or late join is on. Joins stay
        // closed while force-closed, during a scene transition, or while any join is still in
        // progress.
        if (!manualLobby && !lateJoin) return;
        bool accept = !forceClosed && !sceneTransition && joins.Count == 0 &&
            ((InEntryLobby && !RunManager.instance.restarting && !RunManager.instance.SceneHandoffActive) ||
                (lateJoin && CanLateJoin));
        SetJoinability(accept);
    }

    private void SetJoinability(bool accept)
    {
        if (!IsHost) return;
        if (room.IsOpen != accept) PhotonNetwork.SetRoomOpen(accept);
        // The room is publicly listed only when it accepts players, is not friends-only, and the
        // game is set to random matchmaking.
        bool listed = accept && !friendsOnly && GameManager.instance && GameManager.instance.connectRandom;
        if (room.IsVisible != listed) room.IsVisible = listed;
        if (SteamLobbyManager.instance && SteamClient.IsValid)
        {
            var lobby = SteamLobbyManager.instance.currentLobby;
            // Steam is called only when the accept state changes, or when the lobby's privacy
            // disagrees with listed. This avoids repeating the calls every tick.
            if (lobby.Id.IsValid && lobby.IsOwnedBy(SteamClient.SteamId) &&
                (lastSteamAccept != accept || (accept && SteamLobbyManager.instance.privateLobby == listed)))
            {
                if (accept)
                {
                    // Lobby data is rewritten only when the stored room name or region no longer
                    // matches the live Photon room.
                    if (lobby.GetData("RoomName") != room.Name || lobby.GetData("Region") != PhotonNetwork.CloudRegion)
                        SteamLobbyManager.instance.SetLobbyData(room.Name);
                    SteamLobbyManager.instance.UnlockLobby(listed);
                }
                else SteamLobbyManager.instance.LockLobby();
                lastSteamAccept = accept;
            }
        }
    }

    private static void ObserveSteamLock()
    {
        // Together with ObserveSteamUnlock, keeps lastSteamAccept in step when the game itself
        // locks or unlocks the lobby. SetJoinability's change check then compares against the real
        // lobby state.
        if (Instance && Instance.IsHost) Instance.lastSteamAccept = false;
    }

    private static void ObserveSteamUnlock()
    {
        if (Instance && Instance.IsHost) Instance.lastSteamAccept = true;
    }

    /// <summary>
    /// Late join needs the current level to have passed through all three hold-back stages
    /// (prepared, completion and start), and the run must be in a level or the shop.
    /// </summary>
    private bool CanLateJoin => joinSupported && Ready && preparedLevel == level &&
        completionOwned == level && startOwned == level && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop());

    private void RegisterLateJoinPatches()
    {
        // All or nothing: a missing target throws, every late-join patch is removed, and
        // joinSupported stays false.
        try
        {
            PatchJoin(typeof(LevelGenerator), nameof(LevelGenerator.PrefabsPrepare), nameof(BufferPreloads), true);
            PatchJoin(typeof(LevelGenerator), nameof(LevelGenerator.Generate), nameof(HoldBackLevelCompletion), true);
            PatchRoute(typeof(NetworkManager), nameof(NetworkManager.Update), nameof(HoldBackGenerationStart));
            PatchRoute(typeof(LevelGenerator), "NavMeshSetup", nameof(HoldBackNavigation));
            PatchJoin(typeof(Module), nameof(Module.ModuleConnectionSet), nameof(RecordModule));
            PatchJoin(typeof(Module), nameof(Module.ModuleConnectionSetMega), nameof(RecordMegaModule));
            PatchRoute(typeof(PlayerAvatar), nameof(PlayerAvatar.LoadingLevelAnimationCompleted), nameof(BufferAnimation));
            PatchJoin(typeof(NetworkManager), nameof(NetworkManager.OnPlayerEnteredRoom), nameof(RecordArrival));
            PatchJoin(typeof(NetworkManager), nameof(NetworkManager.PlayerSpawnedRPC), nameof(AvatarReady));
            PatchJoin(typeof(LevelGenerator), "ModulesReadyRPC", nameof(ModulesReady));
            PatchJoin(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawnedRPC), nameof(PositionReady));
            PatchJoin(typeof(RunManager), nameof(RunManager.RestartScene), nameof(BeforeSceneTransition), prefix: true);
            PatchJoin(typeof(RunManager), nameof(RunManager.SceneHandoffFirstLegBegin), nameof(RetireLocalAvatar));
            PatchJoin(typeof(LevelGenerator), nameof(LevelGenerator.PlayerSpawn), nameof(AllowInitialRosterSpawn), prefix: true);
            PatchJoin(typeof(ItemEquippable), "RPC_RequestEquip", nameof(WaitForInventory), prefix: true);
            PatchJoin(typeof(LevelGenerator), "GenerateDoneApply", nameof(RegisterGuestInventory));
            PatchJoin(typeof(InventorySpot), "HandleInput", nameof(RegisterUsedGuestSlot), prefix: true);
            PatchJoin(typeof(PhotonNetwork), nameof(PhotonNetwork.SetRoomOpen), nameof(ApplyHostAdmission), prefix: true);
            joinSupported = true;
        }
        catch (Exception e)
        {
            joinPatches.UnpatchSelf();
            Logger.LogError("Late Join disabled because the game's loading path could not be verified. " + e);
        }
    }

    private void PatchJoin(Type type, string target, string patch, bool iterator = false, bool prefix = false)
    {
        // A missing target throws, which triggers the rollback in RegisterLateJoinPatches.
        MethodInfo method = AccessTools.Method(type, target) ?? throw new MissingMethodException(type.Name, target);
        var source = new HarmonyMethod(typeof(HostMenu), patch);
        if (iterator)
        {
            // Coroutine targets are patched in the enumerator's MoveNext, where their body runs,
            // so the transpiler sees the real steps.
            MethodInfo next = AccessTools.EnumeratorMoveNext(method) ?? throw new MissingMethodException(target, "MoveNext");
            joinPatches.Patch(next, transpiler: source);
        }
        else if (prefix) joinPatches.Patch(method, prefix: source);
        else joinPatches.Patch(method, postfix: source);
    }

    private void PatchRoute(Type type, string method, string hook)
    {
        // Route hooks are always transpilers that rewrite the body of the named method.
        joinPatches.Patch(AccessTools.Method(type, method), transpiler: new HarmonyMethod(typeof(HostMenu), hook));
    }

    /// <summary>
    /// Harmony binds arguments by parameter name, so these names must match the target method's
    /// parameters exactly.
    /// </summary>
    private static void RecordModule(Module __instance, bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        Instance?.RememberModule(__instance, nameof(Module.ModuleConnectionSetRPC), _top, _bottom, _right, _left, _first);
    }

    private static void RecordMegaModule(Module __instance, bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot,
        bool _botRight, bool _botLeft, bool _leftTop, bool _leftBot, bool _first)
    {
        Instance?.RememberModule(__instance, nameof(Module.ModuleConnectionSetMegaRPC), _topRight, _topLeft, _rightTop, _rightBot,
            _botRight, _botLeft, _leftTop, _leftBot, _first);
    }

    private void RememberModule(Module module, string method, params object[] ports)
    {
        LevelGenerator generator = LevelGenerator.Instance;
        // Records only on the host, while the prepared level is still generating, and only for
        // room-owned views.
        if (!IsHost || !generator || generator.Generated || generator != preparedLevel ||
            !module.photonView || !module.photonView.IsRoomView) return;
        // Starting a new level discards the old layout before recording.
        if (layoutLevel != generator)
        {
            layoutLevel = generator;
            moduleLayout.Clear();
        }
        var entry = (module.photonView, method, ports);
        int index = moduleLayout.FindIndex(item => item.View == module.photonView);
        // Keeps one entry per view; a later call for the same module replaces the earlier one.
        if (index < 0) moduleLayout.Add(entry); else moduleLayout[index] = entry;
    }

    private static IEnumerable<CodeInstruction> BufferAnimation(IEnumerable<CodeInstruction> source) =>
        ChangeRpcRoute(source, nameof(PlayerAvatar.LoadingLevelAnimationCompletedRPC), RpcTarget.All, nameof(AnimationRoute));
}
