namespace Peldelix.Titles.Fable2;

using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Text;
using Peldelix.Ui;

/// <summary>
/// The hero's inventory as menu rows: one page per category, each row carrying the act
/// picking it triggers, and the same items as plain data for mod pages.
/// </summary>
public static partial class Engine_UiInventorySource
{
    /// <summary>What a mod row shows of an item, cached per record.</summary>
    readonly record struct ModItemFacts(
        string Name,
        string Description,
        string Icon,
        string Model,
        string[] Pieces,
        int Category,
        int Value,
        int WeaponClass,
        Engine_UiItemStats.Stats Stats,
        bool Usable,
        Vector3 Rotation,
        int RotationAxis
    );

    /// <summary>
    /// Item facts per record id, good only while the language, mod text, string tables and database
    /// in _factsFor stay the same.
    /// </summary>
    static readonly Dictionary<uint, ModItemFacts> ModFacts = new();
    /// <summary>
    /// The language, mounted mod text, string tables and database the cached facts were read under.
    /// </summary>
    static (string Tongue, object Module, object Text, object Globals) _factsFor;

    /// <summary>The acts a player's own inventory triggers, followed by the player and a colon.</summary>
    public const string PlayerInventoryAction = "InventoryFor:";

    /// <summary>The name this source is registered under.</summary>
    public const string SourceName = "inventory";

    /// <summary>A player's inventory as one dictionary per listable item, for a mod page.</summary>
    public static Godot.Collections.Array ModItems(int player)
    {
        var rows = new Godot.Collections.Array();
        var globals = Globals;
        if (globals == null)
            return rows;
        // A fresh tuple compared element by element with Equals, so any change to one of the four
        // drops every cached fact.
        var epoch = (Tongue: Engine_GameCulture.Current, Module: (object)Peldelix.Mods.ModText.Mounted, Text: (object)Strings, Globals: (object)globals);
        if (!epoch.Equals(_factsFor))
        {
            // Same invalidation as Strings: a language swap rewrites Name, Description and Model.
            ModFacts.Clear();
            _factsFor = epoch;
        }

        // A first pass collects held and worn ids over the whole list, so a suit can count pieces
        // listed after it.
        var worn = new HashSet<uint>();
        var records = new List<Fable2Bridge.InventoryRecord>();
        var held = new HashSet<uint>();
        foreach (var (record, wornHere) in Fable2Bridge.GetPlayerInventory(player))
        {
            records.Add(record);
            held.Add(record.RecordId);
            if (wornHere)
                worn.Add(record.RecordId);
        }

        foreach (var record in records)
        {
            if (!Listable(record, false))
                continue;
            var facts = FactsOf(record);
            // The record's own category wins; FactsOf gives -1 where the database states none.
            var category = record.Category >= 0 ? record.Category : facts.Category;
            var isWorn = worn.Contains(record.RecordId);
            if (category == Category.Suits)
            {
                // No game flag for an outfit, so state falls out of its pieces; a suit
                // with none carried has no row to earn.
                var pieces = 0;
                var have = 0;
                foreach (var piece in Engine_UiItemStats.SuitPieces(record.RecordId))
                {
                    if (held.Contains(piece))
                    {
                        pieces++;
                        have += worn.Contains(piece) ? 1 : 0;
                    }
                }
                if (pieces == 0)
                    continue;
                // Only pieces carried count: with three carried and two worn, the outfit is not
                // worn.
                isWorn = have == pieces;
            }

            var lines = new Godot.Collections.Array();
            foreach (var line in facts.Stats.Lines)
                lines.Add(new Godot.Collections.Dictionary { ["label"] = line.Label, ["value"] = line.Value });
            rows.Add(new Godot.Collections.Dictionary
            {
                ["definition"] = "0x" + record.RecordId.ToString("X8",
                    System.Globalization.CultureInfo.InvariantCulture),
                ["count"] = record.Count,
                ["category"] = category,
                ["name"] = facts.Name,
                ["description"] = facts.Description,
                ["icon"] = facts.Icon,
                ["model"] = facts.Model,
                ["pieces"] = facts.Pieces,
                ["rotation"] = facts.Rotation,
                ["rotation_axis"] = facts.RotationAxis,
                ["value"] = facts.Value,
                ["rating"] = facts.Stats.Rating,
                [UsableOperation] = facts.Usable,
                ["worn"] = isWorn,
                ["weapon_class"] = facts.WeaponClass,
                ["new"] = !record.Viewed,
                ["lines"] = lines,
            });
        }
        return rows;
    }

    static ModItemFacts FactsOf(Fable2Bridge.InventoryRecord record)
    {
        // Facts built without string tables are never stored, so those are rebuilt on every call.
        if (ModFacts.TryGetValue(record.RecordId, out var cached))
            return cached;

        var name = DisplayNameOf(Globals!, record.RecordId);
        // No display name: the row's own label, counted as a single item.
        if (name.Length == 0)
        {
            var plain = record;
            // A count of 1 keeps the "xN" suffix out of a name cached per record while the count
            // changes.
            plain = plain with { Count = 1 };
            name = LabelOf(plain, NameTagOf(record));
        }
        // A label that is still the bare tag gets one more try in the text banks.
        if (name == NameTagOf(record)
            && Engine_BnkTextBankLoader.TryLookup(Engine_GameHash.Fnv1("TEXT_" + name), out var uppercased)
            && uppercased.Length != 0)
            name = uppercased;
        // Empty when the item has no DescriptionTag, no string tables, or a tag the tables lack.
        var descriptionTag = ItemString(record.RecordId, DescriptionField);
        var description = Strings is { } babel && descriptionTag.Length != 0
            && babel.TryGetString(descriptionTag, out var text)
                ? text
                : string.Empty;
        // Zero when the item has no shop component or that component states no BasePrice.
        var value = TryComponent(record.RecordId, ShopField, out var shop)
            && Globals!.TryFindInherited(shop, PriceField, 1, out _, out var price, out _)
                ? (int)price
                : 0;
        var category = TryItemNumber(record.RecordId, CategoryField, out var numeric)
            ? (int)numeric
            : -1;
        var suitParts = new List<string>();
        foreach (var piece in Engine_UiItemStats.SuitPieces(record.RecordId))
        {
            var model = ModelOf(piece);
            if (model != null && model.Length > 0)
                suitParts.Add(model);
        }
        var equipment = Peldelix.Equipment.Engine_ItemDetails.BuildOne(Globals!, record.RecordId);
        // An outfit previews half a turn about x; anything else uses its own preview rotation, or
        // none.
        var rotation = suitParts.Count > 0 ? new Vector3(Mathf.Pi, 0f, 0f) : equipment?.PreviewRotation ?? Vector3.Zero;
        var facts = new ModItemFacts(
            name,
            description,
            IconOf(record),
            ModelOf(record.RecordId),
            suitParts.ToArray(),
            category,
            value,
            WeaponClassOf(record.RecordId),
            Engine_UiItemStats.For(record.RecordId, Strings, null),
            Acts(UseOperation, record),
            rotation,
            equipment?.PreviewRotationAxis ?? 0);
        // Stored only with string tables set, so a name read without them is not kept.
        if (Strings != null)
            ModFacts[record.RecordId] = facts;
        return facts;
    }

    static string ModelOf(uint record)
    {
        var detail = Peldelix.Equipment.Engine_ItemDetails.BuildOne(Globals!, record);
        // The preview mesh first, then the worn model, then the plain model; a zero hash or an
        // unknown path gives empty.
        var hash = detail == null ? 0u
            : detail.PreviewMesh != 0u ? detail.PreviewMesh
            : detail.WornModelPathHash != 0u ? detail.WornModelPathHash
            : detail.ModelPathHash;
        return hash == 0u ? string.Empty : Peldelix.Bnk.AssetHashIndex.PathForHash(hash) ?? string.Empty;
    }

    /// <summary>
    /// What picking a mod row does: the inventory act for the item, with the owner
    /// prefixed. Null means there is no act and the page opens instead.
    /// </summary>
    public static string? ModAction(string operation, uint record, int category, int player = 0)
    {
        // Only players 1 and 2 get an owner prefix; 0 or any other value acts on the hero, e.g.
        // player 2 with use on 5 gives "InventoryFor:2:use:5".
        var prefix = player is 1 or 2
            ? FormattableString.Invariant($"{PlayerInventoryAction}{player}:")
            : InventoryAction;
        switch (operation)
        {
            case UseOperation:
            case EquipOperation:
            case WearOperation:
            case OutfitOperation:
                return FormattableString.Invariant($"{prefix}{operation}:{record}");
            case "remove":
                // Suits have no single slot to empty, and a category without a none row has none
                // either; hats give "Inventory:unequip:91".
                return category == Category.Suits || !NoneRows.TryGetValue(category, out var none)
                    ? null
                    : FormattableString.Invariant($"{prefix}unequip:{none.Slot}");
            default:
                return null;
        }
    }

    static readonly uint DescriptionField = Engine_GameHash.Fnv1("DescriptionTag");
    static readonly uint ShopField = Engine_GameHash.Fnv1("ShopItemComponent");
    static readonly uint PriceField = Engine_GameHash.Fnv1("BasePrice");
    static readonly uint CategoryField = Engine_GameHash.Fnv1("Category");

    /// <summary>The last reading of <see cref="Rows"/>, for the log.</summary>
    public static string Report { get; private set; } = "not read yet";

    static GdbMulti? _globals;

    /// <summary>
    /// The database items are read from: the one set here, else the game's own once it
    /// is loaded.
    /// </summary>
    public static GdbMulti? Globals
    {
        // Setting null falls back to the game's database again.
        get => _globals ?? Engine_GameGdb.Database;
        set => _globals = value;
    }

    /// <summary>The string tables names and descriptions are read through.</summary>
    public static Engine_BabelDatabase? Strings { get; set; }

    /// <summary>Prefix of the acts a row triggers on the hero's inventory.</summary>
    public const string InventoryAction = "Inventory:";

    static readonly uint NameTagField = Engine_GameHash.Fnv1("NameTag");
    const string WearOperation = "wear";
    const string OutfitOperation = "outfit";
    static readonly uint RatingField = Engine_GameHash.Fnv1("Rating");
    static readonly uint IconField = Engine_GameHash.Fnv1("IconGraphic");
    static readonly uint VisibleField = Engine_GameHash.Fnv1("VisibleInGUI");
    static readonly uint UsableField = Engine_GameHash.Fnv1("UsableFromInventory");
    static readonly uint InventoryComponentField = Engine_GameHash.Fnv1("InventoryItemComponent");
    static readonly uint GiftComponentField = Engine_GameHash.Fnv1("GiftComponent");
    static readonly uint CanBeGiftField = Engine_GameHash.Fnv1("CanBeGift");
    static readonly uint RemoverField = Engine_GameHash.Fnv1("IsAugmentRemover");
    static readonly uint RemovableField = Engine_GameHash.Fnv1("CanHaveAugmentsRemoved");
    const string UseOperation = "use";
    const string EquipOperation = "equip";

    /// <summary>A mod's page of usable items: <c>usable:player:categories</c>.</summary>
    public const string UsableOperation = "usable";

    /// <summary>The dye menu: a mode, then the dye and the parts it can colour.</summary>
    public const string DyeOperation = "dye";

    /// <summary>An augmentation flow: the items with a free slot for the augment.</summary>
    public const string AugmentOperation = "augment";

    /// <summary>The strip flow: the items with augments a remover can take off.</summary>
    public const string AugmentRemoveOperation = "augmentremove";

    /// <summary>That flow on its second leg: the augment it applies, up for one slot.</summary>
    public const string AugmentSelectOperation = "augmentselect";

    /// <summary>The strip flow on its second leg: the garment, up for one removal.</summary>
    public const string RemoverSelectOperation = "augmentremoverselect";

    /// <summary>
    /// Also the icon of the worn hair, beard and moustache rows on dye pages.
    /// </summary>
    const string NoneRowIcon = "Art\\GUI\\WheelIcons\\icon_world_map.tga";

    /// <summary>The rating shown where an item has no rating of its own.</summary>
    const int AugmentedRating = 11;

    /// <summary>
    /// Shared empty result, handed back on every empty page.
    /// </summary>
    static readonly List<Ui.Engine_UiMenuSources.Row> None = new();

    // Per garment page: the none row's string suffix, the slot it empties and its row id.
    static readonly Dictionary<int, (string Level, int Slot, uint Flag)> NoneRows = new()
    {
        [Category.Suits] = ("SUITS", 90, 100090u),
        [Category.Hats] = ("HATS", 91, 100091u),
        [Category.Coats] = ("COATS", 92, 100092u),
        [Category.Shirts] = ("SHIRTS", 93, 100093u),
        [Category.Gloves] = ("GLOVES", 94, 100094u),
        [Category.Pants] = ("PANTS", 95, 100095u),
        [Category.Shoes] = ("SHOES", 96, 100096u),
        [Category.Accessories] = ("MASKS", 97, 100097u),
    };

    /// <summary>Every page this engine presents an item on, named as Fable shelved them.</summary>
    public static class Category
    {
        public const int Weapons = 1;
        public const int KeyItems = 2;
        public const int Gifts = 3;
        public const int Trophies = 4;
        public const int Food = 5;
        public const int Potions = 6;
        public const int Augmentations = 7;
        public const int Dyes = 8;
        public const int Hair = 9;
        public const int Beard = 10;
        public const int Moustache = 11;
        public const int Furniture = 15;
        public const int Books = 16;
        public const int Hats = 17;
        public const int Coats = 18;
        public const int Shirts = 19;
        public const int Gloves = 20;
        public const int Pants = 21;
        public const int Shoes = 22;
        public const int Accessories = 23;
        public const int Dog = 24;
        public const int Suits = 25;

        private const string Tag = "GUI_SCREEN_INVENTORY_CATEGORIES_";

        /// <summary>Every page but category 14 and the dog's carries a header row.</summary>
        public static bool HasHeaderRow(int category) => category is not 14 and not Dog;

        /// <summary>The string a page's heading reads, or empty for a page with no title.</summary>
        public static string TagOf(int category) => category switch
        {
            Weapons => Tag + "WEAPONS",
            KeyItems or Hair or Beard or Moustache or 12 or 13 or 26 => Tag + "TOOLS",
            Gifts => Tag + "GIFTS",
            Trophies => Tag + "TROPHIES",
            Food => Tag + "FOOD",
            Potions => Tag + "POTIONS",
            Augmentations => Tag + "AUGMENTATIONS",
            Dyes => Tag + "DYES",
            Furniture => Tag + "FURNITURE",
            Books => Tag + "BOOKS",
            Hats => Tag + "HATS",
            Coats => Tag + "COATS",
            Shirts => Tag + "SHIRTS",
            Gloves => Tag + "GLOVES",
            Pants => Tag + "PANTS",
            Shoes => Tag + "SHOES",
            Accessories => Tag + "MASKS",
            Suits => Tag + "SUITS",
            _ => string.Empty,
        };

        /// <summary>The plain name a page groups its rows under, or empty for none.</summary>
        public static string NameOf(int category) => category switch
        {
            Weapons => "Weapons",
            KeyItems or Hair or Beard or Moustache or 12 or 13 or 14 or 26 => "KeyItems",
            Gifts => "Gifts",
            Trophies => "Trophies",
            Food => "Food and Drink",
            Potions => "Potions",
            Augmentations => "Augmentations",
            Dyes => "Dyes",
            Furniture => "Furniture",
            Books => "Books",
            Hats => "Hats",
            Coats => "Coats",
            Shirts => "Shirts",
            Gloves => "Gloves",
            Pants => "Pants",
            Shoes => "Shoes",
            Accessories or Dog => "Accessories",
            Suits => "Suits",
            _ => string.Empty,
        };

        /// <summary>
        /// The categories that fold into the key items page. <see cref="TagOf"/> and
        /// <see cref="NameOf"/> carry the folder rows.
        /// </summary>
        public static readonly int[] KeyItemsFold = { KeyItems, Hair, Beard, Moustache, 12, 13, 14, 26 };
    }

    /// <summary>
    /// Every record on the hero's inventory that a page can be built from.
    /// <paramref name="argument"/> is a comma-separated category list, optionally behind an
    /// operation: <c>wear:17</c>, <c>gift:3</c>, <c>dye:9,10</c>. A bare augment operation
    /// lists every augmentable item.
    /// </summary>
    public static IReadOnlyList<Ui.Engine_UiMenuSources.Row> Rows(string argument)
    {
        // A mod's page reads "usable:player:categories" and lists what that player can use.
        var mod = argument == UsableOperation || argument.StartsWith(UsableOperation + ":", StringComparison.Ordinal);
        var player = 0;
        if (mod)
        {
            // "usable:2:6,5" gives player 2 and "use:6,5"; "usable" or "usable:2" gives "use:",
            // which lists every category.
            var tail = argument.Length > UsableOperation.Length ? argument[(UsableOperation.Length + 1)..] : string.Empty;
            var split = tail.IndexOf(':');
            // A player that does not parse reads as 0.
            int.TryParse(split < 0 ? tail : tail[..split], out player);
            argument = UseOperation + ":" + (split < 0 ? string.Empty : tail[(split + 1)..]);
        }
        var inventory = mod ? Engine_UiModListSources.Inventory(player) : Fable2Bridge.GetHeroInventory();
        var worn = new HashSet<uint>();
        var wornCategories = new HashSet<int>();
        foreach (var (record, category) in Peldelix.Host.HostBridge.GetWornItems())
        {
            worn.Add(record);
            wornCategories.Add(category);
        }

        // Returns before the operation is split, so an empty inventory leaves dye and augment
        // pages empty too.
        if (inventory.Count == 0)
        {
            Report = "the hero states no inventory";
            Say(argument, Report);
            return None;
        }

        // Must precede ParseCategories: "wear:17" splits to operation "wear" and categories "17".
        var operation = SplitOperation(ref argument);
        var wanted = ParseCategories(argument);
        if (operation == DyeOperation)
            return DyeTargets(argument, wanted, inventory);
        if (operation == AugmentOperation)
            return AugmentTargets(inventory);
        if (operation == AugmentRemoveOperation)
            return AugmentRemoveTargets(inventory);
        // "17,18" names two groups and groups; "9,10" both fold into key items, so one group,
        // ungrouped. No category list always groups.
        var grouped = GroupsIn(wanted) > 1;
        var rows = new List<Ui.Engine_UiMenuSources.Row>(inventory.Count);
        var skipped = 0;
        var untagged = 0;
        var giftless = 0;
        var givenAway = 0;
        // Built before the loop so a suit sees its pieces anywhere in the list.
        var known = new HashSet<uint>();
        foreach (var record in inventory)
            known.Add(record.RecordId);
        var seenSuits = new HashSet<uint>();
        var unstocked = 0;
        // None rows go first, ahead of every item row.
        AddNoneRows(operation, wanted, wornCategories, grouped, rows);
        foreach (var record in inventory)
        {
            if (wanted != null && !wanted.Contains(record.Category))
                continue;
            if (!Listable(record, wanted != null && wanted.Contains(record.Category)))
            {
                skipped++;
                continue;
            }
            // A remover picked on the select leg opens the strip flow instead.
            var rowOperation = operation;
            if (operation == AugmentSelectOperation && TryItemField(record.RecordId, RemoverField, 0, out var removes)
                && removes != 0u)
                rowOperation = RemoverSelectOperation;
            // An outfit is worn whole, and only once one of its pieces is carried.
            if (record.Category == Category.Suits && operation == WearOperation)
            {
                // A suit listed more than once gets one row.
                if (!seenSuits.Add(record.RecordId))
                {
                    skipped++;
                    continue;
                }
                var stocked = false;
                foreach (var piece in Engine_UiItemStats.SuitPieces(record.RecordId))
                {
                    if (known.Contains(piece))
                    {
                        stocked = true;
                        break;
                    }
                }
                if (!stocked)
                {
                    unstocked++;
                    continue;
                }
                rowOperation = OutfitOperation;
            }
            // The dog's gear is equipped rather than worn.
            if (record.Category == Category.Dog && operation == WearOperation)
                rowOperation = EquipOperation;
            // A gift must be giftable, and not the only copy of a garment the hero wears.
            if (operation == "gift")
            {
                if (record.Category == Category.Suits)
                {
                    skipped++;
                    continue;
                }
                // Weapons and hats through shoes only; a second copy of a worn garment may still
                // be given.
                if (WearableCategory(record.Category) && record.Count <= 1 && worn.Contains(record.RecordId))
                {
                    givenAway++;
                    continue;
                }
                if (!CanBeGift(record.RecordId))
                {
                    giftless++;
                    continue;
                }
            }
            // A mod page lists only what its operation can act on.
            if (mod && !Acts(rowOperation, record))
            {
                skipped++;
                continue;
            }

            var label = NameTagOf(record);
            var text = LabelOf(record, label);
            if (label.Length == 0)
                untagged++;
            // Only hats through accessories are flagged worn here; weapons, suits and dog gear
            // never are.
            var isWorn = record.Category is >= Category.Hats and <= Category.Accessories
                && worn.Contains(record.RecordId);
            rows.Add(new Ui.Engine_UiMenuSources.Row(
                mod ? global::Peldelix.Mods.ModRowSubject.ItemRow(record.RecordId)
                    : label.Length != 0 ? label : $"Item:{record.RecordId:X8}",
                text,
                IconOf(record),
                EventType: 0,
                Id: record.RecordId,
                Rating: RatingOf(record),
                Committable: false,
                Ghosted: false,
                // Mod rows list only; they carry no act.
                Command: !mod && Acts(rowOperation, record)
                    ? InventoryAction + rowOperation + ":" + record.RecordId : null,
                Group: grouped ? Category.NameOf(record.Category) : string.Empty,
                GroupTag: grouped ? Category.TagOf(record.Category) : string.Empty,
                IsHeader: false,
                Emphasised: isWorn,
                Counted: true,
                Unviewed: !record.Viewed,
                Emphasis: Ui.Engine_UiMenuConstants.Emphasis.None,
                HostOnly: false,
                FromMod: mod,
                Instance: record.Item));
        }

        // Each skip reason appears only when its count is non-zero.
        Report = $"{rows.Count} row(s) from {inventory.Count} inventory record(s)"
               + (wanted == null ? string.Empty : $" in categor(y/ies) {argument}")
               + (skipped == 0 ? string.Empty : $", {skipped} not listable")
               + (giftless == 0 ? string.Empty : $", {giftless} not giftable")
               + (givenAway == 0 ? string.Empty : $", {givenAway} already worn")
               + (unstocked == 0 ? string.Empty : $", {unstocked} outfit(s) with no piece carried")
               + (untagged == 0 ? string.Empty : $", {untagged} with no NameTag");
        Say(argument, Report);
        return rows;
    }

    /// <summary>What the emitter prints beside the row count, once per distinct reading.</summary>
    static void Say(string argument, string report)
    {
        // Prints once per argument and again only when the report for it changes.
        if (Said.TryGetValue(argument, out var printed) && printed == report)
            return;
        Said[argument] = report;
        GD.Print($"[inventory-source] '{argument}': {report}");
    }

    /// <summary>
    /// One entry per distinct argument ever reported.
    /// </summary>
    static readonly Dictionary<string, string> Said = new(StringComparer.Ordinal);

    /// <summary>Whether a row's operation acts on the record: use needs the usable flag.</summary>
    static bool Acts(string operation, Fable2Bridge.InventoryRecord record)
    {
        // An empty operation is a plain listing and triggers nothing.
        if (operation.Length == 0)
            return false;
        if (operation != UseOperation)
            return true;
        // A missing usable flag counts as not usable.
        return TryItemField(record.RecordId, UsableField, 0, out var usable) && usable != 0u;
    }

    /// <summary>
    /// Takes the operation qualifier off a category list. A leading number is a category
    /// and stays where it is, so <c>"wear"</c> alone keeps its old meaning of every category.
    /// </summary>
    static string SplitOperation(ref string argument)
    {
        // "wear:17,18" returns "wear" with "17,18" left; "wear" has no colon, returns empty and
        // parses to no category, so every category lists.
        var split = argument.IndexOf(':');
        // A bare augment page; every other operation is qualified and splits below.
        if (split < 0)
        {
            if (argument == AugmentOperation || argument == AugmentRemoveOperation)
            {
                var bare = argument;
                argument = string.Empty;
                return bare;
            }
            return string.Empty;
        }
        var prefix = argument[..split];
        // A numeric or empty prefix is no operation, and the argument is left whole.
        if (prefix.Length == 0 || int.TryParse(prefix, out _))
            return string.Empty;
        argument = argument[(split + 1)..];
        return prefix;
    }

    /// <summary>How many page groups a category request names; a word no page answers names none.</summary>
    static int GroupsIn(HashSet<int>? wanted)
    {
        // No category list means every group, so such a page always groups.
        if (wanted == null)
            return int.MaxValue;
        var groups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var category in wanted)
        {
            var name = Category.NameOf(category);
            if (name.Length != 0)
                groups.Add(name);
        }
        return groups.Count;
    }

    /// <summary>Comma-separated category ids; empty or all-non-numeric means "everything".</summary>
    static HashSet<int>? ParseCategories(string argument)
    {
        if (argument.Length == 0)
            return null;
        var result = new HashSet<int>();
        // "a, 17 ,x" gives {17}; parts that do not parse are dropped without a word.
        foreach (var part in argument.Split(','))
            if (int.TryParse(part.Trim(), out var id))
                result.Add(id);
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Many records are not player items at all but scripted scrolls, chests and the like,
    /// whose <c>VisibleInGUI</c> is false. With no database or no flag, everything lists.
    /// </summary>
    static bool Listable(Fable2Bridge.InventoryRecord record, bool asked)
    {
        if (Globals == null)
            return true;
        // Only an explicit zero hides a record; no inventory component or no flag lists it.
        return !TryItemField(record.RecordId, VisibleField, 0, out var value) || value != 0;
    }

    static string NameTagOf(Fable2Bridge.InventoryRecord record) => ItemString(record.RecordId, NameTagField);

    static string LabelOf(Fable2Bridge.InventoryRecord record, string tag)
    {
        if (Globals is { } items)
        {
            var taught = DisplayNameOf(items, record.RecordId);
            // The display name wins over the tag, e.g. "Apple x3" for three.
            if (taught.Length != 0)
                return record.Count > 1 ? $"{taught} x{record.Count}" : taught;
        }
        // Without a display name: the tag through the string tables, the tag, then the hex id.
        var name = tag.Length != 0 && Strings is { } babel
            && babel.TryGetString(tag, out var text) && text.Length != 0
                ? text
                : tag.Length != 0 ? tag : FormattableString.Invariant($"0x{record.RecordId:X8}");
        // On this path a suit never shows its count.
        return record.Count <= 1 || record.Category == Category.Suits ? name : $"{name} x{record.Count}";
    }

    // Names once read, kept for the database and text bank they were read from.
    static readonly Peldelix.Ui.Engine_UiIdentityCache<uint, string> DisplayNames = new(null);

    /// <summary>The name a page gives the item, or empty where it only has its label.</summary>
    static string DisplayNameOf(GdbMulti gdb, uint recordId)
    {
        var banks = Engine_BnkTextBankLoader.Shared;
        // Keyed on the database and text bank too, so a swap of either reads the name afresh.
        if (DisplayNames.TryGet(recordId, out var known, gdb, banks))
            return known;
        known = string.Empty;
        var description = Peldelix.Equipment.Engine_ItemDetails.BuildOne(gdb, recordId);
        if (description != null)
        {
            var displayName = Peldelix.Equipment.Engine_ItemNames.DisplayNameOf(description);
            // An item naming itself its own label has no name worth any language.
            if (!string.IsNullOrEmpty(displayName) && displayName != description.Label)
                known = displayName;
        }
        // Empty results are stored too, so a nameless item is not rebuilt each time.
        DisplayNames.Put(recordId, known, gdb, banks);
        return known;
    }

    static string IconOf(Fable2Bridge.InventoryRecord record) => ItemString(record.RecordId, IconField);

    static int RatingOf(Fable2Bridge.InventoryRecord record)
    {
        int category = record.Category;
        // Augmentations, dyes, books and outfits show no rating; weapons and accessories
        // show their augment slots.
        if (category is Category.Augmentations or Category.Dyes or Category.Books)
            return AugmentedRating;
        if (category == Category.Suits)
            return AugmentedRating;
        if (category is Category.Weapons or Category.Accessories)
            return Engine_UiItemStats.AugmentSlotCode(record.RecordId, Fable2Bridge.GetItemAugments(record.RecordId));
        if (!TryItemNumber(record.RecordId, RatingField, out var value))
            return AugmentedRating;
        // The stored rating is doubled: a Rating of 3 shows as 6.
        return (int)value * 2;
    }

    static bool TryComponent(uint entity, uint field, out GdbCursor cursor)
    {
        cursor = default;
        var gdb = Globals;
        // A zero reference counts as no component.
        return gdb != null
            && gdb.TryLookup(entity, out var start)
            && gdb.TryFindInherited(start, field, 6, out _, out var reference, out _)
            && reference != 0
            && gdb.TryLookup(reference, out cursor);
    }

    /// <summary>
    /// Field type 1 is tried first, then 5; the first hit wins.
    /// </summary>
    static bool TryItemNumber(uint entity, uint field, out uint value) => TryItemField(entity, field, 1, out value)
        || TryItemField(entity, field, 5, out value);

    static bool TryItemField(uint entity, uint field, int type, out uint value)
    {
        value = 0;
        return TryComponent(entity, InventoryComponentField, out var component)
            && Globals!.TryFindInherited(component, field, type, out _, out value, out _);
    }

    /// <summary>
    /// The field holds a reference, resolved to its name; empty when the field is absent.
    /// </summary>
    static string ItemString(uint entity, uint field) => TryItemField(entity, field, 4, out var reference)
        ? Globals!.NameOf(reference)
        : string.Empty;

    static bool CanBeGift(uint entity)
    {
        return TryComponent(entity, GiftComponentField, out var gift)
            && Globals!.TryFindInherited(gift, CanBeGiftField, 0, out _, out var value, out _)
            && value != 0;
    }

    /// <summary>Weapons and the six garment pages from hats to shoes.</summary>
    static bool WearableCategory(int category) =>
        category == Category.Weapons || category is >= Category.Hats and <= Category.Shoes;

    static IReadOnlyList<Ui.Engine_UiMenuSources.Row> AugmentRemoveTargets(List<Fable2Bridge.InventoryRecord> records)
    {
        var remover = Engine_UiAugmentFlow.Remover;
        // No remover picked means no strip page.
        if (remover == 0u)
            return None;
        var rows = new List<Ui.Engine_UiMenuSources.Row>();
        var seen = new HashSet<uint>();
        var bare = 0;
        foreach (var record in records)
        {
            // A record listed twice gets one row.
            if (!seen.Add(record.RecordId) || !Listable(record, asked: true))
                continue;
            // Only items stating CanHaveAugmentsRemoved as non-zero qualify.
            if (!TryItemField(record.RecordId, RemovableField, 0, out var removable) || removable == 0u)
                continue;
            var augments = Fable2Bridge.GetItemAugments(record.RecordId);
            if (augments == null || augments.Length == 0)
            {
                // Nothing to strip; only counted.
                bare++;
                continue;
            }
            var tag = NameTagOf(record);
            rows.Add(new Ui.Engine_UiMenuSources.Row(
                (tag.Length != 0 ? tag : $"Item:{record.RecordId:X8}") + ":augmentremove",
                LabelOf(record, tag),
                IconOf(record),
                EventType: 0,
                Id: record.RecordId,
                Rating: Engine_UiItemStats.AugmentSlotCode(record.RecordId, augments),
                Committable: false,
                Ghosted: false,
                Command: $"{InventoryAction}{AugmentRemoveOperation}:{remover}:{record.RecordId}",
                Group: string.Empty,
                GroupTag: string.Empty,
                IsHeader: false,
                Emphasised: false,
                Counted: true,
                Unviewed: false,
                Emphasis: Ui.Engine_UiMenuConstants.Emphasis.None,
                HostOnly: false,
                FromMod: false,
                Instance: 0u));
        }
        Say(AugmentRemoveOperation, $"{rows.Count} strip row(s) for remover 0x{remover:X8}, {bare} without an augment");
        return rows;
    }

    static IReadOnlyList<Ui.Engine_UiMenuSources.Row> AugmentTargets(List<Fable2Bridge.InventoryRecord> records)
    {
        var augment = Engine_UiAugmentFlow.Augment;
        // No augment picked means no target page.
        if (augment == 0u)
            return None;
        var rows = new List<Ui.Engine_UiMenuSources.Row>();
        var seen = new HashSet<uint>();
        var full = 0;
        foreach (var record in records)
        {
            if (!seen.Add(record.RecordId) || !Listable(record, asked: true))
                continue;
            // An item with no slots is not augmentable; one with every slot used is only counted.
            var augments = Fable2Bridge.GetItemAugments(record.RecordId) ?? Array.Empty<(uint, uint)>();
            var (slots, used) = Engine_UiItemStats.AugmentSlotUse(record.RecordId, augments);
            // Items with no slot at all are left out without being counted.
            if (slots <= 0)
                continue;
            if (used >= slots)
            {
                full++;
                continue;
            }
            var tag = NameTagOf(record);
            rows.Add(new Ui.Engine_UiMenuSources.Row(
                (tag.Length != 0 ? tag : $"Item:{record.RecordId:X8}") + ":augment",
                LabelOf(record, tag),
                IconOf(record),
                EventType: 0,
                Id: record.RecordId,
                Rating: Engine_UiItemStats.AugmentSlotCode(record.RecordId, augments),
                Committable: false,
                Ghosted: false,
                Command: $"{InventoryAction}{AugmentOperation}:{augment}:{record.RecordId}",
                Group: string.Empty,
                GroupTag: string.Empty,
                IsHeader: false,
                Emphasised: false,
                Counted: true,
                Unviewed: false,
                Emphasis: Ui.Engine_UiMenuConstants.Emphasis.None,
                HostOnly: false,
                FromMod: false,
                Instance: 0u));
        }
        Say(AugmentOperation, $"{rows.Count} target row(s) for augment 0x{augment:X8}, {full} full");
        return rows;
    }

    // The label a record carries on the hero's pages; the hex id where the hero holds none.
    public static string LabelFor(uint recordId)
    {
        // The first matching record wins.
        foreach (var record in Fable2Bridge.GetHeroInventory())
            if (record.RecordId == recordId)
                return LabelOf(record, NameTagOf(record));
        return FormattableString.Invariant($"0x{recordId:X8}");
    }
}
