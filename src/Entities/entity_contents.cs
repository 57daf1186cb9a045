using System;
using System.Collections.Generic;
using Peldelix.Gdb;

namespace Peldelix.Entities;

/// <summary>One entity record's resolved contents — what the entity giver can hand over.</summary>
public static class Engine_EntityContents
{
    // Field-name hashes.
    public const uint ChestComponent = 932980137u; // Chest component (ref to a Chest_Data record or null)
    public const uint SilverKeysNeeded = 2986927129u; // Keys needed to open the chest
    public const uint DiggingSpotComponent = 1300883003u; // Digging_Spot_Component (dig spot / buried treasure)
    public const uint DiveSpotComponent = 1994571936u; // Dive_Spot_Component
    public const uint DogLeadToComponent = 165204413u; // Dog_Lead_To_Component (holes the dog can lead to)
    public const uint InventoryComponentA = 477985652u; // Inventory_Component (entity personal inventory)
    public const uint InventoryComponentB = 1940622186u; // Inventory component, alternate field
    public const uint InitialItems = 2619647245u; // List_Of_Inventory_Items of record-hash references
    public const uint ItemRepopulationData = 4260554298u; // Item_Repopulation_Data_Component
    public const uint PotentialItems = 1337227575u; // Loot table list (items that can spawn)
    public const uint ChanceOfRespawning = 2570820258u;
    public const uint CanBeStolenFrom = 4257428247u;
    public const uint CanRespawnItemsOnce = 3248254690u;
    public const uint CanRespawnRepeatedly = 1817315026u;
    public const uint ItemReference = 849810839u; // Item_Reference on a loot-table element
    public const uint LootWeight = 79724025u; // Floating point on a loot-table element
    public const uint MinFurnitureRating = 3438918092u;
    public const uint MaxFurnitureRating = 1184329142u;
    public const uint MinChapterProgress = 2882721595u;
    public const uint MaxChapterProgress = 2093432449u;
    public const uint InventoryItemComponent = 3274801411u; // Item record -> Inventory_Item_Component
    public const uint NameTag = 2505418492u; // Item name: String tag or reference to another record
    public const uint MoneyComponent = 3793401760u;
    public const uint Money = 2484895655u;
    public const uint RandomlyGeneratedItem = 2434915489u; // Item that rolls a random table onto the inventory
    public const uint RandomTableEntry = 2501663397u;      // Reference to an entry in the Random_Item_Lookup_Tables list
    public const string RandomItemLookupTables = "RandomItemLookupTables"; // Record holding every random table (named list)

    // Bookkeeping field skipped when walking lists.
    private const uint NameFieldHash = 1600329685u;

    /// <summary>Resolves every named entity's contents. saveMap is encode-hash → name.</summary>
    public static Dictionary<uint, EntityContentsInfo> Extract(GdbMulti multi,
        IReadOnlyList<KeyValuePair<uint, string>> saveMap, bool includeItemDetails = true)
    {
        // Only entities with something to give. includeItemDetails false skips the item
        // lists, the key count and the dog lead.
        var result = new Dictionary<uint, EntityContentsInfo>();
        foreach (var kvp in saveMap)
        {
            // Hashes with no record in any view are skipped.
            if (!multi.TryLookup(kvp.Key, out var entity)) continue;

            var info = new EntityContentsInfo { EntityName = kvp.Value };

            // ── Chest ──
            if (multi.TryFindInherited(entity, ChestComponent, (int)GdbFieldType.Reference, out _, out var chestRef, out _)
                && IsRef(chestRef))
            {
                info.HasChestComponent = true;
                // The chest still counts when its record or key count can't be read;
                // SilverKeysNeeded then keeps its default.
                if (includeItemDetails && multi.TryLookup(chestRef, out var chest)
                    && multi.TryFindInherited(chest, SilverKeysNeeded, -1, out _, out var keysRaw, out var keysType)
                    && IsIntType(keysType))
                {
                    // Only Int or Enum fields are taken, and the raw bits are read as a signed
                    // int, so 0xFFFFFFFF becomes -1.
                    info.SilverKeysNeeded = (int)keysRaw;
                }
            }

            // ── Dig / dive spots ──
            if (multi.TryFindInherited(entity, DiggingSpotComponent, (int)GdbFieldType.Reference, out _, out var digRef, out _)
                && IsRef(digRef)) info.IsDigSpot = true;
            if (multi.TryFindInherited(entity, DiveSpotComponent, (int)GdbFieldType.Reference, out _, out var diveRef, out _)
                && IsRef(diveRef)) info.IsDiveSpot = true;

            // ── Dog can lead to ──
            if (includeItemDetails
                && multi.TryFindInherited(entity, DogLeadToComponent, (int)GdbFieldType.Reference, out _, out var dogRef, out _)
                && IsRef(dogRef)) info.DogCanLeadTo = true;

            // ── Entity inventory (component spelled either way) ──
            uint invRef = 0;
            // The B field is tried only when A is absent from the whole inheritance chain; an A
            // that is present but empty does not fall back to B.
            if (!multi.TryFindInherited(entity, InventoryComponentA, (int)GdbFieldType.Reference, out _, out invRef, out _))
                multi.TryFindInherited(entity, InventoryComponentB, (int)GdbFieldType.Reference, out _, out invRef, out _);
            if (IsRef(invRef) && multi.TryLookup(invRef, out var inventory))
            {
                info.HasInventoryComponent = true;

                if (includeItemDetails)
                {
                    // Initial items: a named list of item record references.
                    if (multi.TryFindInherited(inventory, InitialItems, -1, out _, out var listRef, out
                        var listType) && (listType == GdbFieldType.Reference || listType == GdbFieldType.ResourceReference)
                        && IsRef(listRef))
                    {
                        ReadItemsList(multi, listRef, info.InitialItems);
                    }

                    // Repopulation data: flags plus the respawn loot table.
                    if (multi.TryFindInherited(inventory, ItemRepopulationData, (int)GdbFieldType.Reference, out _, out var repopRef, out _)
                        && IsRef(repopRef) && multi.TryLookup(repopRef, out var repop))
                    {
                        // Each flag is set only when its field exists with Bool type; otherwise
                        // info keeps its default.
                        ReadBool(multi, repop, CanBeStolenFrom, v => info.CanBeStolenFrom = v);
                        ReadBool(multi, repop, CanRespawnItemsOnce, v => info.CanRespawnItemsOnce = v);
                        ReadBool(multi, repop, CanRespawnRepeatedly, v => info.CanRespawnItemsRepeatedly = v);
                        // A missing or non-finite chance leaves ChanceOfRespawning untouched.
                        if (TryReadFloat(multi, repop, ChanceOfRespawning, out var chance))
                            info.ChanceOfRespawning = chance;
                        if (multi.TryFindInherited(repop, PotentialItems, -1, out _, out var tableRef, out
                            var tableType) && (tableType == GdbFieldType.Reference || tableType == GdbFieldType.ResourceReference)
                            && IsRef(tableRef))
                        {
                            ReadLootTable(multi, tableRef, info.PotentialItems);
                        }
                    }
                }
            }

            // An entity whose only content is DogCanLeadTo is not kept. Neither is one whose
            // inventory reference failed to look up and that has nothing else.
            if (info.HasInventoryComponent || info.HasChestComponent || info.IsDigSpot
                || info.IsDiveSpot || info.InitialItems.Count > 0 || info.PotentialItems.Count > 0)
            {
                // Keyed by encode hash, so a hash repeated in saveMap keeps the info built for its
                // last entry.
                result[kvp.Key] = info;
            }
        }
        return result;
    }

    /// <summary>Resolves one item record: name, money. Expands random-table items.</summary>
    public static void ReadItemInfo(GdbMulti multi, uint itemHash, ContentsItem item)
        => ReadItemInfo(multi, itemHash, item, expandRandom: true);

    /// <summary>Resolves one item record; skips the random-table scan unless asked for.</summary>
    public static void ReadItemInfo(GdbMulti multi, uint itemHash, ContentsItem item, bool expandRandom)
    {
        // Set before the lookup, so a caller still gets the hash when the record is missing;
        // nothing else is filled in then.
        item.RecordHash = itemHash;
        if (!multi.TryLookup(itemHash, out var itemRecord))
            return;

        // ── Name tag: String or Reference on Inventory_Item_Component ──
        if (multi.TryFindInherited(itemRecord, InventoryItemComponent, (int)GdbFieldType.Reference, out _, out var comp, out _)
            && IsRef(comp) && multi.TryLookup(comp, out var component)
            && multi.TryFindInherited(component, NameTag, -1, out _, out var tagRaw, out var tagType)
            && IsTagType(tagType) && IsRef(tagRaw))
        {
            item.NameTag = multi.NameOf(tagRaw);
            item.NameTagHash = tagRaw;
        }

        // ── Money: Integer on Money_Component ──
        if (multi.TryFindInherited(itemRecord, MoneyComponent, (int)GdbFieldType.Reference, out _, out var moneyComp, out _)
            && IsRef(moneyComp) && multi.TryLookup(moneyComp, out var money)
            && multi.TryFindInherited(money, Money, -1, out _, out var amountRaw, out var amountType)
            && IsIntType(amountType))
        {
            item.Money = (int)amountRaw;
        }

        // ── Random-item record contributes name + whole lookup pool as choices ──
        if (item.NameTag.Length == 0
            && multi.TryFindInherited(itemRecord, RandomlyGeneratedItem, (int)GdbFieldType.Reference, out _, out var randomRef, out var randomType)
            && IsRef(randomRef) && multi.TryLookup(randomRef, out var randomRecord)
            && multi.TryFindInherited(randomRecord, RandomTableEntry, -1, out _, out var tableRef, out var tableType)
            && IsTagType(tableType) && IsRef(tableRef))
        {
            string tableName = multi.NameOf(tableRef);
            if (tableName.Length > 0)
                item.NameTag = "Random (" + tableName + ")";
            if (expandRandom)
                ExpandRandomTable(multi, tableRef, item.RandomChoices);
        }

        // Last resort: the item record's own name.
        if (item.NameTag.Length == 0)
            item.NameTag = multi.NameOf(itemHash);
    }

    /// <summary>Expands a named random-item lookup table: one ContentsItem per entry,
    /// resolved by the same name+money rules as any loot entry.
    /// A hash that isn't a record may be a named list inside the table's host record.</summary>
    public static void ExpandRandomTable(GdbMulti multi, uint tableHash, List<ContentsItem> choices)
    {
        // The hash is tried first as a record, then as a named list field on the lookup-tables
        // host record.
        if (!multi.TryLookup(tableHash, out var table)
            && !TryResolveLookupTable(multi, tableHash, out table))
            return;

        foreach (var f in table.View.Fields(table.Record))
        {
            // At most 64 choices, counting any already in the list; later entries are dropped.
            if (choices.Count >= 64) return;
            // Bookkeeping field, not an entry.
            if (f.Hash == NameFieldHash) continue;
            if (!IsListRefType(f.Type)) continue;
            if (!IsRef(f.Raw)) continue;
            if (!multi.TryLookup(f.Raw, out var entry)) continue;

            // An entry is either the item record itself or a wrapper pointing at one through
            // Item_Reference; the wrapped reference wins when present.
            uint itemRef = f.Raw; // Reference-typed entries point at the item record itself.
            if (multi.TryFindInherited(entry, ItemReference, -1, out _, out var lootRef, out var lootType)
                && IsTagType(lootType) && IsRef(lootRef))
                itemRef = lootRef;

            var choice = new ContentsItem
            {
                EntryRecordHash = f.Raw,
                EntryLabel = multi.NameOf(f.Hash),
            };
            // expandRandom false means a table entry that is itself a random item gets its name
            // but no choices, so expansion stays one level deep.
            ReadItemInfo(multi, itemRef, choice, expandRandom: false);
            if (TryReadFloat(multi, entry, LootWeight, out var weight))
                choice.Weight = weight;
            choices.Add(choice);
        }
    }

    // The tables are named lists inside the Random_Item_Lookup_Tables host record.
    private static bool TryResolveLookupTable(GdbMulti multi, uint tableNameHash, out GdbCursor table)
    {
        // Scans every record of every view. The name match ignores case, and the first field whose
        // hash matches and resolves wins.
        foreach (var view in multi.Views)
            for (int i = 0; i < view.RecordCount; i++)
                if (view.RecordName(i).Equals(RandomItemLookupTables, StringComparison.OrdinalIgnoreCase))
                    foreach (var f in view.Fields(i))
                        if (f.Hash == tableNameHash && IsRef(f.Raw)
                            && multi.TryLookup(f.Raw, out table))
                            return true;
        table = default;
        return false;
    }

    /// <summary>Item record references stored directly as a named list of references.</summary>
    private static void ReadItemsList(GdbMulti multi, uint listHash, List<ContentsItem> items)
    {
        if (!multi.TryLookup(listHash, out var list)) return;
        foreach (var f in list.View.Fields(list.Record))
        {
            // At most 64 items, counting any already in the list.
            if (items.Count >= 64) return;
            if (f.Hash == NameFieldHash) continue; // bookkeeping, not an item
            // Besides Reference, String and ResourceReference fields also count as item
            // references.
            if (!IsListRefType(f.Type) || !IsRef(f.Raw)) continue;
            var item = new ContentsItem { EntryLabel = multi.NameOf(f.Hash) };
            ReadItemInfo(multi, f.Raw, item);
            items.Add(item);
        }
    }

    /// <summary>A loot table is a list of Reference entries → one item each.</summary>
    private static void ReadLootTable(GdbMulti multi, uint tableHash, List<ContentsItem> items)
    {
        if (!multi.TryLookup(tableHash, out var table)) return;
        foreach (var f in table.View.Fields(table.Record))
        {
            // Loot tables stop at 96 entries, while item lists and random choices stop at 64.
            if (items.Count >= 96) break;
            if (f.Hash == NameFieldHash) continue; // bookkeeping, not an entry
            // Unlike item lists and random tables, only Reference-typed fields count as loot
            // entries here.
            if (f.Type != GdbFieldType.Reference || !IsRef(f.Raw)) continue;
            if (!multi.TryLookup(f.Raw, out var entry)) continue;
            // An entry with no usable Item_Reference is dropped rather than listed without an
            // item.
            if (!multi.TryFindInherited(entry, ItemReference, -1, out _, out var itemRef, out var itemType)
                || !IsTagType(itemType) || !IsRef(itemRef)) continue;

            var item = new ContentsItem { EntryRecordHash = f.Raw, EntryLabel = multi.NameOf(f.Hash) };
            ReadItemInfo(multi, itemRef, item);
            // Each of these keeps its default when the entry lacks the field or holds a non-finite
            // value.
            if (TryReadFloat(multi, entry, LootWeight, out var weight)) item.Weight = weight;
            if (TryReadFloat(multi, entry, MinFurnitureRating, out var minFr)) item.MinFurnitureRating = minFr;
            if (TryReadFloat(multi, entry, MaxFurnitureRating, out var maxFr)) item.MaxFurnitureRating = maxFr;
            if (TryReadFloat(multi, entry, MinChapterProgress, out var minCh)) item.MinChapter = minCh;
            if (TryReadFloat(multi, entry, MaxChapterProgress, out var maxCh)) item.MaxChapter = maxCh;
            items.Add(item);
        }
    }

    /// <summary>Floating-point field anywhere on the inheritance chain. False when the record
    /// doesn't carry the field or the value isn't finite.</summary>
    private static bool TryReadFloat(GdbMulti multi, GdbCursor cursor, uint fieldHash, out float value)
    {
        value = 0f;
        if (!multi.TryFindInherited(cursor, fieldHash, (int)GdbFieldType.Float, out _, out var raw, out _))
            return false;
        // The field type is not checked; raw is taken as IEEE single bits. For example, 0x3F800000
        // reads as 1.0f, and a NaN or infinity pattern returns false.
        value = BitConverter.Int32BitsToSingle(unchecked((int)raw));
        return float.IsFinite(value);
    }

    private static void ReadBool(GdbMulti multi, GdbCursor cursor, uint fieldHash, Action<int> assign)
    {
        if (multi.TryFindInherited(cursor, fieldHash, -1, out _, out var raw, out var type)
            && type == GdbFieldType.Bool)
            assign(raw != 0 ? 1 : 0);
    }

    /// <summary>
    /// Zero and 0x811C9DC5u both count as "no reference"; every read below passes through this
    /// check before a lookup.
    /// </summary>
    private static bool IsRef(uint hash) => hash != 0 && hash != 0x811C9DC5u;
    private static bool IsIntType(GdbFieldType type) => type == GdbFieldType.Int || type == GdbFieldType.Enum;
    private static bool IsTagType(GdbFieldType type) => type == GdbFieldType.String || type == GdbFieldType.ResourceReference;
    private static bool IsListRefType(GdbFieldType type) =>
        type == GdbFieldType.String || type == GdbFieldType.Reference || type == GdbFieldType.ResourceReference;
}

/// <summary>
/// Per-frame budget for entity creation: once at least one entity has been
/// created this frame, the rest are deferred when the count or time budget runs out.
/// </summary>
public static class Engine_EntityCreateBudget
{
    /// <summary>Clamps a budget to something usable — NaN, negative or infinite
    /// means "never defer", not "defer forever".</summary>
    public static double Clamp(double ms)
        => double.IsFinite(ms) && ms > 0 ? ms : 0;

    /// <summary>Whether the drop loop should stop and leave the rest for next
    /// frame. Always lands at least one — a zero budget still makes progress.</summary>
    public static bool Defer(int createdThisFrame, int maxCreations, double spentMs, double budgetMs)
        => createdThisFrame >= 1 && (createdThisFrame >= maxCreations || spentMs >= budgetMs);
}
