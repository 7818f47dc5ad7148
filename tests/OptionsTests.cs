/*
 * Drives a scripted game world through text commands to check the host's gameplay rules on the
 * Options page, reading results from the "state" and "screen" text or from scene objects. Each
 * test builds its world through Options, which runs its setup lines first and only then opens the
 * menu with F8 and the Options page, so players and plugins are in place when the page is drawn.
 * Run feeds commands in order and joins their replies with newlines. Every world is disposed at
 * the end of its test through using.
 */
using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class OptionsTests
{
    /// <summary>
    /// The trailing mod word matters: in ButtonConfirmsForModdedGuestsAndRuleOffRemovesTheClown the
    /// guest who joins without it cannot confirm an extraction with the button, while Alice can.
    /// </summary>
    const string JoinAlice = "join Alice 76561198000000003 mod";

    /// <summary>
    /// Commands run in order and their replies are joined with "\n", so the reply of the nth
    /// command sits at Split('\n')[n], as HaulerCartAndStickyGuns reads it.
    /// </summary>
    static string Run(World w, params string[] lines) => string.Join("\n", lines.Select(w.Run));

    /// <summary>
    /// Setup lines run before F8 and the Options click, so the page opens last, after every join or
    /// plugin has been added.
    /// </summary>
    static World Options(params string[] lines)
    {
        var w = World.Start();
        Run(w, lines);
        Run(w, "key F8", "click Options");
        return w;
    }

    [Fact]
    public void SharedUpgradesAndHealthPacksReachTheTeam()
    {
        using var w = Options(JoinAlice);
        // With Shared Upgrades on, one upgrade used by the host gives Health 1 to both the host at
        // (-3, 0, -12) and Alice at (3, 0, -12).
        Run(w, "click Shared Upgrades", "grab Host Upgrade", "use Host");
        string state = w.Run("state");
        Assert.Contains("(-3.0, 0.0, -12.0) · upgrades Health 1", state);
        Assert.Contains("(3.0, 0.0, -12.0) · upgrades Health 1", state);
        // Bob joins only after mid-run joins are allowed, and after 120 frames he shows the same
        // Health 1, so the shared level also reaches a player who was not there when it was used.
        Run(w, "click Lobby", "click Allow mid-run joins", "join Bob 76561198000000005 mod", "frames 120", "click Options");
        Assert.EndsWith("upgrades Health 1", w.Run("state").Split('\n').Single(l => l.Contains("Bob #3: alive")).Trim());

        // Sets the shared heal to 40 and hurts two players first, so the heal can be seen on more
        // than one of them.
        Run(w, "click Shared Health Packs", "type heal-percent 40", "click heal-percent > Apply", "hurt Host 50", "hurt Alice 30", "grab Host Health Pack", "use Host");
        Assert.Contains("Health pack shared with 3 players.", w.Run("screen"));
        state = w.Run("state");
        Assert.Contains("Host #1 (you): alive · health 60/100", state);
        Assert.Contains("Alice #2: alive · health 80/100", state);
        Assert.Contains("Bob #3: alive · health 110/120", state);
        // Every health pack found in the scene must be marked used once the shared pack has gone
        // off.
        Assert.All(Object.FindObjectsByType<ItemHealthPack>(FindObjectsSortMode.None), p => Assert.True(p.used));
    }

    [Fact]
    public void ExtractionWaitsForTheClownsNose()
    {
        using var w = Options(JoinAlice);
        // With confirmation required, opening the extraction spawns a clown and the button stays
        // lit with the quota message while the haul is $0 of $2,000.
        Run(w, "click Require extraction confirmation", "click Run", "click Open next extraction", "frames 20");
        Assert.Contains("Extraction clown ready. Grab its nose to confirm.", w.Run("screen"));
        Assert.Contains("West #12: Active, current, haul $0/2,000, button lit 'Extraction quota not met'", w.Run("state"));
        // Grabbing the clown before the quota is met only shows the refusal and does not complete
        // the extraction.
        Run(w, "move Host -11 0 6", "grab Host Clown");
        Assert.Contains("Extraction quota has not been met.", w.Run("screen"));
        // Hauling $2,500 exceeds the $2,000 quota; after 200 frames the button offers confirmation
        // and event 175 has gone to actor 2, Alice, the modded guest.
        Run(w, "haul 2500", "frames 200", "drop Host");
        string state = w.Run("state");
        Assert.Contains("clowns 1", state);
        Assert.Contains("West #12: Active, current, haul $2,500/2,000, button lit 'Confirm extraction'", state);
        Assert.Contains("Last event sent: event 175 -> [2] [bravinex.repo.noxaraadminmenu, 12, 3]", state);
        Run(w, "grab Host Clown", "click History");
        Assert.Contains("West #12: Complete", w.Run("state"));
        Assert.Contains("Host confirmed the extraction with the clown.", w.Run("screen"));
        // Any other clown's trap still goes off when touched.
        Run(w, "click Spawns", "click Load catalog", "click Valuables", "click Valuable Manor Clown", "grab Host Clown", "frames 100");
        Assert.Contains("clowns 1", w.Run("state"));
        Run(w, "frames 100");
        Assert.Contains("clowns 0", w.Run("state"));
    }

    [Fact]
    public void ButtonConfirmsForModdedGuestsAndRuleOffRemovesTheClown()
    {
        using var w = Options(JoinAlice, "join Bob 76561198000000005");
        // Bob joined without the mod word, so his button press after a $2,500 haul leaves the
        // extraction Active.
        Run(w, "click Require extraction confirmation", "click Run", "click Open next extraction", "frames 20", "haul 2500",
            "move Bob -12 0 7", "grab Bob Button");
        Assert.Contains("West #12: Active", w.Run("state"));
        Run(w, "move Alice -12 0 7", "grab Alice Button", "click History");
        Assert.Contains("West #12: Complete", w.Run("state"));
        Assert.Contains("Alice confirmed the extraction.", w.Run("screen"));

        Run(w, "click Run", "click Open next extraction", "frames 20");
        Assert.Contains("clowns 1", w.Run("state"));
        // Turning the rule off while an extraction is open removes its clown within 20 frames.
        Run(w, "click Options", "click Require extraction confirmation", "frames 20");
        Assert.Contains("clowns 0", w.Run("state"));
        // With the rule off, the haul alone completes the extraction and the run moves on to
        // Extraction 2/3.
        Run(w, "haul 2500", "frames 30");
        Assert.Contains("Extraction 2/3", w.Run("state"));
    }

    [Fact]
    public void OverlappingModsMakeRulesUnavailable()
    {
        // Two plugins are registered before the page opens; the rules they overlap become
        // unavailable, while Shared Health Packs still shows as an ordinary off toggle.
        using var w = Options("plugin com.x.shared_upgrade \"Shared Upgrade\"", "plugin y.more \"More Shop Items\"");
        string screen = w.Run("screen");
        Assert.Contains("Shared Upgrades · unavailable on this build or with an overlapping mod", screen);
        Assert.Contains("Fuller shelves on next shop entry · unavailable", screen);
        Assert.Contains("[[ OFF ]  Shared Health Packs]", screen);
    }

    [Fact]
    public void DeathHeadsReviveInTheTruckOrAnActiveExtraction()
    {
        using var w = Options(JoinAlice, "join Bob 76561198000000005 mod");
        // Alice's head lies at (0, 0.3, -16) and revives within 120 frames with 20 health; Bob's
        // at (-12, 0.3, 8) stays dead until an extraction is opened there.
        Run(w, "click Revive heads", "kill Alice", "kill Bob", "move Alice 0 0.3 -16", "move Bob -12 0.3 8", "frames 120");
        string state = w.Run("state");
        Assert.Contains("Alice #2: alive · health 20/100", state);
        Assert.Contains("Bob #3: dead", state);
        Run(w, "click Run", "click Open next extraction", "frames 120");
        Assert.Contains("Bob #3: alive · health 20/100", w.Run("state"));
    }

    [Fact]
    public void TouchingEnemyOrbsMerge()
    {
        using var w = Options();
        // The first Duck kill drops one orb; a second Duck is spawned from the catalog, given 60
        // frames, and killed, so two orbs exist.
        Run(w, "click Enemy Orb Merge", "kill Duck", "click Spawns", "click Load catalog", "click Monsters", "click Duck", "frames 60", "kill Duck");
        var orbs = Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None).Select(o => o.GetComponent<ValuableObject>()).ToArray();
        // Picks the orb with the highest view ID and moves the Enemy object 0.2 units from it on z
        // so the two touch; Invariant keeps a dot as the decimal sign whatever the culture.
        Vector3 p = orbs.OrderBy(o => o.photonView.ViewID).Last().transform.position;
        Run(w, FormattableString.Invariant($"move Enemy {p.x} {p.y} {p.z + 0.2f}"), "frames 40");
        Assert.Contains("Enemy orbs merged · $2,000.", w.Run("screen"));
        var left = Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None);
        // After merging only one orb is left and it holds the combined $2,000.
        Assert.Equal(2000f, Assert.Single(left).GetComponent<ValuableObject>().dollarValueCurrent);
    }

    [Fact]
    public void InfiniteAmmoAndUnlimitedItemEnergy()
    {
        using var w = Options();
        Run(w, "grab Host Gun", "use Host");
        // One shot without the rule takes the handgun battery from 100% to 83%.
        Assert.Contains("holds Item Gun Handgun (battery 83%)", w.Run("state"));
        Run(w, "click Infinite Ammo", "use Host", "use Host");
        Assert.Contains("holds Item Gun Handgun (battery 100%)", w.Run("state"));
        Run(w, "grab Host Revolver", "use Host");
        Assert.Contains("holds Item Revolver (battery 100%, round loaded)", w.Run("state"));
        // Infinite Ammo goes off and Unlimited item energy goes on: the revolver shot empties the
        // chamber, and the reload 60 frames later still brings the battery to 83%.
        Run(w, "click Infinite Ammo", "click Unlimited item energy", "use Host");
        Assert.Contains("holds Item Revolver (battery 100%, chamber empty)", w.Run("state"));
        Run(w, "frames 60");
        Assert.Contains("holds Item Revolver (battery 83%, round loaded)", w.Run("state"));

        // Under the same rule the drone stays at 100% after 60 frames of use and falls to 90% only
        // once the rule is off.
        Run(w, "grab Host Drone", "use Host", "frames 60");
        Assert.Contains("holds Item Drone Feather (battery 100%)", w.Run("state"));
        Run(w, "click Unlimited item energy", "frames 60");
        Assert.Contains("holds Item Drone Feather (battery 90%)", w.Run("state"));
    }

    [Fact]
    public void ShopAndTruckRules()
    {
        using var w = Options(JoinAlice);
        foreach (string rule in new[] { "Fuller shelves", "Scale upgrade", "Remove per-item truck limits", "Keep enemy orbs", "Extra truck healing", "Extra revive health", "Revive heads" })
            w.Run("click " + rule);
        // Prices are set to 50 before entering the shop, and the shop line checked below shows the
        // resulting prices.
        Run(w, "type prices 50", "click prices > Apply");
        // With the director's orb maximum at 0, Keep enemy orbs must still leave the Duck's orb in
        // the scene.
        EnemyDirector.instance.enemyValuablesMax = 0;
        Run(w, "kill Duck", "hurt Host 60", "kill Alice", "move Alice 0 0.3 -16", "frames 120");
        Assert.Single(Object.FindObjectsByType<EnemyValuable>(FindObjectsSortMode.None));
        // Host was hurt from 100 to 40, and two FinalHeal calls with Extra truck healing bring him
        // to 90.
        PlayerAvatar.instance.FinalHeal();
        PlayerAvatar.instance.FinalHeal();
        string state = w.Run("state");
        Assert.Contains("Host #1 (you): alive · health 90/100", state);
        // With Extra revive health, Alice's head revives at 44 health, where
        // DeathHeadsReviveInTheTruckOrAnActiveExtraction sees 20 without it.
        Assert.Contains("Alice #2: alive · health 44/100", state);

        Run(w, "level shop", "click Run", "type money-set 100", "click Set balance > Apply");
        // Fuller shelves give 8 shop items with a spawn target of 4.
        Assert.Equal(8, ShopManager.instance.shopItems.Count);
        Assert.Equal(4, ShopManager.instance.itemSpawnTargetAmount);
        Assert.Contains("Shop: Item Upgrade Player Health $8 · Item Upgrade Player Health $8 · Item Power Crystal $5 · Item Power Crystal $5 · Item Health Pack Small $5", w.Run("state"));
        Assert.Equal("Bought Item Gun Handgun for $10.", w.Run("buy Gun"));
        w.Run("buy Gun");
        // The balance was set to $100 and two handguns at $10 each leave $80.
        Assert.Contains("Money $80 (shop $80)", w.Run("state"));
        w.Run("level next");
        // Three handguns and the revolver.
        Assert.Equal(4, Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None).Length);
    }

    [Fact]
    public void HaulerCartAndStickyGuns()
    {
        using var w = Options();
        // Puts the vase next to the hauler; it is empty until the Hauler option is clicked, picks
        // the vase up within 70 frames, and clicking again empties it within 20.
        Run(w, "move Vase -6 0.2 -14");
        Assert.Contains("Hauler: empty", w.Run("state"));
        Run(w, "click Hauler", "frames 70");
        Assert.Contains("Hauler: Valuable Vase Small ·", w.Run("state"));
        Run(w, "click Hauler", "frames 20");
        Assert.Contains("Hauler: empty", w.Run("state"));

        var cart = Object.FindObjectOfType<PhysGrabCart>();
        Run(w, "move Diamond 6 0.3 -14", "grab Host Cart");
        Assert.Contains("cart mass 4.0 carrying Valuable Diamond", w.Run("state"));
        // Loaded cart raises the cart's mass from 4.0 to 6.0 while it carries the diamond.
        w.Run("click Loaded cart");
        Assert.Contains("cart mass 6.0 carrying Valuable Diamond", w.Run("state"));
        var diamond = GameObject.Find("Valuable Diamond(Clone)").GetComponent<PhysGrabObject>();
        // Both bodies are made non-kinematic so physics moves them; the cart is pushed at 0.5 on x
        // for five frames and the diamond must move along at between 0.3 and 0.5.
        diamond.rb.isKinematic = cart.rb.isKinematic = false;
        for (int i = 0; i < 5; i++) { cart.rb.velocity = new Vector3(0.5f, 0f, 0f); w.Frames(1); }
        Assert.InRange(diamond.rb.velocity.x, 0.3f, 0.5f);

        // Index 1 is the reply to "hit Gun"; without Sticky guns the hit is reported with no
        // mention of the gun still being held.
        Assert.Equal("Item Gun Handgun was hit.", Run(w, "grab Host Gun", "hit Gun").Split('\n')[1]);
        // Index 2 is the reply to the hit after Sticky guns is turned on, and the gun stays in
        // hand.
        Assert.Equal("Item Gun Handgun was hit and is still held.", Run(w, "grab Host Gun", "click Sticky guns", "hit Gun").Split('\n')[2]);
    }

    [Fact]
    public void SprintWhileCrawling()
    {
        using var w = Options();
        // The rule is turned on, the menu is closed with F8, and LeftAlt after 20 frames puts the
        // player into a crawl.
        Run(w, "click Sprint while crouching", "key F8", "frames 20", "key LeftAlt");
        PlayerController player = PlayerController.instance;
        Assert.True(player.Crawling);
        Run(w, "hold LeftShift", "hold W", "frames 30");
        // While crawling with the rule on, Shift and W reach full sprint speed and drain energy
        // below its start value.
        Assert.Equal(player.SprintSpeed, player.CurrentSpeed);
        Assert.True(player.EnergyCurrent < player.EnergyStart);
        // Shift and W stay held while the rule is turned off, so the speed falls back to crouch
        // speed under the same input.
        Run(w, "key F8", "click Sprint while crouching", "key F8", "frames 20");
        Assert.Equal(player.CrouchSpeed, player.CurrentSpeed);
    }
}
