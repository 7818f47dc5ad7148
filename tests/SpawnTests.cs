/*
 * Checks the Spawns page: filtering the catalog, where and how items, cash, cosmetic boxes and
 * monster groups appear, and when a spawn is refused. Open starts a world, runs an optional setUp
 * before the menu opens, so seeded items, counters and volumes are there when Load catalog builds
 * the list, and then opens the Spawns page. All lists every scene component of a type, and Near
 * matches a position within 0.1 units, as a squared distance below 0.01. Results are read from the
 * screen text and from the spawned objects.
 */
using System.Linq;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Obj = UnityEngine.Object;

public class SpawnTests
{
    static World Open(string role = "host", System.Action setUp = null)
    {
        var w = World.Start(role);
        setUp?.Invoke();
        w.Run("key F8");
        w.Run("click Spawns");
        w.Run("click Load catalog");
        return w;
    }

    static T[] All<T>() where T : Component => Obj.FindObjectsByType<T>(FindObjectsSortMode.None);

    static bool Near(Component c, float x, float y, float z) => (c.transform.position - new Vector3(x, y, z)).sqrMagnitude < 0.01f;

    [Fact]
    public void CatalogFiltersByGroupSizeSearchAndPage()
    {
        // Fifteen crates are added under padded names, so "Crate 02" orders before "Crate 10" both
        // as text and as numbers.
        using var w = Open(setUp: () =>
        {
            var items = StatsManager.instance.itemDictionary;
            for (int i = 1; i <= 15; i++)
            {
                var item = ScriptableObject.CreateInstance<Item>();
                item.name = item.itemName = $"Crate {i:00}";
                item.prefab = new PrefabRef("Items/Crate " + i);
                items[item.itemName] = item;
            }
            // The same item and the same monster from a second source are listed once.
            items["Gun copy"] = items["Item Gun Handgun"];
            EnemyDirector.instance.enemiesDifficulty3.Add(EnemyDirector.instance.enemiesDifficulty1[0]);
        });
        string s = w.Run("screen");
        // Crate 15 fills page 1 while the handgun falls to page 2, and page 2 offers Previous but
        // no Next.
        Assert.Contains("20 results · Page 1/2", s);
        Assert.Contains("[Crate 15]", s);
        Assert.DoesNotContain("Item Gun Handgun", s);
        w.Run("click Next");
        s = w.Run("screen");
        Assert.Contains("20 results · Page 2/2", s);
        Assert.Contains("[Item Gun Handgun]\n[Item Health Pack Small]", s);
        Assert.Contains("[Previous]", s);
        Assert.DoesNotContain("[Next]", s);
        w.Run("type spawn-search health");
        Assert.Contains("1 results · Page 1/1\n[Item Health Pack Small]", w.Run("screen"));
        // Typing with no value clears the search before the group filters are tried.
        w.Run("type spawn-search");
        w.Run("click Valuables");
        Assert.Contains("3 results · Page 1/1\n[Valuable Diamond · Tiny]\n[Valuable Manor Clown · Medium]\n[Valuable Vase Small · Small]", w.Run("screen"));
        w.Run("click Small");
        Assert.Contains("1 results · Page 1/1\n[Valuable Vase Small · Small]", w.Run("screen"));
        w.Run("click Cash Objects");
        Assert.Contains("3 results · Page 1/1\n[Surplus cash Big · Big]\n[Surplus cash Medium · Medium]\n[Surplus cash Small · Small]", w.Run("screen"));
        w.Run("click Cosmetic Boxes");
        s = w.Run("screen");
        Assert.Contains("2 results", s);
        Assert.Contains("Cosmetic Box · common  On map 0", s);
        Assert.Contains("Cosmetic Box · rare  On map 0", s);
        w.Run("click Monsters");
        // Previews are built one a frame; the rows stay drawn meanwhile (the Gnome's director is not listed).
        w.Frames(30);
        // The Monsters group lists the Duck and the Gnome once each, even though the Duck was
        // added to a second difficulty list.
        Assert.Contains("2 results · Page 1/1\n[Duck]\n[Gnome]\nReady.", w.Run("screen"));
        w.Run("click Upgrade Packs");
        Assert.Contains("1 results · Page 1/1\n[Item Upgrade Player Health]", w.Run("screen"));
    }

    [Fact]
    public void HostSpawnsItemsAndCashAsRoomObjectsAhead()
    {
        using var w = Open();
        Assert.Equal("clicked 'Item Gun Handgun'", w.Run("click Item Gun Handgun"));
        Assert.Contains("Item Gun Handgun spawned.", w.Run("screen"));
        // The host stands at (-3, 0, -12), so the gun appears 1.5 units ahead and 0.65 up at (-3,
        // 0.65, -10.5), and its view ID above 0 shows it is networked.
        var gun = All<ItemAttributes>().Single(i => Near(i, -3f, 0.65f, -10.5f));
        Assert.True(gun.photonView.ViewID > 0);
        w.Run("click Cash Objects");
        w.Run("type spawn-money 1000000");
        // 1,000,000 disables Apply while 999,999 is accepted.
        Assert.Equal("'Apply' is disabled", w.Run("click Apply"));
        w.Run("type spawn-money 999999");
        w.Run("click Apply");
        w.Run("move me 5 0 -12");
        w.Run("click Surplus cash Small");
        Assert.Contains("Surplus cash Small spawned.", w.Run("screen"));
        // From (5, 0, -12) the cash appears at (5, 0.65, -10.5) and carries the typed 999,999 as
        // its override.
        var cash = All<ValuableObject>().Single(v => Near(v, 5f, 0.65f, -10.5f));
        Assert.Equal("Surplus Valuable - Small", World.Name(cash.gameObject));
        Assert.Equal(999999, cash.dollarValueOverride);
    }

    [Fact]
    public void SoloSpawnsALocalCopyOnlyOnFloorWhileAlive()
    {
        using var w = Open("solo");
        w.Run("click Valuables");
        w.Run("click Valuable Diamond");
        Assert.Contains("Valuable Diamond spawned.", w.Run("screen"));
        var diamond = All<ValuableObject>().Single(v => Near(v, -3f, 0.65f, -10.5f));
        // In solo the copy is local, with view ID 0.
        Assert.Equal(0, diamond.photonView.ViewID);
        int count = All<ValuableObject>().Length;
        w.Run("move me 30 0 0");
        w.Run("click Valuable Diamond");
        Assert.Contains("No floor at the spawn point. Move to a clear area.", w.Run("screen"));
        w.Run("move me 0 0 -12");
        w.Run("kill me");
        w.Run("click Valuable Diamond");
        Assert.Contains("The host must be alive to spawn objects.", w.Run("screen"));
        // Neither refusal, no floor at (30, 0, 0) nor a dead host, adds an object.
        Assert.Equal(count, All<ValuableObject>().Length);
    }

    [Fact]
    public void CosmeticBoxesFollowCapacityAndSpawnSideBySide()
    {
        // Ten levels done allow three boxes; two more small loot volumes give the common box room.
        using var w = Open(setUp: () =>
        {
            RunManager.instance.levelsCompleted = 10;
            for (int i = 0; i < 2; i++)
                new GameObject("Extra Volume").AddComponent<ValuableVolume>().VolumeType = ValuableVolume.Type.Small;
        });
        w.Run("click Cosmetic Boxes");
        string s = w.Run("screen");
        // Ten levels give a limit of 3; with none on the map or extracted, room is 3, and the rare
        // box can add only 0 of 1.
        Assert.Contains("Level limit 3 · On map 0 · Extracted 0 · Room for 3", s);
        Assert.Contains("Cosmetic Box · rare  On map 0 · Add 0/1", s);
        for (int i = 0; i < 3; i++) w.Run("click common > +");
        // Three + clicks reach 3/3, so a fourth is disabled.
        Assert.Equal("'common > +' is disabled", w.Run("click common > +"));
        Assert.Contains("Cosmetic Box · common  On map 0 · Add 3/3", w.Run("screen"));
        w.Run("click common > Spawn");
        s = w.Run("screen");
        // Spawning three uses all the room, and the rare box's limit falls to 0/0.
        Assert.Contains("Level limit 3 · On map 3 · Extracted 0 · Room for 0", s);
        Assert.Contains("Cosmetic Box · rare  On map 0 · Add 0/0", s);
        var xs = All<CosmeticWorldObject>().Select(b => b.transform.position.x).OrderBy(x => x).ToArray();
        // Boxes are spread 0.95 apart around the host's x of -3, giving -3.95, -3 and -2.05 after
        // rounding to two places.
        Assert.Equal(new[] { -3.95f, -3f, -2.05f }, xs.Select(x => Mathf.Round(x * 100f) / 100f));
        // A box taken out of the map frees room; one arriving before the queued spawn runs takes it again.
        Obj.Destroy(All<CosmeticWorldObject>()[0].gameObject);
        // 40 frames let the page see that a box has gone before the rare + is clicked.
        w.Frames(40);
        w.Run("click rare > +");
        PhotonNetwork.InstantiateRoomObject("Cosmetics/Cosmetic Box Common", new Vector3(6f, 0.3f, 0f), Quaternion.identity);
        w.Run("click rare > Spawn");
        Assert.Contains("No box capacity remains for this rarity.", w.Run("screen"));
        // The refused spawn leaves the two remaining boxes plus the newly arrived one.
        Assert.Equal(3, All<CosmeticWorldObject>().Length);
    }

    [Fact]
    public void MonsterGroupSpawnsAtReachablePointsNearTheHost()
    {
        using var w = Open();
        w.Run("click Monsters");
        w.Run("type monster-quantity 2");
        w.Run("click Apply");
        w.Run("click Duck");
        Assert.Contains("Spawning 2 × Duck…", w.Run("screen"));
        w.Run("click Gnome");
        // A second group is refused while the first is still spawning.
        Assert.Contains("The previous monster group is still spawning.", w.Run("screen"));
        w.Frames(60);
        Assert.Contains("Duck: 2/2 active.", w.Run("screen"));
        // The balcony point (-6, 3, -6) lies nearer than the second one but no path leads up there.
        string state = w.Run("state");
        Assert.Contains("spawned at (0.0, 0.0, -8.0)", state);
        Assert.Contains("spawned at (-8.0, 0.0, -2.0)", state);
        Assert.DoesNotContain("spawned at (-6.0, 3.0, -6.0)", state);
        w.Run("click Gnome");
        w.Frames(60);
        Assert.Contains("Gnome: 2/2 active.", w.Run("screen"));
        // The two Gnomes share one director, and both are spawned Gnome parents.
        Assert.Single(All<EnemyGnomeDirector>());
        Assert.Equal(2, All<EnemyParent>().Count(e => e.Spawned && e.enemyName == "Gnome"));
        w.Run("move me 30 0 0");
        w.Run("click Duck");
        // Far from walkable floor at (30, 0, 0), the group is refused.
        Assert.Contains("Move onto walkable floor to spawn a monster group.", w.Run("screen"));
    }
}
