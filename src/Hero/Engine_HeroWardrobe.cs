using System.Collections.Generic;
using System.Text;
using Peldelix.Equipment;

namespace Peldelix.Hero;

/// <summary>
/// One choice of a slot's dropdown: a garment, or none (index 0).
/// </summary>
public sealed class WardrobeOption
{
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Null for the "None" option.
    /// </summary>
    public ClothingEntry? Entry { get; init; }
}

/// <summary>
/// The hero's clothing choices per slot, from the clothing index: option 0 is "None", the rest are
/// the garments a hero of the given body can wear in that slot, in index order.
/// </summary>
public static class Engine_HeroWardrobe
{
    public const string NoneLabel = "None";

    /// <summary>
    /// The slots in picker order that hold at least one garment the body can wear.
    /// </summary>
    public static List<ClothingSlot> SlotsFor(bool female)
    {
        List<ClothingSlot> slots = new();
        foreach (ClothingSlot slot in Engine_ClothingSlots.Order)
        {
            if (Engine_ClothingIndex.InSlot(slot, female).Count > 0)
            {
                slots.Add(slot);
            }
        }

        return slots;
    }

    public static List<WardrobeOption> OptionsFor(ClothingSlot slot, bool female) =>
        OptionsFor(Engine_ClothingIndex.InSlot(slot, female));

    /// <summary>
    /// "None" first, then one option per entry. Labels are the entry names; a name shared with an
    /// earlier option gets the record hash added, so every dropdown label is distinct.
    /// </summary>
    public static List<WardrobeOption> OptionsFor(IReadOnlyList<ClothingEntry> entries)
    {
        List<WardrobeOption> options = new(entries.Count + 1) { new WardrobeOption { Label = NoneLabel } };
        HashSet<string> labels = new() { NoneLabel };
        foreach (ClothingEntry entry in entries)
        {
            string label = entry.Name.Length != 0 ? entry.Name : $"0x{entry.RecordHash:X8}";
            if (!labels.Add(label))
            {
                label = $"{label} (0x{entry.RecordHash:X8})";
                labels.Add(label);
            }

            options.Add(new WardrobeOption { Label = label, Entry = entry });
        }

        return options;
    }

    /// <summary>
    /// The enum hint string of a dropdown: the labels comma-separated, so option i has value i.
    /// Commas and colons in a label, which the hint syntax reserves, become spaces.
    /// </summary>
    public static string HintFor(IReadOnlyList<WardrobeOption> options)
    {
        StringBuilder hint = new();
        for (int i = 0; i < options.Count; i++)
        {
            if (i > 0)
            {
                hint.Append(',');
            }

            hint.Append(options[i].Label.Replace(',', ' ').Replace(':', ' '));
        }

        return hint.ToString();
    }
}
