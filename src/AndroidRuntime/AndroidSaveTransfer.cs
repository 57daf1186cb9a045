#nullable enable
using System.IO.Compression;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.Core;
using Peldelix.Save;


namespace Peldelix.AndroidRuntime;


// Imports a save exported from the game on a phone: a zip that holds the save
// folder under SaveRoot, or under LegacySaveRoot for exports in the older
// layout, which goes through SaveMigration before it replaces the save.
public static class AndroidSaveTransfer
{
    public const string SaveRoot = "files/runtime/assets/saves/";
    public const string LegacySaveRoot = "files/runtime/assets/save/";
    public const string BackupLabel = "saves-before-import";

    /// <summary>
    /// Limits are checked against each entry's recorded size in Inspect and again by CopyBounded
    /// while copying: 64 MiB per file, 512 MiB and 20,000 files in total.
    /// </summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;
    public const long MaxTotalBytes = 512L * 1024 * 1024;
    public const int MaxFiles = 20_000;

    // Set once the game has started; from then on an import is refused.
    public static volatile bool GameStarted;

    /// <summary>
    /// Matched against a path relative to the profile folder: a folder, then Headers, eight hex
    /// digits and a name ending in .header. Each match counts as one hero.
    /// </summary>
    private static readonly Regex HeroHeader = new(
        @"\A[^/]+/Headers/[0-9A-Fa-f]{8}/[^/]+\.header\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The legacy layout has no profile folder, so the path starts with sixteen and then eight hex
    /// digits before Headers.
    /// </summary>
    private static readonly Regex LegacyHeroHeader = new(
        @"\A[0-9A-Fa-f]{16}/[0-9A-Fa-f]{8}/Headers/[0-9A-Fa-f]{8}/[^/]+\.header\z",
        RegexOptions.CultureInvariant);


    public sealed record Inspection(int Files, long Bytes, int Heroes, bool Legacy = false);

    public sealed record Result(Inspection Imported, string? Backup);


    // Where a save file sits inside an archive, relative to its profile
    // folder. The profile marker and the rexnet database are left out.
    public static string? SaveRelativePath(string entryName) => Checked(entryName, SaveRoot) is { } inner
        && inner.IndexOf('/') is > 0 and var slash
        && inner.Substring(slash + 1) is { } path && path != ".profile"
        && path.Split('/')[0] != "rexnet" ? path : null;

    /// <summary>
    /// Legacy entries keep their whole path under LegacySaveRoot, because that layout has no
    /// profile folder level to strip. Only the rexnet database is left out.
    /// </summary>
    public static string? LegacyRelativePath(string entryName) => Checked(entryName, LegacySaveRoot)
        is { } path && path.Split('/')[0] != "rexnet" ? path : null;

    /// <summary>
    /// Returns null for entries outside root and for folder entries. Throws on a name that could
    /// leave the staging folder: a backslash, a colon, a leading slash, an empty, "." or ".."
    /// segment, over 400 characters in all or a segment over 200. Throwing rejects the whole export
    /// rather than skipping the entry.
    /// </summary>
    private static string? Checked(string entryName, string root)
    {
        if (!entryName.StartsWith(root, StringComparison.Ordinal))
            return null;
        var inner = entryName.Substring(root.Length);
        if (inner.Length == 0 || inner.EndsWith('/'))
            return null;
        if (inner.Contains('\\') || inner.Contains(':') || inner.StartsWith('/') || inner.Length > 400)
            throw new InvalidDataException($"The export has an unsafe file name: {entryName}");
        foreach (var part in inner.Split('/'))
            if (part.Length == 0 || part == "." || part == ".." || part.Length > 200)
                throw new InvalidDataException($"The export has an unsafe file name: {entryName}");
        return inner;
    }

    /// <summary>
    /// An export counts as legacy only when no entry sits under SaveRoot. In an archive that has
    /// both, the legacy entries are ignored.
    /// </summary>
    private static bool IsLegacy(ZipArchive zip) =>
        !zip.Entries.Any(entry => entry.FullName.StartsWith(SaveRoot, StringComparison.Ordinal));

    private static string? RelativePath(string entryName, bool legacy) =>
        legacy ? LegacyRelativePath(entryName)
            : SaveRelativePath(entryName);

    public static Inspection Inspect(ZipArchive zip)
    {
        var legacy = IsLegacy(zip);
        // Case is ignored so two names that would land on one file where the file system ignores
        // case count as a duplicate.
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var profiles = new HashSet<string>(StringComparer.Ordinal);
        int count = 0, heroes = 0;
        long bytes = 0;

        foreach (var entry in zip.Entries)
        {
            var path = RelativePath(entry.FullName, legacy);
            if (path is null)
                continue;

            // The profile is the first folder after SaveRoot. Legacy exports have no such level,
            // so profiles stays empty for them.
            if (!legacy)
                profiles.Add(entry.FullName[SaveRoot.Length..].Split('/')[0]);
            if (!files.Add(path))
                throw new InvalidDataException($"The export has a save file twice: {path}");
            // The recorded size is only a first check; CopyBounded enforces the same limit on the
            // actual bytes.
            if (entry.Length < 0 || entry.Length > MaxFileBytes)
                throw new InvalidDataException($"The export has a save file too large to be one: {path}");
            count++; bytes += entry.Length;
            // Checked after every entry, so an oversized export is refused without reading the
            // rest.
            if (count > MaxFiles || bytes > MaxTotalBytes)
                throw new InvalidDataException("The export's save is larger than any Fable save.");
            if ((legacy ? LegacyHeroHeader : HeroHeader).IsMatch(path))
                heroes++;
        }

        if (count == 0)
            throw new InvalidDataException(
                "This export has no save in it. Export \"Saves\" or \"Logs and saves\" to make one that can be imported.");
        if (profiles.Count > 1)
            throw new InvalidDataException(
                "This export holds more than one save profile.");
        if (heroes == 0)
            throw new InvalidDataException(
                "This export's save folder has no hero's save in it.");

        return new Inspection(count, bytes, heroes, legacy);
    }


    // Replaces the save with the one in zip, keeping the old one through
    // backup first. Returns what is now in the save and where the old one
    // went. A failure leaves the save where it was.
    public static Result Import(string zipPath, string userDirectory, Func<string> backup)
    {
        // Checked again here because the flag can be set while ImportAsync is still copying the
        // picked file.
        if (GameStarted)
            throw new InvalidOperationException(
                "The game has already started. Close the app, open it again and import from the launcher.");

        var saveRoot = AndroidLogBundle.SavesRoot(userDirectory);
        using var zip = ZipFile.OpenRead(zipPath);
        var inspection = Inspect(zip);
        var profile = SaveProfiles.Ensure(saveRoot);
        // The work folder sits inside saveRoot so the final Directory.Move stays on one volume.
        // The random name keeps it apart from leftovers of earlier attempts.
        var work = Path.Combine(saveRoot, ".import-" + Guid.NewGuid().ToString("N"));
        // The new layout is extracted straight into "profile", which is what gets swapped in. A
        // legacy save is extracted into "legacy" and migrated into "profile".
        var staging = inspection.Legacy ? Path.Combine(work, "legacy") : Path.Combine(work, "profile");
        Directory.CreateDirectory(staging);
        try
        {
            // Every entry is extracted by hand onto a path checked to stay
            // inside the staging folder.
            foreach (var entry in zip.Entries)
            {
                var relative = RelativePath(entry.FullName, inspection.Legacy);
                if (relative is null)
                    continue;
                var target = Path.GetFullPath(Path.Combine(
                    staging, relative.Replace('/', Path.DirectorySeparatorChar)));
                // GetFullPath resolves what the name checks let through. The trailing separator
                // keeps a sibling such as "profile2" from passing as inside "profile".
                if (!target.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new InvalidDataException($"The export has an unsafe file name: {entry.FullName}");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var source = entry.Open();
                // CreateNew makes a second entry for the same path fail instead of overwriting the
                // first.
                using var output = new FileStream(target, FileMode.CreateNew, System.IO.FileAccess.Write);
                CopyBounded(source, output, MaxFileBytes, relative);
            }

            // A save in the legacy layout is migrated into the profile folder.
            var incoming = Path.Combine(work, "profile");
            if (inspection.Legacy)
                SaveMigration.MigrateInto(incoming, [new SaveMigration.Source(staging,
                    "imported", true, Engine_Title.Fable2.TitleId, false)],
                    saveRoot, DateTime.Now);

            // Only a save that holds more than the launcher's own files is
            // backed up.
            var backupPath = HasSaveFiles(profile) ? backup() : null;
            // Runs only after the backup has returned, so a failed backup leaves the save
            // untouched.
            Swap(profile, incoming, saveRoot);
            if (Directory.Exists(work))
                TryDelete(work);
            return new Result(inspection, backupPath);
        }
        catch
        {
            // Every path that throws comes out of the staging area: the save
            // has not been touched.
            if (Directory.Exists(work))
                TryDelete(work);
            // The original exception is kept; ImportAsync shows its message to the player.
            throw;
        }
    }


    // The picked document is copied beside the game's data first and
    // imported from there; the old save is backed up into Download.
    public static async Task<string> ImportAsync(string uri)
    {
        var user = OS.GetUserDataDir();
        // The copy gets a unique name and is removed in finally, whether or not the import
        // succeeds.
        var copy = Path.Combine(user, "cache", "import-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            if (GameStarted)
                return "Save not imported: the game has already started. "
                     + "Close the app, open it again and import from the launcher.";
            // Checked before anything is copied, so the backup has somewhere to go.
            var downloads = OS.GetSystemDir(OS.SystemDir.Downloads);
            if (string.IsNullOrWhiteSpace(downloads))
                return "Save not imported: this phone has no Download folder for the backup.";

            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            CopyDocument(uri, copy);
            var now = AndroidLogBundle.LocalNow();
            var device = AndroidLogBundle.DescribeDevice();
            GD.Print($"[export] importing a save from {uri}");

            // Import and the backup callback do blocking file work, so they run on a worker
            // thread.
            var result = await Task.Run(() => Import(copy, user,
                () => AndroidLogBundle.Write(downloads, user, device, now, MaxFileBytes,
                    AndroidLogBundle.Contents.Saves, BackupLabel, "")));

            GD.Print($"[export] imported {result.Imported.Files} save files " +
                $"({result.Imported.Heroes} heroes); backup {result.Backup ?? "none"}");
            var heroes = result.Imported.Heroes == 1 ? "1 hero" : $"{result.Imported.Heroes} heroes";
            return result.Backup is null
                ? $"Save imported ({heroes})."
                : $"Save imported ({heroes}). Your previous save is in Download/{Path.GetFileName(result.Backup)}.";
        }
        catch (Exception exception)
        {
            // Failures come back as a message for the player, never as an exception.
            GD.PushWarning($"[export] save not imported: {exception.Message}");
            return $"Save not imported: {exception.Message}";
        }
        finally
        {
            // A cleanup failure is ignored so it cannot replace the message being returned.
            try { if (File.Exists(copy)) File.Delete(copy); } catch (Exception) { }
        }
    }

    private static void CopyDocument(string uri, string target)
    {
        using var source = Godot.FileAccess.Open(uri, Godot.FileAccess.ModeFlags.Read)
            ?? throw new IOException($"Cannot read the picked file ({Godot.FileAccess.GetOpenError()})");
        var length = source.GetLength();
        // Empty files and files over 1.5 GiB are refused before any bytes are copied.
        if (length == 0 || length > 1536UL * 1024 * 1024)
            throw new InvalidDataException("The picked file has an unsupported size");
        using var output = new FileStream(target, FileMode.CreateNew, System.IO.FileAccess.Write);
        while (source.GetPosition() < length)
        {
            // Reads at most 1 MiB at a time. An empty buffer before the reported length means the
            // file is shorter than reported; without this check the loop would never end.
            var buffer = source.GetBuffer((long)Math.Min(1024UL * 1024, length - source.GetPosition()));
            if (buffer.Length == 0)
                throw new EndOfStreamException("The picked file ended early");
            output.Write(buffer);
        }
    }


    // One entry, bounded as it is copied: an entry's recorded size is not to
    // be taken on trust.
    private static void CopyBounded(Stream source, Stream output, long limit, string name)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            copied += read;
            // The check comes before the write, so no more than limit bytes of an entry ever reach
            // the disk.
            if (copied > limit)
                throw new InvalidDataException($"The export has a save file too large to be one: {name}");
            output.Write(buffer, 0, read);
        }
    }

    // The old profile is moved aside under a name nothing looks at, its
    // rexnet database and profile marker carried into the new one, and the
    // new one moved into place. On failure the old profile goes back.
    private static void Swap(string profile, string staging, string root)
    {
        // Order matters: the old profile is moved aside, rexnet and .profile go into staging, then
        // staging becomes the profile.
        string? replaced = null;
        string[] keep = ["rexnet", ".profile"];
        try
        {
            if (Directory.Exists(profile))
            {
                replaced = Path.Combine(root, ".replaced-" + Guid.NewGuid().ToString("N"));
                Directory.Move(profile, replaced);
                foreach (var name in keep)
                    MoveEntry(Path.Combine(replaced, name), Path.Combine(staging, name));
            }
            Directory.Move(staging, profile);
        }
        catch
        {
            // Roll back only when the final move did not happen. Kept items already moved into
            // staging are returned where the old profile lacks them.
            if (replaced is not null && Directory.Exists(replaced) && !Directory.Exists(profile))
            {
                foreach (var name in keep)
                    if (!Exists(Path.Combine(replaced, name)))
                        MoveEntry(Path.Combine(staging, name), Path.Combine(replaced, name));
                Directory.Move(replaced, profile);
            }
            throw;
        }
        // The old profile is removed only after the swap has succeeded. A failure to remove it
        // only logs a warning.
        if (replaced is not null)
            TryDelete(replaced);
    }


    private static bool Exists(string path) => Directory.Exists(path) || File.Exists(path);

    /// <summary>
    /// Does nothing when from is missing, as when the old profile had no rexnet database.
    /// </summary>
    private static void MoveEntry(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else if (File.Exists(from)) File.Move(from, to);
    }

    // Anything in the profile folder beyond the profile marker and the rexnet
    // database counts as a save.
    private static bool HasSaveFiles(string profile) =>
        Directory.Exists(profile) && Directory.EnumerateFiles(profile, "*", SearchOption.AllDirectories)
            .Any(path => Path.GetRelativePath(profile, path).Replace(Path.DirectorySeparatorChar, '/')
                is not ".profile" and var relative
                && !relative.StartsWith("rexnet/", StringComparison.Ordinal));

    /// <summary>
    /// Logs instead of throwing, so a cleanup failure neither undoes a finished import nor hides
    /// the error being rethrown.
    /// </summary>
    private static void TryDelete(string folder)
    {
        try { Directory.Delete(folder, true); }
        catch (Exception exception)
        {
            GD.PushWarning($"[export] could not remove {folder}: {exception.Message}");
        }
    }
}
