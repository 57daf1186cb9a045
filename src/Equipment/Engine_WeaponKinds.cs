using System;
using System.Collections.Generic;

namespace Peldelix.Equipment;

/// <summary>
/// Groups weapons into family folders by reading what a record reports.
/// </summary>
public static class Engine_WeaponKinds
{
    /// <summary>The catch-all folder for weapons that match no family.</summary>
    public const string Fallback = "Other";

    /// <summary>Folder for weapons whose own data offers no name to go on.</summary>
    public const string Unnamed = "Unnamed";

    /// <summary>
    /// The name the game reports for every weapon it could not name — its own
    /// "needs text" token rather than a real label.
    /// </summary>
    public const string PlaceholderTag = "GUI_NEEDS_TEXT";

    // Checked against each record's identifiers, most specific first.
    private static readonly (string Needle, string Folder)[] Families =
    {
        ("SPECIAL", "Special"),
        ("CROSSBOW", "Crossbows"),
        ("PISTOL", "Pistols"),
        ("RIFLE", "Rifles"),
        ("BOW", "Bows"),
        ("KATANA", "Katanas"),
        ("CUTLASS", "Cutlasses"),
        ("CLEAVER", "Cleavers"),
        ("SWORD", "Swords"),
        ("AXE", "Axes"),
        ("MACE", "Maces"),
        ("HAMMER", "Hammers"),
        ("SCEPTRE", "Staves"),
        ("STAFF", "Staves"),
    };

    /// <summary>
    /// The folder a weapon belongs under, decided from everything its records name.
    /// </summary>
    public static string FamilyOf(ItemDetail detail)
    {
        // Sources are tried in order: name tag, then internal name, then model path. The first
        // that yields a family wins.
        string match = Match(detail.NameTagName);
        if (match.Length != 0)
        {
            return match;
        }

        match = Match(detail.InternalName);
        if (match.Length != 0)
        {
            return match;
        }

        match = Match(detail.ModelPath);
        if (match.Length != 0)
        {
            return match;
        }

        // A missing name is a fact about the record, so it is reported rather than
        // papered over with the same folder as genuine uncategorised gear.
        return detail.NameTagName == PlaceholderTag || detail.Unnamed ? Unnamed : Fallback;
    }

    private static string Match(string text)
    {
        // Empty text never matches.
        if (text.Length == 0)
        {
            return string.Empty;
        }

        // The needles are all uppercase, so uppercasing makes the match case-blind.
        string upper = text.ToUpperInvariant();
        // The first contained needle wins, so the order of Families matters. "CROSSBOW" must come
        // before "BOW" because every crossbow name also contains "BOW". "SPECIAL" comes first so
        // it outranks any weapon word.
        foreach ((string Needle, string Folder) in Families)
        {
            if (upper.Contains(Needle, StringComparison.Ordinal))
            {
                return Folder;
            }
        }

        return string.Empty;
    }

    /// <summary>The game's weapon-type codes, spelled out for an inspector row.</summary>
    public static string DescribeType(int weaponType)
    {
        // Codes not listed show the bare number; for example, 1 gives "1".
        return weaponType switch
        {
            0 => $"{weaponType} (unset)",
            2 or 3 => $"{weaponType} (melee)",
            4 => $"{weaponType} (melee, two-handed)",
            5 or 6 or 7 or 8 => $"{weaponType} (ranged)",
            _ => weaponType.ToString(),
        };
    }

    /// <summary>Ordering for folders: known families first, fallbacks last.</summary>
    public static int FolderRank(string folder)
    {
        int index = Array.IndexOf(FolderOrder, folder);
        // Unknown folders rank after every known one, Fallback included; with 15 names listed, an
        // unknown folder gets rank 15.
        return index < 0 ? FolderOrder.Length : index;
    }

    /// <summary>Compares two folders into a stable, human-friendly order.</summary>
    public static int CompareFolders(string a, string b)
    {
        int byRank = FolderRank(a).CompareTo(FolderRank(b));
        // Equal ranks only occur among unknown folders, and those are ordered ordinally.
        return byRank != 0 ? byRank : string.CompareOrdinal(a, b);
    }

    /// <summary>Returns folder names sorted into <see cref="CompareFolders"/> order.</summary>
    public static List<string> SortFolders(IEnumerable<string> folders)
    {
        List<string> list = new List<string>(folders);
        list.Sort(CompareFolders);
        return list;
    }

    /// <summary>The folders a weapon can land in, in display order.</summary>
    public static readonly string[] FolderOrder =
    {
        "Swords",
        "Cutlasses",
        "Katanas",
        "Cleavers",
        "Axes",
        "Maces",
        "Hammers",
        "Staves",
        "Pistols",
        "Rifles",
        "Crossbows",
        "Bows",
        "Special",
        "Unnamed",
        Fallback,
    };
}
