/*
 * Builds the inventory slot row for the configured slot count. For each index it reuses an
 * existing spot, finds one by name, or clones spot 0. The spots are spaced evenly around a centre,
 * and the final layout is handed to the game's LayoutSetup. Spacing and the non-live centre are
 * measured from the x positions of the vanilla spots. A live rebuild also destroys spots beyond
 * the new count, trims the inventory's spot list, and registers each spot with Inventory at its
 * index. Errors are logged instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExtraInventorySlots.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExtraInventorySlots.Slots;

/// <summary>
/// Build a properly laid-out row.
/// </summary>
internal static class SlotLayoutBuilder
{
    /// <summary>
    /// Used when fewer than two vanilla spots are found or the first two lie within one unit of
    /// each other.
    /// </summary>
    private const float FallbackSpacing = 40f;

    /// <summary>
    /// These private members are looked up by reflection and may be null. Every use below guards
    /// them with ?. or a null check.
    /// </summary>
    private static readonly FieldInfo? AllChildrenField = AccessTools.Field(typeof(SemiUI), "allChildren");
    private static readonly FieldInfo? CurrentStateField = AccessTools.Field(typeof(InventorySpot), "currentState");
    private static readonly FieldInfo? CurrentItemBackingField = AccessTools.Field(typeof(InventorySpot), "<CurrentItem>k__BackingField");
    private static readonly FieldInfo? StateStartField = AccessTools.Field(typeof(InventorySpot), "stateStart");
    private static readonly MethodInfo? LayoutSetupMethod = AccessTools.Method(typeof(InventoryUI), "LayoutSetup");

    /// <summary>
    /// live marks a rebuild after the slot count changed at runtime. Only that path shrinks the
    /// row, reuses the game's centre and registers spots with Inventory.
    /// </summary>
    internal static void Rebuild(InventoryUI inventoryUi, bool live = false)
    {
        if (inventoryUi == null)
        {
            return;
        }

        int slotCount = SlotSettings.EffectiveSlotCount;
        // A non-live call at or below the vanilla count leaves the game's row untouched. A live
        // rebuild always proceeds so it can remove spots.
        if (!live && slotCount <= SlotSettings.VanillaSlotCount)
        {
            return;
        }

        try
        {
            Transform root = inventoryUi.transform;
            // Includes inactive spots, and sorts by index and then by name so duplicates at one
            // index resolve in a stable order.
            List<InventorySpot> existingSpots = root.GetComponentsInChildren<InventorySpot>(true)
                .OrderBy(spot => spot.inventorySpotIndex)
                .ThenBy(spot => spot.name)
                .ToList();

            // Spot 0 is preferred as the copy source. Any spot is used when index 0 is missing.
            InventorySpot? template = existingSpots.FirstOrDefault(spot => spot.inventorySpotIndex == 0)
                ?? existingSpots.FirstOrDefault();

            if (template == null)
            {
                Plugin.Log.LogWarning("Could not find an InventorySpot to copy in InventoryUI.");
                return;
            }

            // Math.Max keeps a negative template index from producing a negative label index.
            SlotLabelPainter.TemplateLabel = SlotSettings.SlotLabel(Math.Max(0, template.inventorySpotIndex));
            SlotHierarchyReport.ReportOnce(template);

            List<GameObject>? allChildren = AllChildrenField?.GetValue(inventoryUi) as List<GameObject>;
            float spacing = MeasureSpacing(existingSpots);
            // A live rebuild uses the game's stored centre. Otherwise the centre is measured from
            // the vanilla spots, falling back to the template's x position.
            float centerX = live ? inventoryUi.slotCenterX : MeasureCenterX(existingSpots, template.transform.localPosition.x);
            // Example: 5 slots, spacing 40 and centre 0 give startX = 0 - 40 * 4 * 0.5 = -80, so
            // the spots sit at -80, -40, 0, 40 and 80.
            float startX = centerX - spacing * (slotCount - 1) * 0.5f;
            float y = template.transform.localPosition.y;
            float z = template.transform.localPosition.z;

            if (live)
            {
                // Detach anything beyond the new count before destroying it.
                foreach (InventorySpot spare in existingSpots.Where(spot => spot.inventorySpotIndex >= slotCount).ToList())
                {
                    allChildren?.Remove(spare.gameObject);
                    spare.gameObject.SetActive(false);
                    spare.transform.SetParent(null, false);
                    UnityEngine.Object.Destroy(spare.gameObject);
                }

                List<InventorySpot>? allSpots = Inventory.instance?.GetAllSpots();
                if (allSpots != null && allSpots.Count > slotCount)
                {
                    // Example: a list of 8 with a new count of 5 removes 3 entries starting at
                    // index 5.
                    allSpots.RemoveRange(slotCount, allSpots.Count - slotCount);
                }
            }

            for (int index = 0; index < slotCount; index++)
            {
                InventorySpot? spot = GetOrCreateSpot(root, template, existingSpots, index);
                if (spot == null)
                {
                    continue;
                }

                // A spot the UI already tracks is only moved during a live rebuild. New or
                // untracked spots get their index, name, battery display and label set as well.
                if (live && inventoryUi.inventorySpots.Contains(spot))
                {
                    spot.transform.localPosition = new Vector3(startX + spacing * index, y, z);
                }
                else
                {
                    ConfigureSpot(spot, index, startX + spacing * index, y, z);
                }

                // Spots are not registered with the inventory in menu or lobby levels.
                if (live && Inventory.instance && !SemiFunc.MenuLevel() && !SemiFunc.RunIsLobbyMenu())
                {
                    Inventory.instance.InventorySpotAddAtIndex(spot, index);
                }

                GameObject spotObject = spot.gameObject;
                // Each spot object is added to SemiUI's children only once across repeated
                // rebuilds.
                if (allChildren != null && !allChildren.Contains(spotObject))
                {
                    allChildren.Add(spotObject);
                }
            }

            // The game sizes its own fixed array at startup; grow it when the option was raised after that.
            InventorySlotList.EnsureSlots(Inventory.instance, slotCount);

            // Runs after all spots exist, so the game's LayoutSetup sees the full row.
            HandLayoutToGame(inventoryUi);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Failed to build the inventory row: {ex}");
        }
    }

    /// <summary>
    /// Hand centring and layout back to the game.
    /// </summary>
    private static void HandLayoutToGame(InventoryUI inventoryUi)
    {
        // Without the method the row keeps the positions computed above.
        if (LayoutSetupMethod == null)
        {
            return;
        }

        try
        {
            // LayoutSetup runs from a zero centre, and the next live rebuild centres on whatever
            // value it leaves here.
            inventoryUi.slotCenterX = 0f;
            LayoutSetupMethod.Invoke(inventoryUi, Array.Empty<object>());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("InventoryUI.LayoutSetup could not be run, so the game will lay out only its own slots. " +
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Lookup order is an existing spot with this index, then a direct child named for it (index 4
    /// is "Inventory Spot 5"), then a fresh clone. Anything found or made is added to
    /// existingSpots, so later lookups in the same rebuild see it.
    /// </summary>
    private static InventorySpot? GetOrCreateSpot(Transform root, InventorySpot template, List<InventorySpot> existingSpots, int index)
    {
        InventorySpot? existing = existingSpots.FirstOrDefault(spot => spot.inventorySpotIndex == index);
        if (existing != null)
        {
            return existing;
        }

        Transform? clonedSpot = root.Find($"Inventory Spot {index + 1}");
        if (clonedSpot != null && clonedSpot.TryGetComponent(out InventorySpot found))
        {
            // Found under this row, but not in its list.
            if (!existingSpots.Contains(found))
            {
                existingSpots.Add(found);
            }

            return found;
        }

        // The clone is placed under the template's parent and gets the same name pattern that the
        // name lookup above searches for.
        Transform newSpot = UnityEngine.Object.Instantiate(template.transform, template.transform.parent);
        newSpot.name = $"Inventory Spot {index + 1}";

        InventorySpot spot = newSpot.GetComponent<InventorySpot>();
        // The template's battery display is taken from inactive children too, so the clone's
        // display can be prepared from it.
        BatteryVisualLogic? templateBattery = template.GetComponentsInChildren<BatteryVisualLogic>(true).FirstOrDefault();
        SlotBatteryBinder.PrepareFreshClone(spot, templateBattery);
        ClearCopiedRuntimeState(spot);
        existingSpots.Add(spot);
        return spot;
    }

    /// <summary>
    /// Reset the copied slot's transient state. Without this the clone would instantly equip
    /// whatever spot 1 happened to be holding at the moment it was copied.
    /// </summary>
    private static void ClearCopiedRuntimeState(InventorySpot spot)
    {
        if (spot == null)
        {
            return;
        }

        CurrentItemBackingField?.SetValue(spot, null);
        if (CurrentStateField != null)
        {
            // The state field's enum type is not known at compile time, so its zero value is built
            // from the field's own type.
            CurrentStateField.SetValue(spot, Enum.ToObject(CurrentStateField.FieldType, 0));
        }
        StateStartField?.SetValue(spot, true);
    }

    private static void ConfigureSpot(InventorySpot spot, int index, float x, float y, float z)
    {
        // Sets the index before Bind and Apply, so both see the spot's final index.
        spot.inventorySpotIndex = index;
        spot.name = $"Inventory Spot {index + 1}";
        spot.transform.localPosition = new Vector3(x, y, z);
        spot.gameObject.SetActive(true);

        SlotBatteryBinder.Bind(spot);
        SlotLabelPainter.Apply(spot, index);
    }

    private static float MeasureSpacing(List<InventorySpot> spots)
    {
        List<float> xs = VanillaSlotPositions(spots);
        // Uses the gap between the first two vanilla spots. A gap of one unit or less falls back
        // to the fixed spacing.
        if (xs.Count >= 2)
        {
            float delta = Mathf.Abs(xs[1] - xs[0]);
            if (delta > 1f)
            {
                return delta;
            }
        }

        return FallbackSpacing;
    }

    private static float MeasureCenterX(List<InventorySpot> spots, float fallback)
    {
        List<float> xs = VanillaSlotPositions(spots);
        // Example: vanilla spots at -40, 0 and 40 give a centre of (-40 + 40) * 0.5 = 0. With
        // fewer than three vanilla spots the fallback is used.
        return xs.Count >= 3 ? (xs[0] + xs[2]) * 0.5f : fallback;
    }

    private static List<float> VanillaSlotPositions(List<InventorySpot> spots)
    {
        // Only indices 0 up to the vanilla count are kept, so added spots never skew the
        // measurements.
        return spots.Where(spot => spot.inventorySpotIndex >= 0 && spot.inventorySpotIndex < SlotSettings.VanillaSlotCount)
            .OrderBy(spot => spot.inventorySpotIndex)
            .Select(spot => spot.transform.localPosition.x)
            .ToList();
    }
}
