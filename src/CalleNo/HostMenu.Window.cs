/*
 * Part of the host admin plug-in: it brings late-joining players up to date and draws the IMGUI
 * menu and HUD. For a joiner, coroutine and static helpers send Photon RPCs aimed only at that
 * player: object values, item names, batteries and held items, then extraction state. Each step
 * first checks that the joiner is still present and on the same level. OnGUI draws on one scaled
 * virtual canvas: a map value bar, a crew roster HUD, timed alerts and the main window. That
 * window's tab rail and page depend on whether the local player is host, solo or guest. Shared
 * fields link the passes: open, window, hudAnchor/hudMoved, confirmation, selectedActor and the
 * scroll positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace CalleNo;

public sealed partial class HostMenu : BaseUnityPlugin
{
    /// <summary>
    /// Coroutine that replays per-object state to join.Player in two passes, valuables then items.
    /// The object lists are gathered once at the start; entries destroyed since then fail the Unity
    /// bool check and are skipped.
    /// </summary>
    IEnumerator SendObjectSnapshot(Join join)
    {
        ValuableObject[] valuables = FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        ItemAttributes[] items = FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
        int messages = 0;

        foreach (ValuableObject valuable in valuables)
        {
            // The presence check runs before every object, so the whole snapshot stops as soon as
            // the joiner leaves or the level changes.
            if (!SnapshotRecipientPresent(join))
                yield break;
            if (!valuable || valuable.gameObject.scene != join.Level.gameObject.scene)
                continue;
            // Only valuables whose value has been set and that have an allocated network view
            // (ViewID above zero) are sent.
            if (!valuable.dollarValueSet || !valuable.photonView || valuable.photonView.ViewID <= 0)
                continue;
            valuable.photonView.RPC("DollarValueSetRPC", join.Player, valuable.dollarValueCurrent);
            // The pre-increment yields a frame after the 8th, 16th, ... valuable. For example, 20
            // valuables yield twice, after 8 and after 16.
            if (++messages % 8 == 0) yield return null;
        }

        foreach (ItemAttributes item in items)
        {
            if (!SnapshotRecipientPresent(join))
                yield break;
            if (!item || item.gameObject.scene != join.Level.gameObject.scene)
                continue;
            // PunManager.instance is required because the name RPC goes through its view; without
            // it the item is skipped entirely.
            if (!item.photonView || item.photonView.ViewID <= 0 || !PunManager.instance)
                continue;

            item.photonView.RPC("GetValueRPC", join.Player, item.value);
            // The name is sent only when non-empty, through the PunManager view, with the item's
            // ViewID so the receiver can find the item.
            if (!string.IsNullOrEmpty(item.instanceName))
                PunManager.instance.photonView.RPC("SetItemNameRPC", join.Player,
                    item.instanceName, item.photonView.ViewID);
            if (item.TryGetComponent(out ItemBattery battery))
                item.photonView.RPC("BatteryFullPercentChangeRPC", join.Player,
                    battery.batteryLifeInt, false, battery.batteryLife, false);
            // A held item is reported only when its owner and the owner's view exist and it sits
            // in a real slot (index 0 or more).
            if (item.TryGetComponent(out ItemEquippable equippable) && equippable.IsEquipped())
            {
                PlayerAvatar owner = equippable.GetOwnerPlayerAvatar();
                if (owner && owner.photonView && equippable.inventorySpotIndex >= 0)
                    item.photonView.RPC("RPC_UpdateItemState", join.Player, (int)ItemState.Held,
                        equippable.inventorySpotIndex, owner.photonView.ViewID);
            }
            // The counter counts objects, not RPCs, and carries over from the valuables pass. For
            // example, after 10 valuables it stands at 10, so the first item yield comes at 12.
            if (++messages % 4 == 0) yield return null;
        }
    }

    /// <summary>
    /// True only while the plug-in is ready, the level is the one recorded for the join, the player
    /// is active, and the room still maps that actor number to this player.
    /// </summary>
    bool SnapshotRecipientPresent(Join join)
    {
        return Ready && join.Level == level && !join.Player.IsInactive
            && room.GetPlayer(join.Player.ActorNumber, false) == join.Player;
    }

    /// <summary>
    /// Mirrors extraction state to one player. If every point is complete, only the completion RPC
    /// is sent. Otherwise an active current point gets an activation RPC, then the Active state,
    /// then its haul goal.
    /// </summary>
    static void SendExtractionSnapshot(Player target)
    {
        RoundDirector round = RoundDirector.instance;
        if (!round || !round.photonView)
            return;
        if (round.allExtractionPointsCompleted)
        {
            round.photonView.RPC("ExtractionCompletedAllRPC", target);
            return;
        }

        ExtractionPoint point = round.extractionPointCurrent;
        if (!round.extractionPointActive || !point || !point.photonView)
            return;
        round.photonView.RPC("ExtractionPointActivateRPC", target, point.photonView.ViewID);
        // A pending state change takes precedence over the current state, unless none is pending, so a
        // point that is about to become active is shown as active.
        var visibleState = point.stateSetTo == ExtractionPoint.State.None
            ? point.currentState : point.stateSetTo;
        // A point that is neither active nor pending activation gets only the activation RPC.
        if (visibleState != ExtractionPoint.State.Active)
            return;
        point.photonView.RPC("StateSetRPC", target, ExtractionPoint.State.Active);
        // The haul goal is sent only once it has been fetched, so the joiner is never sent an
        // unset goal.
        if (point.haulGoalFetched)
            point.photonView.RPC("HaulGoalSetRPC", target, point.haulGoal);
    }

    /// <summary>
    /// Drops every pending join and the per-join ownership markers and clears the scene-transition
    /// flag.
    /// </summary>
    void ResetLateJoin()
    {
        joins.Clear();
        preparedLevel = completionOwned = null;
        startOwned = null;
        lastSteamAccept = null;
        sceneTransition = false;
    }

    void CancelObsoleteJoins()
    {
        // ToArray iterates a copy, because removing from the dictionary while enumerating it
        // directly would throw.
        foreach (KeyValuePair<int, Join> kv in joins.ToArray())
        {
            // Joins recorded for a different level are discarded; entries for the current level
            // survive.
            if (kv.Value.Level != level)
                joins.Remove(kv.Key);
        }
        lastSteamAccept = null;
    }

    void OnGUI()
    {
        // rawType is read so Escape is seen even where the event's type has been set to Ignore.
        if (open && Event.current.rawType == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        {
            // Use() consumes the key so later GUI code in this pass does not also react to it.
            open = false; confirmation = null; GUI.FocusControl(null); Event.current.Use();
            ReleaseOverlayCursor();
            return;
        }
        DrawFidelityOverlay();
        bool clientHud = WantsClientHud && SemiFunc.RunIsLevel();
        bool hostHud = available && room != null && (showHud.Value || IsHost && showAlerts.Value);
        bool tabTotal = available && showTabTotal.Value && WorldLoaded && SemiFunc.RunIsLevel()
            && Map.Instance && Map.Instance.Active;
        // Nothing is drawn, and no styles are built, unless at least one of the four surfaces is
        // wanted.
        if (!open && !hostHud && !tabTotal && !clientHud) return;
        SetupStyles();
        // Use one scale factor in a virtual space, then map it back to real pixels.
        Matrix4x4 savedMatrix = GUI.matrix;
        Color savedColor = GUI.color;
        int savedDepth = GUI.depth;
        // The scale is the smaller screen-to-virtual ratio, clamped to 0.6–1.35. At 1920x1080 the
        // ratios are 1.714 and 1.421, so 1.35 applies and the canvas is 1422x800. At 1280x720 the
        // scale is 0.947 and the canvas is 1351x760.
        const float virtualWidth = 1120f, virtualHeight = 760f;
        float menuScale = Mathf.Clamp(Mathf.Min(Screen.width / virtualWidth,
            Screen.height / virtualHeight), 0.6f, 1.35f);
        float width = Screen.width / menuScale, height = Screen.height / menuScale;
        GUI.matrix = Matrix4x4.Scale(new Vector3(menuScale, menuScale, 1f));
        // A lower depth draws on top, so -80 puts this GUI above GUI drawn at a higher depth.
        GUI.depth = -80;
        try
        {
            if (tabTotal)
            {
                // A 260-wide bar centred at the top of the virtual canvas.
                Rect total = new Rect((width - 260f) / 2f, 12f, 260f, 30f);
                Fill(total, PanelColor(hudOpacity.Value));
                At(new Rect(total.x + 10f, total.y, total.width - 20f, total.height),
                    RemainingValueText(), Amber);
            }
            if (!open)
            {
                // While the menu is closed, any unsaved HUD drag is written to config.
                SaveHudPosition();
                if (hostHud) DrawHud(width, height);
                DrawClientHud(width, height);
                return;
            }
            float w = Mathf.Min(900f, width - 24f), h = Mathf.Min(700f, height - 24f);
            // Zero width marks the first open. The window is placed 32 units from the left, or
            // centred if less room remains, and centred vertically.
            if (window.width == 0f) window = new Rect(Mathf.Min(32f, (width - w) / 2f), (height - h) / 2f, w, h);
            // Size and position are re-applied and clamped on every pass, so a resized screen
            // keeps the window fully visible.
            window.width = w; window.height = h;
            window.x = Mathf.Clamp(window.x, 0f, width - w);
            window.y = Mathf.Clamp(window.y, 0f, height - h);
            // GUI.Window returns the rectangle after any drag, so storing it keeps the move. The
            // id must differ from HudWindowId.
            window = GUI.Window(777103, window, DrawWindow, "", windowStyle);
            if (hostHud) DrawHud(width, height);
            DrawClientHud(width, height);
        }
        finally { GUI.matrix = savedMatrix; GUI.color = savedColor; GUI.depth = savedDepth; }
    }

    void DrawHud(float width, float height)
    {
        if (showHud.Value && Crew.Count > 0)
        {
            // The anchor is read from config once and then kept in memory.
            if (!hudAnchorLoaded)
            {
                hudAnchor = new Vector2(hudPositionX.Value, hudPositionY.Value);
                hudAnchorLoaded = true;
            }
            const float panelWidth = 258f;
            float panelHeight = RosterHeight();
            // The anchor holds fractions (0 to 1) of the free space. With a 1422 canvas, 1422 −
            // 258 − 20 = 1144 free; an anchor x of 0.5 gives x = 10 + 572 = 582.
            float movableWidth = Mathf.Max(0f, width - panelWidth - 20f);
            float movableHeight = Mathf.Max(0f, height - panelHeight - 20f);
            Rect panel = new Rect(10f + hudAnchor.x * movableWidth,
                10f + hudAnchor.y * movableHeight, panelWidth, panelHeight);
            // Only while the menu is open does the roster become a draggable window; otherwise it
            // is drawn without taking input.
            if (open)
            {
                // Captured before the window runs, since dragging inside it can consume the event.
                bool mouseUp = Event.current.rawType == EventType.MouseUp;
                hudWindow = GUI.Window(HudWindowId, panel, DrawMovableHud, "", windowStyle);
                GUI.BringWindowToFront(HudWindowId);
                // A shift over 0.05 units counts as a drag and is turned back into fractions. Zero
                // free space yields 0 instead of dividing by zero.
                if (Mathf.Abs(hudWindow.x - panel.x) > 0.05f ||
                    Mathf.Abs(hudWindow.y - panel.y) > 0.05f)
                {
                    hudAnchor = new Vector2(movableWidth > 0f
                            ? Mathf.Clamp01((hudWindow.x - 10f) / movableWidth) : 0f,
                        movableHeight > 0f
                            ? Mathf.Clamp01((hudWindow.y - 10f) / movableHeight) : 0f);
                    hudMoved = true;
                }
                // Config is written on mouse release, not on every drag frame.
                if (mouseUp) SaveHudPosition();
            }
            else DrawRosterPanel(panel, false);
        }
        if (!IsHost || !showAlerts.Value) return;
        float y = 58f;
        // Up to four unexpired alerts, taken from the end of the history list first, stacked 37
        // units apart from y 58.
        foreach (HistoryEntry entry in history.Where(h => h.AlertUntil > Time.unscaledTime).Reverse().Take(4))
        {
            Rect panel = new Rect(18f, y, 370f, 32f);
            Fill(panel, PanelColor(hudOpacity.Value));
            Fill(new Rect(panel.x, panel.y, 3f, 32f), Amber);
            At(new Rect(panel.x + 12f, panel.y + 4f, 344f, 25f), entry.Text, Color.white);
            y += 37f;
        }
    }

    void DrawMovableHud(int id)
    {
        DrawRosterPanel(new Rect(0f, 0f, 258f, RosterHeight()), true);
        // Window-relative coordinates; only the top 33-unit header strip starts a drag.
        GUI.DragWindow(new Rect(0f, 0f, 258f, 33f));
    }

    bool ShowLevelValue => showLevelValue.Value && WorldLoaded && SemiFunc.RunIsLevel();
    /// <summary>
    /// Row height follows the label font but never drops below 26.
    /// </summary>
    float RosterRowHeight => Mathf.Max(26f, Mathf.Ceil(label.lineHeight)
        + label.padding.vertical + 3f);

    /// <summary>
    /// A 59-unit header plus at most 12 member rows, one overflow row, and one level row. With 15
    /// crew, level value shown and 26-unit rows: 59 + 14 × 26 = 423.
    /// </summary>
    float RosterHeight() => 59f + (Math.Min(12, Crew.Count)
        + (Crew.Count > 12 ? 1 : 0) + (ShowLevelValue ? 1 : 0)) * RosterRowHeight;

    void DrawRosterPanel(Rect rect, bool movable)
    {
        Fill(rect, PanelColor(hudOpacity.Value));
        HudHeader(rect, "CREW STATUS", movable);
        At(new Rect(rect.x + 10f, rect.y + 27f, 238f, 24f), Counts(), Paper);
        float y = rect.y + 53f;
        if (ShowLevelValue)
        {
            At(new Rect(rect.x + 10f, y, 238f, RosterRowHeight),
                string.Format("Level {0}   ·   {1}", RunManager.instance.levelsCompleted + 1,
                    RemainingValueText()), Amber);
            y += RosterRowHeight;
        }
        int shown = 0;
        foreach (Member member in Crew)
        {
            // The 12-row cap must match RosterHeight or rows spill past the panel.
            if (shown >= 12) break;
            float rowY = y + shown++ * RosterRowHeight;
            // 6x6 status dot, vertically centred in the row.
            Fill(new Rect(rect.x + 11f, rowY + (RosterRowHeight - 6f) / 2f, 6f, 6f), MemberColor(member));
            DrawPlayerName(new Rect(rect.x + 22f, rowY, 154f, RosterRowHeight), member.Player, member.Name);
            At(new Rect(rect.x + 180f, rowY, 68f, RosterRowHeight), StateText(member), MemberColor(member));
        }
        if (shown < Crew.Count)
            At(new Rect(rect.x + 10f, y + shown * RosterRowHeight, 238f, RosterRowHeight),
                string.Format("+{0} more in the menu", Crew.Count - shown), Muted);
    }

    void SaveHudPosition()
    {
        if (!hudMoved)
            return;
        // The flag is cleared before writing, so each drag is saved once.
        hudMoved = false;
        hudPositionX.Value = hudAnchor.x;
        hudPositionY.Value = hudAnchor.y;
    }

    void DrawWindow(int id)
    {
        Fill(new Rect(0, 0, window.width, window.height), PanelColor(menuOpacity.Value));
        Fill(new Rect(0, 0, window.width, 3), Amber);
        GUILayout.BeginHorizontal();
        DrawBrand();
        GUILayout.Label("NoxaraAdminMenu", title, GUILayout.Height(35));
        GUILayout.Label("by Bravinex", caption, GUILayout.Height(35));
        GUILayout.FlexibleSpace();
        if (Button("Close", 92f)) { open = false; ReleaseOverlayCursor(); }
        GUILayout.EndHorizontal();
        // An unavailable plug-in shows only the header, the conflict text and a drag strip, and
        // the early return skips every page.
        if (!available) { Text("Conflicting mod: " + conflict + ". Use a separate profile for this build.", Alert); GUI.DragWindow(new Rect(0, 0, window.width - 125, 44)); return; }
        // For the host, changing level overrides the room state, then an open room shows
        // friends-only or open, and a closed room shows locked.
        if (IsHost) Text(string.Format("  LOBBY {0}/{1}   ·   {2}   ·   ", room.PlayerCount, room.MaxPlayers, Counts()) +
            (sceneTransition ? "Changing level" : room.IsOpen ? friendsOnly ? "Friends only" : "Joins open" : "Joins locked"), Amber);
        else if (SoloRun) Text("  SINGLE PLAYER", Amber);
        else if (room != null) Text(string.Format("  LOBBY {0}/{1}   ·   ", room.PlayerCount, room.MaxPlayers) +
            (GuestPanel ? "Moderator" : "Guest"), Amber);
        GUILayout.Space(12);
        GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
        GUILayout.BeginVertical(GUILayout.Width(navigationWidth + 10f));
        if (IsHost)
        {
            for (int i = 0; i < Tabs.Length; i++)
                if (RailTab(Tabs[i], tab == i)) { tab = i; scroll = Vector2.zero; confirmation = null; }
        }
        else if (SoloRun)
        {
            for (int i = 0; i < SoloTabs.Length; i++)
                if (RailTab(SoloTabs[i], soloPage == i)) { soloPage = i; scroll = Vector2.zero; confirmation = null; }
        }
        else
        {
            foreach (GuestPage page in GuestPages)
                if (CanShowGuestPage(page) && RailTab(page.ToString(), guestPage == page))
                {
                    // Work happens only when the page actually changes, and the Notes page reloads
                    // its note on entry.
                    if (guestPage != page) { guestPage = page; guestScroll = Vector2.zero; confirmation = null; if (page == GuestPage.Notes) LoadGuestNote(); }
                }
        }
        GUILayout.FlexibleSpace();
        Text("v" + Version, Muted);
        GUILayout.EndVertical();
        // Host and solo views share one scroll position; guests keep their own.
        bool ownsScroll = IsHost || SoloRun;
        Vector2 next = GUILayout.BeginScrollView(ownsScroll ? scroll : guestScroll, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
        if (ownsScroll) scroll = next; else guestScroll = next;
        if (SoloRun) DrawSoloPage();
        else if (!IsHost) DrawGuestPanel();
        else switch (tab)
        {
            // Indices must follow the order of Tabs; tab 1 draws the player page and then the
            // lobby-wide actions.
            case 0: Overview(); break; case 1: Players(); Everyone(); break; case 2: Lobby(); break; case 3: Run(); break; case 4: Spawns(); break; case 5: Options(); break; case 6: Settings(); break; case 7: DrawSaveLibrary(); break; case 8: DrawAudit(); break;
        }
        GUILayout.EndScrollView();
        GUILayout.EndHorizontal();
        GUILayout.Space(8);
        DrawConfirmation();
        // The drag strip is registered after the controls and excludes the 125 units on the right,
        // so the Close button still receives clicks.
        GUI.DragWindow(new Rect(0, 0, window.width - 125, 44));
    }

    bool RailTab(string name, bool active) => GUILayout.Button((active ? ">  " : "    ") + name.ToUpperInvariant(),
        active ? navigationSelected : navigationButton, GUILayout.Width(navigationWidth), GUILayout.Height(32));

    void DrawConfirmation()
    {
        if (confirmation != null)
        {
            GUILayout.BeginHorizontal(); Text(confirmationText, Alert);
            // The confirmation is cleared before the action runs, so it fires once and the action
            // may queue a new prompt.
            if (Button("Confirm", 100)) { var action = confirmation; confirmation = null; action(); }
            // EndHorizontal sits on the same line as the Cancel check but runs unconditionally.
            if (Button("Cancel", 100)) confirmation = null; GUILayout.EndHorizontal();
        }
        Text(status, Muted);
    }
    /// <summary>
    /// A member who is alive but still awaiting gameplay counts as loading, not alive, here and in
    /// StateText and MemberColor.
    /// </summary>
    string Counts() => Crew.Count(m => m.State == MemberState.Alive && !m.awaitingGameplay) + " alive · " +
                       Crew.Count(m => m.State == MemberState.Dead) + " dead · " +
                       Crew.Count(m => m.State == MemberState.Unknown || (m.State == MemberState.Alive && m.awaitingGameplay)) + " loading";
    static string StateText(Member member) => member.State == MemberState.Alive
        ? (member.awaitingGameplay ? "Spawned" : "Alive") : member.State == MemberState.Dead ? "Dead" : "Loading";
    static Color MemberColor(Member member) => member.State == MemberState.Alive
        ? (member.awaitingGameplay ? Amber : AliveGreen) : member.State == MemberState.Dead ? Alert : Amber;
    static string Duration(float then)
    {
        // Unscaled elapsed seconds, floored and never negative. 125 s gives "02:05"; 3725 s gives
        // "1:02:05".
        int seconds = Mathf.Max(0, Mathf.FloorToInt(Time.unscaledTime - then));
        return seconds < 3600 ? string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60)
            : string.Format("{0}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
    }
    void Overview()
    {
        if (Ready && SemiFunc.RunIsLevel()) Text(string.Format("Value on map ${0:N0}   ·   Cosmetic boxes on map {1}", MapValue(), CurrentCosmetics(false).Live), Amber);
        Title("Players in this lobby");
        // The local player comes first, then members by join time.
        foreach (Member member in members.Values.OrderByDescending(m => m.Player.IsLocal).ThenBy(m => m.JoinedAt))
        {
            GUILayout.BeginHorizontal();
            if (PlayerButton(member.Player, member.Name + (member.Player.IsLocal ? " · Host" : ""), 232))
            {
                selectedActor = member.Player.ActorNumber; tab = 1; scroll = Vector2.zero;
            }
            GUILayout.Label(StateText(member) + (member.State == MemberState.Dead ? " for " + Duration(member.StateAt) : ""), label, GUILayout.Width(136));
            GUILayout.Label("In lobby " + Duration(member.JoinedAt), label, GUILayout.Width(150));
            DrawRosterRevive(member);
            if (joins.TryGetValue(member.Player.ActorNumber, out Join join))
                Text(join.CompletionSent ? "Starting round" : join.Slow ? "Still loading" : join.PositionReady
                    ? "Synchronizing" : join.ModulesReady ? "Preparing player" : "Loading map", Muted);
            GUILayout.EndHorizontal();
        }
        GUILayout.Space(14); Title("Recent events");
        if (history.Count == 0) Text("No events yet.", Muted);
        // History is listed from the last entry back.
        for (int i = history.Count - 1; i >= 0; i--) Text(string.Format("{0:HH:mm:ss}   {1}", history[i].Time, history[i].Text), Muted);
    }

    void Everyone()
    {
        if (!Ready) return;
        Title("Everyone");
        Text("Lobby-wide · These actions affect the group, including guests with the base game.", Amber);
        GUILayout.BeginHorizontal();
        if (Button("Heal everyone")) Queue(() => ApplyGroupAction(GroupAction.Heal), true);
        if (Button("Revive everyone")) Queue(() => ApplyGroupAction(GroupAction.Revive), true);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (Button("Bring everyone here")) Confirm("Bring everyone to your position?", () => Queue(() => ApplyGroupAction(GroupAction.BringHere), true));
        if (Button("Everyone to the truck")) Confirm("Send everyone to the truck?", () => Queue(() => ApplyGroupAction(GroupAction.ToTruck), true));
        GUILayout.EndHorizontal();
    }

    void Players()
    {
        Title("Players");
        foreach (Member member in members.Values.OrderBy(x => x.JoinedAt))
        {
            GUILayout.BeginHorizontal();
            Rect row = GUILayoutUtility.GetRect(100, 32, GUILayout.ExpandWidth(true));
            bool active = selectedActor == member.Player.ActorNumber;
            // The empty button fills the row first, and the name, tag and state are then drawn
            // over the same rectangle.
            bool clicked = GUI.Button(row, GUIContent.none, active ? selectedTabStyle : button);
            DrawPlayerName(new Rect(row.x + 10, row.y, row.width - 146, row.height), member.Player, member.Name);
            if (member.Player.IsLocal) At(new Rect(row.xMax - 132, row.y, 50, row.height), "Host", Muted);
            Fill(new Rect(row.xMax - 81, row.center.y - 3, 6, 6), MemberColor(member));
            At(new Rect(row.xMax - 70, row.y, 66, row.height), StateText(member), MemberColor(member));
            if (clicked)
            {
                // Clicking the selected row deselects it (0 means none); any selection change also
                // hides upgrades and drops the prompt.
                selectedActor = selectedActor == member.Player.ActorNumber ? 0 : member.Player.ActorNumber;
                confirmation = null; upgradesFor = 0;
            }
            DrawRosterRevive(member);
            GUILayout.EndHorizontal();
        }
        if (!members.TryGetValue(selectedActor, out Member target)) return;
        // Captured so a confirmed action hits this player even if the selection changes before
        // Confirm.
        int actor = selectedActor;
        GUILayout.Space(12); Title(target.Name);
        Text("In lobby for " + Duration(target.JoinedAt), Amber);
        DrawPlayerNote(target);
        DrawModeratorGrant(target);
        if (target.awaitingGameplay)
            Text("Spawned. Waiting for movement input from this player.", Muted);
        GUILayout.BeginHorizontal();
        if (!target.Player.IsLocal)
        {
            if (Button("Kick", 100f)) Confirm("Kick " + target.Name + "? They can join again when joins are open.", () => SelectedAction(actor, Kick));
            bool enabled = GUI.enabled;
            // Ban is greyed out unless the user id passes IsSteamId, and the earlier enabled state
            // is restored afterwards.
            GUI.enabled = enabled && IsSteamId(target.Player.UserId);
            if (Button("Ban", 100f)) Confirm("Ban " + target.Name + " from your lobbies until you unban them?", () => SelectedAction(actor, Ban));
            GUI.enabled = enabled;
            if (!IsSteamId(target.Player.UserId)) Text("Ban requires a verified Steam ID.", Muted);
        }
        GUILayout.EndHorizontal();
        // The remaining controls need a live avatar with a known state.
        if (!Ready || !target.Avatar || target.State == MemberState.Unknown)
        {
            Text("The player is still loading.", Muted);
            return;
        }
        PlayerAvatar avatar = target.Avatar;
        DrawEquipment(avatar);
        Text("Selected player · The host can heal, revive, teleport and edit upgrades for guests with the base game.", Amber);
        if (avatar.playerHealth)
            Text(string.Format("Health {0} / {1}", avatar.playerHealth.health, avatar.playerHealth.maxHealth), Amber);
        Flag(actor, god, SameMod(target.Player) ? "God Mode" : "Block host damage + auto-heal", godSupported);
        if (godSupported && !SameMod(target.Player))
            Text("Surviving hits heal every 3 seconds. Lethal client-side hits require God Mode on the player's PC.", Muted);
        Flag(actor, noTumble, "Block host-side tumble and stun (manual rolls allowed)", tumbleSupported);
        Flag(actor, noTarget, "Enemies ignore this player", targetSupported);
        if (SameMod(target.Player))
            Flag(actor, unlimitedStamina, target.Player.IsLocal ? "Unlimited stamina" : "Unlimited stamina (player mod)", staminaSupported);
        else Text("Unlimited stamina requires NoxaraAdminMenu on the player's PC.", Muted);
        GUILayout.BeginHorizontal();
        if (!avatar.deadSet && Button("Heal", 94f))
            SelectedAction(actor, member =>
            {
                PlayerHealth health = member.Avatar.playerHealth;
                // Death is re-checked when the action runs, since the state can change after the
                // click.
                if (health && !member.Avatar.deadSet) health.HealOther(health.maxHealth, true);
            }, true);
        if (Button("Send to Truck", 108f))
            SelectedAction(actor, member => ReturnPlayerToTruck(member.Avatar), true);
        if (!target.Player.IsLocal && Button("Teleport to player", 140f))
            SelectedAction(actor, member => TeleportToPlayer(member.Avatar), true);
        GUILayout.EndHorizontal();
        GUILayout.Space(12);
        // The upgrades section toggles for this actor only.
        if (Button(upgradesFor == actor ? "Hide upgrades" : "Show upgrades", 158f)) upgradesFor = upgradesFor == actor ? 0 : actor;
        if (upgradesFor != actor) return;
        foreach (Upgrade upgrade in Upgrades) UpgradeSlider(actor, avatar, upgrade);
    }

    void DrawRosterRevive(Member member)
    {
        if (member.State == MemberState.Dead && Button("Revive", 92f))
            SelectedAction(member.Player.ActorNumber, current => Revive(current.Avatar), true);
    }

    void Kick(Member member)
    {
        // The local player is never kicked, and nothing happens without a NetworkManager.
        if (member.Player.IsLocal || !NetworkManager.instance) return;
        NetworkManager.instance.KickPlayer(member.Player);
        AddHistory(member.Name + " · Kick requested.", false);
    }
}
