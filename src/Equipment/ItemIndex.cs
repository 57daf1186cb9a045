using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Gdb;
using Peldelix.Level;

namespace Peldelix.Equipment;

/// <summary>One row in the item catalogue: a record header plus the decoded detail fields and, when one is
/// known, the mesh it draws with.</summary>
public sealed class ItemEntry
{
    public uint   RecordHash { get; init; }
    public int    Category   { get; init; } = -1;          // -1: category not readable from the record yet
    public string Name       { get; init; } = string.Empty;

    /// <summary>The decoded detail fields for this record.</summary>
    public ItemDetail Detail { get; init; } = new();

    /// <summary>Prop-model hash — 0 when no mesh was resolved.</summary>
    public uint ModelHash { get; set; }

    /// <summary>Project-relative path of the resolved model, or empty.</summary>
    public string ModelPath { get; set; } = string.Empty;

    public bool HasModel => ModelPath.Length > 0;

    /// <summary>Folder this entry is filed under in the virtual tree, by category name.</summary>
    public string Folder => Engine_ItemCategories.FolderOf(Category);
}

/// <summary>
/// Item index — every item record in the game's item databases, browsable by category.
/// </summary>
public static class Engine_ItemIndex
{
    public const string Folder    = "items";
    public const string Extension = ".item";

    /// <summary>Builds the indexed <c>.item</c> virtual path for <paramref name="entry"/>, without needing
    /// the "items/" folder to already be in a tree model.</summary>
    public static string VirtualPathOf(ItemEntry entry) => $"{Folder}/{entry.Folder}/{FileNameOf(entry)}";

    /// <summary>
    /// Cached index state, built lazily under IndexLock and dropped together by Clear. A null
    /// _entries means "not built yet".
    /// </summary>
    static Func<string, byte[]>? _resolver;
    static GdbMulti? _multi;
    static List<ItemEntry>? _entries;
    static List<int>? _categories;
    static Dictionary<string, ItemEntry>? _byFileName;

    static readonly object IndexLock = new();

    /// <summary>
    /// Swapping the resolver discards the built index, so the next read rebuilds from the new
    /// source. With a null resolver, every read returns empty results.
    /// </summary>
    public static void SetResolver(Func<string, byte[]>? resolver)
    {
        lock (IndexLock)
        {
            _resolver = resolver;
            Clear();
        }
    }

    public static void Invalidate()
    {
        lock (IndexLock) Clear();
    }

    static void Clear()
    {
        _multi          = null;
        _entries        = null;
        _categories     = null;
        _byFileName     = null;
    }

    /// <summary>
    /// These never return null: with no resolver they hand back a fresh empty list.
    /// </summary>
    public static IReadOnlyList<ItemEntry> Entries    { get { Build(); return _entries ?? new(); } }
    public static IReadOnlyList<int>       Categories { get { Build(); return _categories ?? new(); } }

    /// <summary>Every supplemental item database folded together.</summary>
    public static GdbMulti? Database { get { Build(); return _multi; } }

    /// <summary>Items (header records) in one category, in index order.</summary>
    public static List<ItemEntry> InCategory(int category)
    {
        var list = new List<ItemEntry>();
        foreach (var e in Entries)
            if (e.Category == category) list.Add(e);
        return list;
    }

    /// <summary>The leaf file name this entry is catalogued under.</summary>
    public static string FileNameOf(ItemEntry entry) =>
        Engine_ItemNames.FileNameOf(entry.Name, entry.RecordHash, Extension);

    /// <summary>Resolves a catalogue <c>items/.../x.item</c> virtual path to its entry. The file name is a
    /// human label plus a hash suffix, so it round-trips exactly — no need to rebuild the full path.</summary>
    public static bool TryGet(string virtualPath, out ItemEntry? entry)
    {
        entry = null;
        Build();
        if (_byFileName == null) return false;
        // Backslashes are accepted too. Only the leaf name is matched, so the folder parts of the
        // path are ignored.
        var p = virtualPath.Replace('\\', '/');
        int slash = p.LastIndexOf('/');
        string leaf = slash < 0 ? p : p[(slash + 1)..];
        return _byFileName.TryGetValue(leaf, out entry);
    }

    /// <summary>Resolves a record hash (or an inventory component hash) to its indexed entry.</summary>
    public static bool TryGetByHash(uint recordHash, out ItemEntry? entry)
    {
        // Linear scan in sort order, so the first entry whose record hash or inventory component
        // hash matches wins.
        Build();
        if (_entries != null)
        {
            foreach (var e in _entries)
            {
                if (e.RecordHash == recordHash || e.Detail.InventoryComponentHash == recordHash)
                {
                    entry = e; return true;
                }
            }
        }
        entry = null; return false;
    }

    /// <summary>
    /// Every public accessor funnels through here, so concurrent readers wait for one build rather
    /// than each building their own.
    /// </summary>
    static void Build() { lock (IndexLock) BuildLocked(); }

    static void BuildLocked()
    {
        // The build runs once per resolver. _entries is published last, so a non-null value means
        // every other cached field is already set.
        if (_entries != null || _resolver == null) return;

        var multi = GdbMulti.Build(Engine_GameGdb.LoadSupplementalBlobs(_resolver, true));

        var entries = new List<ItemEntry>();
        var categories = new HashSet<int>();
        foreach (var detail in Engine_ItemDetails.Build(multi))
        {
            // Money records and records without an inventory item are left out entirely.
            // Categories are gathered only from the items kept.
            if (detail.IsMoney || !detail.HasInventoryItem) continue;
            categories.Add(detail.Category);
            var entry = new ItemEntry
            {
                RecordHash = detail.RecordHash,
                Category   = detail.Category,
                Name       = Engine_ItemNames.DisplayNameOf(detail),
                Detail     = detail,
            };
            ResolveModel(entry, detail);
            entries.Add(entry);
        }
        // Sorting before the name map is filled makes lookups by hash and the browse order agree
        // on which entry comes first.
        entries.Sort(Compare);

        var byFileName = new Dictionary<string, ItemEntry>();
        foreach (var e in entries)
        {
            // Primary names use the indexer and alternates use TryAdd, so a record's own file name
            // always beats another record's alternate name.
            byFileName[FileNameOf(e)] = e;

            // The same item is also reachable under its inventory component hash.
            if (e.Detail.InventoryComponentHash != 0)
            {
                string alt = Engine_ItemNames.FileNameOf(e.Name, e.Detail.InventoryComponentHash, Extension);
                byFileName.TryAdd(alt, e);
            }
        }
        // Counted only for the log line below.
        int withModel = 0; foreach (var e in entries) if (e.HasModel) withModel++;

        _multi      = multi;
        _categories = Engine_ItemCategories.SortCategories(categories);
        _byFileName = byFileName;
        _entries    = entries;
        GD.Print($"[items] indexed {entries.Count} item(s) in {_categories.Count} " +
                 $"categor(ies) from {multi.Views.Count} database(s), {multi.RecordCount:N0} " +
                 $"records — {withModel} with a mesh");
    }

    /// <summary>Resolve the mesh this item draws with: the model hash first (falling back to the worn
    /// model hash), then the model paths, then the female worn model hash.</summary>
    static void ResolveModel(ItemEntry entry, ItemDetail detail)
    {
        // A hash is kept here even when it does not resolve. ModelPath then stays empty, so
        // HasModel reports false and the path fallbacks below run.
        entry.ModelHash = detail.ModelPathHash != 0 ? detail.ModelPathHash : detail.WornModelPathHash;
        foreach (uint hash in new[] { detail.ModelPathHash, detail.WornModelPathHash })
        {
            if (hash == 0) continue;
            string? path = Engine_PropModelIndex.Resolve(hash);
            if (path != null) { entry.ModelHash = hash; entry.ModelPath = path; return; }
        }

        // Some records carry the full path but a hash that doesn't key it — try the path form.
        foreach (string candidate in new[] { detail.ModelPath, detail.WornModelPath })
        {
            if (candidate.Length == 0) continue;
            string? path = Engine_PropModelIndex.ResolveByPath(candidate);
            if (path != null)
            {
                entry.ModelPath = path;
                // The hash is recomputed from the resolved path so that ModelHash and ModelPath
                // always describe the same mesh.
                entry.ModelHash = Engine_PropModelIndex.PathHash(path);
                return;
            }
        }

        // The main prop hash missed both keys; test the female pair before declaring the item mesh-less.
        if (detail.FemaleWornModelPathHash != 0)
        {
            string? female = Engine_PropModelIndex.Resolve(detail.FemaleWornModelPathHash);
            if (female != null)
            {
                entry.ModelHash = detail.FemaleWornModelPathHash;
                entry.ModelPath = female;
            }
        }
    }

    /// <summary>Display name for an item.</summary>
    public static string NameOf(ItemDetail detail) => Engine_ItemNames.DisplayNameOf(detail);

    /// <summary>Description text for an item, or empty when there's none.</summary>
    public static string DescriptionOf(ItemDetail detail) => Engine_ItemNames.DescriptionOf(detail);

    /// <summary>
    /// Orders by category, then by name ignoring case, then by record hash. The hash gives a fixed
    /// order when names repeat or differ only in case.
    /// </summary>
    static int Compare(ItemEntry a, ItemEntry b)
    {
        int cat = Engine_ItemCategories.CompareCategories(a.Category, b.Category);
        if (cat != 0) return cat;
        int c = Engine_ItemLabels.CompareLabels(a.Name, b.Name);
        return c != 0 ? c : a.RecordHash.CompareTo(b.RecordHash);
    }
}
