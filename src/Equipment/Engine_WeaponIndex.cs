using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Level;
using GdbMulti = Peldelix.Gdb.GdbMulti;
using Engine_GameGdb = Peldelix.Gdb.Engine_GameGdb;

namespace Peldelix.Equipment;

/// <summary>
/// Every usable weapon in the game, read from the game's own databases.
/// </summary>
public static class Engine_WeaponIndex
{
    /// <summary>The virtual folder every weapon lives under.</summary>
    public const string Folder = "equipment/weapons";

    /// <summary>The file extension a weapon advertises.</summary>
    public const string Extension = ".weapon";

    /// <summary>
    /// One lock guards every cached field below; they are cleared and published together.
    /// </summary>
    private static readonly object IndexLock = new object();

    private static Func<string, byte[]> _resolver;
    private static GdbMulti _multi;
    private static List<WeaponEntry> _entries;
    private static List<string> _families;
    private static Dictionary<string, WeaponEntry> _byFileName;

    /// <summary>
    /// Registers where the game's installed databases live. Call once after the
    /// launcher has worked out its install root.
    /// </summary>
    public static void SetResolver(Func<string, byte[]> resolver)
    {
        lock (IndexLock)
        {
            _resolver = resolver;
            // A new resolver discards any index built from the previous one.
            Clear();
        }
    }

    /// <summary>Discards the cached index; the next query rebuilds it.</summary>
    public static void Invalidate()
    {
        lock (IndexLock)
        {
            Clear();
        }
    }

    private static void Clear()
    {
        _multi = null;
        _entries = null;
        _families = null;
        _byFileName = null;
    }

    /// <summary>Every weapon, in folder order.</summary>
    public static IReadOnlyList<WeaponEntry> Entries
    {
        get
        {
            Build();
            // Empty rather than null before a resolver is set.
            return _entries ?? new List<WeaponEntry>();
        }
    }

    /// <summary>The family folders that have at least one weapon, in folder order.</summary>
    public static IReadOnlyList<string> Families
    {
        get
        {
            Build();
            return _families ?? new List<string>();
        }
    }

    /// <summary>The databases the index reads from.</summary>
    public static GdbMulti Database
    {
        get
        {
            Build();
            // Null until a resolver is set.
            return _multi;
        }
    }

    /// <summary>Every weapon in one family folder.</summary>
    public static List<WeaponEntry> InFamily(string family)
    {
        List<WeaponEntry> found = new List<WeaponEntry>();
        foreach (WeaponEntry entry in Entries)
        {
            if (entry.Family.Equals(family, StringComparison.Ordinal))
            {
                found.Add(entry);
            }
        }

        return found;
    }

    /// <summary>The .weapon file name a weapon is catalogued under.</summary>
    public static string FileNameOf(WeaponEntry entry)
    {
        return Engine_ItemNames.FileNameOf(entry.Name, entry.RecordHash, Extension);
    }

    /// <summary>The virtual path a weapon's resource is loaded from.</summary>
    public static string VirtualPathOf(WeaponEntry entry)
    {
        // Yields "equipment/weapons/Swords/" followed by the file name; TryGet reads only the file
        // name, so the folder is informational.
        return $"{Folder}/{entry.Family}/{FileNameOf(entry)}";
    }

    /// <summary>Looks up a weapon by its virtual path, or returns null.</summary>
    public static bool TryGet(string virtualPath, out WeaponEntry entry)
    {
        entry = null;
        Build();
        if (_byFileName == null)
        {
            return false;
        }

        // Normalise so "…/sword.weapon" and a backslashed spelling of the same
        // path resolve to one key.
        string normalised = virtualPath.Replace('\\', '/');
        int slash = normalised.LastIndexOf('/');
        // "a/b/x.weapon" gives "x.weapon"; a path with no slash is used whole.
        string fileName = slash < 0 ? normalised : normalised[(slash + 1)..];
        return _byFileName.TryGetValue(fileName, out entry);
    }

    /// <summary>Looks up a weapon by its game-side record hash.</summary>
    public static bool TryGetByHash(uint recordHash, out WeaponEntry entry)
    {
        // Linear scan in folder order; the first entry whose record hash or inventory hash matches
        // wins.
        Build();
        if (_entries != null)
        {
            foreach (WeaponEntry candidate in _entries)
            {
                if (candidate.RecordHash == recordHash || candidate.Detail.InventoryComponentHash == recordHash)
                {
                    entry = candidate;
                    return true;
                }
            }
        }

        entry = null;
        return false;
    }

    private static void Build()
    {
        lock (IndexLock)
        {
            BuildLocked();
        }
    }

    private static void BuildLocked()
    {
        // Nothing is cached while the resolver is missing, so a later call retries once one is
        // set.
        if (_entries != null || _resolver == null)
        {
            return;
        }

        GdbMulti multi = GdbMulti.Build(Engine_GameGdb.LoadSupplementalBlobs(_resolver, true));
        List<WeaponEntry> entries = new List<WeaponEntry>();
        HashSet<string> families = new HashSet<string>();

        foreach (ItemDetail detail in Engine_ItemDetails.Build(multi))
        {
            // Records without a weapon component are not weapons and are skipped.
            if (detail.WeaponComponent == 0)
            {
                continue;
            }

            string family = Engine_WeaponKinds.FamilyOf(detail);
            families.Add(family);

            WeaponEntry entry = new WeaponEntry
            {
                RecordHash = detail.RecordHash,
                Family = family,
                Name = NameOf(detail),
                WeaponType = detail.WeaponType,
                Detail = detail,
            };
            // Models are resolved during the build, so ModelPath is final once the index is
            // published.
            ResolveModel(entry, detail);
            entries.Add(entry);
        }

        // Sorting first fixes collisions. A primary file name written through the indexer replaces
        // an earlier entry with the same name. Inventory-hash names use TryAdd and never replace a
        // key that already exists.
        entries.Sort(Compare);
        Dictionary<string, WeaponEntry> byFileName = new Dictionary<string, WeaponEntry>();
        foreach (WeaponEntry entry in entries)
        {
            byFileName[FileNameOf(entry)] = entry;

            // The inventory table's hash is also catalogued, so a .weapon reference
            // resolves whichever half of the pair it was minted from.
            if (entry.Detail.InventoryComponentHash != 0)
            {
                string detailFileName = Engine_ItemNames.FileNameOf(entry.Name,
                    entry.Detail.InventoryComponentHash, Extension);
                byFileName.TryAdd(detailFileName, entry);
            }
        }

        // _entries is assigned last because BuildLocked treats it as the "built" flag.
        _multi = multi;
        _families = Engine_WeaponKinds.SortFolders(families);
        _byFileName = byFileName;
        _entries = entries;
        GD.Print($"[weapons] indexed {entries.Count} weapon(s) in {_families.Count} " +
            $"famil(ies) from {multi.Views.Count} database(s), {multi.RecordCount:N0} records");
    }

    private static void ResolveModel(WeaponEntry entry, ItemDetail detail)
    {
        // The held model is preferred; the worn model is the fallback.
        entry.ModelHash = detail.ModelPathHash != 0 ? detail.ModelPathHash : detail.WornModelPathHash;
        if (entry.ModelHash != 0)
        {
            string path = Engine_PropModelIndex.Resolve(entry.ModelHash, Array.Empty<string>());
            if (path != null)
            {
                entry.ModelPath = path;
                return;
            }
        }

        // The path hash did not resolve, so try deriving it from the stored path.
        string[] candidates = { detail.ModelPath, detail.WornModelPath };
        foreach (string candidate in candidates)
        {
            if (candidate.Length == 0)
            {
                continue;
            }

            string resolved = Engine_PropModelIndex.ResolveByPath(candidate);
            if (resolved != null)
            {
                entry.ModelPath = resolved;
                // The hash is recomputed from the resolved path, so ModelHash names the file
                // actually found.
                entry.ModelHash = Engine_PropModelIndex.PathHash(resolved);
                return;
            }
        }
    }

    /// <summary>The human-readable name a decoded record reports.</summary>
    public static string NameOf(ItemDetail detail)
    {
        return Engine_ItemNames.DisplayNameOf(detail);
    }

    /// <summary>The item's long description, or empty when it ships none.</summary>
    public static string DescriptionOf(ItemDetail detail)
    {
        return Engine_ItemNames.DescriptionOf(detail);
    }

    private static int Compare(WeaponEntry a, WeaponEntry b)
    {
        int byFamily = Engine_WeaponKinds.CompareFolders(a.Family, b.Family);
        if (byFamily != 0)
        {
            return byFamily;
        }

        int byName = Engine_ItemLabels.CompareLabels(a.Name, b.Name);
        // The record hash breaks name ties, so the order is total and repeatable across builds.
        return byName == 0 ? a.RecordHash.CompareTo(b.RecordHash) : byName;
    }
}
