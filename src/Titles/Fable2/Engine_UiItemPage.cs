/*
 * Turns the menu row under the cursor into the text, icon, mesh, tint and rating an item page
 * displays, by resolving the row to a game database record and reading its fields, tag strings and
 * stat lines. Most entry points share the same gate: rows with no name, submenu rows and spell
 * rows resolve to nothing, and the row id is rebuilt from its two halves before Resolve picks the
 * record. Shop rows resolve through the trader's current price quote, which Values requests, so
 * the other shop lookups find a record only while a quote for that id is held. Values also stores
 * the shop stat and augment row counts in ShopLayout, which ShopStatsActive and ShopStatsPositions
 * read afterwards, so those two reflect the most recent Values call. Two static caches are kept:
 * the worn item's socketed augments and an index of records by name tag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Godot;
using Peldelix.Core;
using Peldelix.Equipment;
using Peldelix.Gdb;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>Fills the data-driven item pages (inventory, shop, compendium, pause inventory)
/// from the game's own records. Name and description come from the item's tags; the value is
/// the record's own `BasePrice`.</summary>
public static class Engine_UiItemPage
{
    /// <summary>
    /// Keys of the dictionary Values returns; each is pre-filled with an empty string before the
    /// row is examined.
    /// </summary>
    private const string ItemName = "Contents.ItemName";
    private const string ItemDescription = "Contents.ItemDescription";
    private const string ItemValue = "Contents.ItemValue";
    private const string ItemValueName = "Contents.ItemValueName";
    private const string EquipmentValueName = "Contents.ItemValue2";
    private const string Info = "Contents.Info";
    private const string EquipmentInfo = "TypeSpecific.Info";
    private const string StarRating = "Contents.StarRating";
    /// <summary>
    /// Tag looked up through Babel for the caption stored in ItemValueName and EquipmentValueName.
    /// </summary>
    private const string ValueCaptionTag = "GUI_SCREEN_SHOP_VALUE";
    private const string ShopDescription = "Text.Group.Group.ItemDescription";
    private const string ShopValue = "TextElements.ValueValue";
    /// <summary>The price a trader asks.</summary>
    private const string ShopAskingPrice = "TextElements.PriceValue";
    /// <summary>The primary stat's figure on a shop row, e.g. a weapon's damage or a shield's
    /// armour.</summary>
    private const string ShopDamageValue = "TextElements.DamageValue";
    /// <summary>
    /// Key for the primary stat's caption on a shop row, paired with ShopDamageValue.
    /// </summary>
    private const string ShopDamageLabel = "TextElements.Damage";
    private const string ShopInfo = "TextElements.Info";
    /// <summary>ItemCursorEventType.BUY_ITEM.</summary>
    private const int BuyEventType = 30;
    /// <summary>ItemCursorEventType.SELL_ITEM.</summary>
    private const int SellEventType = 31;
    /// <summary>ItemCursorEventType.SUBMENU. Its id names a menu, not an item.</summary>
    private const int SubmenuEventType = 301;
    /// <summary>ItemCursorEventType.SPELL_ASSIGN. A spellbook entry is not an item either.</summary>
    private const int SpellAssignEventType = 23;

    /// <summary>How many stat lines / augment slots the shop page filled for the current row
    /// (see <see cref="ShopStatsActive"/> and <see cref="ShopStatsPositions"/>).</summary>
    private static (int Stats, int Augments) ShopLayout;

    /// <summary>The shop page's stat rows and, below them, its augment rows.</summary>
    private const string ShopStatGroup = "Text.Group";
    /// <summary>
    /// Nested under ShopStatGroup; ShopStatsPositions moves this group by the stat rows left empty.
    /// </summary>
    private const string ShopAugmentGroup = "Text.Group.Group";
    /// <summary>Row counts of the shop page's stat and augment columns.</summary>
    private const int ShopStatRows = 8;
    /// <summary>
    /// Caps on the rows ShopStatsPage fills; stat lines or augments past these counts are dropped.
    /// </summary>
    private const int ShopAugmentRows = 5;
    /// <summary>The shop page's row pitch.</summary>
    private const float ShopRowPitch = 30f;

    /// <summary>The augments socketed on the worn item, cached briefly per definition.</summary>
    private static uint _socketedFor;
    /// <summary>
    /// Tick time in milliseconds of the last read and the array it returned; both belong to
    /// _socketedFor.
    /// </summary>
    private static ulong _socketedAt;
    private static (uint Augment, uint Pedigree)[] _socketed;

    /// <summary>
    /// Texture keys that Textures fills with the same icon hash.
    /// </summary>
    private const string ItemImage = "Contents.ItemImage";
    private const string EquipmentItemImage = "TypeSpecific.ItemImage";
    /// <summary>
    /// Screen id for which Preview takes its record from Engine_UiFurniturePage instead of Resolve.
    /// </summary>
    private const uint FurnitureScreenId = 26;

    /// <summary>
    /// Builds the text fields of an item page for one row. Gated rows get the all-empty map, an
    /// unresolved row shows only its stated label, and a resolved row gets name, description with
    /// stat lines prepended, value, info summary and, for shop rows, the numbered shop stat keys.
    /// It also resets and sets ShopLayout.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(
        Engine_UiExpandableMenu.Item? row, Engine_BabelDatabase? strings)
    {
        // Every key starts empty so each early return still yields a full set of fields.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ItemName] = string.Empty,
            [ItemDescription] = string.Empty,
            [ItemValue] = string.Empty,
            [ShopDescription] = string.Empty,
            [ShopValue] = string.Empty,
            [ShopAskingPrice] = string.Empty,
            [ShopInfo] = string.Empty,
            [Info] = string.Empty,
            [EquipmentInfo] = string.Empty,
            [ItemValueName] = string.Empty,
            [EquipmentValueName] = string.Empty,
        };
        // Reset here so a gated, unresolved or non-shop row leaves no stat rows active from an
        // earlier shop row.
        ShopLayout = (0, 0);
        if (row == null || string.IsNullOrEmpty(row.Name)
            || row.EventType == SubmenuEventType || row.EventType == SpellAssignEventType)
            return values;
        GdbMulti? multi = Engine_GameGdb.Database;
        if (multi == null)
            return values;
        // IdHigh shifted up sixteen bits, low sixteen bits from IdLow; e.g. IdHigh 0x12 and IdLow
        // 0x3456 give 0x00123456.
        uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));

        // The price a trader shows for a buy or sell row.
        if (row.EventType == BuyEventType || row.EventType == SellEventType)
        {
            // The quote is requested before Resolve, which reads the same quote and finds a record
            // only when it is for this id; the flag marks a sell row.
            Fable2Bridge.SetShopPrice(id, row.EventType == SellEventType);
            Fable2Bridge.ShopPrice quote = Fable2Bridge.GetShopPrice();
            // If the quote held belongs to another id, the asking price stays blank.
            values[ShopAskingPrice] = quote.IsFor(id) ? "$" + quote.Price.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        }

        ItemDetail? detail = Resolve(multi, row, id);
        // A row with no record shows its own label.
        if (detail == null)
        {
            // A shop row the trader has no price for is not reported.
            bool unpriced = (row.EventType == BuyEventType || row.EventType == SellEventType)
                && !Fable2Bridge.GetShopPrice().IsFor(id);
            // Each unresolved name is logged only once because _unresolved keeps every name
            // already reported; unpriced shop rows are not logged at all.
            if (!unpriced && _unresolved.Add(row.Name))
                GD.Print($"[item-page] '{row.Name}' (type {row.EventType}, label " +
                         $"'{row.StatedLabel}') is not a GDB record — the item books may key on the " +
                         "entity handle rather than the spawn name");
            values[ItemName] = row.StatedLabel ?? string.Empty;
            return values;
        }
        // Name order: the display name from Engine_ItemNames, then the record's name tag through
        // Babel when the first is empty or equals the record label, then the row's stated label.
        string? gameText = Engine_ItemNames.DisplayNameOf(detail);
        if (string.IsNullOrEmpty(gameText) || gameText == detail.Label)
        {
            string tagged = Babel(strings, detail.NameTagName);
            if (!string.IsNullOrEmpty(tagged)) gameText = tagged;
        }
        values[ItemName] = string.IsNullOrEmpty(gameText) ? (row.StatedLabel ?? string.Empty) : gameText;
        // Description follows the same order: Engine_ItemNames first, then the description tag.
        string desc = Engine_ItemNames.DescriptionOf(detail);
        if (string.IsNullOrEmpty(desc))
            desc = Babel(strings, detail.DescTagName);
        values[ItemDescription] = desc;
        values[ShopDescription] = values[ItemDescription];
        // BasePrice is used when non-negative, otherwise Money; if both are negative the value is
        // blank. E.g. BasePrice -1 and Money 40 shows $40.
        int price = detail.BasePrice >= 0 ? detail.BasePrice : detail.Money;
        values[ItemValue] = price >= 0 ? "$" + price.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        values[ShopValue] = values[ItemValue];

        // Stat lines and augments; shop rows use the definition alone, other rows also the
        // augments socketed into the worn item.
        uint definition = detail.DefinitionHash != 0 ? detail.DefinitionHash : detail.RecordHash;
        // The definition hash falls back to the record hash when it is zero.
        bool shop = row.EventType == BuyEventType || row.EventType == SellEventType;
        // Shop rows pass no sockets, so their stats are those of the bare definition; other rows
        // pass the worn item's augments, re-read at most every half second by Socketed.
        Engine_UiItemStats.Stats lines = Engine_UiItemStats.For(
            definition, strings, shop ? null : Socketed(definition));
        if (shop)
        {
            // Fills the numbered shop stat keys and ShopLayout.
            ShopStatsPage(values, lines, strings);
        }
        if (shop)
        {
            values[ShopDamageLabel] = lines.Primary.Label;
            values[ShopDamageValue] = lines.Primary.Value;
            // Overrides the value set above: shop rows show BasePrice clamped to zero, without the
            // Money fallback, so a negative BasePrice shows $0.
            values[ShopValue] = "$" + Math.Max(detail.BasePrice, 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (lines.Any)
        {
            // Each stat line, then an augments heading and one bullet per augment, goes one per
            // line ahead of the plain description.
            var progress = new StringBuilder();
            foreach (Engine_UiItemStats.Line line in lines.Lines)
                progress.Append(line.Label).Append(' ').Append(line.Value).Append('\n');
            if (lines.Augments.Count > 0)
            {
                progress.Append(Babel(strings, "GUI_SCREEN_AUGMENT_AUGMENTS"))
                        .Append('\n');
                foreach (string label in lines.Augments)
                    progress.Append("<bullet.img>")
                            .Append(label).Append('\n');
            }
            progress.Append(values[ItemDescription]);
            values[ItemDescription] = progress.ToString();
        }
        // `Contents.Info` carries the primary stat as a short summary.
        if (lines.Primary.Label.Length != 0)
        {
            string info = lines.Primary.Label + " " + lines.Primary.Value;
            // An outfit lists every stat line.
            if (IsOutfitRow(row) && lines.Lines.Count > 1)
            {
                // Lines are joined by newlines with none trailing, so the summary ends on the last
                // stat.
                var both = new StringBuilder();
                foreach (Engine_UiItemStats.Line line in lines.Lines)
                {
                    if (both.Length != 0) both.Append('\n');
                    both.Append(line.Label).Append(' ').Append(line.Value);
                }
                info = both.ToString();
            }
            values[Info] = info;
            values[EquipmentInfo] = info;
        }
        // The value caption is blanked where the row has no value.
        values[ItemValueName] = values[ItemValue].Length != 0
            ? Babel(strings, ValueCaptionTag) : string.Empty;
        values[EquipmentValueName] = values[ItemValueName];

        // Key of what was last logged; the summary prints only when the row name, shown name or
        // value changes, not on every call for the same row.
        string tick = $"{row.Name}|{values[ItemName]}|{values[ItemValue]}";
        if (_reported != tick)
        {
            _reported = tick;
            GD.Print($"[item-page] '{values[ItemName]}' — value " +
                     $"{(values[ItemValue].Length == 0 ? "unstated" : values[ItemValue])}, description " +
                     $"{(values[ItemDescription].Length == 0 ? "MISSING" : "resolved")}, " +
                     $"record {detail.RecordHash:X8} definition {detail.DefinitionHash:X8} " +
                     $"({lines.Lines.Count} stat line(s), {lines.Augments.Count} slot(s)), " +
                     $"preview mesh {detail.PreviewMesh:X8} worn {detail.WornModelPathHash:X8} " +
                     $"model {detail.ModelPathHash:X8}");
        }
        return values;
    }

    /// <summary>
    /// Writes keys numbered from one, Stat1..StatN, StatValue1..StatValueN and Augment1..AugmentM.
    /// E.g. 10 stat lines and 2 augments fill Stat1 to Stat8 and Augment1 to Augment2 and store (8,
    /// 2) in ShopLayout.
    /// </summary>
    private static void ShopStatsPage(Dictionary<string, string> values,
        Engine_UiItemStats.Stats stats, Engine_BabelDatabase? strings)
    {
        int lines = Math.Min(stats.Lines.Count, ShopStatRows);
        int augments = Math.Min(stats.Augments.Count, ShopAugmentRows);
        ShopLayout = (lines, augments);
        for (int i = 0; i < lines; i++)
        {
            values[$"{ShopStatGroup}.Stat{i + 1}"] = stats.Lines[i].Label;
            values[$"{ShopStatGroup}.StatValue{i + 1}"] = stats.Lines[i].Value;
        }
        // The augments heading is set even when there are none; ShopStatsActive hides it in that
        // case.
        values[$"{ShopAugmentGroup}.Augments"] = Babel(strings, "GUI_SCREEN_AUGMENT_AUGMENTS");
        for (int i = 0; i < augments; i++)
            values[$"{ShopAugmentGroup}.Augment{i + 1}"] = stats.Augments[i];
    }

    /// <summary>Every stat line and augment slot of the shop page is named; those beyond the
    /// filled counts are marked inactive.</summary>
    public static void ShopStatsActive(Dictionary<string, bool> active, string page)
    {
        (int lines, int augments) = ShopLayout;
        // Headings and divider lines show only when their column has at least one row, so with
        // ShopLayout at (0, 0) everything is hidden.
        active[page + ".Contents.Text.Group.Stats"] = lines > 0;
        active[page + ".Contents.Text.Group.line"] = lines > 0;
        for (int i = 0; i < ShopStatRows; i++)
        {
            active[$"{page}.Contents.{ShopStatGroup}.Stat{i + 1}"] = i < lines;
            active[$"{page}.Contents.{ShopStatGroup}.StatValue{i + 1}"] = i < lines;
        }
        active[page + ".Contents.Text.Group.Group.Augments"] = augments > 0;
        active[page + ".Contents.Text.Group.Group.line2"] = augments > 0;
        for (int i = 0; i < ShopAugmentRows; i++)
            active[$"{page}.Contents.{ShopAugmentGroup}.Augment{i + 1}"] = i < augments;
    }

    /// <summary>Offsets the augment group and the description by the rows the shop page left
    /// empty.</summary>
    public static void ShopStatsPositions(Dictionary<string, Vector3> positions, string page)
    {
        (int lines, int augments) = ShopLayout;
        // Worked numbers: 3 stat lines give (8 − 3) × 30 − 144 = 6, 8 lines give −144, and no
        // lines give 0.
        float statLift = lines > 0 ? (ShopStatRows - lines) * ShopRowPitch - 144f : 0f;
        // E.g. 2 augments with 3 stat lines give (5 − 2) × 30 + 0 − 115 = −25; no augments and no
        // stat lines give 175 + 144 − 115 = 204.
        float augmentsDrop = (augments > 0 ? (ShopAugmentRows - augments) * ShopRowPitch : 175f)
            + (lines == 0 ? 144f : 0f)
            - 115f;
        // The vectors replace any earlier entries and hold for the layout from the last Values
        // call.
        positions[page + ".Contents.Text.Group.Group"] = new Vector3(0, statLift, 0);
        positions[page + ".Contents.Text.Group.Group.ItemDescription"]
            = new Vector3(ShopRowPitch, augmentsDrop, 0);
    }

    /// <summary>The slot contents of the worn item, re-read when the definition changes or after
    /// half a second.</summary>
    private static (uint Augment, uint Pedigree)[] Socketed(uint definition)
    {
        // Re-read when the definition differs or more than 500 ms have passed; between reads every
        // caller gets the same array.
        ulong now = Time.GetTicksMsec();
        if (definition != _socketedFor || now - _socketedAt > 500)
        {
            _socketedFor = definition;
            _socketedAt = now;
            _socketed = Fable2Bridge.GetItemAugments(definition);
        }
        return _socketed;
    }

    /// <summary>The row's own record cursor.</summary>
    private static GdbCursor? RecordOf(Engine_UiExpandableMenu.Item? row)
    {
        // Uses the same gate and resolution as Values, then looks the record cursor up by
        // RecordHash; a zero or unknown hash gives null.
        if (row == null || string.IsNullOrEmpty(row.Name)
            || row.EventType == SubmenuEventType || row.EventType == SpellAssignEventType)
            return null;
        GdbMulti? multi = Engine_GameGdb.Database;
        if (multi == null) return null;
        uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
        ItemDetail? detail = Resolve(multi, row, id);
        return detail == null || detail.RecordHash == 0
            || !multi.TryLookup(detail.RecordHash, out GdbCursor record) ? null : record;
    }

    /// <summary>The item's dye tint: the <c>DyeComponent</c> <c>Colour</c> sub-object in the
    /// item's own record.</summary>
    public static Color? DyeColour(Engine_UiExpandableMenu.Item? row)
    {
        // Null when the row has no record, the record has no DyeComponent, or that component has
        // no Colour.
        GdbCursor? record = RecordOf(row);
        if (record == null) return null;
        // E.g. Red 128 becomes 128 / 255 ≈ 0.502; only the low eight bits count, so 384 also reads
        // as 128.
        GdbMulti? multi = Engine_GameGdb.Database;
        if (multi == null
            || !Engine_AbilityRecords.TryRef(multi, record.Value, "DyeComponent", out GdbCursor dye)
            || !Engine_AbilityRecords.TryRef(multi, dye, "Colour", out GdbCursor colour)) return null;
        // Red/Green/Blue each & 0xFF / 255.
        return new Color((Engine_AbilityRecords.IntOrEnumOn(colour, "Red") & 0xFF) / 255f,
                         (Engine_AbilityRecords.IntOrEnumOn(colour, "Green") & 0xFF) / 255f,
                         (Engine_AbilityRecords.IntOrEnumOn(colour, "Blue") & 0xFF) / 255f);
    }

    /// <summary>Whether the row's item may be used from the inventory:
    /// <c>InventoryItemComponent</c> <c>UsableFromInventory</c>.</summary>
    public static bool Usable(Engine_UiExpandableMenu.Item? row)
    {
        // False for any row without a record, without InventoryItemComponent, or whose flag is
        // unset.
        GdbCursor? record = RecordOf(row);
        if (record == null) return false;
        GdbMulti? multi = Engine_GameGdb.Database;
        return multi != null
            && Engine_AbilityRecords.TryRef(multi, record.Value, "InventoryItemComponent", out GdbCursor inventory)
            && Engine_AbilityRecords.BoolOn(inventory, "UsableFromInventory");
    }

    /// <summary>The item under a row. A shop row resolves through the trader's current price
    /// record.</summary>
    private static ItemDetail? Resolve(GdbMulti multi, Engine_UiExpandableMenu.Item row, uint id)
    {
        // Shop rows never fall back to the row's own id; with no matching quote or a zero record
        // they resolve to nothing.
        if (row.EventType == BuyEventType || row.EventType == SellEventType)
        {
            Fable2Bridge.ShopPrice shop = Fable2Bridge.GetShopPrice();
            if (!shop.IsFor(id) || shop.Record == 0) return null;
            return Engine_ItemDetails.BuildOne(multi, shop.Record);
        }
        // The row's own item id, then the hash of its name, then its name as a name tag.
        return Engine_ItemDetails.BuildOne(multi, id)
            ?? Engine_ItemDetails.BuildOne(multi, Engine_GameHash.Fnv1(row.Name))
            ?? ByNameTag(multi, row.Name);
    }

    /// <summary>Item records by their <c>.ItemName</c> tag.</summary>
    private static readonly Dictionary<string, ItemDetail> _byNameTag
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Database instance _byNameTag was built from, compared by reference.
    /// </summary>
    private static GdbMulti? _indexedFor;
    /// <summary>
    /// Row names already logged as unresolved; the set is never cleared.
    /// </summary>
    private static readonly HashSet<string> _unresolved = new();
    /// <summary>
    /// Last logged Values summary and preview decision, used to print only on change.
    /// </summary>
    private static string _reported = string.Empty;
    private static string _previewReported = string.Empty;

    /// <summary>
    /// Builds the index on first use and whenever the database instance changes, by walking every
    /// item detail; the first record with a given name tag wins and later duplicates are ignored.
    /// </summary>
    private static ItemDetail? ByNameTag(GdbMulti multi, string nameTag)
    {
        if (nameTag.Length == 0) return null;
        if (!ReferenceEquals(_indexedFor, multi))
        {
            _byNameTag.Clear();
            foreach (ItemDetail detail in Engine_ItemDetails.Build(multi))
                if (detail.NameTagName.Length > 0) _byNameTag.TryAdd(detail.NameTagName, detail);
            _indexedFor = multi;
        }
        return _byNameTag.TryGetValue(nameTag, out ItemDetail? hit) ? hit : null;
    }

    /// <summary>The cell's icon — the item's own icon texture, one per row.</summary>
    public static IReadOnlyDictionary<string, uint> Textures(Engine_UiExpandableMenu.Item? row)
    {
        // Stays empty when the row is gated out, unresolved or has no icon path.
        var map = new Dictionary<string, uint>(2, StringComparer.Ordinal);
        if (row == null || string.IsNullOrEmpty(row.Name)
            || row.EventType == SubmenuEventType || row.EventType == SpellAssignEventType)
            return map;
        GdbMulti? multi = Engine_GameGdb.Database;
        if (multi == null) return map;
        uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
        ItemDetail? detail = Resolve(multi, row, id);
        if (detail == null || detail.IconTex.Length == 0) return map;
        // The icon path's last extension is replaced by .tex before hashing, e.g. icons/axe.dds
        // hashes as icons/axe.tex; a path whose only dot is its first character keeps it and gets
        // .tex appended.
        string path = detail.IconTex;
        int dot = path.LastIndexOf('.');
        if (dot > 0) path = path[..dot];
        uint hash = Engine_GameHash.ResourcePath(path + ".tex");
        // Both texture keys get the same hash.
        map[ItemImage] = hash;
        map[EquipmentItemImage] = hash;
        return map;
    }

    /// <summary>The page's item mesh: the record's preview mesh, else its worn model, else its
    /// model, with the record's preview transform.</summary>
    public static Fable2Bridge.UiPreviewObject? Preview(uint screenId, Engine_UiExpandableMenu.Item? row)
    {
        // A gated row is logged as having no candidate; row may be null here, so the message uses
        // null-conditional access.
        if (row == null || string.IsNullOrEmpty(row.Name)
            || row.EventType == SubmenuEventType || row.EventType == SpellAssignEventType)
        {
            ReportPreview($"'{row?.Name}' type {row?.EventType}: no candidate");
            return null;
        }
        GdbMulti? multi = Engine_GameGdb.Database;
        if (multi == null) return null;
        uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
        // On the furniture screen the record comes from Engine_UiFurniturePage, and a null there
        // means no preview.
        ItemDetail? detail = screenId == FurnitureScreenId
            ? Engine_UiFurniturePage.PreviewRecord(row) is { } record
                ? Engine_ItemDetails.BuildOne(multi, record)
                : null
            : Resolve(multi, row, id);
        if (detail == null)
        {
            ReportPreview($"'{row.Name}' id {id:X8}: no record");
            return null;
        }
        // Mesh is the first non-zero of preview mesh, worn model and model; if all are zero the
        // decision is still logged and no object is returned.
        uint mesh = detail.PreviewMesh != 0 ? detail.PreviewMesh
            : detail.WornModelPathHash != 0 ? detail.WornModelPathHash
            : detail.ModelPathHash;
        ReportPreview($"'{row.Name}' → mesh 0x{mesh:X8} " +
            $"(stated {detail.PreviewMesh:X8}, worn {detail.WornModelPathHash:X8}, " +
            $"model {detail.ModelPathHash:X8}) scale {detail.PreviewScale} axis " +
            $"{detail.PreviewRotationAxis} at {detail.PreviewTranslation}");
        if (mesh == 0) return null;
        // Translation, rotation, scale and axis come straight from the record's preview fields,
        // and the row's Instance is passed along.
        return new Fable2Bridge.UiPreviewObject(screenId,
            mesh,
            0,
            detail.PreviewTranslation,
            detail.PreviewRotation,
            detail.PreviewScale,
            detail.PreviewRotationAxis,
            row.Instance);
    }

    /// <summary>
    /// An outfit row is recognised by its command prefix; a null command is not an outfit.
    /// </summary>
    private static bool IsOutfitRow(Engine_UiExpandableMenu.Item row)
        => row.Command?.StartsWith("Inventory:outfit:", StringComparison.Ordinal) == true;

    /// <summary>
    /// Prints only when the decision text differs from the last one, so repeated calls for the same
    /// row log once.
    /// </summary>
    private static void ReportPreview(string decided)
    {
        if (_previewReported != decided)
        {
            _previewReported = decided;
            GD.Print($"[item-preview] {decided}");
        }
    }

    /// <summary>
    /// Returns an empty string for a null database, an empty tag or a tag not found, so callers
    /// never get null.
    /// </summary>
    private static string Babel(Engine_BabelDatabase? strings, string tag)
    {
        if (strings == null || string.IsNullOrEmpty(tag) || !strings.TryGetString(tag, out string text))
            return string.Empty;
        return text;
    }

    /// <summary>
    /// Star rating of a shop row's item, from its bare definition stats; zero for non-shop rows,
    /// with no database, or when no record resolves.
    /// </summary>
    public static int ShopRating(Engine_UiExpandableMenu.Item? row, Engine_BabelDatabase? strings)
    {
        if (row == null || (row.EventType != BuyEventType && row.EventType != SellEventType))
            return 0;
        GdbMulti? multi = Engine_GameGdb.Database;
        if (multi == null) return 0;
        uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
        ItemDetail? detail = Resolve(multi, row, id);
        return detail == null ? 0 : Engine_UiItemStats.For(
            detail.DefinitionHash != 0 ? detail.DefinitionHash : detail.RecordHash, strings, null).Rating;
    }

    /// <summary>
    /// Returns the rating under StarRating only when it is positive, else the shared empty map;
    /// unlike ShopRating, any row that resolves is rated, shop or not.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Slides(Engine_UiExpandableMenu.Item? row, Engine_BabelDatabase? strings)
    {
        if (row == null || string.IsNullOrEmpty(row.Name))
            return Engine_UiPageProviders.NoSlides;
        GdbMulti? multi = Engine_GameGdb.Database;
        if (multi == null) return Engine_UiPageProviders.NoSlides;
        uint id = (uint)((row.IdHigh << 16) | (row.IdLow & 0xFFFF));
        ItemDetail? detail = Resolve(multi, row, id);
        if (detail == null) return Engine_UiPageProviders.NoSlides;
        uint definition = detail.DefinitionHash != 0 ? detail.DefinitionHash : detail.RecordHash;
        int rating = Engine_UiItemStats.For(definition, strings, null).Rating;
        return rating <= 0
            ? Engine_UiPageProviders.NoSlides
            : new Dictionary<string, int>(StringComparer.Ordinal) { [StarRating] = rating };
    }
}
