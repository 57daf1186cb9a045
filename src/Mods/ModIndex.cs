/*
 * Works out which mod owns each virtual file for a run and writes that settlement to
 * resolved.json. ResolveOverlays turns the enabled mod order into the overlay list used for
 * mounting, and ToMountOverlays reduces it to name and root pairs. Predict computes the winners
 * from manifests alone and applies path pins. Build reads the same kind of entries back from a
 * mounted BnkFileSystem. Tally turns entries, plus any record and text-row conflicts, into per-mod
 * counters. WriteReport serialises the overlays, entries and row merges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Peldelix.Bnk;
using Peldelix.Core;

namespace Peldelix.Mods;

/// <summary>
/// One mod's overlay source; ModImageOverlays reads PackagePath when it is set and AssetRoot
/// otherwise.
/// </summary>
public sealed class ModOverlay
{
    public required string Name { get; init; }
    public required string AssetRoot { get; init; }
    public string PackagePath { get; init; } = string.Empty;
}

/// <summary>
/// One settled path. Shadowed lists the earlier touchers it displaced, nearest first in Predict;
/// Build writes "game" for a base-game layer. The Kind strings go into the report as they are.
/// </summary>
public sealed class ResolvedEntry
{
    public const string KindOverride = "override";
    public const string KindAddition = "addition";
    public const string KindRows = "rows";
    public const string KindTu = "tu";

    public string Path = string.Empty;
    public string Owner = string.Empty;
    public string Kind = string.Empty;
    public List<string> Shadowed = new();
}

/// <summary>
/// Counters for one mod. Conflicts counts both won and lost collisions, Lost only the lost ones,
/// and OverriddenRecords only losses from database record conflicts.
/// </summary>
public sealed class ModTally
{
    public int Overrides;
    public int Additions;
    public int Rows;
    public int Tu;
    public int Conflicts;
    public int Lost;
    public int OverriddenRecords;

    public List<string> ConflictDetails { get; } = new();
    public List<string> WonConflictDetails { get; } = new();
}

// The mod run-plan: one winner per path, decided once from the load order, and
// the deterministic resolved.json that shows the whole settlement.
//
// The winner order is the one committed decision: overlays are written
// lowest-priority first, so the virtual filesystem's last-writer-wins step makes
// the mod that manager order calls highest win, independently of the order mods
// were installed in.
//
// resolved.json deliberately carries no timestamp in its settlement lines and no
// machine state: two runs over the same order produce byte-identical winners. Only
// the "generated" stamp changes, and it says so.
public static class ModIndex
{
    public const string ReportFilename = "resolved.json";

    /// <summary>
    /// The mods that will overlay the game this run, lowest priority first, in
    /// the order their files must be written: the last entry is the highest
    /// priority, so it is the last writer and wins.
    /// Only installs whose package file exists overlay, from the package itself.
    /// </summary>
    public static List<ModOverlay> ResolveOverlays(
        string modsRoot,
        ModLoadOrder order,
        IReadOnlyList<ModInstall> installs)
    {
        var overlays = new List<ModOverlay>();
        // With no mods root there is nothing to overlay, and the order and installs are not looked
        // at.
        if (string.IsNullOrEmpty(modsRoot))
        {
            return overlays;
        }

        // Enabled is highest priority first; overlays are written lowest first,
        // so walk it backwards. The last writer wins.
        for (var i = order.Enabled.Count - 1; i >= 0; i--)
        {
            var name = order.Enabled[i];
            ModInstall? install = null;
            // The first install whose name matches, ignoring case, is taken; an enabled name with
            // no install is skipped.
            foreach (var candidate in installs)
            {
                if (string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    install = candidate;
                    break;
                }
            }
            if (install == null)
            {
                continue;
            }

            var package = install.PackagePath;
            // Installs whose package file is missing are left out, so they appear neither in the
            // mount nor in the report's order list. With Enabled [A, B, C], the result is [C, B,
            // A], and A is written last.
            if (File.Exists(package))
            {
                overlays.Add(new ModOverlay
                {
                    Name = install.Name,
                    PackagePath = package,
                    AssetRoot = package,
                });
            }
        }

        return overlays;
    }

    /// <summary>
    /// Convenience for the mount step: the order and the installs are settled
    /// once, here, so the overlay list is the exact one resolved.json will narrate.
    /// </summary>
    public static List<ModOverlay> ResolveOverlays(string modsRoot, out ModLoadOrder order)
    {
        // ModSession.Resolve settles the order and the installs in one call; both the out
        // parameter and the overlay list come from that single result.
        var (settled, installs) = ModSession.Resolve(modsRoot);
        order = settled;
        return ResolveOverlays(modsRoot, settled, installs);
    }

    /// <summary>
    /// The mount steps want roots; the index and the manifest build want the
    /// named overlays. They are the same list, so build both from one.
    /// </summary>
    public static List<(string Name, string Root)> ToMountOverlays(IReadOnlyList<ModOverlay> overlays)
    {
        // Preserves the overlay order, so the mount still writes the lowest priority first.
        var roots = new List<(string Name, string Root)>(overlays.Count);
        foreach (var overlay in overlays)
        {
            roots.Add((overlay.Name, overlay.AssetRoot));
        }

        return roots;
    }

    /// <summary>
    /// The run plan from manifests, without mounting.
    /// </summary>
    public static List<ResolvedEntry> Predict(
        ModLoadOrder order,
        IReadOnlyList<ModInstall> installs)
    {
        // Paths match without regard to case, so "UI/a.tex" and "ui/a.tex" settle as one entry.
        var winners = new Dictionary<string, ResolvedEntry>(StringComparer.OrdinalIgnoreCase);

        // Lowest priority first: each higher mod settles over the last, and
        // every overwritten toucher stays in the conflict detail.
        for (var i = order.Enabled.Count - 1; i >= 0; i--)
        {
            var name = order.Enabled[i];
            ModInstall? install = null;
            foreach (var candidate in installs)
            {
                if (string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    install = candidate;
                    break;
                }
            }
            if (install == null)
            {
                continue;
            }

            foreach (var entry in ModManifest.EnsureCurrent(install).Entries)
            {
                // For text-table and rows entries, a later mod only takes over Owner and Kind;
                // nothing is pushed onto Shadowed, so these entries never record a displaced
                // toucher.
                if (entry.Kind == ResolvedEntry.KindTu || entry.Kind == ResolvedEntry.KindRows)
                {
                    if (winners.TryGetValue(entry.Path, out var existing))
                    {
                        existing.Owner = install.Name;
                        existing.Kind = entry.Kind;
                    }
                    else
                    {
                        winners[entry.Path] = new ResolvedEntry
                        {
                            Path = entry.Path,
                            Owner = install.Name,
                            Kind = entry.Kind,
                        };
                    }
                    continue;
                }

                // With Enabled [A, B, C], the walk is C, B, A. For a path all three touch, C
                // creates the entry, B gives Shadowed [C], and A gives Shadowed [B, C] with owner
                // A.
                if (winners.TryGetValue(entry.Path, out var current))
                {
                    current.Shadowed.Insert(0, current.Owner);
                    current.Owner = install.Name;
                    current.Kind = entry.Kind == ResolvedEntry.KindRows ? ResolvedEntry.KindRows : current.Kind;
                }
                else
                {
                    // Rows and text-table entries have already continued above, so a new winner
                    // made here is recorded as override.
                    winners[entry.Path] = new ResolvedEntry
                    {
                        Path = entry.Path,
                        Owner = install.Name,
                        Kind = entry.Kind == ResolvedEntry.KindRows
                            ? ResolvedEntry.KindRows
                            : ResolvedEntry.KindOverride,
                    };
                }
            }
        }

        // Pins run after every mod has settled, so they override the load order for single paths.
        foreach (var (path, owner) in order.Pins)
        {
            // A pin for a path no mod touched, or for the mod that already won, changes nothing.
            if (!winners.TryGetValue(path, out var current) ||
                string.Equals(current.Owner, owner, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // A pin only matters if that mod touched the path at all.
            var previous = current.Shadowed.FindIndex(name =>
                string.Equals(name, owner, StringComparison.OrdinalIgnoreCase));
            if (previous < 0)
            {
                continue;
            }
            // The pinned mod leaves the chain; the displaced winner goes to
            // its front.
            current.Shadowed.RemoveAt(previous);
            current.Shadowed.Insert(0, current.Owner);
            current.Owner = owner;
        }

        var ordered = new List<ResolvedEntry>(winners.Values);
        // An ordinal sort keeps the list in the same order from run to run, even though the
        // dictionary's own order is not fixed.
        ordered.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));
        return ordered;
    }

    /// <summary>
    /// Builds the plan from the winners actually mounted.
    /// </summary>
    public static List<ResolvedEntry> Build(BnkFileSystem filesystem)
    {
        var entries = new List<ResolvedEntry>();
        // Files whose owner and every shadowed layer are base game are skipped; only paths some
        // mod touched are listed.
        foreach (var file in filesystem.EnumerateAllFiles())
        {
            // An empty SourceMod means the layer comes from the game itself.
            var owned = file.SourceMod.Length != 0;
            var modded = owned;
            if (!modded)
            {
                foreach (var previous in file.Shadowed)
                {
                    if (previous.SourceMod.Length != 0)
                    {
                        modded = true;
                        break;
                    }
                }
            }
            if (!modded)
            {
                continue;
            }

            // Kind is chosen in order: a ".gdb.tu" path is text-table data, a "<rows:" source is
            // rows, then override if the game still owns the path or a game copy was shadowed,
            // else addition. A mod file that displaced only another mod's new file is an addition.
            var entry = new ResolvedEntry
            {
                Path = file.VirtualPath,
                Owner = file.SourceMod,
                Kind = file.VirtualPath.EndsWith(".gdb.tu", StringComparison.OrdinalIgnoreCase)
                    ? ResolvedEntry.KindTu
                    : file.SourceArchivePath.StartsWith("<rows:", StringComparison.OrdinalIgnoreCase)
                        ? ResolvedEntry.KindRows
                        : !owned || HasGameSource(file)
                            ? ResolvedEntry.KindOverride
                            : ResolvedEntry.KindAddition,
            };

            foreach (var previous in file.Shadowed)
            {
                // Chain order follows the filesystem's own Shadowed list, with "game" standing in
                // for base-game layers.
                entry.Shadowed.Add(previous.SourceMod.Length != 0 ? previous.SourceMod : "game");
            }
            entries.Add(entry);
        }

        entries.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));
        return entries;
    }

    /// <summary>
    /// Per-mod counters. A file shadowed by several mods counts against every
    /// one of them.
    /// </summary>
    public static Dictionary<string, ModTally> Tally(
        IReadOnlyList<ResolvedEntry> entries,
        IReadOnlyList<Gdb.GdbRecordConflict>? recordConflicts = null,
        IReadOnlyList<(string Table, RowConflict Detail)>? rowConflicts = null)
    {
        var tallies = new Dictionary<string, ModTally>(StringComparer.OrdinalIgnoreCase);
        // Creates a mod's tally the first time that mod is named, so mods that never appear get no
        // entry.
        ModTally For(string name)
        {
            if (!tallies.TryGetValue(name, out var tally))
            {
                tally = new ModTally();
                tallies[name] = tally;
            }
            return tally;
        }

        foreach (var entry in entries)
        {
            // Counts the owner plus every non-game shadowed mod. Owner A with Shadowed [B, game]
            // gives 2, so A gains a won conflict and B a lost one.
            var toucherCount = entry.Owner.Length != 0 ? 1 : 0;
            foreach (var name in entry.Shadowed)
            {
                if (name != "game")
                {
                    toucherCount++;
                }
            }

            if (entry.Owner.Length != 0)
            {
                var tally = For(entry.Owner);
                switch (entry.Kind)
                {
                    case ResolvedEntry.KindAddition:
                        tally.Additions++;
                        break;
                    case ResolvedEntry.KindRows:
                        tally.Rows++;
                        break;
                    case ResolvedEntry.KindTu:
                        tally.Tu++;
                        break;
                    default:
                        tally.Overrides++;
                        break;
                }

                // A conflict is any mod another mod touched, won or lost. The
                // detail lines record who it collided with so the user can look.
                if (toucherCount > 1)
                {
                    tally.Conflicts++;
                    var others = entry.Shadowed.FindAll(s => s != "game");
                    if (others.Count > 0)
                    {
                        tally.WonConflictDetails.Add($"File '{entry.Path}' (overrode '{string.Join(", ", others)}')");
                    }
                }
            }

            // Each mod in the chain is charged one conflict and one loss for this path, however
            // deep in the chain it sits.
            foreach (var shadowed in entry.Shadowed)
            {
                if (shadowed == "game")
                {
                    continue;
                }

                var tally = For(shadowed);
                tally.Conflicts++;
                tally.Lost++;
                tally.ConflictDetails.Add($"File '{entry.Path}' overridden by '{entry.Owner}'");
            }
        }

        // A record conflict gives its winner one conflict, and each loser one conflict, one loss
        // and one overridden record. The detail names the property when there is one.
        if (recordConflicts != null)
        {
            foreach (var conflict in recordConflicts)
            {
                if (!string.IsNullOrEmpty(conflict.WinnerMod))
                {
                    var tally = For(conflict.WinnerMod);
                    tally.Conflicts++;
                    
                    var wonDetail = !string.IsNullOrEmpty(conflict.PropertyName)
                        ? $"{conflict.PropertyName} on {conflict.RecordName} in {conflict.DatabaseSubPath} (overrode '{string.Join(", ", conflict.LoserMods)}')"
                        : $"{conflict.RecordName} in {conflict.DatabaseSubPath} (overrode '{string.Join(", ", conflict.LoserMods)}')";
                    tally.WonConflictDetails.Add(wonDetail);
                }

                foreach (var loser in conflict.LoserMods)
                {
                    var tally = For(loser);
                    tally.Conflicts++;
                    tally.Lost++; // Retained for stats to be consistent
                    tally.OverriddenRecords++;
                    
                    var lostDetail = !string.IsNullOrEmpty(conflict.PropertyName)
                        ? $"{conflict.PropertyName} on {conflict.RecordName} in {conflict.DatabaseSubPath} (overridden by '{conflict.WinnerMod}')"
                        : $"{conflict.RecordName} in {conflict.DatabaseSubPath} (overridden by '{conflict.WinnerMod}')";
                    tally.ConflictDetails.Add(lostDetail);
                }
            }
        }

        // Text-row conflicts are counted like record conflicts, except they do not add to
        // OverriddenRecords.
        if (rowConflicts != null)
        {
            foreach (var (tableName, detail) in rowConflicts)
            {
                if (!string.IsNullOrEmpty(detail.Winner))
                {
                    var tally = For(detail.Winner);
                    tally.Conflicts++;
                    tally.WonConflictDetails.Add($"Text tag '{detail.Key}' in {tableName} (overrode '{string.Join(", ", detail.Losers)}')");
                }

                foreach (var loser in detail.Losers)
                {
                    var tally = For(loser);
                    tally.Conflicts++;
                    tally.Lost++; // Retained for stats to be consistent
                    tally.ConflictDetails.Add($"Text tag '{detail.Key}' in {tableName} (overridden by '{detail.Winner}')");
                }
            }
        }

        return tallies;
    }

    public static bool WriteReport(
        string path,
        string gameDirectory,
        IReadOnlyList<ModOverlay> overlays,
        IReadOnlyList<ResolvedEntry> entries,
        IReadOnlyList<RowMerge> merges,
        out string error)
    {
        error = string.Empty;
        try
        {
            // A report path with no folder part is written to the current directory without
            // creating anything.
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Only file entries feed these counts; record and row conflicts are not passed in, so
            // the report's numbers leave them out.
            var tallies = Tally(entries);

            // Settlement lines only: no timestamps, no machine state. The one
            // volatile value is the generated stamp at the top, which says what
            // it is for.
            using var stream = new MemoryStream();
            using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                json.WriteStartObject();
                json.WriteString("generated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                json.WriteString("game", gameDirectory);

                json.WriteStartArray("order");
                // Overlays are stored lowest priority first; walking them backwards lists the
                // highest priority mod first, as the manager orders them. A mod that touched no
                // path has no tally and gets only its name and root.
                for (var i = overlays.Count - 1; i >= 0; i--)
                {
                    var overlay = overlays[i];
                    json.WriteStartObject();
                    json.WriteString("name", overlay.Name);
                    json.WriteString("root", overlay.AssetRoot);
                    if (tallies.TryGetValue(overlay.Name, out var tally))
                    {
                        json.WriteNumber("overrides", tally.Overrides);
                        json.WriteNumber("additions", tally.Additions);
                        json.WriteNumber("rows", tally.Rows);
                        json.WriteNumber("conflicts", tally.Conflicts);
                        json.WriteNumber("lost", tally.Lost);
                    }
                    json.WriteEndObject();
                }
                json.WriteEndArray();

                json.WriteStartArray("entries");
                foreach (var entry in entries)
                {
                    json.WriteStartObject();
                    json.WriteString("path", entry.Path);
                    // An empty owner means the game kept the path although some mod touched it.
                    json.WriteString("owner", entry.Owner.Length != 0 ? entry.Owner : "game");
                    json.WriteString("kind", entry.Kind);
                    json.WriteStartArray("shadowed");
                    foreach (var name in entry.Shadowed)
                    {
                        json.WriteStringValue(name);
                    }
                    json.WriteEndArray();
                    json.WriteEndObject();
                }
                json.WriteEndArray();

                json.WriteStartArray("rows");
                foreach (var merge in merges)
                {
                    json.WriteStartObject();
                    json.WriteString("table", merge.Table);
                    json.WriteNumber("applied", merge.Applied);
                    json.WriteStartArray("contributors");
                    foreach (var name in merge.Contributors)
                    {
                        json.WriteStringValue(name);
                    }
                    json.WriteEndArray();
                    json.WriteStartArray("conflicts");
                    foreach (var conflict in merge.Conflicts)
                    {
                        json.WriteStartObject();
                        json.WriteString("key", conflict.Key);
                        json.WriteString("winner", conflict.Winner);
                        json.WriteStartArray("lost");
                        foreach (var name in conflict.Losers)
                        {
                            json.WriteStringValue(name);
                        }
                        json.WriteEndArray();
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                    json.WriteStartArray("refused");
                    foreach (var refused in merge.Errors)
                    {
                        json.WriteStringValue(refused);
                    }
                    json.WriteEndArray();
                    // The three added arrays are written together, or not at all when all three
                    // are empty.
                    if (merge.AddedEntries.Count != 0 || merge.AddedProperties.Count != 0 || merge.Materialised.Count != 0)
                    {
                        json.WriteStartArray("added_entries");
                        foreach (var name in merge.AddedEntries)
                        {
                            json.WriteStringValue(name);
                        }
                        json.WriteEndArray();
                        json.WriteStartArray("added_properties");
                        foreach (var name in merge.AddedProperties)
                        {
                            json.WriteStringValue(name);
                        }
                        json.WriteEndArray();
                        json.WriteStartArray("materialised");
                        foreach (var name in merge.Materialised)
                        {
                            json.WriteStringValue(name);
                        }
                        json.WriteEndArray();
                    }
                    json.WriteEndObject();
                }
                json.WriteEndArray();

                json.WriteEndObject();
            }

            File.WriteAllBytes(path, stream.ToArray());
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, from creating the folder to writing the file, returns false with the
            // exception message in error.
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// True when any shadowed layer comes from the game; Build uses this to tell an override from
    /// an addition.
    /// </summary>
    private static bool HasGameSource(BnkFile file)
    {
        foreach (var previous in file.Shadowed)
        {
            if (previous.SourceMod.Length == 0)
            {
                return true;
            }
        }
        return false;
    }
}
