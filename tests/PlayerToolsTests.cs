/*
 * Checks the per-player tools a host uses from the admin menu and the requests a guest moderator
 * sends to the host, through scripted commands and the record of Photon events the host has sent.
 * Host starts a world where Bob joins with the mod word as actor 2 and Carl without it as actor 3,
 * opens the menu, and then runs the given lines. Last and Data pick the latest sent event with a
 * given code and flatten its payload into one "|"-separated string, so a whole payload is compared
 * at once. Guest-side tests start their own world as "guest" and feed host events in by hand.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

// Protection flags, upgrade editor, group actions, private notes, moderators.
public class PlayerToolsTests
{
    const string BobSteamId = "76561198000000003", CarlSteamId = "76561198000000005";

    static World Host(params string[] lines)
    {
        var world = World.Start();
        world.Run("join Bob " + BobSteamId + " mod");
        world.Run("join Carl " + CarlSteamId);
        world.Run("key F8");
        foreach (string line in lines) world.Run(line);
        return world;
    }

    /// <summary>
    /// LastOrDefault picks the latest sent event with that code, so each check sees the reply to
    /// the most recent action.
    /// </summary>
    static SentEvent Last(byte code) => PhotonNetwork.HostSentEvents.LastOrDefault(e => e.Code == code);
    /// <summary>
    /// The payload is cast to an object array and joined with "|", so a payload of id, True and
    /// False reads "id|True|False".
    /// </summary>
    static string Data(SentEvent e) => string.Join("|", (object[])e.Data);
    static int Hp(World w, string name) => w.FindAvatar(name).playerHealth.health;
    /// <summary>
    /// Single requires exactly one state line starting with the prefix, so prefixes such as "Carl
    /// #3" must be unique.
    /// </summary>
    static string State(World w, string start) => w.Run("state").Split('\n').Single(l => l.Trim().StartsWith(start)).Trim();
    /// <summary>
    /// GetValueOrDefault gives the default value for a player who has no entry in the table.
    /// </summary>
    static int Level(string table, string id) => StatsManager.instance.dictionaryOfDictionaries[table].GetValueOrDefault(id);

    [Fact]
    public void ProtectionFlagsShieldTheSelectedPlayer()
    {
        using var w = Host("click Bob", "click God Mode");
        // God Mode on Bob sends event 173 to actor 2 alone, carrying the mod id followed by True
        // and False.
        SentEvent grant = Last(173);
        Assert.Equal(new[] { 2 }, grant.TargetActors);
        Assert.Equal("bravinex.repo.noxaraadminmenu|True|False", Data(grant));

        w.Run("click Carl");
        w.Run("click Block host damage");
        // With Block host damage, both a plain hurt and a forged UpdateHealthRPC leave Carl at
        // 100, even 200 frames later.
        w.Run("hurt Carl 30");
        Assert.Equal(100, Hp(w, "Carl"));
        w.Run("rpc Carl Carl UpdateHealthRPC 60 100 false true");
        w.Run("frames 200");
        Assert.Equal(100, Hp(w, "Carl"));

        // Before the tumble block is on, a kick tumbles Carl and the Snatcher targets him; 80
        // frames pass before the block is turned on.
        w.Run("attack Snatcher Carl kick");
        Assert.EndsWith("· tumbling", State(w, "Carl #3"));
        Assert.EndsWith("· target Carl", State(w, "Snatcher"));
        w.Run("frames 80");
        w.Run("click Block host-side tumble");
        w.Run("attack Snatcher Carl punch");
        Assert.DoesNotContain("tumbling", State(w, "Carl #3"));
        // A TumbleRequestRPC sent by Carl himself still tumbles him, so the block covers only
        // tumbles started on the host side.
        w.Run($"rpc Carl {w.FindAvatar("Carl").tumble.photonView.ViewID} TumbleRequestRPC true true");
        Assert.EndsWith("· tumbling", State(w, "Carl #3"));

        // Enemies ignore adds Carl's Steam ID to debugNoVision and clears the Snatcher's target;
        // clicking again takes the ID out.
        w.Run("click Enemies ignore");
        Assert.Contains(CarlSteamId, EnemyDirector.instance.debugNoVision);
        Assert.EndsWith("· target none", State(w, "Snatcher"));
        w.Run("attack Snatcher Carl zap");
        Assert.EndsWith("· target none", State(w, "Snatcher"));
        w.Run("click Enemies ignore");
        Assert.DoesNotContain(CarlSteamId, EnemyDirector.instance.debugNoVision);

        w.Run("click Host");
        w.Run("click Unlimited stamina");
        w.Run("key F8");
        w.Run("hold LeftShift");
        w.Run("hold W");
        w.Run("frames 120");
        // With Unlimited stamina, 120 frames of sprinting leave the host's energy at its start
        // value.
        Assert.Equal(PlayerController.instance.EnergyStart, PlayerController.instance.EnergyCurrent);
    }

    [Fact]
    public void GuestRefusesDamageForSevenSecondsOfAHostGrantOnly()
    {
        using var w = World.Start("guest");
        w.Run("join Bob " + BobSteamId + " mod");
        // A grant from Bob is not from the host, so the next 10 damage still takes the guest to
        // 90.
        w.Run("event Bob 173 \"bravinex.repo.noxaraadminmenu\" true true");
        Assert.Contains("health 90/100", w.Run("hurt me 10"));
        // The same grant from actor 1, the host, stops the 30 damage; after 420 frames, seven
        // seconds at 60 frames each, damage lands again and health falls to 60.
        w.Run("event 1 173 \"bravinex.repo.noxaraadminmenu\" true true");
        Assert.Contains("health 90/100", w.Run("hurt me 30"));
        w.Run("frames 420");
        Assert.Contains("health 60/100", w.Run("hurt me 30"));
    }

    [Fact]
    public void UpgradeEditorChangesLevelsWithinTheMaximum()
    {
        // Two + clicks give Health 2 and the slider sets Speed 7, both written under Bob's ID.
        using var w = Host("click Bob", "click Show upgrades", "click Health > +", "click Health > +", "slide Speed 7");
        Assert.Equal(2, Level("playerUpgradeHealth", BobSteamId));
        Assert.Equal(7, Level("playerUpgradeSpeed", BobSteamId));
        Assert.Contains("upgrades Health 2, Speed 7", w.Run("state"));

        w.Run("click Settings");
        w.Run("type upgrade-editor-max 3");
        w.Run("click Upgrade editor maximum > Apply");
        w.Run("click Players");
        // With the maximum lowered to 3, sliding Strength to 9 stores 3 and + is disabled.
        w.Run("slide Strength 9");
        Assert.Equal(3, Level("playerUpgradeStrength", BobSteamId));
        Assert.Contains("disabled", w.Run("click Strength > +"));
        // Speed 7 stays above the new maximum until lowered; one − takes it to 6.
        w.Run("click Speed > −");
        Assert.Equal(6, Level("playerUpgradeSpeed", BobSteamId));
        w.Run("click Health > −");
        w.Run("click Health > −");
        Assert.Equal(0, Level("playerUpgradeHealth", BobSteamId));
        // Health goes 2 to 0 in two clicks, and − is disabled at 0.
        Assert.Contains("disabled", w.Run("click Health > −"));
    }

    [Fact]
    public void EveryoneActionsHealReviveAndGather()
    {
        using var w = Host("hurt Bob 30", "hurt Carl 50", "click Players", "click Heal everyone");
        Assert.Equal(100, Hp(w, "Bob"));
        Assert.Equal(100, Hp(w, "Carl"));
        // Host is not counted: the two guests are requested and none is unavailable.
        Assert.Contains("Group action Heal: requested for 2 player(s), 0 unavailable.", w.Run("screen"));

        w.Run("kill Bob");
        w.Run("click Revive everyone");
        Assert.False(w.FindAvatar("Bob").deadSet);

        // Bring everyone here needs a Confirm click; both guests end up within 3 units of the host
        // and at least about 0.74 apart, the square root of 0.55.
        w.Run("click Bring everyone here");
        w.Run("click Confirm");
        Vector3 me = w.FindAvatar("me").transform.position, b = w.FindAvatar("Bob").transform.position, c = w.FindAvatar("Carl").transform.position;
        Assert.True((b - me).magnitude < 3f && (c - me).magnitude < 3f);
        Assert.True((b - c).sqrMagnitude >= 0.55f);
        Assert.Contains("BringHere: requested for 2 player(s), 0 unavailable.", w.Run("screen"));
        // After the host is moved 40 units up, both guests are reported unavailable and none is
        // requested.
        w.Run("move me 0 40 0");
        w.Run("click Bring everyone here");
        w.Run("click Confirm");
        Assert.Contains("BringHere: requested for 0 player(s), 2 unavailable.", w.Run("screen"));
    }

    [Fact]
    public void PrivateNoteIsSavedRestoredAndDeleted()
    {
        using var w = Host("click Bob", "type note-" + BobSteamId + " \"Good hauler\"", "click Save note");
        string file = Path.Combine(w.Folder, "config", "bravinex.repo.noxaraadminmenu.notes.tsv");
        // The note is stored as the Steam ID, a tab, and the text.
        Assert.Contains(BobSteamId + "\tGood hauler", File.ReadAllText(file));
        w.Run("restart");
        w.Run("key F8");
        w.Run("click Bob");
        Assert.Contains("note-" + BobSteamId + ": Good hauler", w.Run("screen"));
        // Saving an empty note removes Bob's row from the file.
        w.Run("type note-" + BobSteamId + " \"\"");
        w.Run("click Save note");
        Assert.DoesNotContain(BobSteamId, File.ReadAllText(file));
    }

    [Fact]
    public void HostGrantsRightsAndCarriesOutModeratorRequests()
    {
        using var w = Host("click Bob", "click [ OFF ]  Kick");
        // Turning on the Kick right writes Bob's ID with 1 to the moderators file and sends a
        // grant with 1 to actor 2 alone.
        Assert.Contains(BobSteamId + "\t1", File.ReadAllText(Path.Combine(w.Folder, "config", "bravinex.repo.noxaraadminmenu.moderators.tsv")));
        Assert.Equal("noxara.team.1|grant|1|", Data(Last(176)));
        Assert.Equal(new[] { 2 }, Last(176).TargetActors);

        // Bob asks to kick actor 3; Carl is removed and the host answers with result 0.
        w.Run("event Bob 176 \"noxara.team.1\" \"kick\" 3 \"\"");
        Assert.Null(w.FindPlayer("Carl"));
        Assert.Equal("noxara.team.1|result|0|Host processed the request.", Data(Last(176)));
    }

    [Fact]
    public void HostRefusesModeratorRequestsAsTheCodeSays()
    {
        using var w = Host("join Dave 76561198000000006 mod", "click Bob", "click [ OFF ]  Kick");
        // The count of sent 176 events is taken so refusals that send nothing can be told apart
        // from those that answer.
        int sent = PhotonNetwork.HostSentEvents.Count(e => e.Code == 176);
        // Dave holds no rights and Bob holds no ban right, so neither request gets any reply.
        w.Run("event Dave 176 \"noxara.team.1\" \"kick\" 3 \"\"");
        w.Run("event Bob 176 \"noxara.team.1\" \"ban\" 3 \"\"");
        Assert.Equal(sent, PhotonNetwork.HostSentEvents.Count(e => e.Code == 176));
        // A kick aimed at actor 1, the host, is answered with the refusal text.
        w.Run("event Bob 176 \"noxara.team.1\" \"kick\" 1 \"\"");
        Assert.EndsWith("Only the host can remove moderators.", Data(Last(176)));
        // A kick right after the last request is answered with the retry text and Carl stays in
        // the lobby.
        w.Run("event Bob 176 \"noxara.team.1\" \"kick\" 3 \"\"");
        Assert.EndsWith("Please retry in a moment.", Data(Last(176)));
        Assert.NotNull(w.FindPlayer("Carl"));
    }

    [Fact]
    public void GuestModeratorPanelSendsRequests()
    {
        using var w = World.Start("guest");
        w.Run("join Bob " + BobSteamId + " mod");
        w.Run("key F8");
        // The host's grant arrives as event 176 from actor 1; the panel then shows the Moderator
        // view with a NOTES tab and no RUN tab.
        w.Run("event 1 176 \"noxara.team.1\" \"grant\" 5 \"\"");
        string screen = w.Run("screen");
        Assert.Contains("Moderator", screen);
        Assert.Contains("NOTES]", screen);
        Assert.DoesNotContain("RUN]", screen);

        w.Run("click Players");
        w.Run("click Bob");
        w.Run("click Kick player");
        w.Run("click Confirm");
        // The kick request goes to actor 1 alone with the target's actor number 3.
        Assert.Equal("noxara.team.1|kick|3|", Data(Last(176)));
        Assert.Equal(new[] { 1 }, Last(176).TargetActors);
        w.Run("event 1 176 \"noxara.team.1\" \"result\" 0 \"Host processed the request.\"");
        Assert.Contains("Host processed the request.", w.Run("screen"));

        w.Run("click Notes");
        // Opening Notes asks the host for actor 3's note, and the note-data reply fills the field
        // before a new note is saved.
        Assert.Equal("noxara.team.1|read-note|3|", Data(Last(176)));
        w.Run("event 1 176 \"noxara.team.1\" \"note-data\" 3 \"Good hauler\"");
        w.Run("type moderator-note-3 \"Late again\"");
        w.Run("click Save note");
        Assert.Equal("noxara.team.1|note|3|Late again", Data(Last(176)));
    }
}
