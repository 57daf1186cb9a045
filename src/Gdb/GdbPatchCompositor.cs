/*
 * Gathers the .gdb.tu and .gdb.csv overlays shipped by enabled mods, from package files or loose
 * asset folders, and groups them by the game sub-path they patch. Within each group, overlays are
 * merged property by property: a later source overwrites an earlier one, and each collision
 * between different mods is recorded with its winner and losers. Apply drives the full path for
 * each sub-path. It reads the base database, builds a stamp, merges, then reuses a cached
 * composite whose stamp still matches or serializes and caches a fresh one. It then registers the
 * bytes as a virtual file in the mounted file system, classifies what changed, and finally borrows
 * .gmd sidecars for mod models that lack one. The shared state is the two log sinks, the engine's
 * static game databases and the cache directory under the mods root. DetectRecordConflicts and
 * AddedRecordsByMod reuse discovery and loading but write nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Peldelix.Core;
using Peldelix.Mods;
using Peldelix.Bnk;
using Peldelix.Level;
using Environment = System.Environment;

namespace Peldelix.Gdb;

/// <summary>
/// Composites every .gdb.tu overlay claimed by every enabled mod into a single
/// merged database per game sub-path and publishes that composite at the game's
/// own path.
/// </summary>
public static class GdbPatchCompositor
{
    /// <summary>
    /// Sub-path of the composited databases under the mods root. This is the one
    /// place the module knows where the composite lives; patch and purge derive
    /// it from the same root they were handed rather than carrying a second copy.
    /// </summary>
    public const string CompositeCacheDirName = ".cache/gdb_composite";

    // Name hash of the reserved property every record carries.
    private const uint ReservedNameHash = 1600329685u;

    // FNV-1a hash of the empty string.
    private const uint EmptyNameHash = 2166136261u;

    /// <summary>Forwarded diagnostic sink. Null routes to <see cref="Godot.GD.Print(string)"/>.</summary>
    public static Action<string> LogHandler;

    /// <summary>Forwarded warning sink. Null routes to <see cref="Godot.GD.PushWarning(string)"/>.</summary>
    public static Action<string> WarnHandler;

    // Diagnostic wrappers: route through the configured sink, or fall back
    // to the Godot engine API when no explicit sink has been assigned.
    // Under the test host the engine's logging is not reached at all.
    private static void LogPrint(string message)
    {
        // An assigned sink takes every message. With no sink, test runs are detected and stay
        // silent so the engine is never called from them.
        if (LogHandler != null) { LogHandler(message); return; }
        // The test host is recognised either by the app domain's friendly name or by the process
        // command line, case-insensitively.
        if (AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase)
            || Environment.CommandLine.Contains("testhost", StringComparison.OrdinalIgnoreCase))
            return;
        // Any exception from the engine call is discarded, so logging can never throw out of the
        // compositor.
        try { Godot.GD.Print(message); } catch { }
    }

    /// <summary>
    /// Same routing as LogPrint, but the engine fallback raises a warning instead of printing.
    /// </summary>
    private static void LogWarning(string message)
    {
        if (WarnHandler != null) { WarnHandler(message); return; }
        if (AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase)
            || Environment.CommandLine.Contains("testhost", StringComparison.OrdinalIgnoreCase))
            return;
        try { Godot.GD.PushWarning(message); } catch { }
    }

    /// <summary>
    /// Maps each mod name, case-insensitively, to the ids of the records its overlays bring in that
    /// the base does not hold as a valid record. Overlays that fail to load with one of the four
    /// caught exception kinds are skipped without any report.
    /// </summary>
    public static Dictionary<string, IReadOnlyCollection<uint>> AddedRecordsByMod(
        BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays)
    {
        // Case-insensitive keys, so overlays from "ModA" and "moda" share one set of ids.
        var result = new Dictionary<string, IReadOnlyCollection<uint>>(
            StringComparer.OrdinalIgnoreCase);

        // The package path is used when set, otherwise the asset root, so that DiscoverTuFiles can
        // tell package mods from loose folders.
        var installs = new List<ModInstall>(overlays.Count);
        foreach (var o in overlays)
            installs.Add(new() { Name = o.Name, PackagePath = !string.IsNullOrEmpty(o.PackagePath) ? o.PackagePath : o.AssetRoot });

        var tuFiles = DiscoverTuFiles(installs);

        foreach (var (subPath, files) in tuFiles)
        {
            // The base is built once per sub-path and shared by every file in that group.
            var baseMulti = BaseFor(subPath, mounted);

            foreach (var source in files)
            {
                GdbPatchDatabase patch;
                try
                {
                    // The refused list is a throwaway here, so read failures and csv row errors
                    // are dropped rather than reported.
                    patch = LoadTuPatch(source, subPath, baseMulti, new List<string>());
                }
                catch (Exception ex) when (
                    ex is IOException
                    || ex is InvalidDataException
                    || ex is ArgumentException
                    || ex is InvalidOperationException
                )
                {
                    continue;
                }

                // Each value stored here is a HashSet, and the type test keeps the cast below
                // valid even so. A mod that patches several sub-paths accumulates all its ids in
                // one set, where duplicates collapse.
                if (
                    !result.TryGetValue(
                        source.ModName,
                        out IReadOnlyCollection<uint> ids
                    )
                    || ids is not HashSet<uint>
                )
                {
                    ids = new HashSet<uint>();
                    result[source.ModName] = ids;
                }

                var set = (HashSet<uint>)ids;
                foreach (var entry in patch.Entries)
                {
                    // A record counts as added when there is no base at all, when the base has no
                    // such id, or when the lookup yields an invalid cursor.
                    if (
                        baseMulti == null
                        || !baseMulti.TryLookup(entry.Id, out var cur)
                        || !cur.Valid
                    )
                        set.Add(entry.Id);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Removes the composited-database cache under <paramref name="modsRoot"/>.
    /// With no enabled .gdb.tu overlays there is nothing to patch, or an earlier
    /// run left a composite that a mod has since been disabled: in either case
    /// every cached composite is by definition stale, and since compositing is
    /// the cache's only producer it is safe to delete outright.
    /// </summary>
    public static void PurgeCache(string modsRoot)
    {
        // A null or empty root is a no-op, so Apply can call this without checking.
        if (string.IsNullOrEmpty(modsRoot))
            return;

        // The constant uses forward slashes, and they are converted to the platform separator
        // before the path is combined.
        var cacheRoot = Path.Combine(
            modsRoot,
            CompositeCacheDirName.Replace('/', Path.DirectorySeparatorChar)
        );
        if (!Directory.Exists(cacheRoot))
            return;

        try
        {
            // The whole tree goes, stamps included. A failure is only warned about, and the method
            // never throws.
            Directory.Delete(cacheRoot, recursive: true);
            LogPrint($"[mods] purged composite cache at {cacheRoot}");
        }
        catch (Exception ex)
        {
            LogWarning($"[mods] failed to purge composite cache at {cacheRoot}: {ex.Message}");
        }
    }

    /// <summary>
    /// Lists every property that a later enabled mod's overlay sets over an
    /// earlier one's, without compositing or publishing anything.
    /// </summary>
    public static List<GdbRecordConflict> DetectRecordConflicts(
        string modsRoot,
        ModLoadOrder order,
        IReadOnlyList<ModInstall> installs
    )
    {
        var conflicts = new List<GdbRecordConflict>();
        // Fewer than two enabled mods cannot collide, so the method returns an empty list at once.
        if (string.IsNullOrEmpty(modsRoot) || order.Enabled.Count < 2)
            return conflicts;

        var mountOrder = new List<ModInstall>();
        // The enabled list is walked from last to first, so its first name is mounted last and
        // wins. With Enabled = [A, B], the mount order is [B, A], and A's value survives each
        // collision.
        for (int i = order.Enabled.Count - 1; i >= 0; i--)
        {
            var name = order.Enabled[i];
            // Enabled names with no matching install are left out without notice.
            var install = installs.FirstOrDefault(m =>
                string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
            );

            if (install is not null)
                mountOrder.Add(install);
        }

        foreach (var (subPath, sources) in DiscoverTuFiles(mountOrder))
        {
            // A sub-path patched by only one source cannot produce a conflict, so it is not
            // merged.
            if (sources.Count < 2)
                continue;

            // No mounted file system is passed, so the shipped file is read through the engine's
            // own base reader.
            var baseMulti = BaseFor(subPath, mounted: null);
            // Only the conflicts are kept. The merged database and the refused messages are
            // discarded.
            var (__, fileConflicts) = MergeSources(subPath, sources, baseMulti, new List<string>());

            conflicts.AddRange(fileConflicts);
        }
        return conflicts;
    }

    /// <summary>
    /// The sub-path a .gdb.tu has to be filed under, or empty when the path is not
    /// one. A .gdb.csv is accepted alongside .tu and is filed under the .gdb.tu
    /// path of the database it patches.
    /// </summary>
    public static string PatchSubPathOf(string normalizedPath)
    {
        // A .gdb.tu path is already its own sub-path.
        if (normalizedPath.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase))
            return normalizedPath;

        // The last three characters are swapped: "x/items.gdb.csv" becomes "x/items.gdb.tu", so a
        // csv and a binary overlay for the same database land in the same group.
        if (normalizedPath.EndsWith(".gdb.csv", StringComparison.OrdinalIgnoreCase))
            return normalizedPath[..^"csv".Length] + "tu";

        // An empty string means the path is not an overlay, and callers test its length.
        return string.Empty;
    }

    /// <summary>
    /// Builds the case-insensitive map from sub-path to overlay sources. Each list follows the
    /// mount order of the installs, except that a binary overlay is moved back ahead of the run of
    /// csv sources that its own mod added just before it.
    /// </summary>
    private static Dictionary<string, List<GdbPatchSource>> DiscoverTuFiles(
        IReadOnlyList<ModInstall> enabledModsInMountOrder
    )
    {
        var tuFilesBySubPath = new Dictionary<string, List<GdbPatchSource>>(
            StringComparer.OrdinalIgnoreCase
        );

        void Add(string subPath, GdbPatchSource source)
        {
            if (!tuFilesBySubPath.TryGetValue(subPath, out var list))
            {
                list = new List<GdbPatchSource>();
                tuFilesBySubPath[subPath] = list;
            }

            // Csv sources are always appended. Only a binary source may walk backwards.
            var at = list.Count;
            if (!source.IsCsv)
            {
                // A mod's binary patch goes ahead of that same mod's csv rows,
                // so the rows are applied on top of it.
                while (at > 0 && list[at - 1].IsCsv)
                {
                    // The walk stops at the first csv from another mod. For the list [A.csv,
                    // B.csv], a new B.tu goes in at index 1 and never passes A's rows. For [A.tu,
                    // B.csv, B.csv], it goes in at index 1 ahead of both B rows.
                    if (
                        !string.Equals(
                            list[at - 1].ModName,
                            source.ModName,
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                        break;
                    at--;
                }
            }
            list.Insert(at, source);
        }

        foreach (var mod in enabledModsInMountOrder)
        {
            // A mod is read as a package only when the file exists and the engine accepts its path
            // as a package path.
            if (File.Exists(mod.PackagePath) && Engine_Title.IsModPackagePath(mod.PackagePath))
            {
                // If the package cannot be opened, the mod adds nothing. The continue below also
                // skips the loose-folder branch for it.
                if (F2ModPackage.TryOpen(mod.PackagePath, out var package, out _) && package is not null)
                {
                    using (package)
                    {
                        foreach (var entry in package.Entries)
                        {
                            var normalized = ModLoadOrder.Normalize(entry.Path);
                            var subPath = PatchSubPathOf(normalized);
                            if (subPath.Length == 0)
                                continue;
                            // The unnormalized entry path is kept as the entry path, because
                            // LoadTuPatch later looks the entry up under that exact name.
                            Add(subPath, new GdbPatchSource(mod.Name, mod.PackagePath, entry.Path));
                        }
                    }
                }
                continue;
            }

            // Loose-folder mods are scanned under their asset root.
            var modAssetRoot = ModWorkspace.GetModAssetRoot(mod);

            if (!Directory.Exists(modAssetRoot))
                continue;

            foreach (var asset in ModManifest.EnumerateAssets(modAssetRoot))
            {
                // Paths relative to the asset root are normalized, so loose files group under the
                // same sub-paths as package entries.
                var sub = ModLoadOrder.Normalize(Path.GetRelativePath(modAssetRoot, asset));
                var subPath = PatchSubPathOf(sub);

                if (subPath.Length == 0)
                    continue;

                // For loose files, the disk path and the entry path are the same full path.
                Add(subPath, new GdbPatchSource(mod.Name, asset, asset));
            }
        }
        return tuFilesBySubPath;
    }

    /// <summary>
    /// The database a sub-path's overlays are read against: the game's database,
    /// with the shipped file at that path layered on when it is not already part of it.
    /// </summary>
    private static GdbMulti BaseFor(string subPath, BnkFileSystem mounted)
    {
        // The kept base database is preferred. The live one is used only when no base is kept, and
        // either may be null.
        var baseMulti = Engine_GameGdb.BaseDatabase ?? Engine_GameGdb.Database;

        // Only a .gdb.tu sub-path has a shipped counterpart. Any other sub-path gets the plain
        // base.
        if (!subPath.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase))
            return baseMulti;

        // The ".tu" suffix is dropped to reach the shipped file, so "a/b.gdb.tu" reads "a/b.gdb".
        var shipped = subPath[..^".tu".Length];

        if (baseMulti != null)
        {
            // A shipped file listed among the supplemental databases is taken to be loaded into
            // the base already, so it is not layered a second time.
            foreach (var supplemental in Peldelix.Level.Engine_LevelProps.SupplementalGdbPaths)
            {
                if (
                    string.Equals(
                        ModLoadOrder.Normalize(supplemental),
                        shipped,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                    return baseMulti;
            }
        }

        // With a mounted file system, the sub-path is tried as-is and then under a "data/" prefix.
        var raw = mounted != null
            ? mounted.ReadBaseBytes(shipped) ?? mounted.ReadBaseBytes($"data/{shipped}")
            : Engine_GameGdb.ReadBaseBytes(shipped);

        // A missing or empty shipped file leaves the base unchanged, which may still be null.
        if (raw is null || raw.Length <= 0)
            return baseMulti;

        // With no base, the shipped file alone forms the database. Otherwise it is layered on top
        // of the base.
        return baseMulti == null
            ? GdbMulti.Build(new[] { raw })
            : GdbMulti.BuildWithOverlays(baseMulti, new[] { raw });
    }

    /// <summary>
    /// Reads one source into a patch database. For a missing package entry, a loose file that
    /// cannot be read, or a csv with no base to read against, it returns an empty database instead
    /// of throwing. Loose read failures and csv problems are appended to the refused list, but
    /// package open or lookup failures are not. Exceptions from parsing the binary are not caught
    /// here.
    /// </summary>
    private static GdbPatchDatabase LoadTuPatch(
        GdbPatchSource source,
        string subPath,
        GdbMulti baseMulti,
        List<string> refused
    )
    {
        byte[] data = null;
        if (Engine_Title.IsModPackagePath(source.DiskPath))
        {
            if (F2ModPackage.TryOpen(source.DiskPath, out var package, out _) && package is not null)
            {
                using (package)
                {
                    // Package entries are looked up by the path the mod ships them
                    // under, falling back to the sub-path.
                    var lookup = source.EntryPath.Length > 0 ? source.EntryPath : subPath;
                    // If the entry is not found, the data stays null and the source yields an
                    // empty database.
                    if (package.TryGetEntry(lookup, out var entry) && entry is not null)
                        data = package.ReadEntryBytes(entry);
                }
            }
        }
        else
        {
            try
            {
                data = File.ReadAllBytes(source.DiskPath);
            }
            catch (Exception ex)
            {
                // For loose files the entry path is the disk path, so the message names the file.
                refused.Add($"{source.ModName}: {source.EntryPath}: {ex.Message}");
                return new GdbPatchDatabase();
            }
        }
        if (data == null)
            return new GdbPatchDatabase();

        // Binary overlays are parsed without reference to the base.
        if (!source.IsCsv)
            return GdbPatchBuilder.LoadOrCreatePatchDatabase(data);

        // The rows of a csv overlay are read against the database they patch;
        // without that database they cannot be read at all.
        if (baseMulti == null)
        {
            refused.Add(
                $"{source.ModName}: {source.EntryPath}: no database to read the rows against; the file is skipped"
            );
            return new GdbPatchDatabase();
        }

        // The file is decoded as UTF-8, and the mod name is handed to the parser along with the
        // base.
        var patch = GdbCsvOverlay.Parse(Encoding.UTF8.GetString(data), baseMulti, source.ModName);
        // Each row error becomes its own refused line, and the rows that did parse are still
        // returned.
        foreach (var error in patch.Errors)
            refused.Add($"{source.ModName}: {source.EntryPath}: {error}");

        return patch.Database;
    }

    /// <summary>
    /// Fills <paramref name="result"/>'s settlement from the merged database.
    /// A record is Added or Materialised. In Materialised, a matching base-derived value
    /// is not Applied because it supplies no new value beyond the base.
    /// </summary>
    public static void Classify(
        GdbPatchDatabase merged,
        GdbMulti baseMulti,
        CompositeGdbResult result
    )
    {
        // Names resolve from the merged overlays first, then from the base, then as an eight-digit
        // uppercase hex string: id 255 gives "0x000000FF".
        string EntryName(uint id) =>
            merged.Names.TryGetValue(id, out var n) && n.Length > 0
                ? n
                : (baseMulti?.NameOf(id) ?? string.Empty) is { Length: > 0 } b
                    ? b
                    : $"0x{id:X8}";

        string PropertyName(uint hash) =>
            merged.Names.TryGetValue(hash, out var n) && n.Length > 0
                ? n
                : (baseMulti?.NameOf(hash) ?? string.Empty) is { Length: > 0 } b
                    ? b
                    : $"0x{hash:X8}";

        // Each merged record is either wholly added or examined property by property against the
        // base.
        foreach (var entry in merged.Entries)
        {
            if (
                baseMulti == null
                || !baseMulti.TryLookup(entry.Id, out var baseCur)
                || !baseCur.Valid
            )
            {
                result.AddedEntries.Add(EntryName(entry.Id));
                // An added record counts once for itself plus once for each property other than
                // the reserved one. A record with the reserved property and three others adds 4 to
                // Applied.
                result.Applied +=
                    1
                    + entry.Properties.Count(p => p.NameHash != ReservedNameHash);
                continue;
            }

            foreach (var prop in entry.Properties)
            {
                // The property is set directly on the base record. It counts as applied only when
                // the value differs, and its path is not listed.
                if (
                    baseCur.View.TryFindLocalRaw(
                        baseCur.Record,
                        prop.NameHash,
                        -1,
                        out var baseValue,
                        out _
                    )
                )
                {
                    if (baseValue != prop.Value)
                        result.Applied++;
                    continue;
                }

                var path = $"{EntryName(entry.Id)}.{PropertyName(prop.NameHash)}";
                // The property is not local but is inherited in the base. It is listed as
                // materialised when its value differs or when an overlay gave its hash a name. An
                // inherited, unnamed property with an equal value adds nothing.
                if (
                    baseMulti.TryFindInherited(
                        baseCur,
                        prop.NameHash,
                        -1,
                        out _,
                        out var inherited,
                        out _
                    )
                )
                {
                    if (inherited != prop.Value || merged.Names.ContainsKey(prop.NameHash))
                    {
                        result.Materialised.Add(path);
                        result.Applied++;
                    }
                    continue;
                }

                // The property is found neither locally nor by inheritance, so it is new to the
                // record.
                result.AddedProperties.Add(path);
                result.Applied++;
            }
        }
    }

    /// <summary>
    /// Merges an explicit, ordered list of (mod name, .gdb.tu) inputs against
    /// <paramref name="subPath"/>'s true base. Later inputs win per-property and
    /// every such collision is reported; inputs must be listed in mount order.
    /// </summary>
    public static (GdbPatchDatabase Merged, List<GdbRecordConflict> Conflicts) MergeDatabases(
        string subPath,
        IReadOnlyList<(string ModName, string PatchPath)> modFiles)
    {
        var sources = new List<GdbPatchSource>(modFiles.Count);
        foreach (var (modName, path) in modFiles)
        {
            // A package path cannot name its entry, so the entry is looked up by the sub-path. A
            // loose file uses its own path.
            bool fromPackage = Engine_Title.IsModPackagePath(path);
            sources.Add(new GdbPatchSource(modName, path, fromPackage ? subPath : path));
        }
        // The base is read without a mounted file system, and refused messages are discarded.
        return MergeSources(subPath, sources, BaseFor(subPath, mounted: null), new List<string>());
    }

    /// <summary>
    /// Loads each source in the given order and folds it into one patch database. The first
    /// occurrence of a record is copied whole. Later occurrences overwrite only the properties
    /// their source sets explicitly, and a later mod overwriting another mod's explicit property
    /// records a conflict.
    /// </summary>
    public static (GdbPatchDatabase Merged, List<GdbRecordConflict> Conflicts) MergeSources(
        string subPath,
        IReadOnlyList<GdbPatchSource> modFiles,
        GdbMulti baseMulti,
        List<string> refused)
    {
        var merged = new GdbPatchDatabase();
        // Maps a record id to its copy inside the merged database, so later sources edit that copy
        // in place.
        var recordIndex = new Dictionary<uint, GdbPatchEntry>();

        // Holds the last mod to set each (record, property) pair explicitly. A collision is only
        // possible against an entry here.
        var winners = new Dictionary<(uint RecordHash, uint PropertyHash), string>();
        var conflicts = new Dictionary<(uint RecordHash, uint PropertyHash), GdbRecordConflict>();

        foreach (var source in modFiles)
        {
            var modName = source.ModName;
            var patch = LoadTuPatch(
                source,
                subPath,
                baseMulti,
                refused
            );

            foreach (var e in patch.Entries)
            {
                // A property is explicit when the patch names its hash. Otherwise it is explicit
                // only when its record is found in the base and the base has no inherited value
                // for it or holds a different one. Without a base, unnamed properties are not
                // explicit.
                var explicitHashes = new HashSet<uint>();
                foreach (var prop in e.Properties)
                {
                    if (patch.Names.ContainsKey(prop.NameHash))
                    {
                        explicitHashes.Add(prop.NameHash);
                        continue;
                    }

                    if (baseMulti != null && baseMulti.TryLookup(e.Id, out var baseCursor))
                    {
                        if (
                            !baseMulti.TryFindInherited(
                                baseCursor,
                                prop.NameHash,
                                -1,
                                out var owner,
                                out var baseValue,
                                out _
                            )
                        )
                        {
                            explicitHashes.Add(prop.NameHash);
                        }
                        else if (baseValue != prop.Value)
                        {
                            explicitHashes.Add(prop.NameHash);
                        }
                    }
                }

                // A record none of whose properties could be told apart from
                // the base claims all of them.
                if (explicitHashes.Count == 0 && e.Properties.Count > 0)
                {
                    // The reserved property is never claimed. A record with the reserved property
                    // and two others, all equal to the base, claims just the two.
                    foreach (var prop in e.Properties)
                        if (prop.NameHash != ReservedNameHash)
                            explicitHashes.Add(prop.NameHash);
                }

                // The first source to touch a record supplies every property, but winners are set
                // only for its explicit ones. A later source can then overwrite a non-explicit
                // value without any conflict.
                if (!recordIndex.TryGetValue(e.Id, out var target))
                {
                    // Fresh objects are built so that later writes to the merged copy never touch
                    // the loaded patch.
                    var copy = new GdbPatchEntry(e.Id, e.SchemaFlags);
                    foreach (var prop in e.Properties)
                    {
                        copy.Properties.Add(new GdbPatchProperty(prop.NameHash, prop.Type, prop.Value));
                        if (explicitHashes.Contains(prop.NameHash))
                            winners[(e.Id, prop.NameHash)] = modName;
                    }
                    merged.Entries.Add(copy);
                    recordIndex[e.Id] = copy;
                    continue;
                }

                foreach (var prop in e.Properties)
                {
                    // A later source's non-explicit properties are ignored and never overwrite
                    // what is already there.
                    if (!explicitHashes.Contains(prop.NameHash))
                        continue;

                    var key = (e.Id, prop.NameHash);
                    // A conflict needs an earlier winner from a different mod. Two overlays from
                    // the same mod, such as its binary and then its csv rows, overwrite silently.
                    if (winners.TryGetValue(key, out var previous)
                        && !string.Equals(previous, modName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The property is replaced in place to keep its position, or appended when
                        // the first copy lacked it.
                        var loserIndex = target.Properties.FindIndex(p => p.NameHash == prop.NameHash);
                        if (loserIndex >= 0)
                            target.Properties[loserIndex] = new GdbPatchProperty(prop.NameHash, prop.Type, prop.Value);
                        else
                            target.Properties.Add(new GdbPatchProperty(prop.NameHash, prop.Type, prop.Value));
                        winners[key] = modName;

                        string recordName;
                        // Record names come from this source's names first, then from names merged
                        // from earlier sources, then from the engine databases and item indexes.
                        if (patch.Names.TryGetValue(e.Id, out var rn) && !string.IsNullOrEmpty(rn))
                            recordName = rn;
                        else if (
                            merged.Names.TryGetValue(e.Id, out var mrn) && !string.IsNullOrEmpty(mrn)
                        )
                            recordName = mrn;
                        else
                            recordName = ResolveAuthoredRecordName(e.Id);

                        string propertyName;
                        if (
                            patch.Names.TryGetValue(prop.NameHash, out var pn)
                            && !string.IsNullOrEmpty(pn)
                        )
                            propertyName = pn;
                        else if (
                            merged.Names.TryGetValue(prop.NameHash, out var mpn)
                            && !string.IsNullOrEmpty(mpn)
                        )
                            propertyName = mpn;
                        else
                            propertyName = ResolveAuthoredPropertyName(prop.NameHash);

                        // Each pair has at most one conflict. When A, B and C all set the same
                        // property, B's turn gives winner B with losers [A], and C's turn gives
                        // winner C with losers [A, B], with no loser listed twice.
                        if (!conflicts.TryGetValue(key, out var conflict))
                        {
                            conflict = new GdbRecordConflict
                            {
                                RecordHash = e.Id,
                                RecordName = recordName,
                                PropertyHash = prop.NameHash,
                                PropertyName = propertyName,
                                DatabaseSubPath = subPath,
                                WinnerMod = modName,
                            };
                            conflict.LoserMods.Add(previous);
                            conflicts[key] = conflict;
                        }
                        else
                        {
                            conflict.WinnerMod = modName;
                            if (!conflict.LoserMods.Contains(previous))
                                conflict.LoserMods.Add(previous);
                        }
                    }
                    else
                    {
                        var idx = target.Properties.FindIndex(p => p.NameHash == prop.NameHash);
                        if (idx >= 0)
                            target.Properties[idx] = new GdbPatchProperty(prop.NameHash, prop.Type, prop.Value);
                        else
                            target.Properties.Add(new GdbPatchProperty(prop.NameHash, prop.Type, prop.Value));
                        winners[key] = modName;
                    }
                }
            }

            // Names are merged only after the entries, so the name lookups above see earlier
            // sources only. Empty names are ignored, and a later non-empty name replaces an
            // earlier one.
            foreach (var (hash, name) in patch.Names)
                if (!string.IsNullOrEmpty(name))
                    merged.Names[hash] = name;
        }

        return (merged, conflicts.Values.ToList());
    }

    /// <summary>
    /// Resolves a record / property hash to a human-readable name, preferring
    /// the live engine database and falling back to the base (shipped) one.
    /// </summary>
    private static string ResolveAuthoredPropertyName(uint hash)
    {
        // Any exception from either database lookup is swallowed, and the hex fallback is used
        // instead.
        try
        {
            var name = Engine_GameGdb.Database?.NameOf(hash) ?? string.Empty;
            if (!string.IsNullOrEmpty(name))
                return name;

            name = Engine_GameGdb.BaseDatabase?.NameOf(hash) ?? string.Empty;
            if (!string.IsNullOrEmpty(name))
                return name;
        }
        catch {}
        return $"0x{hash:X8}";
    }

    /// <summary>
    /// Tries the same two databases as ResolveAuthoredPropertyName, then the weapon and item
    /// indexes. Any exception leads to the hex form.
    /// </summary>
    private static string ResolveAuthoredRecordName(uint hash)
    {
        try
        {
            var name = Engine_GameGdb.Database?.NameOf(hash) ?? string.Empty;
            if (!string.IsNullOrEmpty(name))
                return name;

            name = Engine_GameGdb.BaseDatabase?.NameOf(hash) ?? string.Empty;
            if (!string.IsNullOrEmpty(name))
                return name;

            if (Peldelix.Equipment.Engine_WeaponIndex.TryGetByHash(hash, out var weapon))
            {
                var label = weapon.Name;
                // When the hash is the weapon's component rather than the weapon itself, the label
                // says so: a weapon "Axe" matched through its component becomes "Axe
                // (WeaponComponent)".
                if (weapon.Detail.WeaponComponent == hash)
                    label += " (WeaponComponent)";
                return label;
            }

            if (Peldelix.Equipment.Engine_ItemIndex.TryGetByHash(hash, out var item))
            {
                var label = item.Name;
                // The inventory component hash gets the same kind of suffix.
                if (item.Detail.InventoryComponentHash == hash)
                    label += " (InventoryItemComponent)";
                return label;
            }
        }
        catch {}
        return $"0x{hash:X8}";
    }

    /// <summary>
    /// Builds the string that decides whether a cached composite is still current. It has a version
    /// tag, the base's view and record counts, and, for each source in order, the mod, the entry,
    /// and the file's size and last write ticks. A base with 2 views and 500 records plus one
    /// 100-byte source "A" for "p/q.gdb.tu" gives
    /// "decl-v2;base:2/500;A:p/q.gdb.tu:100:&lt;ticks&gt;;".
    /// </summary>
    private static string ComputeCompositeStamp(
        IReadOnlyList<GdbPatchSource> modFiles,
        GdbMulti baseMulti)
    {
        var sb = new StringBuilder();

        sb.Append("decl-v2;base:")
          .Append(baseMulti?.Views.Count ?? 0).Append('/')
          .Append(baseMulti?.RecordCount ?? 0).Append(';');

        foreach (var (modName, diskPath, entry) in modFiles)
        {
            sb.Append(modName).Append(':').Append(entry).Append(':');
            try
            {
                // For package sources the disk path is the package, so its size and time stand for
                // every entry inside it.
                var info = new FileInfo(diskPath);
                sb.Append(info.Length).Append(':').Append(info.LastWriteTimeUtc.Ticks).Append(';');
            }
            catch
            {
                // A source whose size or time cannot be read still changes the stamp, through the
                // "missing;" marker.
                sb.Append("missing;");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Composites every overlay group and returns one result per sub-path. Empty discovery purges
    /// the cache. Composites no longer claimed are pruned, and each group is then merged, cached or
    /// reused, mounted and classified, after which sidecars are borrowed for mod models.
    /// </summary>
    public static List<CompositeGdbResult> Apply(
        BnkFileSystem mounted,
        IReadOnlyList<ModOverlay> overlays,
        string modsRoot
    )
    {
        var results = new List<CompositeGdbResult>();

        // No overlays means any cached composite is stale.
        if (overlays.Count == 0)
        {
            PurgeCache(modsRoot);
            return results;
        }

        // This is the same overlay-to-install mapping that AddedRecordsByMod uses.
        var installs = new List<ModInstall>(overlays.Count);

        foreach (var o in overlays)
            installs.Add(
                new ModInstall
                {
                    Name = o.Name,
                    PackagePath = !string.IsNullOrEmpty(o.PackagePath) ? o.PackagePath : o.AssetRoot,
                }
            );

        var tuFilesBySubPath = DiscoverTuFiles(installs);

        // Enabled mods that ship no overlay also leave the cache stale.
        if (tuFilesBySubPath.Count == 0)
        {
            PurgeCache(modsRoot);
            return results;
        }

        var cacheRoot = Path.Combine(
            modsRoot,
            CompositeCacheDirName.Replace('/', Path.DirectorySeparatorChar)
        );

        // Prune composites that no mod claims anymore, keeping cache lean.
        if (Directory.Exists(cacheRoot))
        {
            // Cached composites whose relative path is no longer a discovered sub-path are deleted
            // along with their stamps. The comparison uses the map's case-insensitive keys, and
            // any delete failure is ignored.
            foreach (
                var cached in Directory.GetFiles(
                    cacheRoot,
                    "*.gdb.tu",
                    SearchOption.AllDirectories
                )
            )
            {
                var rel = ModLoadOrder.Normalize(Path.GetRelativePath(cacheRoot, cached));
                if (tuFilesBySubPath.ContainsKey(rel))
                    continue;

                try
                {
                    File.Delete(cached);

                    var stamp = cached + ".stamp";

                    if (File.Exists(stamp))
                        File.Delete(stamp);
                }
                catch { }
            }
        }

        foreach (var (subPath, sources) in tuFilesBySubPath)
        {
            var cachePath = Path.Combine(
                cacheRoot,
                subPath.Replace('/', Path.DirectorySeparatorChar)
            );

            var stampPath = cachePath + ".stamp";
            var refused = new List<string>();
            // The last source in the group is reported as the winner. Because of the
            // binary-before-csv ordering, this can be a csv source.
            var winningMod = sources[sources.Count - 1].ModName;

            // The cheap gate against recomposition. It covers the overlays and the
            // database underneath them, because a composite that is current against
            // the overlays alone is still wrong the moment the base it was merged on
            // top of changes.
            var baseMulti = BaseFor(subPath, mounted);
            var stamp = ComputeCompositeStamp(sources, baseMulti);
            // The merge runs even when the cache is valid, because the conflicts, refused messages
            // and classification all need the merged database.
            var (merged, fileConflicts) = MergeSources(subPath, sources, baseMulti, refused);

            // Reuse requires both files and a stamp that matches exactly after trimming.
            bool cacheValid =
                File.Exists(cachePath)
                && File.Exists(stampPath)
                && string.Equals(File.ReadAllText(stampPath).Trim(), stamp, StringComparison.Ordinal);

            byte[] binary;

            // A cached file that cannot be read becomes empty and is recomposed below.
            if (cacheValid)
            {
                try
                {
                    binary = File.ReadAllBytes(cachePath);
                }
                catch
                {
                    binary = Array.Empty<byte>();
                }
            }
            else
            {
                binary = Array.Empty<byte>();
            }

            // Empty bytes trigger a rebuild, whether the stamp missed, the read failed or the
            // cached file was itself empty.
            if (binary.Length == 0)
            {
                // The merged overlays are combined with the base into a complete database before
                // writing.
                var patch = GdbPatchBuilder.SynthesizeCompleteDatabase(merged, baseMulti);

                // Serialization can still fail for a merged database whose
                // properties each passed on their own; the sub-path is then
                // reported as refused and nothing is published for it.
                try
                {
                    binary = GdbWriter.Serialize(patch);
                }
                catch (InvalidOperationException ex)
                {
                    refused.Add(
                        $"{subPath}: the merged patch could not be written — {ex.Message}");

                    // An unwritable sub-path is reported without bytes or classification and is
                    // not mounted.
                    var unwritable = new CompositeGdbResult
                    {
                        SubPath = subPath,
                        CachePath = cachePath,
                        WinningMod = winningMod,
                    };
                    unwritable.ContributingMods.AddRange(
                        sources.Select(s => s.ModName));
                    unwritable.Conflicts.AddRange(fileConflicts);
                    unwritable.Refused.AddRange(refused);

                    results.Add(unwritable);
                    // The last refused line is the serialization message just added.
                    LogWarning($"[gdb_compositor] {refused[refused.Count - 1]}");
                    continue;
                }

                // Cache write failures only warn, and the in-memory bytes are still published.
                try
                {
                    var dir = Path.GetDirectoryName(cachePath);

                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);

                    File.WriteAllBytes(cachePath, binary);
                    // The stamp is written only after the composite bytes, so a failed byte write
                    // never pairs a fresh stamp with stale contents.
                    File.WriteAllText(stampPath, stamp);

                    LogPrint(
                        $"[gdb_compositor] Composited {patch.Entries.Count} record(s) across {sources.Count} mod(s) into {cachePath}"
                    );
                }
                catch (Exception ex)
                {
                    LogWarning(
                        $"[gdb_compositor] Failed to write composite cache {cachePath}: {ex.Message}"
                    );
                }
            }

            // A local copy is captured, so the lambda serves exactly these bytes.
            var capturedBinary = binary;

            // Without a mounted file system nothing is registered. The source path shown is the
            // cache file when present, otherwise the last source's disk path, but the contents
            // always come from memory.
            mounted?.AddVirtualFile(
                subPath,
                File.Exists(cachePath) ? cachePath : sources[sources.Count - 1].DiskPath,
                capturedBinary.Length,
                () => capturedBinary,
                winningMod
            );

            var result = new CompositeGdbResult
            {
                SubPath = subPath,
                CachePath = cachePath,
                Binary = capturedBinary,
                WinningMod = winningMod,
            };
            result.ContributingMods.AddRange(sources.Select(s => s.ModName));
            result.Conflicts.AddRange(fileConflicts);
            result.Refused.AddRange(refused);
            // Classification runs on the merged overlays and the same base used for compositing.
            Classify(merged, baseMulti, result);

            results.Add(result);
        }
        // Sidecars run once all results exist, because they read the published bytes.
        SynthesizeMissingGmdSidecars(mounted, results);

        return results;
    }

    /// <summary>
    /// Gives a mod's .mdl that ships without a .gmd sidecar the sidecar of the
    /// model it replaces. For every composited record property whose value is the
    /// hash of such a model, the base value of that property is resolved to a
    /// model path, and the sidecar found beside that path is published beside the
    /// mod's model. A sidecar already present is never replaced.
    /// </summary>
    private static void SynthesizeMissingGmdSidecars(
        BnkFileSystem mounted, IReadOnlyList<CompositeGdbResult> results)
    {
        // Without a file system or any composite there is nothing to attach.
        if (mounted is null || results.Count == 0)
            return;

        // Collects mod models under "mods/" that lack a sidecar, keyed by path hash. A zero hash
        // is skipped, and a later file with the same hash replaces an earlier one.
        var ownModels = new Dictionary<uint, BnkFile>();
        foreach (var file in mounted.EnumerateAllFiles())
        {
            if (!file.VirtualPath.StartsWith("mods/", StringComparison.OrdinalIgnoreCase)
                || !file.VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase)
                || mounted.TryGetFile(file.VirtualPath + ".gmd", out _))
                continue;

            var hash = Engine_PropModelIndex.PathHash(file.VirtualPath);
            if (hash != 0)
                ownModels[hash] = file;
        }

        if (ownModels.Count == 0)
            return;

        // The shipped database, or the live one when no base is kept.
        var db = Engine_GameGdb.BaseDatabase ?? Engine_GameGdb.Database;
        if (db is null)
            return;

        foreach (var result in results)
        {
            // Results that could not be written carry no bytes and are skipped.
            if (result.Binary is not { Length: > 0 })
                continue;

            // The published bytes are parsed again, so the properties examined are exactly the
            // ones that were mounted.
            foreach (var entry in GdbPatchBuilder.LoadOrCreatePatchDatabase(result.Binary).Entries)
            {
                foreach (var property in entry.Properties)
                {
                    // A property whose value equals one of these model hashes points at a mod
                    // model.
                    if (!ownModels.TryGetValue(property.Value, out var model))
                        continue;

                    if (!db.TryLookup(entry.Id, out var cursor)
                        || !cursor.Valid
                        // The base value has to name something: zero and the
                        // empty-name hash do not.
                        || !db.TryFindInherited(cursor, property.NameHash, -1,
                            out _, out var bytes, out _)
                            || bytes == 0 || bytes == EmptyNameHash)
                        continue;

                    // Fall back to the database's own name for the value when
                    // the model index cannot resolve it.
                    var resolved = Engine_PropModelIndex.Resolve(bytes, Array.Empty<string>());
                    if (string.IsNullOrWhiteSpace(resolved))
                    {
                        var heuristic = db.NameOf(bytes);
                        // The database name is accepted only if it ends in ".mdl".
                        if (!string.IsNullOrWhiteSpace(heuristic)
                            && heuristic.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
                        {
                            resolved = heuristic;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(resolved))
                        continue;

                    // The sidecar sits beside the resolved model path.
                    var refPath = resolved.Replace('\\', '/').TrimStart('/') + ".gmd";

                    // Nothing is published when the replaced model has no mounted sidecar.
                    if (!mounted.TryGetFile(refPath, out var referenced))
                        continue;

                    // Filed under the mod that owns the model, else under the mod
                    // that won the composite.
                    var capturedGmd = referenced;
                    // The borrowed sidecar keeps its archive and size, and its bytes are read only
                    // when requested.
                    mounted.AddVirtualFile(
                        model.VirtualPath + ".gmd",
                        capturedGmd.SourceArchivePath,
                        (int)capturedGmd.Size,
                        () => capturedGmd.ReadAllBytes(),
                        !string.IsNullOrEmpty(model.SourceMod)
                            ? model.SourceMod
                            : result.WinningMod
                    );
                    // Each model receives at most one sidecar, from the first matching property,
                    // and the removal keeps later properties from publishing it again.
                    ownModels.Remove(property.Value);
                }
            }
        }
    }
}
