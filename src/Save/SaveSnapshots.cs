using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Peldelix.Save;

/// <summary>
/// Disk level of the save snapshots: what a snapshot is, how it is written, and how one comes to be
/// the live save. Pure file work, so all of it tests without a game running.
///
/// A save folder must sit inside a `00000001` folder. Its snapshots live two levels up, in a folder
/// of their own named after the save folder:
///
///   peldelix-snapshots/{save folder}/{key}/mainsave.bin         a held snapshot
///   peldelix-snapshots/{save folder}/{key}/failquestsave.bin
///   peldelix-snapshots/{save folder}/{key}/peldelix_snapshot.txt   unix time of the capture, and nothing else
///   peldelix-snapshots/{save folder}/.held/                     the slot's own files while a snapshot is staged
///
/// Selection copies the held snapshot over the real files and keeps the slot's own files aside,
/// so that <see cref="Restore"/> can put them back.
/// </summary>
public static class SaveSnapshots
{
    /// <summary>The folder that holds the snapshots, beside the numbered folders.</summary>
    public const string FolderName = "peldelix-snapshots";

    /// <summary>The folder that holds the slot's own files while a snapshot is staged over them.</summary>
    public const string HeldName = ".held";

    /// <summary>A snapshot's timestamp, in unix seconds.</summary>
    public const string TakenName = "peldelix_snapshot.txt";

    /// <summary>The swap's [name, length, last-write ticks] for every staged file, one per line.</summary>
    public const string ManifestName = "staged.tsv";

    /// <summary>The two save files, by name.</summary>
    public const string MainSave = "mainsave.bin";

    public const string FailQuestSave = "failquestsave.bin";

    /// <summary>
    /// Keys are the same on every platform, so one that cannot become a single path name beside
    /// `mainsave.bin` is refused rather than turned into a directory traversal. Letters, digits,
    /// `-` and `_` with at least one dot inside, at most 128 characters, no run of dots (Windows
    /// reads those as `..`) and no dot at the end.
    /// </summary>
    private static readonly Regex KeyPattern = new(@"^[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-.]+$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The pattern alone still lets through "a..b" and "a.", since dots are allowed after the first
    /// one, and the two extra checks refuse those. "run.1" passes, "run" fails for want of a dot,
    /// and ".run" fails because the pattern needs a leading character.
    /// </summary>
    public static bool ValidKey(string key)
        => key is { Length: > 0 and <= 128 } && KeyPattern.IsMatch(key) && !key.Contains("..", StringComparison.Ordinal)
            && !key.EndsWith('.');

    /// <summary>
    /// The snapshot folder for this save folder, `{grandparent}\peldelix-snapshots\{save folder name}`,
    /// or null when the save folder does not sit inside a `00000001` folder.
    /// </summary>
    public static string? SaveFolder(string saveDirectory)
    {
        // Trimmed first because a path ending in a separator gives an empty file name, and a
        // parent that is the folder itself.
        var number = Path.GetFileName(Path.TrimEndingDirectorySeparator(saveDirectory));
        var owner = Directory.GetParent(Path.TrimEndingDirectorySeparator(saveDirectory));
        var save = owner?.Parent;
        // Example: `C:\g\00000001\42` gives `C:\g\peldelix-snapshots\42`. A root path, or a folder
        // whose parent is not named exactly `00000001` (ordinal comparison), gives null.
        return number.Length == 0 || save is null || !string.Equals(owner!.Name, "00000001", StringComparison.Ordinal)
            ? null
            : Path.Combine(save.FullName, FolderName, number);
    }

    /// <summary>
    /// <see cref="SaveFolder"/> plus the key, or null when either is not usable. Both are checked
    /// against the folder names they are joined to, so no caller can be the one that forgot.
    /// </summary>
    public static string? SnapshotDirectory(string saveDirectory, string key)
    {
        if (!ValidKey(key) || SaveFolder(saveDirectory) is not { } folder)
        {
            return null;
        }

        return Path.Combine(folder, key);
    }

    /// <summary>
    /// When this snapshot was taken, in UTC. Null when it does not exist or its stamp is missing
    /// or wrong. The stamp file is read rather than the directory's mtime, which any copy resets.
    /// </summary>
    public static DateTime? Taken(string saveDirectory, string key)
    {
        // A snapshot counts only when it has both the main save and its stamp.
        if (SnapshotDirectory(saveDirectory, key) is not { } directory
            || !File.Exists(Path.Combine(directory, MainSave))
            || !File.Exists(Path.Combine(directory, TakenName)))
        {
            return null;
        }

        // Trimmed so a stamp with a trailing newline still parses. A stamp that is not a whole
        // number gives null.
        return long.TryParse(File.ReadAllText(Path.Combine(directory, TakenName)).Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix)
            ? DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime
            : null;
    }

    /// <summary>
    /// Copy every save file into the snapshot folder under <paramref name="key"/>. Written into
    /// a sibling folder that is renamed into place whole, so a reader never sees half a snapshot,
    /// and a run torn out while writing leaves nothing a selection could pick.
    /// </summary>
    /// <remarks>
    /// One snapshot per key: taking it again replaces the old one.
    /// </remarks>
    public static bool Take(string saveDirectory, string key, DateTime now, out string error)
    {
        error = string.Empty;
        if (SnapshotDirectory(saveDirectory, key) is not { } destination)
        {
            error = $"'{key}' is not a snapshot key, or '{saveDirectory}' is not a save folder";
            return false;
        }

        if (!File.Exists(Path.Combine(saveDirectory, MainSave)))
        {
            error = $"no {MainSave} in '{saveDirectory}'";
            return false;
        }

        var staging = destination + ".partial";
        try
        {
            // A `.partial` folder left by a run that failed is cleared before writing.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }

            Directory.CreateDirectory(staging);
            // Only files directly in the save folder are copied; subfolders are not.
            foreach (var file in Directory.EnumerateFiles(saveDirectory))
            {
                File.Copy(file, Path.Combine(staging, Path.GetFileName(file)));
            }

            // The given time is taken as UTC whatever its Kind, so callers must pass a UTC time. A
            // local one would be stored shifted by its offset.
            var unix = new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc)).ToUnixTimeSeconds();
            File.WriteAllText(Path.Combine(staging, TakenName), unix.ToString(CultureInfo.InvariantCulture));

            // Directory.Move fails when the destination exists, so the old snapshot goes first.
            // Between the two steps the key has no snapshot at all.
            if (Directory.Exists(destination))
            {
                Directory.Delete(destination, recursive: true);
            }

            Directory.Move(staging, destination);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A staging folder left behind here is deleted by the next Take under the same key.
            error = e.Message;
            return false;
        }
    }

    // ---- Selection (the held copy and the swap) --------------------------------------------

    /// <summary>
    /// Whether a selection sits over a slot's files: the held copy exists while one is staged.
    /// </summary>
    public static bool IsStaged(string saveDirectory)
        => SaveFolder(saveDirectory) is { } folder
           && Directory.Exists(Path.Combine(folder, HeldName));

    /// <summary>
    /// Put a snapshot's files over the save folder's, with what the folder now holds kept in the
    /// held copy so the swap in <see cref="Restore"/> is the inverse operation.
    /// </summary>
    public static bool Stage(string saveDirectory, string key, out string error)
    {
        error = string.Empty;
        if (SnapshotDirectory(saveDirectory, key) is not { } held
            || SaveFolder(saveDirectory) is not { } folder)
        {
            error = $"'{key}' is not a snapshot key, or '{saveDirectory}' is not a save folder";
            return false;
        }

        if (!File.Exists(Path.Combine(held, MainSave)))
        {
            error = $"no snapshot '{key}' for '{Path.GetFileName(saveDirectory)}'";
            return false;
        }

        // One set at a time: putting the first one back keeps the held copy exactly what the
        // slot was.
        Restore(saveDirectory);

        var heldFolder = Path.Combine(folder, HeldName);
        try
        {
            // Restore has just removed any earlier held folder, so this one receives only the
            // slot's files as they are now.
            Directory.CreateDirectory(heldFolder);
            foreach (var file in Directory.EnumerateFiles(saveDirectory))
            {
                File.Copy(file, Path.Combine(heldFolder, Path.GetFileName(file)), overwrite: true);
            }

            // Every file the snapshot does not bring is removed, not kept.
            var staged = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (var file in Directory.EnumerateFiles(held))
            {
                var name = Path.GetFileName(file);
                // The stamp belongs to the snapshot and never lands in the save folder.
                if (name == TakenName)
                {
                    continue;
                }

                staged.Add(name);
                File.Copy(file, Path.Combine(saveDirectory, name), overwrite: true);
            }

            // This is added after the loop, so the fail-quest file is always the snapshot's main
            // save, even when the snapshot holds a file of that name of its own.
            staged.Add(FailQuestSave);
            File.Copy(Path.Combine(held, MainSave), Path.Combine(saveDirectory, FailQuestSave), overwrite: true);

            // The slot's other files are deleted only after being copied into the held folder
            // above, and Restore copies them back.
            foreach (var file in Directory.EnumerateFiles(saveDirectory))
            {
                if (!staged.Contains(Path.GetFileName(file)))
                {
                    File.Delete(file);
                }
            }

            // The manifest goes in last: it records each staged file's length and write time, so
            // Restore can tell which of them the game has rewritten since.
            var manifest = new System.Collections.Generic.List<string>();
            foreach (var file in Directory.EnumerateFiles(saveDirectory))
            {
                var info = new FileInfo(file);
                manifest.Add(string.Join('\t', info.Name,
                    info.Length.ToString(CultureInfo.InvariantCulture),
                    info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)));
            }

            File.WriteAllLines(Path.Combine(heldFolder, ManifestName), manifest);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            // The manifest is written last, so a failure here leaves none. Restore then takes the
            // path for older swaps: every held file goes back and nothing is deleted.
            Restore(saveDirectory);
            return false;
        }
    }

    /// <summary>
    /// Unstage: the files the staged set still carries untouched go back to what the held copy says
    /// they were, and the files the game wrote over them are kept where they stand.
    ///
    /// A file whose length or stamp moved since staging, or one not in the manifest, is one the game
    /// wrote: it is kept. An untouched staged file is replaced by its held copy, or deleted when the
    /// held copy has none. Held files with no file of their name in the folder are copied back.
    ///
    /// One without the manifest is an older swap: every held file goes back over the folder's, and
    /// nothing is deleted. Returns how many files were moved; the held copy is removed.
    /// </summary>
    public static int Restore(string saveDirectory)
    {
        if (SaveFolder(saveDirectory) is not { } folder)
        {
            return 0;
        }

        var held = Path.Combine(folder, HeldName);
        if (!Directory.Exists(held))
        {
            return 0;
        }

        System.Collections.Generic.Dictionary<string, (long Length, long Ticks)>? manifest = null;
        var manifestPath = Path.Combine(held, ManifestName);
        if (File.Exists(manifestPath))
        {
            manifest = new System.Collections.Generic.Dictionary<string, (long, long)>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines(manifestPath))
            {
                var fields = line.Split('\t');
                // A line that does not split into three fields holding two whole numbers is
                // skipped, so its file counts as not in the manifest and is kept. A repeated name
                // keeps its last line.
                if (fields.Length == 3
                    && long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var length)
                    && long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
                {
                    manifest[fields[0]] = (length, ticks);
                }
            }
        }

        var moved = 0;
        foreach (var file in Directory.EnumerateFiles(saveDirectory))
        {
            var name = Path.GetFileName(file);
            var info = new FileInfo(file);
            // Ticks are compared exactly, so any rewrite that changes the write time counts, even
            // one that leaves the length the same.
            if (manifest is not null
                && (!manifest.TryGetValue(name, out var was)
                    || was.Length != info.Length || was.Ticks != info.LastWriteTimeUtc.Ticks))
            {
                continue;
            }

            if (File.Exists(Path.Combine(held, name)))
            {
                File.Copy(Path.Combine(held, name), file, overwrite: true);
                moved++;
            }
            else if (manifest is not null)
            {
                File.Delete(file);
                moved++;
            }
        }

        // Example: held {main, fail, extra}, staged {main, fail}, and the game rewrote main since.
        // main stays, fail is restored from the held copy, extra is copied back, and the result is
        // 2.
        foreach (var file in Directory.EnumerateFiles(held))
        {
            var name = Path.GetFileName(file);
            var destination = Path.Combine(saveDirectory, name);
            // A name the game rewrote still has its file in the folder, so its held copy is not
            // copied over it.
            if (name != ManifestName && !File.Exists(destination))
            {
                File.Copy(file, destination);
                moved++;
            }
        }

        // Removed even when every file was kept, so IsStaged is false afterwards.
        Directory.Delete(held, recursive: true);
        return moved;
    }
}
