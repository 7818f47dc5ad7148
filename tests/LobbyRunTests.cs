/*
 * Tests for the lobby access controls, the lobby player limit, late joining, and the run actions:
 * money, extractions and returning to the lobby. Open starts a world, can move it to a level,
 * opens the menu and clicks a tab. Lobby and Steam read fixed lines of the state dump. Until steps
 * frames across a level change and gathers every text drawn along the way, which lets the tests
 * see messages that last only a few frames. One test patches a game method with Harmony before the
 * world starts, then removes the patch so later tests see the unpatched method.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using Example;
using HarmonyLib;
using Photon.Pun;
using Xunit;

public class LobbyRunTests
{
    static World Open(string tab, string level = null)
    {
        var world = World.Start();
        // The level is changed before the menu opens, so the tab is first drawn in that level.
        if (level != null) world.Run("level " + level);
        world.Run("key F8");
        world.Run("click " + tab);
        return world;
    }

    static string Screen(World w) => w.Run("screen");
    /// <summary>
    /// Lobby and Steam depend on the state dump keeping the room summary on its second line and the
    /// Steam lobby on its third.
    /// </summary>
    static string Lobby(World w) => w.Run("state").Split('\n')[1];
    static string Steam(World w) => w.Run("state").Split('\n')[2];

    [Fact]
    public void LobbyAccessLockFriendsInviteAndLimit()
    {
        using var world = Open("LOBBY", "lobby");
        world.Run("click Lock joins");
        Assert.Contains("Joins locked.", Screen(world));
        // Locking joins sets both sides: the Steam lobby becomes not joinable and the room refuses
        // new players.
        Assert.Equal("Steam lobby not joinable · Public · invite dialogs 0", Steam(world));
        Assert.Equal("Late can't join: the room is closed.", world.Run("join Late 76561198000000011"));
        world.Run("click Allow joins");
        Assert.Contains("· open ·", Lobby(world));
        // "Allow friends only" is a toggle. The first click makes the room unlisted and the Steam
        // lobby FriendsOnly, and the second click below restores listed and Public.
        world.Run("click Allow friends only");
        Assert.Contains("· open · unlisted ·", Lobby(world));
        Assert.Equal("Steam lobby joinable · FriendsOnly · invite dialogs 0", Steam(world));
        Assert.Equal("Stranger was turned away.", world.Run("join Stranger 76561198000000009"));
        Assert.Equal("Dana (#4) joined.", world.Run("join Dana 76561198000000004"));
        // The invite click shows up in the Steam line as one opened invite dialog.
        Assert.Equal("clicked 'Invite Steam friends'", world.Run("click Invite Steam friends"));
        world.Run("click Allow friends only");
        Assert.Contains("· open · listed ·", Lobby(world));
        Assert.Equal("Steam lobby joinable · Public · invite dialogs 1", Steam(world));
        world.Run("type lobby-limit 1");
        // A limit of 1 is below the allowed range of 2 to 20, so Apply is disabled and the harness
        // reports that instead of clicking.
        Assert.Equal("'Maximum players > Apply' is disabled", world.Run("click Maximum players > Apply"));
        world.Run("type lobby-limit 3");
        world.Run("click Maximum players > Apply");
        // Apply sets the capacity on both Photon and Steam. The lobby then shows 2/3: the host and
        // Dana.
        Assert.Contains("Live capacity: Photon 3  ·  Steam 3", Screen(world));
        Assert.StartsWith("Lobby 2/3 · open", Lobby(world));
        world.Run("click HISTORY");
        Assert.Contains("Stranger could not join the friends-only lobby.", Screen(world));
    }

    [Fact]
    public void LimitCheckedAgainWhenTheActionRuns()
    {
        using var world = Open("LOBBY", "lobby");
        world.Run("type lobby-limit 1");
        // GUIHost.Click is used here in place of world.Run, so the test can step frames by hand
        // between the click and the queued action.
        UnityEngine.GUIHost.Click("Maximum players > Apply");
        world.Frames(1);
        // A guest arrives between the click and the queued action.
        world.Join("Bob", "76561198000000005", false);
        Assert.Contains("Enter a limit from 2 to 20.", Screen(world));
        Assert.StartsWith("Lobby 2/6", Lobby(world));
    }

    [Fact]
    public void LateJoinerIsSynchronisedAndSpawned()
    {
        using var world = Open("RUN");
        world.Run("click Open next extraction");
        world.Run("haul 700");
        world.Run("click LOBBY");
        world.Run("click Allow mid-run joins");
        // A late joiner with the mod closes the room while the late join is in progress. After the
        // 120 frames the late join has finished and the room is open again.
        Assert.Equal("Lena (#2) joined with the mod; late join in progress.", world.Run("join Lena 76561198000000007 mod"));
        Assert.Contains("· closed ·", Lobby(world));
        world.Frames(120);
        string state = world.Run("state");
        // Host at spawn point 1 (-3, 0, -12): the farthest point is spawn point 4.
        Assert.Contains("Lena #2: alive · health 100/100 · at (3.0, 0.0, -12.0)", state);
        Assert.Contains("· open ·", Lobby(world));
        // Single requires exactly one line listing the RPCs sent only to actor #2. Every loading
        // stage must appear on it, and the level update must come before the spawn notice.
        string toLena = state.Split('\n').Single(l => l.StartsWith("  RPCs sent to #2 alone: "));
        foreach (string stage in new[] { "UpdateLevelRPC", "AllPlayerSpawnedRPC", "ModuleConnectionSetRPC", "ModuleAmountRPC", "NavMeshSetupRPC",
                     "ReceiveSyncData", "StartRoundRPC", "GenerateDone", "LoadingLevelAnimationCompletedRPC", "ExtractionPointActivateRPC", "StateSetRPC", "HaulGoalSetRPC" })
            Assert.Contains(stage, toLena);
        Assert.True(toLena.IndexOf("UpdateLevelRPC") < toLena.IndexOf("AllPlayerSpawnedRPC"));
        world.Run("click HISTORY");
        Assert.Contains("Lena spawned in the current level.", Screen(world));
    }

    [Fact]
    public void LateJoinerLeavingMidwayIsDroppedAndTheRoomReopens()
    {
        using var world = Open("LOBBY");
        world.Run("click Allow mid-run joins");
        world.Run("join Lena 76561198000000007");
        // While Lena's late join is in progress the room is closed, so Mo is refused.
        Assert.Equal("Mo can't join: the room is closed.", world.Run("join Mo 76561198000000008"));
        // Lena leaving drops her late join and reopens the room, and Mo then starts his own.
        world.Run("leave Lena");
        Assert.Contains("· open ·", Lobby(world));
        Assert.EndsWith("late join in progress.", world.Run("join Mo 76561198000000008"));
    }

    /// <summary>
    /// Harmony transpiler that adds a Nop after each load of the "NavMeshSetupRPC" string. The
    /// method behaves the same, but its IL no longer matches the shape the menu checks for.
    /// </summary>
    static IEnumerable<CodeInstruction> OtherModShape(IEnumerable<CodeInstruction> code)
    {
        foreach (var c in code)
        {
            yield return c;
            if (c.Is(OpCodes.Ldstr, "NavMeshSetupRPC")) yield return new CodeInstruction(OpCodes.Nop);
        }
    }

    [Fact]
    public void UnexpectedGameMethodShapeDisablesLateJoin()
    {
        var other = new Harmony("test.other.shape");
        // The patch is applied before Open starts the world, so the menu's check runs against the
        // altered NavMeshSetup. The finally block removes it by Harmony id so that later tests see
        // the unpatched method.
        other.Patch(AccessTools.Method(typeof(LevelGenerator), "NavMeshSetup"), transpiler: new HarmonyMethod(typeof(LobbyRunTests), nameof(OtherModShape)));
        try
        {
            using var world = Open("LOBBY");
            Assert.Contains("Late Join is unavailable on this game build. See the BepInEx log.", Screen(world));
            Assert.Contains(BepInEx.Logging.Logger.HostLines, l => l.Contains("Late Join disabled because the game's loading path could not be verified."));
        }
        finally { other.UnpatchAll("test.other.shape"); }
    }

    [Fact]
    public void MoneyAddAndSetBalance()
    {
        using var world = Open("RUN");
        // The new total is $2,500 because money starts at zero in a new world.
        world.Run("type money-add 2500");
        world.Run("click Add money > Apply");
        Assert.Contains("Team money set to $2,500.", Screen(world));
        // 12,000,000 is above the 9,999,999 cap, so Set balance is disabled.
        world.Run("type money-set 12000000");
        Assert.Equal("'Set balance > Apply' is disabled", world.Run("click Set balance > Apply"));
        world.Run("type money-set 42");
        world.Run("click Set balance > Apply");
        Assert.Contains("Money $42", world.Run("state"));
        // Adding past the top clamps to 9,999,999; in the shop its total follows.
        world.Run("level shop");
        // Adding 9,999,999 on top of $42 is clamped to the cap, and the shop's total shows the
        // same figure.
        world.Run("type money-add 9999999");
        world.Run("click Add money > Apply");
        Assert.Contains("Money $9,999,999 (shop $9,999,999)", world.Run("state"));
    }

    [Fact]
    public void ExtractionOpenConfirmAndComplete()
    {
        using var world = Open("OPTIONS");
        // With confirmation required, an extraction that falls short of its quota is refused until
        // enough is hauled.
        world.Run("click Require extraction confirmation");
        world.Run("click RUN");
        world.Run("click Open next extraction");
        Assert.Contains("Opened extraction #12, 22 m away.", Screen(world));
        Assert.Contains("Station #12 · Active · 22 m ahead left", Screen(world));
        world.Run("click Confirm current extraction");
        Assert.Contains("The extraction quota has not been met.", Screen(world));
        world.Run("haul 7000");
        world.Run("click Confirm current extraction");
        Assert.Contains("Extraction 1/3", world.Run("state"));
        world.Run("click Open next extraction");
        Assert.Contains("Opened extraction #14, 25 m away.", Screen(world));
        // Completing without the quota needs the second Confirm click. The third extraction opened
        // is the spawn extraction.
        world.Run("click Complete extraction without quota");
        world.Run("click Confirm");
        Assert.Contains("Extraction Point East #14: Complete", world.Run("state"));
        world.Run("click Open next extraction");
        Assert.Contains("Opened the spawn extraction, 7 m away.", Screen(world));
        world.Run("click Complete extraction without quota");
        world.Run("click Confirm");
        // Sixty frames pass before the last check, and after them every extraction point reports
        // complete.
        world.Frames(60);
        world.Run("click Open next extraction");
        Assert.Contains("All extraction points are complete. Return to the truck.", Screen(world));
    }

    /// <summary>Runs frames until a new level is generated; returns every text drawn meanwhile.</summary>
    static HashSet<string> Until(World world, LevelGenerator old)
    {
        var seen = new HashSet<string>();
        // The loop ends when a generated LevelGenerator different from old exists, or after 300
        // frames. On timeout it still returns what it saw, and the caller's asserts decide the
        // result. The Instance check uses Unity's object truth test, so a destroyed instance
        // counts as absent.
        for (int i = 0; i < 300 && !(LevelGenerator.Instance && LevelGenerator.Instance != old && LevelGenerator.Instance.Generated); i++)
        {
            world.Frames(1);
            seen.UnionWith(UnityEngine.GUIHost.Drawn.Select(d => d.Text));
        }
        // World.PollFrames more frames run after the new level is ready, before the state is read.
        world.Frames(World.PollFrames);
        return seen;
    }

    [Fact]
    public void ReturnToLobbyWithTheGroup()
    {
        using var world = Open("RUN");
        world.Run("join Bob 76561198000000005");
        world.Run("click Return to lobby with the group");
        Assert.Contains("Return everyone to the lobby?  [Confirm]  [Cancel]", Screen(world));
        var old = LevelGenerator.Instance;
        world.Run("click Confirm");
        // While the level change is running, the button is disabled with a reason line under it.
        Assert.Contains("[Return to lobby with the group] (disabled)\nA level change is in progress.", Screen(world));
        Until(world, old);
        Assert.StartsWith("Role host · Level - Lobby Menu", world.Run("state"));
        // The guest, actor 2, must have been sent UpdateLevelRPC naming the lobby level.
        Assert.Contains(PhotonNetwork.HostSentRpcs, r => r.Method == "UpdateLevelRPC" && r.TargetActors.Contains(2) && (string)r.Args[0] == "Level - Lobby Menu");
        Assert.Contains("[Return to lobby with the group] (disabled)\nAlready in the lobby menu.", Screen(world));
        old = LevelGenerator.Instance;
        // This shop change is started through RunManager directly, not through the menu. Its
        // waiting message is transient, so it is looked for in Until's collected texts.
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Shop);
        Assert.Contains("Waiting for the level to load.", Until(world, old));
        world.Run("level arena");
        Assert.Contains("Return is available after the arena ends.", Screen(world));
    }

    [Fact]
    public void ReturnFromTheShopSavesFirst()
    {
        using var world = Open("RUN", "shop");
        world.Run("type money-set 777");
        world.Run("click Set balance > Apply");
        world.Run("click Return to lobby with the group");
        world.Run("click Confirm");
        // ShopManager still exists here, so the level has not changed yet. The save file below
        // already holds the balance of 777. Single also requires exactly one save file.
        Assert.True((bool)ShopManager.instance);
        // Saved before the level change (the game's own save at the scene change comes later).
        string save = Directory.GetFiles(Path.Combine(world.Folder, "save"), "*.es3", SearchOption.AllDirectories).Single();
        Assert.Contains("runStats\tcurrency\t777", File.ReadAllText(save));
    }
}
