/*
 * Tests for the inventory slot features, driven through World's text commands and checked against
 * the "state" dump, the on-screen text and the saved config file. Settings opens the menu with F8,
 * goes to the Settings page, toggles each named option and closes the menu again. Line reads the
 * first matching line of a fresh state dump, and Cfg reads the config file as it is on disk at
 * that moment. The four tests cover changing the slot count, the slot and numpad keys, the host's
 * slot limit for a guest and carrying items across levels, and where a held item is stowed.
 */
using System.IO;
using System.Linq;
using Example;
using TMPro;
using UnityEngine;
using Xunit;

public class InventorySlotsTests
{
    /// <summary>
    /// Each line is trimmed before matching, so indented player lines such as "Guest #2" still
    /// match. First throws when no line matches, and that fails the test.
    /// </summary>
    static string Line(World w, string start) => w.Run("state").Split('\n').First(l => l.Trim().StartsWith(start)).Trim();

    static void Settings(World w, params string[] clicks)
    {
        w.Run("key F8");
        w.Run("click Settings");
        // The click result must start with "clicked". A disabled or missing option label fails
        // here instead of silently leaving the option unchanged.
        foreach (string c in clicks) Assert.StartsWith("clicked", w.Run("click " + c));
        w.Run("key F8");
    }

    static string Cfg(World w) => File.ReadAllText(Path.Combine(w.Folder, "config", "bravinex.repo.noxaraadminmenu.cfg"));

    [Fact]
    public void SlotCountRebuildsTheRowAndShrinkingOverAnItemIsRefused()
    {
        using var world = World.Start();
        world.Run("key F8");
        world.Run("click Settings");
        world.Run("type inventory-slots 10");
        Assert.StartsWith("clicked", world.Run("click Inventory slots > Apply"));
        // The spots are sorted by inventorySpotIndex so the labels can be compared in slot order.
        // With 10 slots the tenth label is "0", which follows the number row 1–9 then 0.
        string[] labels = Object.FindObjectsByType<InventorySpot>(FindObjectsSortMode.None).OrderBy(s => s.inventorySpotIndex)
            .Select(s => s.GetComponentInChildren<TMP_Text>(true).text).ToArray();
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0" }, labels);
        Assert.Contains("Local slots ready: 10.", world.Run("screen"));
        Assert.Contains("Inventory Slot Count = 10", Cfg(world));

        // Shrinking from 10 to 5 is accepted because every slot above 5 is empty.
        world.Run("type inventory-slots 5");
        world.Run("click Inventory slots > Apply");
        Assert.Equal("Inventory: 1 empty · 2 empty · 3 empty · 4 empty · 5 empty", Line(world, "Inventory:"));
        world.Run("key F8");
        world.Run("grab me Gun");
        // Alpha5 stows the held gun in slot 5. The shrink to 4 below is then refused, and the
        // config keeps 5 because the refused change is not saved.
        world.Run("key Alpha5");
        world.Run("key F8");
        world.Run("type inventory-slots 4");
        world.Run("click Inventory slots > Apply");
        Assert.Contains("Empty the higher numbered slots first. Your inventory has not changed.", world.Run("screen"));
        Assert.EndsWith("5 Item Gun Handgun", Line(world, "Inventory:"));
        Assert.Contains("Inventory Slot Count = 5", Cfg(world));
    }

    [Fact]
    public void SlotKeysPutTakeAndSwapWithAFullSlot()
    {
        using var world = World.Start();
        world.Run("grab me Gun");
        // The first press stores the held gun in slot 4, and the second press on the same key
        // takes it back out.
        world.Run("key Alpha4");
        Assert.Contains("4 Item Gun Handgun", Line(world, "Inventory:"));
        world.Run("key Alpha4");
        Assert.Contains("4 empty", Line(world, "Inventory:"));

        // Numpad reaches the extra slots; a full slot swaps with the held item.
        world.Run("grab me Gun");
        // Keypad5 reaches slot 5 because the numpad option is on at start. The second Keypad5
        // press, made while holding the health pack, swaps it into slot 5 for the gun.
        world.Run("key Keypad5");
        world.Run("grab me Health");
        world.Run("key Keypad5");
        Assert.Equal("Inventory: 1 empty · 2 empty · 3 empty · 4 empty · 5 Item Health Pack Small", Line(world, "Inventory:"));

        // Swap off: the full slot refuses the held item; numpad off: the keypad does nothing.
        Settings(world, "Swap with an item in a full slot", "Numpad keys for extra slots");
        Assert.Contains("Swap With Item In Full Slot = false", Cfg(world));
        world.Run("grab me Gun");
        // With numpad keys off, Keypad4 leaves slot 4 empty.
        world.Run("key Keypad4");
        Assert.Contains("4 empty", Line(world, "Inventory:"));
        // Slot 5 still holds the health pack. With swap off, Alpha5 refuses the held gun.
        world.Run("key Alpha5");
        Assert.DoesNotContain("5 Item Gun", Line(world, "Inventory:"));
    }

    [Fact]
    public void HostLimitRefusesAGuestsHigherSlotAndItemsComeBackAfterALevel()
    {
        using var world = World.Start();
        world.Run("join Guest 76561198000000002 mod");
        // The slot argument is zero-based. Here 5 would be a sixth slot, which is above the host's
        // five slots, so the guest line gains no "slots" entry. Index 4 is accepted and shows up
        // as slot 5.
        world.Run("rpc Guest Gun RPC_RequestEquip 5 @Guest");
        Assert.DoesNotContain("slots", Line(world, "Guest #2"));
        world.Run("rpc Guest Gun RPC_RequestEquip 4 @Guest");
        Assert.EndsWith("slots 5 Item Gun Handgun", Line(world, "Guest #2"));
        world.Run("grab me Health");
        world.Run("key Alpha4");

        // After two level changes, both the guest's slot 5 and the host's slot 4 still hold their
        // items.
        world.Run("level next");
        world.Run("level next");
        Assert.EndsWith("slots 5 Item Gun Handgun", Line(world, "Guest #2"));
        Assert.EndsWith("slots 4 Item Health Pack Small", Line(world, "Host #1"));

        // The option is switched on by editing the file directly. The restart then reloads it, and
        // the next two level changes clear both players' slots.
        File.WriteAllText(Path.Combine(world.Folder, "config", "bravinex.repo.noxaraadminmenu.cfg"),
            Cfg(world).Replace("Empty Inventories Between Levels = false", "Empty Inventories Between Levels = true"));
        world.Run("restart");
        world.Run("level next");
        world.Run("level next");
        Assert.DoesNotContain("slots", Line(world, "Guest #2"));
        Assert.DoesNotContain("slots", Line(world, "Host #1"));
    }

    [Fact]
    public void SwitchingSlotsStowsTheHeldItemInItsPreviousSlot()
    {
        using var world = World.Start();
        // One toggle turns swap off, so pressing a full slot's key no longer swaps the held item
        // into it.
        Settings(world, "Swap with an item in a full slot");
        world.Run("grab me Gun");
        // The gun is put in slot 2 and then taken out again, so slot 2 becomes its previous slot.
        world.Run("key Alpha2");
        world.Run("key Alpha2");
        world.Run("grab me Health");
        world.Run("key Alpha4");
        // Taking the health pack out while holding the gun stows the gun in its previous slot 2.
        world.Run("grab me Gun");
        world.Run("key Alpha4");
        Assert.Equal("Inventory: 1 empty · 2 Item Gun Handgun · 3 empty · 4 empty · 5 empty", Line(world, "Inventory:"));

        // Without the preference the lowest free slot takes it.
        Settings(world, "Prefer the item's previous slot");
        world.Run("grab me Health");
        world.Run("key Alpha2");
        Assert.Equal("Inventory: 1 Item Health Pack Small · 2 empty · 3 empty · 4 empty · 5 empty", Line(world, "Inventory:"));
    }
}
