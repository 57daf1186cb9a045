/*
 * Turns item, weapon and clothing entries into packed scenes, each holding one
 * Engine_EquipmentInstance. Each For method builds record rows with BuildRowsForDetail, may insert
 * a kind-specific first row, and hands everything to Build. Build writes the node's metadata,
 * loads the mesh, attaches cloth, packs the node and frees it. The record hash is stored as "0x"
 * plus eight hex digits, the format Engine_EquipmentInstance.RefreshDetails parses back.
 */
using System;
using Godot;

// Builds standalone "equipment scene" assets: one packed scene per weapon,
// clothing or item variant, each an Engine_EquipmentInstance carrying the
// model path plus record metadata (GDB hash, display name, slot/kind). The
// same node doubles as an editor info panel: its metadata is exposed as a
// property list of label + value rows.

namespace Peldelix.Equipment;

public static class Engine_EquipmentScene
{
    public const string WeaponKind = "Weapon";

    public const string ClothingKind = "Garment";

    public const string ItemKind = "Item";

    // The GDB Record rows common to weapons, clothing and items, followed by
    // the record's stats.
    public static System.Collections.Generic.List<
        System.Collections.Generic.KeyValuePair<string, string>
    > BuildRowsForDetail(ItemDetail detail)
    {
        // These six rows are always added, though any whose value is empty are dropped later by
        // DetailRows.
        var rows = new System.Collections.Generic.List<
            System.Collections.Generic.KeyValuePair<string, string>
        >
        {
            new("Category ID", detail.Category.ToString()),
            new("Internal Name", detail.InternalName),
            new("Name Tag", detail.NameTagName),
            new("Description Tag", detail.DescTagName),
            new(
                "Description",
                Engine_ItemNames.DescriptionOf(detail)
            ),
            new("Icon", detail.IconTex),
        };

        if (detail.WeaponType != 0)
        {
            rows.Add(
                new(
                    "Weapon Type",
                    Engine_WeaponKinds.DescribeType(detail.WeaponType)
                )
            );
        }

        if (detail.Rating > 0)
        {
            rows.Add(new("Tier / Rating", DescribeRating(detail.Rating)));
        }

        // A negative base price falls back to the record's money value.
        if (detail.BasePrice >= 0)
        {
            // N0 formats with the current culture and no decimals, so 12500 becomes "12,500 Gold"
            // under an English culture.
            rows.Add(new("Base Price", $"{detail.BasePrice:N0} Gold"));
        }
        else if (detail.Money >= 0)
        {
            // When both the base price and the money value are negative, no price row is written.
            rows.Add(new("Base Value", $"{detail.Money:N0} Gold"));
        }

        if (detail.AugmentSlots > 0)
        {
            rows.Add(new("Augment Slots", detail.AugmentSlots.ToString()));
        }

        // A readable path wins over its hash. With only a hash such as 0x1F, the value is written
        // as "0x0000001F".
        if (detail.WornModelPath.Length != 0 || detail.WornModelPathHash != 0)
        {
            rows.Add(
                new(
                    "Worn Model",
                    detail.WornModelPath.Length != 0
                        ? detail.WornModelPath
                        : $"0x{detail.WornModelPathHash:X8}"
                )
            );
        }

        if (
            detail.FemaleWornModelPath.Length != 0
            || detail.FemaleWornModelPathHash != 0
        )
        {
            rows.Add(
                new(
                    "Female Worn Model",
                    detail.FemaleWornModelPath.Length != 0
                        ? detail.FemaleWornModelPath
                        : $"0x{detail.FemaleWornModelPathHash:X8}"
                )
            );
        }

        // Covered areas are shown as unpadded hex, so 10 becomes "0xA".
        if (detail.BodyAreasCovered != 0)
        {
            rows.Add(
                new(
                    "Body Areas Covered",
                    $"0x{detail.BodyAreasCovered:X}"
                )
            );
        }

        // A layer of -100 adds no row; any other value, including 0, does.
        if (detail.ClusterSortLayer != -100)
        {
            rows.Add(
                new(
                    "Cluster Sort Layer",
                    detail.ClusterSortLayer.ToString()
                )
            );
        }

        // Stats come last, so a stat whose key matches an earlier row replaces that row's value
        // when DetailRows builds the dictionary.
        foreach (var stat in detail.Stats)
        {
            rows.Add(stat);
        }

        return rows;
    }

    public static PackedScene ForItem(ItemEntry entry)
    {
        var rows = BuildRowsForDetail(entry.Detail);
        // Items store their category label as the slot and call that row "Category".
        return Build(
            entry.Name,
            ItemKind,
            Engine_ItemCategories.LabelOf(entry.Detail.Category),
            entry.Detail.RecordHash,
            entry.ModelPath,
            rows,
            "Category"
        );
    }

    public static PackedScene ForWeapon(WeaponEntry entry)
    {
        var rows = BuildRowsForDetail(entry.Detail);
        // Family goes first among the rows and also fills the slot, which keeps the default "Slot"
        // label.
        rows.Insert(0, new("Family", entry.Family));
        return Build(
            entry.Name,
            WeaponKind,
            entry.Family,
            entry.Detail.RecordHash,
            entry.ModelPath,
            rows
        );
    }

    public static PackedScene ForClothing(ClothingEntry entry, bool female)
    {
        var rows = BuildRowsForDetail(entry.Detail);
        // MaleOnly is checked first, so an entry flagged both ways is described as male only.
        rows.Insert(
            0,
            new(
                "Worn By",
                entry.MaleOnly
                    ? "Male only"
                    : (entry.FemaleOnly ? "Female only" : "Male and female")
            )
        );
        // The female flag changes only the model path; the rows are identical for both variants.
        return Build(
            entry.Name,
            ClothingKind,
            Engine_ClothingSlots.LabelOf(entry.Slot),
            entry.Detail.RecordHash,
            entry.ModelPathFor(female),
            rows,
            "Slot"
        );
    }

    static PackedScene Build(
        string name,
        string kind,
        string slot,
        uint recordHash,
        string modelPath,
        System.Collections.Generic.IEnumerable<
            System.Collections.Generic.KeyValuePair<string, string>
        > rows,
        string slotLabel = Engine_EquipmentInstance.DefaultSlotLabel
    )
    {
        // An empty entry name falls back to the kind, such as "Weapon", for both the node name and
        // the stored display name.
        var displayName = name.Length != 0 ? name : kind;
        var node = new Engine_EquipmentInstance
        {
            Name = SanitiseNodeName(displayName),
        };
        node.SetMeta(
            Engine_EquipmentInstance.NameMeta,
            displayName
        );
        node.SetMeta(Engine_EquipmentInstance.KindMeta, kind);
        node.SetMeta(Engine_EquipmentInstance.SlotMeta, slot);
        node.SetMeta(Engine_EquipmentInstance.SlotLabelMeta, slotLabel);
        node.SetMeta(
            Engine_EquipmentInstance.HashMeta,
            $"0x{recordHash:X8}"
        );
        node.SetMeta(Engine_EquipmentInstance.ModelMeta, modelPath);
        node.SetMeta(
            Engine_EquipmentInstance.DetailMeta,
            Engine_EquipmentInstance.DetailRows(rows)
        );

        // The mesh is loaded before packing so the packed node carries its Mesh property and
        // AttachCloth receives the loaded mesh.
        node.EnsureMesh();
        AttachCloth(node, modelPath);

        var scene = new PackedScene();
        var error = scene.Pack(node);
        // The node exists only to be packed, so it is freed whether or not packing succeeded. A
        // failure returns null.
        node.Free();
        if (error != Error.Ok)
        {
            GD.PushWarning($"[equipment] could not pack {displayName}: {error}");
            return null;
        }

        scene.ResourceName = displayName;
        return scene;
    }

    // Attaching cloth before packing means the scene packs the cloth
    // children along with the mesh.
    static void AttachCloth(
        Engine_EquipmentInstance node,
        string modelPath
    )
    {
        // With no model path, no cloth is attached.
        if (modelPath.Length == 0)
        {
            return;
        }

        Peldelix.Physics.Engine_ClothBody.Attach(node, node.Mesh, modelPath);
    }

    // Keep node names to letters, digits, spaces, dashes and underscores.
    static string SanitiseNodeName(string name)
    {
        var builder = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
        {
            // Every other character becomes an underscore, so "Sword: Iron" becomes "Sword_ Iron".
            builder.Append(
                char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_'
                    ? c
                    : '_'
            );
        }

        var text = builder.ToString().Trim();
        // Only whitespace is trimmed, so an all-blank name ends as "Equipment" while "!!" stays
        // "__".
        return text.Length != 0 ? text : "Equipment";
    }

    public static string DescribeRating(int rating)
    {
        // Ratings 1 to 5 are spelled out, with "Star" singular for 1. Any other value, such as 7,
        // gives "7 Stars (Tier 7)".
        return rating switch
        {
            1 => "1 Star (Tier 1)",
            2 => "2 Stars (Tier 2)",
            3 => "3 Stars (Tier 3)",
            4 => "4 Stars (Tier 4)",
            5 => "5 Stars (Tier 5)",
            _ => $"{rating} Stars (Tier {rating})",
        };
    }
}
