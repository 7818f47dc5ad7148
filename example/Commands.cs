// The example host's commands: one line in, its text out. What a player does (keys, clicks, typing), what the host
// reads (screen, state), and what other people and the game do (guests join and leave, players get hurt, die, move
// and grab, the haul rises, the level changes, remote players' events and RPCs arrive, the configuration manager
// changes a setting, the window is resized, the GPU is named, a save is deleted).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public sealed class Commands
    {
        /// <summary>
        /// The help verb returns this text as it is; Run's switch never reads it, so a new verb
        /// needs both a case there and a line here.
        /// </summary>
        public const string Help =
@"frames N                  run N frames (1/60 s each)
key K                     press key K for one frame (F8, Escape, Alpha4, Keypad5, Tab...)
hold K / release K        hold a key down / let it go (one frame each; W A S D walk)
click TEXT                click the control drawn with that text (else containing it); 2 frames:
                          the click lands in the first, the action it queued runs in the second;
                          ROW > TEXT: that button on the row of a label, field or button ROW (SMAA > Off)
type NAME TEXT            type into the text field with that control name (money-add, lobby-limit...); 1 frame
slide TEXT VALUE          set the slider with that label; 2 frames
drag ID DX DY             drag the window with that id (777103 menu, 777104 team HUD, 777105 stats, 777106 map); 2 frames
screen                    what the GUI drew in the last frame
state                     players and the RPCs sent to each alone, money, extraction, inventory, objects, enemies, shop, hauler,
                          graphics, lobby, view (cameras, fog), cursor
join NAME STEAMID [mod]   a guest joins (mod: they run the plug-in)
leave NAME                a guest leaves
hurt NAME N / kill NAME   the game hurts / kills a player or an enemy (a dead enemy drops an orb)
attack ENEMY NAME kick|punch|zap  an enemy (the Snatcher) targets a player and hits them
move NAME X Y Z           a player (a dead one's head) or an object moves there
grab NAME OBJECT          a player grabs an object or an extraction button; drop NAME lets go
use NAME                  a player uses the item they hold (gun, revolver, drone on/off, health pack, upgrade)
hit OBJECT                a hurt collider hits an object (knocking it out of the hands holding it)
explode X Y Z             something explodes there (the game's explosion effect and its flash)
haul N                    loot worth N is brought into the active extraction point
buy ITEM                  in the shop the team buys a shelf item at its price
level next|shop|lobby|arena    the level changes (runs until the new level is generated)
event FROM CODE ARGS...   a remote player's network event reaches this client
rpc FROM TARGET METHOD ARGS...  a remote player's RPC (TARGET: NetworkManager, LevelGenerator, RoundDirector,
                          PunManager, ValuableDirector, RunManager, a player's name, an object's name or a view id)
                          ARGS: 12, 1.5, true, ""text"", (x,y,z), @NAME (the view id of a player's avatar or an object)
config SECTION KEY VALUE  the configuration manager sets a plug-in setting from its text (config Graphics Show overlay true)
display W H               the game window's size changes
gpu NAME                  the graphics device the engine reports (gpu NVIDIA GeForce RTX 5080)
deletesave NAME           the game deletes a saved run, as its menu's Delete does
plugin ID NAME            list another plug-in with the loader and restart the menu
restart                   destroy and re-add the plug-in (same config folder)
quit                      end (standard input ending does too)
join ... deletesave are each followed by 16 frames (a quarter second: one host poll of the menu).";

        /// <summary>
        /// Set once by the constructor. Frame running, player and enemy lookups and every world
        /// event go through it.
        /// </summary>
        readonly World world;

        public Commands(World world) { this.world = world; }

        /// <summary>Runs one command and returns its text output (errors come back as text too).</summary>
        public string Run(string line)
        {
            // A null line becomes empty here, so it yields no words and returns at the next check,
            // before the rest computation would dereference it.
            List<string> words = Split(line ?? "");
            // Blank lines and lines whose first word starts with # are comments: nothing runs and
            // empty text comes back.
            if (words.Count == 0 || words[0].StartsWith("#")) return "";
            string verb = words[0].ToLowerInvariant();
            // rest is the trimmed line's text after its first space, with quotes and repeated
            // spaces kept; verbs taking free text read it instead of the split words. For example,
            // "click  SMAA > Off" gives "SMAA > Off". A one-word line gives an empty string,
            // because a missing space makes the index the line's length.
            string rest = line.Trim().Substring(line.Trim().IndexOf(' ') < 0 ? line.Trim().Length : line.Trim().IndexOf(' ')).Trim();
            try
            {
                // Each case returns its own reply; verbs that only feed input reply with empty
                // text.
                switch (verb)
                {
                    case "help": return Help;
                    case "frames": world.Frames(Int(words, 1)); return "";
                    // Each key verb changes the host's input first and then runs one frame, so the
                    // game's Update sees the change.
                    case "key": Input.HostTap(Key(words)); world.Frames(1); return "";
                    case "hold": Input.HostPress(Key(words)); world.Frames(1); return "";
                    case "release": Input.HostRelease(Key(words)); world.Frames(1); return "";
                    // The whole unquoted rest is the label, so a label with spaces needs no
                    // quotes.
                    case "click": return Click(Unquote(rest));
                    // The typed text is taken from rest after the control-name word, so spaces
                    // inside it survive. Because rest and the word both keep their quotes, the
                    // substring length lines up. With no text given, an empty string is typed.
                    case "type": GUIHost.Type(Word(words, 1), words.Count > 2 ? Unquote(rest.Substring(words[1].Length).Trim()) : ""); world.Frames(1); return "";
                    case "slide":
                        // The label is every word between the verb and the last, joined again with
                        // single spaces; the last word is the value, read with the invariant
                        // culture. For example, "slide Field of view 90" sets "Field of view" to
                        // 90.
                        GUIHost.Slide(Unquote(string.Join(" ", words.Skip(1).Take(words.Count - 2))), float.Parse(words[words.Count - 1], CultureInfo.InvariantCulture));
                        world.Frames(2);
                        return "";
                    case "drag": GUIHost.DragWindow(Int(words, 1), new Vector2(Float(words, 2), Float(words, 3))); world.Frames(2); return "";
                    // One line for each item the GUI drew in the last frame.
                    case "screen": return string.Join("\n", GUIHost.Screen());
                    case "state": return State();
                    // Only a fourth word equal to "mod", in any case, marks the guest as running
                    // the plug-in; any other word is ignored.
                    case "join": return world.Join(Word(words, 1), Word(words, 2), words.Count > 3 && words[3].Equals("mod", StringComparison.OrdinalIgnoreCase));
                    case "leave": return world.Leave(Word(words, 1));
                    // The name is tried as a player first, and the Unity truth test skips a
                    // destroyed avatar. Only then is it read as an enemy name, whose lookup throws
                    // if no spawned enemy has that name.
                    case "hurt": return world.FindAvatar(Word(words, 1)) is PlayerAvatar hurt && hurt ? world.Hurt(hurt, Int(words, 2)) : world.Hurt(Enemy(words[1]), Int(words, 2));
                    // Enemies have no death path here, so an enemy is hurt by int.MaxValue / 2
                    // (1,073,741,823) instead.
                    case "kill": return world.FindAvatar(Word(words, 1)) is PlayerAvatar dying && dying ? world.Kill(dying) : world.Hurt(Enemy(words[1]), int.MaxValue / 2);
                    case "move":
                        var to = new Vector3(Float(words, 2), Float(words, 3), Float(words, 4));
                        // A player is moved before any object; otherwise the first grabbable
                        // object whose name contains the word is moved.
                        return world.FindAvatar(Word(words, 1)) is PlayerAvatar mover && mover ? world.Move(mover, to) : world.Move(Thing(words[1]), to);
                    case "hit": return world.Hit(Thing(words[1]));
                    case "explode": return world.Explode(new Vector3(Float(words, 1), Float(words, 2), Float(words, 3)));
                    case "use": return world.Use(Avatar(words));
                    // The player must exist, or the thrown message becomes the reply. The hit word
                    // is lowercased, and World.Attack treats any word other than kick or punch as
                    // the zap.
                    case "attack": return world.Attack(Enemy(words[1]), world.FindAvatar(Word(words, 2)) ?? throw new ArgumentException("No player called " + words[2] + "."), Word(words, 3).ToLowerInvariant());
                    // The object name is the rest after the player word, so it may contain spaces.
                    case "grab": return world.Grab(Avatar(words), Unquote(rest.Substring(words[1].Length).Trim()));
                    case "drop": return world.Drop(Avatar(words));
                    case "haul": return world.Haul(Int(words, 1));
                    case "buy": return world.Buy(Unquote(rest));
                    case "level": return world.ChangeLevel(Word(words, 1).ToLowerInvariant());
                    case "event": return Event(words);
                    case "rpc": return Rpc(words);
                    case "config": return Config(words);
                    // After resizing, PollFrames (16) frames run so the menu's quarter-second poll
                    // notices. The reply reads Screen back, so it shows the size actually in
                    // effect.
                    case "display": Screen.HostSetSize(Int(words, 1), Int(words, 2)); world.Frames(World.PollFrames); return $"Display {Screen.width}x{Screen.height}.";
                    // The device name is the whole rest, so names with spaces need no quotes.
                    case "gpu": SystemInfo.graphicsDeviceName = Unquote(rest); world.Frames(World.PollFrames); return "GPU: " + SystemInfo.graphicsDeviceName + ".";
                    case "deletesave": return DeleteSave(Word(words, 1));
                    // The display name is the rest after the ID word; ListPlugin restarts the menu
                    // so its start-up checks see the new entry.
                    case "plugin": world.ListPlugin(Word(words, 1), Unquote(rest.Substring(words[1].Length).Trim())); return "Listed " + Word(words, 1) + "; menu restarted.";
                    case "restart": world.RestartPlugin(); return "Menu restarted.";
                    default: return "Unknown command '" + verb + "'. Type help.";
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a FormatException from a bad number, becomes one line of
                // text, so the input loop goes on. Changes made before the throw are not undone.
                return "error: " + e.Message;
            }
        }

        /// <summary>
        /// The found and fired flags are read between the two frames, because they describe the
        /// frame that received the click. The second frame lets the action the click queued run.
        /// </summary>
        string Click(string text)
        {
            GUIHost.Click(text);
            world.Frames(1);
            bool found = GUIHost.LastClickFound, fired = GUIHost.LastClickFired;
            world.Frames(1);
            // A click that fired wins; a control that was found but did not fire is reported as
            // disabled; otherwise no control was found.
            return fired ? "clicked '" + text + "'" : found ? "'" + text + "' is disabled" : "no control '" + text + "' on screen";
        }

        string Event(List<string> words)
        {
            // The sender is a number, with or without a leading #, or a player's name.
            int from = Actor(Word(words, 1));
            // Arguments start at the fourth word, and each is read by Value.
            var args = words.Skip(3).Select(Value).ToArray();
            // No arguments send null, one sends that value itself, and several send an object
            // array. For example, "event Bob 5 1 2" sends {1, 2}.
            object content = args.Length == 0 ? null : args.Length == 1 ? args[0] : args;
            // In the default unchecked context, a code above 255 wraps: 300 is sent as 44.
            PhotonNetwork.HostReceiveEvent(from, (byte)Int(words, 2), content);
            world.Frames(World.PollFrames);
            return $"event {Int(words, 2)} from #{from} delivered.";
        }

        string Rpc(List<string> words)
        {
            int from = Actor(Word(words, 1));
            // The target word goes through ViewOf's lookup order; a target with no view becomes
            // error text before anything is sent.
            PhotonView view = ViewOf(Word(words, 2)) ?? throw new ArgumentException("No network view for " + words[2] + ".");
            string method = Word(words, 3);
            // Arguments start at the fifth word. taken reports whether any method on the view
            // accepted the call.
            bool taken = PhotonNetwork.HostReceiveRpc(from, view.ViewID, method, words.Skip(4).Select(Value).ToArray());
            world.Frames(World.PollFrames);
            return $"rpc {method} from #{from} on {view.gameObject.name} (view {view.ViewID}): " + (taken ? "handled." : "no method took it.");
        }

        /// <summary>The configuration manager sets the plug-in's entry by section and key, reading the value as the config file does.</summary>
        string Config(List<string> words)
        {
            // The section is the second word and the key is every word between it and the last,
            // joined with single spaces and unquoted. For example, "config Graphics Show overlay
            // true" gives section Graphics and key "Show overlay". The value is the last word
            // only, so it cannot contain spaces.
            ConfigEntryBase entry = world.Menu.Config[Word(words, 1), Unquote(string.Join(" ", words.Skip(2).Take(words.Count - 3)))];
            // The text is parsed the way the config file is read; the reply echoes the serialized
            // value now stored, not the text that was typed.
            entry.SetSerializedValue(Word(words, words.Count - 1));
            world.Frames(World.PollFrames);
            return entry.Definition + " = " + entry.GetSerializedValue();
        }

        string DeleteSave(string name)
        {
            // World points persistentDataPath at its save folder, so the folder checked here is
            // save/saves/NAME under the world folder.
            string folder = Path.Combine(Application.persistentDataPath, "saves", name);
            // An unknown name returns before the game's delete is called.
            if (!Directory.Exists(folder)) return "No saved run called " + name + ".";
            StatsManager.instance.SaveFileDelete(name);
            world.Frames(World.PollFrames);
            // The reply checks whether the folder is still on disk after the frames, rather than
            // relying on the call.
            return "Save " + name + (Directory.Exists(folder) ? " kept." : " deleted.");
        }

        /// <summary>
        /// The target is read as a view id first, then as a fixed manager name, then as a player,
        /// and last as part of an object name.
        /// </summary>
        PhotonView ViewOf(string target)
        {
            // Numbers are tried first, so a player or object whose name is all digits is found by
            // view id, not by name; an unknown id gives null.
            if (int.TryParse(target, out int id)) return PhotonView.Find(id);
            switch (target.ToLowerInvariant())
            {
                // A named manager that does not exist yields null here and does not fall through
                // to the name search.
                case "networkmanager": return NetworkManager.instance ? NetworkManager.instance.photonView : null;
                case "levelgenerator": return LevelGenerator.Instance ? LevelGenerator.Instance.PhotonView : null;
                case "rounddirector": return RoundDirector.instance ? RoundDirector.instance.photonView : null;
                case "punmanager": return PunManager.instance ? PunManager.instance.photonView : null;
                case "valuabledirector": return ValuableDirector.instance ? ValuableDirector.instance.PhotonView : null;
                case "runmanager": return RunManager.instance ? RunManager.instance.runManagerPUN.photonView : null;
            }
            // In the solo role players are not looked up, so names only match game-object names
            // below.
            PlayerAvatar avatar = world.Role == "solo" ? null : world.FindAvatar(target);
            if (avatar) return avatar.photonView;
            // Matching ignores case, and the lowest view id wins, so repeated runs pick the same
            // view.
            return Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None)
                .Where(v => v.gameObject.name.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(v => v.ViewID).FirstOrDefault();
        }

        // ---- state ----

        string State()
        {
            // The report is built line by line, and each section is added only when its manager or
            // object exists.
            var s = new StringBuilder();
            RunManager run = RunManager.instance;
            LevelGenerator level = LevelGenerator.Instance;
            // The checks run in a fixed order and the first true one wins; if none holds, the kind
            // shows as "level".
            string kind = SemiFunc.RunIsLevel() ? "run level" : SemiFunc.RunIsShop() ? "shop" : SemiFunc.RunIsLobbyMenu() ? "lobby menu" : SemiFunc.RunIsArena() ? "arena" : "level";
            s.AppendLine($"Role {world.Role} · {(run && run.levelCurrent ? run.levelCurrent.name : "no level")} ({kind}, {(level && level.Generated ? "generated" : "loading")}) · levels completed {(run ? run.levelsCompleted : 0)} · time {Time.time:0.00} s");
            Room room = PhotonNetwork.CurrentRoom;
            if (room != null)
                s.AppendLine($"Lobby {room.PlayerCount}/{room.MaxPlayers} · {(room.IsOpen ? "open" : "closed")} · {(room.IsVisible ? "listed" : "unlisted")} · master #{room.MasterClientId}");
            // Without a lobby manager a default lobby is used; its id is not valid, so the Steam
            // line is skipped.
            Steamworks.Data.Lobby steam = SteamLobbyManager.instance ? SteamLobbyManager.instance.currentLobby : default;
            if (steam.Id.IsValid)
                s.AppendLine($"Steam lobby {(steam.HostJoinable ? "joinable" : "not joinable")} · {steam.HostVisibility} · invite dialogs {Steamworks.SteamFriends.HostOverlays.Count(o => o.StartsWith("invite:"))}");
            s.AppendLine("Players:");
            var avatars = SemiFunc.PlayerGetList();
            foreach (PlayerAvatar avatar in avatars)
            {
                Player owner = avatar.photonView ? avatar.photonView.Owner : null;
                PlayerHealth health = avatar.playerHealth;
                // Only a player whose grabber reports a grab has a held object.
                PhysGrabObject grabbed = avatar.physGrabber && avatar.physGrabber.grabbed ? avatar.physGrabber.grabbedPhysGrabObject : null;
                // The battery part appears only for objects with an ItemBattery, and the
                // revolver's chamber note appears only inside it, as in "holds Gun (battery 80%,
                // round loaded)".
                string held = grabbed ? " · holds " + World.Name(grabbed.gameObject) + (grabbed.TryGetComponent(out ItemBattery battery) ? $" (battery {battery.batteryLife:0}%" +
                    (grabbed.TryGetComponent(out ItemGunRevolver revolver) ? revolver.roundLoaded ? ", round loaded" : ", chamber empty" : "") + ")" : "") : "";
                // The death head's position and its extraction and truck flags are shown only for
                // a dead player who has a head.
                string head = avatar.deadSet && avatar.playerDeathHead ? " · head at " + World.Where(avatar.playerDeathHead.transform.position) + (avatar.playerDeathHead.inExtractionPoint ? " in extraction" : "") +
                    (avatar.playerDeathHead.roomVolumeCheck && avatar.playerDeathHead.roomVolumeCheck.inTruck ? " in truck" : "") : "";
                // Every equippable in the scene is scanned for each avatar; the slots are listed
                // in order and shown starting at 1.
                string slots = string.Join(", ", Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None)
                    .Where(e => e.IsEquipped() && e.GetOwnerPlayerAvatar() == avatar).OrderBy(e => e.inventorySpotIndex).Select(e => (e.inventorySpotIndex + 1) + " " + ItemName(e.gameObject)));
                if (slots.Length > 0) held += " · slots " + slots;
                s.AppendLine($"  {avatar.playerName}{(owner != null ? " #" + owner.ActorNumber : "")}{(avatar.isLocal ? " (you)" : "")}: " +
                    (!avatar.spawned ? "not spawned" : avatar.deadSet ? "dead" : "alive") + $" · health {(health ? health.health : 0)}/{(health ? health.maxHealth : 0)}" +
                    $" · at {World.Where(avatar.transform.position)}{(avatar.tumble && avatar.tumble.isTumbling ? " · tumbling" : "")}{held}{head}{Upgrades(avatar.steamID)}");
            }
            // Room players who own none of the listed avatars' views appear as "no avatar".
            if (room != null)
                foreach (Player p in room.Players.Values.Where(p => !avatars.Any(a => a.photonView && a.photonView.Owner == p)))
                    s.AppendLine($"  {p.NickName} #{p.ActorNumber}: no avatar");
            // What the host sent to one guest alone: each method once, in the order first sent, with how often.
            foreach (var sentTo in PhotonNetwork.HostSentRpcs.Where(r => r.TargetPlayer != null && !r.TargetPlayer.IsLocal).GroupBy(r => r.TargetPlayer.ActorNumber))
                s.AppendLine($"  RPCs sent to #{sentTo.Key} alone: " + string.Join(", ", sentTo.GroupBy(r => r.Method).Select(m => m.Key + (m.Count() > 1 ? " x" + m.Count() : ""))));
            StatsManager stats = StatsManager.instance;
            // A missing "currency" stat shows as $0; the shop's own total is added only in the
            // shop.
            if (stats) s.AppendLine($"Money ${stats.runStats.GetValueOrDefault("currency"):N0}" + (SemiFunc.RunIsShop() && ShopManager.instance ? $" (shop ${ShopManager.instance.totalCurrency:N0})" : ""));
            RoundDirector round = RoundDirector.instance;
            if (round)
            {
                s.AppendLine($"Extraction {round.extractionPointsCompleted}/{round.extractionPoints} · haul ${round.currentHaul:N0} / ${round.extractionHaulGoal:N0} · total ${round.totalHaul:N0}" + (round.allExtractionPointsCompleted ? " · all done" : ""));
                // Points are sorted by view id, and a point without a view counts as 0.
                foreach (ExtractionPoint point in Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).OrderBy(p => p.photonView ? p.photonView.ViewID : 0))
                    s.AppendLine($"  {point.name} #{(point.photonView ? point.photonView.ViewID : 0)}: {point.currentState}{(point.isLocked ? ", locked" : "")}" +
                        (point == round.extractionPointCurrent ? $", current, haul ${point.haulCurrent:N0}/{point.haulGoal:N0}" : "") +
                        $", button {(point.buttonLight && point.buttonLight.enabled ? "lit" : "dark")}" + (point.buttonGrabObject && point.buttonGrabObject.hoverText.Length > 0 ? " '" + point.buttonGrabObject.hoverText + "'" : ""));
            }
            // Spots are numbered from 1; a destroyed or null spot shows as "(no spot)".
            if (Inventory.instance)
                s.AppendLine("Inventory: " + string.Join(" · ", Inventory.instance.GetAllSpots().Select((spot, i) => (i + 1) + " " +
                    (!spot ? "(no spot)" : spot.CurrentItem ? ItemName(spot.CurrentItem.gameObject) : "empty"))));
            // The value is the sum of each valuable's current dollar value; the discovered count
            // is part of the same set.
            var valuables = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
            s.AppendLine($"Objects: valuables {valuables.Length} (${valuables.Sum(v => v.dollarValueCurrent):N0}, {valuables.Count(v => v.discovered)} discovered) · " +
                $"items {Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Length} · enemies {Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Count(e => e.Spawned)} · " +
                $"cosmetic boxes {Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None).Length} · clowns {Object.FindObjectsByType<ClownTrap>(FindObjectsSortMode.None).Length}");
            // Only spawned enemies that have an Enemy component are listed, each with its target
            // player's name.
            foreach (EnemyParent enemy in Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Where(e => e.Spawned && e.Enemy))
                s.AppendLine($"  {enemy.enemyName} at {World.Where(enemy.Enemy.transform.position)}" +
                    (enemy.firstSpawnPoint ? " · spawned at " + World.Where(enemy.firstSpawnPoint.transform.position) : "") + $" · target {(enemy.Enemy.TargetPlayerAvatar ? enemy.Enemy.TargetPlayerAvatar.playerName : "none")}");
            // Null shelf entries are skipped, and each price comes from the item's ItemAttributes.
            if (SemiFunc.RunIsShop() && ShopManager.instance && ShopManager.instance.shopItems.Any(i => i))
                s.AppendLine("Shop: " + string.Join(" · ", ShopManager.instance.shopItems.Where(i => i).Select(i => $"{ItemName(i)} ${i.GetComponent<ItemAttributes>().value:N0}")));
            ItemValuableBox hauler = Object.FindObjectsByType<ItemValuableBox>(FindObjectsSortMode.None).FirstOrDefault();
            PhysGrabCart cart = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).FirstOrDefault();
            // The hauler line appears only when both a valuable box and a cart exist; the first
            // one found of each is used.
            if (hauler && cart)
                s.AppendLine($"Hauler: {(hauler.contents.Count > 0 ? string.Join(", ", hauler.contents.Select(v => World.Name(v.gameObject))) : "empty")} · cart mass {cart.rb.mass:0.0}" +
                    (cart.itemsInCart.Count > 0 ? " carrying " + string.Join(", ", cart.itemsInCart.Select(i => World.Name(i.gameObject))) : ""));
            GraphicsManager graphics = GraphicsManager.instance;
            // The first extraction point whose haul-goal screen exists supplies the offset.
            GameObject screen = Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Select(p => p.haulGoalScreen).FirstOrDefault(g => g);
            // The cosmetic count adds up six component kinds, and each counts the objects whose
            // recorded frame is not the current frame.
            s.AppendLine($"Graphics: shadow distance {QualitySettings.shadowDistance:0} m · lights casting shadows {Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Count(l => l.shadows != LightShadows.None)}" +
                $" · render size {(graphics ? graphics.renderWidth + "x" + graphics.renderHeight : "none")} · extraction screen offset {(screen ? $"{screen.transform.localPosition.z:0.000} m" : "none")}" +
                $" · cosmetic updates skipped {Skipped<PlayerAvatarEyelids>(c => c.animatedFrame) + Skipped<PlayerExpression>(c => c.animatedFrame) + Skipped<PlayerAvatarOverchargeVisuals>(c => c.animatedFrame) + Skipped<AnimNoise>(c => c.animatedFrame) + Skipped<FlashlightLightAim>(c => c.animatedFrame) + Skipped<FlashlightTilt>(c => c.animatedFrame)}" +
                $" · grabbable object updates skipped {Skipped<PhysGrabObject>(o => o.updatedFrame)}");
            // Codes 200 and above, which PUN uses for its own traffic such as RPCs, are left out,
            // so this is the last custom event sent.
            SentEvent sent = PhotonNetwork.HostSentEvents.LastOrDefault(e => e.Code < 200);
            if (sent != null) s.AppendLine("Last event sent: " + sent);
            Camera eyes = Camera.main, menu = CameraNoPlayerTarget.instance ? CameraNoPlayerTarget.instance.cam : null;
            // The world texture's size is shown only when the main render texture exists.
            RenderTexture texture = RenderTextureMain.instance ? RenderTextureMain.instance.renderTexture : null;
            s.AppendLine($"View {Screen.width}x{Screen.height}" + (eyes ? $" · camera fov {eyes.fieldOfView:0.##} aspect {eyes.aspect:0.###}" : "") +
                (texture ? $" · world texture {texture.width}x{texture.height}" : "") + (menu ? $" · menu camera fov {menu.fieldOfView:0.##} aspect {menu.aspect:0.###}" : "") +
                $" · fog {RenderSettings.fogStartDistance:0.#}-{RenderSettings.fogEndDistance:0.#} m · GPU {SystemInfo.graphicsDeviceName} · neural features {NGXBridge_HostFeatureCount()}, evaluations {NGXBridge_HostEvals()}" +
                (eyes && eyes.TryGetComponent(out UnityEngine.Rendering.PostProcessing.PostProcessLayer layer) ? " · anti-aliasing " + layer.antialiasingMode : ""));
            // 777103 is the menu window's id, as the drag help lists it; the window counts as open
            // if anything drawn in the last frame belongs to it.
            s.Append($"Cursor {Cursor.lockState}{(Cursor.visible ? ", visible" : ", hidden")} · menu window {(GUIHost.Drawn.Any(d => d.Kind == "Window" && d.Window == 777103) ? "open" : "closed")}");
            return s.ToString();
        }

        /// <summary>
        /// A native call; if the library cannot be loaded the call throws, and the whole state
        /// report comes back from Run as error text.
        /// </summary>
        [DllImport("NGXBridge")] static extern int NGXBridge_HostFeatureCount();
        [DllImport("NGXBridge")] static extern long NGXBridge_HostEvals();

        /// <summary>
        /// Reads each stats dictionary whose key starts with playerUpgrade and holds a positive
        /// level for this Steam id. The suffix and the level are printed, so a key playerUpgradeX
        /// at level 2 gives "X 2".
        /// </summary>
        static string Upgrades(string steamId)
        {
            StatsManager stats = StatsManager.instance;
            // With no stats manager or no Steam id there is nothing to look up, and the suffix is
            // empty.
            if (!stats || string.IsNullOrEmpty(steamId)) return "";
            var levels = stats.dictionaryOfDictionaries.Where(t => t.Key.StartsWith("playerUpgrade") && t.Value != null && t.Value.GetValueOrDefault(steamId) > 0)
                .Select(t => t.Key.Substring("playerUpgrade".Length) + " " + t.Value[steamId]).ToArray();
            return levels.Length == 0 ? "" : " · upgrades " + string.Join(", ", levels);
        }

        /// <summary>How many objects of that kind did not update (animate) in the last frame.</summary>
        static int Skipped<T>(Func<T, int> updatedFrame) where T : Object =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).Count(c => updatedFrame(c) != Time.frameCount);

        /// <summary>
        /// The item's display name comes from its ItemAttributes; without one, the object name is
        /// used with "(Clone)" removed.
        /// </summary>
        static string ItemName(GameObject item) =>
            item.TryGetComponent(out ItemAttributes attributes) && attributes.item ? attributes.item.itemName : World.Name(item);

        // ---- parsing ----

        PlayerAvatar Avatar(List<string> words) =>
            world.FindAvatar(Word(words, 1)) ?? throw new ArgumentException("No player called " + words[1] + " with an avatar.");

        /// <summary>
        /// The message names players too, because hurt and kill fall back to this only after the
        /// player lookup fails.
        /// </summary>
        static EnemyParent Enemy(string name) => World.FindEnemy(Unquote(name)) ?? throw new ArgumentException("No player or enemy called " + name + ".");

        /// <summary>
        /// The match ignores case and contains the word; the lowest view id wins, and objects
        /// without a view count as 0, so they come first.
        /// </summary>
        static PhysGrabObject Thing(string name) => Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
            .Where(o => o.name.IndexOf(Unquote(name), StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(o => o.photonView ? o.photonView.ViewID : 0).FirstOrDefault()
            ?? throw new ArgumentException("No player or object called " + name + ".");

        int Actor(string who)
        {
            // Any integer, with or without #, is taken as an actor number as it is, without
            // checking that the room has that actor.
            if (int.TryParse(who.TrimStart('#'), out int actor)) return actor;
            return (world.FindPlayer(who) ?? throw new ArgumentException("No player called " + who + ".")).ActorNumber;
        }

        /// <summary>
        /// i counts words with the verb as 0, so "Missing argument 1" means the first word after
        /// the verb.
        /// </summary>
        static string Word(List<string> words, int i) => i < words.Count ? Unquote(words[i]) : throw new ArgumentException("Missing argument " + i + ". Type help.");
        /// <summary>
        /// Numbers are read with the invariant culture, so decimals use a point.
        /// </summary>
        static int Int(List<string> words, int i) => int.Parse(Word(words, i), CultureInfo.InvariantCulture);
        static float Float(List<string> words, int i) => float.Parse(Word(words, i), CultureInfo.InvariantCulture);
        /// <summary>
        /// Key names match KeyCode members in any case; Enum.Parse also accepts a numeric string.
        /// </summary>
        static KeyCode Key(List<string> words) => Enum.Parse<KeyCode>(Word(words, 1), true);

        /// <summary>An argument value: "quoted" text, true/false, an int, a float, (x,y,z), @NAME (the view id of that player's
        /// avatar or of that object), or else the word itself.</summary>
        object Value(string token)
        {
            // @ is checked first, so "@Bob" becomes the integer view id of Bob's avatar or of an
            // object whose name contains Bob.
            if (token.StartsWith("@")) return (ViewOf(token.Substring(1)) ?? throw new ArgumentException("No network view for " + token + ".")).ViewID;
            // Quoted text stays a string even if it looks like a number: "\"12\"" stays the string
            // 12.
            if (token.Length >= 2 && token[0] == '"' && token[token.Length - 1] == '"') return token.Substring(1, token.Length - 2);
            if (bool.TryParse(token, out bool b)) return b;
            // Int is tried before float, so "12" is an int and "1.5" a float.
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
            if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            // A vector must have no spaces inside it, or Split breaks it into several words. A
            // component that is not a number throws; a tuple with other than three parts falls
            // through as the raw word.
            if (token.StartsWith("(") && token.EndsWith(")"))
            {
                float[] v = token.Trim('(', ')').Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (v.Length == 3) return new Vector3(v[0], v[1], v[2]);
            }
            return token;
        }

        /// <summary>
        /// Only one pair is removed, and only when both ends are quotes; a lone quote stays.
        /// </summary>
        static string Unquote(string text) => text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;

        /// <summary>Words separated by spaces; "double quotes" keep spaces inside one word (the quotes stay on it).</summary>
        static List<string> Split(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                // A quote toggles quoting and is kept in the word, so the word still carries its
                // quotes for Unquote to strip later.
                if (c == '"') quoted = !quoted;
                // Spaces outside quotes end a word, and runs of spaces give no empty words. With
                // an unbalanced quote, the rest of the line becomes one word.
                if (c == ' ' && !quoted)
                {
                    if (word.Length > 0) words.Add(word.ToString());
                    word.Clear();
                }
                else word.Append(c);
            }
            // The last word has no trailing space to end it, so it is added here.
            if (word.Length > 0) words.Add(word.ToString());
            return words;
        }
    }
}
