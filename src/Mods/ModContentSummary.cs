using System.Collections.Generic;

namespace Peldelix.Mods;

/// <summary>
/// What one mod authored, as ModContentScanner reads it from the mod's package and creator
/// folders: the entries a panel lists, their counts, and where the mod stands in the load order.
/// </summary>
public sealed class ModContentSummary
{
    public string ModName = string.Empty;
    public List<ModAuthoredEntry> Entries { get; } = new();
    public int PatchedRecordCount;
    public int LocalizedStringCount;
    public int ScriptCount;
    public int CreatorAssetCount;
    public bool HasConflicts;
    public string ConflictStatusText = string.Empty;
}

/// <summary>
/// One thing a mod authored: a database record, a text row, a script or a creator asset.
/// </summary>
public sealed class ModAuthoredEntry
{
    public ModAuthoredKind Kind;
    public string Category = string.Empty;
    /// <summary>The record hash as 0xXXXXXXXX, the text key, or the file path.</summary>
    public string PathOrKey = string.Empty;
    /// <summary>0 for entries that are not one database record.</summary>
    public uint RecordHash;
    public string Label = string.Empty;
    public string Subtitle = string.Empty;
    public string Details = string.Empty;
    /// <summary>The file inside the package that holds the entry.</summary>
    public string ContainerSubPath = string.Empty;
}
