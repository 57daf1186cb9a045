using System.Net;
using System.Net.Http.Headers;
using FileAccess = System.IO.FileAccess;
using HttpClient = System.Net.Http.HttpClient;

namespace Peldelix.Mods;

/// <summary>
/// Putting a mod package onto disk: from a local file the player chose, or downloaded
/// from an https link.
///
/// A download is not instantly an install. The bytes land in a downloads directory
/// under a hidden <c>.cache</c> folder of the mods root, so a download that is interrupted,
/// too big, or an archive that fails to open is not a mod that boots next start.
/// Only once the bytes are on disk does the same install path a local file takes
/// put it under the mods root.
/// </summary>
public static class ModInstaller
{
    /// <summary>A package larger than this is refused before it is read.</summary>
    public const long MaxPackageBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>What is written while a package is being downloaded.</summary>
    private const string PartialExtension = ".download";

    /// <summary>The longest a mod name may be. Names appear in the UI and the load order.</summary>
    private const int MaxNameLength = 64;

    /// <summary>Redirects followed before the download is refused.</summary>
    public const int MaxRedirects = 5;

    /// <summary>
    /// The displaced package, kept beside the mod's package.
    /// </summary>
    public const string BackupExtension = ".bak";

    /// <summary>The folder under the mods root that holds downloads and staged packages.</summary>
    private const string CacheFolder = ".cache";

    /// <summary>Downloads live in <c>mods/.cache/downloads</c>.</summary>
    private const string DownloadsFolder = "downloads";

    /// <summary>Local packages are copied into this staging folder before they are verified.</summary>
    private const string StagingFolder = "install";

    /// <summary>The longest the server may take to answer, per request.</summary>
    private static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The longest the download may go without a single byte.</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    private static readonly HttpClient Client = CreateClient();

    /// <summary>One client for every download; redirects are followed by hand.</summary>
    private static HttpClient CreateClient()
    {
        // Redirects are off so each hop can be checked against https. The client-wide timeout is
        // infinite because the header and stall limits below replace it, and a single
        // whole-request limit would cut off a slow but moving 2 GB download.
        HttpClient client = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(30)
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("peldelix-launcher");
        return client;
    }

    /// <summary>The mods folder of the current install.</summary>
    public static string DefaultModsRoot => Peldelix.Assets.Engine_GameAssets.ModsRoot;

    /// <summary>
    /// The downloads directory under a mods root.
    /// </summary>
    public static string DownloadsDirectory(string modsRoot)
        => Path.Combine(modsRoot, CacheFolder, DownloadsFolder);

    /// <summary>
    /// Reads what a package says about itself without changing a thing — what the
    /// <see cref="ModInstallDialog"/> shows before anyone confirms.
    /// It always answers, so a package that is not a mod explains itself where a
    /// refusal would be silence.
    /// </summary>
    public static ModInstallResult Inspect(string packagePath, string? modsRoot = null, string? packageExtension = null)
    {
        string extension = string.IsNullOrEmpty(packageExtension) ? ModWorkspace.PackageExtension : packageExtension;
        string root = modsRoot ?? DefaultModsRoot;
        string name = Path.GetFileNameWithoutExtension(packagePath ?? string.Empty);
        string file = CheckFile(packagePath ?? string.Empty, name, extension);
        return file.Length > 0 ? ModInstallResult.Failed(file, name, packagePath ?? string.Empty) : InspectPackage(packagePath!, name, root, extension);
    }

    /// <summary>
    /// Installs the package the player chose: copies it into the mods root as
    /// <c>&lt;name&gt;</c> plus the package extension, replacing an installed mod of the same name only
    /// after the new package opens cleanly — the old one is kept beside it.
    /// Everything that could fail failed before the old package was set aside.
    /// </summary>
    public static ModInstallResult InstallFromFile(string packagePath, string? modsRoot = null, string? packageExtension = null)
    {
        string extension = string.IsNullOrEmpty(packageExtension) ? ModWorkspace.PackageExtension : packageExtension;
        string root = modsRoot ?? DefaultModsRoot;
        if (string.IsNullOrEmpty(root))
            return ModInstallResult.Failed("No mods folder is configured.");

        string name = Path.GetFileNameWithoutExtension(packagePath ?? string.Empty);
        string file = CheckFile(packagePath ?? string.Empty, name, extension);
        if (file.Length > 0)
            return ModInstallResult.Failed(file, name, packagePath ?? string.Empty);

        // The package the mod occupies, and the package to test before it goes there.
        // A file already in the mods root installs where it is: it is not copied over
        // itself, and not swapped aside while it is the only copy.
        string installPath = Path.Combine(root, name + extension);
        string source = Path.GetFullPath(packagePath!);
        // A file picked from inside the mods root under its own name is already the installed
        // copy, so it is inspected where it lies rather than copied onto itself. Case is ignored
        // on Windows only, matching how paths compare there.
        bool inPlace = string.Equals(
            source,
            Path.GetFullPath(installPath),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

        string staged = inPlace
            ? installPath
            : Path.Combine(root, CacheFolder, StagingFolder, name + extension);

        try
        {
            if (!inPlace)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                // overwrite: true lets a staged copy left over from an earlier failed attempt be
                // replaced.
                File.Copy(source, staged, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            TryDelete(inPlace ? null : staged);
            return ModInstallResult.Failed("Could not copy the package: " + ex.Message, name, source);
        }

        // The staged copy is inspected, not the source, so the bytes tested are the bytes that get
        // moved into place.
        ModInstallResult inspected = InspectPackage(staged, name, root, extension);
        if (!inspected.Ok)
        {
            TryDelete(inPlace ? null : staged);
            // The failure names the file the player chose, not the staging copy.
            return inspected with { Path = source };
        }

        List<string> warnings = [.. inspected.Warnings];

        // Nothing is swapped aside until the package has opened, so a mod that cannot
        // be read never costs the player the one that worked.
        if (!inPlace)
        {
            string backup = installPath + BackupExtension;
            bool setAside = false;
            try
            {
                if (File.Exists(installPath))
                {
                    // Overwriting drops any earlier .bak, so only the most recently displaced
                    // package is kept.
                    File.Move(installPath, backup, overwrite: true);
                    setAside = true;
                }
                // This move does not overwrite. If something reappeared at installPath after it
                // was set aside, the move throws and the catch restores the old package.
                File.Move(staged, installPath);
            }
            catch (Exception ex)
            {
                // put the working package back rather than leave its name empty
                if (setAside && !File.Exists(installPath))
                {
                    try { File.Move(backup, installPath); }
                    catch (Exception) { /* the .bak still holds it; say nothing more */ }
                }
                TryDelete(staged);
                return inspected with
                {
                    Path = source,
                    Error = "Could not put the package in the mods folder: " + ex.Message
                };
            }
        }

        // A new or reinstalled mod starts disabled at the end of the order: nothing the
        // player did not turn on ever reaches the game.
        ModLoadOrder order = ModLoadOrder.Read(root);
        // Only Enabled loses the name. RegisterMod adds to Order only when the name is absent, so
        // a reinstalled mod keeps its old place there and just starts disabled.
        order.Enabled.RemoveAll(entry => string.Equals(entry, name, StringComparison.OrdinalIgnoreCase));
        order.RegisterMod(name, enabled: false);

        // The order is then sorted by the dependencies the installed mods declare.
        ModDependencies.Sort(order, ModWorkspace.DiscoverModInstalls(root, extension), out _);
        // The mod is already on disk here, so a failed write is reported as a warning, not as a
        // failed install.
        if (!order.Write(root, out string writeError))
            warnings.Add("The load order could not be written: " + writeError);

        return inspected with { Path = installPath, Warnings = warnings };
    }

    /// <summary>
    /// Downloads the package at an https link into the downloads directory, then inspects
    /// it like a local file.
    ///
    /// Refused before anything is written: anything but https, more than
    /// <see cref="MaxRedirects"/> hops, a declared size over
    /// <see cref="MaxPackageBytes"/>, and anything that is not a mod package.
    /// The bytes go to a partial file that is removed if the download is cancelled,
    /// times out, or the server sends fewer bytes than it promised.
    /// </summary>
    public static async Task<ModInstallResult> DownloadAsync(string url, IProgress<float>? progress,
        CancellationToken cancel = default, string? modsRoot = null, string? packageExtension = null)
    {
        string extension = string.IsNullOrEmpty(packageExtension) ? ModWorkspace.PackageExtension : packageExtension;
        string root = modsRoot ?? DefaultModsRoot;
        if (string.IsNullOrEmpty(root))
            return ModInstallResult.Failed("No mods folder is configured.");

        if (!Uri.TryCreate(url?.Trim() ?? string.Empty, UriKind.Absolute, out Uri? current)
            || current.Scheme != Uri.UriSchemeHttps)
        {
            return ModInstallResult.Failed("Only https:// links can be installed.");
        }

        string partial = string.Empty;
        try
        {
            // Redirects are followed by hand so every hop — and the address the mod
            // finally comes from — is checked against https.
            HttpResponseMessage? response = null;
            int hops = 0;
            while (true)
            {
                using CancellationTokenSource heading = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // Each hop gets a fresh linked source, so the 60 s header limit applies per
                // request, not to the whole chain.
                heading.CancelAfter(HeaderTimeout);
                using HttpRequestMessage request = new(HttpMethod.Get, current);
                response = await Client
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, heading.Token)
                    .ConfigureAwait(false);

                if (!IsRedirect(response.StatusCode))
                    break;

                Uri? next = response.Headers.Location;
                // The redirect response is disposed before any return below, so its connection is
                // released even when the chain is refused.
                response.Dispose();
                // hops counts redirects already followed. With MaxRedirects 5, five redirects are
                // followed and the sixth redirect response is refused.
                if (hops >= MaxRedirects)
                    return ModInstallResult.Failed($"The link redirects more than {MaxRedirects} times.");
                if (next == null)
                    return ModInstallResult.Failed("The link redirects without saying where.");

                // A relative Location is resolved against the address that sent it.
                current = next.IsAbsoluteUri ? next : new Uri(current, next);
                if (current.Scheme != Uri.UriSchemeHttps)
                    return ModInstallResult.Failed("The link redirects to an address that is not https.");
                hops++;
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    return ModInstallResult.Failed($"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");

                // The name comes from the final address after redirects, or from the final
                // response's Content-Disposition.
                string fileName = DownloadFileName(response, current);
                string name = Path.GetFileNameWithoutExtension(fileName);

                if (!fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                    return ModInstallResult.Failed($"'{fileName}' is not a mod package — only {extension} files are installed.");
                string nameProblem = CheckName(name);
                if (nameProblem.Length > 0)
                    return ModInstallResult.Failed(nameProblem, name);

                // -1 means no declared size. The limit is then enforced only by counting bytes as
                // they arrive.
                long length = response.Content.Headers.ContentLength ?? -1;
                if (length > MaxPackageBytes)
                    return ModInstallResult.Failed(TooLarge(length), name);

                string downloads = DownloadsDirectory(root);
                Directory.CreateDirectory(downloads);
                string finalPath = Path.Combine(downloads, name + extension);

                // From here on the bytes go to a partial file; the finally below
                // removes it unless the download ran to completion.
                partial = finalPath + PartialExtension;

                using CancellationTokenSource stalls = CancellationTokenSource.CreateLinkedTokenSource(cancel);

                await using (Stream body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
                await using (FileStream file = new(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long written = 0;
                    float reported = float.NaN;
                    // -1 tells the listener the total is unknown. Nothing more is reported until
                    // the final 1.
                    progress?.Report(length > 0 ? 0f : -1f);

                    while (true)
                    {
                        // A download that has stopped answering is a failure, not a wait forever.
                        stalls.CancelAfter(StallTimeout);
                        // The stall timer is restarted before each read, so the limit measures the
                        // time since the last chunk, not the total download time.
                        int read = await body.ReadAsync(buffer, stalls.Token).ConfigureAwait(false);
                        if (read == 0)
                            break;

                        written += read;
                        // This is checked before writing, so the partial file never holds more
                        // than MaxPackageBytes.
                        if (written > MaxPackageBytes)
                            throw new InvalidDataException(TooLarge(written));

                        await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);

                        if (length > 0)
                        {
                            // Progress is reported only when it moves by at least 1%. A 500 MB
                            // package therefore gives about 100 reports instead of one per 64 KB
                            // chunk.
                            float percent = (float)((double)written / length);
                            if (float.IsNaN(reported) || percent - reported >= 0.01f)
                            {
                                reported = percent;
                                progress?.Report(Math.Min(percent, 1f));
                            }
                        }
                    }

                    // A server that ends the stream early is not a mod: the bytes are
                    // discarded rather than opened as if they were the whole package.
                    if (length > 0 && written != length)
                        throw new InvalidDataException("The download ended early.");
                }

                // Only a complete download gets the package's own name.
                File.Move(partial, finalPath, overwrite: true);
                // Cleared so the finally block has nothing left to remove. The package now sits
                // under finalPath.
                partial = string.Empty;
                progress?.Report(1f);
                // The result's Path is finalPath, which InstallFromUrlAsync installs from and then
                // discards.
                return Inspect(finalPath, root, extension);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            return ModInstallResult.Failed("The download was cancelled.");
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation came from the header or stall timeouts, not from the caller's
            // token.
            return ModInstallResult.Failed("The server stopped answering.");
        }
        catch (Exception ex)
        {
            return ModInstallResult.Failed("The download failed: " + ex.Message);
        }
        finally
        {
            // This runs on every early return and exception after partial was set, including the
            // size and early-end refusals.
            TryDelete(partial.Length > 0 ? partial : null);
        }
    }

    /// <summary>
    /// Downloads the package and installs it, one step for a mod manager that wants the
    /// whole job behind a progress bar. The download file is removed whether or not the
    /// install succeeds: what remains of it is the mod or nothing.
    /// </summary>
    public static async Task<ModInstallResult> InstallFromUrlAsync(string url, IProgress<float>? progress,
        CancellationToken cancel = default, string? modsRoot = null, string? packageExtension = null)
    {
        string extension = string.IsNullOrEmpty(packageExtension) ? ModWorkspace.PackageExtension : packageExtension;
        string root = modsRoot ?? DefaultModsRoot;
        ModInstallResult downloaded = await DownloadAsync(url, progress, cancel, root, extension).ConfigureAwait(false);
        if (!downloaded.Ok)
        {
            // Path may be empty, or the downloaded file when it failed inspection. DiscardDownload
            // ignores an empty path.
            DiscardDownload(downloaded.Path, root);
            return downloaded;
        }

        // InstallFromFile copies from the downloads directory through staging. The downloaded file
        // is never moved into the mods root itself.
        ModInstallResult installed = InstallFromFile(downloaded.Path, root, extension);
        DiscardDownload(downloaded.Path, root);
        return installed;
    }

    /// <summary>
    /// Removes a file only when it is under <paramref name="modsRoot"/>'s downloads
    /// directory: the UI may pass back a path it was handed and deletion must not become
    /// a way to remove anything the mods folder's siblings hold.
    /// </summary>
    public static void DiscardDownload(string path, string? modsRoot = null)
    {
        if (string.IsNullOrEmpty(path))
            return;
        // The trailing separator stops a sibling folder whose name only starts the same, such as
        // "downloads2", from passing the prefix test.
        string downloads = Path.GetFullPath(DownloadsDirectory(modsRoot ?? DefaultModsRoot)) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        if (full.StartsWith(downloads, StringComparison.Ordinal))
            TryDelete(full);
    }

    /// <summary>
    /// The text an installer shows before the player says yes: what the package is,
    /// where it would go, and — for a native mod — a warning that outranks the rest.
    /// </summary>
    public static string Describe(ModInstallResult result, string? packageExtension = null)
    {
        string extension = string.IsNullOrEmpty(packageExtension) ? ModWorkspace.PackageExtension : packageExtension;
        System.Text.StringBuilder text = new();
        string version = result.Version.Length > 0 ? "version " + result.Version : "no version stated";
        text.Append($"Install '{result.Title}' ({version}) as '{result.Name}'?");
        if (result.Replaces)
            text.Append($"\n\nThis replaces the installed '{result.Name}'. The old package is kept as {result.Name}{extension}{BackupExtension}.");

        if (result.HardMod)
        {
            text
                .Append("\n\nHARD MOD — this package contains native code. It is compiled into the game on this computer and runs with the game's full access to your system. Install it only if you trust its author. Native files:");
            // At most 12 native files are listed. With 15, twelve are shown plus "… and 3 more".
            foreach (string source in result.NativeSources.Take(12))
                text.Append("\n  • ").Append(source);
            if (result.NativeSources.Count > 12)
                text.Append($"\n  • … and {result.NativeSources.Count - 12} more");
        }

        if (result.MissingDependencies.Count > 0)
        {
            text.Append("\n\nIt needs mods you do not have enabled:");
            foreach (string missing in result.MissingDependencies)
                text.Append("\n  • ").Append(missing);
        }

        foreach (string warning in result.Warnings)
            text.Append("\n\n").Append(warning);

        text.Append("\n\nIt is added to the list disabled; tick it there to turn it on" + (result.HardMod ? ", which asks you to allow its native code." : "."));
        return text.ToString();
    }

    // -- checking ---------------------------------------------------------

    /// <summary>The one test a file must pass before its name is taken: real, a package, not enormous.</summary>
    private static string CheckFile(string packagePath, string name, string packageExtension)
    {
        if (packagePath.Length == 0 || !File.Exists(packagePath))
            return "No file at '" + packagePath + "'.";
        if (!packagePath.EndsWith(packageExtension, StringComparison.OrdinalIgnoreCase))
            return $"'{Path.GetFileName(packagePath)}' is not a mod package — only {packageExtension} files are installed.";
        long bytes;
        try { bytes = new FileInfo(packagePath).Length; }
        catch (Exception ex) { return ex.Message; }
        // The name is checked last, only for a file that exists, is a package and is within the
        // size limit.
        return bytes > MaxPackageBytes ? TooLarge(bytes) : CheckName(name);
    }

    /// <summary>A mod's name becomes its file name, its load-order entry and a display line.</summary>
    private static string CheckName(string name)
    {
        // A leading '.' is refused, which keeps names such as ".cache" out of the mods root.
        if (name.Length == 0 || name.Length > MaxNameLength || name[0] == '.'
            || !System.Linq.Enumerable.All(name, c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_')
            || !ModWorkspace.IsSafeModFolderName(name))
        {
            return $"'{name}' cannot be a mod name: use up to {MaxNameLength} letters, digits, spaces, "
                   + "'_', '-' or '.', not starting with '.'. Rename the file and try again.";
        }
        // The comparison ignores case, so "Peldelix" is reserved too.
        return string.Equals(name, "peldelix", StringComparison.OrdinalIgnoreCase)
            ? "'" + name + "' is reserved for the game's own hooks."
            : string.Empty;
    }

    /// <summary>
    /// Opens a package and reports what the installer needs to know about it: its
    /// self-description, what it ships, whether any of it is native code, and
    /// everything the player should see before saying yes.
    /// </summary>
    private static ModInstallResult InspectPackage(string packagePath, string name, string modsRoot, string packageExtension)
    {
        if (!F2ModPackage.TryOpen(packagePath, out F2ModPackage? package, out string openError) || package == null)
            return ModInstallResult.Failed("Not a readable mod package: " + openError, name, packagePath);

        using (package)
        {
            // The package's own length bounds every entry's offset and size.
            long fileLength = new FileInfo(packagePath).Length;
            List<string> warnings = [];
            List<string> natives = [];
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            bool compiled = false;

            foreach (F2ModEntry entry in package.Entries)
            {
                // One bad entry refuses the whole package. None of its other contents are
                // considered.
                string refusal = CheckEntry(entry, fileLength);
                if (refusal.Length > 0)
                    return ModInstallResult.Failed($"Refused: the package's entry '{Printable(entry.Path)}' {refusal}.", name, packagePath);

                string normalized = ModLoadOrder.Normalize(entry.Path);
                // Duplicates are found after normalizing, so "A\b.png" and "a/b.png" count as the
                // same entry.
                if (!seen.Add(normalized))
                    warnings.Add("The package lists '" + normalized + "' more than once; the last one is used.");

                if (ModNative.IsNativePath(normalized))
                {
                    natives.Add(normalized);
                    compiled |= ModNative.IsCompiled(normalized);
                }
            }

            if (package.Entries.Count == 0)
                warnings.Add("The package is empty.");

            ModMetadata metadata = package.Metadata;
            if (metadata.Version.Length == 0)
                warnings.Add("The package states no version.");

            // Problems in the package's JSON files are shown before anyone confirms.
            warnings.AddRange(ValidateJson(package));

            // Would this replace a package already there, and are the dependencies
            // it declares installed?
            List<ModInstall> inMods = ModWorkspace.DiscoverModInstalls(modsRoot, packageExtension);
            string self = Path.GetFullPath(packagePath);
            // Only a same-named mod at a different file counts as replaced. An in-place install
            // does not replace itself.
            bool replaces = inMods.Any(mod =>
                string.Equals(mod.Name, name, StringComparison.OrdinalIgnoreCase)
                && Path.GetFullPath(mod.PackagePath) != self);
            // Dependencies are checked against the other installed mods, not against an installed
            // copy of this same mod.
            inMods.RemoveAll(mod => string.Equals(mod.Name, name, StringComparison.OrdinalIgnoreCase));
            List<ModDependencyProblem> problems = ModDependencies.CheckOne(
                new ModInstall { Name = name, PackagePath = packagePath, Metadata = metadata },
                ModLoadOrder.Read(modsRoot), inMods);

            List<string> missing = [.. problems.Select(problem => problem.Message)];
            string title = metadata.Title.Length > 0 ? ModText.ForMod(packagePath, metadata.Title) : name;
            // Sorted so the native file list reads the same on every inspection.
            natives.Sort(StringComparer.Ordinal);
            return new ModInstallResult(name, title, metadata.Version, packagePath, compiled, natives, missing, warnings, string.Empty, replaces);
        }
    }

    /// <summary>
    /// Whether one entry record is internally consistent and safe to unpack: a relative
    /// path with no escape, no control characters, and bytes that exist in the file.
    /// </summary>
    private static string CheckEntry(F2ModEntry entry, long fileLength)
    {
        string path = entry.Path;
        if (path.Any(char.IsControl))
            return "contains a control character";
        // A ':' anywhere is refused, which also covers drive-qualified forms that are not rooted.
        if (path.StartsWith('/') || path.StartsWith('\\') || path.Contains(':') || Path.IsPathRooted(path))
            return "is an absolute path";
        string normalized = path.Replace('\\', '/');
        if (!ModNative.IsSafeRelativePath(normalized))
            return "escapes the package root";
        // Offset + Size is never added, so a huge Size cannot wrap the sum back inside the file.
        // For example, Offset 10 with Size near ulong.MaxValue would wrap to a small total. The
        // first test guarantees end - Offset cannot go below zero.
        ulong end = (ulong)fileLength;
        if (entry.Offset > end || entry.Size > end - entry.Offset)
            return "points outside the file";
        return string.Empty;
    }

    /// <summary>
    /// Every <c>.json</c> a package ships is checked against the game's data rules;
    /// each issue found becomes one warning line.
    /// </summary>
    private static IEnumerable<string> ValidateJson(F2ModPackage package)
    {
        List<string> problems = [];
        foreach (F2ModEntry entry in package.Entries)
        {
            string path = entry.Path.Replace('\\', '/');
            if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                continue;
            string text = System.Text.Encoding.UTF8.GetString(package.ReadEntryBytes(entry));
            foreach (ModIssue issue in ModValidate.Validate(path, text))
                problems.Add((issue.Error ? "error: " : "warning: ") + issue);
        }
        return problems;
    }

    // -- download helpers -------------------------------------------------

    private static bool IsRedirect(HttpStatusCode code)
        => code is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.SeeOther
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// The name the package is stored under. The response may give one
    /// (<c>Content-Disposition</c>); otherwise the last section of the address is taken.
    /// Only the name is kept — a path inside it plays no part in where the mod goes.
    /// </summary>
    private static string DownloadFileName(HttpResponseMessage response, Uri uri)
    {
        ContentDispositionHeaderValue? disposition = response.Content.Headers.ContentDisposition;
        // The extended filename* form is preferred when the server sends both.
        string name = (disposition?.FileNameStar ?? disposition?.FileName ?? string.Empty).Trim().Trim('"');
        if (name.Length == 0)
            name = Uri.UnescapeDataString(uri.AbsolutePath);
        // Only the last segment survives. A trailing slash is dropped first, so ".../pack/" gives
        // "pack". A bare "/" gives an empty name, which then fails the extension check.
        return Path.GetFileName(name.Replace('\\', '/').TrimEnd('/'));
    }

    private static string TooLarge(long bytes)
        => $"The package is {bytes / 1048576.0:0} MB; the limit is {MaxPackageBytes / 1048576} MB.";

    /// <summary>Strips control characters out of text that came from a package, before it reaches a sentence.</summary>
    private static string Printable(string path)
        => new(path.Select(c => char.IsControl(c) ? '?' : c).ToArray());

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
            // a stray partial file costs some disk space, never a working install
        }
    }
}
