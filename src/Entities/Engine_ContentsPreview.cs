/*
 * Plain data holders for one container entity's contents. Flags start false and numeric settings
 * start at -1 until they are filled in. Items are held as lists of ContentsItem rows, which can
 * nest further choices.
 */
using System.Collections.Generic;

namespace Peldelix.Entities;

/// <summary>
/// Read-only contents of one container entity, exposed as simple rows for the contents explorer.
/// </summary>
public sealed class EntityContentsInfo
{
    public string EntityName { get; set; } = string.Empty;
    public bool HasInventoryComponent { get; set; }
    public bool HasChestComponent { get; set; }
    public bool IsDigSpot { get; set; }
    public bool IsDiveSpot { get; set; }
    /// <summary>
    /// Integer settings start at -1, so an unassigned value stays distinct from a real zero.
    /// </summary>
    public int SilverKeysNeeded { get; set; } = -1;
    public int CanBeStolenFrom { get; set; } = -1;
    public int CanRespawnItemsOnce { get; set; } = -1;
    public int CanRespawnItemsRepeatedly { get; set; } = -1;
    public float ChanceOfRespawning { get; set; } = -1f;
    public bool DogCanLeadTo { get; set; }
    public List<ContentsItem> InitialItems { get; } = new();
    public List<ContentsItem> PotentialItems { get; } = new();
    /// <summary>
    /// Checks the flags in a fixed order, so an entity flagged as both chest and dig spot reads
    /// "Chest". With no flag set, it falls back to "Container".
    /// </summary>
    public string TypeLabel
    {
        get
        {
            if (HasChestComponent) return "Chest";
            if (IsDigSpot) return "Dig spot";
            if (IsDiveSpot) return "Dive spot";
            return "Container";
        }
    }
}

public sealed class ContentsItem
{
    public string NameTag { get; set; } = string.Empty;
    public uint RecordHash { get; set; }
    public uint EntryRecordHash { get; set; }
    public uint NameTagHash { get; set; }
    public string EntryLabel { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int Money { get; set; } = -1;
    public float Weight { get; set; } = -1f;
    public float MinFurnitureRating { get; set; } = -1f;
    public float MaxFurnitureRating { get; set; } = -1f;
    public float MinChapter { get; set; } = -1f;
    public float MaxChapter { get; set; } = -1f;
    /// <summary>
    /// Each choice is itself a ContentsItem, so choices can nest to any depth.
    /// </summary>
    public List<ContentsItem> RandomChoices { get; } = new();
}
