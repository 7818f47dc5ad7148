// The example host's world: the mod loader's part (config folder, plug-in list, the plug-in's object), the engine's
// frame loop, and one game world in a chosen role (host of a lobby, solo run, or guest of a host).
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CalleNo;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed partial class World : IDisposable
    {
        public const ulong HostSteamId = 76561198000000001UL;
        public const ulong GuestSteamId = 76561198000000002UL;
        public const ulong FriendSteamId = 76561198000000004UL;
        /// <summary>Frames a world event is followed by: a quarter second, so the menu's 0.25 s host poll sees it.</summary>
        public const int PollFrames = 16;

        /// <summary>The live world (starting a new one stops the old one: the engine is process-wide).</summary>
        public static World Current { get; private set; }

        /// <summary>"host" (host of a lobby), "solo" (solo run) or "guest" (guest of a host).</summary>
        public string Role { get; }
        /// <summary>The folder holding the loader's config folder (config/) and the game's save folder (save/).</summary>
        public string Folder { get; }
        public HostMenu Menu => pluginObject ? pluginObject.GetComponent<HostMenu>() : null;
        public Commands Commands { get; }

        readonly bool ownFolder;
        GameObject pluginObject;
        Lobby steamLobby;
        Level[] runLevels;
        bool loadPending;
        PlayerController syncedController;
        LevelGenerator itemsSpawnedFor;
        LevelGenerator generatedFor;
        int answeredRpcs;

        World(string role, string folder, bool ownFolder)
        {
            Role = role;
            Folder = folder;
            this.ownFolder = ownFolder;
            Commands = new Commands(this);
        }

        /// <summary>Builds the world, loads the plug-in as the mod loader does and runs frames until the first level is generated.</summary>
        public static World Start(string role = "host", string folder = null)
        {
            role = (role ?? "host").ToLowerInvariant();
            if (role != "host" && role != "solo" && role != "guest") throw new ArgumentException("Role must be host, solo or guest.");
            Current?.Dispose();
            bool own = folder == null;
            folder = Path.GetFullPath(folder ?? Path.Combine(Path.GetTempPath(), "hostmenu-example-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            var world = new World(role, folder, own);
            Current = world;
            world.Build();
            return world;
        }

        /// <summary>Runs one command line (see Commands) and returns its text output.</summary>
        public string Run(string line) => Commands.Run(line);

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // The local controller walks while movement keys are held (the game's controller reads them).
                if (PlayerController.instance)
                    PlayerController.instance.InputDirection = new Vector3((Held(InputKey.Right) ? 1 : 0) - (Held(InputKey.Left) ? 1 : 0), 0f,
                        (Held(InputKey.Forward) ? 1 : 0) - (Held(InputKey.Back) ? 1 : 0));
                EngineHost.Frame();
                AfterFrame();
            }
        }

        static bool Held(InputKey key) => InputManager.instance && InputManager.Hold(key);

        /// <summary>Runs frames until a level other than <paramref name="old"/> is generated (at most 600), then one host poll.</summary>
        public void FramesUntilGenerated(LevelGenerator old = null)
        {
            for (int i = 0; i < 600; i++)
            {
                LevelGenerator level = LevelGenerator.Instance;
                if (level && level != old && level.Generated && !loadPending) break;
                Frames(1);
            }
            Frames(PollFrames);
        }

        public void Dispose()
        {
            if (pluginObject)
            {
                // The plug-in's OnDestroy takes its Harmony patches off again.
                Object.Destroy(pluginObject);
                EngineHost.Frame();
            }
            RunManager.HostLevelLoad -= OnLevelLoad;
            EngineHost.Reset();
            if (Current == this) Current = null;
            if (ownFolder) try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        void Build()
        {
            EngineHost.Reset();
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            Directory.CreateDirectory(Path.Combine(Folder, "save"));
            Paths.ConfigPath = Path.Combine(Folder, "config");
            Application.persistentDataPath = Path.Combine(Folder, "save");
            Screen.HostSetSize(1920, 1080);
            SetUpNetwork();
            // The loader starts before the game's scenes exist, so the plug-in's Update runs ahead of the game's.
            Chainloader.HostAddPlugin(HostMenu.Id, "NoxaraAdminMenu by Bravinex", HostMenu.Version);
            AddPlugin();
            RegisterPrefabs();
            BuildManagers();
            // A new run is saved as it starts (the host keeps the save).
            if (Role != "guest") StatsManager.instance.SaveFileSave();
            RunManager.HostLevelLoad += OnLevelLoad;
            SceneManager.sceneLoaded += (scene, mode) => { if (loadPending) { loadPending = false; BuildLevel(); } };
            RunManager.instance.levelCurrent = runLevels[0];
            SceneManager.HostLoadScene(SceneName(runLevels[0]), LoadSceneMode.Single, scene => BuildLevel());
            FramesUntilGenerated();
        }

        // ---- the mod loader ----

        void AddPlugin()
        {
            pluginObject = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(pluginObject);
            pluginObject.AddComponent<HostMenu>();
        }

        /// <summary>Destroys the plug-in's object and adds the plug-in again (it reads the same config folder).</summary>
        public void RestartPlugin()
        {
            if (pluginObject) Object.Destroy(pluginObject);
            Frames(1);
            AddPlugin();
            Frames(PollFrames);
        }

        /// <summary>Lists another plug-in with the loader, then restarts the menu so its start-up checks see it.</summary>
        public void ListPlugin(string id, string name)
        {
            Chainloader.HostAddPlugin(id, name, "1.0.0");
            RestartPlugin();
        }

        // ---- network and Steam ----

        void SetUpNetwork()
        {
            ulong local = Role == "guest" ? GuestSteamId : HostSteamId;
            SteamClient.HostSet(local, Role == "guest" ? "Guest" : Role == "solo" ? "Player" : "Host");
            if (Role == "solo")
            {
                PhotonNetwork.HostSetSolo();
                PhotonNetwork.NickName = "Player";
                return;
            }
            var lobby = Lobby.HostCreate(109775240000000001UL, HostSteamId, "Host", 6);
            // One Steam friend of the local player, for the friends-only lobby and the invite overlay.
            SteamFriends.HostAddFriend(FriendSteamId, "Dana");
            if (Role == "host")
                PhotonNetwork.HostCreateRoom("Example lobby", 6, 1, HostSteamId.ToString(), "Host");
            else
            {
                PhotonNetwork.HostJoinRoom("Example lobby", 1, "Host", HostSteamId.ToString(), 2, 6, GuestSteamId.ToString(), "Guest");
                lobby.HostAddMember(GuestSteamId, "Guest");
                // The host runs the plug-in too, so the guest's panel can talk to it.
                SetModProperties(PhotonNetwork.CurrentRoom.GetPlayer(1));
            }
            steamLobby = lobby;
        }

        /// <summary>What the plug-in advertises on a client that runs it (its capability and team protocol properties).</summary>
        static void SetModProperties(Player player) =>
            player.SetCustomProperties(new Hashtable { ["bravinex.noxaraadminmenu"] = HostMenu.Version, ["noxara.team.1"] = true });

        int nextActor;

        /// <summary>A guest joins the room (their client then creates its avatar and reports it). Returns what happened.</summary>
        public string Join(string name, string steamId, bool mod)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return "No room: a solo run has no guests.";
            // Photon never hands an actor number out twice in one room.
            int actor = Math.Max(nextActor, room.Players.Keys.DefaultIfEmpty(0).Max() + 1);
            if (Role == "guest") actor = Math.Max(actor, 3);
            nextActor = actor + 1;
            Player player = PhotonNetwork.HostAddGuest(actor, name, steamId);
            if (player == null) return name + " can't join: the room is " + (room.IsOpen ? "full." : "closed.");
            if (ulong.TryParse(steamId, out ulong id)) steamLobby.HostAddMember(id, name);
            if (room.GetPlayer(actor) != player) return name + " was turned away.";
            // The room closing on arrival means the menu took the player as a late joiner.
            bool late = Role == "host" && !room.IsOpen;
            if (mod) SetModProperties(player);
            // The run's stats know every player of the lobby (a newcomer starts at full health).
            if (StatsManager.instance && !StatsManager.instance.playerHealth.ContainsKey(steamId)) StatsManager.instance.SetPlayerHealth(steamId, 100);
            PlayerAvatar avatar = SpawnAvatar(player, steamId, !late);
            if (Role == "host" && NetworkManager.instance)
                PhotonNetwork.HostReceiveRpc(actor, NetworkManager.instance.photonView.ViewID, "PlayerSpawnedRPC");
            if (!late && LevelGenerator.Instance && LevelGenerator.Instance.Generated) PlaceAvatar(avatar);
            Frames(PollFrames);
            if (room.GetPlayer(actor) != player) return name + " (#" + actor + ") joined and was removed.";
            return name + " (#" + actor + ") joined" + (mod ? " with the mod" : "") + (late ? "; late join in progress." : ".");
        }

        public string Leave(string name)
        {
            Player player = FindPlayer(name);
            if (player == null || player.IsLocal) return "No guest called " + name + ".";
            if (Role == "guest" && player.ActorNumber == 1) return "The host can't leave in this example.";
            PhotonNetwork.HostRemoveGuest(player.ActorNumber);
            Frames(PollFrames);
            return player.NickName + " left.";
        }

        /// <summary>Creates a player's avatar (the local one, or a remote player's as their client instantiates it), with death head and tumble.</summary>
        PlayerAvatar SpawnAvatar(Player player, string steamId, bool withParts)
        {
            Vector3 at = TruckPosition;
            bool local = player == null || player.IsLocal;
            GameObject go = local ? PhotonNetwork.Instantiate("PlayerAvatar", at, Quaternion.identity)
                : PhotonNetwork.HostSpawnRemote("PlayerAvatar", player.ActorNumber, at, Quaternion.identity);
            var avatar = go.GetComponent<PlayerAvatar>();
            avatar.steamID = steamId;
            avatar.playerName = local ? PhotonNetwork.NickName : player.NickName;
            go.name = "Player " + avatar.playerName;
            // Another player's name tag floats above them.
            if (!local) Obj("Name Tag", go.transform, at + Vector3.up * 2f, typeof(TMPro.TextMeshProUGUI), typeof(WorldSpaceUIPlayerName)).GetComponent<WorldSpaceUIPlayerName>().playerAvatar = avatar;
            if (!withParts) return avatar;
            Vector3 away = AssetManager.instance ? AssetManager.instance.physDisabledPosition : new Vector3(0, -1000, 0);
            GameObject head = local ? PhotonNetwork.Instantiate("PlayerDeathHead", away, Quaternion.identity)
                : PhotonNetwork.HostSpawnRemote("PlayerDeathHead", player.ActorNumber, away, Quaternion.identity);
            GameObject tumble = local ? PhotonNetwork.Instantiate("PlayerTumble", away, Quaternion.identity)
                : PhotonNetwork.HostSpawnRemote("PlayerTumble", player.ActorNumber, away, Quaternion.identity);
            avatar.playerDeathHead = head.GetComponent<PlayerDeathHead>();
            avatar.playerDeathHead.playerAvatar = avatar;
            avatar.tumble = tumble.GetComponent<PlayerTumble>();
            avatar.tumble.playerAvatar = avatar;
            return avatar;
        }

        /// <summary>Puts an avatar on the free spawn point farthest from the others (the host's spawn; played by the host in the guest role).</summary>
        void PlaceAvatar(PlayerAvatar avatar)
        {
            Vector3[] taken = SemiFunc.PlayerGetList().Where(a => a != avatar && a.spawned).Select(a => a.transform.position).ToArray();
            Transform point = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None).Select(p => p.transform)
                .OrderByDescending(p => taken.Length == 0 ? 0f : taken.Min(t => (t - p.position).sqrMagnitude)).FirstOrDefault();
            if (!point) return;
            if (Role == "guest") PhotonNetwork.HostReceiveRpc(1, avatar.photonView.ViewID, "SpawnRPC", point.position, point.rotation, false);
            else avatar.Spawn(point.position, point.rotation, false);
        }

        // ---- players ----

        /// <summary>A player of the room by name (case ignored) or by "#actor".</summary>
        public Player FindPlayer(string name)
        {
            if (PhotonNetwork.CurrentRoom == null) return null;
            var players = PhotonNetwork.CurrentRoom.Players.Values;
            if (name.StartsWith("#") && int.TryParse(name.Substring(1), out int actor)) return PhotonNetwork.CurrentRoom.GetPlayer(actor);
            return players.FirstOrDefault(p => string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A player's avatar by name (the local player's also as "me").</summary>
        public PlayerAvatar FindAvatar(string name)
        {
            PlayerAvatar local = PlayerAvatar.instance;
            if (name == "me" || (local && string.Equals(local.playerName, name, StringComparison.OrdinalIgnoreCase))) return local;
            Player player = FindPlayer(name);
            if (player == null) return null;
            return SemiFunc.PlayerGetList().FirstOrDefault(a => a.photonView && a.photonView.Owner == player);
        }

        /// <summary>The actor number behind an avatar (the local actor in a solo run).</summary>
        static int ActorOf(PlayerAvatar avatar) => avatar.photonView && avatar.photonView.Owner != null
            ? avatar.photonView.Owner.ActorNumber : PhotonNetwork.LocalPlayer.ActorNumber;

        /// <summary>Damage from the game (an enemy, a fall). A remote player's own client applies it and reports back.</summary>
        public string Hurt(PlayerAvatar avatar, int damage)
        {
            PlayerHealth health = avatar.playerHealth;
            int before = PhotonNetwork.HostSentRpcs.Count;
            health.HurtOther(damage, avatar.transform.position, false);
            OwnerTakesHurt(avatar, before);
            Frames(PollFrames);
            return $"{avatar.playerName}: health {health.health}/{health.maxHealth}" + (avatar.deadSet ? ", dead." : ".");
        }

        /// <summary>A remote player's own client applies the damage sent to it since <paramref name="before"/> and reports back.</summary>
        void OwnerTakesHurt(PlayerAvatar avatar, int before)
        {
            PlayerHealth health = avatar.playerHealth;
            foreach (SentRpc hurt in PhotonNetwork.HostSentRpcs.Skip(before).Where(r => r.Method == "HurtOtherRPC" && r.ViewId == health.photonView.ViewID).ToArray())
            {
                if (avatar.photonView.IsMine) continue;
                int left = Mathf.Max(0, health.health - (int)hurt.Args[0]);
                PhotonNetwork.HostReceiveRpc(ActorOf(avatar), avatar.photonView.ViewID, "UpdateHealthRPC", left, health.maxHealth, false, true);
                if (left == 0) PhotonNetwork.HostReceiveRpc(ActorOf(avatar), avatar.photonView.ViewID, "PlayerDeathRPC", -1);
            }
        }

        /// <summary>An enemy goes for a player: a snatcher makes them its target, then hits them with a kick, a punch or its zap.</summary>
        public string Attack(EnemyParent enemy, PlayerAvatar avatar, string hit)
        {
            EnemySnatcher snatcher = enemy.GetComponentInChildren<EnemySnatcher>();
            if (!snatcher) return enemy.enemyName + " doesn't attack that way.";
            int before = PhotonNetwork.HostSentRpcs.Count;
            snatcher.SetPlayerTarget(avatar);
            if (hit == "kick") snatcher.BackKickHitApply(avatar);
            else if (hit == "punch") snatcher.FrontPunchHitApply(avatar);
            else snatcher.DeathZapPlayerApply(avatar);
            OwnerTakesHurt(avatar, before);
            Frames(PollFrames);
            return $"{enemy.enemyName} went for {avatar.playerName} ({hit}): health {avatar.playerHealth.health}/{avatar.playerHealth.maxHealth}" + (avatar.deadSet ? ", dead." : ".");
        }

        /// <summary>The player dies (their own client reports it for a remote player).</summary>
        public string Kill(PlayerAvatar avatar)
        {
            if (avatar.photonView.IsMine) avatar.PlayerDeath(-1);
            else PhotonNetwork.HostReceiveRpc(ActorOf(avatar), avatar.photonView.ViewID, "PlayerDeathRPC", -1);
            Frames(PollFrames);
            return avatar.playerName + (avatar.deadSet ? " died." : " is still alive.");
        }

        /// <summary>Moves a player (a dead one's death head); the local player's controller moves along.</summary>
        public string Move(PlayerAvatar avatar, Vector3 to)
        {
            Transform body = avatar.deadSet && avatar.playerDeathHead ? avatar.playerDeathHead.transform : avatar.transform;
            Vector3 step = to - body.position;
            if (avatar.deadSet && avatar.playerDeathHead && avatar.playerDeathHead.physGrabObject)
                avatar.playerDeathHead.physGrabObject.Teleport(to, body.rotation);
            else body.position = to;
            if (!avatar.deadSet && avatar == PlayerAvatar.instance && PlayerController.instance) PlayerController.instance.transform.position = to;
            avatar.InputDirectionRaw = step.sqrMagnitude > 0f ? step.normalized : Vector3.zero;
            // The game's room volumes tell whether a death head lies in the truck (stand-in: within 4 m of the truck spot).
            if (avatar.playerDeathHead && avatar.playerDeathHead.roomVolumeCheck)
                avatar.playerDeathHead.roomVolumeCheck.inTruck = (avatar.playerDeathHead.transform.position - TruckPosition).sqrMagnitude < 16f;
            // ... and whether it lies on an extraction point (stand-in: within 2 m of one).
            if (avatar.playerDeathHead)
                avatar.playerDeathHead.inExtractionPoint = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Any(p => (p.transform.position - to).sqrMagnitude < 4f);
            Frames(PollFrames);
            return $"{avatar.playerName} at {Where(body.position)}.";
        }

        /// <summary>A loose object (an orb, an item, a valuable) is moved there.</summary>
        public string Move(PhysGrabObject thing, Vector3 to)
        {
            thing.Teleport(to, thing.transform.rotation);
            Frames(PollFrames);
            return $"{Name(thing.gameObject)} at {Where(thing.transform.position)}.";
        }

        /// <summary>A hurt collider (a trap's or an enemy's blow) hits an object; a hit knocks a held object out of the hands.</summary>
        public string Hit(PhysGrabObject thing)
        {
            var hurt = Obj("Hurt Collider", null, thing.transform.position + Vector3.up * 0.5f, typeof(HurtCollider)).GetComponent<HurtCollider>();
            hurt.PhysObjectHurt(thing);
            Object.Destroy(hurt.gameObject);
            Frames(PollFrames);
            return Name(thing.gameObject) + " was hit" + (thing.playerGrabbing.Count > 0 ? " and is still held." : ".");
        }

        /// <summary>Something explodes there (a grenade, a barrel): the game's explosion effect with its shadow-casting flash.</summary>
        public string Explode(Vector3 at)
        {
            Obj("Explosion", null, at, typeof(Light), typeof(ParticlePrefabExplosion)).GetComponent<Light>().shadows = LightShadows.Hard;
            Frames(PollFrames);
            return "An explosion at " + Where(at) + ".";
        }

        /// <summary>A player uses the item they hold (flips its use toggle; the item acts on the host).</summary>
        public string Use(PlayerAvatar avatar)
        {
            PhysGrabObject held = avatar.physGrabber && avatar.physGrabber.grabbed ? avatar.physGrabber.grabbedPhysGrabObject : null;
            ItemToggle toggle = held ? held.GetComponent<ItemToggle>() : null;
            if (!toggle) return avatar.playerName + " holds nothing to use.";
            string name = Name(held.gameObject);
            if (avatar.photonView.IsMine) toggle.ToggleItem(!toggle.toggleState, avatar.photonView.ViewID);
            else PhotonNetwork.HostReceiveRpc(ActorOf(avatar), toggle.photonView.ViewID, "ToggleItemRPC", !toggle.toggleState, avatar.photonView.ViewID);
            Frames(PollFrames);
            return $"{avatar.playerName} used {name}.";
        }

        /// <summary>An enemy by name (the first spawned one).</summary>
        public static EnemyParent FindEnemy(string name) => Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
            .FirstOrDefault(e => e.Spawned && string.Equals(e.enemyName, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Damage to an enemy; a dead enemy leaves its orb (the game drops it where the enemy fell).</summary>
        public string Hurt(EnemyParent enemy, int damage)
        {
            EnemyHealth health = enemy.Enemy ? enemy.Enemy.Health : null;
            if (!health) return enemy.enemyName + " can't be hurt.";
            Vector3 at = enemy.Enemy.transform.position;
            health.Hurt(damage, Vector3.forward);
            if (health.dead && Role != "guest")
            {
                GameObject orb = RoomObject("Valuables/Enemy Valuable - Small", at + Vector3.up * 0.5f);
                if (orb) orb.GetComponent<ValuableObject>().dollarValueOverride = 1000;
            }
            Frames(PollFrames);
            return $"{enemy.enemyName}: health {health.healthCurrent}/{health.health}" + (health.dead ? ", dead; it dropped an orb." : ".");
        }

        /// <summary>A player grabs an object (a loose object, or a fixed one such as an extraction button) by name.</summary>
        public string Grab(PlayerAvatar avatar, string what)
        {
            PhysGrabber grabber = avatar.physGrabber;
            var loose = Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
                .Where(o => o.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(o => (o.transform.position - avatar.transform.position).sqrMagnitude).FirstOrDefault();
            var fixedOne = Object.FindObjectsByType<StaticGrabObject>(FindObjectsSortMode.None)
                .Where(o => o.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0 || (o.transform.parent && o.transform.parent.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(o => (o.transform.position - avatar.transform.position).sqrMagnitude).FirstOrDefault();
            if (!grabber) return avatar.playerName + " has no grabber.";
            if (loose && (!fixedOne || (loose.transform.position - avatar.transform.position).sqrMagnitude <= (fixedOne.transform.position - avatar.transform.position).sqrMagnitude))
            {
                if (grabber.grabbed) grabber.ReleaseObject();
                grabber.StartGrabbingPhysObject(default, loose);
                // Grabbing a clown by the nose presses it (the game's grab area does this).
                if (loose.TryGetComponent(out ClownTrap clown) && loose.GetComponent<PhysGrabObjectGrabArea>()) clown.TouchNose();
                string held = Name(loose.gameObject);
                Frames(PollFrames);
                return $"{avatar.playerName} grabbed {held}" + (loose ? "." : "; it is gone now.");
            }
            if (!fixedOne) return "Nothing called " + what + " to grab.";
            grabber.grabbed = true;
            if (avatar.photonView.IsMine) fixedOne.GrabStarted(grabber);
            else PhotonNetwork.HostReceiveRpc(ActorOf(avatar), fixedOne.photonView.ViewID, "GrabStartedRPC", avatar.photonView.ViewID);
            Frames(PollFrames);
            return $"{avatar.playerName} grabbed {fixedOne.transform.parent?.name ?? fixedOne.name} / {fixedOne.name}.";
        }

        public string Drop(PlayerAvatar avatar)
        {
            if (!avatar.physGrabber || !avatar.physGrabber.grabbed) return avatar.playerName + " holds nothing.";
            avatar.physGrabber.ReleaseObject();
            Frames(PollFrames);
            return avatar.playerName + " dropped what they held.";
        }

        /// <summary>Players bring loot worth the amount into the active extraction point (a surplus cash bag).</summary>
        public string Haul(int amount)
        {
            RoundDirector round = RoundDirector.instance;
            ExtractionPoint point = round ? round.extractionPointCurrent : null;
            if (!point || !round.extractionPointActive) return "No extraction point is active.";
            GameObject bag = RoomObject("Valuables/Surplus Valuable - Medium", point.transform.position + Vector3.up * 0.5f);
            var valuable = bag.GetComponent<ValuableObject>();
            valuable.dollarValueOverride = amount;
            if (Role == "guest") PhotonNetwork.HostReceiveRpc(1, valuable.photonView.ViewID, "DollarValueSetRPC", (float)amount);
            Frames(PollFrames);
            return $"Haul at the active extraction: ${point.haulCurrent:N0} / ${point.haulGoal:N0} ({point.currentState}).";
        }

        /// <summary>In the shop the team buys a shelf item: its price comes off the money and the run counts the item as purchased.</summary>
        public string Buy(string what)
        {
            ShopManager shop = ShopManager.instance;
            GameObject item = shop ? shop.shopItems.FirstOrDefault(i => i && i.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0) : null;
            if (!item) return "No shop item called " + what + ".";
            var attributes = item.GetComponent<ItemAttributes>();
            string name = Name(item);
            if (attributes.value > shop.totalCurrency) return $"The team can't afford {name} (${attributes.value:N0}).";
            shop.totalCurrency -= attributes.value;
            PunManager.instance.SetRunStatSet("currency", shop.totalCurrency);
            StatsManager.instance.ItemAdd(attributes.item.itemName, attributes.item.itemName + "/" + (StatsManager.instance.items.Count + 1));
            shop.shopItems.Remove(item);
            Object.Destroy(item);
            Frames(PollFrames);
            return $"Bought {name} for ${attributes.value:N0}.";
        }

        /// <summary>The level changes: next (a finished run level leads to the shop, other levels to the next run level), shop, lobby or arena.</summary>
        public string ChangeLevel(string where)
        {
            RunManager run = RunManager.instance;
            LevelGenerator old = LevelGenerator.Instance;
            if (Role == "guest")
            {
                Level target = where == "shop" ? run.levelShop : where == "lobby" ? run.levelLobbyMenu : where == "arena" ? run.levelArena
                    : SemiFunc.RunIsLevel() ? run.levelShop : runLevels[(run.levelsCompleted) % runLevels.Length];
                int completed = run.levelsCompleted + (where == "next" && SemiFunc.RunIsLevel() ? 1 : 0);
                PhotonNetwork.HostReceiveRpc(1, run.runManagerPUN.photonView.ViewID, "UpdateLevelRPC", target.name, completed, where == "arena");
                run.RestartScene();
            }
            else if (where == "shop") run.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
            else if (where == "lobby") run.ChangeLevel(false, false, RunManager.ChangeLevelType.LobbyMenu);
            else if (where == "arena") run.ChangeLevel(false, true);
            else if (SemiFunc.RunIsLevel()) run.ChangeLevel(true, false);
            else run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
            FramesUntilGenerated(old);
            return "Level: " + (run.levelCurrent ? run.levelCurrent.name : "none") + (LevelGenerator.Instance && LevelGenerator.Instance.Generated ? " (generated)." : " (loading).");
        }

        void OnLevelLoad(Level level)
        {
            // The game saves the run and cleans up at the end of a scene; the new scene loads at the end of the frame.
            if (StatsManager.instance && Role != "guest") StatsManager.instance.SaveFileSave();
            if (StatsManager.instance) StatsManager.instance.StuffNeedingResetAtTheEndOfAScene();
            loadPending = true;
            SceneManager.LoadScene(SceneName(level));
        }

        static string SceneName(Level level) => level ? level.name : "Level - None";

        // ---- after each frame: what the game does once a level is generated ----

        void AfterFrame()
        {
            // The local controller stands where the level spawned the local avatar.
            PlayerController controller = PlayerController.instance;
            PlayerAvatar local = PlayerAvatar.instance;
            if (controller && local && local.spawned && syncedController != controller)
            {
                controller.transform.SetPositionAndRotation(local.transform.position, local.transform.rotation);
                syncedController = controller;
            }
            LevelGenerator level = LevelGenerator.Instance;
            if (Role == "guest" && level && generatedFor != level && LevelGenerator.Instance.PhotonView)
            {
                generatedFor = level;
                HostGeneratesLevel(level);
            }
            if (Role == "host") AnswerLateJoiner();
            // While the local player is dead the game watches through the spectate camera.
            if (local && local.deadSet && !SpectateCamera.instance) Obj("Spectate Camera", null, local.transform.position, typeof(SpectateCamera)).GetComponent<SpectateCamera>().PlayerSwitch();
            if (SpectateCamera.instance && !(local && local.deadSet)) Object.Destroy(SpectateCamera.instance.gameObject);
            if (level && level.Generated && itemsSpawnedFor != level && (!Inventory.instance || Inventory.instance.spotsFeched))
            {
                itemsSpawnedFor = level;
                if (SemiFunc.RunIsLevel()) SpawnTeamItems();
                if (SemiFunc.RunIsShop() && ShopManager.instance && Role != "guest")
                {
                    ShopManager.instance.ShopPopulate();
                    foreach (GameObject item in ShopManager.instance.shopItems)
                        if (item && item.TryGetComponent(out ItemAttributes attributes)) attributes.shopItem = true;
                }
            }
        }

        /// <summary>A late joiner's client answers what the host sends it alone: modules ready after the module count; its spawn and
        /// loading animation after the level completion.</summary>
        void AnswerLateJoiner()
        {
            var sent = PhotonNetwork.HostSentRpcs;
            for (answeredRpcs = Math.Min(answeredRpcs, sent.Count); answeredRpcs < sent.Count; answeredRpcs++)
            {
                SentRpc rpc = sent[answeredRpcs];
                // A player's client lets go of what it holds when the host asks it to.
                if (rpc.Method == "OverrideGrabReleaseRPC" && rpc.TargetPlayer != null) PhotonNetwork.HostReceiveRpc(rpc.TargetPlayer.ActorNumber, rpc.ViewId, rpc.Method, rpc.Args);
                if (rpc.TargetPlayer == null || !LevelGenerator.Instance || rpc.ViewId != LevelGenerator.Instance.PhotonView.ViewID) continue;
                int actor = rpc.TargetPlayer.ActorNumber;
                if (rpc.Method == "ModuleAmountRPC") PhotonNetwork.HostReceiveRpc(actor, rpc.ViewId, "ModulesReadyRPC");
                if (rpc.Method != "GenerateDone") continue;
                PhotonNetwork.HostReceiveRpc(actor, rpc.ViewId, "PlayerSpawnedRPC");
                PlayerAvatar avatar = SemiFunc.PlayerGetList().FirstOrDefault(a => a.photonView && a.photonView.OwnerActorNr == actor);
                if (avatar) PhotonNetwork.HostReceiveRpc(actor, avatar.photonView.ViewID, "LoadingLevelAnimationCompletedRPC");
            }
        }

        /// <summary>Guest role: the host's side of level generation reaches this client (module connections, navigation, spawns, done).</summary>
        void HostGeneratesLevel(LevelGenerator level)
        {
            int view = level.PhotonView.ViewID;
            var modules = level.LevelParent.GetComponentsInChildren<Module>();
            PhotonNetwork.HostReceiveRpc(1, view, "PrefabsLoadRPC");
            PhotonNetwork.HostReceiveRpc(1, view, "ModuleAmountRPC", modules.Length);
            foreach (Module module in modules)
                PhotonNetwork.HostReceiveRpc(1, module.photonView.ViewID, "ModuleConnectionSetRPC",
                    modules.Any(m => m.gridX == module.gridX && m.gridY == module.gridY + 1), modules.Any(m => m.gridX == module.gridX && m.gridY == module.gridY - 1),
                    modules.Any(m => m.gridX == module.gridX + 1 && m.gridY == module.gridY), modules.Any(m => m.gridX == module.gridX - 1 && m.gridY == module.gridY), module.StartRoom);
            PhotonNetwork.HostReceiveRpc(1, NetworkManager.instance.photonView.ViewID, "AllPlayerSpawnedRPC");
            PhotonNetwork.HostReceiveRpc(1, view, "NavMeshSetupRPC");
            foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList()) PlaceAvatar(avatar);
            foreach (ValuableObject valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                PhotonNetwork.HostReceiveRpc(1, valuable.photonView.ViewID, "DollarValueSetRPC", valuable.valueMax);
            PhotonNetwork.HostReceiveRpc(1, view, "GenerateDone");
        }

        /// <summary>The truck is unloaded as each level starts: the items of ItemManager's purchased list (worked out on the host),
        /// each named after one of the team's item instances (StatsManager's) of its kind.</summary>
        void SpawnTeamItems()
        {
            StatsManager stats = StatsManager.instance;
            if (Role == "guest") ItemManager.instance.GetPurchasedItems();
            var names = stats.items.ToList();
            int slot = 0;
            foreach (Item item in ItemManager.instance.purchasedItems.ToArray())
            {
                if (item.prefab == null) continue;
                GameObject spawned = RoomObject(item.prefab.ResourcePath, TruckPosition + new Vector3(-2f + 2f * (slot % 3), 0.3f, -2f - slot / 3));
                slot++;
                var entry = names.FirstOrDefault(n => n.Value == item.itemName);
                if (!spawned || entry.Key == null) continue;
                names.Remove(entry);
                var attributes = spawned.GetComponent<ItemAttributes>();
                if (Role == "guest") PhotonNetwork.HostReceiveRpc(1, PunManager.instance.photonView.ViewID, "SetItemNameRPC", entry.Key, attributes.photonView.ViewID);
                else PunManager.instance.SetItemName(entry.Key, attributes, attributes.photonView.ViewID);
            }
        }

        /// <summary>A room object: instantiated by this client when it is the master (or solo), else arriving from the host.</summary>
        GameObject RoomObject(string path, Vector3 position)
        {
            if (Role == "guest") return PhotonNetwork.HostSpawnRemote(path, 0, position, Quaternion.identity);
            return PhotonNetwork.InstantiateRoomObject(path, position, Quaternion.identity);
        }

        public static string Name(GameObject go) => go ? go.name.Replace("(Clone)", "").Trim() : "";

        public static string Where(Vector3 p) => $"({p.x:0.0}, {p.y:0.0}, {p.z:0.0})";
    }
}
