/*
 * Checks that settings persist in the config file and come back after a restart, and that the HUD
 * panels, save manager, action history, solo pages and guest view draw what they should. Cfg reads
 * the config file back from the world's folder so tests assert what was actually written. Label
 * and the other checks search GUIHost.Drawn, the list of drawn elements, by kind, text and window
 * number. Most tests change a setting through the menu, then look at the drawn elements, the
 * screen text or files under the world's folder.
 */
using System.IO;
using System.Linq;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class SettingsHudTests
{
    static string Cfg(World w) => File.ReadAllText(Path.Combine(w.Folder, "config", "bravinex.repo.noxaraadminmenu.cfg"));
    /// <summary>
    /// A window of 0 matches a label in any window.
    /// </summary>
    static bool Label(string text, int window = 0) => GUIHost.Drawn.Any(d => d.Kind == "Label" && d.Text == text && (window == 0 || d.Window == window));

    [Fact]
    public void SettingsTabSavesEverySettingAndRestartReadsIt()
    {
        using var w = World.Start();
        w.Run("key F8"); w.Run("click SETTINGS");
        w.Run("click Show join notifications");
        w.Run("type join-notice-seconds 12"); w.Run("click join-notice-seconds > Apply");
        w.Run("slide HUD opacity 40");
        // Opacity 40 shows as alpha 0.4 on the window's fill, compared to three decimal places.
        Assert.Equal(0.4f, GUIHost.Drawn.First(d => d.Window == 777104 && d.Kind == "Fill").Color.a, 3);
        // Dragging the panel moves its saved position away from X = 1; the "\n" keeps a value such
        // as 1.5 from matching.
        w.Run("drag 777104 -300 100");
        Assert.DoesNotContain("Position X = 1\n", Cfg(w));
        // Resetting the position puts back X = 1 and Y = 0.2, which the loop below expects in the
        // file.
        w.Run("click Reset team HUD position");
        Assert.Equal("clicked 'Copy version info'", w.Run("click Copy version info"));
        // The copied version info carries the version and the role.
        Assert.Contains("1.4.0", GUIUtility.systemCopyBuffer);
        Assert.Contains("Role: Host", GUIUtility.systemCopyBuffer);
        w.Run("click Open Discord");
        Assert.Single(Application.HostOpenedUrls);
        w.Run("click Show level and remaining map value");
        Assert.DoesNotContain("Level 1", w.Run("screen"));
        w.Run("type upgrade-editor-max 3"); w.Run("click upgrade-editor-max > Apply");
        w.Run("click Show team status in game");
        // With team status off, nothing is drawn in that window any more.
        Assert.DoesNotContain(GUIHost.Drawn, d => d.Window == 777104);
        string cfg = Cfg(w);
        foreach (string line in new[] { "Join notifications = false", "Join notification seconds = 12", "HUD opacity percent = 40", "Team status = false", "Level and remaining map value = false", "Editor maximum = 3", "Position X = 1\n", "Position Y = 0.2\n" })
            Assert.Contains(line, cfg);
        // Restart reloads the config, and the screen must show the saved values again.
        w.Run("restart"); w.Run("key F8"); w.Run("click SETTINGS");
        string screen = w.Run("screen");
        Assert.Contains("[ OFF ]  Show join notifications", screen);
        Assert.Contains("join-notice-seconds: 12", screen);
        Assert.Contains("HUD opacity: 40", screen);
        Assert.Contains("[ OFF ]  Show team status in game", screen);
    }

    [Fact]
    public void TeamHudShowsCrewJoinAlertAndMapValue()
    {
        using var w = World.Start();
        // Records the panel's first fill rectangle before any drag, to compare after moving it.
        Rect start = GUIHost.Drawn.First(d => d.Kind == "Fill").Rect;
        w.Run("join Alice 76561198000000010");
        string s = w.Run("screen");
        foreach (string text in new[] { "CREW STATUS", "2 alive · 0 dead · 0 loading", "Level 1   ·   Map $3,300", "Alice joined the lobby." })
            Assert.Contains(text, s);
        w.Run("kill Alice");
        Assert.Contains("1 alive · 1 dead · 0 loading", w.Run("screen"));
        // After 300 frames the join alert is gone while the crew counts stay.
        w.Run("frames 300");
        Assert.DoesNotContain("Alice joined", w.Run("screen"));
        w.Run("hold Tab"); w.Run("frames 2");
        // Holding Tab draws the map value as a label in window -1.
        Assert.Contains(GUIHost.Drawn, d => d.Kind == "Label" && d.Window == -1 && d.Text == "Map $3,300");
        w.Run("release Tab");
        w.Run("key F8"); w.Run("drag 777104 -300 100"); w.Run("key F8");
        Rect moved = GUIHost.Drawn.First(d => d.Kind == "Fill").Rect;
        Assert.NotEqual(start, moved);
        w.Run("restart");
        // After the restart the panel is drawn at the dragged position, so the position was saved.
        Assert.Equal(moved, GUIHost.Drawn.First(d => d.Kind == "Fill").Rect);
    }

    [Fact]
    public void CrewPanelListsTwelveAndMapValueWaitsForUnsetValues()
    {
        using (var w = World.Start())
        {
            w.Run("key F8"); w.Run("click LOBBY");
            // The lobby limit is raised to 20 so all 13 joins are accepted.
            w.Run("type lobby-limit 20"); w.Run("click lobby-limit > Apply"); w.Run("key F8");
            for (int i = 0; i < 13; i++) w.Run($"join P{i} 7656119800000{1000 + i}");
            // Host and 13 guests make 14 players; the panel lists 12 and reports the other 2.
            Assert.Contains("+2 more in the menu", w.Run("screen"));
        }
        using var g = World.Start("guest");
        // On a guest, a diamond spawned by the host has no value set yet, so the map total is
        // shown with "+ (syncing)".
        GameObject loot = PhotonNetwork.HostSpawnRemote("Valuables/01 Tiny/Valuable Diamond", 0, new Vector3(0f, 0.2f, 0f), Quaternion.identity);
        g.Run("frames 40");
        Assert.Contains("Map $3,300+ (syncing)", g.Run("screen"));
        // Once the value 450 arrives, the total becomes 3,300 plus 450, $3,750; the "\n" proves
        // the syncing suffix is gone.
        g.Run($"rpc Host {loot.GetComponent<PhotonView>().ViewID} DollarValueSetRPC 450.0");
        g.Run("frames 40");
        Assert.Contains("Map $3,750\n", g.Run("screen"));
    }

    [Fact]
    public void BetterHudPanelsBarsMinimapMarkersAndNameTags()
    {
        using var w = World.Start();
        w.Run("hurt me 30");
        string s = w.Run("screen");
        foreach (string text in new[] { "PERSONAL STATS", "HP  70/100", "Stamina  40/40", "Extra Jump" }) Assert.Contains(text, s);
        // Moving next to the Duck draws its name label, and damage to it draws "-30".
        w.Run("move me 6 0 2");
        Assert.True(Label("Duck"));
        w.Run("hurt Duck 30");
        Assert.True(Label("-30"));
        w.Run("join Alice 76561198000000010");
        w.Run("move Alice -3 0 -4");
        var tag = Object.FindObjectsByType<WorldSpaceUIPlayerName>(FindObjectsSortMode.None).Single();
        // By default, name tags are at least 0.82 opaque with a font size of at least 11; turning
        // Always readable off drops the alpha below 0.5.
        Assert.True(tag.text.color.a >= 0.82f && tag.text.fontSize >= 11f);

        w.Run("key F8"); w.Run("click SETTINGS");
        w.Run("click Show minimap"); w.Run("click Show minimap while dead"); w.Run("click Show valuables on the Tab map");
        w.Run("click Always readable player name tags");
        Assert.True(tag.text.color.a < 0.5f);
        w.Run("drag 777105 100 -200");
        Assert.DoesNotContain("Personal stats Y = 1\n", Cfg(w));
        Assert.True(Label("MINIMAP   /   45 m", 777106));
        // Counts the minimap's fills; hiding Enemies must remove exactly 4 of them.
        int marks = GUIHost.Drawn.Count(d => d.Window == 777106 && d.Kind == "Fill");
        w.Run("click Enemies");
        Assert.Equal(marks - 4, GUIHost.Drawn.Count(d => d.Window == 777106 && d.Kind == "Fill"));
        // With a bar distance of 3, the Duck's label is no longer drawn from where the host
        // stands.
        w.Run("type bar-distance 3"); w.Run("click bar-distance > Apply");
        Assert.False(Label("Duck"));

        w.Run("key F8"); w.Run("hold Tab"); w.Run("frames 30");
        var markers = Map.Instance.OverLayerParent.GetComponentsInChildren<MapValuable>(true);
        // With valuables on the Tab map, two markers use a sprite other than the small one;
        // turning the option off puts all of them back to the small sprite.
        Assert.Equal(2, markers.Count(m => m.spriteRenderer.sprite != m.spriteSmall));
        w.Run("release Tab"); w.Run("key F8"); w.Run("click Show valuables on the Tab map"); w.Run("frames 2");
        Assert.All(markers, m => Assert.Same(m.spriteSmall, m.spriteRenderer.sprite));
        w.Run("kill me");
        // Show minimap while dead is on, so the death minimap label appears once the host dies.
        Assert.True(Label("DEATH MINIMAP   /   45 m", 777106));
    }

    [Fact]
    public void SaveManagerBacksUpRestoresAndProtects()
    {
        using var w = World.Start();
        // The saves folder must hold exactly one run, and its folder name is the run name.
        string saves = Path.Combine(w.Folder, "save", "saves"), run = Path.GetFileName(Directory.GetDirectories(saves).Single());
        w.Run("key F8"); w.Run("click SAVES");
        Assert.Contains(run + "  [Back up]", w.Run("screen"));
        w.Run("click Back up");
        Assert.True(File.Exists(Path.Combine(w.Folder, "save", "NoxaraSaveBackups", run, run + ".es3")));
        w.Run("click Restore as new run");
        // Restoring creates a new run named with "_2" next to the original.
        Assert.True(File.Exists(Path.Combine(saves, run + "_2", run + "_2.es3")));
        Assert.Contains(run + "_2  [Back up]", w.Run("screen"));
        w.Run("click Protect saves");
        Assert.Contains("Protect saves against deletion = true", Cfg(w));
        // With protection on, deleting the save is refused and reported; with it off, the same
        // command deletes it.
        Assert.Equal("Save " + run + " kept.", w.Run("deletesave " + run));
        Assert.Contains("Save protection kept " + run + ".", w.Run("screen"));
        w.Run("click Protect saves");
        Assert.Equal("Save " + run + " deleted.", w.Run("deletesave " + run));
        // The deleted run is still listed; its backup fails and leaves no empty backup behind.
        w.Run("click " + run + " > Back up");
        Assert.Contains("Action failed. See the BepInEx log.", w.Run("screen"));
        w.Run("click Refresh list");
        Assert.DoesNotContain(run + "_2  [Restore as new run]", w.Run("screen"));
    }

    [Fact]
    public void ActionHistoryIsAppendedShownNewestFirstAndReadAfterRestart()
    {
        using var w = World.Start();
        string file = Path.Combine(w.Folder, "config", "bravinex.repo.noxaraadminmenu.history.txt");
        w.Run("key F8"); w.Run("click RUN"); w.Run("click money-add > Apply");
        string row = File.ReadAllLines(file).Last();
        // The default money-add apply writes a row with a timestamp, the actor "Host" and the
        // action, separated by two spaces.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  Host  Team money set to \$1,000\.$", row);
        w.Run("click HISTORY");
        Assert.Contains(row, w.Run("screen"));
        // 160 older rows are appended after the real one; after a restart, 150 rows show newest
        // first, "old 160" down to "old 11", as 160 − 150 + 1 = 11.
        File.AppendAllLines(file, Enumerable.Range(1, 160).Select(i => "old " + i));
        w.Run("restart"); w.Run("key F8"); w.Run("click HISTORY");
        var rows = GUIHost.Drawn.Where(d => d.Kind == "Label" && d.Text.StartsWith("old ")).Select(d => d.Text).ToList();
        Assert.Equal(150, rows.Count);
        Assert.Equal("old 160", rows[0]);
        Assert.Equal("old 11", rows[149]);
    }

    [Fact]
    public void SoloPagesWork()
    {
        using var w = World.Start("solo");
        w.Run("key F8");
        w.Run("hurt me 30"); w.Run("click Heal");
        Assert.Contains("Health   100 / 100", w.Run("screen"));
        w.Run("click God mode"); w.Run("click Unlimited stamina");
        // With God mode on, 30 damage leaves health at 100.
        Assert.Equal("Player: health 100/100.", w.Run("hurt me 30"));
        w.Run("click Health > +");
        Assert.Contains("upgrades Health 1", w.Run("state"));
        w.Run("move me 5 0 5"); w.Run("click Return to truck");
        // Return to truck must place the player within 1 unit of the truck position.
        Assert.True((PlayerAvatar.instance.transform.position - World.TruckPosition).magnitude < 1f);
        w.Run("kill me"); w.Run("click Revive");
        Assert.False(PlayerAvatar.instance.deadSet);
        w.Run("key F8"); w.Run("hold W"); w.Run("hold LeftShift"); w.Run("frames 180");
        // With Unlimited stamina, 180 frames of sprinting keep the energy at 40.
        Assert.Equal(40f, PlayerController.instance.EnergyCurrent);
        w.Run("release W"); w.Run("release LeftShift"); w.Run("key F8");
        // Each solo page must open and show its own text.
        foreach (var (page, text) in new[] { ("RUN", "Add money"), ("SPAWNS", "Load catalog"), ("EQUIPMENT", "Infinite ammo"), ("SETTINGS", "Upgrade editor maximum"), ("SAVES", "SAVE MANAGER") })
        {
            w.Run("click " + page);
            Assert.Contains(text, w.Run("screen"));
        }
    }

    [Fact]
    public void GuestWithoutRightsSeesCrewAndLocalSettings()
    {
        using var w = World.Start("guest");
        w.Run("key F8");
        string s = w.Run("screen");
        Assert.Contains("LOCAL SETTINGS", s);
        Assert.Contains("Sprint while crouching or crawling", s);
        // A guest without rights sees local settings and no Players tab.
        Assert.DoesNotContain("PLAYERS]", s);
        w.Run("kill Host"); w.Run("click OVERVIEW");
        s = w.Run("screen");
        Assert.Contains("1 alive · 1 dead · 0 loading", s);
        // After the host dies, the overview lists each player's name and role above their status.
        Assert.Contains("Host · Host\nDead\nGuest\nAlive", s);
        // After the host disconnects, window 777103 is no longer drawn within two frames.
        PhotonNetwork.HostDisconnect(); w.Run("frames 2");
        Assert.DoesNotContain(GUIHost.Drawn, d => d.Window == 777103);
    }
}
