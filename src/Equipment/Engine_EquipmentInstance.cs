/*
 * Keeps a placed equipment node's identity and record rows in node metadata and presents that
 * metadata as a read-only editor inspector. EnsureMesh loads geometry from the stored model path
 * once, then applies the current sky lighting. _GetPropertyList declares label rows and _Get reads
 * each one back from metadata, so the two must agree on row names. RefreshDetails re-reads the
 * record from the game database using the stored hex hash, rewrites the detail and name metadata,
 * forces a mesh reload and asks the editor to rebuild its rows.
 */
using System;
using System.Globalization;
using Godot;
using Godot.Collections;
using Peldelix.Level;
using Peldelix.Lighting;

// A placed weapon / clothing / item node. It carries its mesh and its
// editor info, so one scene is everything. Engine_EquipmentScene builds
// scenes of this shape.

namespace Peldelix.Equipment;

[Tool]
[GlobalClass]
public partial class Engine_EquipmentInstance : MeshInstance3D
{
    public const string NameMeta = "equipment_name";
    public const string KindMeta = "equipment_kind";
    public const string SlotMeta = "equipment_slot";
    public const string SlotLabelMeta = "equipment_slot_label";
    public const string HashMeta = "equipment_hash";
    public const string ModelMeta = "equipment_model";
    public const string DetailMeta = "equipment_detail";

    /// <summary>
    /// Set on the first load attempt even when it fails, so a missing or empty model is not
    /// resolved again on every call until a forced reload.
    /// </summary>
    bool _meshTried;

    public const string DefaultSlotLabel = "Slot";

    /// <summary>
    /// Values longer than this many characters get a multiline editor: a 48-character value stays
    /// single-line and a 49-character one becomes multiline.
    /// </summary>
    public const int MultilineThreshold = 48;

    public override void _Ready() => EnsureMesh();

    /// <summary>The node's own geometry (res-relative).</summary>
    public string ModelPath => Text(ModelMeta);

    /// <summary>
    /// An empty or absent label meta falls back to "Slot". The result is both the row name declared
    /// in the property list and the first name _Get matches.
    /// </summary>
    string SlotLabel => Text(SlotLabelMeta).Length == 0
        ? DefaultSlotLabel
        : Text(SlotLabelMeta);

    /// <summary>
    /// Fills in the mesh once from the model path, unless a reload is forced.
    /// </summary>
    public void EnsureMesh(bool forceReload = false)
    {
        // Without forceReload, a node that has already tried, or already has a mesh, is left
        // alone.
        if ((_meshTried && !forceReload) || (Mesh is not null && !forceReload))
        {
            return;
        }

        _meshTried = true;
        var modelPath = ModelPath;
        if (modelPath.Length == 0)
        {
            return;
        }

        var loaded = Engine_PropStreamer.Resolve(modelPath);
        // A mesh with no surfaces counts as a failure, so the node keeps whatever Mesh it had and
        // only a warning is pushed.
        if (loaded is null || loaded.GetSurfaceCount() == 0)
        {
            GD.PushWarning(
                $"[equipment] {Name}: no geometry from {modelPath}"
            );
            return;
        }

        Mesh = loaded;
        // Lighting is applied only after a new mesh is assigned. With no current sky node, null is
        // passed as the lighting.
        Engine_LevelBakedLighting.ApplyInstanceLighting(
            this,
            Engine_SkyEnvironmentNode.Current?.Lighting
        );
    }

    // ---- Info rows --------------------------------------------------------
    //
    // `_GetPropertyList` supplies read-only label + value rows; `_Get`/`_Set`
    // answer them. Ordered kind group, name, the slot holder if any, the
    // record hash, the model, then the GDB Record group.
    public override Godot.Collections.Array<Godot.Collections.Dictionary> _GetPropertyList()
    {
        var list = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        Group(list, Text(KindMeta).Length != 0 ? Text(KindMeta) : "Equipment");
        Row(list, "Name", Text(NameMeta));
        if (Text(SlotMeta).Length != 0)
        {
            // No value is passed, so the slot row is always single-line. It appears only when a
            // slot was stored, under whatever label the node carries.
            Row(list, SlotLabel);
        }

        Row(list, "Record Hash");
        if (ModelPath.Length != 0)
        {
            Row(list, "Model", ModelPath);
        }

        // Without detail rows the list ends after the fixed rows, and no GDB Record group is
        // added.
        if (!HasMeta(DetailMeta))
        {
            return list;
        }

        var detail = GetMeta(DetailMeta).AsGodotDictionary();
        if (detail.Count == 0)
        {
            return list;
        }

        Group(list, "GDB Record");
        foreach (var key in detail.Keys)
        {
            // Each detail key becomes its own row name, so _Get must find that same key in the
            // dictionary to show its value.
            Row(list, key.AsString(), detail[key].AsString());
        }

        return list;
    }

    public override Variant _Get(StringName property)
    {
        var asString = property.ToString();
        // The slot label is checked before the fixed names, so a slot label of "Name" would return
        // the slot value. Detail keys that collide with the slot label or the fixed names also
        // lose to them.
        if (asString == SlotLabel)
        {
            return Text(SlotMeta);
        }

        switch (asString)
        {
            case "Name":
                return Text(NameMeta);
            case "Record Hash":
                return Text(HashMeta);
            case "Model":
                return ModelPath;
        }

        if (!HasMeta(DetailMeta))
        {
            return default;
        }

        var detail = GetMeta(DetailMeta).AsGodotDictionary();
        return detail.TryGetValue(asString, out var value) ? value : default;
    }

    /// <summary>
    /// Returning false leaves every property to default handling, and the rows are declared
    /// read-only anyway.
    /// </summary>
    public override bool _Set(StringName property, Variant value) => false;

    public void OpenModEditor()
    {
    }

    /// <summary>
    /// Rebuilds the record rows and display name from the game database,
    /// then reloads the mesh.
    /// </summary>
    public void RefreshDetails()
    {
        var hash = 0u;
        var text = Text(HashMeta);

        // Only a "0x"-prefixed hex string is parsed: "0x1A2B3C4D" gives 0x1A2B3C4D. A failed parse
        // leaves hash at 0.
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            uint.TryParse(
                text[2..],
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out hash
            );
        }

        // Zero means there is no usable hash, so all metadata stays unchanged.
        if (hash == 0)
        {
            return;
        }

        var gdb = Peldelix.Gdb.Engine_GameGdb.Database;
        if (gdb is null)
        {
            return;
        }

        var detail = Engine_ItemDetails.BuildOne(gdb, hash);
        if (detail is null)
        {
            return;
        }

        var rows = Engine_EquipmentScene.BuildRowsForDetail(detail);
        // The detail meta is replaced wholesale, so rows the new record does not produce
        // disappear.
        SetMeta(DetailMeta, DetailRows(rows));

        var resolved = Engine_ItemNames.DisplayNameOf(detail);
        if (!string.IsNullOrEmpty(resolved))
        {
            SetMeta(NameMeta, resolved);
        }

        // The reload follows the metadata updates. The property list notification comes last so
        // the editor re-reads the new rows.
        EnsureMesh(true);
        NotifyPropertyListChanged();
    }

    public static Godot.Collections.Dictionary DetailRows(
        System.Collections.Generic.IEnumerable<
            System.Collections.Generic.KeyValuePair<string, string>
        > rows
    )
    {
        var dictionary = new Godot.Collections.Dictionary();
        foreach (var row in rows)
        {
            // Rows with an empty key or value are dropped. A repeated key keeps the last value, so
            // two "Damage" rows leave only the second.
            if (row.Key.Length != 0 && row.Value.Length != 0)
            {
                dictionary[row.Key] = row.Value;
            }
        }

        return dictionary;
    }

    /// <summary>
    /// Absent metadata reads as an empty string, which every caller treats as unset.
    /// </summary>
    string Text(string meta) =>
        HasMeta(meta) ? GetMeta(meta).AsString() : string.Empty;

    /// <summary>
    /// A Nil-typed entry with the Group usage flag starts an inspector group, and the rows after it
    /// appear under this header.
    /// </summary>
    static void Group(
        Godot.Collections.Array<Godot.Collections.Dictionary> list,
        string name
    ) =>
        list.Add(
            new Godot.Collections.Dictionary
            {
                { "name", name },
                { "type", (int)Variant.Type.Nil },
                { "usage", (int)PropertyUsageFlags.Group },
                { "hint_string", string.Empty },
            }
        );

    /// <summary>
    /// A name containing "Description" in any letter case forces multiline even for short text.
    /// Otherwise a line break, or a length over the threshold, does.
    /// </summary>
    public static bool NeedsMultiline(string name, string value) =>
        name.Contains("Description", StringComparison.OrdinalIgnoreCase)
        || value.Length > MultilineThreshold
        || value.Contains('\n')
        || value.Contains('\r');

    static void Row(
        Godot.Collections.Array<Godot.Collections.Dictionary> list,
        string name
    ) =>
        list.Add(
            new Godot.Collections.Dictionary
            {
                { "name", name },
                { "type", (int)Variant.Type.String },
                {
                    "usage",
                    (int)(
                        PropertyUsageFlags.Editor | PropertyUsageFlags.ReadOnly
                    )
                },
            }
        );

    static void Row(
        Godot.Collections.Array<Godot.Collections.Dictionary> list,
        string name,
        string value
    )
    {
        // Only multiline rows need the extra hint entries; all others reuse the plain read-only
        // row.
        if (!NeedsMultiline(name, value))
        {
            Row(list, name);
            return;
        }

        list.Add(
            new Godot.Collections.Dictionary
            {
                { "name", name },
                { "type", (int)Variant.Type.String },
                {
                    "usage",
                    (int)(
                        PropertyUsageFlags.Editor | PropertyUsageFlags.ReadOnly
                    )
                },
                { "hint", (int)PropertyHint.MultilineText },
                { "hint_string", string.Empty },
            }
        );
    }

}
