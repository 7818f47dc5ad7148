/*
 * Spawns objects in front of the host and keeps a host-side action log plus per-account lobby
 * notes in files under the BepInEx config folder. It also draws a client HUD: a personal stats
 * panel, enemy health bars with floating damage numbers, and a top-down minimap. RegisterBetterHud
 * binds every HUD setting and installs the two game hooks. RecordEnemyDamage fills damagePopups,
 * which DrawEnemyBars prunes and draws after checking line of sight with HudTargetVisible.
 * DrawPanel places each panel from a saved anchor and writes the anchor back after a drag.
 * TickMinimap renders the floor plan at most every 0.2 seconds and rebuilds the marker point
 * lists.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
using CalleNo.Util;

namespace CalleNo;

public sealed partial class HostMenu : BaseUnityPlugin {
    /// <summary>
    /// Reports and returns null when the host is dead or no floor is found. The lateral value
    /// shifts the spawn point sideways along the host's right vector, Cross(up, forward).
    /// </summary>
    private GameObject SpawnObject(SpawnChoice entry, int cash, float lateral = 0f) {
        if (!PlayerAvatar.instance || PlayerAvatar.instance.deadSet || !PlayerController.instance) { Report("The host must be alive to spawn objects."); return null; }
        Transform eyes = PlayerController.instance.transform;
        Vector3 forward = Vector3.ProjectOnPlane(eyes.forward, Vector3.up).normalized;
        // Looking almost straight up or down flattens the forward vector to near zero, so it falls
        // back to world forward to keep LookRotation and the offsets valid.
        if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
        // The ray starts 1.5 m ahead and 1 m above the host and casts 3 m down, so only floor
        // between 1 m above and 2 m below the host's position counts.
        if (!Physics.Raycast(eyes.position + forward * 1.5f + Vector3.Cross(Vector3.up, forward) * lateral + Vector3.up, Vector3.down, out RaycastHit floor, 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) { Report("No floor at the spawn point. Move to a clear area."); return null; }
        Vector3 point = floor.point + Vector3.up * .65f; Quaternion rotation = Quaternion.LookRotation(forward);
        // In a solo run it instantiates locally from the first prefab found: item, cosmetic,
        // valuable, then LocalPrefab. Otherwise the object is created as a Photon room object from
        // entry.Path.
        GameObject spawned = SoloRun
            ? ((entry.Item ? ((PrefabRef<GameObject>)entry.Item.prefab).Prefab : entry.Cosmetic?.prefab.Prefab ?? ((PrefabRef<GameObject>)entry.Valuable)?.Prefab ?? entry.LocalPrefab) is GameObject localPrefab && localPrefab ? Instantiate(localPrefab, point, rotation) : null)
            : PhotonNetwork.InstantiateRoomObject(entry.Path, point, rotation);
        if (!spawned) { Report("This object could not spawn in the current level."); return null; }
        // Only cash objects take the override, clamped to 1..999999, so a cash of 0 becomes 1.
        if (entry.Group == "Cash Objects" && spawned.TryGetComponent(out ValuableObject valuable)) valuable.dollarValueOverride = Mathf.Clamp(cash, 1, 999999);
        Report(entry.Name + " spawned."); return spawned;
    }

    private void LoadAdministration() {
        notesPath = Path.Combine(Paths.ConfigPath, "bravinex.repo.noxaraadminmenu.notes.tsv");
        auditPath = Path.Combine(Paths.ConfigPath, "bravinex.repo.noxaraadminmenu.history.txt");
        notes = BanListStore.Read(notesPath, IsSteamId);
        // Only the last VisibleAuditRows lines are loaded into the visible queue. The file itself
        // keeps the full history.
        if (File.Exists(auditPath)) foreach (string row in File.ReadLines(auditPath).TakeLast(VisibleAuditRows)) auditRows.Enqueue(row);
    }
    private void Audit(string message) {
        if (!IsHost || auditPath == null) return;
        // Line breaks in the message become spaces, so each entry stays one file line and TakeLast
        // on load reads whole entries.
        string row = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {Clean(PhotonNetwork.LocalPlayer.NickName)}  {message.Replace('\r', ' ').Replace('\n', ' ')}";
        // Trims the queue to the same cap used on load.
        auditRows.Enqueue(row); while (auditRows.Count > VisibleAuditRows) auditRows.Dequeue();
        // A file error is only logged. The entry still shows in this session.
        try { File.AppendAllText(auditPath, row + Environment.NewLine); } catch (IOException ex) { Logger.LogWarning("Could not persist lobby history: " + ex.Message); } catch (UnauthorizedAccessException ex) { Logger.LogWarning("Could not persist lobby history: " + ex.Message); }
    }
    private void DrawAudit() {
        Title("Action history");
        Text("Host PC · This action log is stored on your computer.", Amber);
        Text("Latest " + VisibleAuditRows + " entries. Full history is saved in " + Path.GetFileName(auditPath) + ".", Muted);
        // Reverse lists the newest entries first.
        foreach (string row in auditRows.Reverse()) Text(row, Color.white);
    }
    /// <summary>
    /// Prefers the Photon UserId and falls back to the avatar's steamID. Returns null when neither
    /// passes IsSteamId, which hides the note row.
    /// </summary>
    private static string NoteAccount(Member member) => IsSteamId(member.Player.UserId) ? member.Player.UserId : member.Avatar && IsSteamId(member.Avatar.steamID) ? member.Avatar.steamID : null;
    private void DrawPlayerNote(Member member) {
        string id = NoteAccount(member); if (id == null) return;
        // Reloads the draft only when a different account is shown, so text typed in earlier
        // frames is not overwritten.
        if (noteFor != id) { noteFor = id; draftNote = notes.GetValueOrDefault(id) ?? ""; }
        GUILayout.BeginHorizontal();
        GUILayout.Label("Private lobby note", label, GUILayout.Width(140));
        draftNote = TextInputField("note-" + id, draftNote, 200);
        // The draft and id are copied into locals before the deferred action runs. The action
        // saves only if the actor still maps to the same account.
        if (Button("Save note", 100)) { string value = draftNote; SelectedAction(member.Player.ActorNumber, target => { if (NoteAccount(target) == id) SavePlayerNote(id, value, target.Name); }, false); }
        GUILayout.EndHorizontal();
    }
    private void SavePlayerNote(string id, string value, string playerName) {
        // Edits a copy and swaps it in only after BanListStore.Write returns, so an exception
        // there leaves notes unchanged.
        var updated = new Dictionary<string, string>(notes);
        // Strips control characters, keeps at most 200 characters and trims. A note that ends up
        // empty removes the entry.
        value = new string(value.Where(c => !char.IsControl(c)).Take(200).ToArray()).Trim();
        if (value.Length == 0) updated.Remove(id); else updated[id] = value;
        BanListStore.Write(notesPath, updated); notes = updated; if (noteFor == id) draftNote = value; Report("Updated lobby note for " + playerName + ".");
    }
    /// <summary>
    /// X and Y are fractions from 0 to 1 of the free screen space, as DrawPanel uses them. For
    /// example, (0, 1) is bottom-left and (1, 0) is top-right.
    /// </summary>
    private HudPanel BindPanel(string name, float x, float y) {
        ConfigDescription description = new("Relative screen position.", new AcceptableValueRange<float>(0f, 1f));
        HudPanel panel = new() { X = Config.Bind("HUD", name + " X", x, description), Y = Config.Bind("HUD", name + " Y", y, description) };
        panel.Anchor = new Vector2(panel.X.Value, panel.Y.Value);
        return panel;
    }
    /// <summary>
    /// The null-conditional reads let these properties run before RegisterBetterHud has bound the
    /// entries.
    /// </summary>
    private bool WantsClientHud => (showPersonalStats?.Value ?? false) || (showEnemyHealthBars?.Value ?? false) || WantsMinimap;
    /// <summary>
    /// While dead it uses the death-map setting, otherwise the radar setting. With no avatar it is
    /// false.
    /// </summary>
    private bool WantsMinimap => PlayerAvatar.instance ? (PlayerAvatar.instance.deadSet ? (showDeathMap?.Value ?? false) : (showRadar?.Value ?? false)) : false;
    private void RegisterBetterHud() {
        showPersonalStats = Config.Bind("HUD", "Personal stats", true); showEnemyHealthBars = Config.Bind("HUD", "Enemy health bars", true);
        showDamageNumbers = Config.Bind("HUD", "Enemy damage numbers", true);
        showRadar = Config.Bind("HUD", "Minimap radar", false); showDeathMap = Config.Bind("HUD", "Death minimap", false); showMapValue = Config.Bind("HUD", "Map value tracker", false);
        showMinimapValuables = Config.Bind("HUD", "Show valuables on minimap", false);
        showMinimapEnemies = Config.Bind("HUD", "Show enemies on minimap", true);
        showMinimapHeads = Config.Bind("HUD", "Show dead player heads on minimap", true);
        showMinimapItems = Config.Bind("HUD", "Show equipment on minimap", false);
        showMinimapPlayers = Config.Bind("HUD", "Show other players on minimap", true);
        showMinimapCarts = Config.Bind("HUD", "Show carts on minimap", true);
        showMinimapExtraction = Config.Bind("HUD", "Show extraction points on minimap", true);
        radarRange = Config.Bind("HUD", "Minimap radar range", 45, Range(15, 100));
        statsPanel = BindPanel("Personal stats", 0f, 1f); mapPanel = BindPanel("Minimap", 1f, 0f);
        enemyBarRange = Config.Bind("HUD", "Enemy bar distance in meters", 12, Range(3, 35));
        readableNameTags = Config.Bind("HUD", "Always readable player names", true);
        // The damage hook is patched only when ModuleFree returns true for these names.
        // nameTagsSupported also requires PatchFeature to succeed.
        healthHudSupported = ModuleFree("monsterhealthbar", "enemyhealthbar");
        if (healthHudSupported) PatchFeature(typeof(EnemyHealth), "HurtRPC", nameof(RecordEnemyDamage), true, false);
        nameTagsSupported = ModuleFree("alwaysvisiblenametag", "readablenametag") &&
            PatchFeature(typeof(WorldSpaceUIPlayerName), "Update", nameof(KeepNameTagVisible), true, false);
    }
    private static void RecordEnemyDamage(EnemyHealth __instance, int _damage, PhotonMessageInfo _info) {
        HostMenu plugin = Instance;
        // In multiplayer, damage counts only when the RPC came from the master client. Zero or
        // negative damage is ignored.
        if (plugin?.showDamageNumbers.Value != true || !__instance || _damage <= 0 || GameManager.Multiplayer() && (_info.Sender == null || !_info.Sender.IsMasterClient)) return;
        // Each popup lives 1.2 unscaled seconds with a small random offset, so hits on the same
        // enemy do not stack exactly.
        plugin.damagePopups.Add(new() { Enemy = __instance, VisibilityRoot = __instance.GetComponentInParent<EnemyParent>()?.transform ?? __instance.transform, Damage = _damage, Until = Time.unscaledTime + 1.2f, Offset = new(UnityEngine.Random.Range(-.25f, .25f), UnityEngine.Random.Range(1.5f, 2.1f), 0) });
        // Caps the list at 40 by dropping the oldest popup.
        if (plugin.damagePopups.Count > 40) plugin.damagePopups.RemoveAt(0);
    }
    private static void KeepNameTagVisible(WorldSpaceUIPlayerName __instance) {
        if (Instance?.readableNameTags.Value != true || !__instance || !__instance.text || !__instance.playerAvatar || __instance.playerAvatar.isDisabled) return;
        // Only raises the alpha to at least 0.82 and the font size to at least 11. Larger existing
        // values are kept.
        Color color = __instance.text.color; color.a = Mathf.Max(color.a, .82f); __instance.text.color = color;
        __instance.text.fontSize = Mathf.Max(__instance.text.fontSize, 11);
    }
    private void DrawClientHud(float width, float height) {
        if (!WantsClientHud || !SemiFunc.RunIsLevel() || !PlayerAvatar.instance) return;
        // The height grows by 22 per row of upgrades. With 7 upgrades there are 4 rows, so the
        // height is 70 + 88 = 158.
        if (showPersonalStats.Value) DrawPanel(statsPanel, 777105, width, height, 340, 70 + 22 * ((Upgrades.Length + 1) / 2), DrawStatsPanel);
        // The bars are plain fills and labels with no input, so they are drawn only during the
        // Repaint event.
        if (showEnemyHealthBars.Value && healthHudSupported && Event.current.type == EventType.Repaint) DrawEnemyBars(width, height);
        if (WantsMinimap) DrawPanel(mapPanel, 777106, width, height, 242, 268, DrawMinimapPanel);
    }
    private void DrawPanel(HudPanel panel, int id, float width, float height, float w, float h, Action<Rect> draw) {
        // The panel can move within 10..width-w-10. For width 1920 and w 340, maximumX is 1560,
        // and anchor 1 gives x 1570 with the right edge at 1910.
        float maximumX = Mathf.Max(0, width - w - 20), maximumY = Mathf.Max(0, height - h - 20);
        Rect rect = new(10 + panel.Anchor.x * maximumX, 10 + panel.Anchor.y * maximumY, w, h);
        // While the menu is open the panel is a draggable window. When closed it is drawn in
        // place, but any pending move is still saved.
        if (open) {
            bool released = Event.current.rawType == EventType.MouseUp;
            // Only the top 26 pixels act as the drag handle, leaving the rest of the panel
            // clickable.
            Rect moved = GUI.Window(id, rect, _ => { draw(new(0, 0, w, h)); GUI.DragWindow(new(0, 0, w, 26)); }, "", windowStyle);
            GUI.BringWindowToFront(id);
            // Max(1, …) avoids dividing by zero when the panel is larger than the screen. A drag
            // only updates the anchor and marks the panel as moved.
            if ((moved.position - rect.position).sqrMagnitude > .01f) { panel.Anchor = new(Mathf.Clamp01((moved.x - 10) / Mathf.Max(1, maximumX)), Mathf.Clamp01((moved.y - 10) / Mathf.Max(1, maximumY))); panel.Moved = true; }
            // Config values are written when the mouse is released, not on every frame of a drag.
            if (!released) return;
        } else draw(rect);
        if (!panel.Moved) return;
        panel.X.Value = panel.Anchor.x; panel.Y.Value = panel.Anchor.y; panel.Moved = false;
    }
    private void DrawStatsPanel(Rect rect) {
        PlayerAvatar avatar = PlayerAvatar.instance;
        Fill(rect, PanelColor(hudOpacity.Value)); HudHeader(rect, "PERSONAL STATS", open);
        PlayerHealth health = avatar.playerHealth; PlayerController controller = PlayerController.instance;
        DrawVital(rect.x + 10, rect.y + 28, "HP", health ? health.health : 0, health ? health.maxHealth : 0, AliveGreen);
        DrawVital(rect.x + 176, rect.y + 28, "Stamina", controller ? Mathf.CeilToInt(controller.EnergyCurrent) : 0, controller ? Mathf.CeilToInt(controller.EnergyStart) : 0, Amber);
        int rows = (Upgrades.Length + 1) / 2;
        for (int i = 0; i < Upgrades.Length; i++) {
            // The layout is two columns filled column-first. With 7 upgrades and 4 rows, index 5
            // lands in column 1, row 1.
            float x = rect.x + 10 + i / rows * 166, y = rect.y + 62 + i % rows * 22;
            GUI.Label(new(x, y, 125, 22), Upgrades[i].Name, caption);
            At(new(x + 126, y, 38, 22), UpgradeLevel(Upgrades[i], avatar).ToString(), Amber);
        }
    }
    private void DrawVital(float x, float y, string name, int current, int max, Color color) {
        // A max of 0 shows a dash and no bar, which avoids dividing by zero.
        At(new(x, y, 152, 22), max > 0 ? $"{name}  {current}/{max}" : name + "  —", Paper);
        Fill(new(x, y + 23, 152, 3), Brass);
        if (max > 0) Fill(new(x, y + 23, 152 * Mathf.Clamp01((float)current / max), 3), color);
    }
    private void DrawEnemyBars(float width, float height) {
        Camera camera = CameraUtils.Instance?.MainCamera; if (!camera) camera = Camera.main;
        if (!camera || !EnemyDirector.instance) return;
        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned) {
            Enemy enemy = parent ? parent.Enemy : null;
            EnemyHealth health = enemy && enemy.HasHealth ? enemy.Health : null;
            if (!parent || !parent.Spawned || !health || health.dead || health.health <= 0) continue;
            Vector3 target = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position + Vector3.up, anchor = target + Vector3.up * .7f;
            // Skips enemies whose center is off-screen, behind the camera or blocked. The bar sits
            // 0.7 m above the center, falling back to the center if that point is behind the
            // camera.
            Vector3 center = camera.WorldToViewportPoint(target); Vector3 screenPoint = camera.WorldToViewportPoint(anchor); if (center.z <= 0 || center.x < 0 || center.x > 1 || center.y < 0 || center.y > 1 || !HudTargetVisible(camera, target, parent.transform)) continue; if (screenPoint.z <= 0) screenPoint = center;
            // Clamping keeps the 114-pixel box on screen, and y of at least 24 leaves room for the
            // name label above the bar.
            float x = Mathf.Clamp(screenPoint.x * width - 55, 2, width - 112), y = Mathf.Clamp((1 - screenPoint.y) * height, 24, height - 11);
            // Here health is the maximum and healthCurrent is the remaining value. The bar turns
            // to the alert color at 35% or below.
            float ratio = Mathf.Clamp01((float)health.healthCurrent / health.health);
            Fill(new(x - 2, y - 24, 114, 35), PanelColor(hudOpacity.Value)); Fill(new(x, y, 110, 9), Brass); Fill(new(x + 1, y + 1, 108 * ratio, 7), ratio > .35f ? Amber : Alert);
            At(new(x, y - 24, 110, 24), parent.enemyName, Paper);
        }
        // Drops expired popups and those whose enemy was destroyed before drawing.
        damagePopups.RemoveAll(popup => !popup.Enemy || popup.Until <= Time.unscaledTime);
        foreach (DamagePopup popup in damagePopups) {
            if (!showDamageNumbers.Value || !HudTargetVisible(camera, popup.Enemy.transform.position + Vector3.up, popup.VisibilityRoot)) continue;
            // The vertical term is -0.42 m at spawn (1.2 × -0.35) and 0 at expiry, so the number
            // rises as it ages.
            Vector3 point = camera.WorldToViewportPoint(popup.Enemy.transform.position + popup.Offset + Vector3.up * ((popup.Until - Time.unscaledTime) * -.35f));
            if (point.z <= 0) continue;
            Rect rect = new(point.x * width - 28, (1 - point.y) * height, 64, 24);
            string text = "-" + popup.Damage;
            // A black copy one pixel down and right acts as a shadow.
            At(new(rect.x + 1, rect.y + 1, rect.width, rect.height), text, Color.black);
            At(rect, text, Alert);
        }
    }

    /// <summary>
    /// Targets beyond the enemy bar distance are hidden. A target at the camera position counts as
    /// visible.
    /// </summary>
    private bool HudTargetVisible(Camera camera, Vector3 target, Transform enemyRoot) {
        Vector3 origin = camera.transform.position; Vector3 delta = target - origin; float distance = delta.magnitude;
        if (distance > enemyBarRange.Value) return false;
        if (distance < .001f) return true;
        int hits = Physics.RaycastNonAlloc(origin, delta / distance, hudObstructions, distance, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        // A full hit buffer means further hits may be cut off, so the target is treated as
        // blocked.
        if (hits == hudObstructions.Length) return false;
        Transform avatar = PlayerAvatar.instance.transform, controller = PlayerController.instance ? PlayerController.instance.transform : null;
        for (int i = 0; i < hits; i++) {
            Transform blocker = hudObstructions[i].collider.transform;
            // Colliders belonging to the enemy itself or to the local player do not block. Any
            // other hit does.
            if (enemyRoot && blocker.IsChildOf(enemyRoot)) continue;
            if (blocker.IsChildOf(avatar) || controller && blocker.IsChildOf(controller)) continue;
            return false;
        }
        return true;
    }
    private void TickMinimap() {
        // The minimap is released when it is not wanted or no generated level exists.
        LevelGenerator currentLevel = LevelGenerator.Instance; if (!WantsMinimap || !SemiFunc.RunIsLevel() || !currentLevel || !currentLevel.Generated) { ReleaseMinimap(); return; }
        // The scene handle is compared as well, so a level object in a reloaded scene still forces
        // a rebuild.
        if (minimapLevel != currentLevel || minimapLevelHandle != currentLevel.gameObject.scene.handle) { ReleaseMinimap(); minimapLevel = currentLevel; minimapLevelHandle = currentLevel.gameObject.scene.handle; }
        // Throttles the render and marker refresh to five times a second.
        if (Time.unscaledTime < nextMapFrame) return; nextMapFrame = Time.unscaledTime + .2f;
        if (!minimapCamera) {
            UnityEngine.AI.NavMeshTriangulation navigation = UnityEngine.AI.NavMesh.CalculateTriangulation();
            // With no navmesh yet it retries after 1 second. A missing shader waits 5 seconds.
            if (navigation.indices.Length == 0) { nextMapFrame = Time.unscaledTime + 1; return; }
            Shader shader = Shader.Find("Sprites/Default"); if (!shader) { nextMapFrame = Time.unscaledTime + 5; return; }
            minimapGeometry = BuildMinimapMesh(navigation);
            minimapFloor = new(shader) { color = new Color32(145, 119, 83, 255) };
            minimapOutline = new(shader) { color = new Color32(244, 200, 131, 255) };
            GameObject rig = new("Noxara Minimap"); rig.transform.SetParent(transform, false);
            // The camera stays disabled and renders only through the explicit Render call. A
            // culling mask of 0 means only the command buffer draws.
            minimapCamera = rig.AddComponent<Camera>(); minimapCamera.enabled = false; minimapCamera.orthographic = true; minimapCamera.allowHDR = minimapCamera.allowMSAA = false; minimapCamera.cullingMask = 0; minimapCamera.renderingPath = RenderingPath.Forward; minimapCamera.useOcclusionCulling = false; minimapCamera.clearFlags = CameraClearFlags.SolidColor; minimapCamera.backgroundColor = new(.04f, .035f, .03f);
            minimapTexture = new(384, 384, 16) { name = "Noxara Minimap" }; minimapCamera.targetTexture = minimapTexture; minimapCamera.aspect = 1;
            minimapDraw = new() { name = "Noxara floor plan" };
            minimapDraw.DrawMesh(minimapGeometry, Matrix4x4.identity, minimapFloor);
            // The outline pass uses submesh index 1, raised 2.5 cm above the floor pass.
            minimapDraw.DrawMesh(minimapGeometry, Matrix4x4.Translate(Vector3.up * .025f), minimapOutline, 1);
            minimapCamera.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeImageEffects, minimapDraw);
        }
        Camera main = Camera.main; Vector3 focus = PlayerAvatar.instance.transform.position;
        if (PlayerAvatar.instance.deadSet) {
            SpectateCamera spectate = SpectateCamera.instance;
            // When dead, the map follows the spectated living player if there is one, otherwise
            // the death head.
            if (spectate && !spectate.CheckState(SpectateCamera.State.Death) && spectate.player && !spectate.player.deadSet) focus = spectate.player.transform.position;
            else if (PlayerAvatar.instance.playerDeathHead) focus = PlayerAvatar.instance.playerDeathHead.transform.position;
        }
        // The map shows one height band. With layerHeight 4 and focus.y 5.95, floor(6.05 / 4) = 1,
        // so baseHeight is 4 and the band is [4, 8).
        float layerHeight = Map.Instance && Map.Instance.LayerHeight > 0 ? Map.Instance.LayerHeight : 4, baseHeight = Mathf.Floor((focus.y + .1f) / layerHeight) * layerHeight;
        void AddFloorMarker(Vector3 world, List<Vector2> points) {
            // Markers outside the current band, or within 3% of the map edge, are dropped.
            if (world.y + .1f < baseHeight || world.y + .1f >= baseHeight + layerHeight) return;
            Vector3 point = minimapCamera.WorldToViewportPoint(world);
            if (point.x > .03f && point.x < .97f && point.y > .03f && point.y < .97f) points.Add(new(point.x, point.y));
        }
        // The camera sits just under the top of the band, and the far clip of layerHeight + 0.5
        // reaches just past its floor.
        minimapCamera.nearClipPlane = .05f; minimapCamera.farClipPlane = layerHeight + .5f; focus.y = baseHeight + layerHeight - .05f;
        // Turns the map with the main camera's yaw, falling back to the avatar's yaw.
        minimapCamera.transform.SetPositionAndRotation(focus, Quaternion.Euler(90, main ? main.transform.eulerAngles.y : PlayerAvatar.instance.transform.eulerAngles.y, 0));
        minimapCamera.orthographicSize = radarRange.Value; minimapCamera.Render();
        minimapCartPoints.Clear(); minimapItemPoints.Clear();
        if ((showMinimapCarts.Value || showMinimapItems.Value) && RoundDirector.instance && RoundDirector.instance.physGrabObjects != null)
            foreach (PhysGrabObject physObject in RoundDirector.instance.physGrabObjects)
                if (physObject && !physObject.dead && physObject.isActiveAndEnabled) {
                    if (physObject.isCart) {
                        if (showMinimapCarts.Value) AddFloorMarker(physObject.transform.position, minimapCartPoints);
                        continue;
                    }
                    // Equipment markers cover non-valuable objects with an item that is not
                    // currently equipped.
                    if (showMinimapItems.Value && !physObject.isValuable && physObject.TryGetComponent(out ItemAttributes attributes) && attributes.item && (!physObject.TryGetComponent<ItemEquippable>(out ItemEquippable equippable) || !equippable.IsEquipped())) AddFloorMarker(physObject.transform.position, minimapItemPoints);
                }
        minimapValuablePoints.Clear();
        // Only valuables that pass IsDiscoveredValuable are marked.
        if (showMinimapValuables.Value && ValuableDirector.instance)
            foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
                if (IsDiscoveredValuable(valuable)) AddFloorMarker(valuable.transform.position, minimapValuablePoints);
    }
}
