using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Peldelix.Mods;

/// <summary>
/// The list of an installed mod's files, as the paths they take in the game once mounted, and the
/// stamp of the package they were read from. The list is read again only when the stamp moves.
/// </summary>
public sealed class ModManifest
{
    public string Stamp = string.Empty;
    public List<ResolvedEntry> Entries = new();

    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, ModManifest> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// The manifest of an install, rebuilt from its package (or its folder) when the stamp no
    /// longer matches the one it was built under.
    /// </summary>
    public static ModManifest EnsureCurrent(ModInstall install)
    {
        var root = File.Exists(install.PackagePath) ? install.PackagePath : install.Root;
        var stamp = ComputeStamp(root);
        lock (CacheLock)
        {
            if (Cache.TryGetValue(root, out var known) && known.Stamp == stamp)
            {
                return known;
            }
        }

        var manifest = new ModManifest { Stamp = stamp };
        if (File.Exists(root))
        {
            if (F2ModPackage.TryOpen(root, out var package, out _) && package != null)
            {
                using (package)
                {
                    foreach (var entry in package.Entries)
                    {
                        Add(manifest.Entries, entry.Path);
                    }
                }
            }
        }
        else if (Directory.Exists(root))
        {
            foreach (var file in EnumerateAssets(root))
            {
                var relative = Path.GetRelativePath(root, file);
                if (relative is ModWorkspace.ModMetadataFilename or ModWorkspace.ModManifestFilename)
                {
                    continue;
                }
                Add(manifest.Entries, relative);
            }
        }
        manifest.Entries.Sort((left, right) => string.CompareOrdinal(left.Path, right.Path));

        lock (CacheLock)
        {
            Cache[root] = manifest;
        }
        return manifest;
    }

    // The mounted path of one file: "files/" dropped, database csv patches merged into their .tu
    // path, and .babel.csv row files under the table they fill.
    private static void Add(List<ResolvedEntry> entries, string path)
    {
        var normalized = ModLoadOrder.Normalize(path);
        if (normalized.StartsWith("files/", StringComparison.Ordinal))
        {
            normalized = normalized["files/".Length..];
        }
        if (normalized.Length == 0)
        {
            return;
        }

        var tu = Peldelix.Gdb.GdbPatchCompositor.PatchSubPathOf(normalized);
        var entry = tu.Length != 0
            ? new ResolvedEntry { Path = tu, Kind = ResolvedEntry.KindTu }
            : normalized.EndsWith(".babel.csv", StringComparison.Ordinal)
                ? new ResolvedEntry { Path = normalized[..^".csv".Length], Kind = ResolvedEntry.KindRows }
                : new ResolvedEntry { Path = normalized, Kind = ResolvedEntry.KindOverride };
        // A .gdb.csv and a .gdb.tu of one database are one entry.
        if (entries.Exists(e => e.Path == entry.Path && e.Kind == entry.Kind))
        {
            return;
        }
        entries.Add(entry);
    }

    /// <summary>
    /// Every file under a mod's asset folder, in ordinal order so a scan reads the same on every
    /// machine.
    /// </summary>
    public static IEnumerable<string> EnumerateAssets(string root)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            return Array.Empty<string>();
        }
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }

    /// <summary>
    /// The size and last write time of a package (or of a folder's newest file), which change
    /// whenever it is rewritten; empty when it cannot be read.
    /// </summary>
    public static string ComputeStamp(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                return info.Length.ToString(CultureInfo.InvariantCulture) + ":"
                    + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            if (Directory.Exists(path))
            {
                long size = 0, newest = 0;
                var count = 0;
                foreach (var file in EnumerateAssets(path))
                {
                    var info = new FileInfo(file);
                    size += info.Length;
                    newest = Math.Max(newest, info.LastWriteTimeUtc.Ticks);
                    count++;
                }
                return count.ToString(CultureInfo.InvariantCulture) + ":" + size.ToString(CultureInfo.InvariantCulture)
                    + ":" + newest.ToString(CultureInfo.InvariantCulture);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return string.Empty;
    }
}
