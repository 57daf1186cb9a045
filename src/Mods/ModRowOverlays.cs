/*
 * Merges the row overlays that enabled mods ship as .babel.csv files into the mounted tables, and
 * reports row keys that more than one mod sets. Apply reads each overlay from a package file or an
 * asset folder, turns every entry path into a table name, parses its rows and tags each row with
 * the mod's name. All parsed tables go to ModText, while AddModTables regroups rows, contributors
 * and parse errors under the table for the running culture. Merge then reads each mounted table,
 * runs the overlay and adds the patched bytes back as a virtual file. DetectRowConflicts repeats
 * the reading without collecting errors, and Describe turns one RowMerge into a summary line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Text;

namespace Peldelix.Mods;

/// <summary>
/// Applies the <c>.babel.csv</c> row overlays that mods ship to the tables of the mounted
/// <see cref="BnkFileSystem"/>.
///
/// <para>Each enabled mod is read from its package or its asset folder. Every <c>.babel.csv</c> in it is
/// parsed into rows. The rows are handed to <see cref="ModText"/>, then merged into the mounted table
/// through <see cref="BabelOverlay.Apply"/>. A table that took any row is added back to the file system as
/// a virtual file.</para>
/// </summary>
public static class ModRowOverlays
{
    /// <summary>Applies .babel CSV overlays over mounted culture tables.</summary>
    public static List<RowMerge> Apply(BnkFileSystem mounted, IReadOnlyList<ModOverlay> overlays)
    {
        // Rows by culture-mapped table name, compared case-insensitively like every map here; rows
        // from later overlays are appended after rows from earlier ones.
        Dictionary<string, List<BabelOverlayRow>> babelByTable = new(StringComparer.OrdinalIgnoreCase);
        // Keyed by mod name for read and open failures, and by table name for parse errors
        // recorded in AddModTables.
        Dictionary<string, List<string>> errors = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, List<string>> contributors = new(StringComparer.OrdinalIgnoreCase);
        // Holds every parsed table under its own name, before any culture mapping, including
        // tables with no rows; only ModText sees this.
        List<(string Canonical, IEnumerable<BabelOverlayRow> Rows)> mountTables = [];

        foreach (ModOverlay overlay in overlays)
        {
            // A non-empty PackagePath wins, but if it is not an existing mod package file the code
            // falls back to the AssetRoot folder; a mod with neither is skipped without an error.
            string source = !string.IsNullOrEmpty(overlay.PackagePath) ? overlay.PackagePath : overlay.AssetRoot;
            if (File.Exists(source) && Engine_Title.IsModPackagePath(source))
            {
                // If the package will not open, its error is recorded under the mod's name and
                // nothing from that mod is merged.
                if (F2ModPackage.TryOpen(source, out F2ModPackage? package, out string? pkgError) && package is not null)
                {
                    // All rows are parsed into memory here so the package can be disposed in the
                    // finally block before the rows are used.
                    List<(string Canonical, List<BabelOverlayRow> Rows, List<string> Errors)> modTables = [];
                    try
                    {
                        foreach (F2ModEntry entry in package.Entries)
                        {
                            if (!entry.Path.EndsWith(".babel.csv", StringComparison.OrdinalIgnoreCase))
                                continue;
                            string text;
                            // A failed read of one entry records an error and skips only that
                            // entry; the mod's other entries still load.
                            try { text = System.Text.Encoding.UTF8.GetString(package.ReadEntryBytes(entry)); }
                            catch (Exception ex) { Add(errors, overlay.Name, overlay.Name + ": " + ex.Message); continue; }

                            // Backslashes become slashes, leading slashes go and a leading files/
                            // is stripped, so a package entry and the same file in an asset folder
                            // get the same table name.
                            string rel = entry.Path.Replace('\\', '/').TrimStart('/');
                            if (rel.StartsWith("files/", StringComparison.OrdinalIgnoreCase)) rel = rel["files/".Length..];
                            // The last four characters of the normalized path are cut, so an entry
                            // named files/x.babel.csv is keyed as x.babel when Normalize leaves
                            // that path unchanged.
                            string canonical = ModLoadOrder.Normalize(rel)[..^4];

                            List<string> rowErrors = [];
                            List<BabelOverlayRow> rows = BabelOverlay.ParseCsv(text, rowErrors);
                            // The mod name on each row is what conflict detection and the virtual
                            // file's owner are worked out from.
                            foreach (BabelOverlayRow r in rows) r.Mod = overlay.Name;
                            modTables.Add((canonical, rows, rowErrors));
                        }
                    }
                    finally { package.Dispose(); }
                    mountTables.AddRange(modTables.Select(t => (t.Canonical, (IEnumerable<BabelOverlayRow>)t.Rows)));
                    AddModTables(modTables, overlay.Name, babelByTable, errors, contributors);
                }
                else Add(errors, overlay.Name, overlay.Name + ": " + pkgError);
            }
            else if (Directory.Exists(overlay.AssetRoot))
            {
                List<(string Canonical, List<BabelOverlayRow> Rows, List<string> Errors)> modTables = [];
                foreach (string path in ModManifest.EnumerateAssets(overlay.AssetRoot))
                {
                    if (!path.EndsWith(".babel.csv", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string rel;
                    string text;
                    try
                    {
                        // GetRelativePath is inside the try so that a path that cannot be made
                        // relative is reported like a read failure.
                        rel = Path.GetRelativePath(overlay.AssetRoot, path);
                        text = File.ReadAllText(path);
                    }
                    catch (Exception ex) { Add(errors, overlay.Name, overlay.Name + ": " + ex.Message); continue; }

                    string nrel = rel.Replace('\\', '/').TrimStart('/');
                    if (nrel.StartsWith("files/", StringComparison.OrdinalIgnoreCase)) nrel = nrel["files/".Length..];
                    string canonical = ModLoadOrder.Normalize(nrel)[..^4];

                    List<string> rowErrors = [];
                    List<BabelOverlayRow> rows = BabelOverlay.ParseCsv(text, rowErrors);
                    foreach (BabelOverlayRow r in rows) r.Mod = overlay.Name;
                    modTables.Add((canonical, rows, rowErrors));
                }
                mountTables.AddRange(modTables.Select(t => (t.Canonical, (IEnumerable<BabelOverlayRow>)t.Rows)));
                AddModTables(modTables, overlay.Name, babelByTable, errors, contributors);
            }
        }

        // ModText is given every mod's tables before any bytes are merged.
        ModText.UseMounted(ModText.Tables.From(mountTables));

        List<RowMerge> merges = [];
        // Dictionary order is not relied on; the results are sorted by table name before they are
        // returned.
        foreach ((string table, List<BabelOverlayRow> rows) in babelByTable)
        {
            // Another language's table is not necessarily mounted (only the installed language's are), so
            // rows bound for one the game does not run are skipped.
            if (BabelOverlay.IsOtherCultureTable(table, Engine_GameCulture.Current) && !Mounts(mounted, table))
                continue;

            // Keys keep row order, which is overlay order, so FindConflicts names as winner the
            // mod whose rows for a key came from the latest overlay.
            List<(string Row, string Mod)> keys = new(rows.Count);
            foreach (BabelOverlayRow row in rows) keys.Add((row.Key, row.Mod));
            Merge(mounted, merges, contributors, errors, table, keys,
                original => { BabelOverlayResult r = BabelOverlay.Apply(original, rows); return (r.Bytes, r.Applied, r.Errors); });
        }

        // If a CSV overlay patched .babel bytes, invalidate the textbank loader cache so the game
        // re-reads through the (now-overlaid) BnkFileSystem instead of returning stale rows.
        if (merges.Exists(m => m.Table.EndsWith("book.babel", StringComparison.OrdinalIgnoreCase) && m.Applied > 0))
            Peldelix.Gdb.Engine_BnkTextBankLoader.Invalidate();

        // Ordinal sort gives callers a fixed order regardless of dictionary iteration.
        merges.Sort((left, right) => string.CompareOrdinal(left.Table, right.Table));
        return merges;
    }

    /// <summary>
    /// .babel.csv entries from one mod. Each table is mapped to the table for the culture the game is
    /// running through <see cref="BabelOverlay.TableForCulture"/>; a table that maps to none is dropped.
    /// </summary>
    private static void AddModTables(
        List<(string Canonical, List<BabelOverlayRow> Rows, List<string> Errors)> modTables,
        string mod,
        Dictionary<string, List<BabelOverlayRow>> babelByTable,
        Dictionary<string, List<string>> errors,
        Dictionary<string, List<string>> contributors)
    {
        // TableForCulture sees the whole set of tables this mod ships, so it can pick between
        // culture variants of the same table.
        List<string> allTables = new(modTables.Count);
        foreach ((string t, _, _) in modTables) allTables.Add(t);

        string culture = Engine_GameCulture.Current;
        foreach ((string tableName, List<BabelOverlayRow> mt, List<string> mtErrors) in modTables)
        {
            string? effective = BabelOverlay.TableForCulture(tableName, allTables, culture);
            if (effective is null) continue;
            // A table that parsed to no rows adds no contributor, but its parse errors are still
            // recorded under the mapped table name.
            if (mt.Count > 0)
            {
                if (!babelByTable.TryGetValue(effective, out List<BabelOverlayRow>? rows))
                {
                    rows = [];
                    babelByTable[effective] = rows;
                }

                rows.AddRange(mt);
                // Contributors are deduplicated and kept in first-added order, so the last entry
                // is the latest overlay that added rows to this table.
                Add(contributors, effective, mod);
            }

            foreach (string err in mtErrors) Add(errors, effective, mod + ": " + err);
        }
    }

    /// <summary>
    /// True if the table or any of its aliases is in the mounted file system.
    /// </summary>
    private static bool Mounts(BnkFileSystem mounted, string table)
    {
        if (mounted.TryGetFile(table, out _))
            return true;

        foreach (string alias in BnkFileSystem.AliasesFor(table))
            if (mounted.TryGetFile(alias, out _))
                return true;

        return false;
    }

    /// <summary>
    /// Applies the rows to <paramref name="table"/>, or to an alias of it that the mounted file system has.
    /// If any row applied, the result is added as a virtual file owned by the last contributor. The merge
    /// is recorded either way.
    /// </summary>
    private static void Merge(
        BnkFileSystem mounted,
        List<RowMerge> merges,
        Dictionary<string, List<string>> contributors,
        Dictionary<string, List<string>> errors,
        string table,
        IReadOnlyList<(string Row, string Mod)> rows,
        Func<byte[], (byte[] Bytes, int Applied, List<string> Errors)> apply)
    {
        // Contributors and Errors are the very lists held in the maps when the table has entries
        // there, so errors added to merge.Errors below also appear in the errors map.
        RowMerge merge = new()
        {
            Table = table,
            Contributors = contributors.TryGetValue(table, out List<string>? c) ? c : [],
            Errors = errors.TryGetValue(table, out List<string>? e) ? e : [],
            Conflicts = FindConflicts(rows),
        };

        // When the table is found only under an alias, the alias name is used for the read and the
        // virtual file, while merge.Table keeps the name the rows asked for.
        if (!mounted.TryGetFile(table, out BnkFile? file))
        {
            bool alias = false;
            foreach (string a in BnkFileSystem.AliasesFor(table))
            {
                if (mounted.TryGetFile(a, out file))
                {
                    table = a;
                    alias = true;
                    break;
                }
            }

            if (!alias)
            {
                merge.Errors.Add("no '" + table + "' to edit — the rows name a file this install does not have.");
                merges.Add(merge);
                return;
            }
        }

        byte[] original;
        // The file is not null here because one of the TryGetFile calls above returned true.
        try { original = file!.ReadAllBytes(); }
        catch (Exception ex) { merge.Errors.Add("'" + table + "' could not be read: " + ex.Message); merges.Add(merge); return; }

        (byte[] bytes, int applied, List<string> applyErrors) = apply(original);
        merge.Applied = applied;
        merge.Errors.AddRange(applyErrors);
        // With zero applied rows the mounted file is left untouched, but the merge is still
        // recorded with its counts and errors.
        if (applied != 0)
        {
            // The owner is the last contributor, or an empty string when no mod is listed for the
            // table.
            string winner = merge.Contributors.Count == 0 ? string.Empty : merge.Contributors[^1];
            // The lambda captures the patched array, so each later read of the virtual file
            // returns the same bytes.
            mounted.AddVirtualFile(table, "<rows:" + table + ">", bytes.Length, () => bytes, winner);
        }

        merges.Add(merge);
    }

    /// <summary>
    /// Every row key two or more mods set. The last mod to set a key is the winner, the earlier ones are
    /// recorded as what was overridden.
    /// </summary>
    private static List<RowConflict> FindConflicts(IReadOnlyList<(string Row, string Mod)> rows)
    {
        // For each key, the distinct mods that set it, in the order they first appear.
        Dictionary<string, List<string>> mods = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string row, string mod) in rows)
        {
            if (!mods.TryGetValue(row, out List<string>? list))
            {
                list = [];
                mods[row] = list;
            }

            if (!list.Contains(mod))
                list.Add(mod);
        }

        List<RowConflict> conflicts = [];
        // For example, rows (a, M1), (a, M2), (b, M1) give key a the list [M1, M2]: M2 is the
        // winner, M1 the one loser, and b is skipped because only M1 sets it.
        foreach ((string row, List<string> list) in mods)
        {
            if (list.Count < 2)
                continue;

            RowConflict conflict = new() { Key = row, Winner = list[^1] };
            for (int i = 0; i < list.Count - 1; i++)
                conflict.Losers.Add(list[i]);
            conflicts.Add(conflict);
        }

        conflicts.Sort((left, right) => string.CompareOrdinal(left.Key, right.Key));
        return conflicts;
    }

    /// <summary>
    /// Appends a value under a key, creating the list on first use and ignoring a value already in
    /// it.
    /// </summary>
    private static void Add(Dictionary<string, List<string>> map, string key, string value)
    {
        if (!map.TryGetValue(key, out List<string>? list))
            map[key] = list = [];
        if (!list.Contains(value))
            list.Add(value);
    }

    /// <summary>
    /// Rows more than one enabled mod sets, by table, read from each mod's package or asset folder.
    /// </summary>
    public static List<(string Table, RowConflict Conflict)> DetectRowConflicts(ModLoadOrder order, IReadOnlyList<ModInstall> installs)
    {
        List<(string Table, RowConflict Conflict)> found = [];
        // With fewer than two enabled mods no key can be set twice, so an empty list is returned
        // without reading any files.
        if (order.Enabled.Count < 2)
            return found;

        // Enabled mods are gathered from the end of the order to its start.
        List<ModInstall> enabled = [];
        // Because the mods are gathered in reverse, rows are appended from the end of the order
        // backwards, and FindConflicts names as winner the contributing mod nearest the start of
        // order.Enabled.
        for (int i = order.Enabled.Count - 1; i >= 0; i--)
        {
            string name = order.Enabled[i];
            // Names are matched case-insensitively against installs, and an enabled name with no
            // install is skipped.
            ModInstall? install = installs.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (install is not null)
                enabled.Add(install);
        }

        Dictionary<string, List<BabelOverlayRow>> byTable = new(StringComparer.OrdinalIgnoreCase);
        foreach (ModInstall install in enabled)
        {
            if (File.Exists(install.PackagePath) && Engine_Title.IsModPackagePath(install.PackagePath))
            {
                // A package that fails to open is skipped silently here, since this method reports
                // only conflicts.
                if (!F2ModPackage.TryOpen(install.PackagePath, out F2ModPackage? package, out _) || package is null)
                    continue;
                try
                {
                    foreach (F2ModEntry entry in package.Entries)
                    {
                        if (!entry.Path.EndsWith(".babel.csv", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string text;
                        try { text = System.Text.Encoding.UTF8.GetString(package.ReadEntryBytes(entry)); }
                        catch { continue; }

                        string rel = entry.Path.Replace('\\', '/').TrimStart('/');
                        if (rel.StartsWith("files/", StringComparison.OrdinalIgnoreCase)) rel = rel["files/".Length..];
                        string canonical = ModLoadOrder.Normalize(rel)[..^4];

                        // Parse errors go to a throwaway list; only the parsed rows matter for
                        // conflicts.
                        List<BabelOverlayRow> rows = BabelOverlay.ParseCsv(text, []);
                        foreach (BabelOverlayRow r in rows) r.Mod = install.Name;
                        if (rows.Count > 0)
                        {
                            if (!byTable.TryGetValue(canonical, out List<BabelOverlayRow>? list))
                                byTable[canonical] = list = [];
                            list.AddRange(rows);
                        }
                    }
                }
                finally { package.Dispose(); }
            }
            else
            {
                // Mods without a package file are read from the folder ModWorkspace gives for the
                // install; a missing folder skips the mod.
                string root = ModWorkspace.GetModAssetRoot(install);
                if (!Directory.Exists(root)) continue;
                foreach (string path in ModManifest.EnumerateAssets(root))
                {
                    if (!path.EndsWith(".babel.csv", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string rel;
                    string text;
                    try { rel = Path.GetRelativePath(root, path); text = File.ReadAllText(path); }
                    catch { continue; }

                    string nrel = rel.Replace('\\', '/').TrimStart('/');
                    if (nrel.StartsWith("files/", StringComparison.OrdinalIgnoreCase)) nrel = nrel["files/".Length..];
                    string canonical = ModLoadOrder.Normalize(nrel)[..^4];

                    List<BabelOverlayRow> rows = BabelOverlay.ParseCsv(text, []);
                    foreach (BabelOverlayRow r in rows) r.Mod = install.Name;
                    if (rows.Count > 0)
                    {
                        if (!byTable.TryGetValue(canonical, out List<BabelOverlayRow>? list))
                            byTable[canonical] = list = [];
                        list.AddRange(rows);
                    }
                }
            }
        }

        // Tables are compared under their own names, without the culture mapping that Apply uses.
        foreach ((string table, List<BabelOverlayRow> rows) in byTable)
        {
            List<(string Row, string Mod)> keys = new(rows.Count);
            foreach (BabelOverlayRow row in rows) keys.Add((row.Key, row.Mod));
            foreach (RowConflict c in FindConflicts(keys))
                found.Add((table, c));
        }

        return found;
    }

    /// <summary>
    /// What a merge did, in a line: how many rows, whose, and any that were refused.
    /// </summary>
    public static string Describe(RowMerge merge)
    {
        // For example, table x.babel with 3 applied rows from A and B and one conflict gives
        // "x.babel: 3 value(s) from A, B; 1 row(s) set by more than one mod".
        System.Text.StringBuilder text = new();
        text.Append($"{merge.Table}: {merge.Applied} value(s) from ").Append(string.Join(", ", merge.Contributors));
        if (merge.AddedEntries.Count != 0) text.Append($"; {merge.AddedEntries.Count} entry(ies) added");
        if (merge.AddedProperties.Count != 0) text.Append($"; {merge.AddedProperties.Count} property(ies) added");
        if (merge.Materialised.Count != 0) text.Append($"; {merge.Materialised.Count} inherited value(s) set on the entry");
        if (merge.Conflicts.Count != 0) text.Append($"; {merge.Conflicts.Count} row(s) set by more than one mod");
        // Each entry in Errors is counted as one refused row.
        if (merge.Errors.Count != 0) text.Append($"; {merge.Errors.Count} row(s) refused");
        return text.ToString();
    }
}
