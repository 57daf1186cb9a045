namespace Peldelix.Titles.Fable2;

using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Ui;

/// <summary>
/// The hero's weapons as one page, melee or ranged, so a profile can point here for its
/// bow or its sword instead of binding a factory per item. Picking a row equips it.
/// </summary>
public static partial class Engine_UiInventorySource
{
    /// <summary>The class a record's WeaponType falls in: 1 melee, 2 ranged, 0 neither.</summary>
    public static int WeaponClassOf(uint record)
    {
        // No database gives 0, neither class.
        return Globals != null && TryWeaponType(record, out var type) ? WeaponClass((int)type) : 0;
    }

    static readonly uint WeaponTypeField = Engine_GameHash.Fnv1("WeaponType");
    static readonly uint WeaponComponentField = Engine_GameHash.Fnv1("WeaponComponent");

    static int WeaponClass(int weaponType) => weaponType switch
    {
        2 or 3 or 4 => 1,
        5 or 6 or 7 or 8 => 2,
        _ => 0,
    };

    /// <summary>The source name of the weapons pages.</summary>
    public const string WeaponsSource = "weapons";

    /// <summary>
    /// The hero's melee weapons, or the ranged ones for <c>"ranged"</c>, one per row in the
    /// inventory's own order. The weapon in hand, or the one about to be, is emphasised, and
    /// listed first when the inventory does not carry it.
    /// </summary>
    public static IReadOnlyList<Ui.Engine_UiMenuSources.Row> Weapons(string argument)
    {
        // Anything but "ranged", in any case, means melee.
        var wanted = argument.Equals("ranged", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        var inventory = Fable2Bridge.GetHeroInventory();
        var rows = new List<Ui.Engine_UiMenuSources.Row>();
        var untyped = 0;
        foreach (var record in inventory)
        {
            var typed = TryWeaponType(record.RecordId, out var type);
            // A record with a WeaponType lists whatever its category; one on the weapons page
            // without one is only counted.
            if (record.Category != Category.Weapons && !typed)
                continue;
            if (!Listable(record, asked: true))
                continue;
            if (!typed)
            {
                untyped++;
                continue;
            }
            if (WeaponClass((int)type) != wanted)
                continue;
            var tag = NameTagOf(record);
            rows.Add(new Ui.Engine_UiMenuSources.Row(
                tag.Length != 0 ? tag : $"Item:{record.RecordId:X8}",
                LabelOf(record, tag),
                IconOf(record),
                EventType: 0,
                Id: record.RecordId,
                Rating: RatingOf(record),
                Committable: false,
                Ghosted: false,
                Command: $"{InventoryAction}{EquipOperation}:{record.RecordId}",
                Group: string.Empty,
                GroupTag: string.Empty,
                IsHeader: false,
                Emphasised: false,
                Counted: true,
                Unviewed: !record.Viewed,
                Emphasis: Ui.Engine_UiMenuConstants.Emphasis.None,
                HostOnly: false,
                FromMod: false,
                Instance: 0u));
        }

        if (Fable2Bridge.HeroWeapons() is { } held)
        {
            // Item1 is the melee hand, Item2 the ranged one.
            var heldId = wanted == 2 ? held.Item2 : held.Item1;
            // A weapon about to be drawn counts as the one in hand.
            if (Fable2Bridge.PendingWeapons() is { } pending)
            {
                var next = wanted == 2 ? pending.Item2 : pending.Item1;
                // A pending id of zero keeps the weapon in hand.
                if (next != 0u)
                    heldId = next;
            }
            var index = rows.FindIndex(candidate => candidate.Id == heldId);
            // A held id of zero is an empty hand; nothing is emphasised.
            if (heldId != 0u && index >= 0)
            {
                // The emphasis is written back to the list at the same index.
                var row = rows[index];
                row = row with { Emphasised = true };
                rows[index] = row;
            }
            else if (heldId != 0u && TryWeaponType(heldId, out var heldType) && WeaponClass((int)heldType) == wanted)
            {
                // A weapon in hand but not carried is shown first, as a single worn copy.
                var record = new Fable2Bridge.InventoryRecord(heldId, 1, 1, true, 0u);
                var tag = NameTagOf(record);
                rows.Insert(0, new Ui.Engine_UiMenuSources.Row(
                    tag.Length != 0 ? tag : $"Item:{heldId:X8}",
                    LabelOf(record, tag),
                    IconOf(record),
                    EventType: 0,
                    Id: heldId,
                    Rating: RatingOf(record),
                    Committable: false,
                    Ghosted: false,
                    Command: $"{InventoryAction}{EquipOperation}:{heldId}",
                    Group: string.Empty,
                    GroupTag: string.Empty,
                    IsHeader: false,
                    Emphasised: true,
                    Counted: false,
                    Unviewed: false,
                    Emphasis: Ui.Engine_UiMenuConstants.Emphasis.None,
                    HostOnly: false,
                    FromMod: false,
                    Instance: 0u));
            }
        }

        var detail = string.Empty;
        // The breakdown is added only when a non-empty inventory lists nothing.
        if (rows.Count == 0 && inventory.Count != 0)
        {
            // Nothing listed from a non-empty inventory: name what it holds instead.
            var categories = new SortedDictionary<int, int>();
            foreach (var record in inventory)
                categories[record.Category] = categories.TryGetValue(record.Category, out var seen) ? seen + 1 : 1;
            var counts = new List<string>();
            foreach (var (category, count) in categories)
                counts.Add($"{category}x{count}");
            var typedRecords = new List<string>();
            foreach (var record in inventory)
                if (TryWeaponType(record.RecordId, out var type))
                    typedRecords.Add($"{record.RecordId:X8}:cat{record.Category}:type{type}"
                        + (Listable(record, asked: true) ? string.Empty : ":unlistable"));
            detail = "; categories " + string.Join(" ", counts) + "; records with a WeaponType: "
                + (typedRecords.Count == 0 ? "none" : string.Join(" ", typedRecords));
        }
        Say("weapons:" + argument,
            $"{rows.Count} {(wanted == 2 ? "ranged" : "melee")} weapon(s) of {inventory.Count} inventory record(s)"
            + (untyped == 0 ? string.Empty : $", {untyped} weapon(s) stating no WeaponType")
            + detail);
        return rows;
    }
}
