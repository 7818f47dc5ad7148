/*
 * Handles the moderator rights that the host hands out, and the optional gameplay modules, by
 * hooking both into Photon events and Harmony patches. The host keeps rights per Steam ID through
 * ModeratorStore, or per actor number when the room hides IDs. It pushes the effective rights to
 * each compatible client over the reliable TeamEvent, and it runs moderator requests only after
 * checking them again inside a queued action. Guests receive grants, results and note text through
 * the same event, and they draw a smaller panel that sends requests. RegisterOptions binds config
 * entries and installs patches only when no conflicting plugin is loaded; the static patch methods
 * reach the plugin through Instance and do nothing unless it is Ready and the feature is supported
 * and switched on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using CalleNo.Util;

namespace CalleNo
{
    public sealed partial class HostMenu : BaseUnityPlugin
    {
        /// <summary>
        /// Stores one Steam account's rights. The change is made on a copy, written through
        /// ModeratorStore.Write, and only then copied into savedModerators, so an exception from
        /// Write leaves the in-memory table untouched. Rights.None removes the entry instead of
        /// storing zero. Anything IsSteamId rejects throws, so callers must send non-Steam players
        /// to grants instead.
        /// </summary>
        private void SaveModerator(string steamId, Rights rights)
        {
            if (!IsSteamId(steamId))
            {
                throw new InvalidOperationException("Invalid Steam ID.");
            }

            // The copy uses an ordinal comparer, so Steam ID keys match exactly, with no culture
            // or case folding.
            var snapshot = new Dictionary<string, int>(savedModerators, StringComparer.Ordinal);
            if (rights == Rights.None)
            {
                snapshot.Remove(steamId);
            }
            else
            {
                snapshot[steamId] = (int)rights;
            }

            ModeratorStore.Write(moderatorPath, snapshot);
            // Clear and refill rather than reassign, so the savedModerators field keeps the same
            // dictionary instance.
            savedModerators.Clear();
            foreach (var entry in snapshot)
            {
                savedModerators[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Host only: works out one remote player's grant again and tells them if the effective
        /// value changed. For a Steam account the saved value, masked with 47, wins and overwrites
        /// grants. Otherwise the current session grant is kept. deliveredGrants holds the last
        /// value that was queued for sending, so repeated calls with no change send nothing, and a
        /// failed send leaves it stale so a later call tries again.
        /// </summary>
        private void RefreshModeratorGrant(Player player)
        {
            if (!IsHost || player == null || player.IsLocal)
            {
                return;
            }

            int actor = player.ActorNumber;
            Rights saved = IsSteamId(player.UserId)
                ? (Rights)(savedModerators.GetValueOrDefault(player.UserId) & 47)
                : grants.GetValueOrDefault(actor);
            // A None result removes the actor from grants, so OnTeamEvent's TryGetValue later
            // refuses that player outright.
            if (saved == Rights.None)
            {
                grants.Remove(actor);
            }
            else
            {
                grants[actor] = saved;
            }

            // The value sent to the client is ModeratorStore.Effective(saved), not the raw stored
            // bits.
            Rights effective = ModeratorStore.Effective(saved);
            // The && short-circuits, so no event goes out when the value is unchanged, and the
            // delivered value is recorded only when RaiseEvent reports the send as queued.
            if (deliveredGrants.GetValueOrDefault(actor) != effective && TeamSend(player, "grant", (int)effective))
            {
                deliveredGrants[actor] = effective;
            }
        }

        /// <summary>
        /// A player counts as compatible only when active and when their TeamProtocol custom
        /// property is exactly boolean true; every send and every received event is gated by this.
        /// </summary>
        private static bool TeamClient(Player p) => p != null && !p.IsInactive && Equals(p.CustomProperties[TeamProtocol], true);

        /// <summary>
        /// True only for a non-host who is in the tracked current room and holds some right; when
        /// it is false, DrawGuestPanel falls back to local settings.
        /// </summary>
        private bool GuestPanel => available && room != null && room == PhotonNetwork.CurrentRoom && !IsHost && myRights != Rights.None;
        /// <summary>
        /// The packet is always [TeamProtocol, verb, actor, arg], which is the shape OnTeamEvent
        /// requires. For grant, the actor slot carries the rights value instead of an actor number.
        /// </summary>
        private static bool TeamSend(Player target, string verb, int actor = 0, string arg = "")
        {
            if (!TeamClient(target))
            {
                return false;
            }

            // TeamEvent is used in both directions. It is sent reliably to the one target, and the
            // result reports whether the send was queued.
            return PhotonNetwork.RaiseEvent(TeamEvent, new object[] { TeamProtocol, verb, actor, arg },
                new RaiseEventOptions { TargetActors = new[] { target.ActorNumber } }, SendOptions.SendReliable);
        }

        /// <summary>
        /// One handler for both roles. The host accepts requests from granted members, maps each
        /// verb to one required right, and either answers read-note at once or queues the action
        /// after a rate check and a busy check. Guests accept only grant, result and note-data, and
        /// only from the master actor.
        /// </summary>
        private void OnTeamEvent(EventData data)
        {
            // The event is dropped if it is the wrong code, comes from another room, arrives while
            // the cached masterActor differs from the room's master client, lacks the exact
            // four-element shape, or carries an arg longer than 200 characters.
            if (data.Code != TeamEvent || room == null || room != PhotonNetwork.CurrentRoom ||
                masterActor != room.MasterClientId || !(data.CustomData is object[] packet) || packet.Length != 4 ||
                !Equals(packet[0], TeamProtocol) || !(packet[1] is string verb) || !(packet[2] is int actor) ||
                !(packet[3] is string arg) || arg.Length > 200)
            {
                return;
            }

            // GetPlayer can return null for a sender who left; TeamClient treats null as
            // incompatible.
            Player sender = room.GetPlayer(data.Sender);
            if (!TeamClient(sender))
            {
                return;
            }

            if (!IsHost)
            {
                // Guests trust only the master actor, so one guest can never push grants, results
                // or notes to another.
                if (data.Sender != masterActor)
                {
                    return;
                }

                if (verb == "grant")
                {
                    Rights old = myRights;
                    // The granted rights arrive in the packet's actor slot.
                    myRights = ModeratorStore.Effective((Rights)actor);
                    // Losing Notes throws away any note cached here, so it can no longer be shown
                    // or saved from this client.
                    if ((myRights & Rights.Notes) == 0)
                    {
                        noteLoaded = false;
                        guestNote = "";
                    }

                    // On a first grant received while the menu is closed, the guest panel is set
                    // to start on the overview.
                    if (old == Rights.None && myRights != Rights.None && !open)
                    {
                        guestPage = GuestPage.Overview;
                    }
                }

                if (verb == "result")
                {
                    status = arg;
                }

                // Note text is accepted only if it still matches the current selection and the
                // Notes page is open, so a late reply for a player selected earlier is ignored.
                if (verb == "note-data" && actor == guestSelection && guestPage == GuestPage.Notes && (myRights & Rights.Notes) != 0)
                {
                    guestNote = arg;
                    noteLoaded = true;
                    status = "Note loaded.";
                }

                return;
            }

            // Host side: events from the host itself, from non-members, or from players with no
            // grant entry stop here.
            if (sender.IsLocal || !TryMember(data.Sender, out var caller) ||
                !grants.TryGetValue(data.Sender, out Rights rights))
            {
                return;
            }

            rights = ModeratorStore.Effective(rights);

            // Each verb needs exactly one right, and unknown verbs map to None and are rejected.
            // For example, truck needs Admin, so a truck request from a Run-only moderator is
            // dropped with no reply.
            Rights required = verb switch
            {
                "kick" => Rights.Kick,
                "ban" => Rights.Ban,
                "note" or "read-note" => Rights.Notes,
                "open" or "return" or "confirm" => Rights.Run,
                "heal" or "revive" or "truck" => Rights.Admin,
                _ => Rights.None
            };
            if (required == Rights.None || (rights & required) == 0)
            {
                return;
            }

            // read-note is answered right away, outside the queue, and before the rate limit. A
            // player with no stored note gets an empty string.
            if (verb == "read-note")
            {
                // NoteAccount may give null for a player whose account isn't known yet, which
                // leads to the retry message.
                string account = TryMember(actor, out Member target) ? NoteAccount(target) : null;
                if (account == null)
                {
                    TeamSend(sender, "result", 0, "Player account unavailable. Select the player again once loaded.");
                }
                else
                {
                    TeamSend(sender, "note-data", actor, notes.GetValueOrDefault(account) ?? "");
                }

                return;
            }
            // Rate limit of half a second of unscaled time per sender. After a request at 10.0,
            // one at 10.2 gets the retry message and does not update the timestamp, so one at 10.5
            // is accepted.
            if (lastCommand.TryGetValue(data.Sender, out float lastAt) && Time.unscaledTime < lastAt + 0.5f)
            {
                TeamSend(sender, "result", 0, "Please retry in a moment.");
                return;
            }

            // The time is recorded before the busy check, so a request refused as busy still
            // counts toward the limit.
            lastCommand[data.Sender] = Time.unscaledTime;
            // Only one queued action may wait at a time; while one is pending, new requests are
            // refused rather than stacked.
            if (pending != null)
            {
                TeamSend(sender, "result", 0, "Host is busy. Try again.");
                return;
            }

            // The action runs later, so it checks again that the sender is still the same Player
            // object in the room and still holds the required right. The second Queue argument is
            // true for Admin and Run verbs only.
            Queue(() =>
            {
                if (room.GetPlayer(sender.ActorNumber) != sender ||
                    !grants.TryGetValue(sender.ActorNumber, out Rights current) ||
                    (ModeratorStore.Effective(current) & required) == 0)
                {
                    return;
                }

                Member member = null;
                // Run verbs target no player, so member stays null for them; the null-conditional
                // in the audit line covers that.
                if (required != Rights.Run && !TryMember(actor, out member))
                {
                    TeamSend(sender, "result", 0, "Selected player is no longer available.");
                    return;
                }

                // Moderators can never kick or ban the host, or anyone who has a grant entry.
                if ((required == Rights.Kick || required == Rights.Ban) &&
                    (member.Player.IsLocal || grants.ContainsKey(actor)))
                {
                    TeamSend(sender, "result", 0, "Only the host can remove moderators.");
                    return;
                }

                // Admin actions need an avatar that is present, not Missing, and still owned by
                // the requested actor; otherwise the request ends without a reply.
                if (required == Rights.Admin &&
                    (!member.Avatar || member.State == MemberState.Missing || Actor(member.Avatar) != actor))
                {
                    return;
                }

                Audit("Moderator " + Clean(sender.NickName) + " requested " + verb + " " + member?.Name + ".");
                switch (verb)
                {
                    case "kick": Kick(member); break;
                    case "ban":
                        // A player without a Steam ID is not banned, and returning here skips the
                        // final processed message.
                        if (!IsSteamId(member.Player.UserId))
                        {
                            return;
                        }

                        Ban(member);
                        break;
                    case "note":
                        string account = NoteAccount(member);
                        if (account == null)
                        {
                            TeamSend(sender, "result", 0, "Player account unavailable.");
                            return;
                        }

                        // A failed save is logged and reported. The note case returns in every
                        // branch, so the generic processed message is never sent on top of it.
                        try
                        {
                            SavePlayerNote(account, arg, member.Name);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(ex);
                            TeamSend(sender, "result", 0, "Could not save the note on the host.");
                            return;
                        }

                        TeamSend(sender, "result", 0, "Note saved for " + member.Name + ".");
                        return;
                    case "return": BackToLobby(); break;
                    case "open": OpenExtraction(); break;
                    case "confirm": FinishExtraction(false); break;
                    case "heal":
                        // Heal does nothing for a dead avatar or one without a health component,
                        // but still reports processed after the break.
                        if (member.Avatar.deadSet || !member.Avatar.playerHealth)
                        {
                            break;
                        }
                        member.Avatar.playerHealth.HealOther(member.Avatar.playerHealth.maxHealth, true);
                        break;
                    case "revive": Revive(member.Avatar, 0); break;
                    case "truck": ReturnPlayerToTruck(member.Avatar); break;
                }
                // Reached by every case that ends with break rather than return.
                TeamSend(sender, "result", 0, "Host processed the request.");
            }, required == Rights.Admin || required == Rights.Run);
        }

        /// <summary>
        /// Host UI: a row of permission toggles for one remote player. A click is applied through
        /// SelectedAction: Steam accounts are saved through SaveModerator, and others change only
        /// the session grants. RefreshModeratorGrant then pushes the result, and the report says
        /// whether it was delivered.
        /// </summary>
        private void DrawModeratorGrant(Member member)
        {
            if (member.Player.IsLocal) return;
            if (!TeamClient(member.Player))
            {
                Text("Moderator controls require a compatible JaldeZo on this player's PC.", Muted);
                return;
            }

            int actor = member.Player.ActorNumber;
            // Reads the session grants, which RefreshModeratorGrant keeps in step with the saved
            // values for Steam accounts.
            Rights selected = grants.GetValueOrDefault(actor);
            Title("Moderator permissions");
            Text(IsSteamId(member.Player.UserId)
                    ? "Saved for this Steam account and restored when they rejoin."
                    : "This room hides Steam IDs. Permissions last until this player leaves.",
                Muted);
            GUILayout.BeginHorizontal();
            foreach (Rights right in new[] { Rights.Kick, Rights.Ban, Rights.Notes, Rights.Run, Rights.Admin })
            {
                bool old = GUI.enabled;
                // While Admin is selected, the other toggles are disabled, but Admin itself stays
                // clickable. GUI.enabled is restored after each toggle so the rest of the window
                // is unaffected.
                GUI.enabled = old && (right == Rights.Admin || (selected & Rights.Admin) == 0);
                bool clicked = Toggle(right == Rights.Admin ? "Admin (all)" : right.ToString(), (ModeratorStore.Effective(selected) & right) != 0);
                GUI.enabled = old;
                if (clicked)
                {
                    // XOR flips only the clicked bit. For example, Kick|Notes with Ban clicked
                    // becomes Kick|Ban|Notes, and clicking Notes next leaves Kick|Ban.
                    Rights next = selected ^ right;
                    SelectedAction(actor, m =>
                    {
                        if (IsSteamId(m.Player.UserId))
                        {
                            SaveModerator(m.Player.UserId, next);
                        }
                        else if (next == Rights.None)
                        {
                            grants.Remove(actor);
                        }
                        else
                        {
                            grants[actor] = next;
                        }
                        RefreshModeratorGrant(m.Player);
                        // The report compares against deliveredGrants, so it shows the waiting
                        // message when the player could not be reached or the send was not queued.
                        Report(deliveredGrants.GetValueOrDefault(actor) == ModeratorStore.Effective(next)
                            ? m.Name + " moderator permissions: " + ModeratorStore.Effective(next)
                            : "Permissions saved. Waiting to notify " + m.Name + ".");
                    }, false);
                }
            }

            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Guest version of the menu. The overview shows read-only counts and member states. Pages
        /// the guest may not see, and the settings page, fall back to local settings. The other
        /// pages list active players in actor order, allow one to be selected, and show
        /// RequestButton controls gated by myRights; the host checks every request again.
        /// </summary>
        private void DrawGuestPanel()
        {
            // The overview is drawn even without any rights, as long as a room is tracked.
            if (guestPage == GuestPage.Overview && room != null)
            {
                Title("Players in this lobby");
                Text(Counts(), Paper);
                if (ShowLevelValue)
                {
                    Text(RemainingValueText(), Amber);
                }

                foreach (Member member in Crew)
                {
                    GUILayout.BeginHorizontal();
                    string label = member.Name + (member.Player.ActorNumber == masterActor ? " · Host" : "");
                    DrawPlayerName(GUILayoutUtility.GetRect(260, 32, GUILayout.Width(260)), member.Player, label);
                    Text(StateText(member), MemberColor(member));
                    GUILayout.EndHorizontal();
                }

                return;
            }

            // Covers a guest who lost rights while on a page, or whose page is no longer allowed
            // by CanShowGuestPage.
            if (!GuestPanel || !CanShowGuestPage(guestPage) || guestPage == GuestPage.Settings)
            {
                Title("Local settings");
                DrawLocalSettings();
                DrawLocalMovementSettings();
                return;
            }

            if (guestPage == GuestPage.Run)
            {
                Title("Extraction");
                GUILayout.BeginHorizontal();
                RequestButton("Open extraction", "open", Rights.Run);
                RequestButton("Confirm extraction", "confirm", Rights.Run, true);
                GUILayout.EndHorizontal();
                Title("Lobby");
                RequestButton("Return to lobby with the group", "return", Rights.Run, true);
                return;
            }

            Title(guestPage == GuestPage.Notes ? "Player notes" : "Players in this lobby");
            foreach (Player player in room.Players.Values.Where(p => !p.IsInactive).OrderBy(p => p.ActorNumber))
            {
                PlayerAvatar avatar = FindAvatar(player);
                // State comes from the avatar alone; with no avatar, or one not yet spawned, it
                // reads Loading.
                string state = !avatar || !avatar.spawned ? "Loading" : avatar.deadSet ? "Dead" : "Alive";
                GUILayout.BeginHorizontal();
                string label = Clean(player.NickName) + (player.ActorNumber == masterActor ? " · Host" : "");
                if (PlayerButton(player, (guestSelection == player.ActorNumber ? ">  " : "") + label, 260))
                {
                    // Clicking the selected player again clears the selection to 0. Any pending
                    // confirmation is dropped on each change, and on the Notes page the new
                    // selection's note is requested at once.
                    guestSelection = guestSelection == player.ActorNumber ? 0 : player.ActorNumber;
                    confirmation = null;
                    if (guestPage == GuestPage.Notes) LoadGuestNote();
                }

                Text(state, state == "Alive" ? AliveGreen : state == "Dead" ? Alert : Muted);
                GUILayout.EndHorizontal();
            }

            Player selectedPlayer = room.GetPlayer(guestSelection);
            // The selection can outlive the player; once they leave or go inactive, nothing more
            // is drawn.
            if (selectedPlayer == null || selectedPlayer.IsInactive) return;
            Title(Clean(selectedPlayer.NickName));
            if (guestPage == GuestPage.Notes)
            {
                // Editing is offered only after note-data from the host has arrived. Input is
                // capped at 200 characters, the same limit the host enforces on arg.
                if (noteLoaded)
                {
                    guestNote = TextInputField("moderator-note-" + guestSelection, guestNote, 200);
                    GUILayout.BeginHorizontal();
                    RequestButton("Save note", "note", Rights.Notes, false, guestNote);
                    if (Button("Reload note", 120))
                    {
                        LoadGuestNote();
                    }

                    GUILayout.EndHorizontal();
                }
                else if (Button("Load note", 120))
                {
                    LoadGuestNote();
                }

                return;
            }

            PlayerAvatar selectedAvatar = FindAvatar(selectedPlayer);
            // Admin controls appear only for a spawned avatar; dead avatars get Revive instead of
            // Heal.
            if ((myRights & Rights.Admin) != 0 && selectedAvatar && selectedAvatar.spawned)
            {
                GUILayout.BeginHorizontal();
                if (selectedAvatar.deadSet) RequestButton("Revive", "revive", Rights.Admin);
                else RequestButton("Heal", "heal", Rights.Admin);
                RequestButton("Send to truck", "truck", Rights.Admin, true);
                GUILayout.EndHorizontal();
            }

            // Kick and ban are hidden when the host is selected; the host also refuses them
            // against other moderators.
            if (guestSelection != masterActor && (myRights & (Rights.Kick | Rights.Ban)) != 0)
            {
                GUILayout.BeginHorizontal();
                RequestButton("Kick player", "kick", Rights.Kick, true);
                RequestButton("Ban player", "ban", Rights.Ban, true);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Binds every config entry first, then sets each feature's supported flag. A feature
        /// counts as supported only when ModuleFree finds no installed plugin with a conflicting
        /// name fragment and every PatchFeature call for it returns true. The &amp;&amp;
        /// short-circuits, so after a failed patch the remaining patches of that feature are not
        /// attempted.
        /// </summary>
        private void RegisterOptions()
        {
            // The extraction-request patch is installed unconditionally, and its result sets no
            // flag.
            PatchFeature(typeof(RoundDirector), "RequestExtractionPointActivationRPC", "AllowExtractionRequest", false);
            shareUpgrades = Config.Bind("Modules", "Share upgrades", false);
            sharedHealth = Config.Bind("Modules", "Share health packs", false);
            confirmExtraction = Config.Bind("Modules", "Confirm extraction", false);
            reviveHeads = Config.Bind("Modules", "Revive from death heads", false);
            mergeOrbs = Config.Bind("Modules", "Merge enemy orbs", false);
            infiniteAmmo = Config.Bind("Modules", "Infinite ammo", false);
            unlimitedItemEnergy = Config.Bind("Modules", "Unlimited item energy", false);
            // Range limits the integer settings: share chance 0–100, healing and revive percent
            // 1–100, merges 1–30.
            sharingChance = Config.Bind("Upgrades", "Share chance percent", 100, Range(0, 100));
            healthPercent = Config.Bind("Health packs", "Healing percent", 100, Range(1, 100));
            revivePercent = Config.Bind("Death head revive", "Revive health percent", 20, Range(1, 100));
            orbMergeLimit = Config.Bind("Orbs", "Maximum merges per orb", 10, Range(1, 30));
            // headsSupported only checks for conflicts; no patch is installed for it here.
            headsSupported = ModuleFree("reviveheadintruck");
            upgradesSupported = ModuleFree("sharedupgrade", "sharedteamupgrade", "betterteamupgrade") &&
                                PatchFeature(typeof(ItemUpgrade), "PlayerUpgrade", "CaptureItemUpgrade", false) &&
                                PatchFeature(typeof(ItemUpgrade), "PlayerUpgrade", "ShareItemUpgrade", true) &&
                                PatchFeature(typeof(StatsManager), "ResetAllStats", "ClearTeamUpgrades", true);
            packsSupported = ModuleFree("sharedhealth") && PatchFeature(typeof(ItemHealthPack), "Update", "ShareHealthPack", false);
            confirmSupported = ModuleFree("extractionpointconfirm", "addextractionbutton", "manualextract", "extractionbuttonconfirm") &&
                               PatchFeature(typeof(ExtractionPoint), "StateSet", "RequireConfirmation", false) &&
                               PatchFeature(typeof(ExtractionPoint), "Update", "UpdatePhysicalConfirmButton", true) &&
                               PatchFeature(typeof(StaticGrabObject), "GrabStartedRPC", "ConfirmFromGrab", true) &&
                               PatchFeature(typeof(ClownTrap), "Start", "SetConfirmClownContacts", true) &&
                               PatchFeature(typeof(ClownTrap), "TouchNose", "HandleClownNose", false) &&
                               PatchFeature(typeof(Trap), "TrapStart", "AllowClownTrapStart", false) &&
                               PatchFeature(typeof(ClownTrap), "TrapStop", "AllowClownExplosion", false);
            orbsSupported = ModuleFree("enemyorbmerge") && PatchFeature(typeof(EnemyValuable), "Start", "TrackEnemyOrb", true) &&
                            PatchFeature(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay", "TouchingEnemyOrbs", false);
            // Infinite ammo also needs RegisterGunDrainPatch to succeed, and that call runs only
            // if the earlier checks passed.
            ammoSupported = ModuleFree("infiniteammo") && PatchFeature(typeof(ItemGun), "Update", "FillGun", false) && RegisterGunDrainPatch();
            itemEnergySupported = PatchFeature(typeof(ItemBattery), "Update", "RefillEquipmentBattery", false) &&
                                  PatchFeature(typeof(ItemBattery), "DrainContinuous", "AllowEquipmentDrain", false);
        }

        private static ConfigDescription Range(int min, int max) => new ConfigDescription("", new AcceptableValueRange<int>(min, max));
        /// <summary>
        /// Compares names case-insensitively against each plugin's GUID joined to its name, with
        /// spaces and underscores removed. For example, GUID x.shared_health with name Shared
        /// Health gives x.sharedhealthSharedHealth, which contains sharedhealth and marks that
        /// module as taken.
        /// </summary>
        private static bool ModuleFree(params string[] names) => !Chainloader.PluginInfos.Values.Any(p => names.Any(name => (p.Metadata.GUID + p.Metadata.Name).Replace(" ", "").Replace("_", "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0));

        /// <summary>
        /// Harmony prefix on ItemUpgrade.PlayerUpgrade. Before the original runs, it saves the
        /// recipient's level for every entry in Upgrades and passes the snapshot to the postfix
        /// through __state. __state stays null, meaning nothing to share, when sharing is off, the
        /// upgrade is already done, it isn't a player upgrade, the toggle is off, or the recipient
        /// has no Steam ID.
        /// </summary>
        private static void CaptureItemUpgrade(ItemUpgrade __instance, out PendingUpgrade __state)
        {
            __state = null;
            HostMenu instance = Instance;
            if (instance == null || !instance.Ready || !instance.upgradesSupported || !instance.shareUpgrades.Value || __instance.upgradeDone ||
                !__instance.isPlayerUpgrade || !__instance.itemToggle || !__instance.itemToggle.toggleState)
            {
                return;
            }

            PlayerAvatar recipient = SemiFunc.PlayerAvatarGetFromPhotonID(__instance.itemToggle.playerTogglePhotonID);
            if (!recipient || string.IsNullOrEmpty(recipient.steamID))
            {
                return;
            }

            __state = new PendingUpgrade
            {
                Owner = recipient,
                Before = Upgrades.Select(u => UpgradeLevel(u, recipient)).ToArray()
            };
        }

        /// <summary>
        /// Postfix: compares the levels after the original with the snapshot. Random.Range(0, 100)
        /// returns 0–99, so a chance of 100 always shares, 0 never does, and 30 shares on rolls
        /// 0–29. A skipped roll leaves the recipient's own upgrade in place but records nothing for
        /// the team.
        /// </summary>
        private static void ShareItemUpgrade(ItemUpgrade __instance, PendingUpgrade __state)
        {
            HostMenu instance = Instance;
            if (instance == null || !instance.Ready || __state == null || !__state.Owner || !__instance.upgradeDone ||
                Random.Range(0, 100) >= instance.sharingChance.Value)
            {
                return;
            }

            for (int i = 0; i < Upgrades.Length; i++)
            {
                Upgrade upgrade = Upgrades[i];
                // Example: the recipient went from 2 to 3 on upgrade i, so gained is 1, and both
                // the team total and this account's credit rise by 1. That way
                // ApplyMissingTeamUpgrades gives the recipient nothing extra.
                int gained = UpgradeLevel(upgrade, __state.Owner) - __state.Before[i];
                if (gained <= 0)
                {
                    continue;
                }

                instance.teamUpgrades[i] += gained;
                instance.GetTeamCredit(__state.Owner.steamID)[i] += gained;
                instance.Report("Shared upgrade: " + upgrade.Name);
            }

            // Every present member is then topped up to the new totals, including the recipient,
            // for whom nothing is missing.
            foreach (Member member in instance.members.Values)
            {
                if (member.Avatar && member.State != MemberState.Missing)
                {
                    instance.ApplyMissingTeamUpgrades(member.Avatar);
                }
            }
        }

        /// <summary>
        /// Returns the live per-account array, creating a zeroed one sized to Upgrades on first
        /// use; callers change it in place.
        /// </summary>
        private int[] GetTeamCredit(string steamId)
        {
            if (!teamCredits.TryGetValue(steamId, out int[] levels))
            {
                teamCredits[steamId] = levels = new int[Upgrades.Length];
            }

            return levels;
        }

        /// <summary>
        /// Raises an avatar to the team totals. missing is the team total minus what this account
        /// has been credited; for example, team 4 and credit 1 gives current + 3. Credit is set to
        /// the team total even when the avatar is already at maximumUpgrade, so levels skipped that
        /// way are not retried later.
        /// </summary>
        private void ApplyMissingTeamUpgrades(PlayerAvatar avatar)
        {
            if (!Ready || !shareUpgrades.Value || !upgradesSupported || !avatar || string.IsNullOrEmpty(avatar.steamID))
            {
                return;
            }

            int[] credit = GetTeamCredit(avatar.steamID);
            for (int i = 0; i < Upgrades.Length; i++)
            {
                int missing = teamUpgrades[i] - credit[i];
                if (missing > 0)
                {
                    Upgrade upgrade = Upgrades[i];
                    int current = UpgradeLevel(upgrade, avatar);
                    if (current < maximumUpgrade.Value)
                    {
                        ApplyUpgrade(avatar, upgrade, current + missing);
                    }

                    credit[i] = teamUpgrades[i];
                }
            }
        }

        /// <summary>
        /// Postfix on StatsManager.ResetAllStats; only the host drops shared totals and credits
        /// when stats reset.
        /// </summary>
        private static void ClearTeamUpgrades()
        {
            if (Instance?.IsHost == true)
            {
                Instance.ResetTeamCredits();
            }
        }

        private void ResetTeamCredits()
        {
            // Clears the totals in place, keeping the array length matched to Upgrades.
            System.Array.Clear(teamUpgrades, 0, teamUpgrades.Length);
            teamCredits.Clear();
        }

        /// <summary>
        /// Prefix on ItemHealthPack.Update: true lets the original run, and false replaces it. When
        /// the pack is switched on by a living user outside the shop, every alive member below max
        /// health receives the full scaled amount rather than a split.
        /// </summary>
        private static bool ShareHealthPack(ItemHealthPack __instance)
        {
            HostMenu instance = Instance;
            if (instance == null || !instance.Ready || !instance.packsSupported || !instance.sharedHealth.Value || SemiFunc.RunIsShop() ||
                !__instance.itemToggle || !__instance.itemToggle.toggleState || __instance.used)
            {
                return true;
            }

            PlayerAvatar user = SemiFunc.PlayerAvatarGetFromPhotonID(__instance.itemToggle.playerTogglePhotonID);
            if (!user || user.deadSet)
            {
                return true;
            }

            var healths = instance.members.Values
                .Where(m => m.State == MemberState.Alive && m.Avatar && m.Avatar.playerHealth)
                .Select(m => m.Avatar.playerHealth)
                .Where(p => p.health < p.maxHealth)
                .ToArray();
            // If everyone alive is at full health, the original Update handles the pack unchanged.
            if (healths.Length == 0)
            {
                return true;
            }

            // Integer math with a floor of 1: healAmount 25 at 50 percent gives 12, and at 1
            // percent gives 0, which is raised to 1.
            int amount = Math.Max(1, __instance.healAmount * instance.healthPercent.Value / 100);
            __instance.LightLogic();
            foreach (PlayerHealth health in healths)
            {
                health.HealOther(amount, true);
            }

            // After healing, the pack is removed from StatsManager, UsedRPC is sent to all
            // clients, and its toggle is disabled.
            StatsManager.instance.ItemRemove(__instance.itemAttributes.instanceName);
            __instance.photonView.RPC("UsedRPC", RpcTarget.All);
            __instance.itemToggle.ToggleDisable(true);
            instance.Report("Health pack shared with " + healths.Length + " players.");
            return false;
        }

        /// <summary>
        /// Prefix on ExtractionPoint.StateSet; true lets the state change go ahead. It blocks only
        /// one move: an active, non-shop point going to Complete while confirmation is supported
        /// and on, ClownAvailableAt holds, and the point is not the one ConfirmExtractionPoint is
        /// completing right now.
        /// </summary>
        private static bool RequireConfirmation(ExtractionPoint __instance, ExtractionPoint.State newState)
        {
            HostMenu instance = Instance;
            return instance == null || !instance.Ready || !instance.confirmSupported || !instance.confirmExtraction.Value || !instance.ClownAvailableAt(__instance) || __instance.isShop ||
                   newState != ExtractionPoint.State.Complete || !__instance.StateIs(ExtractionPoint.State.Active) ||
                   instance.confirmedExtraction == __instance;
        }

        /// <summary>
        /// Sets confirmedExtraction so the prefix lets exactly this StateSet through, and clears it
        /// in finally even if StateSet throws. If the point is still setting state or has left
        /// Active afterwards, the extraction clown is removed.
        /// </summary>
        private void ConfirmExtractionPoint(ExtractionPoint point)
        {
            confirmedExtraction = point;
            try
            {
                point.StateSet(ExtractionPoint.State.Complete);
                if (point.settingState || !point.StateIs(ExtractionPoint.State.Active))
                {
                    RemoveExtractionClown();
                }
            }
            finally
            {
                confirmedExtraction = null;
            }
        }

        /// <summary>
        /// Patched into ItemGun.Update: with infinite ammo on, outside the shop, it raises the
        /// battery back to 100 whenever it falls below.
        /// </summary>
        private static void FillGun(ItemGun __instance)
        {
            HostMenu instance = Instance;
            if (instance == null || !instance.AdminWorldReady || !instance.ammoSupported || !instance.infiniteAmmo.Value || SemiFunc.RunIsShop() || !__instance.itemBattery)
            {
                return;
            }

            if (__instance.itemBattery.batteryLife < 100f)
            {
                __instance.itemBattery.SetBatteryLife(100);
            }
        }

        /// <summary>
        /// Shared rule for both battery patches. It applies only in a level, only to non-shop
        /// items, and never to the tracking gun, pocket rocket or gravity gun types. Items that use
        /// full bars qualify only when they carry neither an ItemGun nor an ItemCartCannonMain.
        /// </summary>
        private static bool HasUnlimitedItemEnergy(ItemBattery battery)
        {
            HostMenu instance = Instance;
            if (instance == null || !instance.itemEnergySupported || !instance.unlimitedItemEnergy.Value ||
                !instance.AdminWorldReady || !SemiFunc.RunIsLevel() || !battery.itemAttributes ||
                battery.itemAttributes.shopItem)
            {
                return false;
            }

            Item item = battery.itemAttributes.item;
            if (!item || item.itemType == SemiFunc.itemType.tracking_gun ||
                item.itemType == SemiFunc.itemType.pocket_rocket || item.itemType == SemiFunc.itemType.gravity_gun)
            {
                return false;
            }

            return !battery.usesFullBars || (!battery.GetComponent<ItemGun>() && !battery.GetComponent<ItemCartCannonMain>());
        }

        /// <summary>
        /// Patched into ItemBattery.Update; sets batteryLife to 100 directly for qualifying items.
        /// </summary>
        private static void RefillEquipmentBattery(ItemBattery __instance)
        {
            if (__instance.batteryLife < 100f && HasUnlimitedItemEnergy(__instance))
            {
                __instance.batteryLife = 100f;
            }
        }

        /// <summary>
        /// Prefix on DrainContinuous: returning false skips the original drain for qualifying
        /// items.
        /// </summary>
        private static bool AllowEquipmentDrain(ItemBattery __instance) => !HasUnlimitedItemEnergy(__instance);

        /// <summary>
        /// Adds two patches straight onto the patches Harmony instance: a prefix and finalizer pair
        /// on ItemGun.ShootRPC, and a transpiler on ItemGunRevolver.TriggerPull. Any exception is
        /// logged and returns false, which makes ammoSupported false.
        /// </summary>
        private bool RegisterGunDrainPatch()
        {
            try
            {
                patches.Patch(
                    AccessTools.Method(typeof(ItemGun), "ShootRPC"),
                    prefix: new HarmonyMethod(GetType(), nameof(PauseShotDrain)),
                    finalizer: new HarmonyMethod(GetType(), nameof(RestoreShotDrain)));
                patches.Patch(
                    AccessTools.Method(typeof(ItemGunRevolver), "TriggerPull"),
                    transpiler: new HarmonyMethod(GetType(), nameof(PreserveRevolverRound)));
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Infinite Ammo: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefix on ShootRPC: saves the gun's drain settings in __state and sets them to zero, so
        /// the shot drains nothing. When the feature is off, __state stays default with Paused
        /// false, so the finalizer restores nothing.
        /// </summary>
        private static void PauseShotDrain(ItemGun __instance, out ShotDrain __state)
        {
            __state = default;
            HostMenu instance = Instance;
            if (!instance || !instance.AdminWorldReady || !instance.ammoSupported || !instance.infiniteAmmo.Value || SemiFunc.RunIsShop())
            {
                return;
            }

            __state = new ShotDrain
            {
                Paused = true,
                FullBar = __instance.batteryDrainFullBar,
                Amount = __instance.batteryDrain
            };
            __instance.batteryDrainFullBar = false;
            __instance.batteryDrain = 0f;
        }

        /// <summary>
        /// As a finalizer it runs even when ShootRPC throws, putting the saved drain values back so
        /// the gun's own settings survive each shot.
        /// </summary>
        private static void RestoreShotDrain(ItemGun __instance, ShotDrain __state)
        {
            if (!__state.Paused)
            {
                return;
            }

            __instance.batteryDrain = __state.Amount;
            __instance.batteryDrainFullBar = __state.FullBar;
        }
    }
}
