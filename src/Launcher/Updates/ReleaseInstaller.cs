using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Peldelix.Launcher.Core;
using FileAccess = System.IO.FileAccess;
using HttpClient = System.Net.Http.HttpClient;

namespace Peldelix.Launcher.Updates;

/// <summary>
/// Downloads a release and replaces the running app's files with it. The downloaded zip holds
/// one top-level folder whose contents are copied over the install.
///
/// All work files (the download, the staged files, backups of replaced files, the plan of an
/// update in progress and the manifest of installed files) live under <c>cache/update/</c>
/// beside the app; an update that was interrupted is rolled back by <see cref="Recover"/>.
/// Every destination is checked with <see cref="SafePath.IsSafeDestinationUnderBase"/>.
/// </summary>
public static class ReleaseInstaller
{
    public const string ManifestName = "package-files.txt";
    public const string PlanName = "applying.txt";
    /// <summary>
    /// This headroom is added to every free-space check, both before the download and before
    /// staging.
    /// </summary>
    public const long SpaceMargin = 64L * 1024 * 1024;
    /// <summary>
    /// Written at the end of Apply and promoted to ManifestName only by Recover once no plan
    /// remains. A rolled-back update therefore never replaces the old manifest.
    /// </summary>
    private const string PendingManifestName = "package-files.txt.new";
    private const string StagedName = "staged";
    private const string BackupPrefix = "backup-";

    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("peldelix-launcher");

        // A large package may take longer than the default timeout to download.
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    public static string WorkDirectory(string installRoot)
    {
        return Path.Combine(installRoot, "cache", "update");
    }

    /// <summary>
    /// Two-line label for the update button: what the worker is doing, then how far it has got.
    /// </summary>
    public static string BuildProgressButtonLabel(ManagedDownloadProgress progress)
    {
        if (progress.Extracting)
        {
            int total = Volatile.Read(ref progress.TotalFiles);
            return "Installing update...\n" + (total > 0
                ? Volatile.Read(ref progress.FilesExtracted) + " of " + total + " files"
                : "Preparing...");
        }

        long totalBytes = Interlocked.Read(ref progress.TotalBytes);
        return "Downloading update...\n" + (totalBytes > 0
            ? progress.GetPercentage().ToString("0.0") + "% downloaded"
            : "Connecting...");
    }

    /// <summary>
    /// Empty if the app's folder, and the <c>cache/update/</c> folder under it, can be written
    /// to; otherwise a message saying that it cannot.
    /// </summary>
    public static string WriteError(string installRoot)
    {
        try
        {
            // This also creates the work folder, so later writes into it can assume it exists.
            Directory.CreateDirectory(WorkDirectory(installRoot));
            // A random name keeps the probe from overwriting an existing file or colliding with a
            // concurrent check.
            string probe = Path.Combine(installRoot, ".write-check-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return string.Empty;
        }
        catch (Exception)
        {
            return "The app's folder cannot be written to (" + installRoot + "). "
                + "Move the app to a folder you own, or give yourself write access to it.";
        }
    }

    /// <summary>
    /// Downloads <paramref name="build"/>'s package and replaces the app's files with it. The
    /// package's files are staged and checked against the package's own hash list before a
    /// file of the app is touched, so a damaged download cannot become the next boot.
    /// </summary>
    public static void InstallAsync(Peldelix.Launcher.Core.ReleaseBuild build, string installRoot,
        ManagedDownloadProgress progress, Action? onSuccess)
    {
        // The task is not awaited, so every outcome must reach the caller through progress.
        // Everything inside is caught for that reason.
        _ = Task.Run(async () =>
        {
            string work = WorkDirectory(installRoot);
            string package = Path.Combine(work, build.AssetName + ".download");
            try
            {
                string error = WriteError(installRoot);
                // Each step runs only while the previous steps left no error.
                if (error.Length == 0)
                {
                    // The download must fit, with a margin.
                    error = SpaceError(build.AssetSize + SpaceMargin, FreeBytes(installRoot));
                }

                if (error.Length == 0)
                {
                    // Seeded with the published size so a percentage shows before the response
                    // headers arrive. DownloadAsync replaces it with a positive Content-Length.
                    Interlocked.Exchange(ref progress.TotalBytes, build.AssetSize);
                    error = await DownloadAsync(build, package, progress).ConfigureAwait(false);
                }

                if (error.Length == 0)
                {
                    progress.Extracting = true;
                    error = Extract(package, installRoot, progress);
                }

                // The download is removed on success and on failure alike.
                TryDelete(package);
                if (error.Length != 0)
                {
                    Fail(progress, error);
                    return;
                }
            }
            catch (Exception exception)
            {
                TryDelete(package);
                Fail(progress, Explain(exception));
                return;
            }

            // onSuccess runs on the worker thread, after IsComplete is set.
            progress.IsComplete = true;
            onSuccess?.Invoke();
        });
    }

    private static void Fail(ManagedDownloadProgress progress, string error)
    {
        progress.HasError = true;
        progress.SetErrorMessage(error.Length == 0 ? "The update failed." : error);
        // Written last, after HasError and the message, so a reader that sees completion also sees
        // the error.
        progress.IsComplete = true;
    }

    /// <summary>
    /// Streams the package to <paramref name="path"/>, counting into <paramref name="progress"/>.
    /// The status is checked before writing; the bytes are then checked against the published
    /// size, so a dropped connection fails here.
    /// </summary>
    private static async Task<string> DownloadAsync(ReleaseBuild build, string path, ManagedDownloadProgress progress)
    {
        using HttpResponseMessage response = await Client.GetAsync(build.AssetUrl, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return "The download was refused (HTTP " + (int)response.StatusCode + ").";
        }

        // A missing or zero length keeps the published size as the total.
        if (response.Content.Headers.ContentLength is { } length && length > 0)
        {
            Interlocked.Exchange(ref progress.TotalBytes, length);
        }

        long downloaded = 0;
        await using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        await using (var destination = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
        {
            byte[] buffer = new byte[1 << 16];
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false);
                if (read <= 0)
                {
                    break;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                downloaded += read;
                Interlocked.Exchange(ref progress.BytesDownloaded, downloaded);
            }
        }

        // Only a positive published size is compared. With no published size, any length passes
        // here, and only opening the zip can reject it.
        return build.AssetSize > 0 && downloaded != build.AssetSize
            ? "The download ended early (" + Size(downloaded) + " of " + Size(build.AssetSize) + "). Try again."
            : string.Empty;
    }

    /// <summary>
    /// <paramref name="entryName"/>'s path under the install root, or empty for anything that
    /// must not land there: directory entries, entries outside the zip's top folder, and paths
    /// that are not safe relative paths.
    /// </summary>
    public static string InstallPath(string entryName)
    {
        // Example: "app/bin/x.dll" and "app\bin\x.dll" both give "bin/x.dll". "readme.txt" at the
        // top and "app/bin/" give empty.
        string normalized = entryName.Replace('\\', '/');
        int top = normalized.IndexOf('/');
        if (top < 0 || normalized.EndsWith('/'))
        {
            return string.Empty;
        }

        string relative = normalized.Substring(top + 1);
        if (relative.Length == 0 || !SafePath.IsSafeRelativePath(relative, out _))
        {
            return string.Empty;
        }

        return relative;
    }

    /// <summary>Free bytes on the drive holding <paramref name="path"/>, or null when unknown.</summary>
    public static long? FreeBytes(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            // Outside Windows, DriveInfo is handed the full path rather than a root.
            string drive = OperatingSystem.IsWindows() ? Path.GetPathRoot(full) ?? full : full;
            return new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Empty when <paramref name="needed"/> bytes fit or the free space is unknown.</summary>
    public static string SpaceError(long needed, long? free)
    {
        if (free is { } available && available < needed)
        {
            return "Not enough free disk space: the update needs " + Size(needed) + " and " + Size(available) + " is free.";
        }

        return string.Empty;
    }

    private static string Size(long bytes)
    {
        // Example: 500 MiB shows as "500 MB", and 1.5 GiB as "1.5 GB".
        return bytes < 1L << 30
            ? (bytes / 1048576.0).ToString("0") + " MB"
            : (bytes / 1073741824.0).ToString("0.0") + " GB";
    }

    private static string Explain(Exception exception)
    {
        return exception switch
        {
            InvalidDataException => "The update package is damaged. Try again.",
            UnauthorizedAccessException => "A file in the app's folder could not be written: " + exception.Message,
            _ => exception.Message,
        };
    }

    /// <summary>
    /// Unpacks the package into the staging folder, checks the staged files against the
    /// package's own hash list and then applies them over the install. Empty on success.
    /// </summary>
    public static string Extract(string packagePath, string installRoot, ManagedDownloadProgress? progress = null)
    {
        string root = Path.GetFullPath(installRoot);
        string work = WorkDirectory(root);
        string error = WriteError(root);
        if (error.Length != 0)
        {
            return error;
        }

        // removeDownloads is false because the package being extracted is itself a *.download file
        // in the work folder.
        Recover(root, false);
        // A plan that survived Recover means an earlier rollback failed. No update is started on
        // top of it.
        if (File.Exists(Path.Combine(work, PlanName)))
        {
            return "An earlier update could not be undone yet. Restart the launcher, then update again.";
        }

        string staged = Path.Combine(work, StagedName);
        var installed = new List<string>();
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(packagePath);
            var files = new List<(ZipArchiveEntry Entry, string Relative)>();
            // Paths that differ only by case count as one; the first entry in the zip wins.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long totalBytes = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string relative = InstallPath(entry.FullName);
                if (relative.Length == 0 || !seen.Add(relative))
                {
                    continue;
                }

                // One unsafe destination aborts the whole update before anything is written.
                if (!SafePath.IsSafeDestinationUnderBase(Path.GetFullPath(Path.Combine(root, relative)), root, out string reason))
                {
                    return reason;
                }

                files.Add((entry, relative));
                // Uncompressed sizes, so the space check covers the staged copy.
                totalBytes += entry.Length;
            }

            if (files.Count == 0)
            {
                return "The update package holds no files.";
            }

            string spaceError = SpaceError(totalBytes + SpaceMargin, FreeBytes(root));
            if (spaceError.Length != 0)
            {
                return spaceError;
            }

            if (progress != null)
            {
                Volatile.Write(ref progress.TotalFiles, files.Count);
            }

            foreach ((ZipArchiveEntry entry, string relative) in files)
            {
                string destination = Path.Combine(staged, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Files go to staging only; overwriting replaces leftovers from an earlier
                // staging.
                entry.ExtractToFile(destination, true);
                installed.Add(relative);
                if (progress != null)
                {
                    Interlocked.Increment(ref progress.FilesExtracted);
                }
            }
        }
        catch (Exception exception)
        {
            TryDeleteDirectory(staged);
            return Explain(exception) + " The app was not changed.";
        }

        // Only a report that exists and failed stops the update.
        PackageIntegrity.Report? report = PackageIntegrity.Verify(staged, Path.Combine(staged, "package-hashes.txt"));
        if (report != null && !report.Passed)
        {
            TryDeleteDirectory(staged);
            return "The update package is damaged: " + (report.Missing.Count + report.Changed.Count)
                + " of its files do not match its own hash list. Try again. The app was not changed.";
        }

        return Apply(root, installed);
    }

    /// <summary>
    /// Moves the staged files into the install. The plan written first names the backup folder
    /// and marks each file as replaced (=) or added (+), so a failed or interrupted apply can
    /// be rolled back.
    /// </summary>
    private static string Apply(string root, List<string> installed)
    {
        string work = WorkDirectory(root);
        string staged = Path.Combine(work, StagedName);
        string manifest = Path.Combine(work, ManifestName);
        string plan = Path.Combine(work, PlanName);
        string backupName = BackupPrefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        string backup = Path.Combine(work, backupName);
        try
        {
            // RollBack reads the backup folder's name from this first line.
            var planLines = new List<string>(installed.Count + 1) { backupName };
            foreach (string relative in installed)
            {
                // Whether a file is replaced or added is decided before any file moves.
                planLines.Add((File.Exists(Path.Combine(root, relative)) ? "=" : "+") + relative);
            }

            List<string> dropped = Dropped(root, manifest, installed);
            // Read before the plan is written and before any files move.
            bool noManifest = !File.Exists(manifest);
            // The plan is written before the first move, so an interruption from here on is rolled
            // back by Recover.
            File.WriteAllLines(plan, planLines);

            if (noManifest)
            {
                // Without a manifest the old build's files are unknown; its recompile folder is set aside whole.
                string recompile = Path.Combine(root, "bin", "recompile");
                if (Directory.Exists(recompile))
                {
                    string recompileBackup = Path.Combine(backup, "bin", "recompile");
                    Directory.CreateDirectory(Path.GetDirectoryName(recompileBackup)!);
                    Directory.Move(recompile, recompileBackup);
                }
            }

            // Dropped files are moved into the backup, not deleted, so a rollback restores them.
            foreach (string relative in dropped)
            {
                MoveAside(root, backup, relative);
            }

            var installedSet = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
            foreach (string relative in installed)
            {
                foreach (string other in PackageIntegrity.OtherConfigurations(relative))
                {
                    if (!installedSet.Contains(other))
                    {
                        MoveAside(root, backup, other);
                    }
                }
            }

            foreach (string relative in installed)
            {
                string destination = Path.Combine(root, relative);
                // Each current file is backed up just before its replacement lands.
                MoveAside(root, backup, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(Path.Combine(staged, relative), destination);
            }

            // The pending manifest is written before the plan is deleted. A crash between the two
            // leaves the plan, and rollback deletes the pending manifest.
            File.WriteAllLines(Path.Combine(work, PendingManifestName), installed);
            File.Delete(plan);
        }
        catch (Exception exception)
        {
            return Explain(exception) + " " + (RollBack(root)
                ? "The previous build was put back."
                : "The previous build could not be fully put back; restart the launcher to finish undoing the update.");
        }

        // With the plan gone, this promotes the pending manifest and removes staging and backups.
        Recover(root, false);
        return string.Empty;
    }

    private static void MoveAside(string root, string backup, string relative)
    {
        string current = Path.Combine(root, relative);
        if (!File.Exists(current))
        {
            return;
        }

        string aside = Path.Combine(backup, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(aside)!);
        File.Move(current, aside, true);
    }

    /// <summary>Files the previous manifest lists that the new package no longer ships.</summary>
    private static List<string> Dropped(string root, string manifestPath, List<string> installed)
    {
        var dropped = new List<string>();
        if (!File.Exists(manifestPath))
        {
            return dropped;
        }

        // Case-insensitive, so a file the new package ships under different casing is not dropped.
        var kept = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(manifestPath))
        {
            string relative = line.Trim();
            // Manifest lines are checked again because the manifest is read back from disk.
            if (relative.Length != 0
                && !kept.Contains(relative)
                && SafePath.IsSafeRelativePath(relative, out _)
                && SafePath.IsSafeDestinationUnderBase(Path.GetFullPath(Path.Combine(root, relative)), root, out _))
            {
                dropped.Add(relative);
            }
        }

        return dropped;
    }

    /// <summary>Undoes the update the plan describes: removes added files and puts the backup back.</summary>
    private static bool RollBack(string root)
    {
        string work = WorkDirectory(root);
        string plan = Path.Combine(work, PlanName);
        string staged = Path.Combine(work, StagedName);
        try
        {
            string[] lines = File.ReadAllLines(plan);
            string backupName = lines.Length != 0 ? lines[0].Trim() : string.Empty;
            // The name must carry the prefix and contain no separator or dot, so it cannot leave
            // the work folder. Otherwise a name that never exists is used, and nothing is
            // restored.
            bool validName = backupName.StartsWith(BackupPrefix, StringComparison.Ordinal)
                && backupName.IndexOfAny(new[] { '/', '\\', '.' }) < 0;
            string backup = Path.Combine(work, validName ? backupName : "backup-none");
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];

                // An added file that is no longer staged was moved into the install.
                if (line.Length >= 2
                    && line[0] == '+'
                    && SafePath.IsSafeRelativePath(line.Substring(1), out _)
                    && !File.Exists(Path.Combine(staged, line.Substring(1))))
                {
                    File.Delete(Path.Combine(root, line.Substring(1)));
                }
            }

            if (Directory.Exists(backup))
            {
                foreach (string file in Directory.GetFiles(backup, "*", SearchOption.AllDirectories))
                {
                    string destination = Path.Combine(root, Path.GetRelativePath(backup, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Backed-up files overwrite whatever the update put in their place.
                    File.Move(file, destination, true);
                }
            }

            File.Delete(Path.Combine(work, PendingManifestName));
            // The plan is deleted only after everything is restored. A throw before this leaves
            // it, so the next Recover retries.
            File.Delete(plan);
            TryDeleteDirectory(staged);
            TryDeleteDirectory(backup);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Finishes or undoes what an earlier update left in the work folder. Returns a message
    /// when an interrupted update was rolled back, otherwise empty.
    /// </summary>
    public static string Recover(string installRoot, bool removeDownloads = true)
    {
        try
        {
            string root = Path.GetFullPath(installRoot);
            string work = WorkDirectory(root);
            if (!Directory.Exists(work))
            {
                return string.Empty;
            }

            if (removeDownloads)
            {
                foreach (string download in Directory.EnumerateFiles(work, "*.download"))
                {
                    TryDelete(download);
                }
            }

            // A remaining plan means Apply never finished.
            if (File.Exists(Path.Combine(work, PlanName)))
            {
                return RollBack(root)
                    ? "An update was interrupted; the previous build was put back."
                    : "An update was interrupted and could not be fully undone. Restart the launcher to try again.";
            }

            string pending = Path.Combine(work, PendingManifestName);
            if (File.Exists(pending))
            {
                // Reached only with no plan, so only a completed apply promotes its manifest.
                File.Move(pending, Path.Combine(work, ManifestName), true);
            }

            TryDeleteDirectory(Path.Combine(work, StagedName));
            foreach (string backup in Directory.GetDirectories(work, "backup-*"))
            {
                TryDeleteDirectory(backup);
            }
        }
        catch (Exception)
        {
        }

        // Failures above are swallowed; whatever is left over is retried on the next call.
        return string.Empty;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception)
        {
        }
    }
}
