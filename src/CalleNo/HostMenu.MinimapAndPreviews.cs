/*
 * Builds a floor-plan mesh from navmesh data, releases the minimap's camera, command buffer,
 * texture and meshes, and draws the minimap panel with its markers and the HUD settings page. It
 * also reports haul per extraction and totals the value left on the map. Spawn-list entries get a
 * preview image from the first source that works: a rarity-tinted cosmetic box, a baked icon file,
 * an upgrade pack's albedo label, an unpacked sprite, or a 96×96 render made by RenderPreview with
 * PreviewMaterial. Preview results are cached per entry path, and at most one new entry is
 * resolved per frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalleNo;

public sealed partial class HostMenu : BaseUnityPlugin
{
    /// <summary>
    /// Returns one mesh over the navmesh vertices with two submeshes: submesh 0 is the filled floor
    /// triangles and submesh 1 is line pairs along edges that belong to exactly one triangle, which
    /// is the walkable outline.
    /// </summary>
    private static Mesh BuildMinimapMesh(UnityEngine.AI.NavMeshTriangulation map)
    {
        // NavMesh routinely duplicates one world position for every triangle sharing an edge. Merge
        // those first so boundary edges describe the room outline, not every tile join in its floor.
        Dictionary<Vector3, int> unique = new();
        // shared[i] holds the first vertex index found at the same position as vertex i. If
        // vertices 0 and 5 both sit at (1,0,2), shared[5] becomes 0, so edges through either copy
        // get the same key.
        int[] shared = new int[map.vertices.Length];
        for (int i = 0; i < map.vertices.Length; i++)
        {
            if (!unique.TryGetValue(map.vertices[i], out int index))
            {
                // The assignment inside Add makes the first occurrence the canonical index for
                // that position.
                unique.Add(map.vertices[i], index = i);
            }
            shared[i] = index;
        }

        // Counts how many triangle sides use each undirected edge. Ordering the key as (smaller,
        // larger) makes a→b and b→a count as one edge.
        Dictionary<(int A, int B), int> edges = new();
        for (int i = 0; i < map.indices.Length; i += 3)
        {
            for (int vertex = 0; vertex < 3; vertex++)
            {
                int a = shared[map.indices[i + vertex]];
                // The modulo wraps vertex 2 back to vertex 0, so each triangle adds its three
                // sides 0-1, 1-2 and 2-0.
                int b = shared[map.indices[i + ((vertex + 1) % 3)]];
                (int A, int B) key = a < b ? (a, b) : (b, a);
                edges[key] = edges.GetValueOrDefault(key) + 1;
            }
        }

        List<int> outline = new();
        foreach (KeyValuePair<(int A, int B), int> edge in edges)
        {
            // Interior edges are shared by two triangles and reach a count of 2. Edges with a
            // count of 1 are on the rim, and any edge counted three or more times is also left
            // out.
            if (edge.Value == 1)
            {
                outline.Add(edge.Key.A);
                outline.Add(edge.Key.B);
            }
        }

        // Each vertex gets opaque white, so the vertex colour does not tint whatever material
        // draws this mesh.
        Color32[] colors = new Color32[map.vertices.Length];
        Array.Fill(colors, new Color32(255, 255, 255, 255));
        Mesh mesh = new()
        {
            name = "Noxara navigation floor plan",
            indexFormat = map.vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
            vertices = map.vertices,
            colors32 = colors
        };
        // Both submeshes index the same vertex array. The outline uses canonical indices, which
        // are original positions in that array and stay valid.
        mesh.subMeshCount = 2;
        mesh.SetIndices(map.indices, MeshTopology.Triangles, 0);
        mesh.SetIndices(outline, MeshTopology.Lines, 1, calculateBounds: true);
        // Sends the data to the GPU and drops the CPU copy, so script code can no longer read or
        // edit this mesh afterwards.
        mesh.UploadMeshData(markNoLongerReadable: true);
        return mesh;
    }

    /// <summary>
    /// The marker point lists are cleared first so the panel shows no stale positions. The command
    /// buffer is detached from the camera before it is released, and the camera's target texture is
    /// unset before the camera and texture are destroyed.
    /// </summary>
    private void ReleaseMinimap()
    {
        minimapValuablePoints.Clear();
        minimapCartPoints.Clear();
        minimapItemPoints.Clear();
        if (minimapCamera && minimapDraw != null)
        {
            minimapCamera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, minimapDraw);
        }

        minimapDraw?.Release();
        minimapDraw = null;
        if (minimapCamera)
        {
            minimapCamera.targetTexture = null;
            Destroy(minimapCamera.gameObject);
            minimapCamera = null;
        }
        if (minimapTexture)
        {
            minimapTexture.Release();
            Destroy(minimapTexture);
            minimapTexture = null;
        }
        if (minimapGeometry)
        {
            Destroy(minimapGeometry);
        }
        if (minimapFloor)
        {
            Destroy(minimapFloor);
        }
        if (minimapOutline)
        {
            Destroy(minimapOutline);
        }
        minimapLevel = null;
        nextMapFrame = 0f;
    }

    /// <summary>
    /// The map area is a square as wide as the panel minus 4 px on each side, placed 28 px down
    /// below the header. Every dynamic marker is projected through minimapCamera, so the panel
    /// needs both the texture and the camera.
    /// </summary>
    private void DrawMinimapPanel(Rect rect)
    {
        Fill(rect, PanelColor(hudOpacity.Value));
        HudHeader(rect, (PlayerAvatar.instance.deadSet ? "DEATH MINIMAP" : "MINIMAP") + $"   /   {radarRange.Value} m", open);
        Rect map = new(rect.x + 4f, rect.y + 28f, rect.width - 8f, rect.width - 8f);

        void Mark(Vector3 position, Color color)
        {
            // Viewport coordinates run from 0 to 1 across the camera view. Points within 1.5% of
            // an edge are dropped, so a marker never overhangs the map.
            Vector3 viewport = minimapCamera.WorldToViewportPoint(position);
            if (viewport.x < 0.015f || viewport.x > 0.985f || viewport.y < 0.015f || viewport.y > 0.985f)
            {
                return;
            }
            // GUI y grows downward while viewport y grows upward, hence yMax minus the scaled y.
            // For example, viewport (0.5, 0.25) on a 200 px map at y=100 gives a centre at x =
            // map.x + 100 and y = 300 − 50 = 250, shifted by 3 px to the corner of the 6 px
            // square.
            Rect marker = new(map.x + (map.width * viewport.x) - 3f, map.yMax - (map.height * viewport.y) - 3f, 6f, 6f);
            Fill(new Rect(marker.x - 1f, marker.y - 1f, 8f, 8f), Color.black);
            Fill(marker, color);
        }

        // Until both the render texture and the camera exist, a placeholder message stands in for
        // the map.
        if (!minimapTexture || !minimapCamera)
        {
            At(new Rect(map.x + 8f, map.center.y - 12f, map.width - 16f, 24f), "Waiting for floor plan", Muted);
            return;
        }
        GUI.DrawTexture(map, minimapTexture);
        // Layout and input events stop here. Markers are filled only on Repaint, the event in
        // which drawing actually happens.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        // Item, valuable and cart lists already hold normalized 0–1 map coordinates, so they skip
        // the camera projection and the edge cut that Mark applies.
        if (showMinimapItems.Value)
        {
            foreach (Vector2 item in minimapItemPoints)
            {
                float x = map.x + (map.width * item.x), y = map.yMax - (map.height * item.y);
                Fill(new Rect(x - 3f, y - 3f, 6f, 6f), Color.black);
                Fill(new Rect(x - 2f, y - 2f, 4f, 4f), new Color32(130, 175, 255, 255));
            }
        }

        if (showMinimapValuables.Value)
        {
            foreach (Vector2 point in minimapValuablePoints)
            {
                // Shell plus fill separates adjacent treasure in crowded rooms without becoming a large enemy blob.
                float x = map.x + (map.width * point.x), y = map.yMax - (map.height * point.y);
                // Passing half the size as the border radius rounds each square into a disc. A 5
                // px black disc sits under a 3.5 px coloured one.
                GUI.DrawTexture(new Rect(x - 2.5f, y - 2.5f, 5f, 5f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Color.black, 0f, 2.5f);
                GUI.DrawTexture(new Rect(x - 1.75f, y - 1.75f, 3.5f, 3.5f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, ValuableMarkerColor, 0f, 1.75f);
            }
        }
        // Only extraction points not yet in the Complete state are marked.
        if (showMinimapExtraction.Value && RoundDirector.instance && RoundDirector.instance.extractionPointList != null)
        {
            foreach (GameObject entry in RoundDirector.instance.extractionPointList)
            {
                if (entry && entry.TryGetComponent(out ExtractionPoint point) && !point.StateIs(ExtractionPoint.State.Complete))
                {
                    Mark(entry.transform.position, Amber);
                }
            }
        }
        // Dead players are marked where their death head is. Living players are marked only when
        // not disabled and not the local avatar.
        if ((showMinimapHeads.Value || showMinimapPlayers.Value) && GameDirector.instance)
        {
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                if (!player)
                {
                    continue;
                }
                if (player.deadSet)
                {
                    if (showMinimapHeads.Value && player.playerDeathHead)
                    {
                        Mark(player.playerDeathHead.transform.position, new Color32(223, 156, 245, 255));
                    }
                }
                else if (showMinimapPlayers.Value && !player.isDisabled && player != PlayerAvatar.instance)
                {
                    Mark(player.transform.position, AliveGreen);
                }
            }
        }
        if (showMinimapEnemies.Value && EnemyDirector.instance)
        {
            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent && parent.Spawned && parent.Enemy)
                {
                    Mark(parent.Enemy.transform.position, Alert);
                }
            }
        }
        if (showMinimapCarts.Value)
        {
            foreach (Vector2 cart in minimapCartPoints)
            {
                float x = map.x + (map.width * cart.x), y = map.yMax - (map.height * cart.y);
                // Each cart icon is an 11×7 black backing under a coloured body, a handle at the
                // top right and two wheels.
                Fill(new Rect(x - 6f, y - 4f, 11f, 7f), Color.black);
                Fill(new Rect(x - 5f, y - 3f, 9f, 4f), CartMarkerColor);
                Fill(new Rect(x + 3f, y - 5f, 3f, 2f), CartMarkerColor);
                Fill(new Rect(x - 4f, y + 2f, 2f, 2f), CartMarkerColor);
                Fill(new Rect(x + 2f, y + 2f, 2f, 2f), CartMarkerColor);
            }
        }

        // Draws a small triangle at the map centre that widens downward. Outline row r is 2r+3 px
        // wide starting at centre−r−1, and the Paper fill row r is 2r+1 px wide starting one pixel
        // further in, with rows spaced 1.5 px apart.
        Vector2 center = map.center;
        for (int row = 0; row < 5; row++)
        {
            Fill(new Rect(center.x - row - 1f, center.y - 4f + (row * 1.5f), (row * 2) + 3, 2.5f), Color.black);
        }
        for (int row = 0; row < 4; row++)
        {
            Fill(new Rect(center.x - row, center.y - 3f + (row * 1.5f), (row * 2) + 1, 2f), Paper);
        }
    }

    /// <summary>
    /// Toggle returns true on a click, so each branch flips its stored config value instead of
    /// assigning the returned state.
    /// </summary>
    private void DrawBetterHudSettings()
    {
        Title("Better HUD");
        Text("On this PC · Stats, minimap, names, health bars and damage numbers are drawn on your screen.", Amber);
        if (Toggle("Show personal stats", showPersonalStats.Value))
        {
            showPersonalStats.Value = !showPersonalStats.Value;
        }
        if (Toggle("Show enemy health bars", showEnemyHealthBars.Value))
        {
            showEnemyHealthBars.Value = !showEnemyHealthBars.Value;
        }
        Text("Only the host sees accurate remaining HP. A guest's bar can stay full after a hit.", Muted);
        Text("Syncing HP would require NoxaraAdminMenu on both PCs. This version does not sync HP.", Muted);
        if (showEnemyHealthBars.Value)
        {
            // The slider limits the bar distance to 3–35 m. The lambda writes the chosen value
            // straight back to the config entry.
            Amount("Enemy bar distance (m)", "bar-distance", enemyBarRange.Value, 3, 35, value => enemyBarRange.Value = value);
            if (Toggle("Show enemy damage numbers", showDamageNumbers.Value))
            {
                showDamageNumbers.Value = !showDamageNumbers.Value;
            }
            Text("Hit numbers show damage before resistance. Guests only need the mod on their own PC to see them.", Muted);
        }
        if (Toggle("Show minimap", showRadar.Value))
        {
            showRadar.Value = !showRadar.Value;
        }
        if (Toggle("Show minimap while dead", showDeathMap.Value))
        {
            showDeathMap.Value = !showDeathMap.Value;
        }
        if (Toggle("Show valuables on the Tab map", showMapValue.Value))
        {
            showMapValue.Value = !showMapValue.Value;
        }
        // Hide the minimap controls while every map is closed.
        if (showRadar.Value || showDeathMap.Value)
        {
            // Zoom runs from 15 to 100 m. This same value appears in the minimap header.
            Amount("Minimap zoom (m)", "radar-range", radarRange.Value, 15, 100, value => radarRange.Value = value);
            Title("Minimap markers");
            GUILayout.BeginHorizontal();
            // Each marker flag uses the same flip-on-click pattern. The calls are grouped two per
            // horizontal row, with extraction points on a row of its own.
            void MarkerToggle(string name, ConfigEntry<bool> setting)
            {
                if (Toggle(name, setting.Value))
                {
                    setting.Value = !setting.Value;
                }
            }
            MarkerToggle("Enemies", showMinimapEnemies);
            MarkerToggle("Discovered valuables", showMinimapValuables);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            MarkerToggle("Dead player heads", showMinimapHeads);
            MarkerToggle("Other players", showMinimapPlayers);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            MarkerToggle("Equipment (weapons / utility)", showMinimapItems);
            MarkerToggle("Carts", showMinimapCarts);
            GUILayout.EndHorizontal();
            MarkerToggle("Extraction points", showMinimapExtraction);
        }
        if (showRadar.Value || showDeathMap.Value || showPersonalStats.Value)
        {
            Text("With the menu open, drag a panel by its title to move it.", Muted);
        }
        if (Toggle("Always readable player name tags", readableNameTags.Value))
        {
            readableNameTags.Value = !readableNameTags.Value;
        }
    }

    /// <summary>
    /// A new RoundDirector instance counts as a new level. Its current completions and haul become
    /// the baseline so earlier counts are not reported, and the map-value cache timer is cleared so
    /// MapValue recounts on its next call.
    /// </summary>
    private void PollRoundHaul()
    {
        RoundDirector director = RoundDirector.instance;
        if (!Ready || !director || !SemiFunc.RunIsLevel())
        {
            return;
        }
        if (director != haulRound)
        {
            haulRound = director;
            completedPoints = director.extractionPointsCompleted;
            settledHaul = director.totalHaul;
            mapValueRefresh = 0f;
        }
        // Nothing is reported until the completed count rises above the last one seen.
        if (director.extractionPointsCompleted <= completedPoints)
        {
            return;
        }
        completedPoints = director.extractionPointsCompleted;
        // The delivered amount is the haul gained since the last report. For example, going from
        // 1,200 to 3,500 reports $2,300. If several extractions finish between polls, one line
        // covers them all with the latest count.
        AddHistory($"Extraction {completedPoints}/{director.extractionPoints} completed · ${director.totalHaul - settledHaul:N0} delivered.", false);
        settledHaul = director.totalHaul;
    }

    /// <summary>
    /// Returns the cached total for half a second of unscaled time, so the result stays correct
    /// while time is scaled or paused. Each refresh sums the rounded current value of every active
    /// valuable whose grab object is not dead.
    /// </summary>
    private int MapValue()
    {
        if (Time.unscaledTime < mapValueRefresh)
        {
            return cachedMapValue;
        }
        mapValueRefresh = Time.unscaledTime + 0.5f;
        cachedMapValue = 0;
        ValuableDirector director = ValuableDirector.instance;
        // A missing director, or any valuable whose value is not set yet, marks the total as
        // pending. Those valuables are left out of the sum.
        mapValuePending = !director;
        if (!director)
        {
            return 0;
        }
        foreach (ValuableObject valuable in director.valuableList)
        {
            if (!valuable || !valuable.isActiveAndEnabled || valuable.physGrabObject && valuable.physGrabObject.dead)
            {
                continue;
            }
            if (!valuable.dollarValueSet)
            {
                mapValuePending = true;
                continue;
            }
            cachedMapValue += Mathf.RoundToInt(valuable.dollarValueCurrent);
        }
        return cachedMapValue;
    }

    private string RemainingValueText()
    {
        int total = MapValue();
        // The "+" and "(syncing)" show that the total is a lower bound while some values are still
        // unknown.
        return mapValuePending ? $"Map ${total:N0}+ (syncing)" : $"Map ${total:N0}";
    }

    private void DrawBrand()
    {
        // Reserves a fixed 34×34 layout slot for the logo.
        DrawBrand(GUILayoutUtility.GetRect(34, 34, GUILayout.Width(34), GUILayout.Height(34)));
    }

    /// <summary>
    /// The embedded image is loaded lazily on the first Repaint and kept in brand. If the resource
    /// stream is missing, nothing is drawn and loading is tried again on the next repaint.
    /// </summary>
    private void DrawBrand(Rect rect)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        if (!brand)
        {
            using System.IO.Stream? stream = typeof(HostMenu).Assembly.GetManifestResourceStream("Noxara.icon");
            if (stream is null)
            {
                return;
            }
            using System.IO.MemoryStream buffer = new();
            stream.CopyTo(buffer);
            // The 2×2 size is only a starting size. LoadImage resizes the texture to the decoded
            // image, and true marks it as no longer readable from script.
            brand = new Texture2D(2, 2);
            ImageConversion.LoadImage(brand, buffer.ToArray(), true);
        }
        GUI.DrawTexture(rect, brand, ScaleMode.ScaleToFit);
    }

    private void DrawPreview(SpawnChoice entry)
    {
        bool isMonster = entry.Monster != null;
        // Monster previews get a 52 px slot and all other entries get 36 px.
        float size = isMonster ? 52f : 36f;
        Rect rect = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
        // GetRect must run on layout events as well as repaint to keep the layout stable. Drawing
        // itself happens only on Repaint.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        // Cosmetics use the shared box graphic tinted by rarity. If that graphic is unavailable,
        // the normal preview path is used instead.
        if (entry.Cosmetic != null && DrawBoxIcon(rect, entry.Cosmetic.rarity))
        {
            return;
        }

        // Each path is resolved only once, and at most one path is resolved per frame, which
        // spreads prefab loading and rendering across frames.
        if (!previews.TryGetValue(entry.Path, out RenderTexture? preview) && previewFrame != Time.frameCount)
        {
            previewFrame = Time.frameCount;
            try
            {
                // The model comes from the item's prefab first, then the monster's prefab, and
                // finally a Resources load by the entry path.
                GameObject? model = entry.Item
                    ? entry.Item.prefab.Prefab
                    : entry.Monster?.Prefab ?? Resources.Load<GameObject>(entry.Path);
                // Renames monster entries to their EnemyParent's enemy name, except entries whose
                // name ends in "Director".
                if (isMonster && model && model.TryGetComponent(out EnemyParent parent) && !string.IsNullOrWhiteSpace(parent.enemyName) &&
                    !entry.Name.EndsWith("Director", StringComparison.OrdinalIgnoreCase))
                {
                    entry.MonsterName = parent.enemyName;
                }
                Sprite? icon = model ? model.GetComponentInChildren<ItemAttributes>(true)?.icon : null;
                if (!icon && model && !entry.Item)
                {
                    icon = model.GetComponentInChildren<ItemEquippable>(true)?.ItemIcon;
                }
                Texture? pack = entry.Group == "Upgrade Packs" && model ? FindPackLabel(model) : null;
                Texture2D? baked = entry.Item && model ? LoadBakedItem(entry.Item, model) : null;
                // Sources are chosen in priority order: a baked icon file, then an upgrade pack
                // label, then a sprite not packed into an atlas. A rendered model is used only if
                // none of these exists.
                if (baked)
                {
                    bakedItems[entry.Path] = baked;
                }
                else if (pack)
                {
                    packLabels[entry.Path] = pack;
                }
                else if (icon && !icon.packed)
                {
                    itemIcons[entry.Path] = icon;
                }
                else
                {
                    // model may be null here. RenderPreview returns null for a missing model,
                    // which leaves the entry without an image.
                    preview = RenderPreview(model!, isMonster);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Preview {entry.Path}: {ex.Message}");
            }
            // The result is stored even when it is null, so entries that failed or used another
            // source are not looked up again.
            previews[entry.Path] = preview;
        }
        if (bakedItems.TryGetValue(entry.Path, out Texture2D? bakedIcon))
        {
            GUI.DrawTexture(rect, bakedIcon, ScaleMode.ScaleToFit);
            return;
        }
        // Upgrade packs show the label region of their own albedo texture.
        if (packLabels.TryGetValue(entry.Path, out Texture? packLabel))
        {
            // UV rectangle covering the right half of the texture (u 0.5–0.99) and its lower half
            // (v 0.015–0.525).
            Rect front = new(0.5f, 0.015f, 0.49f, 0.51f);
            GUI.DrawTextureWithTexCoords(rect, packLabel, front);
            return;
        }
        if (itemIcons.TryGetValue(entry.Path, out Sprite? sprite) && sprite && sprite.texture)
        {
            Rect textureRect = sprite.textureRect;
            Texture2D texture = sprite.texture;
            // Converts the sprite's pixel rectangle to 0–1 UVs. For example, a 64×64 sprite at
            // (128, 0) in a 512×512 atlas becomes (0.25, 0, 0.125, 0.125).
            GUI.DrawTextureWithTexCoords(rect, texture, new Rect(textureRect.x / texture.width, textureRect.y / texture.height,
                textureRect.width / texture.width, textureRect.height / texture.height));
            return;
        }
        if (preview)
        {
            // RenderPreview already rendered with the render-texture projection, so the rows are
            // upright on every platform.
            GUI.DrawTextureWithTexCoords(rect, preview, new Rect(0, 0, 1, 1));
        }
    }

    /// <summary>
    /// Looks for a pre-rendered icon under StreamingAssets, named by SemiIconMaker from the item
    /// name and model name joined by "|". Returns null if the file is missing or cannot be decoded.
    /// </summary>
    private static Texture2D? LoadBakedItem(Item item, GameObject model)
    {
        string storeName = SemiIconMaker.BakedIconPath("Items", item.name + "|" + model.name);
        string file = Path.Combine(Application.streamingAssetsPath, storeName);
        if (!File.Exists(file))
        {
            return null;
        }
        byte[] data = File.ReadAllBytes(file);
        Texture2D icon = new(2, 2, TextureFormat.RGBA32, false);
        if (ImageConversion.LoadImage(icon, data, true))
        {
            return icon;
        }
        // A failed decode destroys the temporary texture so it does not linger as an orphaned
        // native object.
        Destroy(icon);
        return null;
    }

    /// <summary>
    /// Searches every MeshRenderer, inactive ones included, and returns the first texture whose
    /// name starts with "Upgrade_" and ends with "_Albedo", trying three common texture property
    /// names on each material.
    /// </summary>
    private static Texture? FindPackLabel(GameObject model)
    {
        foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (!material)
                {
                    continue;
                }
                foreach (string property in new[] { "_MainTex", "_AlbedoTexture", "_BaseMap" })
                {
                    Texture texture = material.HasProperty(property) ? material.GetTexture(property) : null;
                    if (texture && texture.name.StartsWith("Upgrade_", StringComparison.OrdinalIgnoreCase) &&
                        texture.name.EndsWith("_Albedo", StringComparison.OrdinalIgnoreCase))
                    {
                        return texture;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Draws the cosmetic UI element's RawImage texture with its own uvRect, tinted by the rarity
    /// colour. Rarities not listed use the common colour. Returns false without drawing if the UI
    /// instance, prefab, component or texture is missing.
    /// </summary>
    private static bool DrawBoxIcon(Rect rect, SemiFunc.Rarity rarity)
    {
        CosmeticWorldObjectUI asset = CosmeticWorldObjectUI.instance;
        if (!asset || !asset.elementPrefab)
        {
            return false;
        }
        CosmeticWorldObjectUIElement element = asset.elementPrefab.GetComponent<CosmeticWorldObjectUIElement>();
        UnityEngine.UI.RawImage image = asset.elementPrefab.GetComponent<UnityEngine.UI.RawImage>();
        if (!element || !image || !image.texture)
        {
            return false;
        }
        Color oldColor = GUI.color;
        GUI.color = rarity switch
        {
            SemiFunc.Rarity.Uncommon => element.colorUncommon,
            SemiFunc.Rarity.Rare => element.colorRare,
            SemiFunc.Rarity.UltraRare => element.colorUltraRare,
            _ => element.colorCommon
        };
        GUI.DrawTextureWithTexCoords(rect, image.texture, image.uvRect);
        // Restores the previous tint so later GUI calls are not coloured.
        GUI.color = oldColor;
        return true;
    }

    /// <summary>
    /// Replaces each source material, once and then from the cache, with a Legacy VertexLit
    /// material that carries its first albedo texture and base colour. If the shader cannot be
    /// found, nothing is cached and null is returned.
    /// </summary>
    private Material? PreviewMaterial(Material source)
    {
        if (previewMaterials.TryGetValue(source, out Material cached))
        {
            return cached;
        }
        Texture? texture = null;
        string? property = null;
        foreach (string name in new[] { "_AlbedoTexture", "_BaseMap", "_MainTex" })
        {
            // The texture is taken from the first property that both exists and holds a texture. A
            // property holding no texture lets the search go on to the next name.
            if (source.HasProperty(name) && (texture = source.GetTexture(name)))
            {
                property = name;
                break;
            }
        }
        // Legacy shaders are precompiled and give a simple, predictable preview.
        Shader? shader = Shader.Find("Legacy Shaders/VertexLit");
        if (!shader)
        {
            return null;
        }
        Material preview = new(shader);
        Color diffuse = Color.white;
        foreach (string name in new[] { "_BaseColor", "_AlbedoColor", "_Color" })
        {
            if (source.HasProperty(name))
            {
                diffuse = source.GetColor(name);
                break;
            }
        }
        // Alpha is forced to 1 so the preview draws opaque whatever the source colour's alpha is.
        diffuse.a = 1f;
        // Preserve the original albedo/glyph contrast under a flat diorama light, rather than blending
        // both into one glowing parchment texture.
        preview.SetColor("_Emission", diffuse * 0.42f);
        preview.SetColor("_SpecColor", Color.black);
        preview.color = Color.black;
        preview.mainTexture = texture ? texture : Texture2D.whiteTexture;
        if (texture)
        {
            // Copies tiling and offset so textures shared across several UV regions map the same
            // way they do in the game.
            preview.mainTextureOffset = source.GetTextureOffset(property);
            preview.mainTextureScale = source.GetTextureScale(property);
        }
        previewMaterials[source] = preview;
        return preview;
    }

    /// <summary>
    /// Gathers visible meshes from the model, fits an orthographic camera around them along a fixed
    /// diagonal view, and renders them into a new 96×96 RenderTexture. The caller owns the returned
    /// texture. Meshes baked from skinned renderers are destroyed in every case.
    /// </summary>
    private RenderTexture? RenderPreview(GameObject model, bool monster)
    {
        if (!model)
        {
            return null;
        }
        EnemyParent? monsterParent = monster ? model.GetComponent<EnemyParent>() : null;
        // For monsters, the EnemyParent's enable object is treated as the visible body when it is
        // set.
        GameObject animatedBody = monsterParent && monsterParent.EnableObject ? monsterParent.EnableObject : model;
        List<(Mesh mesh, Matrix4x4 local, Material[] materials)> renderables = new();
        List<Mesh> bakedMeshes = new();
        Quaternion lookRotation = Quaternion.LookRotation(new Vector3(-0.44f, -0.18f, -1f));
        if (monster)
        {
            // Monsters are viewed from the opposite side.
            lookRotation = Quaternion.AngleAxis(180f, Vector3.up) * lookRotation;
        }
        // Rotates world space into the camera's axes, so bounds measured there give screen width,
        // screen height and depth directly.
        Matrix4x4 toTarget = Matrix4x4.Rotate(Quaternion.Inverse(lookRotation));
        Bounds target = default;
        try
        {
            foreach (Renderer renderer in animatedBody.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.enabled || HiddenPreviewPart(renderer.transform, animatedBody.transform))
                {
                    continue;
                }
                Mesh? mesh;
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                {
                    // Bake the visible deformation without keeping animation state.
                    mesh = new Mesh();
                    // The mesh is tracked before baking, so the finally block destroys it even if
                    // baking throws.
                    bakedMeshes.Add(mesh);
                    skinned.BakeMesh(mesh);
                    mesh.RecalculateBounds();
                }
                else
                {
                    mesh = renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
                }
                if (!mesh || mesh.vertexCount == 0)
                {
                    continue;
                }
                Matrix4x4 local = renderer.localToWorldMatrix;
                Matrix4x4 localToView = toTarget * local;
                Bounds bounds = mesh.bounds;
                // The three low bits of corner pick min or max per axis. For example, corner 5
                // (binary 101) is max x, min y, max z.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = localToView.MultiplyPoint3x4(new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z));
                    // The first transformed corner seeds the bounds. Starting from a default
                    // Bounds would wrongly include the origin.
                    if (renderables.Count == 0 && corner == 0)
                    {
                        target = new Bounds(point, Vector3.zero);
                    }
                    else
                    {
                        target.Encapsulate(point);
                    }
                }
                renderables.Add((mesh, local, renderer.sharedMaterials));
            }
            // No drawable mesh, or a near-zero box, gives no preview.
            if (renderables.Count == 0 || target.size.sqrMagnitude < 0.0001f)
            {
                return null;
            }

            // Half the frame is the larger of the half-width and half-height, at least 0.01, plus
            // 6% margin. Extents (0.4, 0.3, 0.2) give halfSize 0.424 and distance 0.424.
            float halfSize = Mathf.Max(target.extents.x, target.extents.y, 0.01f) * 1.06f;
            float distance = Mathf.Max(target.extents.z, halfSize);
            // The camera sits 3 × distance in front of the box centre along the view direction.
            // With near at 0.1 × distance and far at 6 × distance, an object whose depth extent is
            // at most distance lies between 2 and 4 × distance and is never clipped.
            Vector3 position = lookRotation * (target.center - Vector3.forward * distance * 3f);
            // The z flip converts the inverted camera transform to the view convention in which
            // the camera looks down negative z.
            Matrix4x4 view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(position, lookRotation, Vector3.one).inverse;
            Matrix4x4 projection = Matrix4x4.Ortho(-halfSize, halfSize, -halfSize, halfSize, distance * 0.1f, distance * 6f);

            // Draw only these meshes into a local command buffer, so no directional light or world item changes.
            RenderTexture image = new(96, 96, 16, RenderTextureFormat.ARGB32);
            try
            {
                using CommandBuffer commands = new();
                commands.SetRenderTarget(image);
                commands.ClearRenderTarget(true, true, Color.clear);
                // The true argument adjusts the projection for rendering into a texture, which
                // keeps rows upright on every graphics API.
                commands.SetViewProjectionMatrices(view, GL.GetGPUProjectionMatrix(projection, true));
                foreach ((Mesh mesh, Matrix4x4 local, Material[] materials) in renderables)
                {
                    // Submeshes without a matching material slot, and slots without a material,
                    // are skipped.
                    int drawableSurfaces = Math.Min(mesh.subMeshCount, materials.Length);
                    for (int subMesh = 0; subMesh < drawableSurfaces; subMesh++)
                    {
                        Material? material = materials[subMesh] ? PreviewMaterial(materials[subMesh]) : null;
                        if (material)
                        {
                            commands.DrawMesh(mesh, local, material, subMesh, 0);
                        }
                    }
                }
                // Runs right away, so the texture is filled before it is returned.
                Graphics.ExecuteCommandBuffer(commands);
                return image;
            }
            catch
            {
                // On a failure the new texture is freed and the exception passed on. DrawPreview
                // catches it and logs it.
                Destroy(image);
                throw;
            }
        }
        finally
        {
            foreach (Mesh mesh in bakedMeshes)
            {
                Destroy(mesh);
            }
        }
    }
}
