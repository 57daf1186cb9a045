using System.Buffers.Binary;

namespace Peldelix.Gdb;

/// <summary>
/// One property: its name hash, its wire type, and a raw 32-bit value that is written unchanged
/// into the entry's record.
/// </summary>
public sealed class GdbPatchProperty
{
    public uint NameHash { get; set; }

    /// <summary>Wire type byte, written as the top byte of the schema's type tag.</summary>
    public GdbFieldType Type { get; set; }

    public uint Value { get; set; }

    public GdbPatchProperty()
    {
    }

    public GdbPatchProperty(uint nameHash, GdbFieldType type, uint value)
    {
        NameHash = nameHash;
        Type = type;
        Value = value;
    }
}

/// <summary>
/// SchemaFlags is written to the low byte of the schema header word.
/// </summary>
public sealed class GdbPatchEntry
{
    public uint Id { get; set; }
    public byte SchemaFlags { get; set; }
    public List<GdbPatchProperty> Properties { get; } = new();

    public GdbPatchEntry()
    {
    }

    public GdbPatchEntry(uint id, byte schemaFlags = 0)
    {
        Id = id;
        SchemaFlags = schemaFlags;
    }
}

public sealed class GdbPatchDatabase
{
    public List<GdbPatchEntry> Entries { get; } = new();

    /// <summary>
    /// <c>(fromId, toId)</c> pairs, 8 bytes each: a name hash that redirects to an entry id.
    /// </summary>
    public List<(uint From, uint To)> Aliases { get; } = new();

    /// <summary>
    /// Keyed by the name's own hash. A later name with the same hash replaces the earlier one.
    /// </summary>
    public Dictionary<uint, string> Names { get; } = new();

    /// <summary>
    /// Registers a name under its own hash. When that hash differs from
    /// <paramref name="hash"/> and <paramref name="hash"/> is an entry id, the
    /// name's hash is also recorded as an alias of that entry.
    /// </summary>
    public void FileName(uint hash, string text, ISet<uint>? entryIds = null)
    {
        if (text == null) return;
        uint nameHash = Peldelix.Core.Engine_GameHash.Fnv1(text);
        Names[nameHash] = text;
        // A name whose own hash equals the given hash needs no alias.
        if (nameHash == hash) return;
        // Only an entry's id may take an alias. entryIds is the file's own id
        // set; without it the ids come from this database's entries.
        bool isEntry = entryIds != null
            ? entryIds.Contains(hash)
            : Entries.Exists(e => e.Id == hash);
        if (!isEntry) return;
        // Repeated calls add each pair only once.
        if (!Aliases.Contains((nameHash, hash))) Aliases.Add((nameHash, hash));
    }
}
