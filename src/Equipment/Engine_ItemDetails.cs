using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Gdb;

namespace Peldelix.Equipment;

/// <summary>
/// Reads item records out of the game database into <see cref="ItemDetail"/>s. An item is a record
/// that carries (itself or through its parents) an inventory item, weapon, money or appearance
/// modifier component; the detail is filled from those components and the record's model.
/// </summary>
public static class Engine_ItemDetails
{
    public const string InventoryItemComponent = "InventoryItemComponent";
    public const string ShopItemComponent = "ShopItemComponent";
    public const string AugmentableComponent = "AugmentableComponent";
    public const string MoneyComponent = "MoneyComponent";
    public const string WeaponComponent = "WeaponComponent";
    public const string AppearanceModifierComponent = "AppearanceModifierComponent";
    public const string StaticMeshComponent = "GraphicAppearanceStaticMeshComponent";
    public const string AnimatedMeshComponent = "GraphicAppearanceAnimatedMeshComponent";

    private static readonly uint[] ItemComponents =
    {
        Engine_GameHash.Fnv1(InventoryItemComponent),
        Engine_GameHash.Fnv1(WeaponComponent),
        Engine_GameHash.Fnv1(MoneyComponent),
        Engine_GameHash.Fnv1(AppearanceModifierComponent),
    };

    /// <summary>
    /// Every item record of the database, once per record hash: a record overridden in a later
    /// layer is read from that layer.
    /// </summary>
    public static List<ItemDetail> Build(GdbMulti multi)
    {
        List<ItemDetail> details = new();
        HashSet<uint> seen = new();
        foreach (GdbView view in multi.Views)
        {
            for (int record = 0; record < view.RecordCount; record++)
            {
                uint hash = view.RecordHash(record);
                if (!multi.TryLookup(hash, out GdbCursor cursor) || !seen.Add(hash))
                {
                    continue;
                }

                if (IsItem(multi, cursor))
                {
                    details.Add(Read(multi, cursor, hash));
                }
            }
        }

        return details;
    }

    /// <summary>
    /// The detail of one item record (or alias of one), or null when the hash names no record or
    /// the record is not an item.
    /// </summary>
    public static ItemDetail? BuildOne(GdbMulti multi, uint recordHash)
    {
        if (!multi.TryLookup(recordHash, out GdbCursor cursor) || !IsItem(multi, cursor))
        {
            return null;
        }

        return Read(multi, cursor, cursor.View.RecordHash(cursor.Record));
    }

    /// <summary>
    /// BuildOne for a record, falling back to the item whose inventory component is that record.
    /// </summary>
    public static ItemDetail? DetailForRecord(GdbMulti multi, uint recordHash)
    {
        ItemDetail? detail = BuildOne(multi, recordHash);
        if (detail != null)
        {
            return detail;
        }

        foreach (ItemDetail candidate in Build(multi))
        {
            if (candidate.InventoryComponentHash == recordHash)
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The item record that derives from the definition <paramref name="definitionHash"/> (whose
    /// parent it is), or that holds it as its inventory component.
    /// </summary>
    public static bool TryDefinitionOf(GdbMulti multi, uint definitionHash, out GdbCursor owner)
    {
        owner = default;
        if (definitionHash == 0 || definitionHash == GdbHash.Null)
        {
            return false;
        }

        foreach (ItemDetail detail in Build(multi))
        {
            if ((detail.DefinitionHash == definitionHash || detail.InventoryComponentHash == definitionHash)
                && detail.RecordHash != definitionHash
                && multi.TryLookup(detail.RecordHash, out owner))
            {
                return true;
            }
        }

        owner = default;
        return false;
    }

    private static bool IsItem(GdbMulti multi, GdbCursor cursor)
    {
        foreach (uint component in ItemComponents)
        {
            if (multi.TryFindInherited(cursor, component, (int)GdbFieldType.Reference, out _, out uint target, out _)
                && IsRef(target))
            {
                return true;
            }
        }

        return false;
    }

    private static ItemDetail Read(GdbMulti multi, GdbCursor record, uint recordHash)
    {
        string name = multi.NameOf(recordHash);
        ItemDetail detail = new()
        {
            RecordHash = recordHash,
            InternalName = name,
            Label = name.Length != 0 ? name : $"0x{recordHash:X8}",
            Unnamed = name.Length == 0,
        };

        if (record.View.TryFindLocalRaw(record.Record, GdbView.HashParent, (int)GdbFieldType.Reference, out uint parent, out _)
            && IsRef(parent))
        {
            detail.DefinitionHash = parent;
        }

        if (TryComponent(multi, record, InventoryItemComponent, out GdbCursor inventory, out uint inventoryHash))
        {
            detail.HasInventoryItem = true;
            detail.InventoryComponentHash = inventoryHash;
            detail.NameTag = Tag(multi, inventory, "NameTag", out string nameTag);
            detail.NameTagName = nameTag;
            detail.DescTag = Tag(multi, inventory, "DescriptionTag", out string descTag);
            detail.DescTagName = descTag;
            Tag(multi, inventory, "IconGraphic", out string icon);
            detail.IconTex = icon;
            detail.Rating = Int(multi, inventory, "Rating", 0);
            detail.Category = Int(multi, inventory, "Category", -1);
        }

        if (TryComponent(multi, record, ShopItemComponent, out GdbCursor shop, out _))
        {
            detail.BasePrice = Int(multi, shop, "BasePrice", -1);
        }

        if (TryComponent(multi, record, AugmentableComponent, out GdbCursor augmentable, out _))
        {
            detail.AugmentSlots = Int(multi, augmentable, "NumberOfSlots", 0);
            if (TryComponent(multi, augmentable, "InitialAugmentations", out GdbCursor initial, out _))
            {
                // Augmentation1 onwards, up to the first one missing.
                for (int index = 1; TryComponent(multi, initial, "Augmentation" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), out _, out uint augment); index++)
                {
                    string augmentName = multi.NameOf(augment);
                    detail.Augments.Add(augmentName.Length != 0 ? augmentName : $"0x{augment:X8}");
                }
            }
        }

        if (TryComponent(multi, record, MoneyComponent, out GdbCursor money, out _))
        {
            detail.IsMoney = true;
            detail.Money = Int(multi, money, "Money", -1);
        }

        if (TryComponent(multi, record, WeaponComponent, out GdbCursor weapon, out uint weaponHash))
        {
            detail.WeaponComponent = weaponHash;
            detail.WeaponType = Int(multi, weapon, "WeaponType", 0);
            detail.DamageMultiplier = Float(multi, weapon, "DamageMultiplier", 1f);
            detail.AttackSpeedMultiplier = Float(multi, weapon, "AttackSpeedMultiplier", 1f);
            detail.Stats.Add(new("Damage", detail.DamageMultiplier.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)));
            detail.Stats.Add(new("Attack Speed", detail.AttackSpeedMultiplier.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)));
        }

        if (TryComponent(multi, record, AppearanceModifierComponent, out GdbCursor appearance, out _))
        {
            detail.ClusterSortLayer = Int(multi, appearance, "ClusterSortLayer", detail.ClusterSortLayer);
        }

        if (TryComponent(multi, record, StaticMeshComponent, out GdbCursor mesh, out _)
            || TryComponent(multi, record, AnimatedMeshComponent, out mesh, out _))
        {
            detail.ModelPathHash = Tag(multi, mesh, "ModelFile", out string model);
            detail.ModelPath = model;
        }

        return detail;
    }

    /// <summary>A record-reference field followed to the record it names.</summary>
    private static bool TryComponent(GdbMulti multi, GdbCursor at, string field, out GdbCursor component, out uint hash)
    {
        component = default;
        return multi.TryFindInherited(at, Engine_GameHash.Fnv1(field), (int)GdbFieldType.Reference, out _, out hash, out _)
            && IsRef(hash)
            && multi.TryLookup(hash, out component);
    }

    /// <summary>
    /// A string field: its hash, and its text from the name tables (empty when unnamed). 0 when the
    /// field is absent.
    /// </summary>
    private static uint Tag(GdbMulti multi, GdbCursor at, string field, out string text)
    {
        text = string.Empty;
        if (!multi.TryFindInherited(at, Engine_GameHash.Fnv1(field), -1, out _, out uint value, out GdbFieldType type)
            || (type != GdbFieldType.String && type != GdbFieldType.ResourceReference)
            || !IsRef(value))
        {
            return 0;
        }

        text = multi.NameOf(value);
        return value;
    }

    /// <summary>An int or enum field; the fallback when absent.</summary>
    private static int Int(GdbMulti multi, GdbCursor at, string field, int fallback)
    {
        if (multi.TryFindInherited(at, Engine_GameHash.Fnv1(field), -1, out _, out uint value, out GdbFieldType type)
            && (type == GdbFieldType.Int || type == GdbFieldType.Enum))
        {
            return unchecked((int)value);
        }

        return fallback;
    }

    private static float Float(GdbMulti multi, GdbCursor at, string field, float fallback)
    {
        if (multi.TryFindInherited(at, Engine_GameHash.Fnv1(field), (int)GdbFieldType.Float, out _, out uint value, out _))
        {
            return BitConverter.Int32BitsToSingle(unchecked((int)value));
        }

        return fallback;
    }

    /// <summary>
    /// Zero and the empty-name hash both mean no reference.
    /// </summary>
    private static bool IsRef(uint hash) => hash != 0 && hash != GdbHash.Null;
}
