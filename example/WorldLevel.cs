// The example host's game content: the prefabs the plug-in loads by resource path, the game's managers, and each
// level as the game builds it (floor and walls, truck, spawn and level points, nav mesh, extraction points,
// valuables, an enemy, items, the shop, the inventory row, the players).
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed partial class World
    {
        /// <summary>
        /// Anchor for the player's start: the truck, its level point 1 m forward, the lobby menu
        /// camera, the player controller and camera, and the run's cart, hauler and item volumes
        /// are all placed relative to it.
        /// </summary>
        public static readonly Vector3 TruckPosition = new Vector3(0f, 0f, -16f);

        /// <summary>
        /// Filled by RegisterPrefabs and read later by BuildManagers for the starting inventory and
        /// by BuildShop, so RegisterPrefabs has to run first or those reads find null.
        /// </summary>
        Item gunItem, packItem, upgradeItem, droneItem, revolverItem, crystalItem;
        /// <summary>
        /// One preset shared by every run level through MakeLevel. BuildRunContent takes loot from
        /// its first tiny and first small entries, so those lists must not be empty.
        /// </summary>
        LevelValuables valuablePreset;
        /// <summary>
        /// Handed to the enemy director as its difficulty 1 and difficulty 2 pools.
        /// </summary>
        EnemySetup duckSetup, gnomeSetup;
        /// <summary>
        /// Template the map uses for valuable markers. It is made with EngineHost.NewPrefab and no
        /// resource path, so only this field reaches it.
        /// </summary>
        GameObject mapMarker;
        /// <summary>
        /// Created once and shared by every extraction point's button, so a change to one of these
        /// Material objects shows on all buttons.
        /// </summary>
        Material buttonOn, buttonOff, buttonDeny;

        // ---- prefabs, registered under the resource paths the game (and the plug-in) load ----

        void RegisterPrefabs()
        {
            // The avatar is registered before the next statement, which loads it back by its
            // resource path to hang the Visuals child on it. Its rigidbody starts kinematic.
            Prefab("PlayerAvatar", typeof(PhotonView), typeof(Rigidbody), typeof(PlayerAvatar), typeof(PlayerHealth), typeof(PhysGrabber), typeof(PlayerAvatarEyelids))
                .GetComponent<Rigidbody>().isKinematic = true;
            // The avatar model's cosmetic parts (face, glow, sway, flashlight).
            Obj("Visuals", Resources.Load<GameObject>("PlayerAvatar").transform, Vector3.zero, typeof(PlayerExpression), typeof(PlayerAvatarOverchargeVisuals),
                typeof(AnimNoise), typeof(FlashlightLightAim), typeof(FlashlightTilt));
            // The death head is a grabbable loose object with a room check. The tumble prefab only
            // carries a network view and its own behaviour.
            Loose("PlayerDeathHead", typeof(RoomVolumeCheck), typeof(PlayerDeathHead));
            Prefab("PlayerTumble", typeof(PhotonView), typeof(PlayerTumble));

            // Each MakeItem call also registers the item's prefab under "Items/" plus the name.
            // The tweaks below reach that prefab through item.prefab.Prefab.
            gunItem = MakeItem("Item Gun Handgun", SemiFunc.itemType.item_gun, typeof(ItemEquippable), typeof(ItemToggle), typeof(ItemBattery), typeof(ItemGun), typeof(Light), typeof(ItemLight));
            gunItem.prefab.Prefab.GetComponent<ItemBattery>().usesFullBars = true;
            gunItem.prefab.Prefab.GetComponent<Light>().shadows = LightShadows.Soft;
            packItem = MakeItem("Item Health Pack Small", SemiFunc.itemType.healthPack, typeof(ItemEquippable), typeof(ItemToggle), typeof(Light), typeof(ItemHealthPack));
            // A small health pack restores 25 health.
            packItem.prefab.Prefab.GetComponent<ItemHealthPack>().healAmount = 25;
            // The upgrade has no ItemEquippable, only toggle and upgrade behaviour.
            upgradeItem = MakeItem("Item Upgrade Player Health", SemiFunc.itemType.player_upgrade, typeof(ItemToggle), typeof(ItemUpgrade));
            // A drone whose battery drains while it is switched on, and a revolver that loads one round per bar.
            droneItem = MakeItem("Item Drone Feather", SemiFunc.itemType.drone, typeof(ItemEquippable), typeof(ItemToggle), typeof(ItemBattery));
            droneItem.prefab.Prefab.GetComponent<ItemBattery>().batteryDrainRate = 10f;
            revolverItem = MakeItem("Item Revolver", SemiFunc.itemType.item_gun, typeof(ItemEquippable), typeof(ItemToggle), typeof(ItemBattery), typeof(ItemGun), typeof(ItemGunRevolver));
            revolverItem.prefab.Prefab.GetComponent<ItemBattery>().usesFullBars = true;
            // The crystal gets only ItemAttributes and Loose's physics components, with no
            // behaviour of its own.
            crystalItem = MakeItem("Item Power Crystal", SemiFunc.itemType.power_crystal);

            // The preset is a runtime ScriptableObject. Its tiny, small and medium lists each get
            // exactly one entry here.
            valuablePreset = ScriptableObject.CreateInstance<LevelValuables>();
            valuablePreset.name = "Valuables - Generic";
            // Valuable pins valueMin and valueMax to one number, so the diamond is always worth
            // 450, the small vase 1200 and the clown 800.
            valuablePreset.tiny.Add(Valuable("Valuables/01 Tiny/Valuable Diamond", ValuableVolume.Type.Tiny, 450));
            valuablePreset.small.Add(Valuable("Valuables/02 Small/Valuable Vase Small", ValuableVolume.Type.Small, 1200));
            valuablePreset.medium.Add(Valuable("Valuables/03 Medium/Valuable Manor Clown", ValuableVolume.Type.Medium, 800, typeof(ClownTrap), typeof(PhysGrabObjectGrabArea)));
            // The clown is loaded back by path after Valuable registered it, to give it a box mesh
            // and renderer that the other valuables lack.
            GameObject clown = Resources.Load<GameObject>("Valuables/03 Medium/Valuable Manor Clown");
            // The bounds are 0.6 by 1.2 by 0.6 m and centred 0.6 m up, so the box spans 0 to 1.2 m
            // above the clown's origin.
            clown.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.6f, 1.2f, 0.6f));
            clown.AddComponent<MeshRenderer>();
            // Surplus cash piles: i = 0, 1 and 2 give the Small, Medium and Big prefabs, worth
            // 1000, 2000 and 3000, all with volume type Small. They stay out of the preset, and
            // BuildManagers hands them to the AssetManager by these same paths.
            for (int i = 0; i < 3; i++) Valuable("Valuables/Surplus Valuable - " + new[] { "Small", "Medium", "Big" }[i], ValuableVolume.Type.Small, 1000 * (i + 1));

            // Like the surplus piles, the enemy valuable and the loose objects below are only
            // registered here; nothing in this method spawns them.
            Valuable("Valuables/Enemy Valuable - Small", ValuableVolume.Type.Small, 1000, typeof(EnemyValuable));
            Loose("Items/Item Cart Medium", typeof(PhysGrabCart));
            Loose("Items/Item Hauler", typeof(ItemValuableBox), typeof(PhysGrabObjectComponentInsideBoxChecker));
            Loose("Cosmetics/Cosmetic Box Common", typeof(CosmeticWorldObject));
            // Loose returns the prefab itself, so the rare box's rarity is set on the registered
            // prefab.
            Loose("Cosmetics/Cosmetic Box Rare", typeof(CosmeticWorldObject)).GetComponent<CosmeticWorldObject>().rarity = SemiFunc.Rarity.rare;

            // Enemy returns its path, so its result feeds Setup directly: the duck's setup spawns
            // just the duck.
            duckSetup = Setup("Enemy - Duck", Enemy("Enemies/Enemy - Duck", "Duck"));
            // The gnome director is a plain networked prefab, not wrapped in an EnemyParent like
            // the enemies.
            Prefab("Enemies/Enemy - Gnome Director", typeof(PhotonView), typeof(EnemyGnomeDirector));
            Enemy("Enemies/Enemy - Gnome", "Gnome", typeof(EnemyGnome));
            // Spawn objects keep argument order: the director first, then the gnome.
            gnomeSetup = Setup("Enemy - Gnome", "Enemies/Enemy - Gnome Director", "Enemies/Enemy - Gnome");
            // The snatcher gets no EnemySetup; BuildRunContent places it directly.
            Enemy("Enemies/Enemy - Snatcher", "Snatcher", typeof(EnemySnatcher));

            mapMarker = EngineHost.NewPrefab("Map Valuable", typeof(SpriteRenderer), typeof(MapValuable));
            var marker = mapMarker.GetComponent<MapValuable>();
            // An 8 by 8 pixel texture at 16 pixels per unit gives a sprite half a unit wide,
            // pivoted at its centre.
            marker.spriteSmall = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 16f);
            marker.spriteRenderer = mapMarker.GetComponent<SpriteRenderer>();
            marker.spriteRenderer.sprite = marker.spriteSmall;

            Shader standard = Shader.Find("Standard");
            buttonOn = new Material(standard) { name = "Button On", color = Color.green };
            buttonOff = new Material(standard) { name = "Button Off", color = Color.gray };
            buttonDeny = new Material(standard) { name = "Button Deny", color = Color.red };
        }

        /// <summary>
        /// The object is named after the path's last segment, so "Enemies/Enemy - Duck" becomes
        /// "Enemy - Duck". It is registered under the full path, and loads must use that full path.
        /// </summary>
        static GameObject Prefab(string path, params Type[] types)
        {
            GameObject go = EngineHost.NewPrefab(Path.GetFileName(path), types);
            Resources.HostRegister(path, go);
            return go;
        }

        /// <summary>A loose physics object players can grab.</summary>
        static GameObject Loose(string path, params Type[] types)
        {
            // The base physics set comes first and the caller's types follow, since Concat keeps
            // order.
            GameObject go = Prefab(path, new[] { typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector) }.Concat(types).ToArray());
            go.layer = LayerMask.NameToLayer("PhysGrabObject");
            // Every loose object gets the same 0.3 m cube collider and starts kinematic, whatever
            // its mesh.
            go.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
            go.GetComponent<Rigidbody>().isKinematic = true;
            return go;
        }

        static Item MakeItem(string name, SemiFunc.itemType type, params Type[] types)
        {
            // Name and itemName share one string, and value is a flat 10 for every item.
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = name;
            item.itemType = type;
            item.value = 10;
            // The reference and the registration both use "Items/" plus the name, for example
            // "Items/Item Gun Handgun". The two must stay equal for item.prefab to name the
            // registered prefab.
            item.prefab = new PrefabRef("Items/" + name);
            // ItemAttributes is added first and pointed back at the Item, linking the prefab to
            // its item.
            Loose("Items/" + name, new[] { typeof(ItemAttributes) }.Concat(types).ToArray()).GetComponent<ItemAttributes>().item = item;
            return item;
        }

        static PrefabRef Valuable(string path, ValuableVolume.Type size, int value, params Type[] types)
        {
            // ValuableObject goes ahead of the caller's extra types. The returned PrefabRef names
            // the same path the prefab was registered under.
            var valuable = Loose(path, new[] { typeof(ValuableObject) }.Concat(types).ToArray()).GetComponent<ValuableObject>();
            valuable.valueMin = valuable.valueMax = value;
            valuable.volumeType = size;
            return new PrefabRef(path);
        }

        static string Enemy(string path, string name, params Type[] types)
        {
            // The registered root holds only EnemyParent. The enemy's components live on a child
            // named Enemy, which EnableObject points at.
            GameObject root = Prefab(path, typeof(EnemyParent));
            var body = new GameObject("Enemy");
            body.transform.SetParent(root.transform, false);
            // Every enemy gets the same seven base components, then its own types, such as
            // EnemyGnome for the gnome; the duck adds none.
            foreach (Type t in new[] { typeof(PhotonView), typeof(Enemy), typeof(EnemyHealth), typeof(EnemyVision), typeof(EnemyStateChaseBegin),
                         typeof(EnemyStateInvestigate), typeof(EnemyNavMeshAgent) }.Concat(types)) body.AddComponent(t);
            var parent = root.GetComponent<EnemyParent>();
            parent.enemyName = name;
            parent.EnableObject = body;
            return path;
        }

        static EnemySetup Setup(string name, params string[] paths)
        {
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = name;
            // One PrefabRef per path, in argument order; with no paths the setup spawns nothing.
            foreach (string path in paths) setup.spawnObjects.Add(new PrefabRef(path));
            return setup;
        }

        /// <summary>A box-shaped mesh standing on its origin (only its bounds matter here).</summary>
        static Mesh Box(Vector3 size) => new Mesh { name = "Box", bounds = new Bounds(new Vector3(0f, size.y / 2f, 0f), size) };

        // ---- the game's managers (they live across levels) ----

        void BuildManagers()
        {
            var game = new GameObject("Game");
            // The Game object survives scene loads, so the managers parented under it are made
            // once and reused by every level BuildLevel builds.
            Object.DontDestroyOnLoad(game);
            // Solo plays as mode 0; host and guest both play as mode 1.
            Manager<GameManager>(game).gameMode = Role == "solo" ? 0 : 1;
            var stats = Manager<StatsManager>(game);
            // Player health is keyed by the Steam id as a string. The guest's entry is added only
            // on the guest's own client.
            stats.SetPlayerHealth(HostSteamId.ToString(), 100);
            if (Role == "guest") stats.SetPlayerHealth(GuestSteamId.ToString(), 100);
            // Starting inventory keys are the item name plus "/1", for example "Item Gun
            // Handgun/1". The crystal is left out.
            stats.ItemAdd(gunItem.itemName, gunItem.itemName + "/1");
            stats.ItemAdd(packItem.itemName, packItem.itemName + "/1");
            stats.ItemAdd(upgradeItem.itemName, upgradeItem.itemName + "/1");
            stats.ItemAdd(droneItem.itemName, droneItem.itemName + "/1");
            stats.ItemAdd(revolverItem.itemName, revolverItem.itemName + "/1");
            // Only these two managers get a scene network view.
            Manager<PunManager>(game, true);
            Manager<NetworkManager>(game, true);
            // Solo creates no SteamLobbyManager, so the privateLobby write below is guarded the
            // same way.
            if (Role != "solo") Manager<SteamLobbyManager>(game).currentLobby = steamLobby;
            // The lobby is public, as the room and the Steam lobby start: offered to random matchmaking and listed.
            GameManager.instance.connectRandom = Role != "solo";
            if (Role != "solo") SteamLobbyManager.instance.privateLobby = false;
            Manager<InputManager>(game);
            Manager<CursorManager>(game);
            Manager<MenuCursor>(game);
            Manager<GameDirector>(game);
            Manager<GraphicsManager>(game);
            var assets = Manager<AssetManager>(game);
            // These paths must match the three surplus prefabs registered in RegisterPrefabs.
            assets.surplusValuableSmall = Resources.Load<GameObject>("Valuables/Surplus Valuable - Small");
            assets.surplusValuableMedium = Resources.Load<GameObject>("Valuables/Surplus Valuable - Medium");
            assets.surplusValuableBig = Resources.Load<GameObject>("Valuables/Surplus Valuable - Big");

            var run = Manager<RunManager>(game);
            // The PUN half of the run manager sits on its own child with a scene view, and the two
            // halves are linked to each other.
            var pun = new GameObject("Run Manager PUN");
            pun.transform.SetParent(run.transform, false);
            SceneView(pun);
            run.runManagerPUN = pun.AddComponent<RunManagerPUN>();
            run.runManagerPUN.runManager = run;
            // The six menu and special levels are made without the run flag, so they have no
            // enemies and no valuable preset.
            run.levelMainMenu = MakeLevel("Level - Main Menu");
            run.levelLobbyMenu = MakeLevel("Level - Lobby Menu");
            run.levelLobby = MakeLevel("Level - Lobby");
            run.levelShop = MakeLevel("Level - Shop");
            run.levelArena = MakeLevel("Level - Arena");
            run.levelTutorial = MakeLevel("Level - Tutorial");
            // The two run levels share the same valuable preset. They are kept in runLevels as
            // well as in run.levels.
            runLevels = new[] { MakeLevel("Level - Manor", true), MakeLevel("Level - Wizard", true) };
            run.levels.AddRange(runLevels);
        }

        static T Manager<T>(GameObject parent, bool networked = false) where T : Component
        {
            // Each manager gets its own child named after its type, such as "GameManager". When
            // networked is set, the view is added before the component.
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(parent.transform, false);
            if (networked) SceneView(go);
            return go.AddComponent<T>();
        }

        Level MakeLevel(string name, bool run = false)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            // Name and narrative name share one string. The run flag sets HasEnemies and attaches
            // the shared preset, so run levels must be made after RegisterPrefabs.
            level.name = level.NarrativeName = name;
            level.HasEnemies = run;
            if (run) level.ValuablePresets.Add(valuablePreset);
            return level;
        }

        /// <summary>A scene object's network view (same id on every client, owned by the room).</summary>
        static PhotonView SceneView(GameObject go)
        {
            // An existing view is reused rather than adding a second one, then given a fresh id.
            // Owner 0 asks Photon for a room-owned id rather than a player-owned one.
            PhotonView view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
            view.ViewID = PhotonNetwork.AllocateViewID(0);
            return view;
        }

        static GameObject Obj(string name, Transform parent, Vector3 position, params Type[] types)
        {
            var go = new GameObject(name);
            // Top-level objects pass a null parent and skip parenting. The position is set after
            // parenting and in world space.
            if (parent) go.transform.SetParent(parent, false);
            go.transform.position = position;
            foreach (Type t in types) go.AddComponent(t);
            return go;
        }

        // ---- one level ----

        void BuildLevel()
        {
            RunManager runs = RunManager.instance;
            Level level = runs.levelCurrent;
            // Whether the current level is a run level decides the fog and whether run content is
            // built.
            bool run = runs.IsRunLevel(level);
            Transform root = new GameObject("Level").transform;

            // The generator stays outside the Level root and has its own scene view. It is told to
            // put generated content under that root.
            GameObject generatorObject = Obj("Level Generator", null, Vector3.zero);
            SceneView(generatorObject);
            var generator = generatorObject.AddComponent<LevelGenerator>();
            generator.Level = level;
            generator.LevelParent = root.gameObject;
            generator.PlayerDeathHeadPrefab = Resources.Load<GameObject>("PlayerDeathHead");
            generator.PlayerTumblePrefab = Resources.Load<GameObject>("PlayerTumble");

            // Floor and walls of a 40 x 40 m level, its nav mesh, and four room tiles.
            Obj("Floor", root, new Vector3(0f, -0.5f, 0f), typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            // i = 0 and 1 give the walls along X at z = 20 and z = -20; i = 2 and 3 give the walls
            // along Z at x = 20 and x = -20. Each wall is 4 m tall and centred at 2 m, so it spans
            // from the floor top at 0 up to 4 m.
            for (int i = 0; i < 4; i++)
            {
                bool alongX = i < 2;
                float side = i % 2 == 0 ? 20f : -20f;
                Obj("Wall " + i, root, alongX ? new Vector3(0f, 2f, side) : new Vector3(side, 2f, 0f), typeof(BoxCollider))
                    .GetComponent<BoxCollider>().size = alongX ? new Vector3(40f, 4f, 1f) : new Vector3(1f, 4f, 40f);
            }
            // The nav mesh also covers a balcony above the start room that no stairs lead up to.
            NavMesh.HostSetTriangles(new[] { new Vector3(-20f, 0f, -20f), new Vector3(20f, 0f, -20f), new Vector3(20f, 0f, 20f), new Vector3(-20f, 0f, 20f),
                    new Vector3(-8f, 3f, -8f), new Vector3(-4f, 3f, -8f), new Vector3(-4f, 3f, -4f), new Vector3(-8f, 3f, -4f) },
                new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6 });
            // Four 20 m tiles are centred at x and z of -10 or 10, so grid (1, 0) sits at (10, 0,
            // -10). Only grid (0, 0), at (-10, 0, -10), is the start room.
            for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                {
                    GameObject tile = Obj($"Module {x},{y}", root, new Vector3(x * 20f - 10f, 0f, y * 20f - 10f));
                    SceneView(tile);
                    var module = tile.AddComponent<Module>();
                    module.gridX = x;
                    module.gridY = y;
                    module.StartRoom = x == 0 && y == 0;
                }

            // The truck, spawn points and the level's path points.
            Obj("Truck", root, TruckPosition, typeof(TruckSafetySpawnPoint));
            // Four spawn points sit at x = -3, -1, 1 and 3 on z = -12, a row 4 m ahead of the
            // truck.
            for (int i = 0; i < 4; i++) Obj("Spawn Point " + (i + 1), root, new Vector3(-3f + 2f * i, 0f, -12f), typeof(SpawnPoint));
            // The truck's point sits 1 m in front of the truck, at (0, 0, -15), and heads the
            // chain below.
            LevelPoint truckPoint = Obj("Level Point Truck", root, TruckPosition + Vector3.forward, typeof(LevelPoint)).GetComponent<LevelPoint>();
            truckPoint.Truck = true;
            // previous walks the ring, so each new point connects to the one before it, starting
            // from the truck point. first keeps only the first ring point, since ??= assigns just
            // while it is null.
            LevelPoint previous = truckPoint;
            LevelPoint first = null;
            foreach (Vector3 at in new[] { new Vector3(0f, 0f, -8f), new Vector3(-8f, 0f, -2f), new Vector3(-8f, 0f, 8f), new Vector3(0f, 0f, 12f), new Vector3(8f, 0f, 8f), new Vector3(8f, 0f, -2f) })
            {
                var point = Obj("Level Point " + Where(at), root, at, typeof(LevelPoint)).GetComponent<LevelPoint>();
                point.Connect(previous);
                previous = point;
                first ??= point;
            }
            // This closes the loop: the last point (8, 0, -2) connects back to (0, 0, -8), giving
            // a six-point ring with the truck point as a spur.
            previous.Connect(first);
            // The balcony point, at the balcony's 3 m height, is linked only to the first ring
            // point.
            Obj("Level Point Balcony", root, new Vector3(-6f, 3f, -6f), typeof(LevelPoint)).GetComponent<LevelPoint>().Connect(first);

            // A few lamps the light manager switches by distance; run levels are foggy (the fog ends 20 m out).
            var lights = Obj("Light Manager", root, Vector3.zero, typeof(LightManager)).GetComponent<LightManager>();
            // Each lamp is also added to the light manager's prop list.
            foreach (Vector3 at in new[] { new Vector3(-10f, 3f, -10f), new Vector3(10f, 3f, 10f), new Vector3(0f, 3f, 18f) })
                lights.propLights.Add(Obj("Lamp " + Where(at), root, at, typeof(Light)).GetComponent<Light>());
            // Outside run levels the fog is off and its end distance is pushed out to 300 m.
            RenderSettings.fog = run;
            RenderSettings.fogEndDistance = run ? 20f : 300f;

            // The map object sits 50 m below the origin, under the level floor.
            var map = Obj("Map", root, new Vector3(0f, -50f, 0f), typeof(Map)).GetComponent<Map>();
            map.ValuableObject = mapMarker;
            // Every level gets a fresh inventory row, whatever its kind.
            BuildInventoryRow();

            // Only one branch runs. Levels that are not run, shop or lobby menu levels get none of
            // this content, and the lobby menu gets a camera of its own at the truck position.
            if (run) BuildRunContent(root, map);
            else if (level == runs.levelShop) BuildShop(root);
            else if (level == runs.levelLobbyMenu) Obj("Lobby Menu", root, TruckPosition, typeof(LobbyMenuOpen), typeof(Camera), typeof(CameraNoPlayerTarget));

            // The players: the local avatar and the other players' (their clients instantiate them in the new scene).
            PlayerAvatar local = SpawnAvatar(PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer : null, (Role == "guest" ? GuestSteamId : HostSteamId).ToString(), true);
            // The other players are spawned sorted by actor number, skipping the local one, and
            // keyed by their UserId.
            if (PhotonNetwork.CurrentRoom != null)
                foreach (Player other in PhotonNetwork.CurrentRoom.Players.Values.Where(p => !p.IsLocal).OrderBy(p => p.ActorNumber))
                    SpawnAvatar(other, other.UserId, true);
            // The controller stays outside the Level root and drives the local avatar.
            GameObject controller = Obj("Player Controller", null, TruckPosition);
            controller.AddComponent<PlayerController>().playerAvatarScript = local;
            // Eye height is 1.6 m above the truck position, and the camera is a child of the
            // controller.
            GameObject eyes = Obj("Main Camera", controller.transform, TruckPosition + Vector3.up * 1.6f, typeof(Camera), typeof(CameraUtils), typeof(CameraZoom));
            // The MainCamera tag is what Unity's Camera.main looks up.
            eyes.tag = "MainCamera";
            // The game's camera draws with the post-processing stack; the game's own anti-aliasing is SMAA.
            eyes.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>().antialiasingMode = UnityEngine.Rendering.PostProcessing.PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
            // The grabber aims with this same camera, which also feeds the render texture below.
            local.physGrabber.playerCamera = eyes.GetComponent<Camera>();
            // The game's low-resolution world texture, drawn by the game camera and shown on screen by an image.
            var main = Obj("Render Texture Main", null, Vector3.zero, typeof(RenderTextureMain)).GetComponent<RenderTextureMain>();
            main.cameras = new[] { eyes.GetComponent<Camera>() };
            // The raw image is parented under the render texture object and shows that object's
            // texture.
            var image = new GameObject("Render Image", typeof(RectTransform), typeof(UnityEngine.UI.RawImage));
            image.transform.SetParent(main.transform, false);
            image.GetComponent<UnityEngine.UI.RawImage>().texture = main.renderTexture;
            // The overlay camera draws orthographically into its own 640 by 360 texture with a
            // 24-bit depth buffer, separate from the main texture.
            var overlay = Obj("Overlay Camera", null, Vector3.zero, typeof(Camera), typeof(CameraOverlay)).GetComponent<Camera>();
            overlay.orthographic = true;
            overlay.targetTexture = new RenderTexture(640, 360, 24);
        }

        /// <summary>The HUD's inventory row with its three spots (each with its number label and battery display).</summary>
        static void BuildInventoryRow()
        {
            // The game's HUD canvas keeps its 16:9 size whatever the window.
            var hud = new GameObject("HUD Canvas", typeof(RectTransform));
            ((RectTransform)hud.transform).sizeDelta = new Vector2(1920f, 1080f);
            hud.AddComponent<HUDCanvas>();
            // A full-screen fade, a gradient on the left edge and an energy bar parked past that edge.
            foreach (var (name, w, x) in new[] { ("Fade", 1920f, 0f), ("Gradient Left", 300f, -810f), ("Energy", 100f, -1000f) })
            {
                // Widths under 200 make a square plate, so Energy is 100 by 100, while Fade and
                // Gradient Left are 1080 high. Gradient Left is 300 wide at x = -810, so it spans
                // -960 to -660, flush with the left edge of the 1920-wide canvas.
                var plate = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
                plate.transform.SetParent(hud.transform, false);
                ((RectTransform)plate.transform).sizeDelta = new Vector2(w, w < 200f ? w : 1080f);
                ((RectTransform)plate.transform).anchoredPosition = new Vector2(x, 0f);
                // Only Energy, at width 100, gets SemiUI. It hides at its start x of -1000, past
                // the canvas edge at -960, and shows at -860.
                if (w < 200f) { var bar = plate.AddComponent<SemiUI>(); bar.showPosition = new Vector2(-860f, 0f); bar.hidePosition = new Vector2(x, 0f); }
            }
            var row = new GameObject("Inventory", typeof(RectTransform));
            row.transform.SetParent(hud.transform, false);
            // The spots sit at x = -40, 0 and 40. Their labels read 1 to 3 while
            // inventorySpotIndex runs 0 to 2.
            for (int i = 0; i < 3; i++)
            {
                var spotObject = new GameObject("Inventory Spot " + (i + 1), typeof(RectTransform));
                spotObject.transform.SetParent(row.transform, false);
                spotObject.transform.localPosition = new Vector3(-40f + 40f * i, 0f, 0f);
                var label = new GameObject("Number", typeof(RectTransform));
                label.transform.SetParent(spotObject.transform, false);
                label.AddComponent<TextMeshProUGUI>().text = (i + 1).ToString();
                var battery = new GameObject("Battery", typeof(RectTransform));
                battery.transform.SetParent(spotObject.transform, false);
                battery.AddComponent<BatteryVisualLogic>();
                // The battery display starts hidden.
                battery.SetActive(false);
                spotObject.AddComponent<InventorySpot>().inventorySpotIndex = i;
            }
            // InventoryUI is added only after its three spots exist under the row.
            row.AddComponent<InventoryUI>();
            // The inventory itself lives on its own top-level object, outside the HUD.
            new GameObject("Inventory Manager").AddComponent<Inventory>();
        }

        void BuildRunContent(Transform root, Map map)
        {
            var round = Obj("Round Director", null, Vector3.zero);
            SceneView(round);
            // The round's haul goal is a fixed 6000.
            round.AddComponent<RoundDirector>().haulGoal = 6000;

            // Only the spawn extraction point is flagged as in the start room. The west and east
            // points mirror each other at x = -12 and 12.
            MakeExtraction(root, "Extraction Point Spawn", new Vector3(0f, 0f, -6f), true);
            MakeExtraction(root, "Extraction Point West", new Vector3(-12f, 0f, 8f), false);
            MakeExtraction(root, "Extraction Point East", new Vector3(12f, 0f, 8f), false);

            var directorObject = Obj("Valuable Director", null, Vector3.zero);
            SceneView(directorObject);
            var director = directorObject.AddComponent<ValuableDirector>();
            // A linear curve from 1 to 1 stays at 1 across 0 to 1. It serves both as the spawn
            // curve and as each box's chance curve.
            var always = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            director.cosmeticWorldObjectsSpawnCurve = always;
            director.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { prefab = new PrefabRef("Cosmetics/Cosmetic Box Common"), rarity = SemiFunc.Rarity.common, chanceCurve = always, volume = ValuableVolume.Type.Small });
            director.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup { prefab = new PrefabRef("Cosmetics/Cosmetic Box Rare"), rarity = SemiFunc.Rarity.rare, chanceCurve = always, volume = ValuableVolume.Type.Medium });
            // Four volumes get preset loot. The last two have null loot and are placed only as
            // empty volumes.
            var volumes = new (Vector3 at, ValuableVolume.Type size, PrefabRef loot)[]
            {
                (new Vector3(-6f, 0.2f, -2f), ValuableVolume.Type.Tiny, valuablePreset.tiny[0]),
                (new Vector3(6f, 0.2f, -2f), ValuableVolume.Type.Small, valuablePreset.small[0]),
                (new Vector3(-6f, 0.2f, 12f), ValuableVolume.Type.Small, valuablePreset.small[0]),
                (new Vector3(6f, 0.2f, 14f), ValuableVolume.Type.Tiny, valuablePreset.tiny[0]),
                (new Vector3(-14f, 0.2f, -8f), ValuableVolume.Type.Small, null),
                (new Vector3(14f, 0.2f, -8f), ValuableVolume.Type.Medium, null),
            };
            // Counts the valuables marked as discovered.
            int found = 0;
            foreach (var (at, size, loot) in volumes)
            {
                var volume = Obj("Valuable Volume " + size, root, at, typeof(ValuableVolume)).GetComponent<ValuableVolume>();
                volume.VolumeType = size;
                if (loot == null) continue;
                // A guest creates the room object at the volume's position through RoomObject.
                // Host and solo ask the valuable director to spawn into the volume.
                GameObject spawned = Role == "guest" ? RoomObject(loot.ResourcePath, at) : director.SpawnValuable(loot, volume, null);
                // A missing spawn gives null, and the check below skips it.
                var valuable = spawned ? spawned.GetComponent<ValuableObject>() : null;
                // The players have seen the first two already.
                if (valuable && found++ < 2)
                {
                    // Because && short-circuits, found rises only for spawned valuables. If all
                    // four spawn, the diamond at (-6, 0.2, -2) and the vase at (6, 0.2, -2) are
                    // discovered and added to the map.
                    valuable.Discover(ValuableDiscoverGraphic.State.Discover);
                    map.AddValuable(valuable);
                }
            }

            // The enemy director only receives the setups here; the duck and snatcher below are
            // placed directly.
            var enemies = Obj("Enemy Director", null, Vector3.zero, typeof(EnemyDirector)).GetComponent<EnemyDirector>();
            enemies.enemiesDifficulty1.Add(duckSetup);
            enemies.enemiesDifficulty2.Add(gnomeSetup);
            // The duck stands at (8, 0, 8), on a ring level point; the snatcher stands at (-8, 0,
            // 8), on its mirror.
            GameObject duck = RoomObject("Enemies/Enemy - Duck", new Vector3(8f, 0f, 8f));
            var parent = duck.GetComponent<EnemyParent>();
            // SetupDone is set before Spawn on each enemy parent.
            parent.SetupDone = true;
            parent.Spawn();
            parent = RoomObject("Enemies/Enemy - Snatcher", new Vector3(-8f, 0f, 8f)).GetComponent<EnemyParent>();
            parent.SetupDone = true;
            parent.Spawn();

            // The cart and hauler sit on either side of the truck, at (6, 0, -14) and (-6, 0,
            // -14).
            RoomObject("Items/Item Cart Medium", TruckPosition + new Vector3(6f, 0f, 2f));
            RoomObject("Items/Item Hauler", TruckPosition + new Vector3(-6f, 0f, 2f));
            var items = Obj("Item Manager", null, Vector3.zero, typeof(ItemManager)).GetComponent<ItemManager>();
            // Two rows of three: i % 3 gives x of -2, 0 and 2, and integer i / 3 gives 0 then 1,
            // so z is -18 for i < 3 and -19 after. For example, i = 4 lands at (0, 0.3, -19).
            for (int i = 0; i < 6; i++) items.itemVolumes.Add(Obj("Item Volume " + (i + 1), root, TruckPosition + new Vector3(-2f + 2f * (i % 3), 0.3f, -2f - i / 3), typeof(ItemVolume)).GetComponent<ItemVolume>());
        }

        /// <summary>An extraction point with its button (renderer, light and grab object), ramp, platform and tube.</summary>
        void MakeExtraction(Transform root, string name, Vector3 at, bool startRoom)
        {
            // Children are placed in world coordinates because Obj sets the position after
            // parenting. The ramp is 2 m behind, the tube 2 m up, the screen 2.5 m up, and the
            // button 1.5 m left and 1 m up.
            GameObject go = Obj(name, root, at);
            SceneView(go);
            Obj("Ramp", go.transform, at + new Vector3(0f, 0f, -2f));
            Obj("Platform", go.transform, at);
            Obj("Tube", go.transform, at + Vector3.up * 2f);
            GameObject screen = Obj("Haul Goal Screen", go.transform, at + Vector3.up * 2.5f);
            GameObject button = Obj("Button", go.transform, at + new Vector3(-1.5f, 1f, 0f), typeof(MeshFilter), typeof(MeshRenderer));
            button.GetComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.2f, 0.2f, 0.2f));
            // The button starts with the off material, and buttonOriginalMaterial is the green on
            // material.
            button.GetComponent<MeshRenderer>().sharedMaterial = buttonOff;
            var light = Obj("Button Light", button.transform, button.transform.position, typeof(Light)).GetComponent<Light>();
            // The button light starts disabled.
            light.enabled = false;
            GameObject grab = Obj("Button Grab", button.transform, button.transform.position);
            // The grab object under the button has its own scene view, separate from the
            // extraction point's view.
            SceneView(grab);
            grab.AddComponent<StaticGrabObject>().hoverText = "Extraction button";
            var point = go.AddComponent<ExtractionPoint>();
            point.inStartRoom = startRoom;
            // These look up direct children by name, so renaming Ramp, Platform or Tube in the
            // calls above leaves these fields null.
            point.ramp = go.transform.Find("Ramp");
            point.platform = go.transform.Find("Platform");
            point.extractionTube = go.transform.Find("Tube");
            point.haulGoalScreen = screen;
            point.button = button.GetComponent<MeshRenderer>();
            point.buttonLight = light;
            point.buttonGrabObject = grab.GetComponent<StaticGrabObject>();
            point.buttonOriginalMaterial = buttonOn;
            point.buttonOff = buttonOff;
            point.buttonDenyMaterial = buttonDeny;
        }

        void BuildShop(Transform root)
        {
            var shop = Obj("Shop Manager", null, Vector3.zero, typeof(ShopManager)).GetComponent<ShopManager>();
            // Each pool holds one item: the gun, the upgrade, the health pack and the crystal.
            shop.potentialItems.Add(gunItem);
            shop.potentialItemUpgrades.Add(upgradeItem);
            shop.potentialItemHealthPacks.Add(packItem);
            shop.potentialItemConsumables.Add(crystalItem);
            // The shop targets four items in all, with one each of upgrade, consumable and health
            // pack.
            shop.itemSpawnTargetAmount = 4;
            shop.itemUpgradesAmount = 1;
            shop.itemConsumablesAmount = 1;
            shop.itemHealthPacksAmount = 1;
            // Eight shelf slots run from x = -7 to 7 in 2 m steps, at z = 6 and 0.5 m up, which is
            // more slots than the four-item target.
            for (int i = 0; i < 8; i++) shop.itemVolumes.Add(Obj("Shelf " + (i + 1), root, new Vector3(-7f + 2f * i, 0.5f, 6f)).transform);
        }
    }
}
