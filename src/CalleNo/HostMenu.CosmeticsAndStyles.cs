/*
 * Supplies the cosmetic box rows of the spawn list, works out how many boxes of each rarity the
 * current level can still take, and spawns them on request. It also builds the terminal-look IMGUI
 * styles and their textures, and swaps discovered valuables on the map for yellow dots.
 * CurrentCosmetics caches its counts in cosmeticCounts for half a second per level, and the draw
 * row reads that cache. SpawnCosmetics forces a recount and then clears the cache timer.
 * SetupStyles must run before any style is used, and DisposeTerminalStyles frees what it made.
 * TickValuableMarkers stores each marker's original sprite and colour so that ClearValuableMarkers
 * can put them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CalleNo;

public sealed partial class HostMenu : BaseUnityPlugin
{
    readonly List<SpawnChoice> spawns = new();
    readonly Queue<string> auditRows = new();
    string draftNote = "";

    readonly List<Vector2> minimapValuablePoints = new();
    readonly List<Vector2> minimapCartPoints = new();
    readonly List<Vector2> minimapItemPoints = new();
    readonly List<DamagePopup> damagePopups = new();

    readonly RaycastHit[] hudObstructions = new RaycastHit[32];

    readonly Dictionary<string, RenderTexture> previews = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Texture> packLabels = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Sprite> itemIcons = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Texture2D> bakedItems = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<Material, Material> previewMaterials = new();
    int previewFrame = -1;

    readonly Harmony fidelityPatches = new("bravinex.repo.jaldezo.fidelity");
    readonly Dictionary<ItemValuableBox, (float valueLimit, ValuableVolume.Type typeLimit)> haulerDefaults = new();
    readonly Dictionary<PhysGrabObjectImpactDetector, Vector3> cartVelocities = new();
    readonly HashSet<PhysGrabObjectComponentInsideBoxChecker> haulerCheckers = new();

    readonly Harmony patches = new("bravinex.repo.jaldezo");
    readonly Harmony joinPatches = new("bravinex.repo.jaldezo.latejoin");
    readonly Dictionary<int, Member> members = new();
    readonly List<Member> guestCrew = new();
    readonly List<HistoryEntry> history = new();
    readonly Dictionary<string, string> bans = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> savedModerators = new(StringComparer.Ordinal);
    readonly List<InputKey> allowedInputs = new();
    readonly HashSet<int> rejectedArrivals = new();
    string status = "Ready.";
    readonly HashSet<int> admittedActors = new();
    readonly Dictionary<int, Join> joins = new();
    readonly List<(PhotonView View, string Method, object[] Arguments)> moduleLayout = new();
    readonly Dictionary<string, string> edits = new(StringComparer.Ordinal);
    string search = "";
    int monsterQuantity = 1, spawnMoney = 1000;
    readonly Dictionary<int, Rights> grants = new();

    readonly Dictionary<int, Rights> deliveredGrants = new();

    readonly Dictionary<int, float> lastCommand = new();
    string guestNote = "";
    GuestPage guestPage = GuestPage.Settings;
    readonly Dictionary<int, float> reviveSince = new();
    readonly int[] teamUpgrades = new int[Upgrades.Length];
    readonly Dictionary<string, int[]> teamCredits = new(StringComparer.Ordinal);
    readonly Dictionary<int, Orb> enemyOrbs = new();
    readonly HashSet<(int lowerView, int higherView)> orbContacts = new();
    readonly SortedDictionary<int, string> equipmentNames = new();
    readonly HashSet<int> god = new(), noTumble = new(), noTarget = new(), unlimitedStamina = new();

    readonly HashSet<string> ownedIgnoredSteamIds = new(StringComparer.Ordinal);
    CosmeticCounts cosmeticCounts = new();
    /// <summary>
    /// Pending "add" count per cosmetic row, keyed by the entry's resource path. It is cleared when
    /// the choices are rebuilt and removed for an entry after that entry spawns.
    /// </summary>
    readonly Dictionary<string, int> boxQuantity = new(StringComparer.Ordinal);
    /// <summary>
    /// Volumes in this set are left out of the free-volume tally that caps Allowed in
    /// CurrentCosmetics.
    /// </summary>
    readonly HashSet<ValuableVolume> usedLootVolumes = new();
    /// <summary>
    /// Holds every texture made by TerminalSurface, so DisposeTerminalStyles can destroy them all.
    /// </summary>
    readonly List<Texture2D> terminalTextures = new();
    /// <summary>
    /// Stays null when none of the candidate families is installed or can be created, so the styles
    /// fall back to the skin's default font.
    /// </summary>
    Font terminalFont;
    /// <summary>
    /// Marker to its pre-restyle sprite and colour. An entry exists only while the marker shows the
    /// dot.
    /// </summary>
    readonly Dictionary<MapValuable, (Sprite sprite, Color color)> originalMarkers = new();
    /// <summary>
    /// Reused buffer that GetComponentsInChildren refills on each marker scan.
    /// </summary>
    readonly List<MapValuable> mapMarkers = new();

    /// <summary>
    /// Adds one spawn entry per valid cosmetic setup. Setting cosmeticScanAt to zero makes the next
    /// CurrentCosmetics call recount, and pending quantities are dropped.
    /// </summary>
    void AddCosmeticChoices()
    {
        cosmeticScanAt = 0;
        boxQuantity.Clear();
        var director = ValuableDirector.instance;
        if (!director || director.cosmeticWorldObjectSetups == null) return;
        foreach (var setup in director.cosmeticWorldObjectSetups)
            if (setup != null && setup.prefab != null && setup.prefab.IsValid())
                spawns.Add(new SpawnChoice { Name = "Cosmetic Box · " + setup.rarity, Path = setup.prefab.ResourcePath, Group = "Cosmetic Boxes", Size = "", Cosmetic = setup });
    }

    /// <summary>
    /// Per-level cosmetic tallies. Free example: Capacity 3, Live 1, Extracted 1 gives 1, and Live
    /// 4 clamps to 0 instead of going negative.
    /// </summary>
    sealed class CosmeticCounts
    {
        public Dictionary<SemiFunc.Rarity, int> OnMap = new()
        { { SemiFunc.Rarity.common, 0 }, { SemiFunc.Rarity.rare, 0 }, { SemiFunc.Rarity.epic, 0 }, { SemiFunc.Rarity.legendary, 0 } };
        public Dictionary<SemiFunc.Rarity, int> Allowed = new()
        { { SemiFunc.Rarity.common, 0 }, { SemiFunc.Rarity.rare, 0 }, { SemiFunc.Rarity.epic, 0 }, { SemiFunc.Rarity.legendary, 0 } };
        public int Live;
        public int Extracted;
        public int Capacity;
        public int Free => Mathf.Max(0, Capacity - Live - Extracted);
    }

    /// <summary>
    /// Returns the cached counts unless force is set, the level changed, or half a second has
    /// passed. The fresh object is cached before any early return, so a not-ready world yields
    /// all-zero counts until the next rescan.
    /// </summary>
    CosmeticCounts CurrentCosmetics(bool force = false)
    {
        if (!force && level == cosmeticCountLevel && Time.unscaledTime < cosmeticScanAt)
            return cosmeticCounts;
        cosmeticCountLevel = level;
        cosmeticScanAt = Time.unscaledTime + 0.5f;

        var counts = new CosmeticCounts();
        cosmeticCounts = counts;
        if (!AdminWorldReady || !SemiFunc.RunIsLevel() || !ValuableDirector.instance || !RoundDirector.instance)
            return counts;
        var director = ValuableDirector.instance;
        if (director.cosmeticWorldObjectDebug == ValuableDirector.CosmeticWorldObjectDebug.NoCosmetics
            || director.cosmeticWorldObjectSetups == null || director.cosmeticWorldObjectsLevelLoop <= 0 || director.cosmeticWorldObjectsSpawnCurve == null)
            return counts;

        int clamped = director.CosmeticWorldObjectLevelLoopsClampedGet();
        int saved = director.CosmeticWorldObjectLevelLoopsGet();
        // The loop below runs once per value 0..clamped, so capacity is one box per loop.
        counts.Capacity = clamped + 1;
        counts.Extracted = RoundDirector.instance.cosmeticWorldObjectsExtracted.Count;
        // Only grabbable boxes that are not dead and not exploding count as live.
        foreach (var cosmetic in FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
            if (cosmetic && cosmetic.physGrabObject && !cosmetic.physGrabObject.dead && !cosmetic.exploding)
            {
                counts.OnMap[cosmetic.rarity] = counts.OnMap.GetValueOrDefault(cosmetic.rarity) + 1;
                counts.Live++;
            }
        var loot = FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None).Where(v => v && v.isActiveAndEnabled && !usedLootVolumes.Contains(v))
            .GroupBy(v => v.VolumeType).ToDictionary(g => g.Key, g => g.Count());
        var setups = director.cosmeticWorldObjectSetups.Where(s => s != null && s.chanceCurve != null).ToArray();
        for (int setupIndex = 0; setupIndex < setups.Length; setupIndex++)
        {
            var setup = setups[setupIndex];
            int allowed = 0;
            for (int loop = 0; loop <= clamped; loop++)
            {
                // Loops before the saved count sample the curve at its end (1). From the saved
                // count on, they sample the level's position in the loop. For example, 7 levels
                // completed with a loop of 5 gives 2/5 = 0.4.
                float sample = loop >= saved ? (float)(RunManager.instance.levelsCompleted % director.cosmeticWorldObjectsLevelLoop) / director.cosmeticWorldObjectsLevelLoop : 1f;
                // Curve value as a percentage plus 25 per bad-luck count. For example, 0.2 with
                // two bad-luck counts gives 20 + 50 = 70. Only its sign matters below.
                int gate = Mathf.RoundToInt(director.cosmeticWorldObjectsSpawnCurve.Evaluate(sample) * 100f) + RunManager.instance.cosmeticWorldObjectBadLuckCount * 25;
                // A loop counts if the gate is positive or any debug mode is on. The first setup
                // then always passes, while the others need a chance above 1 percent unless the
                // debug mode is Everything.
                if ((gate > 0 || director.cosmeticWorldObjectDebug != ValuableDirector.CosmeticWorldObjectDebug.None)
                    && (setupIndex == 0 || Mathf.RoundToInt(setup.chanceCurve.Evaluate(sample) * 100f) > 1 || director.cosmeticWorldObjectDebug == ValuableDirector.CosmeticWorldObjectDebug.Everything))
                    allowed++;
            }
            int rarityCount = counts.OnMap.GetValueOrDefault(setup.rarity);
            /* Anything already extracted remains permanently consumed even
               after its live holder is destroyed. */
            allowed -= RoundDirector.instance.cosmeticWorldObjectsExtracted.Count(r => r == setup.rarity);
            // Allowed is never below the boxes already on the map, so Allowed minus OnMap stays
            // non-negative. Otherwise it is the smaller of the loop allowance and the free volumes
            // of this setup's type. For example, allowance 2 with 1 free volume gives 1. A later
            // setup with the same rarity overwrites an earlier one.
            counts.Allowed[setup.rarity] = Math.Max(rarityCount, Math.Min(allowed, loot.GetValueOrDefault(setup.volume)));
        }
        return counts;
    }

    /// <summary>
    /// Draws one cosmetic row. The addable amount is bounded by both the level's free slots and
    /// this rarity's headroom.
    /// </summary>
    void DrawCosmeticChoice(SpawnChoice entry)
    {
        var counts = CurrentCosmetics();
        int onMap = counts.OnMap.GetValueOrDefault(entry.Cosmetic.rarity), allowed = counts.Allowed.GetValueOrDefault(entry.Cosmetic.rarity);
        int capacity = Math.Min(counts.Free, Math.Max(0, allowed - onMap));
        // A stored quantity above the current capacity, for example after a recount, is shown and
        // used at the clamped value.
        int quantity = Mathf.Clamp(boxQuantity.GetValueOrDefault(entry.Path), 0, capacity);
        GUILayout.BeginHorizontal(); DrawPreview(entry);
        GUILayout.Label(entry.Name, label, GUILayout.Width(200));
        GUILayout.Label(allowed == 0 ? "Unavailable" : $"On map {onMap} · Add {quantity}/{capacity}", caption, GUILayout.Width(142));
        // Each button gets its own enabled state and the previous state is restored afterwards, so
        // a disabled parent layout stays disabled.
        var old = GUI.enabled; GUI.enabled = old && quantity > 0;
        if (Button("−", 32)) boxQuantity[entry.Path] = quantity - 1;
        GUI.enabled = old && quantity < capacity;
        if (Button("+", 32)) boxQuantity[entry.Path] = quantity + 1;
        GUI.enabled = old && quantity > 0;
        if (Button("Spawn", 76))
        {
            int requested = Math.Max(1, quantity);
            // Only the requested number is captured. Capacity is re-checked when the queued action
            // runs.
            Queue(() => SpawnCosmetics(entry, requested), true);
        }
        GUI.enabled = old;
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Forces a fresh count because boxes may have spawned, broken or been extracted between the
    /// click and this call.
    /// </summary>
    void SpawnCosmetics(SpawnChoice entry, int requested)
    {
        var current = CurrentCosmetics(true);
        int onMap = current.OnMap.GetValueOrDefault(entry.Cosmetic.rarity);
        int quantity = Mathf.Clamp(requested, 0, Math.Min(current.Free, Math.Max(0, current.Allowed.GetValueOrDefault(entry.Cosmetic.rarity) - onMap)));
        if (quantity == 0) { Report("No box capacity remains for this rarity."); return; }
        for (int i = 0; i < quantity; i++)
        {
            // Centres the boxes on the spawn point at 0.95 spacing. For example, 3 boxes sit at
            // -0.95, 0 and 0.95.
            float lateral = (i - (quantity - 1) / 2f) * 0.95f;
            // Stops at the first failed spawn, so fewer boxes than requested can appear.
            if (!SpawnObject(entry, 0, lateral)) break;
        }
        boxQuantity.Remove(entry.Path);
        // Makes the next draw recount, so the row reflects the new boxes.
        cosmeticScanAt = 0;
    }

    /// <summary>
    /// Opacity is a percentage. For example, 75 becomes alpha 0.75 on a fixed dark brown.
    /// </summary>
    static Color PanelColor(int opacity) => new(0.073f, 0.062f, 0.051f, opacity / 100f);

    void SetupStyles()
    {
        // Widens the rail to fit a tab name in both the selected form (">  " prefix) and the
        // normal form (four spaces), plus 4 px of slack.
        void Measure(string tab)
        {
            string terminal = tab.ToUpperInvariant();
            /* Measure both terminal states: the navigator widens the selected
               row and its marker/padding overflows the same rail. */
            navigationWidth = Mathf.Max(navigationWidth, Mathf.Ceil(navigationSelected.CalcSize(new GUIContent(">  " + terminal)).x) + 4,
                Mathf.Ceil(navigationButton.CalcSize(new GUIContent("    " + terminal)).x) + 4);
        }
        // Label acts as the built flag, so every later call returns here without creating textures
        // again.
        if (label != null) return;

        var installed = new HashSet<string>(Font.GetOSInstalledFontNames(), StringComparer.OrdinalIgnoreCase);
        // Takes the first installed condensed family that Unity can actually create at size 18.
        foreach (string family in new[] { "Barlow Condensed", "Roboto Condensed", "Arial Narrow", "Liberation Sans Narrow", "DejaVu Sans Condensed" })
            if (installed.Contains(family)) { terminalFont = Font.CreateDynamicFontFromOSFont(family, 18); if (terminalFont) break; }

        // The later text styles derive from this one and inherit its font and colour.
        label = new GUIStyle(GUI.skin.label) { font = terminalFont, fontSize = 17, richText = false, alignment = TextAnchor.MiddleLeft };
        label.normal.textColor = Color.white;
        caption = new GUIStyle(label) { fontSize = 15, wordWrap = true };
        title = new GUIStyle(label) { fontSize = 30, fontStyle = FontStyle.Bold };
        title.normal.textColor = Amber;
        sectionTitle = new GUIStyle(title) { fontSize = 25, wordWrap = true };
        hudTitle = new GUIStyle(title) { fontSize = 17 };

        var normal = TerminalSurface(new(33, 28, 23, 240), Brass);
        var hover = TerminalSurface(new(67, 48, 26, 253), Amber);
        var active = TerminalSurface(new(93, 60, 25, 255), Amber);
        // The selected surface uses a fixed gold edge in place of Amber.
        var selected = TerminalSurface(new(70, 48, 23, 248), new(190, 131, 49, 255));
        button = new GUIStyle(GUI.skin.button) { font = terminalFont, fontSize = 16, richText = false, border = new(1, 1, 1, 1), padding = new(6, 6, 2, 2) };
        ButtonState(button.normal, normal, Paper);
        ButtonState(button.hover, hover, Amber);
        ButtonState(button.active, active, Paper);
        ButtonState(button.focused, hover, Amber);
        selectedTabStyle = new GUIStyle(button) { fontStyle = FontStyle.Bold };
        ButtonState(selectedTabStyle.normal, selected, Amber);
        railButton = new GUIStyle(button) { alignment = TextAnchor.MiddleLeft, wordWrap = true };
        railSelected = new GUIStyle(selectedTabStyle) { alignment = TextAnchor.MiddleLeft, wordWrap = true };
        navigationButton = new GUIStyle(railButton) { wordWrap = false };
        navigationSelected = new GUIStyle(railSelected) { wordWrap = false };
        // The width starts at 130 and Measure only grows it, over every admin tab, guest page and
        // solo tab.
        navigationWidth = 130;
        foreach (string tab in Tabs) Measure(tab); foreach (var guestTab in GuestPages) Measure(guestTab.ToString()); foreach (string tab in SoloTabs) Measure(tab);
        inputStyle = new GUIStyle(GUI.skin.textField)
        { font = terminalFont, fontSize = 17, border = new(1, 1, 1, 1), alignment = TextAnchor.MiddleLeft, padding = new(6, 6, 2, 2) };
        ButtonState(inputStyle.normal, normal, Paper);
        ButtonState(inputStyle.focused, hover, Paper);
        ButtonState(inputStyle.hover, hover, Paper);
        ButtonState(inputStyle.active, active, Paper);
        sliderTrack = new GUIStyle(GUI.skin.horizontalSlider) { border = new(1, 1, 1, 1) };
        sliderTrack.normal.background = normal;
        sliderKnob = new GUIStyle(GUI.skin.horizontalSliderThumb) { border = new(1, 1, 1, 1) };
        var knob = TerminalSurface(Amber, Brass);
        foreach (var state in new[] { sliderKnob.normal, sliderKnob.hover, sliderKnob.active, sliderKnob.focused })
            state.background = knob;
        // The window has padding but no background image of its own.
        windowStyle = new GUIStyle(GUIStyle.none) { padding = new(16, 16, 12, 12) };
    }

    /// <summary>
    /// In a row-major 3×3 array, index 4 is the centre pixel, and the other eight form a one-pixel
    /// edge. Apply with makeNoLongerReadable true releases the CPU copy.
    /// </summary>
    Texture2D TerminalSurface(Color32 center, Color32 edge)
    {
        /* A 3×3 nine-slice; GUI.Button repeats only the centre pixel. */
        var texture = new Texture2D(3, 3, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        var pixels = texture.GetPixels32();
        for (int i = 0; i < pixels.Length; i++) pixels[i] = edge;
        pixels[4] = center; texture.SetPixels32(pixels); texture.Apply(false, true);
        terminalTextures.Add(texture); return texture;
    }

    static void ButtonState(GUIStyleState state, Texture2D surface, Color textColor)
    { state.background = surface; state.textColor = textColor; }

    void HudHeader(Rect rect, string text, bool movable)
    {
        GUI.Label(new(rect.x + 8, rect.y + 1, rect.width - 34, 24), text, hudTitle);
        Fill(new(rect.x + 8, rect.y + 25, rect.width - 16, 1), Brass);
        if (!movable) return;
        for (int i = 0; i < 3; i++) Fill(new(rect.xMax - 20, rect.y + 8 + i * 3, 10, 1), Amber);
    }

    /// <summary>
    /// The font is destroyed here but the field is not cleared, and label is still set, so
    /// SetupStyles will not rebuild.
    /// </summary>
    void DisposeTerminalStyles()
    {
        foreach (var texture in terminalTextures) if (texture) Destroy(texture);
        terminalTextures.Clear();
        if (terminalFont) Destroy(terminalFont);
    }

    /// <summary>
    /// A valuable with no grab object is treated as not dead.
    /// </summary>
    static bool IsDiscoveredValuable(ValuableObject value) => value && value.discovered && value.isActiveAndEnabled
        && (!value.physGrabObject || !value.physGrabObject.dead);

    void TickValuableMarkers()
    {
        var map = Map.Instance;
        // Restores every marker when the map instance changed or was destroyed, the option was
        // turned off, or the director is gone.
        if (markerMap != null && (markerMap != map || !markerMap || showMapValue?.Value != true || !ValuableDirector.instance)) ClearValuableMarkers();
        if (showMapValue?.Value != true || !map || !map.Active || !map.OverLayerParent || !map.ValuableObject || !ValuableDirector.instance || !RunManager.instance || !SemiFunc.RunIsLevel())
        { nextMarkerScan = 0; return; }
        // Scans at most once every 0.35 s.
        if (Time.unscaledTime < nextMarkerScan) return;
        markerMap = map; nextMarkerScan = Time.unscaledTime + 0.35f;

        /* Recover the vanilla layer's sprite scale rather than hard coding its
           pixels-per-unit. The 16 px disc is then approximately 80% of that
           expanded small icon, without enlarging the world-space sprite. */
        if (!yellowDot)
        {
            var prototype = map.ValuableObject.GetComponent<MapValuable>();
            // Without a small sprite there is no scale to copy, so no dot is made and markers keep
            // their vanilla look.
            if (!prototype || !prototype.spriteSmall) return;
            dotTexture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            var pixels = new Color32[16 * 16];
            for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
            {
                float distance = new Vector2(x - 7.5f, y - 7.5f).magnitude;
                // Alpha falls off linearly over the last pixel. For example, a pixel 6.5 from the
                // centre is fully opaque, 7.0 is half, and 7.5 or more is clear.
                pixels[y * 16 + x] = new(255, 255, 255, (byte)(255f * Mathf.Clamp01(7.5f - distance)));
            }
            dotTexture.SetPixels32(pixels); dotTexture.Apply(false, false);
            // Pixels per unit is 16 divided by 80% of the small sprite's world height. For
            // example, a height of 0.5 gives 40, so the dot is 0.4 units tall.
            yellowDot = Sprite.Create(dotTexture, new(0, 0, 16, 16), new(0.5f, 0.5f), 16f / Mathf.Max(0.001f, prototype.spriteSmall.bounds.size.y * 0.8f));
        }

        map.OverLayerParent.GetComponentsInChildren(true, mapMarkers);
        foreach (var marker in mapMarkers)
            if (marker && IsDiscoveredValuable(marker.target) && marker.spriteRenderer && !originalMarkers.ContainsKey(marker))
            {
                var renderer = marker.spriteRenderer;
                originalMarkers.Add(marker, (renderer.sprite, renderer.color));
                StyleValuableMarker(renderer);
            }
        // Takes a snapshot of the keys so entries can be removed during the loop. It restores
        // markers whose valuable was destroyed, died or was disabled.
        foreach (var marker in originalMarkers.Keys.Where(m => !m || !IsDiscoveredValuable(m.target)).ToArray())
        { RestoreValuableMarker(marker); originalMarkers.Remove(marker); }
    }

    /// <summary>
    /// Keeps the renderer's current alpha so the map's own fading still applies.
    /// </summary>
    void StyleValuableMarker(SpriteRenderer renderer)
    {
        renderer.sprite = yellowDot;
        var color = ValuableMarkerColor;
        color.a = renderer.color.a;
        renderer.color = color;
    }

    /// <summary>
    /// Callers pass only stored keys, since the indexer has no fallback. The current alpha is kept
    /// for the same fading reason as in StyleValuableMarker.
    /// </summary>
    void RestoreValuableMarker(MapValuable marker)
    {
        if (!marker || !marker.spriteRenderer) return;
        var original = originalMarkers[marker];
        original.color.a = marker.spriteRenderer.color.a;
        marker.spriteRenderer.sprite = original.sprite;
        marker.spriteRenderer.color = original.color;
    }

    /// <summary>
    /// Restores every marker and destroys the dot sprite and texture, so the next active tick
    /// builds them again and scans at once.
    /// </summary>
    void ClearValuableMarkers()
    {
        foreach (var marker in originalMarkers.Keys) RestoreValuableMarker(marker);
        originalMarkers.Clear(); mapMarkers.Clear();
        if (yellowDot) Destroy(yellowDot); if (dotTexture) Destroy(dotTexture);
        yellowDot = null; dotTexture = null; markerMap = null; nextMarkerScan = 0;
    }
}
