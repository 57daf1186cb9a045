/*
 * Builds the menu rows for a dye flow and the "none" rows of wear pages, and reads a weapon's type
 * from the item database. DyeTargets runs only while a dye is chosen and categories were asked
 * for. It walks worn hair, beard and moustache first, then carried records from hats to the dog's
 * gear. Each walk goes through Offer, which emits up to one row per dyeable layer, marked apply or
 * scrub from the current dye states. AddNoneRows acts only on wear pages, and TryWeaponType tries
 * two numeric field types in turn.
 */
namespace Peldelix.Titles.Fable2;

using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Ui;

/// <summary>
/// Dye targets: an item opts in by pointing its appearance component at DyeTextures, so
/// the check is structural and player data is never hardcoded.
/// </summary>
public static partial class Engine_UiInventorySource
{
    private static readonly uint AppearanceComponentField = Engine_GameHash.Fnv1("AppearanceModifierComponent");
    private static readonly uint DyeTexturesField = Engine_GameHash.Fnv1("DyeTextures");
    /// <summary>
    /// Indexed by slot, so slot 0 reads Layer1 and slot 1 reads Layer2; callers must pass 0 or 1.
    /// </summary>
    private static readonly uint[] DyeLayerFields = { Engine_GameHash.Fnv1("Layer1"), Engine_GameHash.Fnv1("Layer2") };

    // The hash a layer names when it names nothing.
    private const uint EmptyNameHash = 2166136261u;

    /// <summary>
    /// With no database every layer counts as dyeable. Otherwise all links must resolve: the
    /// appearance component, a non-zero DyeTextures reference, its table, and a layer texture that
    /// is neither zero nor the empty-name hash.
    /// </summary>
    private static bool TakesDye(uint entity, int slot)
    {
        var gdb = Globals;
        if (gdb == null)
            return true;
        return TryComponent(entity, AppearanceComponentField, out var appearance)
            && gdb.TryFindInherited(appearance, DyeTexturesField, 6, out _, out var dyes, out _)
            && dyes != 0
            && gdb.TryLookup(dyes, out var tables)
            && gdb.TryFindInherited(tables, DyeLayerFields[slot], -1, out _, out var texture, out _)
            && texture != 0
            && texture != EmptyNameHash;
    }

    /// <summary>The items that take the dye, with one row per layer they can colour.</summary>
    private static IReadOnlyList<Ui.Engine_UiMenuSources.Row> DyeTargets(string argument, HashSet<int>? wanted,
        List<Fable2Bridge.InventoryRecord> records)
    {
        var dye = Engine_UiDyeFlow.Dye;
        // Without a chosen dye or an explicit category list the page is the shared empty list.
        if (dye == 0 || wanted == null)
            return None;
        var rows = new List<Ui.Engine_UiMenuSources.Row>();
        var seen = new HashSet<uint>();
        var dyed = Fable2Bridge.GetDyeStates();
        void Offer(uint recordId, string tag, string text, string icon)
        {
            // Worn items are offered before carried ones, so an item both worn and carried keeps
            // its worn label and gets its rows once.
            if (!seen.Add(recordId))
                return;
            for (var slot = 0; slot < 2; slot++)
            {
                if (!TakesDye(recordId, slot))
                    continue;
                // With Slot2 set on the record's dye state, slot 1 traces to
                // "GUI_SCREEN_DYE_SCRUB_2"; with no state it reads "GUI_SCREEN_DYE_APPLY_2".
                var applied = dyed.TryGetValue(recordId, out var state) && (slot == 0 ? state.Slot1 : state.Slot2);
                var action = $"GUI_SCREEN_DYE_{(applied ? "SCRUB" : "APPLY")}_{slot + 1}";
                var caption = Strings != null && Strings.TryGetString(action, out var found) && found.Length != 0
                    ? found
                    : action;
                // A hair row keyed "INV_ITEM_HAIR" on slot 0 becomes "INV_ITEM_HAIR:dye1". Only
                // the slot-0 row is counted, so an item with two layers counts once.
                rows.Add(new Ui.Engine_UiMenuSources.Row(
                    (tag.Length != 0 ? tag : $"Item:{recordId:X8}") + ":dye" + (slot + 1),
                    FormattableString.Invariant($"{text} \u2014 {caption}"),
                    icon,
                    EventType: 0,
                    Id: recordId,
                    Rating: AugmentedRating,
                    Committable: false,
                    Ghosted: false,
                    Command: FormattableString.Invariant($"{InventoryAction}{DyeOperation}:{dye}:{recordId}:{slot}"),
                    Group: string.Empty,
                    GroupTag: string.Empty,
                    IsHeader: false,
                    Emphasised: false,
                    Counted: slot == 0,
                    Unviewed: false,
                    Emphasis: Ui.Engine_UiMenuConstants.Emphasis.None,
                    HostOnly: false,
                    FromMod: false,
                    Instance: (uint)(dyed.TryGetValue(recordId, out var dyedItem) ? (int)dyedItem.Item : 0)));
            }
        }
        // Hair, beard and moustache are worn rather than carried, so those pages walk
        // what the hero actually wears.
        if (wanted.Contains(Category.Hair) || wanted.Contains(Category.Beard) || wanted.Contains(Category.Moustache))
            foreach (var (recordId, category) in Peldelix.Host.HostBridge.GetWornItems())
            {
                if (!wanted.Contains(category))
                    continue;
                var label = category switch
                {
                    Category.Hair => "INV_ITEM_HAIR",
                    Category.Beard => "INV_ITEM_HAIR_BEARD",
                    _ => "INV_ITEM_HAIR_MOUSTACHE",
                };
                var text = Strings != null && Strings.TryGetString(label, out var found) && found.Length != 0
                    ? found
                    : label;
                Offer(recordId, label, text, NoneRowIcon);
            }
        foreach (var record in records)
        {
            // Only categories 17 to 24 pass here. Suits and the hair pages never come from carried
            // records, because hair is taken from what is worn.
            if (!wanted.Contains(record.Category) || record.Category is not (>= Category.Hats and <= Category.Dog)
                || !Listable(record, asked: true))
                continue;
            var tag = NameTagOf(record);
            Offer(record.RecordId, tag, LabelOf(record, tag), IconOf(record));
        }
        // Say prints only when this argument's report differs from the last one printed.
        Say("dye:" + argument, FormattableString.Invariant($"{rows.Count} dye row(s) for dye 0x{dye:X8}"));
        return rows;
    }

    /// <summary>
    /// The "none" rows a wear page carries first, one per garment category asked for;
    /// picking one takes off whatever that category holds.
    /// </summary>
    private static void AddNoneRows(string operation, HashSet<int>? wanted, HashSet<int> wornCategories,
        bool grouped, List<Ui.Engine_UiMenuSources.Row> rows)
    {
        // A none row needs both the wear operation and an explicit category list.
        if (operation != WearOperation || wanted == null)
            return;
        foreach (var category in wanted)
        {
            // Categories missing from NoneRows, such as weapons or the dog's gear, get no none
            // row.
            if (!NoneRows.TryGetValue(category, out var none))
                continue;
            var tag = "INV_ITEM_CLOTHES_NONE_" + none.Level;
            var text = Strings != null && Strings.TryGetString(tag, out var found) && found.Length != 0
                ? found
                : tag;
            // For hats this traces to slot 91 and id 100091. When nothing in the category is worn
            // the command is null and the row is emphasised, showing "none" as the current state.
            rows.Add(new Ui.Engine_UiMenuSources.Row(
                tag,
                text,
                NoneRowIcon,
                EventType: none.Slot,
                Id: none.Flag,
                Rating: AugmentedRating,
                Committable: false,
                Ghosted: false,
                // Only a category with something worn has anything to take off.
                Command: wornCategories.Contains(category) ? InventoryAction + "unequip:" + none.Slot : null,
                Group: grouped ? Category.NameOf(category) : string.Empty,
                GroupTag: grouped ? Category.TagOf(category) : string.Empty,
                IsHeader: false,
                Emphasised: !wornCategories.Contains(category),
                Counted: false,
                Unviewed: false,
                Emphasis: Ui.Engine_UiMenuConstants.Emphasis.None,
                HostOnly: false,
                FromMod: false,
                Instance: 0u));
        }
    }

    /// <summary>
    /// The weapon component's WeaponType. It arrives as either numeric field type, so
    /// either spelling counts.
    /// </summary>
    private static bool TryWeaponType(uint entity, out uint weaponType)
    {
        weaponType = 0;
        var gdb = Globals;
        // The null-forgiving Globals is reached only after TryComponent succeeds, which requires a
        // database. Field type 5 is tried before type 1, and a hit on either sets weaponType.
        return TryComponent(entity, WeaponComponentField, out var component)
            && (gdb!.TryFindInherited(component, WeaponTypeField, 5, out _, out weaponType, out _)
                || gdb!.TryFindInherited(component, WeaponTypeField, 1, out _, out weaponType, out _));
    }
}
