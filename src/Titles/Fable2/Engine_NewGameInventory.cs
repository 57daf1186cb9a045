/*
 * Adds a renamed copy of every record that a database view points an alias at, so each copy can be
 * addressed by its own name. It also maps augmentations to inventory items. The constructor walks
 * the alias targets in ascending order. For each target found in the database, it picks an unused
 * name hash, copies the record's own fields and their names into the Aliases patch, and registers
 * the alias and name. The database is held through a weak reference, pinned by a strong one unless
 * low-RAM mode is on, and rebuilt through the supplied delegate after collection. Later lookups
 * therefore work on whichever database Database() returns.
 */
using Peldelix.Gdb;

namespace Peldelix.Titles.Fable2;

public sealed class Engine_NewGameInventory
{
    private readonly Dictionary<uint, string> _names = new();
    private readonly Dictionary<Engine_SaveHero.Augmentation, uint> _augmentItems = new();
    /// <summary>
    /// The weak reference alone lets the database be collected; _keptDatabase, when set, keeps it
    /// alive, and _rebuild recreates it otherwise.
    /// </summary>
    private readonly WeakReference<GdbMulti> _weakDatabase;
    private readonly GdbMulti? _keptDatabase;
    private readonly Func<GdbMulti> _rebuild;

    public GdbPatchDatabase Aliases { get; } = new();

    public Engine_NewGameInventory(GdbMulti database, Func<GdbMulti> rebuild)
        : this(database, rebuild, keepDatabase: !Peldelix.Game.AndroidMemoryRelease.LowRamMode) { }

    internal Engine_NewGameInventory(GdbMulti database, Func<GdbMulti> rebuild, bool keepDatabase)
    {
        _weakDatabase = new WeakReference<GdbMulti>(database);
        _keptDatabase = keepDatabase ? database : null;
        _rebuild = rebuild;
        // Every alias hash already used by any view; the loop below adds each new hash too, so no
        // two copies share one.
        var references = database.Views.SelectMany(v => v.AliasPairs()).Select(p => p.Alias).ToHashSet();
        // Targets are distinct and sorted, so the same database always yields the same names and
        // hashes.
        foreach (var template in database.Views.SelectMany(v => v.AliasPairs()).Select(p => p.Target).Distinct().Order())
        {
            if (!database.TryLookup(template, out var source))
                continue;
            var name = "PeldelixCarry_" + template.ToString("X8");
            var hash = Core.Engine_GameHash.Fnv1(name);
            // If the hash is taken, the name grows one underscore at a time:
            // "PeldelixCarry_00ABCDEF", then "PeldelixCarry_00ABCDEF_". Add also reserves the new hash
            // for later templates.
            while (database.TryLookup(hash, out _) || !references.Add(hash))
            {
                name += "_";
                hash = Core.Engine_GameHash.Fnv1(name);
            }
            _names[template] = name;

            // The copy keeps the source's schema flags and only the fields the record itself
            // declares, not inherited ones.
            var patch = new GdbPatchEntry(template, source.View.RecordSchemaFlags(source.Record));
            foreach (var (nameHash, type, value) in source.View.DeclaredFields(source.Record))
            {
                patch.Properties.Add(new GdbPatchProperty(nameHash, type, value));
                CopyName(source.View, nameHash);
                // String and Enum values are name hashes, so their names are carried into the
                // patch as well.
                if (type is GdbFieldType.String or GdbFieldType.Enum)
                    CopyName(source.View, value);
            }
            Aliases.Entries.Add(patch);
            Aliases.Aliases.Add((hash, template));
            Aliases.Names.Add(hash, name);

            // An augmentation is mapped only for inventory items with exactly one initial
            // augmentation; TryAdd keeps the first template in sorted order when several share
            // one.
            if (Reference(source, "InventoryItemComponent") != 0)
            {
                var augments = InitialAugments(template);
                if (augments.Count == 1)
                    _augmentItems.TryAdd(augments[0], template);
            }
        }
    }

    private void CopyName(GdbView view, uint hash)
    {
        if (view.Names.TryGetValue(hash, out var name))
            Aliases.Names.TryAdd(hash, name);
    }

    /// <summary>
    /// Returns the live database, or rebuilds it and re-targets the weak reference if it was
    /// collected.
    /// </summary>
    private GdbMulti Database()
    {
        if (!_weakDatabase.TryGetTarget(out var database))
        {
            database = _rebuild();
            _weakDatabase.SetTarget(database);
        }
        return database;
    }

    public string? RecordName(uint record) => _names.GetValueOrDefault(record);
    public string? AugmentationName(Engine_SaveHero.Augmentation augmentation) =>
        _augmentItems.TryGetValue(augmentation, out var template) ? RecordName(template) : null;

    /// <summary>
    /// Follows record, then AugmentableComponent, then InitialAugmentations; if any link is missing
    /// the list comes back empty.
    /// </summary>
    public IReadOnlyList<Engine_SaveHero.Augmentation> InitialAugments(uint record)
    {
        var result = new List<Engine_SaveHero.Augmentation>();
        var database = Database();
        if (!database.TryLookup(record, out var source)
            || !database.TryLookup(Reference(source, "AugmentableComponent"), out var component)
            || !database.TryLookup(Reference(component, "InitialAugmentations"), out var list))
            return result;

        foreach (var (_, type, value) in database.InheritedFields(list))
        {
            // Each list field that is a reference and resolves is read as an augmentation; a zero
            // PrimaryType skips it, while SecondaryType may be zero.
            if (type is not (GdbFieldType.Reference or GdbFieldType.ResourceReference)
                || !database.TryLookup(value, out var augmentation))
                continue;
            var primary = Reference(augmentation, "PrimaryType");
            if (primary != 0)
                result.Add(new Engine_SaveHero.Augmentation(primary, Reference(augmentation, "SecondaryType")));
        }
        return result;
    }

    /// <summary>
    /// Looks the field up through inheritance by its Fnv1 hash. It returns the value only for
    /// Reference or ResourceReference fields not equal to 2166136261, and 0 otherwise, so callers
    /// treat 0 as no reference.
    /// </summary>
    private uint Reference(GdbCursor cursor, string field) =>
        Database().TryFindInherited(cursor, Core.Engine_GameHash.Fnv1(field), -1, out _, out var value, out var type)
        && type is GdbFieldType.Reference or GdbFieldType.ResourceReference
        && value != 2166136261u ? value : 0;
}
