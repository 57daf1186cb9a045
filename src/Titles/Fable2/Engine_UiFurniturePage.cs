using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Host;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

// The screen the furniture menu opens: the item being put in, with the one it is
// replacing beside it, and the house value of the change.
public static class Engine_UiFurniturePage
{
    public const uint ScreenId = 26;
    // The actions that lead to this screen, in the script's own spelling.
    public const string FurnitureAction = "Furniture:";
    public const string UpgradeAction = "Furniture:upgrade:{id}";

    const string Page1 = "Foreground.Book.Pages.Page1.Contents.";
    const string Page2 = "Foreground.Book.Pages.Page2.Contents.";
    const string Gold = "<gold_img>";

    // The inventory category the decorations are read out of.
    const int FurnitureCategory = 15;

    // ----- which level a row is -------------------------------------------------

    // The level a menu item names.  Items with a negative low id are not this
    // screen's business.
    public static int? LevelOf(Engine_UiExpandableMenu.Item row) =>
        row == null || row.IdLow < 0 ? null : row.IdLow + (row.IdHigh << 16);

    // The house value of installing the level.  A piece without a gate is worth its
    // first value; a gated piece the difference between the level's value and the
    // installed one's, or 1 when either is out of range.
    public static int Delta(in HostBridge.Furniture piece, int level)
    {
        // Without a gate the level is ignored: Values {7, 9} gives 7 at any level, and no values
        // gives 0.
        if (!piece.Gate) return piece.Values.Length > 0 ? piece.Values[0] : 0;
        // For kind 3, levels 2 and 4 become index 2 and any other nonzero level becomes index 1;
        // level 0 stays 0.
        if (piece.Kind == 3 && level != 0) level = ((level == 2 ? 4 : level == 1 ? 2 : level) == 4 ? 1 : 0) + 1;
        int count = piece.Values.Length;
        // For example, with Values {0, 10, 25}, Installed 1 and level 2, the result is 25 - 10 =
        // 15. A level or installed index outside the values gives 1.
        return count == 0 || count < level + 1 || piece.Installed < 0 || piece.Installed >= count ? 1 :
            piece.Values[level] - piece.Values[piece.Installed];
    }

    // The amount written beside it: the change times the piece's multiplier.
    public static int HouseValue(in HostBridge.Furniture piece, int level) => (int)(piece.Multiplier * Delta(in piece, level));

    // The record behind the row, when the player's bag holds the unlock for it.
    static GdbCursor? UnlockItem(GdbMulti multi, in HostBridge.Furniture piece, int level)
    {
        var record = UnlockRecord(multi, in piece, level);
        // Null when the bag holds no matching unlock, or when its record is not in the database.
        return record is uint r && multi.TryLookup(r, out var cursor) ? cursor : null;
    }

    static uint? UnlockRecord(GdbMulti multi, in HostBridge.Furniture piece, int level)
    {
        foreach (var item in Fable2Bridge.GetHeroInventory())
        {
            // Only furniture-category items with a positive count are looked at; the first match
            // wins.
            if (item.Category != FurnitureCategory || item.Count <= 0) continue;
            if (!multi.TryLookup(item.RecordId, out var record)) continue;
            if (!Engine_AbilityRecords.TryRef(multi, record, "FurnitureUnlockComponent", out var u)) continue;
            if (Engine_AbilityRecords.IntOrEnumOn(u, "Type") != piece.Type) continue;
            // The unlock's Level counts from 1, so Level 1 matches row level 0.
            if (Engine_AbilityRecords.IntOrEnumOn(u, "Level") - 1 != level) continue;
            return item.RecordId;
        }
        return null;
    }

    // The inventory's record of a row: the bag's unlock when it holds one, or else
    // the hash of the piece's own card.
    public static uint? PreviewRecord(Engine_UiExpandableMenu.Item row)
    {
        if (LevelOf(row) is not { } level || Engine_GameGdb.Database is not { } multi) return null;
        var piece = Fable2Bridge.GetFurniture();
        if (!piece.Known) return null;
        // The bag's record wins, as UnlockItem's does; the piece's own card is the fallback only.
        var record = UnlockRecord(multi, in piece, level);
        if (record != null) return record;
        // An empty card name gives null rather than a hash.
        return CardName(in piece) is { Length: > 0 } card ? Engine_GameHash.Fnv1(card) : null;
    }

    // The name of the piece's own card: the piece's root and its 1-based installed
    // level, or the carbonated bed when the top level is installed.
    static string CardName(in HostBridge.Furniture piece)
    {
        // For example, Type 2 with Installed 0 gives "DoubleBedLevel1".
        if (piece.Installed == 5) return "ObjectInventoryCarbonatedBed";
        // TypeNames is indexed by the unlock component's Type, so its order has to follow that
        // field. A Type outside it has no card.
        if (piece.Type < 0 || piece.Type >= TypeNames.Length) return string.Empty;
        return TypeNames[piece.Type] + (piece.Installed + 1).ToString(CultureInfo.InvariantCulture);
    }

    // The piece's own card record.
    static GdbCursor? Card(GdbMulti multi, in HostBridge.Furniture piece)
    {
        // This must build the same name as CardName, or the preview record and the page texts
        // would name different cards.
        var name = piece.Installed == 5 ? "ObjectInventoryCarbonatedBed"
            : piece.Type >= 0 && piece.Type < TypeNames.Length ? TypeNames[piece.Type] + (piece.Installed + 1).ToString(CultureInfo.InvariantCulture)
            : string.Empty;
        return name.Length == 0 || !multi.TryLookup(Engine_GameHash.Fnv1(name), out var record) ? null : record;
    }

    // Each piece's root, in the order of the unlock component's Type.
    static readonly string[] TypeNames =
    {
        "BookcaseLevel", "ChildBedLevel", "DoubleBedLevel", "ClosetLevel",
        "ComfyChairLevel", "CupboardLevel", "DrawersLevel", "DresserLevel",
        "SinkLevel", "StoveLevel", "TableLevel", "BedsideTableLevel",
        "DeskTableLevel",
    };

    // ----- the statements that draw the page -------------------------------------

    static string Text(GdbMulti multi, GdbCursor? record, string field, Engine_BabelDatabase strings)
    {
        // A resolved string wins. An unresolved key is shown as the raw key, and a missing record
        // or field gives an empty text.
        if (record is not { } c) return string.Empty;
        return Engine_AbilityRecords.TryRef(multi, c, "InventoryItemComponent", out var item)
            && multi.TryFindInherited(item, Engine_GameHash.Fnv1(field), (int)GdbFieldType.String,
                    out _, out var value, out _)
            && item.View.Names.TryGetValue(value, out var name) && name.Length > 0
            ? strings is { } worker && worker.TryGetString(name, out var text) && text.Length > 0 ? text : name
            : string.Empty;
    }

    // What each page of the screen is told.  Page 1 carries the new piece's name and
    // house value and Page 2 the current one's name, description and house value;
    // the buttons are dimmed when the row's level is the one installed.
    public static Statements State(Engine_UiExpandableMenu.Item row,
        Engine_BabelDatabase strings)
    {
        // Called more than once per frame; the values do not move within a frame.
        var frame = Godot.Engine.GetProcessFrames();
        // The cache is keyed by frame and by row reference only. A new Item with the same ids
        // recomputes, and a different strings table within the frame gets the cached result.
        if (frame == _stateFrame && ReferenceEquals(row, _stateRow)) return _state;
        _stateFrame = frame;
        _stateRow = row;
        return _state = Compute(row, strings);
    }

    /// <summary>
    /// MaxValue is the starting value, so the first call always computes.
    /// </summary>
    static ulong _stateFrame = ulong.MaxValue;
    static Engine_UiExpandableMenu.Item _stateRow;
    static Statements _state;

    static Statements Compute(Engine_UiExpandableMenu.Item row, Engine_BabelDatabase strings)
    {
        // LevelOf joins the two ids: IdLow 3 with IdHigh 1 is level 65539. A null result is cached
        // and returned like any other.
        if (LevelOf(row) is not { } level || Engine_GameGdb.Database is not { } multi) return null;
        var piece = Fable2Bridge.GetFurniture();
        if (!piece.Known) return null;
        var result = new Statements();
        var unlock = UnlockItem(multi, in piece, level);
        var card = Card(multi, in piece);
        var installed = level == piece.Installed;
        var delta = HouseValue(in piece, level);
        result.Values[Page1 + "ItemName"] = unlock is { } ? Text(multi, unlock, "NameTag", strings) : Text(multi, card, "NameTag", strings);
        // Page 1 shows a change only when the bag holds the unlock; otherwise it shows 0.
        var gold = unlock is { } ? delta : 0;
        // For example, 15 becomes "<gold_img>+15" and -15 becomes "<gold_img>-15".
        result.Values[Page1 + "HouseValueAmount"] = Gold + (gold > 0 ? "+" + Number(gold) : gold < 0 ? "-" + Number(-gold) : "0");
        result.Tints[Page1 + "HouseValueAmount"] = gold > 0 ? Bytes(0, 160, 0) : gold < 0 ? Bytes(192, 0, 0) : Bytes(0, 0, 0);
        // When the level is not installed and no unlock is held, both page-2 texts are empty.
        result.Values[Page2 + "ItemName"] = installed ? Text(multi, card, "NameTag", strings) : Text(multi, unlock, "NameTag", strings);
        result.Values[Page2 + "ItemDescription"] = installed ? Text(multi, card, "DescriptionTag", strings) : Text(multi, unlock, "DescriptionTag", strings);
        // The installed level always shows "$0" in white.
        var change = installed ? 0 : delta;
        // For example, -15 becomes "- $15".
        result.Values[Page2 + "HouseValueAmount"] = change > 0 ? "+ $" + Number(change) : change < 0 ? "- $" + Number(-change) : "$0";
        result.Tints[Page2 + "HouseValueAmount"] = change > 0 ? Bytes(0, 255, 0) : change < 0 ? Bytes(255, 0, 0) : Bytes(255, 255, 255);
        foreach (var page in new[] { Page1, Page2 })
        {
            // Both pages' select button and Replace label drop to half opacity together.
            result.Opacities[page + "Select.icon_button_a"] = installed ? 0.5f : 1f;
            result.Opacities[page + "Select.Replace"] = installed ? 0.5f : 1f;
        }
        return result;
    }

    // A number the way the two texts wear it: signed by the branches above, not by
    // the number.
    static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Channels are given as 0 to 255 and scaled to 0 to 1 with full alpha, so 160 becomes about
    /// 0.627.
    /// </summary>
    static Color Bytes(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1f);

    // What the page is told: texts, tints and opacities by path.
    public sealed class Statements
    {
        public readonly Dictionary<string, string> Values = new();
        public readonly Dictionary<string, Color> Tints = new();
        public readonly Dictionary<string, float> Opacities = new();
    }
}
