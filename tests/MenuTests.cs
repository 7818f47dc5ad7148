/*
 * Tests for the admin menu window and its pages. They cover opening and closing with F8, Escape
 * and Close, with the cursor handed back to the game; a conflicting plugin disabling the menu; the
 * pages each role sees; the overview's player list and event log; actions on a selected player;
 * kick, ban and unban with the ban file; and a queued action that checks its player again before
 * running. Rail turns the drawn page tabs into one comma-separated string that is easy to compare.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

public class MenuTests
{
    /// <summary>
    /// Tab lines start with "[&gt;  " for the selected page or "[    " for the others. Trim removes
    /// the brackets, spaces and "&gt;" from both ends, so "[&gt;  OVERVIEW]" becomes "OVERVIEW".
    /// Rail returns "" when no tabs are drawn.
    /// </summary>
    static string Rail(string screen) => string.Join(",", screen.Split('\n').Where(l => l.StartsWith("[>  ") || l.StartsWith("[    ")).Select(l => l.Trim('[', ']', ' ', '>')));

    [Fact]
    public void F8AndEscapeToggleTheMenuAndHandTheCursorBack()
    {
        using var world = World.Start();
        // In play the game holds the cursor locked and hidden.
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        world.Run("key F8");
        string screen = world.Run("screen");
        Assert.Contains("NoxaraAdminMenu  by Bravinex  [Close]", screen);
        Assert.Contains("[>  OVERVIEW]", screen);
        Assert.EndsWith("Cursor None, visible · menu window open", world.Run("state"));
        world.Run("key F8");
        // The game's own 0.12 s unlock lapses, then its locked cursor is back.
        world.Run("frames 10");
        Assert.EndsWith("Cursor Locked, hidden · menu window closed", world.Run("state"));
        world.Run("key F8");
        world.Run("key Escape");
        world.Run("frames 10");
        Assert.EndsWith("Cursor Locked, hidden · menu window closed", world.Run("state"));
        world.Run("key F8");
        Assert.Equal("clicked 'Close'", world.Run("click Close"));
        world.Run("frames 10");
        Assert.EndsWith("Cursor Locked, hidden · menu window closed", world.Run("state"));
    }

    [Fact]
    public void ConflictingPluginDisablesTheMenu()
    {
        using var world = World.Start();
        // A plugin whose id does not conflict leaves the menu working normally.
        world.Run("plugin someone.radio \"Lobby Radio\"");
        world.Run("key F8");
        Assert.Contains("[>  OVERVIEW]", world.Run("screen"));
        // Matched by id alone (spaces and underscores dropped, case ignored).
        world.Run("plugin someone.More_Players \"Crowd\"");
        world.Run("key F8");
        string screen = world.Run("screen");
        Assert.Contains("Conflicting mod: Crowd. Use a separate profile for this build.", screen);
        // A disabled menu draws no page tabs and throws no exceptions. It still frees the cursor
        // and closes with Escape, so the message can be read.
        Assert.Equal("", Rail(screen));
        Assert.Empty(EngineHost.Exceptions);
        Assert.Contains(BepInEx.Logging.Logger.HostLines, l => l.Contains("Admin menu disabled. This profile already loads Crowd."));
        Assert.EndsWith("Cursor None, visible · menu window open", world.Run("state"));
        world.Run("key Escape");
        Assert.EndsWith("menu window closed", world.Run("state"));
    }

    [Fact]
    public void EachRoleSeesItsPages()
    {
        // The host sees nine pages, solo play six (with PLAYER and EQUIPMENT in place of the
        // host's lobby-management pages), and a guest only two.
        using (var host = World.Start("host")) { host.Run("key F8"); Assert.Equal("OVERVIEW,PLAYERS,LOBBY,RUN,SPAWNS,OPTIONS,SETTINGS,SAVES,HISTORY", Rail(host.Run("screen"))); }
        using (var solo = World.Start("solo")) { solo.Run("key F8"); Assert.Equal("PLAYER,RUN,SPAWNS,EQUIPMENT,SETTINGS,SAVES", Rail(solo.Run("screen"))); }
        using var guest = World.Start("guest");
        guest.Run("key F8");
        string screen = guest.Run("screen");
        Assert.Equal("OVERVIEW,SETTINGS", Rail(screen));
        Assert.Contains("LOBBY 2/6   ·   Guest", screen);
        guest.Run("key Escape");
        Assert.EndsWith("menu window closed", guest.Run("state"));
    }

    [Fact]
    public void OverviewListsPlayersAndRecentEvents()
    {
        using var world = World.Start();
        world.Run("join Bob 76561198000000003");
        // The join alert shows on the HUD with the menu closed.
        Assert.Contains("Bob joined the lobby.", world.Run("screen"));
        world.Run("key F8");
        // The pattern "00:0\d" allows the status timer to read from 0 to 9 seconds.
        Assert.Matches(@"\[Bob\]  Alive  In lobby 00:0\d", world.Run("screen"));
        world.Run("kill Bob");
        Assert.Matches(@"\[Bob\]  Dead for 00:0\d", world.Run("screen"));
        Assert.Equal("clicked 'Revive'", world.Run("click Revive"));
        world.Run("frames 16");
        world.Run("leave Bob");
        world.Run("click RUN");
        world.Run("click Open next extraction");
        world.Run("haul 5000");
        world.Run("frames 300");
        world.Run("click OVERVIEW");
        string events = world.Run("screen").Split("RECENT EVENTS\n")[1];
        // Events are listed newest first. Each ".{11}" skips a timestamp "hh:mm:ss" (8 characters)
        // plus its 3 spaces.
        Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d   Extraction 1/3 completed · \$5,000 delivered\.\n.{11}Bob left the lobby\.\n.{11}Bob was revived\.\n.{11}Bob died\.\n.{11}Bob joined the lobby\.\n"), events);
    }

    [Fact]
    public void SelectedPlayerActions()
    {
        using var world = World.Start();
        world.Run("join Bob 76561198000000003");
        world.Run("key F8");
        world.Run("click PLAYERS");
        world.Run("click Bob");
        // The slot index is zero-based, so 0 puts the gun in Slot 1 as the screen check below
        // shows.
        world.Run("rpc Bob \"Item Gun\" RPC_RequestEquip 0 @Bob");
        world.Run("grab Bob \"Health Pack\"");
        string screen = world.Run("screen");
        Assert.Contains("In hand   Item Health Pack Small  [Drop item]", screen);
        Assert.Contains("Slot 1   Item Gun Handgun\nSlot 2   Empty", screen);
        world.Run("click Drop item");
        // Dropping the item in hand leaves only slot 1 filled.
        Assert.Contains("Bob #2: alive · health 100/100 · at (3.0, 0.0, -12.0) · slots 1", world.Run("state"));
        world.Run("hurt Bob 40");
        world.Run("click Heal");
        Assert.Contains("Bob #2: alive · health 100/100", world.Run("state"));
        world.Run("move Bob 5 0 5");
        world.Run("click Send to Truck");
        Assert.Contains("Bob #2: alive · health 100/100 · at (0.0, 0.0, -16.0)", world.Run("state"));
        world.Run("click Teleport to player");
        // Teleporting places the host beside Bob, not on his exact point.
        Assert.Contains("Host #1 (you): alive · health 100/100 · at (1.1, 0.2, -16.0)", world.Run("state"));
        world.Run("kill Bob");
        Assert.Equal("clicked 'Revive'", world.Run("click Revive"));
        Assert.Contains("Bob #2: alive", world.Run("state"));
        // At 500, 0, 500 there is no floor beside Bob, so the teleport is refused and the host
        // stays where it was.
        world.Run("move Bob 500 0 500");
        world.Run("click Teleport to player");
        Assert.Contains("\nNo clear floor beside that player.\n", world.Run("screen"));
        Assert.Contains("Host #1 (you): alive · health 100/100 · at (1.1, 0.2, -16.0)", world.Run("state"));
    }

    [Fact]
    public void KickBanAndUnban()
    {
        using var world = World.Start();
        string bans = System.IO.Path.Combine(world.Folder, "config", "bravinex.repo.noxaraadminmenu.bans.tsv");
        world.Run("join Bob 76561198000000003");
        world.Run("join Eve 76561198000000005");
        // "abc" is not a Steam ID, so Ban is disabled for this player while Kick stays available.
        world.Run("join NoId abc");
        world.Run("key F8");
        world.Run("click PLAYERS");
        world.Run("click NoId");
        Assert.Contains("[Kick]  [Ban] (disabled)  Ban requires a verified Steam ID.", world.Run("screen"));
        world.Run("click Bob");
        world.Run("click Kick");
        Assert.Contains("Kick Bob? They can join again when joins are open.  [Confirm]  [Cancel]", world.Run("screen"));
        Assert.Contains("Bob #2", world.Run("state"));
        world.Run("click Confirm");
        Assert.DoesNotContain("Bob #2", world.Run("state"));
        world.Run("click Eve");
        world.Run("click Ban");
        world.Run("click Confirm");
        Assert.DoesNotContain("Eve #3", world.Run("state"));
        // The ban file holds one line per ban: the Steam ID, a tab, then the name.
        Assert.Equal("76561198000000005\tEve\n", System.IO.File.ReadAllText(bans));
        // A banned player is let in and removed at once. The player number still rises with each
        // join (#5, #6, #7).
        Assert.Equal("Eve (#5) joined and was removed.", world.Run("join Eve 76561198000000005"));
        world.Run("restart");
        // After the restart the ban list is read back from the file, so Eve is still removed.
        Assert.Equal("Eve (#6) joined and was removed.", world.Run("join Eve 76561198000000005"));
        world.Run("frames 16");
        world.Run("key F8");
        Assert.Matches(@"RECENT EVENTS\n.{11}Eve left the lobby\.\n.{11}Eve is on the ban list\.\n", world.Run("screen"));
        world.Run("click LOBBY");
        Assert.Contains("BAN LIST\nEve  ·  76561198000000005  [Unban]", world.Run("screen"));
        world.Run("click Unban");
        // Unbanning rewrites the file without Eve's line, which leaves it empty here.
        Assert.Equal("", System.IO.File.ReadAllText(bans));
        Assert.Equal("Eve (#7) joined.", world.Run("join Eve 76561198000000005"));
    }

    [Fact]
    public void QueuedActionChecksThePlayerAgainWhenItRuns()
    {
        using var world = World.Start();
        world.Run("join Bob 76561198000000003");
        world.Run("key F8");
        world.Run("click PLAYERS");
        world.Run("click Bob");
        world.Run("move Bob 5 0 5");
        // GUIHost.Click is used so that Bob can be removed after the click but before the queued
        // action runs. When it runs, the action finds him gone and shows the unavailable message.
        GUIHost.Click("Send to Truck");
        world.Frames(1);
        // Bob leaves between the click and the queued action.
        Photon.Pun.PhotonNetwork.HostRemoveGuest(2);
        world.Frames(2);
        Assert.Contains("\nThe player is unavailable or still loading.\n", world.Run("screen"));
    }
}
