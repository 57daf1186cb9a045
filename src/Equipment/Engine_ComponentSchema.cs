using System.Collections.Generic;
using Peldelix.Gdb;
using Godot;
namespace Peldelix.Equipment;

/// <summary>One editable field inside a per-item component node: a name, its hash, value type,
/// and default value.</summary>
public sealed record ComponentFieldSchema(
    string      FieldName,
    uint        FieldHash,
    GdbFieldType FieldType,
    string      DefaultValue,
    string      Description = "");

/// <summary>Catalog entry for one slot ("component") that can be attached to an item record, with its
/// default fields.</summary>
public sealed record ComponentSlotSchema(
    string                                SlotName,
    uint                                  SlotHash,
    string                                DisplayName,
    string                                Category,
    string                                Summary,
    IReadOnlyList<ComponentFieldSchema>   DefaultFields);
