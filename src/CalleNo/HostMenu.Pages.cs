/*
 * Draws the IMGUI pages of the host menu (lobby access and bans, run money and extraction, the
 * spawn catalog, and local settings) and the small widget helpers those pages share. The pages are
 * redrawn on every GUI pass, read live room and game state, and hand most clicks to Queue as
 * closures rather than changing the game during drawing. Numeric inputs go through Amount, which
 * keeps half-typed text in the edits dictionary under a string key so it survives redraws, and
 * which calls back only with values that parse and fall in range. Actions that affect the whole
 * group go through Confirm, which stores one pending prompt and callback. The extraction station
 * list is cached in fields and rescanned at most every two seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;
using ExitGames.Client.Photon;
using CalleNo.Util;

namespace CalleNo
{
    public sealed partial class HostMenu : BaseUnityPlugin
    {
        private void Ban(Member member)
        {
            // The local player and sessions without a NetworkManager are skipped. The ban is
            // recorded by user ID before the kick, so the entry exists even if the player tries to
            // rejoin at once.
            if (member.Player.IsLocal || !NetworkManager.instance) { return; }
            SetBan(member.Player.UserId, member.Name); NetworkManager.instance.KickPlayer(member.Player); AddHistory(member.Name + " banned.");
        }

        /// <summary>
        /// Draws an on/off row for one actor's membership in a flag set. The state is captured as
        /// current when the row is drawn, so the closure flips membership relative to what the user
        /// saw. The flags argument is compared by reference to tell which set is being edited.
        /// </summary>
        private void Flag(int actor, HashSet<int> flags, string name, bool supported)
        {
            if (!supported) { Text(name + " · unavailable on this game build", Muted); return; }
            var current = flags.Contains(actor);
            if (Toggle(name, current)) SelectedAction(actor, member =>
            {
                if (current) { flags.Remove(actor); } else { flags.Add(actor); }
                // The god and unlimitedStamina sets need protection state pushed to the player,
                // and the noTarget set needs the enemy ignore list rebuilt. Other sets only change
                // membership.
                if (flags == god || flags == unlimitedStamina) { SendProtection(member.Player); }
                if (flags == noTarget) { UpdateEnemyIgnoreList(); }
                Report(member.Name + " · " + name + (current ? " off" : " on"));
            });
        }

        private void Lobby()
        {
            Title("Lobby access and player limit");
            DrawReturnToLobby();
            Text("Lobby-wide · Join rules, capacity, kicks and bans apply to all guests.", Amber);
            // The room counts as locked if the menu forced it closed or Photon already reports it
            // closed. In that case the button offers to reopen it.
            var unlock = forceClosed || !room.IsOpen;
            if (Button(unlock ? "Allow joins" : "Lock joins"))
            {
                // Locking also clears friendsOnly, and clearing lastSteamAccept makes
                // TickLobbyAdmission recompute access right away. When reopening mid-run without
                // late join, the message explains that joins stay closed.
                Queue(() => { manualLobby = true; forceClosed = !unlock; if (forceClosed) { friendsOnly = false; } lastSteamAccept = null; TickLobbyAdmission(); Report(forceClosed ? "Joins locked." : !InEntryLobby && !lateJoin ? "Enable mid-run joins to reopen during a run." : "Joins will open once the level is ready."); }, false);
            }
            if (joinSupported && Toggle("Allow mid-run joins", lateJoin))
            {
                Queue(() =>
                {
                    // Turning on late join clears forceClosed, so the two settings never both
                    // hold.
                    lateJoin = !lateJoin; manualLobby = true; if (lateJoin) { forceClosed = false; } TickLobbyAdmission();
                    if (lateJoin && !CanLateJoin && !InEntryLobby) { Report("Late Join is waiting for a level prepared by JaldeZo."); }
                }, false);
            }
            else if (!joinSupported) { Text("Late Join is unavailable on this game build. See the BepInEx log.", Alert); }
            // When the room does not publish user IDs, the friends-only toggle is replaced by a
            // notice.
            if (!room.PublishUserId)
            {
                Text("Private lobby · Steam manages friend access and invitations.", Muted);
            }
            else if (Toggle("Allow friends only", friendsOnly))
            {
                Queue(() =>
                {
                    // Steam is only required when turning friends-only on. Turning it off works
                    // without Steam.
                    if (!friendsOnly && !SteamClient.IsValid) { Report("Steam must be connected to check friends."); return; }
                    friendsOnly = !friendsOnly; manualLobby = true; if (friendsOnly) { forceClosed = false; } lastSteamAccept = null; TickLobbyAdmission();
                    // The message depends on state: restored visibility when turned off, a hint to
                    // enable mid-run joins, an open notice when no scene transition or pending
                    // joins block it and a joinable level exists, and a waiting notice otherwise.
                    Report(!friendsOnly ? "Restored the lobby's original visibility." : !(InEntryLobby || lateJoin) ? "Friends only selected. Enable mid-run joins to admit friends during this run."
                        : !sceneTransition && joins.Count <= 0 && (InEntryLobby || CanLateJoin) ? "Joins open to your Steam friends." : "Friends only selected. Waiting for a joinable level.");
                }, false);
            }
            // The invite overlay is offered only while the room is open, the Steam client is valid
            // and the current Steam lobby has a valid ID.
            if (room.IsOpen && SteamClient.IsValid && SteamLobbyManager.instance && SteamLobbyManager.instance.currentLobby.Id.IsValid && Button("Invite Steam friends"))
                SteamLobbyManager.instance.OpenSteamOverlayToInvite();
            if (lateJoin && !InEntryLobby && !CanLateJoin) Text("Mid-run joins will open when the next prepared level is ready.", Muted);
            // The minimum is the current player count, so the limit cannot be set below the number
            // of people already in the room. The maximum comes from GameManager, or 20 when no
            // GameManager exists.
            Amount("Maximum players", "lobby-limit", room.MaxPlayers, room.PlayerCount, GameManager.instance ? GameManager.instance.maxPlayersPhoton : 20,
                n => Queue(() => ApplyLimit(n), false));
            Text($"Live capacity: Photon {room.MaxPlayers}  ·  Steam {SteamMemberLimit()}", Amber);
            GUILayout.Space(14f); GUILayout.Space(14f); Title("Ban list");
            if (bans.Count == 0) Text("No banned Steam accounts.", Muted);
            // Bans are listed by display name (Value), and the key is the user ID. Each
            // iteration's ban is captured separately, so every Unban closure removes its own entry
            // even though it runs later.
            foreach (var ban in bans.OrderBy(x => x.Value))
            {
                GUILayout.BeginHorizontal(); Text(ban.Value + "  ·  " + ban.Key, Muted); GUILayout.FlexibleSpace();
                if (Button("Unban", 112f)) Queue(() => { SetBan(ban.Key, null); AddHistory(ban.Value + " unbanned."); }, false);
                GUILayout.EndHorizontal();
            }
        }

        private void Run()
        {
            Title("Run and Shop"); DrawReturnToLobby();
            if (IsHost) Text("Lobby-wide · Money, extraction and returning to the lobby affect the whole group.", Amber);
            // The money and extraction widgets need a loaded level and StatsManager, so the page
            // stops here until both exist.
            if (!AdminWorldReady || !StatsManager.instance) { Text("The level is loading.", Muted); return; }
            // A missing currency key reads as 0.
            int money = StatsManager.instance.runStats.GetValueOrDefault("currency");
            Text($"{(SemiFunc.RunIsShop()?"Shop":"Level "+RunManager.instance.levelsCompleted)}   ·   Team money ${money:N0}", Amber);
            if (RoundDirector.instance && SemiFunc.RunIsLevel())
            {
                RoundDirector round = RoundDirector.instance;
                Text($"Extraction {round.extractionPointsCompleted}/{round.extractionPoints}   ·   ${round.currentHaul:N0} / ${round.extractionHaulGoal:N0}", Muted);
                if (round.extractionPointActive && round.extractionPointCurrent && round.extractionPointCurrent.photonView)
                    Text("Current target: " + ExtractionLocation(round.extractionPointCurrent) + " (" + round.extractionPointCurrent.currentState + ")", Amber);
                // The current target line appears only while an extraction is active and its point
                // has a photon view. The station list below is shown for any level.
                DrawExtractionLocations(round);
            }
            // Add money starts at 1000 and accepts 1 to 9,999,999. Set balance starts at the
            // current team money and allows 0.
            Amount("Add money", "money-add", 1000, 1, 9999999, n => Queue(() => SetMoney(n, true), true));
            Amount("Set balance", "money-set", money, 0, 9999999, n => Queue(() => SetMoney(n, false), true));
            if (SemiFunc.RunIsLevel())
            {
                if (Button("Open next extraction")) Queue(OpenExtraction, true);
                if (Button("Confirm current extraction")) Queue(() => FinishExtraction(false), true);
                // Completing without quota goes through the confirmation prompt, while the two
                // buttons above queue their action directly.
                if (Button("Complete extraction without quota")) Confirm("Complete this extraction without meeting the quota?", () => Queue(() => FinishExtraction(true), true));
            }
        }

        /// <summary>
        /// Cache for DrawExtractionLocations. It records which RoundDirector the list belongs to,
        /// the points found, and the unscaled time of the next allowed scan.
        /// </summary>
        private RoundDirector stationListRound;
        private ExtractionPoint[] stationList = Array.Empty<ExtractionPoint>();
        private float nextStationScan;

        private void DrawExtractionLocations(RoundDirector round)
        {
            // Rescans when the round object changes or two seconds have passed. Unscaled time
            // keeps the interval running even when time scale is zero.
            if (stationListRound != round || Time.unscaledTime >= nextStationScan)
            {
                stationListRound = round; nextStationScan = Time.unscaledTime + 2f;
                // Inactive objects are included so disabled stations still appear. Shop points and
                // points outside the round's scene are dropped. Points are sorted by view ID, with
                // -1 for no view, so the order stays stable between scans.
                stationList = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Where(p => !p.isShop && p.gameObject.scene == round.gameObject.scene).OrderBy(p => p.photonView ? p.photonView.ViewID : -1).ToArray();
            }
            // The active count is compared with the number the round expects, and any mismatch is
            // drawn in the alert colour.
            int active = stationList.Count(p => p && p.isActiveAndEnabled);
            Text("Stations in scene: " + active + " active objects / " + round.extractionPoints + " expected", active == round.extractionPoints ? Muted : Alert);
            PlayerAvatar avatar = PlayerAvatar.instance; Camera cam = Camera.main;
            foreach (ExtractionPoint station in stationList)
            {
                // The array can be up to two seconds old, so destroyed stations are skipped.
                if (!station) { continue; }
                string identity = station.inStartRoom ? "Spawn" : "Station", view = station.photonView ? " #" + station.photonView.ViewID : "";
                // Status precedence runs: inactive object, not in the round's list, pending
                // stateSetTo, non-idle current state, locked, then available.
                string status = !station.isActiveAndEnabled ? "Inactive object" : !round.extractionPointList.Contains(station.gameObject) ? "Unregistered"
                    : station.stateSetTo != ExtractionPoint.State.None ? station.stateSetTo.ToString() : station.currentState != ExtractionPoint.State.Idle ? station.currentState.ToString()
                    : station.isLocked ? "Locked" : "Available";
                string where = "";
                if (avatar)
                {
                    Vector3 delta = station.transform.position - avatar.transform.position;
                    // The bearing is measured from the main camera's yaw, or from the avatar's yaw
                    // if there is no main camera.
                    float yaw = cam ? cam.transform.eulerAngles.y : avatar.transform.eulerAngles.y;
                    // The bearing to the station relative to facing is shifted by 22.5 degrees so
                    // each 45-degree sector is centred on its direction. For example, a station
                    // straight ahead at yaw 0 gives 0 + 22.5, which is sector 0. A station due
                    // right gives 90 + 22.5 = 112.5, which is sector 2.
                    float angle = Mathf.Repeat(Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg - yaw + 22.5f, 360f);
                    // A station within 1 m horizontally (squared distance under 1) reads as here.
                    // The distance shown is the full 3D magnitude.
                    string direction = delta.x * delta.x + delta.z * delta.z < 1f ? "here" : StationDirections[(int)(angle / 45f) % 8];
                    // Height is mentioned only when the vertical gap is at least 2 m.
                    string height = Mathf.Abs(delta.y) < 2f ? "" : $" · {Mathf.Abs(delta.y):0} m {(delta.y > 0 ? "above" : "below")}";
                    where = $" · {delta.magnitude:0} m {direction}{height}";
                }
                Text(identity + view + " · " + status + where, station == round.extractionPointCurrent ? Amber : Muted);
            }
        }

        private void DrawReturnToLobby()
        {
            // In a solo run there is no group to return, so nothing is drawn.
            if (SoloRun) { return; }
            // The button is disabled when LobbyReturnUnavailable gives a reason. GUI.enabled is
            // restored straight after the button so the rest of the page stays usable.
            string reason = LobbyReturnUnavailable(); bool enabled = GUI.enabled; GUI.enabled = enabled && reason == null;
            bool clicked = Button("Return to lobby with the group"); GUI.enabled = enabled;
            if (clicked) Confirm("Return everyone to the lobby?", () => Queue(BackToLobby, true));
            if (reason != null) Text(reason, Muted);
        }

        private void Spawns()
        {
            Title("Spawns");
            if (IsHost)
                Text("Shared world · Players in this lobby can see and interact with spawned objects.", Amber);
            if (!AdminWorldReady)
            {
                Text("The catalog is available once the level is loaded.", Muted);
                return;
            }
            if (!catalogReady)
            {
                if (Button("Load catalog")) Queue(DiscoverSpawns, true);
                return;
            }
            int previousGroup = spawnGroup;
            spawnGroup = TabStrip(spawnGroup, SpawnGroups);
            // Changing group or size returns to the first page, so the page index never points
            // past a shorter result list.
            if (previousGroup != spawnGroup) spawnPage = 0;
            if (spawnGroup == 1)
            {
                int previousSize = spawnSize;
                spawnSize = TabStrip(spawnSize, SpawnSizes);
                if (previousSize != spawnSize)
                    spawnPage = 0;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", label, GUILayout.Width(68f));
            string searched = TextInputField("spawn-search", search, 72);
            if (searched != search)
            {
                search = searched;
                spawnPage = 0;
            }
            GUILayout.EndHorizontal();
            if (spawnGroup == 2)
                Amount("Value per object", "spawn-money", spawnMoney, 1, 999999, n => spawnMoney = n);
            if (spawnGroup == 4)
                Amount("Monster quantity (" + monsterQuantity + " applied)", "monster-quantity", monsterQuantity, 1, 12, n => monsterQuantity = n);
            if (spawnGroup == 3)
            {
                var limit = CurrentCosmetics(false);
                Text($"Level limit {limit.Capacity} · On map {limit.Live} · Extracted {limit.Extracted} · Room for {limit.Free}", Amber);
            }
            // The size filter applies only in group 1, where size index 0 means every size. Search
            // matches either the name or the monster name, ignoring case, and a null MonsterName
            // never matches.
            var entries = spawns.Where(x => x.Group == SpawnGroups[spawnGroup] && (spawnGroup != 1 || spawnSize == 0 || x.Size == SpawnSizes[spawnSize])
                && (x.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || x.MonsterName?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
            const int rowsPerPage = 15;
            // pageCount is the index of the last page. For example, 15 results give (14)/15 = 0,
            // one page; 16 results give 1, two pages. With no results, (-1)/15 truncates to 0.
            int pageCount = Math.Max(0, (entries.Length - 1) / rowsPerPage);
            // Clamping keeps the page valid when a new search shrinks the results.
            spawnPage = Mathf.Clamp(spawnPage, 0, pageCount);
            Text($"{entries.Length} results · Page {spawnPage + 1}/{pageCount + 1}", Muted);
            GUILayout.BeginHorizontal();
            if (spawnPage > 0 && Button("Previous", 75f)) spawnPage--;
            if (spawnPage < pageCount && Button("Next", 75f)) spawnPage++;
            GUILayout.EndHorizontal();
            foreach (SpawnChoice entry in entries.Skip(spawnPage * rowsPerPage).Take(rowsPerPage))
            {
                if (entry.Cosmetic != null) { DrawCosmeticChoice(entry); continue; }
                GUILayout.BeginHorizontal();
                DrawPreview(entry);
                if (entry.Monster != null)
                {
                    // When the monster name differs from the entry name, both are shown, with the
                    // entry name in parentheses.
                    string monster = string.IsNullOrEmpty(entry.MonsterName) || entry.MonsterName.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)
                        ? entry.Name : entry.MonsterName + " (" + entry.Name + ")";
                    // monsterQuantity is a field read when the queued closure runs, so a quantity
                    // applied before it runs is the one used.
                    if (Button(monster)) Queue(() => SpawnEnemy(entry, monsterQuantity), true);
                    GUILayout.EndHorizontal();
                    continue;
                }
                if (Button(entry.Name + (entry.Size.Length > 0 ? " · " + entry.Size : "")))
                {
                    // The choice and spawnMoney are copied into locals, so the queued spawn uses
                    // the values from the moment of the click.
                    SpawnChoice choice = entry; int value = spawnMoney;
                    Queue(() => SpawnObject(choice, value), true);
                }
                GUILayout.EndHorizontal();
            }
        }

        private void Settings()
        {
            Title("HUD and notifications");
            Text("On this PC · HUD, alerts, appearance and graphics only change your screen.", Amber);
            if (Toggle("Show join notifications", showAlerts.Value)) { showAlerts.Value = !showAlerts.Value; }
            Amount("Join notification duration (seconds)", "join-notice-seconds", joinNoticeSeconds.Value, 1, 30, n => joinNoticeSeconds.Value = n);
            GUILayout.Space(12f);
            DrawLocalSettings();
            Amount("Upgrade editor maximum", "upgrade-editor-max", maximumUpgrade.Value, 1, 1000, n => maximumUpgrade.Value = n);
            Text("Settings are saved. The Overview keeps events for the current lobby.", Muted);
            GUILayout.Space(12f);
            Title("Feedback");
            Text("Report a bug or suggest a feature in #repo-admin-menu.", Muted);
            GUILayout.BeginHorizontal();
            // Opens the feedback link in the system browser.
            if (Button("Open Discord")) Application.OpenURL("https://invite.example/repo-admin-menu");
            if (Button("Copy version info"))
            {
                var role = !PhotonNetwork.InRoom ? "Outside a room" : PhotonNetwork.IsMasterClient ? "Host" : "Guest";
                // Copies the mod version, the game build version and the current room role to the
                // clipboard for bug reports.
                GUIUtility.systemCopyBuffer = "JaldeZo " + Version + "\nR.E.P.O. " + Application.version + "\nRole: " + role;
                status = "Version info copied to clipboard.";
            }
            GUILayout.EndHorizontal();
        }

        private void DrawLocalSettings()
        {
            Title("Map and team HUD");
            if (Toggle("Show remaining value on Tab map", showTabTotal.Value)) { showTabTotal.Value = !showTabTotal.Value; }
            // The team HUD options are shown only while a room exists.
            if (room != null)
            {
                if (Toggle("Show team status in game", showHud.Value)) { showHud.Value = !showHud.Value; }
                if (Toggle("Show level and remaining map value in team HUD", showLevelValue.Value)) { showLevelValue.Value = !showLevelValue.Value; }
                if (showHud.Value) Text("Drag the team HUD by its top bar while this menu is open.", Muted);
                // Resets the anchor to (1, .2) and marks it as loaded and moved before saving, so
                // the saved position replaces any earlier one.
                if (Button("Reset team HUD position")) { hudAnchor = new Vector2(1f, .2f); hudAnchorLoaded = hudMoved = true; SaveHudPosition(); }
            }
            Title("Appearance");
            OpacitySlider("Menu opacity", menuOpacity);
            OpacitySlider("HUD opacity", hudOpacity);
            DrawBetterHudSettings();
            DrawExtraSlotsSettings();
            DrawFidelitySettings();
        }

        private void OpacitySlider(string name, ConfigEntry<int> setting)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, label, GUILayout.Width(255f));
            // The slider covers 20 to 100 percent and is rounded to whole numbers. The config
            // entry is written only when the rounded value changes, not on every redraw.
            int value = Mathf.RoundToInt(GUILayout.HorizontalSlider(setting.Value, 20f, 100f, sliderTrack, sliderKnob, GUILayout.MinWidth(100f)));
            GUILayout.Label(setting.Value + "%", label, GUILayout.Width(56f));
            if (value != setting.Value) { setting.Value = value; }
            GUILayout.EndHorizontal();
        }

        private void Amount(string name, string key, int initial, int min, int max, Action<int> apply)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(name, label, GUILayout.Width(255f));
            // A saved draft in edits takes priority over initial. Without a draft, the field shows
            // the live value, which can change between redraws.
            edits.TryGetValue(key, out string text); string current = text ?? initial.ToString();
            string entered = TextInputField(key, current, 8, GUILayout.Width(90f)); if (current != entered) { edits[key] = entered; }
            // Apply is disabled unless the text parses as an int within min and max inclusive.
            bool enabled = GUI.enabled; bool valid = int.TryParse(entered, out int n) && n >= min && n <= max; GUI.enabled = enabled && valid;
            // Removing the draft makes the field show the new initial value on the next draw.
            if (Button("Apply", 100f) && valid) { edits.Remove(key); apply(n); }
            GUI.enabled = enabled; GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Only one prompt is held, so a second call replaces any pending one.
        /// </summary>
        private void Confirm(string text, Action callback) { confirmationText = text; confirmation = callback; }
        private bool Button(string text, float width = 0f) => width > 0 ? GUILayout.Button(text, button, GUILayout.Width(width), GUILayout.Height(28f)) : GUILayout.Button(text, button, GUILayout.Height(28f));
        private void DrawPlayerName(Rect rect, Player player, string name)
        {
            // Team clients get a 22-pixel badge centred vertically, and the name is shifted 25
            // pixels right to make room for it.
            if (TeamClient(player)) { DrawBrand(new Rect(rect.x, rect.center.y - 11f, 22f, 22f)); rect.xMin += 25f; }
            At(rect, name, Paper);
        }
        private bool PlayerButton(Player player, string name, float width)
        {
            // The row is at least 32 pixels tall, or taller if the button style's line height and
            // padding need more.
            float rowHeight = Mathf.Max(32f, button.lineHeight + button.padding.vertical + 4f);
            var rect = GUILayoutUtility.GetRect(width, rowHeight, GUILayout.Width(width));
            bool clicked = GUI.Button(rect, GUIContent.none, button); rect.xMin += 8f; rect.xMax -= 8f;
            DrawPlayerName(rect, player, name); return clicked;
        }
        /// <summary>
        /// Returns whether the row was clicked, not the new state, so each caller flips its own
        /// value.
        /// </summary>
        private bool Toggle(string text, bool active) => GUILayout.Button((active ? "[ ON ]   " : "[ OFF ]  ") + text, active ? railSelected : railButton, GUILayout.MinHeight(28f));
        private bool TabButton(string text, bool selected, GUILayoutOption width) => GUILayout.Button(text, selected ? selectedTabStyle : button, width, GUILayout.Height(28f));

        /// <summary>
        /// Returns the index of the clicked tab, or the previous selection when no tab was clicked.
        /// </summary>
        private int TabStrip(int selected, string[] choices)
        {
            GUILayout.BeginHorizontal();
            for (int i = 0; i < choices.Length; i++) if (TabButton(choices[i], selected == i, GUILayout.ExpandWidth(true))) selected = i;
            GUILayout.EndHorizontal();
            return selected;
        }

        private void Title(string text) { GUILayout.Label(text.ToUpperInvariant(), sectionTitle); GUILayout.Space(3f); }
        private void Text(string text, Color color) { var old = GUI.contentColor; GUI.contentColor = color; GUILayout.Label(text, caption); GUI.contentColor = old; }
        private void At(Rect rect, string text, Color color) { var old = GUI.contentColor; GUI.contentColor = color; GUI.Label(rect, text, label); GUI.contentColor = old; }
        private static void Fill(Rect rect, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
        /// <summary>
        /// Each field gets a stable control name from its key, which is how focus is detected. When
        /// the focused field gets Backspace on KeyDown, the deletion is applied to the passed value
        /// through the control's TextEditor and the event is used, so TextField does not process
        /// the key again.
        /// </summary>
        private string TextInputField(string key, string value, int length, params GUILayoutOption[] options)
        {
            string name = "bravinex.repo.jaldezo.text." + key;
            GUI.SetNextControlName(name);
            Event input = Event.current;
            if (GUI.GetNameOfFocusedControl() == name && GUIUtility.keyboardControl != 0 &&
                input.type == EventType.KeyDown && input.keyCode == KeyCode.Backspace)
            {
                TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                editor.text = value;
                editor.Backspace();
                value = editor.text;
                input.Use();
            }
            return GUILayout.TextField(value, length, inputStyle, options);
        }

        /// <summary>
        /// The slider's upper bound comes from UpgradeEditorMaximum based on the current level. The
        /// minus and plus buttons are disabled at 0 and at that maximum.
        /// </summary>
        private void UpgradeSlider(int actor, PlayerAvatar avatar, Upgrade upgrade)
        {
            int current = UpgradeLevel(upgrade, avatar);
            int max = UpgradeEditorMaximum(current);
            GUILayout.BeginHorizontal();
            GUILayout.Label(upgrade.Name, label, GUILayout.Width(180f));
            GUILayout.Label("0", caption, GUILayout.Width(18f));
            int dragged = Mathf.RoundToInt(GUILayout.HorizontalSlider(current, 0f, max, sliderTrack, sliderKnob, GUILayout.MinWidth(85f)));
            GUILayout.Label(max.ToString(), caption, GUILayout.Width(42f));
            // Any slider movement requests the new level at once. The number shown next to it is
            // the dragged value, not the confirmed level.
            if (dragged != current) SelectUpgrade(actor, upgrade, dragged);
            GUILayout.Label(dragged.ToString(), label, GUILayout.Width(42f));
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && current > 0;
            if (Button("−", 32f)) SelectUpgrade(actor, upgrade, current - 1);
            GUI.enabled = enabled && current < max;
            if (Button("+", 32f)) SelectUpgrade(actor, upgrade, current + 1);
            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        private void SelectUpgrade(int actor, Upgrade upgrade, int value)
        {
            // In a solo run the upgrade goes straight to the local avatar through the queue.
            // Otherwise SelectedAction resolves the member for the actor.
            if (SoloRun) { Queue(() => ApplyUpgrade(PlayerAvatar.instance, upgrade, value), true); return; }
            SelectedAction(actor, member => ApplyUpgrade(member.Avatar, upgrade, value));
        }
        /// <summary>
        /// Settings is always shown, and Overview is shown while in a room. The other pages need
        /// GuestPanel: Players needs any of Kick, Ban or Admin, Notes and Run need their own
        /// rights, and any remaining page is allowed.
        /// </summary>
        private bool CanShowGuestPage(GuestPage page) => page == GuestPage.Settings || (page == GuestPage.Overview && room != null) || (GuestPanel && page switch
        {
            GuestPage.Players => (myRights & (Rights.Kick | Rights.Ban | Rights.Admin)) != 0,
            GuestPage.Notes => (myRights & Rights.Notes) != 0, GuestPage.Run => (myRights & Rights.Run) != 0, _ => true
        });
        private void LoadGuestNote()
        {
            // The note is cleared first so an old note is not shown while the request is pending.
            // The status line then reports whether the request to the host was sent.
            noteLoaded = false; guestNote = "";
            if (room?.GetPlayer(guestSelection) != null)
                status = TeamSend(room.GetPlayer(masterActor), "read-note", guestSelection) ? "Loading note..." : "Host unavailable.";
        }

        private void ReadModerators()
        {
            try
            {
                // The list is cleared before reading. If the read throws, the error is logged and
                // the list keeps whatever entries were copied before the failure.
                savedModerators.Clear();
                foreach (var item in ModeratorStore.Read(moderatorPath, IsSteamId)) savedModerators[item.Key] = item.Value;
            }
            catch (Exception error) { Logger.LogError("Could not load moderator list: " + error.Message); }
        }
    }
}
