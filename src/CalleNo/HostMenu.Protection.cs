/*
 * Harmony hooks let the host exempt chosen players, keyed by Photon actor number in the god,
 * noTumble, noTarget and unlimitedStamina sets, from damage, forced tumbling, enemy targeting and
 * stamina drain. The same file holds a local save manager, the solo page and a nearby-monster
 * spawner. Patched game methods read those sets through HostFlag, so they take effect only on the
 * host. Peers running the same mod get a reliable ProtectionEvent about every 3 seconds that opens
 * a 7-second god or stamina window. Their local hooks honour that window only while the recorded
 * room and master client still match.
 */
using BepInEx;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.AI;
using System.Collections;
using CalleNo.Util;
namespace CalleNo
{
    public sealed partial class HostMenu:BaseUnityPlugin
    {
        /// <summary>
        /// Resolves the target with AccessTools and throws when it is absent, so a failed lookup
        /// and a failed patch end in the same catch. The hook is a static HostMenu method used as
        /// prefix or postfix. The return value lets callers store whether a feature is supported,
        /// and optional silences the error log.
        /// </summary>
        private bool PatchFeature(Type type,string target,string hook,bool postfix=false,bool optional=false)
        {
            try
            {
                var original=AccessTools.Method(type,target)??throw new MissingMethodException(type.Name,target);
                var replacement=new HarmonyMethod(typeof(HostMenu),hook);
                if(postfix)patches.Patch(original,postfix:replacement);else patches.Patch(original,prefix:replacement);
                return true;
            }
            catch(Exception e)
            {
                if(!optional)Logger.LogError(target+": "+e.Message);
                return false;
            }
        }
        /// <summary>
        /// Yields -1 for a missing avatar or view. Photon actor numbers are positive, so -1 never
        /// matches an entry in a protection set.
        /// </summary>
        private static int Actor(PlayerAvatar avatar)=>avatar&&avatar.photonView?avatar.photonView.OwnerActorNr:-1;
        /// <summary>
        /// Is false off-host, for a null menu or a null set. Every hook built on it then falls back
        /// to the game's normal behaviour.
        /// </summary>
        private static bool HostFlag(HashSet<int> flags,PlayerAvatar avatar)=>Instance!=null&&Instance.IsHost&&flags!=null&&flags.Contains(Actor(avatar));
        /// <summary>
        /// This prefix skips damage when it returns false. Solo god is checked first because a solo
        /// run has no host sets. Damage on avatars not owned here always passes. Otherwise a host
        /// flag blocks it, or a live client grant: with godUntil=107, a hit at 106 is skipped and a
        /// hit at 107 lands.
        /// </summary>
        private static bool AllowLocalHurt(PlayerHealth __instance)
        {
            var menu=Instance;
            var owner=__instance.playerAvatar;
            if(menu&&menu.soloGod&&menu.SoloRun&&owner&&owner==PlayerAvatar.instance)return false;
            if(menu==null||!owner||!owner.photonView||!owner.photonView.IsMine)return true;
            if(HostFlag(menu.god,owner))return false;
            return menu.room==null||menu.room!=PhotonNetwork.CurrentRoom||menu.masterActor!=menu.room.MasterClientId||Time.unscaledTime>=menu.godUntil;
        }
        /// <summary>
        /// This is the host-side check with no ownership test. It blocks damage to any avatar whose
        /// actor is in god.
        /// </summary>
        private static bool AllowHostHurt(PlayerHealth __instance)=>!HostFlag(Instance?.god,__instance.playerAvatar);
        /// <summary>
        /// Only a forced tumble start (no player input) on a flagged player is affected. It then
        /// proceeds only if GetVehicleForPlayer returns a live object. Tumbles started by the
        /// player always run.
        /// </summary>
        private static bool AllowTumble(PlayerTumble __instance,bool _isTumbling,bool _playerInput)
        {
            if(_isTumbling&&!_playerInput&&HostFlag(Instance?.noTumble,__instance.playerAvatar))return ItemVehicle.GetVehicleForPlayer(__instance.playerAvatar);
            return true;
        }
        /// <summary>
        /// Applies the same vehicle rule when a tumble override is switched on. Switching it off is
        /// never blocked.
        /// </summary>
        private static bool AllowTumbleOverride(PlayerTumble __instance,bool _active)
        {
            if(_active&&HostFlag(Instance?.noTumble,__instance.playerAvatar))return ItemVehicle.GetVehicleForPlayer(__instance.playerAvatar);
            return true;
        }
        /// <summary>
        /// Stuns from tumbling are skipped outright for flagged players, with no vehicle exception.
        /// </summary>
        private static bool AllowTumbleStun(PlayerTumble __instance)=>!HostFlag(Instance?.noTumble,__instance.playerAvatar);
        /// <summary>
        /// This is the shared targeting predicate. A null avatar maps to actor -1, so it is always
        /// chaseable.
        /// </summary>
        private static bool AllowChase(PlayerAvatar playerAvatar)=>!HostFlag(Instance?.noTarget,playerAvatar);
        private static bool AllowPonyTarget(PlayerAvatar _player)=>AllowChase(_player);
        /// <summary>
        /// When the stored target is shielded, the original is skipped and its result forced to
        /// true.
        /// </summary>
        private static bool CheckPonyTarget(PlayerAvatar ___playerTarget,ref bool __result)
        {
            if(AllowChase(___playerTarget))return true;
            __result=true;
            return false;
        }
        /// <summary>
        /// A point counts as shielded only if at least one live player stands within 1 unit
        /// (squared distance ≤ 1) and every such player is shielded. One unshielded player nearby,
        /// or nobody nearby, lets the investigation proceed.
        /// </summary>
        private static bool AllowInvestigation(Vector3 position)
        {
            var menu=Instance;
            if(menu==null||!menu.IsHost||menu.noTarget.Count==0||!GameDirector.instance)return true;
            bool anyShielded=false;
            foreach(var avatar in GameDirector.instance.PlayerList)
            {
                if(!avatar||avatar.isDisabled||avatar.deadSet||(avatar.transform.position-position).sqrMagnitude>1f)continue;
                if(AllowChase(avatar))return true;
                anyShielded=true;
            }
            return !anyShielded;
        }
        /// <summary>
        /// Mirrors noTarget into the enemy director's debugNoVision list by steam ID. Only IDs this
        /// code added go into ownedIgnoredSteamIds, so entries placed there by anything else are
        /// never removed.
        /// </summary>
        private void UpdateEnemyIgnoreList()
        {
            var director=EnemyDirector.instance;
            // A new director instance, such as after a level change, drops the old director's
            // claimed entries before adopting the new one.
            if(director!=ignoreDirector)
            {
                ClearOwnedEnemyIgnores();
                ignoreDirector=director;
            }
            // With no shielded players and nothing claimed, there is nothing to add or withdraw.
            if(!ignoreDirector||(noTarget.Count==0&&ownedIgnoredSteamIds.Count==0))return;
            var wanted=new HashSet<string>(StringComparer.Ordinal);
            foreach(int actor in noTarget)
                if(TryMember(actor,out var member)&&member.Avatar&&!string.IsNullOrEmpty(member.Avatar.steamID))
                    wanted.Add(member.Avatar.steamID);
            // ToArray snapshots the stale IDs, because removing from ownedIgnoredSteamIds while
            // enumerating it would throw.
            foreach(var id in ownedIgnoredSteamIds.Where(id=>!wanted.Contains(id)).ToArray())
            {
                ignoreDirector.debugNoVision.Remove(id);
                ownedIgnoredSteamIds.Remove(id);
            }
            foreach(var id in wanted)
            {
                // IDs already present were not added here, so they are left unclaimed and survive
                // later cleanup.
                if(ignoreDirector.debugNoVision.Contains(id))continue;
                ignoreDirector.debugNoVision.Add(id);
                ownedIgnoredSteamIds.Add(id);
            }
        }
        /// <summary>
        /// Nulling ignoreDirector makes the next UpdateEnemyIgnoreList adopt whatever director is
        /// current.
        /// </summary>
        private void ClearOwnedEnemyIgnores()
        {
            if(ignoreDirector)
                foreach(var id in ownedIgnoredSteamIds)ignoreDirector.debugNoVision.Remove(id);
            ownedIgnoredSteamIds.Clear();
            ignoreDirector=null;
        }
        /// <summary>
        /// A postfix-style refill that sets energy back to its start value on each call. Any one of
        /// three conditions is enough: solo stamina for the local player, a host flag, or a
        /// still-valid client grant on a locally owned avatar.
        /// </summary>
        private static void RefillStamina(PlayerController __instance)
        {
            var menu=Instance;
            if(menu==null||!menu.staminaSupported||!__instance.playerAvatarScript||__instance.playerAvatarScript.deadSet)return;
            var avatar=__instance.playerAvatarScript;
            if(menu.soloStamina&&menu.SoloRun&&avatar==PlayerAvatar.instance ||
                HostFlag(menu.unlimitedStamina,avatar)||(menu.room!=null&&menu.room==PhotonNetwork.CurrentRoom&&menu.masterActor==menu.room.MasterClientId&&Time.unscaledTime<menu.staminaUntil&&avatar.photonView&&avatar.photonView.IsMine))
                __instance.EnergyCurrent=__instance.EnergyStart;
        }
        private static bool AllowVisionCheck(PlayerAvatar player)=>!HostFlag(Instance?.noTarget,player);
        /// <summary>
        /// Runs only on the host, on enemies that may already be locked onto a shielded player. It
        /// clears the ChaseBegin target, the current target and that player's vision triggers, then
        /// returns the enemy to roaming when its state depends on the removed target.
        /// </summary>
        private static void ClearExistingChase(Enemy __instance)
        {
            var menu=Instance;
            if(menu==null||!menu.IsHost||menu.noTarget.Count==0)return;
            var begin=__instance.StateChaseBegin;
            bool chaseLocked=begin&&!AllowChase(begin.TargetPlayer);
            if(chaseLocked)begin.TargetPlayer=null;
            var target=__instance.TargetPlayerAvatar;
            bool targetLocked=!AllowChase(target);
            if(targetLocked)
            {
                // target is non-null here, because AllowChase(null) returns true and would leave
                // targetLocked false.
                int view=target.photonView.ViewID;
                if(__instance.Vision)
                {
                    if(__instance.Vision.VisionTriggered.ContainsKey(view))__instance.Vision.VisionTriggered[view]=false;
                    if(__instance.Vision.VisionsTriggered.ContainsKey(view))__instance.Vision.VisionsTriggered[view]=0;
                }
                __instance.TargetPlayerAvatar=null;
                __instance.TargetPlayerViewID=0;
            }
            bool clear;
            switch(__instance.CurrentState)
            {
                case EnemyState.ChaseBegin:
                    // ChaseBegin is abandoned if its own target was shielded. It is also abandoned
                    // if the enemy's target was shielded and ChaseBegin holds no other target.
                    clear=chaseLocked||(targetLocked&&(!begin||!begin.TargetPlayer));
                    break;
                case EnemyState.Chase:
                case EnemyState.ChaseSlow:
                case EnemyState.ChaseEnd:
                case EnemyState.Stunned:
                    clear=targetLocked;
                    break;
                case EnemyState.Investigate:
                    // While investigating, the enemy is reset when the triggering spot is shielded
                    // by AllowInvestigation's rule.
                    clear=__instance.StateInvestigate&&!AllowInvestigation(__instance.StateInvestigate.onInvestigateTriggeredPosition);
                    break;
                default:clear=false;break;
            }
            if(!clear)return;
            // The path is reset as well so the nav agent stops heading to the old destination.
            __instance.CurrentState=EnemyState.Roaming;
            if(__instance.NavMeshAgent)__instance.NavMeshAgent.ResetPath();
        }
        private static void FilterEnemyTargets(ref List<PlayerAvatar> __result)
        {
            var menu=Instance;
            if(menu==null||!menu.IsHost||menu.noTarget.Count==0||__result==null)return;
            // The result is replaced with a filtered copy that drops every shielded avatar.
            __result=__result.Where(AllowChase).ToList();
        }
        /// <summary>
        /// A peer counts as running this mod when it is local or its CapabilityKey property equals
        /// Version exactly.
        /// </summary>
        private static bool SameMod(Photon.Realtime.Player player)=>player.IsLocal||Equals(player.CustomProperties[CapabilityKey],Version);
        private void SendProtection(Photon.Realtime.Player target)
        {
            // Non-host callers, the host itself and peers without the mod receive nothing.
            if(!IsHost||target.IsLocal||!SameMod(target))return;
            // ProtectionEvent carries Id plus the god and stamina flags, sent reliably to that one actor
            // only.
            PhotonNetwork.RaiseEvent(ProtectionEvent,new object[]{Id,god.Contains(target.ActorNumber),unlimitedStamina.Contains(target.ActorNumber)},new RaiseEventOptions{TargetActors=new[]{target.ActorNumber}},SendOptions.SendReliable);
        }
        /// <summary>
        /// Accepts a grant only from the recorded master in the recorded room, and only while that
        /// actor is still master. The payload must be exactly three items with a matching Id and
        /// two bools.
        /// </summary>
        private void ReceiveProtection(EventData data)
        {
            if(data.Code!=ProtectionEvent||room==null||room!=PhotonNetwork.CurrentRoom||room.MasterClientId!=masterActor||masterActor!=data.Sender)return;
            var sender=room.GetPlayer(masterActor);
            if(sender==null||!SameMod(sender)||!(data.CustomData is object[] values)||values.Length!=3||!Equals(values[0],Id)||!(values[1] is bool hasGod)||!(values[2] is bool hasStamina))return;
            // Each grant opens a 7-second window and a false flag closes it. With resends every 3
            // seconds, the window stays open and lapses at most 7 seconds after grants stop.
            godUntil=hasGod?Time.unscaledTime+7:0;
            staminaUntil=hasStamina?Time.unscaledTime+7:0;
        }
        /// <summary>
        /// Throttled to once every 3 seconds. Distinct handles an actor that is in both god and
        /// stamina only once.
        /// </summary>
        private void RefreshProtectionGrants()
        {
            if(Time.unscaledTime<nextGrant)return;
            nextGrant=Time.unscaledTime+3;
            foreach(int actor in god.Concat(unlimitedStamina).Distinct())
            {
                if(!TryMember(actor,out var member))continue;
                // Peers with the mod get the event. God-flagged peers without it are healed by the
                // host instead, while alive and the world is ready.
                if(SameMod(member.Player))SendProtection(member.Player);
                else if(Ready&&god.Contains(actor)&&member.State==MemberState.Alive&&member.Avatar&&!member.Avatar.deadSet)
                {
                    var hp=member.Avatar.playerHealth;
                    // Heals exactly the missing amount: at 60 of 100 health, HealOther receives
                    // 40. Full or zero health is left alone.
                    if(hp&&hp.health>0&&hp.health<hp.maxHealth)hp.HealOther(hp.maxHealth-hp.health,false);
                }
            }
        }
        private void ResetProtection()
        {
            // Clears every protection set, withdraws claimed ignore entries and closes both client
            // grant windows.
            god.Clear();noTumble.Clear();noTarget.Clear();unlimitedStamina.Clear();ClearOwnedEnemyIgnores();godUntil=staminaUntil=0;
        }
        private void ForgetPlayer(int actor)
        {
            // Drops the departed actor from every per-actor table so a reused actor number starts
            // with no grants.
            grants.Remove(actor);deliveredGrants.Remove(actor);lastCommand.Remove(actor);god.Remove(actor);noTumble.Remove(actor);noTarget.Remove(actor);unlimitedStamina.Remove(actor);
            if(joins.TryGetValue(actor,out var join))
            {
                // A pending join record means the player left before loading finished, so its
                // progress flags are logged before removal.
                Logger.LogInfo($"Late Join {actor}: left while loading. Avatar={join.ConnectedAvatar}, modules={join.ModulesReady}, positioned={join.PositionReady}, completion={join.CompletionSent}.");
                joins.Remove(actor);
            }
        }
        private void RegisterSaveLibrary()
        {
            saveRoot=Path.Combine(Application.persistentDataPath,"saves");
            backupRoot=Path.Combine(Application.persistentDataPath,"NoxaraSaveBackups");
            keepSaves=Config.Bind("Saves","Protect saves against deletion",false);
            // The && short-circuit means the deletion patch is attempted only when
            // ModuleFree("savekeeper") holds. saveHook records whether protection can work.
            saveHook=ModuleFree("savekeeper")&&PatchFeature(typeof(StatsManager),"SaveFileDelete",nameof(AllowSaveDeletion));
        }
        /// <summary>
        /// This prefix blocks deletion by returning false while protection is on. A null or empty
        /// name always passes through.
        /// </summary>
        private static bool AllowSaveDeletion(string saveFileName)
        {
            var menu=Instance;
            if(menu==null||!menu.keepSaves.Value||string.IsNullOrEmpty(saveFileName))return true;
            menu.Report($"Save protection kept {saveFileName}.");
            return false;
        }
        private void RefreshSaveLibrary()
        {
            saves=SaveLibrary.List(saveRoot);backups=SaveLibrary.List(backupRoot);
        }
        private void DrawSaveLibrary()
        {
            Title("Save manager");
            Text("Host PC · Save protection and backups apply to the host's local save files.",Amber);
            ModuleToggle("Protect saves against deletion (including manual deletion)",keepSaves,saveHook);
            // A null list triggers a refresh on the first draw, and || skips drawing the button
            // that frame. The lists below then read the arrays just filled.
            if(saves==null||Button("Refresh list",130))RefreshSaveLibrary();
            Title("Saved runs");
            if(saves.Length==0)Text("No saved runs.",Muted);
            foreach(var name in saves)
            {
                GUILayout.BeginHorizontal();GUILayout.Label(name,label);
                // File copies are queued rather than run inside the GUI pass. The list is
                // refreshed after the copy so the new backup appears.
                if(Button("Back up",110))Queue(()=>{SaveLibrary.Copy(saveRoot,name,backupRoot);RefreshSaveLibrary();Report("Backed up "+name);});
                GUILayout.EndHorizontal();
            }
            Title("Backups");
            if(backups.Length==0)Text("No backups yet.",Muted);
            foreach(var name in backups)
            {
                GUILayout.BeginHorizontal();GUILayout.Label(name,label);
                // Restoring copies into the saves folder. The report shows the name Copy returned,
                // which may differ from the backup's name.
                if(Button("Restore as new run",165))Queue(()=>{var restored=SaveLibrary.Copy(backupRoot,name,saveRoot);RefreshSaveLibrary();Report("Restored as "+restored);});
                GUILayout.EndHorizontal();
            }
        }
        /// <summary>
        /// Pages 1 to 5 dispatch to their own views. Any other value, including 0, falls through to
        /// the local player page.
        /// </summary>
        private void DrawSoloPage()
        {
            switch(soloPage)
            {
                case 1:Run();return;
                case 2:Spawns();return;
                case 3:
                    Title("Equipment");ModuleToggle("Infinite ammo",infiniteAmmo,ammoSupported);ModuleToggle("Unlimited item energy",unlimitedItemEnergy,itemEnergySupported);return;
                case 4:
                    DrawLocalSettings();DrawLocalMovementSettings();
                    Amount("Upgrade editor maximum","upgrade-editor-max",maximumUpgrade.Value,1,1000,n=>maximumUpgrade.Value=n);return;
                case 5:DrawSaveLibrary();return;
            }
            Title("Player");var avatar=PlayerAvatar.instance;
            // Nothing below is drawn until the world is ready and the local avatar has health.
            if(!AdminWorldReady||!avatar||!avatar.playerHealth){Text("Waiting for your player.",Muted);return;}
            var hp=avatar.playerHealth;
            Text(avatar.deadSet?"Dead":$"Health   {hp.health} / {hp.maxHealth}",avatar.deadSet?Alert:AliveGreen);
            GUILayout.BeginHorizontal();
            if(avatar.deadSet)
            {
                if(Button("Revive"))Queue(()=>Revive(avatar,0),true);
            }
            else if(Button("Heal"))Queue(()=>hp.Heal(hp.maxHealth,true),true);
            if(Button("Return to truck"))Queue(()=>ReturnPlayerToTruck(avatar),true);
            GUILayout.EndHorizontal();
            // Toggle reports a click, which flips the solo flag that AllowLocalHurt and
            // RefillStamina read.
            if(godSupported&&Toggle("God mode",soloGod))soloGod=!soloGod;
            if(staminaSupported&&Toggle("Unlimited stamina",soloStamina))soloStamina=!soloStamina;
            Title("Upgrades");
            foreach(var upgrade in Upgrades)UpgradeSlider(0,avatar,upgrade);
        }
        private static void MarkLootVolume(ValuableVolume _volume)
        {
            // Records loot volumes that have been used, but only on the host or in a solo run.
            if(Instance&&(Instance.IsHost||Instance.SoloRun)&&_volume)Instance.usedLootVolumes.Add(_volume);
        }
        private void AddEnemyChoices()
        {
            // Monster choices are added only inside a level that has enemies.
            if(!EnemyDirector.instance||!level.Level||!level.Level.HasEnemies||!SemiFunc.RunIsLevel())return;
            var director=EnemyDirector.instance;
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Merges all three difficulty lists. Resource paths are deduplicated
            // case-insensitively so a monster shared across tiers is listed once, and Director
            // helpers are excluded as choices.
            foreach(var setup in director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3))
            {
                if(!setup||setup.spawnObjects==null)continue;
                foreach(var entry in setup.spawnObjects)
                {
                    if(entry==null||!entry.IsValid()||!seen.Add(entry.ResourcePath)||entry.PrefabName.EndsWith("Director",StringComparison.OrdinalIgnoreCase))continue;
                    string label=entry.PrefabName.Replace("Enemy - ","").Replace("Enemy ","").Replace("EnemyParent","").Trim();
                    // Any Snatcher prefab is listed as "Pony".
                    if(label.IndexOf("Snatcher",StringComparison.OrdinalIgnoreCase)>=0)label="Pony";
                    spawns.Add(new SpawnChoice{Name=label,Group="Monsters",Size="",Path=entry.ResourcePath,Monster=entry,EnemySetup=setup});
                }
            }
        }
        private void SpawnEnemy(SpawnChoice entry,int quantity)
        {
            // Only one group spawns at a time, and further requests are throttled to one every
            // 0.75 seconds.
            if(enemySpawnInProgress){Report("The previous monster group is still spawning.");return;}
            if(!AdminWorldReady||!SemiFunc.RunIsLevel()||!PlayerAvatar.instance||PlayerAvatar.instance.deadSet||!PlayerController.instance||Time.unscaledTime<nextEnemySpawn)return;
            nextEnemySpawn=Time.unscaledTime+.75f;
            // Spawns each Director helper of the setup at the player first. A gnome or bang
            // director is skipped when its live instance already exists; in solo the spawn is
            // local, otherwise it is a room object.
            foreach(var helper in entry.EnemySetup.spawnObjects)
            {
                if(helper==null||!helper.IsValid())continue;
                if(!helper.PrefabName.EndsWith("Director",StringComparison.OrdinalIgnoreCase))continue;
                var director=helper.Prefab;
                if(!director){Report("Monster controller is unavailable.");return;}
                var gnomeDirector=director.GetComponentInChildren<EnemyGnomeDirector>(true);
                var bangDirector=director.GetComponentInChildren<EnemyBangDirector>(true);
                if((!gnomeDirector||!EnemyGnomeDirector.instance)&&(!bangDirector||!EnemyBangDirector.instance))
                    if(!(SoloRun?UnityEngine.Object.Instantiate(director,PlayerController.instance.transform.position,Quaternion.identity):PhotonNetwork.InstantiateRoomObject(helper.ResourcePath,PlayerController.instance.transform.position,Quaternion.identity)))
                    {Report("Monster controller could not spawn.");return;}
            }
            var monsterPrefab=entry.Monster.Prefab;
            // Gnomes cannot work without their director, so one is loaded from Resources when
            // missing. The spawn is cancelled if it still does not exist.
            if(monsterPrefab&&monsterPrefab.GetComponentInChildren<EnemyGnome>(true)&&!EnemyGnomeDirector.instance)
            {
                var gnomeDirector=UnityEngine.Resources.Load<GameObject>("Enemies/Enemy - Gnome Director");
                if(gnomeDirector)
                {
                    if(SoloRun)UnityEngine.Object.Instantiate(gnomeDirector,PlayerController.instance.transform.position,Quaternion.identity);
                    else PhotonNetwork.InstantiateRoomObject("Enemies/Enemy - Gnome Director",PlayerController.instance.transform.position,Quaternion.identity);
                }
                if(!EnemyGnomeDirector.instance){Report("Gnome spawn cancelled: its controller is unavailable.");return;}
            }
            var host=PlayerController.instance.transform;
            var ahead=host.position+host.forward*3.5f;
            // Candidate points are non-truck, connected points within 24 units (576 is 24
            // squared). They are ordered by distance to a spot 3.5 units ahead of the player.
            var points=SemiFunc.LevelPointsGetAll().Where(p=>p&&!p.Truck&&p.ConnectedPoints.Count>0&&(p.transform.position-host.position).sqrMagnitude<=576).Distinct().OrderBy(p=>(p.transform.position-ahead).sqrMagnitude).ToArray();
            // The player's floor, found within 3 units, is the origin for the reachability paths
            // checked per point.
            if(!NavMesh.SamplePosition(host.position,out var floor,3,NavMesh.AllAreas)){Report("Move onto walkable floor to spawn a monster group.");return;}
            StartCoroutine(SpawnMonsterGroup(entry,quantity,level,floor.position,points));
        }
        /// <summary>
        /// Walks points nearest first and creates one monster at a time. Each creation waits for
        /// the director to register it, then spawns it at the next reachable point. A monster that
        /// fails to spawn stays pending and is retried at later points.
        /// </summary>
        private IEnumerator SpawnMonsterGroup(SpawnChoice entry,int quantity,LevelGenerator origin,Vector3 hostFloor,LevelPoint[] points)
        {
            enemySpawnInProgress=true;
            int active=0;
            EnemyParent pending=null;var route=new NavMeshPath();
            Report($"Spawning {quantity} × {entry.Name}…");
            try
            {
                foreach(var point in points)
                {
                    // Stops quietly if the level changed or the world is no longer ready. The
                    // finally block still clears the busy flag.
                    if(!AdminWorldReady||level!=origin||!EnemyDirector.instance)yield break;
                    // A point is used only if it lies within 1 unit of navmesh and a complete path
                    // exists from the player's floor to it.
                    if(!point||!NavMesh.SamplePosition(point.transform.position,out var floor,1,NavMesh.AllAreas)||
                        !NavMesh.CalculatePath(hostFloor,floor.position,NavMesh.AllAreas,route)||route.status!=NavMeshPathStatus.PathComplete)continue;
                    if(!pending)
                    {
                        var spawned=SoloRun?UnityEngine.Object.Instantiate(entry.Monster.Prefab,point.transform.position,Quaternion.identity):
                            PhotonNetwork.InstantiateRoomObject(entry.Path,point.transform.position,Quaternion.identity,0,EnemyFloaterHalloweenState.SpawnData(entry.Monster));
                        if(!spawned||!spawned.TryGetComponent(out pending))
                        {
                            if(spawned)
                            {
                                if(SoloRun)UnityEngine.Object.Destroy(spawned);else PhotonNetwork.Destroy(spawned);
                            }
                            Report($"{entry.Name}: {active}/{quantity} active. Monster creation failed.");
                            yield break;
                        }
                        pending.firstSpawnPoint=point;pending.SetupDone=true;
                        // Registration by the enemy director is awaited for at most 5 seconds, one
                        // frame at a time.
                        float deadline=Time.unscaledTime+5;
                        while(AdminWorldReady&&level==origin&&pending&&EnemyDirector.instance&&!EnemyDirector.instance.enemiesSpawned.Contains(pending)&&Time.unscaledTime<deadline)yield return null;
                        if(!AdminWorldReady||level!=origin||!EnemyDirector.instance)yield break;
                        if(!pending||!pending.Enemy||!EnemyDirector.instance.enemiesSpawned.Contains(pending))
                        {
                            Report($"{entry.Name}: {active}/{quantity} active. Monster setup did not finish in time.");
                            yield break;
                        }
                        var gnome=pending.Enemy.GetComponent<EnemyGnome>();
                        if(gnome&&EnemyGnomeDirector.instance)EnemyGnomeDirector.instance.SetupSingle(gnome);
                        // On the host, every current player is announced to the new enemy.
                        if(IsHost)foreach(var avatar in GameDirector.instance.PlayerList)
                            if(avatar&&avatar.photonView)pending.Enemy.PlayerAdded(avatar.photonView.ViewID);
                    }
                    if(!pending.Spawned)
                    {
                        pending.firstSpawnPoint=point;pending.firstSpawnPointUsed=false;pending.Spawn();
                    }
                    if(pending.Spawned)
                    {
                        active++;pending=null;
                        // Clearing pending makes the next point create a fresh monster, until the
                        // requested count is reached.
                        if(active==quantity)break;
                    }
                    // One physics step passes between points.
                    yield return new WaitForFixedUpdate();
                }
                // The final report names the shortfall and any monster still pending. It is
                // skipped if the level changed.
                if(AdminWorldReady&&level==origin)Report($"{entry.Name}: {active}/{quantity} active."+(active<quantity?" No more reachable spawn points nearby.":"")+(pending?" One monster remains in the game's respawn cycle.":""));
            }
            finally
            {
                enemySpawnInProgress=false;
            }
        }
    }
}
