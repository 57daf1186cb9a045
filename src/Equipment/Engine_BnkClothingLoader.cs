using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Equipment;

/// <summary>
/// Materialises a <c>game://equipment/clothes/**/*.clothing</c> file into the
/// garment's model.
///
/// The path names the item, not a model — exactly as on the prop and character
/// side — so the garment can be swapped by editing the index rather than every
/// authored scene. To make that editable the <c>Slot</c> folder is part of the
/// path too; the loader only trusts the file name and takes the folder as
/// advice, so a hat kept in the coat folder still loads and still reports its
/// real slot via <see cref="Engine_ClothingIndex"/>.
///
/// Returned via <c>ResourceLoader.Load</c> and found by
/// <c>ResourceLoader.Exists</c> because the install ships no <c>.import</c>
/// sidecars for game content — identical to
/// <see cref="Peldelix.Level.Engine_BnkPropLoader"/>.
/// </summary>
[Tool]
public partial class Engine_BnkClothingLoader : ResourceFormatLoader
{
    public const string PathPrefix = "game://";

    /// <summary>
    /// Exposed for <c>ClothingPathMounter</c>. See the matching note on
    /// <see cref="Peldelix.Level.Engine_BnkPropLoader.Recognises"/>.
    /// </summary>
    public static bool Recognises(string path) =>
        path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase)
        && path.EndsWith(Engine_ClothingIndex.Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This lists the extension without its dot, unlike Engine_ClothingIndex.Extension.
    /// </summary>
    public override string[] _GetRecognizedExtensions() =>
        new[] { "clothing" };

    public override bool _RecognizePath(string path, StringName type) =>
        Recognises(path);

    /// <summary>
    /// Existence is judged from the path's shape alone, without consulting the index. An unknown
    /// item shows up only as FileNotFound from _Load.
    /// </summary>
    public override bool _Exists(string path) =>
        Recognises(path);

    public override bool _HandlesType(StringName type)
    {
        string name = type.ToString();
        return name == "PackedScene" || name == "Resource";
    }

    public override string _GetResourceType(string path) =>
        Recognises(path) ? "PackedScene" : string.Empty;

    public override Variant _Load(string path, string originalPath,
        bool useSubThreads, int cacheMode)
    {
        if (!Recognises(path))
        {
            // A failed load returns a Godot Error code wrapped as an int Variant, not a resource.
            return Variant.CreateFrom((int)Error.FileUnrecognized);
        }

        // The prefix is matched case-insensitively, but stripping by length works whatever its
        // case.
        string virtualPath = path.Substring(PathPrefix.Length);
        if (!Engine_ClothingIndex.TryGet(virtualPath, out ClothingEntry? entry))
        {
            GD.PushWarning($"[clothes] not found: {path}");
            return Variant.CreateFrom((int)Error.FileNotFound);
        }

        // The second argument is true only for female-only garments; every other garment is
        // requested with it false.
        PackedScene? scene = Engine_EquipmentScene.ForClothing(entry, entry.FemaleOnly);
        if (scene == null)
        {
            return Variant.CreateFrom((int)Error.FileCorrupt);
        }

        // This ties the returned scene to the requested game path rather than to any model path.
        scene.ResourcePath = path;
        return Variant.From(scene);
    }
}

public sealed class ClothingEntry
{
    /// <summary>The hash the asset's file is named for.</summary>
    public uint RecordHash { get; init; }

    public ClothingSlot Slot { get; init; } = ClothingSlot.None;

    public string Name { get; init; } = string.Empty;

    /// <summary>The model the male-shaped character wears. See <see cref="FemaleModelHash"/>.</summary>
    public uint MaleModelHash { get; set; }

    /// <summary>
    /// The model the female-shaped character wears, or <c>0</c> when the asset
    /// has no female body of its own, in which case the male model is used.
    /// </summary>
    public uint FemaleModelHash { get; set; }

    public uint MaleOpenModelHash { get; set; }

    public uint FemaleOpenModelHash { get; set; }

    public bool MaleOnly { get; set; }

    public bool FemaleOnly { get; set; }

    /// <summary>Which worn model a character of the given body wears.</summary>
    public uint ModelHashFor(bool female) =>
        female && FemaleModelHash != 0 ? FemaleModelHash : MaleModelHash;

    /// <summary>The absolute path of the worn model a character of the given body wears.</summary>
    public string ModelPathFor(bool female) =>
        female && FemaleModelPath.Length != 0 ? FemaleModelPath : MaleModelPath;

    /// <summary>
    /// The female choice is keyed on the female path, not its hash. The open path and open hash
    /// below both follow this, so they always name the same body's variant.
    /// </summary>
    private bool WearsFemaleModel(bool female) => female && FemaleModelPath.Length != 0;

    /// <summary>Absolute path of <paramref name="female"/>'s open-shirt/open-coat worn model, or empty.</summary>
    public string OpenModelPathFor(bool female) =>
        WearsFemaleModel(female) ? FemaleOpenModelPath : MaleOpenModelPath;

    public uint OpenModelHashFor(bool female) =>
        WearsFemaleModel(female) ? FemaleOpenModelHash : MaleOpenModelHash;

    /// <summary>Whether <paramref name="female"/>'s body has an open-shirt/open-coat variant to fall back to.</summary>
    public bool HasOpenVariant(bool female) => OpenModelPathFor(female).Length != 0;

    /// <summary>
    /// The worn model to draw, and — when <paramref name="open"/> — the
    /// open-shirt/open-coat model if the garment ships one (falling back to the
    /// closed model so a garment with no open variant still renders).
    /// </summary>
    public string ModelPathFor(bool female, bool open)
    {
        if (!open)
        {
            return ModelPathFor(female);
        }

        string openModel = OpenModelPathFor(female);
        // For example, with no open variant for the body, an open request returns the same path as
        // a closed one.
        return openModel.Length != 0 ? openModel : ModelPathFor(female);
    }

    /// <inheritdoc cref="ModelPathFor(bool, bool)"/>
    public uint ModelHashFor(bool female, bool open)
    {
        if (!open)
        {
            return ModelHashFor(female);
        }

        uint openModel = OpenModelHashFor(female);
        return openModel != 0 ? openModel : ModelHashFor(female);
    }

    /// <summary>Whether the garment is worn on the given body.</summary>
    public bool WornBy(bool female) => female ? !MaleOnly : !FemaleOnly;

    public string MaleModelPath { get; set; } = string.Empty;

    public string FemaleModelPath { get; set; } = string.Empty;

    public string MaleOpenModelPath { get; set; } = string.Empty;

    public string FemaleOpenModelPath { get; set; } = string.Empty;

    public ItemDetail Detail { get; init; } = new();
}

/// <summary>
/// Every clothing asset, by the equipment slot it goes in.
///
/// Records are keyed by <see cref="ClothingEntry.RecordHash"/>, and the slot
/// comes from the record itself rather than from a folder name.
/// </summary>
public static class Engine_ClothingIndex
{
    public const string Folder = "equipment/clothes";
    public const string Extension = ".clothing";

    public static int Generation
    {
        get
        {
            // Reading the generation forces a build first, but only Drop changes the number.
            Build();
            return _generation;
        }
    }

    private static void Drop()
    {
        _multi = null;
        _entries = null;
        _byFileName = null;
        // Callers can compare Generation to notice a rebuild. The open-variant cache is cleared
        // here as well, because its answers depend on the model index being dropped.
        _generation++;
        Engine_OpenVariants.Invalidate();
    }

    private static readonly object IndexLock = new();

    private static Func<string, byte[]?>? _resolver;
    private static Peldelix.Gdb.GdbMulti? _multi;
    private static List<ClothingEntry>? _entries;
    private static Dictionary<string, ClothingEntry>? _byFileName;
    private static int _generation;

    public static void SetResolver(Func<string, byte[]?> resolver)
    {
        lock (IndexLock)
        {
            _resolver = resolver;
            Drop();
        }
    }

    /// <summary>Dropped on a save switch, as on every other game index.</summary>
    public static void Invalidate()
    {
        lock (IndexLock)
        {
            Drop();
        }
    }

    public static IReadOnlyList<ClothingEntry> Entries
    {
        get
        {
            Build();
            return _entries ?? new List<ClothingEntry>();
        }
    }

    /// <summary>The merged database, for callers naming specific record hashes.</summary>
    public static Peldelix.Gdb.GdbMulti? Database
    {
        get
        {
            Build();
            return _multi;
        }
    }

    public static List<ClothingEntry> InSlot(ClothingSlot slot)
    {
        // This ignores body, so Slots() lists a slot even when no body can wear anything in it.
        List<ClothingEntry> slotMatches = new();
        foreach (ClothingEntry entry in Entries)
        {
            if (entry.Slot == slot)
            {
                slotMatches.Add(entry);
            }
        }

        return slotMatches;
    }

    /// <summary>
    /// The assets a character of the given body can actually wear: the slot's
    /// entries, minus garments tagged for the opposite sex, and minus any left
    /// without a worn model after the male fallback.
    /// </summary>
    public static List<ClothingEntry> InSlot(ClothingSlot slot, bool female)
    {
        List<ClothingEntry> matches = new();
        foreach (ClothingEntry entry in Entries)
        {
            // Because of the male fallback, a female character loses an entry here only when both
            // model hashes are 0.
            if (entry.Slot == slot && entry.WornBy(female) && entry.ModelHashFor(female) != 0)
            {
                matches.Add(entry);
            }
        }

        return matches;
    }

    public static List<ClothingSlot> Slots()
    {
        List<ClothingSlot> filled = new();
        foreach (ClothingSlot slot in Engine_ClothingSlots.Order)
        {
            // Slots come out in picker order and only when non-empty.
            if (InSlot(slot).Count > 0)
            {
                filled.Add(slot);
            }
        }

        return filled;
    }

    public static string FileNameOf(ClothingEntry entry) =>
        Engine_ItemNames.FileNameOf(entry.Name, entry.RecordHash, Extension);

    public static string VirtualPathOf(ClothingEntry entry) =>
        $"{Folder}/{Engine_ClothingSlots.FolderOf(entry.Slot)}/{FileNameOf(entry)}";

    /// <summary>Matches by file name alone, as the prop index does.</summary>
    public static bool TryGet(string virtualPath, out ClothingEntry? entry)
    {
        entry = null;
        Build();
        if (_byFileName == null)
        {
            return false;
        }

        string normalised = virtualPath.Replace('\\', '/');
        int separator = normalised.LastIndexOf('/');
        // Only the file name is matched, after backslashes become slashes. For example,
        // "equipment/clothes/Coats/x.clothing" and "Hats/x.clothing" both look up "x.clothing".
        string fileName = separator < 0 ? normalised : normalised.Substring(separator + 1);
        return _byFileName.TryGetValue(fileName, out entry);
    }

    public static bool TryGetByHash(uint recordHash, out ClothingEntry? entry)
    {
        foreach (ClothingEntry candidate in Entries)
        {
            // This is a linear scan, and the first match in sort order wins. It matches either the
            // record hash or the inventory component hash, the same pair the file-name aliases
            // use.
            if (candidate.RecordHash == recordHash
                || candidate.Detail.InventoryComponentHash == recordHash)
            {
                entry = candidate;
                return true;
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
        // With no resolver nothing is built. Entries is then empty, Database is null and every
        // lookup misses.
        if (_entries != null || _resolver == null)
        {
            return;
        }

        Peldelix.Gdb.GdbMulti multi = Peldelix.Gdb.GdbMulti.Build(
            Peldelix.Gdb.Engine_GameGdb.LoadSupplementalBlobs(_resolver, true));

        List<ClothingEntry> entries = new();
        foreach (ItemDetail detail in Engine_ItemDetails.Build(multi))
        {
            // Money and weapon-category records are dropped before classification, so the name
            // rules never see them.
            if (detail.IsMoney || detail.Category == Engine_ClothingSlots.CategoryWeapon)
            {
                continue;
            }

            string searchText = Engine_ItemNames.SearchTextOf(detail, false);
            ClothingSlot slot = Engine_ClothingSlots.Classify(detail, searchText);
            if (slot == ClothingSlot.None)
            {
                continue;
            }

            ClothingEntry entry = new()
            {
                RecordHash = detail.RecordHash,
                Slot = slot,
                Name = Engine_ItemNames.DisplayNameOf(detail),
                Detail = detail,
                MaleOnly = Engine_ClothingSlots.IsOppositeSexAsset(searchText, female: true),
                FemaleOnly = Engine_ClothingSlots.IsOppositeSexAsset(
                    Engine_ItemNames.SearchTextOf(detail, true), female: false),
            };
            ResolveModels(entry, detail);
            entries.Add(entry);
        }

        // The record hash breaks ties, so entries with equal labels still get one fixed order
        // between builds.
        entries.Sort(Compare);

        Dictionary<string, ClothingEntry> byFileName = new();
        foreach (ClothingEntry entry in entries)
        {
            // Entries are visited in sort order, so if two entries share a file name the later one
            // in slot, label, hash order wins.
            byFileName[FileNameOf(entry)] = entry;

            if (entry.Detail.InventoryComponentHash != 0)
            {
                string alias = Engine_ItemNames.FileNameOf(
                    entry.Name, entry.Detail.InventoryComponentHash, Extension);
                // TryAdd means an alias never displaces a name that is already taken. A later
                // entry's own file name can still overwrite an earlier alias through the indexer
                // above.
                byFileName.TryAdd(alias, entry);
            }
        }

        // _entries is the "built" flag tested in BuildLocked, so it is assigned after the database
        // and file-name map. Once it is non-null, the other two are already in place.
        _multi = multi;
        _byFileName = byFileName;
        _entries = entries;

        int shortened = 0;
        foreach (ClothingEntry entry in entries)
        {
            if (entry.MaleOpenModelPath.Length != 0 || entry.FemaleOpenModelPath.Length != 0)
            {
                shortened++;
            }
        }

        // Slots() goes back through Entries into Build while this thread still holds IndexLock. A
        // C# lock is re-entrant, and _entries is already set by now, so the nested call returns
        // without rebuilding.
        GD.Print($"[clothes] indexed {entries.Count} garment(s) across {Slots().Count} slot(s) "
                 + $"from {multi.Views.Count} database(s), {shortened} with an open variant");
    }

    /// <summary>
    /// Records both worn models a garment ships, and the open variant of each.
    /// </summary>
    private static void ResolveModels(ClothingEntry entry, ItemDetail detail)
    {
        // The male model falls back to the record's plain model when it has no worn model. The
        // female model has no such fallback; 0 there means "wear the male one".
        entry.MaleModelHash = detail.WornModelPathHash != 0
            ? detail.WornModelPathHash
            : detail.ModelPathHash;
        entry.FemaleModelHash = detail.FemaleWornModelPathHash;

        entry.MaleModelPath = ResolvePath(entry.MaleModelHash, detail.WornModelPath);
        entry.FemaleModelPath = ResolvePath(entry.FemaleModelHash, detail.FemaleWornModelPath);

        // This is keyed on resolved paths, not hashes. A female hash that fails to resolve does
        // not trigger it.
        if (entry.MaleModelPath.Length == 0 && entry.FemaleModelPath.Length != 0)
        {
            /*
             * A female-only garment with no male model of its own: kept out of
             * the male pickers.
             */
            entry.FemaleOnly = true;
        }

        // These take the resolved paths, so an empty path gives an empty open variant and leaves
        // its hash at 0.
        entry.MaleOpenModelPath = Engine_OpenVariants.Resolve(entry.MaleModelPath);
        entry.FemaleOpenModelPath = Engine_OpenVariants.Resolve(entry.FemaleModelPath);

        if (entry.MaleOpenModelPath.Length != 0)
        {
            entry.MaleOpenModelHash = Peldelix.Level.Engine_PropModelIndex.PathHash(entry.MaleOpenModelPath);
        }

        if (entry.FemaleOpenModelPath.Length != 0)
        {
            entry.FemaleOpenModelHash = Peldelix.Level.Engine_PropModelIndex.PathHash(entry.FemaleOpenModelPath);
        }
    }

    private static string ResolvePath(uint hash, string authored)
    {
        // A zero hash gives no model even if an authored path is present. The authored path is
        // only tried after a non-zero hash fails to resolve.
        if (hash == 0)
        {
            return string.Empty;
        }

        string? resolved = Peldelix.Level.Engine_PropModelIndex.Resolve(hash, Array.Empty<string>());
        if (resolved != null)
        {
            return resolved;
        }

        if (authored.Length == 0)
        {
            return string.Empty;
        }

        return Peldelix.Level.Engine_PropModelIndex.ResolveByPath(authored) ?? string.Empty;
    }

    private static int Compare(ClothingEntry first, ClothingEntry second)
    {
        int bySlot = first.Slot.CompareTo(second.Slot);
        if (bySlot != 0)
        {
            return bySlot;
        }

        int byName = Engine_ItemLabels.CompareLabels(first.Name, second.Name);
        return byName != 0 ? byName : first.RecordHash.CompareTo(second.RecordHash);
    }
}

/// <summary>
/// Classifies a clothing record into a model-viewer slot.
///
/// The record's <c>category</c> field is the primary key, with the asset name
/// as a fallback for uncategorised records.
/// </summary>
public static class Engine_ClothingSlots
{
    /// <summary>
    /// The slots in picker order.
    /// </summary>
    public static readonly ClothingSlot[] Order =
    {
        ClothingSlot.Hair,
        ClothingSlot.Beard,
        ClothingSlot.Moustache,
        ClothingSlot.Hat,
        ClothingSlot.Coat,
        ClothingSlot.Shirt,
        ClothingSlot.Gloves,
        ClothingSlot.Trousers,
        ClothingSlot.Boots,
        ClothingSlot.Mask,
        ClothingSlot.Suit,
        ClothingSlot.Accessories,
    };

    /// <summary>The world folder an asset of this slot lives under.</summary>
    public static string FolderOf(ClothingSlot slot) => slot switch
    {
        ClothingSlot.Hair => "Hair",
        ClothingSlot.Beard => "Beards",
        ClothingSlot.Moustache => "Moustaches",
        ClothingSlot.Hat => "Hats",
        ClothingSlot.Coat => "Coats",
        ClothingSlot.Shirt => "Shirts",
        ClothingSlot.Gloves => "Gloves",
        ClothingSlot.Trousers => "Trousers",
        ClothingSlot.Boots => "Boots",
        ClothingSlot.Mask => "Masks",
        ClothingSlot.Suit => "Outfits",
        ClothingSlot.Accessories => "Accessories",
        _ => "Other",
    };

    public static string LabelOf(ClothingSlot slot) => slot switch
    {
        ClothingSlot.Hair => "Hair",
        ClothingSlot.Beard => "Beard",
        ClothingSlot.Moustache => "Moustache",
        ClothingSlot.Hat => "Hat",
        ClothingSlot.Coat => "Coat",
        ClothingSlot.Shirt => "Shirt",
        ClothingSlot.Gloves => "Gloves",
        ClothingSlot.Trousers => "Trousers",
        ClothingSlot.Boots => "Boots",
        ClothingSlot.Mask => "Mask",
        ClothingSlot.Suit => "Outfit",
        ClothingSlot.Accessories => "Accessories",
        _ => "None",
    };

    /// <summary>
    /// Only slots in Order are tried, so "Other" never parses and an unknown folder yields None.
    /// </summary>
    public static bool TryParseFolder(string folder, out ClothingSlot slot)
    {
        foreach (ClothingSlot candidate in Order)
        {
            if (FolderOf(candidate).Equals(folder, StringComparison.OrdinalIgnoreCase))
            {
                slot = candidate;
                return true;
            }
        }

        slot = ClothingSlot.None;
        return false;
    }

    public const int CategoryWeapon = 1;
    public const int CategoryUncategorised = 0;
    public const int CategoryHair = 9;
    public const int CategoryBeard = 10;
    public const int CategoryMoustache = 11;
    public const int CategoryHat = 17;
    public const int CategoryCoat = 18;
    public const int CategoryShirt = 19;
    public const int CategoryGloves = 20;
    public const int CategoryTrousers = 21;
    public const int CategoryBoots = 22;
    public const int CategoryAccessory = 23;
    public const int CategorySuit = 25;

    /// <summary>
    /// Whether an asset's name claims it for the opposite body.
    /// </summary>
    public static bool IsOppositeSexAsset(string searchText, bool female)
    {
        if (!female)
        {
            return Engine_ItemNames.ContainsAny(searchText, FemaleMarkers);
        }

        return !Engine_ItemNames.ContainsAny(searchText, FemaleMarkers)
               && Engine_ItemNames.ContainsAny(searchText, MaleMarkers);
    }

    public static readonly string[] FemaleMarkers = { "female", "herofemale", "fhero" };
    public static readonly string[] MaleMarkers = { "heromale", "hero_male", "_male_" };

    public static ClothingSlot Classify(ItemDetail detail, string searchText)
    {
        // Only the two worn-model hashes count here; the record's plain model hash does not.
        bool modelled = detail.WornModelPathHash != 0 || detail.FemaleWornModelPathHash != 0;

        switch (detail.Category)
        {
            case CategoryHair:
                return ClothingSlot.Hair;
            case CategoryBeard:
                return ClothingSlot.Beard;
            case CategoryMoustache:
                return ClothingSlot.Moustache;
            case CategoryHat:
                return ClothingSlot.Hat;
            case CategoryCoat:
                return ClothingSlot.Coat;
            case CategoryShirt:
                return ClothingSlot.Shirt;
            case CategoryGloves:
                return ClothingSlot.Gloves;
            case CategoryTrousers:
                return ClothingSlot.Trousers;
            case CategoryBoots:
                return ClothingSlot.Boots;
            case CategoryAccessory:
                // This is an ordinal, case-sensitive match against the search text as given.
                return searchText.Contains("mask", StringComparison.Ordinal)
                    ? ClothingSlot.Mask : ClothingSlot.Accessories;
            case CategorySuit:
                return ClothingSlot.Suit;
        }

        // An uncategorised record is accepted only if it has a worn model and its name reads as an
        // accessory. Any other slot the name suggests is rejected.
        if (detail.Category == CategoryUncategorised && modelled)
        {
            ClothingSlot byName = ClassifyByName(searchText);
            if (byName == ClothingSlot.Accessories)
            {
                return ClothingSlot.Accessories;
            }
        }

        return ClothingSlot.None;
    }

    /// <summary>
    /// Classifies a record by the words in its search text alone.
    /// </summary>
    public static ClothingSlot ClassifyByName(string searchText)
    {
        /*
         * Moustache before beard, so a moustache is never filed elsewhere.
         */
        if (Engine_ItemNames.ContainsAny(searchText, new[] { "moustache", "mustache" }))
        {
            return ClothingSlot.Moustache;
        }

        if (searchText.Contains("beard", StringComparison.Ordinal))
        {
            return ClothingSlot.Beard;
        }

        // A bare "hair" is not enough; one of these delimited forms must appear.
        if (Engine_ItemNames.ContainsAny(searchText, new[] { "hairstyle", "hair_", "_hair", "/hair" }))
        {
            return ClothingSlot.Hair;
        }

        /*
         * Before the nouns checked below: an asset named for a ranged weapon is
         * not clothing.
         */
        if (Engine_ItemNames.ContainsAny(searchText,
                new[] { "rifle", "pistol", "blunderbuss", "crossbow", "firearm", "ranged" }))
        {
            return ClothingSlot.None;
        }

        if (Engine_ItemNames.ContainsAny(searchText,
                new[] { "weapon", "sword", "katana", "hammer", "mace", "cleaver", "axe" }))
        {
            return ClothingSlot.None;
        }

        // This runs before the mask test, so a record naming both a belt and a mask files as
        // Accessories.
        if (Engine_ItemNames.ContainsAny(searchText, new[]
            {
                "accessor", "heroaccess", "bandolier", "guildseal", "belt",
                "necklace", "earring", "eyepatch",
            }))
        {
            return ClothingSlot.Accessories;
        }

        /*
         * Before boots/trousers/gloves/shirt/coat/hat: a mask record may name
         * another article too and would otherwise fall through to whichever of
         * those appears first in this method.
         */
        if (searchText.Contains("mask", StringComparison.Ordinal))
        {
            return ClothingSlot.Mask;
        }

        if (Engine_ItemNames.ContainsAny(searchText, new[] { "boots", "shoes", "footwear" }))
        {
            return ClothingSlot.Boots;
        }

        if (Engine_ItemNames.ContainsAny(searchText, new[] { "trouser", "pants", "leggings", "skirt" }))
        {
            return ClothingSlot.Trousers;
        }

        if (Engine_ItemNames.ContainsAny(searchText, new[] { "glove", "gauntlet" }))
        {
            return ClothingSlot.Gloves;
        }

        // This runs before the coat test, so "waistcoat", which also contains "coat", files as
        // Shirt.
        if (Engine_ItemNames.ContainsAny(searchText, new[] { "shirt", "upperbody", "waistcoat", "torso" }))
        {
            return ClothingSlot.Shirt;
        }

        if (Engine_ItemNames.ContainsAny(searchText, new[] { "coat", "jacket", "overcoat" }))
        {
            return ClothingSlot.Coat;
        }

        // "helm" already covers "helmet". This test follows shirt and coat, so those win when both
        // words appear.
        if (Engine_ItemNames.ContainsAny(searchText, new[] { "hat", "headwear", "hood", "helmet", "helm" }))
        {
            return ClothingSlot.Hat;
        }

        // Suit is checked last, so a record that also names any single article files under that
        // article.
        if (Engine_ItemNames.ContainsAny(searchText, new[] { "suit", "outfit", "costume" }))
        {
            return ClothingSlot.Suit;
        }

        return ClothingSlot.None;
    }

    /// <summary>
    /// The cluster names the garment covers on the given body, normalised —
    /// the female set where the record has one, else the shared set.
    /// </summary>
    public static List<string> ClustersFor(ItemDetail detail, bool female)
    {
        // The female list is used only when it is non-empty; an empty female list falls back to
        // the shared set.
        List<string> covered = female && detail.FemaleClustersCovered.Count > 0
            ? detail.FemaleClustersCovered
            : detail.ClustersCovered;

        List<string> names = new(covered.Count);
        foreach (string cluster in covered)
        {
            names.Add(Engine_ItemNames.Normalise(cluster));
        }

        return names;
    }
}

/// <summary>
/// Resolves a garment model to the variant it renders as when worn shirtless /
/// coatless under an open collar — the same model plus an <c>_Open</c> suffix.
/// </summary>
public static class Engine_OpenVariants
{
    public const string Suffix = "_Open";

    /// <summary>
    /// For example, "Coat_Open.mdl" and "coat_open" are open, but "Coat_Opened.mdl" is not.
    /// </summary>
    public static bool IsOpen(string path) =>
        StemOf(path).EndsWith(Suffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Candidate asset paths for <paramref name="path"/>'s open variant, in
    /// resolution order. When the model sits in a folder named after itself,
    /// the same file in a sibling folder with the suffix is tried first; the
    /// suffixed file beside the source is always the last candidate.
    /// </summary>
    public static List<string> Candidates(string path)
    {
        List<string> none = new();

        if (path.Length == 0)
        {
            return none;
        }

        int separator = path.LastIndexOfAny(new[] { '/', '\\' });
        string directory = separator < 0 ? string.Empty : path.Substring(0, separator);
        string fileName = separator < 0 ? path : path.Substring(separator + 1);
        // The divider reuses the separator found last in the path. Paths with no separator return
        // before it is used.
        char divider = separator < 0 ? '\\' : path[separator];

        int dot = fileName.LastIndexOf('.');
        string stem = dot < 0 ? fileName : fileName.Substring(0, dot);
        string extension = dot < 0 ? string.Empty : fileName.Substring(dot);

        if (directory.Length == 0)
        {
            // For example, "Coat.mdl" gives just "Coat_Open.mdl".
            return new List<string>(1) { stem + Suffix + extension };
        }

        int parentSeparator = directory.LastIndexOfAny(new[] { '/', '\\' });
        string parent = parentSeparator < 0 ? string.Empty : directory.Substring(0, parentSeparator);
        string current = parentSeparator < 0 ? directory : directory.Substring(parentSeparator + 1);

        List<string> candidates = new(2);
        // The folder name is matched case-insensitively, but the candidate keeps the folder's own
        // spelling.
        if (current.Equals(stem, StringComparison.OrdinalIgnoreCase))
        {
            string openFolder = parent.Length == 0
                ? string.Concat(current, Suffix)
                : string.Concat(parent, divider, current, Suffix);
            // For example, "Models/Coat/Coat.mdl" tries "Models/Coat_Open/Coat_Open.mdl" first,
            // then "Models/Coat/Coat_Open.mdl".
            candidates.Add(string.Concat(openFolder, divider, stem, Suffix, extension));
        }

        candidates.Add(string.Concat(directory, divider, stem, Suffix, extension));
        return candidates;
    }

    public static string Resolve(string path)
    {
        // An open model has no open variant of its own, so "Coat_Open.mdl" resolves to empty
        // rather than trying "Coat_Open_Open.mdl".
        if (path.Length == 0 || IsOpen(path))
        {
            return string.Empty;
        }

        lock (CacheLock)
        {
            if (Cache.TryGetValue(path, out string? cached))
            {
                return cached;
            }
        }

        // Resolution runs outside CacheLock, so the model index is never called while the lock is
        // held. Two threads missing the same key may both resolve it, and the later write stands.
        string result = string.Empty;
        foreach (string candidate in Candidates(path))
        {
            /*
             * Resolved by path rather than hash: no record declares an "_Open"
             * model, so it has no hash to resolve.
             */
            string? variantPath = Peldelix.Level.Engine_PropModelIndex.ResolveByPath(candidate);
            if (variantPath != null && HasGeometry(variantPath))
            {
                result = variantPath;
                break;
            }
        }

        lock (CacheLock)
        {
            Cache[path] = result;
        }

        return result;
    }

    /// <summary>
    /// Negative resolutions are cached too (empty string), so reset on a save
    /// switch as the pickers are rebuilt.
    /// </summary>
    public static void Invalidate()
    {
        lock (CacheLock)
        {
            Cache.Clear();
        }
    }

    /// <summary>
    /// A model whose bytes cannot be read is taken as present; otherwise it
    /// must parse and must not be a stub without geometry of its own.
    /// </summary>
    private static bool HasGeometry(string path)
    {
        byte[]? bytes = Peldelix.Models.Engine_BnkMeshLoader.ReadBytes(path);
        return bytes == null
               || (Peldelix.Models.Engine_MdlData.TryParseInfo(bytes, path, out Peldelix.Models.MdlInfo info, out _)
                   && !info.IsStub);
    }

    private static string StemOf(string path)
    {
        int separator = path.LastIndexOfAny(new[] { '/', '\\' });
        string fileName = separator < 0 ? path : path.Substring(separator + 1);

        int dot = fileName.LastIndexOf('.');
        return dot < 0 ? fileName : fileName.Substring(0, dot);
    }

    private static readonly object CacheLock = new();
    /// <summary>
    /// Keys are case-insensitive, so paths differing only in case share one cached answer.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);
}
