/*
 * Builds a summary of what one mod adds or overrides. It opens the mod's package and lists its
 * title-update database records, save-map placements and removals, localized text rows and Lua
 * scripts. It then adds design files from the mod's unpacked creator folders and finally checks
 * the mod against the load-order conflict results. ScanMod runs these steps in a fixed order, and
 * EvaluateConflicts must come last because it reads the entries already collected and appends
 * override notes to their Details. Two revert methods each remove one record from a title-update
 * file, or one key from the text CSV, and write the result back into the package.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Peldelix.Core;
using Peldelix.Equipment;
using Peldelix.Gdb;
using Peldelix.Text;

namespace Peldelix.Mods;

/// <summary>
/// Identifies and maps which base-game records, text entries, and design work-file assets
/// are contained/overridden/added by a specific .mod package or unpacked creator folder.
/// Evaluates live cross-mod conflicts, priorities, and surgical reverting.
/// </summary>
public static class ModContentScanner
{
    // Known Title Update files to map what is being changed under a record
    private static readonly string[] KnownTuFiles = new[]
    {
        "globals/globals.gdb.tu",
        "speechaction/speechaction.gdb.tu",
        "interactivecutscenes/interactivecutscenes.gdb.tu",
        "entity/entity.gdb.tu",
        "environmentthemes/environmentthemes.gdb.tu"
    };

    /// <summary>
    /// Package-relative path of the one text overlay file. ScanBabelText reads it and
    /// RevertBabelString rewrites it, so a scanned row and its revert target the same entry.
    /// </summary>
    private const string BabelSubPath = "language/en-uk/text/book.babel.csv";

    // Scans an existing .mod package (active, disabled, or newly created in workspace) and scrapes its records, text and scripts.
    // Also scans the mod's unpacked creator folders.
    public static ModContentSummary ScanMod(string modsRoot, string modName, string? appAssetsRoot = null)
    {
        // The summary is created before the name check, so a blank name still returns a non-null
        // summary with no entries instead of scanning a package named only by its extension.
        var summary = new ModContentSummary { ModName = modName };
        if (string.IsNullOrWhiteSpace(modName)) return summary;

        // 1. Scan .mod package entries for canonical content
        var pkgPath = Path.Combine(modsRoot, modName + ModWorkspace.PackageExtension);
        // The package is optional. If the file is missing or fails to open, the three package
        // scans are skipped and the open error is discarded. Creator folders and conflicts are
        // still evaluated, so a creator-only mod still produces a summary.
        if (File.Exists(pkgPath) && F2ModPackage.TryOpen(pkgPath, out var pkg, out _) && pkg != null)
        {
            // Disposing here releases the package before the creator scan and conflict check run;
            // none of the later steps use pkg.
            using (pkg)
            {
                // Entries are appended in scan order (records, then text, then scripts, then
                // creator files), so the summary's list follows this order.
                ScanTitleUpdates(pkg, summary);
                ScanBabelText(pkg, summary);
                ScanScripts(pkg, summary);
            }
        }

        // 2. Scan unpacked creator files, explicitly preserving folder mapping
        ScanCreatorAssets(modName, appAssetsRoot, summary);

        // 3. Evaluate conflicts & load-order priority
        EvaluateConflicts(modsRoot, modName, summary);

        return summary;
    }

    /// <summary>
    /// Turns every title-update database in the package into one GdbRecord entry per record. It
    /// then separately expands each .save.tu map patch into a file row plus rows for removals,
    /// placements and layer load-state overrides.
    /// </summary>
    private static void ScanTitleUpdates(F2ModPackage pkg, ModContentSummary summary)
    {
        // Names resolve against the live merged database when one is loaded, otherwise against the
        // base database. When both are null, field names fall back to the patch's own name table
        // or hex, and record names go through ResolveRecordName's non-database steps.
        var multi = Engine_GameGdb.Database ?? Engine_GameGdb.BaseDatabase;

        // Combine known TU files + any unlisted ones in the archive
        var tuPaths = new List<string>(KnownTuFiles);
        // Any other .gdb.tu in the archive is appended once. Both the match and the de-duplication
        // ignore case, so a known file stored with different casing is not scanned twice.
        foreach (var pkgEntry in pkg.Entries)
        {
            if (pkgEntry.Path.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase) &&
                !tuPaths.Any(k => string.Equals(k, pkgEntry.Path, StringComparison.OrdinalIgnoreCase)))
            {
                tuPaths.Add(pkgEntry.Path);
            }
        }

        foreach (var tuPath in tuPaths)
        {
            // Known paths the mod does not ship are skipped here, so listing a file in
            // KnownTuFiles adds nothing for mods that do not touch it.
            if (!pkg.TryGetEntry(tuPath, out var entry) || entry == null) continue;

            var rawData = pkg.ReadEntryBytes(entry);
            // Data that fails to parse produces no entry and no count; the parse error is
            // discarded.
            if (GdbView.TryParse(rawData, out var view, out _))
            {
                // The check uses KnownTuFiles rather than tuPaths, so only archive-only databases
                // are flagged, and those are grouped under Levels & World below.
                bool isUnlisted = !KnownTuFiles.Any(k => string.Equals(k, tuPath, StringComparison.OrdinalIgnoreCase));

                for (int i = 0; i < view.RecordCount; i++)
                {
                    uint hash = view.RecordHash(i);
                    // modifiedCount counts every field except the skipped one, while valueChanges
                    // keeps only the first four formatted pairs for the preview text.
                    int modifiedCount = 0;
                    var valueChanges = new List<string>();

                    foreach (var (fieldHash, type, raw) in view.RawFields(i))
                    {
                        // Because this field is left out of the count as well, a record that
                        // carries only this field is reported as a promoted record with no
                        // overrides.
                        if (fieldHash == 1600329685u) continue; // skip synthetic name field
                        modifiedCount++;

                        // Resolve field name
                        string fieldName = multi != null ? multi.NameOf(fieldHash) : string.Empty;
                        // Name lookup order is the game database, then the patch's own name table,
                        // then hex. Only names actually found are prettified; hex text is left as
                        // is.
                        if (string.IsNullOrEmpty(fieldName) && view.Names.TryGetValue(fieldHash, out var dbgName))
                            fieldName = dbgName;
                        // Example: an unnamed hash 0x0000ABCD shows as "0x0000ABCD", while a found
                        // name "BasePrice" shows as "Base Price".
                        if (string.IsNullOrEmpty(fieldName))
                            fieldName = $"0x{fieldHash:X8}";
                        else
                            fieldName = PrettifyFieldName(fieldName);

                        // Resolve value
                        string valStr = FormatFieldValue(type, raw);
                        // Keeping at most four values keeps Details to one short line. The fields
                        // left out are still counted and reported as "+N more".
                        if (valueChanges.Count < 4)
                            valueChanges.Add($"{fieldName}: {valStr}");
                    }

                    // Attempt to name the record
                    string recordName = ResolveRecordName(multi, view, hash);

                    string changesDesc;
                    // Example: six counted fields give "A: 1, B: 2, C: 3, D: 4, ... (+2 more)",
                    // and exactly four give the four pairs with no suffix. Zero counted fields
                    // give the promoted-record text.
                    if (modifiedCount == 0)
                        changesDesc = "Promoted record (no local field overrides)";
                    else if (valueChanges.Count > 0)
                        changesDesc = string.Join(", ", valueChanges) + (modifiedCount > valueChanges.Count ? $", ... (+{modifiedCount - valueChanges.Count} more)" : "");
                    else
                        changesDesc = $"{modifiedCount} propert{(modifiedCount == 1 ? "y" : "ies")} modified";

                    // Intelligent Object Categorization
                    string categoryLabel;
                    // Archive-only databases go to Levels & World. Among the known files, only
                    // paths starting with "entity" become Entities & NPCs. For example,
                    // globals/globals.gdb.tu lands in Items & Game Records.
                    if (isUnlisted)
                    {
                        categoryLabel = "Levels & World";
                    }
                    else
                    {
                        if (tuPath.StartsWith("entity", StringComparison.OrdinalIgnoreCase))
                            categoryLabel = "Entities & NPCs";
                        else
                            categoryLabel = "Items & Game Records";
                    }

                    // ContainerSubPath keeps the full TU path and RecordHash keeps the hash.
                    // EvaluateConflicts matches on both, and they are the arguments
                    // RevertGdbRecord needs to undo this one record.
                    var recordFilename = Path.GetFileName(tuPath);
                    summary.Entries.Add(new ModAuthoredEntry
                    {
                        Kind = ModAuthoredKind.GdbRecord,
                        Category = categoryLabel, // Intelligent domain grouping
                        PathOrKey = $"0x{hash:X8}",
                        RecordHash = hash,
                        Label = recordName,
                        Subtitle = $"0x{hash:X8} ({recordFilename})",
                        Details = changesDesc,
                        ContainerSubPath = tuPath
                    });
                    // The counter is per record per file, so the same hash patched in two TU files
                    // counts twice.
                    summary.PatchedRecordCount++;
                }
            }
        }

        // 1.1 Scan .save.tu files for map entity placements & state edits
        foreach (var pkgEntry in pkg.Entries)
        {
            // Each .save.tu entry is read and parsed independently of the .gdb.tu loop above.
            if (pkgEntry.Path.EndsWith(".save.tu", StringComparison.OrdinalIgnoreCase))
            {
                var saveData = pkg.ReadEntryBytes(pkgEntry);
                var saveMapPatch = SaveMapPatch.Parse(saveData);

                // A patch that parses as empty adds no rows at all, not even the file summary row.
                if (!saveMapPatch.IsEmpty)
                {
                    // Example: two layers with 2 and 3 upserts, one of which has a load override,
                    // plus 4 removals give "5 placed/moved, 4 removed, 1 layer state override(s)".
                    int upsertCount = saveMapPatch.Layers.Sum(l => l.UpsertedEntities.Count);
                    int layerStateCount = saveMapPatch.Layers.Count(l => l.LoadOverride.HasValue);
                    int removeCount = saveMapPatch.RemovedEntities.Count;

                    // Overall .save.tu summary entry
                    var saveFileName = Path.GetFileName(pkgEntry.Path);
                    // This file row has RecordHash 0. EvaluateConflicts only annotates GdbRecord
                    // entries with a nonzero hash, so this row and the layer-state rows never get
                    // an "Overridden by" note.
                    summary.Entries.Add(new ModAuthoredEntry
                    {
                        Kind = ModAuthoredKind.GdbRecord,
                        Category = "Levels & World", // Always under Levels & World
                        PathOrKey = pkgEntry.Path,
                        RecordHash = 0,
                        Label = saveFileName,
                        Subtitle = pkgEntry.Path,
                        Details = $"{upsertCount} placed/moved, {removeCount} removed, {layerStateCount} layer state override(s)",
                        ContainerSubPath = pkgEntry.Path
                    });

                    // Removed (hidden) individual item sub-entries
                    foreach (var removedHash in saveMapPatch.RemovedEntities)
                    {
                        // Removed entities are named only from the game database, not from the
                        // patch's name table. Unknown hashes read as "Record 0x…".
                        string removedName = multi != null ? multi.NameOf(removedHash) : string.Empty;
                        if (string.IsNullOrEmpty(removedName))
                            removedName = $"Record 0x{removedHash:X8}";
                        else
                            removedName = PrettifyFieldName(removedName);

                        summary.Entries.Add(new ModAuthoredEntry
                        {
                            Kind = ModAuthoredKind.GdbRecord,
                            Category = "Levels & World", // Always under Levels & World
                            PathOrKey = $"0x{removedHash:X8}",
                            RecordHash = removedHash,
                            Label = $"🗑️ Removed: {removedName}",
                            Subtitle = $"0x{removedHash:X8} ({saveFileName})",
                            Details = "Entity removed from level .save",
                            ContainerSubPath = pkgEntry.Path
                        });
                        // Removals and placements add to PatchedRecordCount, but the file summary
                        // row and the layer-state rows do not.
                        summary.PatchedRecordCount++;
                    }

                    // Placements & moves and layer overrides
                    foreach (var layer in saveMapPatch.Layers)
                    {
                        foreach (var (recordHash, templateName) in layer.UpsertedEntities)
                        {
                            string recordLabel;
                            // The template name carried by the patch wins over a database lookup.
                            // A blank or whitespace template falls back to the hash.
                            if (!string.IsNullOrWhiteSpace(templateName))
                                recordLabel = PrettifyFieldName(templateName);
                            else
                            {
                                // With no database the label is hex straight away. Otherwise an
                                // empty NameOf result also becomes hex.
                                recordLabel = multi != null ? multi.NameOf(recordHash) : $"0x{recordHash:X8}";
                                if (string.IsNullOrEmpty(recordLabel))
                                    recordLabel = $"0x{recordHash:X8}";
                            }

                            summary.Entries.Add(new ModAuthoredEntry
                            {
                                Kind = ModAuthoredKind.GdbRecord,
                                Category = "Levels & World", // Always under Levels & World
                                PathOrKey = $"0x{recordHash:X8}",
                                RecordHash = recordHash,
                                Label = $"➕ Placement: {recordLabel}",
                                Subtitle = $"0x{recordHash:X8} ({saveFileName} -> {layer.LayerName})",
                                Details = $"Placed in layer '{layer.LayerName}'",
                                ContainerSubPath = pkgEntry.Path
                            });
                            summary.PatchedRecordCount++;
                        }

                        // The layer-state key is the layer name plus "_LoadState". Two save files
                        // with the same layer name share this key, and only ContainerSubPath tells
                        // them apart.
                        if (layer.LoadOverride.HasValue)
                        {
                            summary.Entries.Add(new ModAuthoredEntry
                            {
                                Kind = ModAuthoredKind.GdbRecord,
                                Category = "Levels & World", // Always under Levels & World
                                PathOrKey = $"{layer.LayerName}_LoadState",
                                RecordHash = 0,
                                Label = $"🗂️ Layer State: {layer.LayerName}",
                                Subtitle = saveFileName,
                                Details = $"Load state overridden to {layer.LoadOverride.Value}",
                                ContainerSubPath = pkgEntry.Path
                            });
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tries name sources from cheapest to heaviest and returns the first usable one. Text starting
    /// with "0x" or "Record 0x" is rejected at each step, because that is the form hash fallbacks
    /// take and it would hide a better name further down.
    /// </summary>
    private static string ResolveRecordName(GdbMulti multi, GdbView view, uint hash)
    {
        // The patch's own Names table comes first, then its RecordNames. Both are passed through
        // Engine_ItemLabels.Prettify before returning.
        if (view.Names.TryGetValue(hash, out var feNamesName) && !string.IsNullOrWhiteSpace(feNamesName) && !feNamesName.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && !feNamesName.StartsWith("Record 0x", StringComparison.OrdinalIgnoreCase))
            return Engine_ItemLabels.Prettify(feNamesName);
        if (view.RecordNames.TryGetValue(hash, out var customMlName) && !string.IsNullOrWhiteSpace(customMlName) && !customMlName.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && !customMlName.StartsWith("Record 0x", StringComparison.OrdinalIgnoreCase))
            return Engine_ItemLabels.Prettify(customMlName);

        // Curated node name catalog
        if (Engine_RecordNameCatalog.TryGetCuratedNodeName(hash, out var curatedDisplayName) && !string.IsNullOrWhiteSpace(curatedDisplayName))
        {
            // Curated catalog names are returned as stored, without prettifying.
            return curatedDisplayName;
        }

        // Search the game database for a display name
        if (multi != null)
        {
            // A. Try direct item detail lookup first
            try
            {
                // Each database strategy sits in its own try block, so an exception in one moves
                // on to the next strategy instead of aborting the whole record scan.
                var itemDetail = Engine_ItemDetails.BuildOne(multi, hash);
                if (itemDetail != null)
                {
                    var namesLocName = Engine_ItemNames.DisplayNameOf(itemDetail);
                    // The localized display name is used unless it is blank, hex-like or the
                    // literal "Place text here..." text. In those cases the item's Label is tried
                    // next.
                    if (!string.IsNullOrWhiteSpace(namesLocName) && !namesLocName.Equals("Place text here...", StringComparison.Ordinal) && !namesLocName.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        return namesLocName;
                    if (!string.IsNullOrWhiteSpace(itemDetail.Label) && !itemDetail.Label.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        return itemDetail.Label;
                }
            }
            catch { }

            // B. Try definition lookup (definition hash → owner record)
            try
            {
                // This treats the hash as a definition: the cursor locates the record that owns
                // it, and item details are built for that owner hash instead.
                if (Engine_ItemDetails.TryDefinitionOf(multi, hash, out var cursor) && cursor.Valid)
                {
                    var ownerHash = cursor.View.RecordHash(cursor.Record);
                    var itemDetail = Engine_ItemDetails.BuildOne(multi, ownerHash);
                    if (itemDetail != null)
                    {
                        var namesLocName = Engine_ItemNames.DisplayNameOf(itemDetail);
                        if (!string.IsNullOrWhiteSpace(namesLocName) && !namesLocName.Equals("Place text here...", StringComparison.Ordinal) && !namesLocName.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                            return namesLocName;
                        if (!string.IsNullOrWhiteSpace(itemDetail.Label) && !itemDetail.Label.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                            return itemDetail.Label;
                    }
                }
            }
            catch { }

            // C. Try lightweight weapon/item record index fallback
            try
            {
                // The weapon index is checked before the item index. A hit must have a non-blank
                // Name to be used.
                if (Engine_WeaponIndex.TryGetByHash(hash, out var wEntry) && !string.IsNullOrWhiteSpace(wEntry.Name))
                    return wEntry.Name;
                if (Engine_ItemIndex.TryGetByHash(hash, out var iEntry) && !string.IsNullOrWhiteSpace(iEntry.Name))
                    return iEntry.Name;
            }
            catch { }

            // D. Final fallback to the database name lookup
            var resolved = multi.NameOf(hash);
            // The raw database name is the last database source, and it is prettified like the
            // patch names.
            if (!string.IsNullOrWhiteSpace(resolved) && !resolved.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return Engine_ItemLabels.Prettify(resolved);
        }

        // Reached when every source fails. It is also reached right after the curated catalog when
        // multi is null. Example: hash 255 gives "Record 0x000000FF".
        return $"Record 0x{hash:X8}";
    }

    /// <summary>
    /// Reinterprets the raw 32-bit field word according to its declared type. Examples: Float
    /// 0x3FC00000 gives "1.5"; Int 0xFFFFFFFF gives "-1"; Enum 0xFFFFFFFF gives "4294967295"; Bool
    /// 7 gives "true".
    /// </summary>
    private static string FormatFieldValue(GdbFieldType type, uint raw)
    {
        switch (type)
        {
            case GdbFieldType.Bool:
                return raw != 0 ? "true" : "false";
            case GdbFieldType.Float:
                // The bits are reused as a float, not converted numerically. Invariant culture
                // keeps the dot separator, and "0.#####" shows at most five decimals with no
                // trailing zeros.
                return BitConverter.Int32BitsToSingle((int)raw).ToString("0.#####", CultureInfo.InvariantCulture);
            case GdbFieldType.Int:
                return ((int)raw).ToString(CultureInfo.InvariantCulture);
            case GdbFieldType.Enum:
                return raw.ToString(CultureInfo.InvariantCulture);
            default:
                // Any type not listed above is shown as an eight-digit uppercase hex word.
                return $"0x{raw:X8}";
        }
    }

    /// <summary>
    /// Makes a display name from a database field or record name. A few known field names are
    /// replaced outright; anything else is split at case changes.
    /// </summary>
    private static string PrettifyFieldName(string name)
    {
        // Null or empty input is returned unchanged; the null-forgiving operator only satisfies
        // the non-null return type.
        if (string.IsNullOrEmpty(name)) return name!;
        if (name.Equals("BasePrice", StringComparison.OrdinalIgnoreCase)) return "Base Price";
        if (name.Equals("NumberOfSlots", StringComparison.OrdinalIgnoreCase)) return "Augment Slots";
        if (name.Equals("Rating", StringComparison.OrdinalIgnoreCase)) return "Tier / Rating";
        if (name.Equals("DamageMultiplier", StringComparison.OrdinalIgnoreCase)) return "Damage";
        if (name.Equals("AttackSpeedMultiplier", StringComparison.OrdinalIgnoreCase)) return "Attack Speed";
        if (name.Equals("CombatRating", StringComparison.OrdinalIgnoreCase)) return "Combat Rating";

        // Insert spaces before uppercase letters (CamelCase to Title Case)
        var sb = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            // A space goes before an uppercase letter when the previous letter is not uppercase,
            // or when the next letter is lowercase (the end of an acronym). Examples: "MaxHP"
            // gives "Max HP", "HTTPServer" gives "HTTP Server", and "Slot2Count" gives "Slot2
            // Count".
            if (i > 0 && char.IsUpper(name[i]) && (!char.IsUpper(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
            {
                sb.Append(' ');
            }
            sb.Append(name[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Adds one BabelString entry per parsed CSV row. The row value becomes the Label, and the key
    /// becomes PathOrKey, which conflict matching and RevertBabelString both use.
    /// </summary>
    private static void ScanBabelText(F2ModPackage pkg, ModContentSummary summary)
    {
        // A package without the overlay file adds no text entries and leaves LocalizedStringCount
        // unchanged.
        if (!pkg.TryGetEntry(BabelSubPath, out var entry) || entry == null) return;
        byte[] data = pkg.ReadEntryBytes(entry);
        // The bytes are decoded as UTF-8 before parsing, matching the UTF-8 bytes
        // RevertBabelString writes back.
        string text = Encoding.UTF8.GetString(data);
        var rows = BabelOverlay.ParseCsv(text, new List<string>());

        foreach (var row in rows)
        {
            summary.Entries.Add(new ModAuthoredEntry
            {
                Kind = ModAuthoredKind.BabelString,
                Category = "Localized Text",
                PathOrKey = row.Key,
                Label = row.Value,
                Subtitle = $"Key: {row.Key}",
                Details = "Localized string override in book.babel.csv",
                ContainerSubPath = BabelSubPath
            });
            summary.LocalizedStringCount++;
        }
    }

    /// <summary>
    /// Lists every .lua entry anywhere in the package, matching the extension without regard to
    /// case. The entry size is shown with the current culture's group separators.
    /// </summary>
    private static void ScanScripts(F2ModPackage pkg, ModContentSummary summary)
    {
        foreach (var entry in pkg.Entries)
        {
            if (entry.Path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
            {
                var filename = Path.GetFileName(entry.Path);
                summary.Entries.Add(new ModAuthoredEntry
                {
                    Kind = ModAuthoredKind.Script,
                    Category = "Lua Scripts",
                    PathOrKey = entry.Path,
                    Label = filename,
                    Subtitle = entry.Path,
                    Details = $"{entry.Size:N0} bytes",
                    ContainerSubPath = entry.Path
                });
                summary.ScriptCount++;
            }
        }
    }

    private static void ScanCreatorAssets(string modName, string? appAssetsRoot, ModContentSummary summary)
    {
        var candidateRoots = new List<(string FolderPath, string ArchiveRoot)>();
        if (!string.IsNullOrEmpty(appAssetsRoot))
        {
            candidateRoots.Add((Path.Combine(appAssetsRoot, "creator", modName), "assets/creator/" + modName));
            candidateRoots.Add((Path.Combine(appAssetsRoot, "creators", modName), "assets/creator/" + modName));
        }
        else
        {
            var projectDir = Engine_AppRoot.SafeGetProjectDir();
            if (!string.IsNullOrEmpty(projectDir))
            {
                candidateRoots.Add((Path.Combine(projectDir, "creator", modName), "res://creator/" + modName));
            }
            var assetsDir = Engine_AppRoot.AssetsDirectory;
            if (!string.IsNullOrEmpty(assetsDir))
            {
                candidateRoots.Add((Path.Combine(assetsDir, "creator", modName), "assets/creator/" + modName));
                candidateRoots.Add((Path.Combine(assetsDir, "creators", modName), "assets/creator/" + modName));
            }
        }

        // Keyed by relative path ignoring case, so when the same relative file exists under two
        // candidate roots, only the root listed first contributes it.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (folderPath, archiveRoot) in candidateRoots)
        {
            if (!Directory.Exists(folderPath)) continue;

            // Each root has its own try block. An IO error stops enumerating that root but keeps
            // the entries it already added, and scanning continues with the next root.
            try
            {
                foreach (var file in Directory.EnumerateFiles(folderPath, "*.*", SearchOption.AllDirectories))
                {
                    // Show meaningful design files (3D models, textures, materials, blueprints, etc.)
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    // Only this extension allow-list is shown. Because the extension was
                    // lowercased first, ".PNG" matches too.
                    bool isDesignFile = ext is ".glb" or ".png" or ".tga" or ".dds" or ".mdl" or ".tex" or ".gltf" or ".blend";

                    if (!isDesignFile) continue;

                    // Calculate path relative to the mod's folder root
                    var rel = Path.GetRelativePath(folderPath, file).Replace('\\', '/');

                    // The relative path uses forward slashes on every OS, so de-duplication and
                    // the archive-style Subtitle stay consistent across platforms.
                    if (seenFiles.Add(rel))
                    {
                        summary.Entries.Add(new ModAuthoredEntry
                        {
                            Kind = ModAuthoredKind.CreatorAsset,
                            Category = "Creator Work Files",
                            PathOrKey = rel,
                            Label = Path.GetFileName(file),
                            Subtitle = $"{archiveRoot}/{rel}",
                            Details = $"{new FileInfo(file).Length:N0} bytes",
                            ContainerSubPath = rel
                        });
                        // The counter rises only for files that passed both the extension filter
                        // and de-duplication.
                        summary.CreatorAssetCount++;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Sets HasConflicts and ConflictStatusText for the mod and appends "Overridden by" notes to
    /// losing entries. A disabled mod and a sole enabled mod exit early. Otherwise losses are
    /// checked first, and wins only when nothing is lost.
    /// </summary>
    private static void EvaluateConflicts(string modsRoot, string modName, ModContentSummary summary)
    {
        try
        {
            var order = ModLoadOrder.Read(modsRoot);
            // The index is the mod's position in the enabled list. Index 0 is reported as highest
            // priority, and the index also counts the mods reported as higher priority.
            int priorityIndex = order.Enabled.FindIndex(m => m.Equals(modName, StringComparison.OrdinalIgnoreCase));

            // A mod missing from the enabled list exits before any conflict detection, so its
            // entries get no override notes.
            if (priorityIndex < 0)
            {
                summary.ConflictStatusText = "Mod is disabled in load order";
                summary.HasConflicts = false;
                return;
            }

            // With fewer than two enabled mods there is nothing to collide with, so the detection
            // steps are skipped.
            if (order.Enabled.Count < 2)
            {
                summary.ConflictStatusText = "✓ No Conflicts (Only enabled mod in load order)";
                summary.HasConflicts = false;
                return;
            }

            // Installs are discovered only after the early exits, so disabled or sole mods avoid
            // this directory scan.
            var installs = ModWorkspace.DiscoverModInstalls(modsRoot);

            // ── 1. Read which records actually conflict in the current merged database ──
            var recordConflicts = GdbPatchCompositor.DetectRecordConflicts(modsRoot, order, installs);
            // Record conflicts come from the merged title-update databases, and row conflicts from
            // the text overlays. Both lists are computed for all enabled mods, not just this one.
            var rowConflicts = ModRowOverlays.DetectRowConflicts(order, installs);

            // Sets store distinct record hashes and distinct text keys (ignoring case), so a
            // collision is counted once even if several entries or files report it.
            var losingRecords = new HashSet<uint>();
            var losingRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var overridingModNames = new List<string>();

            // Evaluate losing state for records
            foreach (var entry in summary.Entries)
            {
                // Only GdbRecord entries with a real hash are matched. This excludes the save-file
                // rows and the layer-state rows, which carry hash 0.
                if (entry.Kind == ModAuthoredKind.GdbRecord && entry.RecordHash != 0)
                {
                    string normSubPath = ModLoadOrder.Normalize(entry.ContainerSubPath);

                    // A finding matches on hash, and on normalized database path when both sides
                    // have one. An empty path on either side matches any file. The mod must appear
                    // among the losers, compared without case.
                    var findings = recordConflicts.FindAll(c =>
                        c.RecordHash == entry.RecordHash &&
                        (string.IsNullOrEmpty(normSubPath) || string.IsNullOrEmpty(c.DatabaseSubPath) || string.Equals(ModLoadOrder.Normalize(c.DatabaseSubPath), normSubPath, StringComparison.OrdinalIgnoreCase)) &&
                        c.LoserMods.Contains(modName, StringComparer.OrdinalIgnoreCase));

                    if (findings.Count > 0)
                    {
                        losingRecords.Add(entry.RecordHash);

                        var winners = new List<string>();
                        foreach (var f in findings)
                        {
                            if (!string.IsNullOrEmpty(f.WinnerMod) && !winners.Contains(f.WinnerMod, StringComparer.OrdinalIgnoreCase))
                                winners.Add(f.WinnerMod);
                        }

                        // Winners are ordered by their enabled-list position, and names missing
                        // from the list sort last. Example: order A,B,C with winners C and A gives
                        // "'A', 'C'".
                        winners.Sort((a, b) =>
                        {
                            int pA = order.Enabled.FindIndex(m => m.Equals(a, StringComparison.OrdinalIgnoreCase));
                            int pB = order.Enabled.FindIndex(m => m.Equals(b, StringComparison.OrdinalIgnoreCase));
                            return (pA < 0 ? int.MaxValue : pA).CompareTo(pB < 0 ? int.MaxValue : pB);
                        });

                        foreach (var w in winners)
                        {
                            if (!overridingModNames.Contains(w, StringComparer.OrdinalIgnoreCase))
                                overridingModNames.Add(w);
                        }

                        // The phrase check stops a second note from being added if Details already
                        // carries one.
                        if (!entry.Details.Contains("Overridden by", StringComparison.OrdinalIgnoreCase))
                        {
                            var winnerStr = string.Join(", ", winners.Select(w => $"'{w}'"));
                            entry.Details = entry.Details + $" (⚠ Overridden by {winnerStr})";
                        }
                    }
                }
                else if (entry.Kind == ModAuthoredKind.BabelString && !string.IsNullOrEmpty(entry.PathOrKey))
                {
                    // Text conflicts are matched on the row key alone, ignoring case; no file path
                    // is involved.
                    var findings = rowConflicts.FindAll(rc =>
                        string.Equals(rc.Conflict.Key, entry.PathOrKey, StringComparison.OrdinalIgnoreCase) &&
                        rc.Conflict.Losers.Contains(modName, StringComparer.OrdinalIgnoreCase));

                    if (findings.Count > 0)
                    {
                        losingRows.Add(entry.PathOrKey);

                        var winners = new List<string>();
                        foreach (var f in findings)
                        {
                            if (!string.IsNullOrEmpty(f.Conflict.Winner) && !winners.Contains(f.Conflict.Winner, StringComparer.OrdinalIgnoreCase))
                                winners.Add(f.Conflict.Winner);
                        }

                        winners.Sort((a, b) =>
                        {
                            int pA = order.Enabled.FindIndex(m => m.Equals(a, StringComparison.OrdinalIgnoreCase));
                            int pB = order.Enabled.FindIndex(m => m.Equals(b, StringComparison.OrdinalIgnoreCase));
                            return (pA < 0 ? int.MaxValue : pA).CompareTo(pB < 0 ? int.MaxValue : pB);
                        });

                        foreach (var w in winners)
                        {
                            if (!overridingModNames.Contains(w, StringComparer.OrdinalIgnoreCase))
                                overridingModNames.Add(w);
                        }

                        if (!entry.Details.Contains("Overridden by", StringComparison.OrdinalIgnoreCase))
                        {
                            var winnerStr = string.Join(", ", winners.Select(w => $"'{w}'"));
                            entry.Details = entry.Details + $" (⚠ Overridden by {winnerStr})";
                        }
                    }
                }
            }

            // A second pass over every conflict, not just the scanned entries, still counts losses
            // for records absent from the summary, for example when the package failed to open.
            // The hash sets keep overlaps from being counted twice.
            foreach (var c in recordConflicts)
            {
                if (c.LoserMods.Contains(modName, StringComparer.OrdinalIgnoreCase))
                {
                    losingRecords.Add(c.RecordHash);
                    if (!string.IsNullOrEmpty(c.WinnerMod) && !overridingModNames.Contains(c.WinnerMod, StringComparer.OrdinalIgnoreCase))
                        overridingModNames.Add(c.WinnerMod);
                }
            }

            foreach (var (_, rc) in rowConflicts)
            {
                if (rc.Losers.Contains(modName, StringComparer.OrdinalIgnoreCase))
                {
                    losingRows.Add(rc.Key);
                    if (!string.IsNullOrEmpty(rc.Winner) && !overridingModNames.Contains(rc.Winner, StringComparer.OrdinalIgnoreCase))
                        overridingModNames.Add(rc.Winner);
                }
            }

            // Example: two distinct lost hashes plus one lost key give "⚠ 3 collisions overridden
            // by …".
            int losingCount = losingRecords.Count + losingRows.Count;

            if (losingCount > 0)
            {
                // HasConflicts becomes true only in this losing branch; winning collisions below
                // leave it false.
                summary.HasConflicts = true;
                overridingModNames.Sort((a, b) =>
                {
                    int pA = order.Enabled.FindIndex(m => m.Equals(a, StringComparison.OrdinalIgnoreCase));
                    int pB = order.Enabled.FindIndex(m => m.Equals(b, StringComparison.OrdinalIgnoreCase));
                    return (pA < 0 ? int.MaxValue : pA).CompareTo(pB < 0 ? int.MaxValue : pB);
                });

                string collStr = losingCount == 1 ? "collision" : "collisions";
                // A single winner is named inline. Several winners are counted and then listed in
                // load order.
                if (overridingModNames.Count == 1)
                {
                    summary.ConflictStatusText = $"⚠ {losingCount} {collStr} overridden by '{overridingModNames[0]}' higher in load order";
                }
                else
                {
                    var joinedList = string.Join(", ", overridingModNames.Select(n => $"'{n}'"));
                    summary.ConflictStatusText = $"⚠ {losingCount} {collStr} overridden by {overridingModNames.Count} higher-priority mods ({joinedList})";
                }
            }
            else
            {
                // ── 2. If we don't lose anything, check if we actually win conflicts ──
                var winningRecords = new HashSet<uint>();
                // This winning pass runs only when nothing was lost. It collects hashes and keys
                // where this mod is the winner, plus the distinct mods it beat.
                var winningRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var losingModNames = new List<string>();

                foreach (var c in recordConflicts)
                {
                    if (string.Equals(c.WinnerMod, modName, StringComparison.OrdinalIgnoreCase))
                    {
                        winningRecords.Add(c.RecordHash);
                        foreach (var loser in c.LoserMods)
                        {
                            if (!losingModNames.Contains(loser, StringComparer.OrdinalIgnoreCase))
                                losingModNames.Add(loser);
                        }
                    }
                }

                foreach (var (_, rc) in rowConflicts)
                {
                    if (string.Equals(rc.Winner, modName, StringComparison.OrdinalIgnoreCase))
                    {
                        winningRows.Add(rc.Key);
                        foreach (var loser in rc.Losers)
                        {
                            if (!losingModNames.Contains(loser, StringComparer.OrdinalIgnoreCase))
                                losingModNames.Add(loser);
                        }
                    }
                }

                int winningCount = winningRecords.Count + winningRows.Count;
                // Winning every collision is not treated as a conflict, so the flag stays false
                // while the status text still reports the wins.
                summary.HasConflicts = false;

                if (winningCount > 0)
                {
                    losingModNames.Sort((a, b) =>
                    {
                        int pA = order.Enabled.FindIndex(m => m.Equals(a, StringComparison.OrdinalIgnoreCase));
                        int pB = order.Enabled.FindIndex(m => m.Equals(b, StringComparison.OrdinalIgnoreCase));
                        return (pA < 0 ? int.MaxValue : pA).CompareTo(pB < 0 ? int.MaxValue : pB);
                    });

                    // Example: one won record that beat two mods gives "✓ Priority Mod: 1
                    // collision resolved in favor of this mod (overrides 'X', 'Y')".
                    string collStr = winningCount == 1 ? "collision" : "collisions";
                    if (losingModNames.Count == 1)
                    {
                        summary.ConflictStatusText = $"✓ Priority Mod: {winningCount} {collStr} resolved in favor of this mod (overrides '{losingModNames[0]}')";
                    }
                    else
                    {
                        var joinedList = string.Join(", ", losingModNames.Select(n => $"'{n}'"));
                        summary.ConflictStatusText = $"✓ Priority Mod: {winningCount} {collStr} resolved in favor of this mod (overrides {joinedList})";
                    }
                }
                else if (priorityIndex == 0)
                {
                    // Reached when there are no collisions at all and the mod is first in the
                    // enabled list.
                    summary.ConflictStatusText = "✓ No Conflicts (Highest priority in load order)";
                }
                else
                {
                    // Example: enabled position 3 gives "Checked against 3 higher priority
                    // mod(s)".
                    summary.ConflictStatusText = $"✓ No Conflicts (Checked against {priorityIndex} higher priority mod(s))";
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from reading the load order or detecting conflicts becomes status
            // text; HasConflicts is not changed here.
            summary.ConflictStatusText = "Conflict check unavailable: " + ex.Message;
        }
    }

    /// <summary>
    /// Removes one record from one title-update file in the package. It reads the file's bytes,
    /// closes the package, removes the entry and its name, then writes the file back, or removes it
    /// if it is now empty. On failure it returns false with error set.
    /// </summary>
    public static bool RevertGdbRecord(string modsRoot, string modName, string tuSubPath, uint recordHash, out string error)
    {
        error = string.Empty;
        var pkgPath = Path.Combine(modsRoot, modName + ModWorkspace.PackageExtension);
        // The package path is built exactly as in ScanMod, so a record shown by the scan reverts
        // against the same package.
        if (!File.Exists(pkgPath)) { error = "Package not found: " + pkgPath; return false; }

        // Open package, read TU file, remove record, save, and update package
        byte[]? tuBytes = null;
        // The using block releases the package before IncrementalSync rewrites the same path
        // further down.
        if (F2ModPackage.TryOpen(pkgPath, out var pkg, out var openError) && pkg != null)
        {
            using (pkg)
            {
                if (pkg.TryGetEntry(tuSubPath, out var tuEntry) && tuEntry != null)
                    tuBytes = pkg.ReadEntryBytes(tuEntry);
            }
        }
        else
        {
            error = openError; return false;
        }

        // A missing entry and an empty entry give the same error, since there is no database to
        // edit in either case.
        if (tuBytes == null || tuBytes.Length == 0)
        {
            error = "Title Update entry '" + tuSubPath + "' not found in package."; return false;
        }

        var patchDb = GdbPatchBuilder.LoadOrCreatePatchDatabase(tuBytes);
        // Returns false with an error when the hash is not in this TU file. Nothing is written in
        // that case.
        if (!GdbPatchBuilder.RemoveEntry(patchDb, recordHash))
        {
            error = $"Record 0x{recordHash:X8} was not found in patch database.";
            return false;
        }

        // Also drop the record from the patch names dictionary
        patchDb.Names.Remove(recordHash);

        // The record's name was dropped from the patch's name table just above, so a later scan
        // cannot pick up a name for a record the file no longer has.
        var saveEntries = new List<(string, byte[])>();
        var removeSubPaths = new List<string>();

        // A database with no entries left is removed from the package instead of being written
        // back as an empty file.
        if (patchDb.Entries.Count > 0)
        {
            saveEntries.Add((tuSubPath, GdbWriter.Serialize(patchDb)));
        }
        else
        {
            removeSubPaths.Add(tuSubPath);
        }

        // Only this one sub path is written or removed; the other entries are handed to
        // IncrementalSync unchanged.
        if (!F2ModPackage.IncrementalSync(pkgPath, saveEntries, removeSubPaths, null, null))
        {
            error = "IncrementalSync failed to update package."; return false;
        }

        return true;
    }

    /// <summary>
    /// Removes one localized text key from the package's CSV overlay, using the same read, close
    /// and rewrite order as RevertGdbRecord.
    /// </summary>
    public static bool RevertBabelString(string modsRoot, string modName, string rowKey, out string error)
    {
        error = string.Empty;
        var pkgPath = Path.Combine(modsRoot, modName + ModWorkspace.PackageExtension);
        if (!File.Exists(pkgPath)) { error = "Package not found: " + pkgPath; return false; }

        byte[]? csvBytes = null;
        if (F2ModPackage.TryOpen(pkgPath, out var pkg, out var openError) && pkg != null)
        {
            using (pkg)
            {
                if (pkg.TryGetEntry(BabelSubPath, out var entry) && entry != null)
                    csvBytes = pkg.ReadEntryBytes(entry);
            }
        }
        else { error = openError; return false; }

        // A missing entry and an empty entry are both reported as "not found".
        if (csvBytes == null || csvBytes.Length == 0)
        {
            error = "book.babel.csv not found in package."; return false;
        }

        string text = Encoding.UTF8.GetString(csvBytes);
        var rows = BabelOverlay.ParseCsv(text, new List<string>());
        // Every row with this key is removed, ignoring case, so duplicate rows for one key all go
        // at once. Zero matches is an error and nothing is written.
        int removed = rows.RemoveAll(r => r.Key.Equals(rowKey, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
        {
            error = "Key '" + rowKey + "' was not found in book.babel.csv."; return false;
        }

        var saveEntries = new List<(string, byte[])>();
        var removeSubPaths = new List<string>();

        // Remaining rows are rewritten as a header comment line followed by one "key,value" line
        // per row, with AppendLine's platform line ending.
        if (rows.Count > 0)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Peldelix Babel Text Overlays");
            foreach (var r in rows)
            {
                sb.AppendLine($"{r.Key},{r.Value}");
            }
            saveEntries.Add((BabelSubPath, Encoding.UTF8.GetBytes(sb.ToString())));
        }
        else
        {
            // Once the last row is removed, the CSV entry itself is dropped from the package.
            removeSubPaths.Add(BabelSubPath);
        }

        // The only write happens here; if it fails, the package is left to IncrementalSync's own
        // handling and the method reports failure.
        if (!F2ModPackage.IncrementalSync(pkgPath, saveEntries, removeSubPaths, null, null))
        {
            error = "IncrementalSync failed to update book.babel.csv."; return false;
        }

        return true;
    }
}
