/*
 * Keeps the inventory's slot list long enough for the configured slot count, logs a template
 * slot's structure once, and relabels added slots. GetSpot pads the list through EnsureSlots
 * before indexing, so any non-negative index is in range. SlotLabelPainter skips vanilla slots and
 * uses TemplateLabel to find number text copied from the template on later slots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ExtraInventorySlots.Configuration;
using TMPro;
using UnityEngine;

namespace ExtraInventorySlots.Slots;

internal static class InventorySlotList
{
    internal static void EnsureSlots(Inventory inventory, int minimumSlotCount = -1)
    {
        if (inventory == null)
            return;

        var slots = inventory.GetAllSpots();
        if (slots == null)
            return;

        // The default minimum of -1 leaves only the configured count; e.g. EffectiveSlotCount 5
        // with minimum 8 pads to 8 entries.
        var requiredCount = Math.Max(SlotSettings.EffectiveSlotCount, minimumSlotCount);
        // Padding adds null placeholders, so callers must expect null entries.
        while (slots.Count < requiredCount)
            slots.Add(null!);
    }

    internal static InventorySpot? GetSpot(int slotIndex)
    {
        if (Inventory.instance == null || slotIndex < 0)
            return null;

        EnsureSlots(Inventory.instance, slotIndex + 1);

        var slots = Inventory.instance.GetAllSpots();
        // The entry can still be null when it is a padding placeholder.
        return slots != null && slotIndex < slots.Count ? slots[slotIndex] : null!;
    }
}

internal static class SlotHierarchyReport
{
    /// <summary>
    /// Static, so the report is logged at most once per process, whatever template is passed later.
    /// </summary>
    private static bool _reported;

    internal static void ReportOnce(InventorySpot template)
    {
        if (_reported || template == null)
            return;

        _reported = true;
        var builder = new StringBuilder("Template inventory spot hierarchy:");
        // Passing true includes inactive children; the template's own transform comes first.
        var transforms = template.GetComponentsInChildren<Transform>(true);
        foreach (var transform in transforms)
        {
            builder.AppendLine()
                .Append("  ")
                .Append(DescribePath(template.transform, transform));

            AppendComponents(builder, template, transform);
        }

        Plugin.Log.LogInfo(builder.ToString());
    }

    private static void AppendComponents(
        StringBuilder builder,
        InventorySpot template,
        Transform transform)
    {
        var components = transform.GetComponents<Component>();
        foreach (var component in components)
        {
            // Transform is skipped because the path already names it.
            if (component == null || component is Transform)
                continue;

            builder.Append(" [")
                .Append(component.GetType().Name);

            if (component is TMP_Text text)
            {
                builder.Append(" \"").Append(text.text).Append('"');
                if (text == template.noItem)
                    builder.Append(", noItem");
            }
            else if (component is InputGlyphText glyph)
            {
                builder.Append(" template=\"").Append(glyph.template).Append('"');
            }

            builder.Append(']');
        }
    }

    /// <summary>
    /// Builds a slash-separated path relative to root, e.g. root Spot with child Spot/Icon/Num
    /// gives Icon/Num; root itself gives its own name.
    /// </summary>
    private static string DescribePath(Transform root, Transform transform)
    {
        if (transform == root)
            return transform.name;

        var parts = new List<string>();
        var current = transform;
        // The null check ends the walk if transform is not under root, giving the path up to the
        // top of its hierarchy.
        while (current != null && current != root)
        {
            parts.Add(current.name);
            current = current.parent;
        }

        parts.Reverse();
        return string.Join("/", parts);
    }
}

internal static class SlotLabelPainter
{
    /// <summary>
    /// Text on a later slot that trims to this value is treated as the template's number and
    /// replaced.
    /// </summary>
    internal static string TemplateLabel { get; set; } = "1";

    internal static void Apply(InventorySpot spot, int slotIndex)
    {
        if (spot == null)
            return;

        // Slots 1-3 keep the vanilla number rendering.
        if (slotIndex < SlotSettings.VanillaSlotCount)
            return;

        var label = SlotSettings.SlotLabel(slotIndex);

        if (spot.noItem != null)
            spot.noItem.text = label;

        // Glyph-driven labels get the label through SetTemplate, so the plain-text pass below
        // skips them.
        var handledLabels = new HashSet<TMP_Text>();
        var glyphLabels = spot.GetComponentsInChildren<InputGlyphText>(true);
        foreach (var glyphLabel in glyphLabels)
        {
            if (glyphLabel == null)
                continue;

            glyphLabel.SetTemplate(label);
            if (glyphLabel.label != null)
                handledLabels.Add(glyphLabel.label);
        }

        var texts = spot.GetComponentsInChildren<TMP_Text>(true);
        foreach (var text in texts)
        {
            if (text == null || text == spot.noItem || handledLabels.Contains(text))
                continue;

            var normalized = text.text?.Trim();
            if (string.IsNullOrEmpty(normalized))
                continue;

            // Also matching the label itself lets a repeated call on the same slot still find text
            // it already relabeled.
            if (string.Equals(normalized, TemplateLabel, StringComparison.Ordinal) ||
                string.Equals(normalized, label, StringComparison.Ordinal))
            {
                text.text = label;
            }
        }
    }
}
