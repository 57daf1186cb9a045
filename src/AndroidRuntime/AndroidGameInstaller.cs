/*
 * Builds a private, verified copy of a supported game on the device from a user-selected disc
 * image and an optional title update. Prepare creates a uniquely named attempt directory tagged
 * with an owner marker, and the caller's CopyInput delegates copy the inputs into its input
 * folder. The disc's executable and the update package are checked and hashed, the image is
 * extracted into game, and the update is laid over it. A size and SHA-256 manifest of every
 * extracted file is then recorded. ResolveEntries turns package entries into relative paths, and
 * DeleteOwnedChild removes only the input or game folder of a marked attempt, after rejecting any
 * link inside it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Stfs;
using Peldelix.Launcher.Xiso;
using Environment = System.Environment;
namespace Peldelix.AndroidRuntime;
public static class AndroidGameInstaller
{
    /// <summary>
    /// Supplied by the caller to copy one selected source to destination, reporting text through
    /// progress; Prepare checks the token again after each call returns.
    /// </summary>
    public delegate void CopyInput(string destination, Action<string> progress, CancellationToken cancellation);
    /// <summary>
    /// Directory is the attempt folder and GameRoot its extracted game folder; the hashes are
    /// lowercase hex SHA-256 of the copied inputs, with UpdateSha256 null when no update was given.
    /// </summary>
    public sealed record Prepared(string Directory, string GameRoot, string IsoSha256, string? UpdateSha256, int Files, long Bytes);

    public static Prepared Prepare(CopyInput iso, CopyInput? update, string privateRoot, Action<string> progress, CancellationToken cancellation)
    {
        privateRoot = AndroidRuntimeOptions.PhysicalPath(privateRoot, "installer root");
        cancellation.ThrowIfCancellationRequested();
        // A fresh N-format GUID gives each attempt its own directory, install- followed by 32 hex
        // digits, so retried runs do not share files.
        var attempt = Path.Combine(privateRoot, "install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(attempt);
        // The marker holds the directory's own name, which DeleteOwnedChild demands before
        // removing anything; it is written before the try block so the failure path below can
        // still clean up.
        File.WriteAllText(Path.Combine(attempt, ".peldelix-install-owner"), Path.GetFileName(attempt));
        var input = Path.Combine(attempt, "input");
        var game = Path.Combine(attempt, "game");
        Directory.CreateDirectory(input);
        try
        {
            var isoPath = Path.Combine(input, "disc.iso");
            var updatePath = Path.Combine(input, "title-update");
            progress("Copying selected disc into temporary private storage");
            iso(isoPath, progress, cancellation); cancellation.ThrowIfCancellationRequested();
            // Only the first 64 KiB of default.xex are read straight from the image, so an
            // unsupported disc is rejected before the long extraction; the chained || stops at the
            // first failing check, leaving that check's message in error.
            if (!XisoExtractor.TryReadRootFileHead(isoPath, "default.xex", 65536, out var head, out var error)
                || !TitleUpdate.TryReadExecutable(head, out var executable, out error)
                || !SupportedGame.IsExecutable(executable, out error))
                throw new InvalidDataException(error);
            TitleUpdate? patch = null; string? updateSha = null;
            if (update is not null)
            {
                progress("Copying selected title update"); update(updatePath, progress, cancellation); cancellation.ThrowIfCancellationRequested();
                // The package is checked before TitleUpdate.TryLoad parses it; the loaded update
                // must then match the supported title and apply to the executable read from the
                // disc.
                ValidatePackage(updatePath);
                if (!TitleUpdate.TryLoad(updatePath, out patch, out error) || !SupportedGame.IsTitleUpdate(patch.Identity, out error) || !patch.AppliesTo(executable, out error))
                    throw new InvalidDataException(error);
                updateSha = Hash(updatePath);
            }
            var isoSha = Hash(isoPath);
            // Headroom beyond the image's payload: with TotalBytes at 6 GiB, at least 8 GiB must
            // be free.
            const long minimumFreeSpace = 2L * 1024 * 1024 * 1024;
            long lastBytes = -1; long lastReport = Environment.TickCount64; bool spaceChecked = false;
            progress("Extracting game files on this phone");
            var extracted = XisoExtractor.ExtractImage(isoPath, game, out error, state =>
            {
                cancellation.ThrowIfCancellationRequested();
                // Free space is checked only on the first callback, the first point at which this
                // method sees TotalBytes.
                if (!spaceChecked)
                {
                    if (new DriveInfo(attempt).AvailableFreeSpace < state.TotalBytes + minimumFreeSpace)
                        throw new IOException("Not enough space to extract and compile the game; free additional storage and retry");
                    spaceChecked = true;
                }
                // Throttles reports: a callback is dropped when no bytes moved, or when under 250
                // ms have passed, unless CopiedBytes has reached TotalBytes, so the final 100% is
                // shown at once.
                if (state.CopiedBytes == lastBytes || (Environment.TickCount64 - lastReport < 250 && state.CopiedBytes != state.TotalBytes)) return;
                lastBytes = state.CopiedBytes; lastReport = Environment.TickCount64;
                // For example 750 of 3000 bytes gives 25; the product is formed in long before the
                // int cast, and an empty image reports 0 instead of dividing by zero.
                var percent = state.TotalBytes == 0 ? 0 : (int)(state.CopiedBytes * 100 / state.TotalBytes);
                progress($"Extracting game files: {percent}% ({state.CompletedFiles}/{state.TotalFiles})");
            });
            cancellation.ThrowIfCancellationRequested();
            if (!extracted) throw new InvalidDataException(error);
            // default.xex is checked again on the extracted copy, because the earlier check only
            // saw the head read from the image.
            if (!Directory.Exists(Path.Combine(game, "data")))
                throw new InvalidDataException("The disc is missing the game data directory");
            if (!TitleUpdate.TryReadExecutable(Path.Combine(game, "default.xex"), out executable, out error) || !SupportedGame.IsExecutable(executable, out error))
                throw new InvalidDataException(error);
            if (patch is not null)
            {
                // The update is written over the extracted disc, so its files replace any existing
                // file with the same path.
                progress("Extracting the title update"); ExtractUpdate(updatePath, game, patch, cancellation);
            }
            cancellation.ThrowIfCancellationRequested();
            // Manifest keyed by the path relative to game with forward slashes, compared
            // ordinally; each value holds the size and lowercase hex SHA-256.
            var files = new Dictionary<string, object>(StringComparer.Ordinal); long bytes = 0;
            progress("Verifying extracted game files");
            foreach (var file in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories))
            {
                cancellation.ThrowIfCancellationRequested();
                var size = new FileInfo(file).Length; bytes += size;
                files.Add(Path.GetRelativePath(game, file).Replace('\\', '/'), new { size, sha256 = Hash(file) });
            }
            var prepared = new Prepared(attempt, game, isoSha, updateSha, files.Count, bytes);
            // The manifest is written before the input copies go, and prepared.json last, so
            // prepared.json marks an attempt whose extraction finished and whose inputs were
            // removed.
            File.WriteAllText(Path.Combine(attempt, "extracted-files.json"), Engine_Json.Serialize(files));
            DeleteOwnedChild(attempt, "input");
            File.WriteAllText(Path.Combine(attempt, "prepared.json"), Engine_Json.Serialize(prepared));
            progress("Game files extracted and verified; temporary ISO and update copies removed");
            return prepared;
        }
        catch (Exception cause)
        {
            // Records whether cancellation was requested, removes input and game but keeps the
            // attempt folder and its marker, then rethrows the original exception.
            File.WriteAllText(Path.Combine(attempt, "failure.json"), Engine_Json.Serialize(new { phase = "preparation", cancellation.IsCancellationRequested, error = cause.Message }));
            DeleteOwnedChild(attempt, "input"); DeleteOwnedChild(attempt, "game"); throw;
        }
    }
    /// <summary>
    /// A file without the package magic counts as a bare patch if it is at most 64 MiB. A package
    /// needs content type 0xb0000 and the supported title id. Each file entry must be at most 64
    /// MiB and no larger than the file, entries total at most 512 MiB, and exactly one .xexp entry
    /// is allowed. All paths must resolve through ResolveEntries.
    /// </summary>
    private static void ValidatePackage(string package)
    {
        using var stream = File.OpenRead(package);
        Span<byte> magic = stackalloc byte[4]; stream.ReadExactly(magic);
        if (!StfsPackage.IsPackage(magic))
        {
            if (stream.Length > 64 * 1024 * 1024) throw new InvalidDataException("Title-update patch is too large");
            return;
        }
        if (!StfsPackage.TryReadHeader(package, out var header, out var error)
            || !StfsPackage.TryListEntries(package, out var entries, out error))
            throw new InvalidDataException(error);
        if (header.ContentType != 0xb0000 || header.TitleId != SupportedGame.TitleId)
            throw new InvalidDataException("Select the Fable 2 title-update package");
        if (entries.Any(entry => !entry.IsDirectory && (entry.Size > 64L * 1024 * 1024 || entry.Size > stream.Length))
            || entries.Sum(entry => entry.Size) > 512L * 1024 * 1024)
            throw new InvalidDataException("Title-update package has invalid or oversized entries");
        if (entries.Count(entry => !entry.IsDirectory && entry.Name.EndsWith(".xexp", StringComparison.OrdinalIgnoreCase)) != 1)
            throw new InvalidDataException("Title update must contain exactly one executable patch");
        ResolveEntries(entries);
    }
    /// <summary>
    /// Copies a package's non-.xexp files to the paths ResolveEntries gives, finding each by name,
    /// parent and start block; the patch body is written to game/default.xexp whatever the source
    /// kind.
    /// </summary>
    private static void ExtractUpdate(string package, string game, TitleUpdate patch, CancellationToken cancellation)
    {
        if (patch.SourceKind == "title update package")
        {
            if (!StfsPackage.TryListEntries(package, out var entries, out var error)) throw new InvalidDataException(error);
            var paths = ResolveEntries(entries);
            for (var index = 0; index < entries.Count; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var expected = entries[index];
                var output = Path.Combine(game, paths[index]);
                if (expected.IsDirectory) Directory.CreateDirectory(output);
                else if (!expected.Name.EndsWith(".xexp", StringComparison.OrdinalIgnoreCase))
                {
                    if (!StfsPackage.TryReadFile(package, entry => entry.Name == expected.Name && entry.ParentIndex == expected.ParentIndex && entry.StartBlock == expected.StartBlock, out _, out var bytes, out error)) throw new InvalidDataException(error);
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!); File.WriteAllBytes(output, bytes);
                }
            }
        }
        File.WriteAllBytes(Path.Combine(game, "default.xexp"), patch.Patch);
    }
    /// <summary>
    /// Walks each entry's ParentIndex up to the root value ushort.MaxValue and reverses the names:
    /// entry 2, a.bin, under directory 0, content, whose parent is 65535, becomes content/a.bin.
    /// </summary>
    public static string[] ResolveEntries(IReadOnlyList<StfsPackage.Entry> entries)
    {
        var result = new string[entries.Count]; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < entries.Count; index++)
        {
            var stack = new List<string>(); var visited = new HashSet<int>();
            for (var cursor = index; cursor != ushort.MaxValue; cursor = entries[cursor].ParentIndex)
            {
                // Rejects an index outside the list, a repeated index (a cycle) and chains deeper
                // than 256 levels.
                if (cursor < 0 || cursor >= entries.Count || !visited.Add(cursor) || visited.Count > 256)
                    throw new InvalidDataException("Invalid or cyclic title-update directory hierarchy");
                var node = entries[cursor];
                // A name may not be empty, . or .., or contain control characters, slashes, colons
                // or backslashes, and every ancestor must be a directory, so each path is a chain
                // of plain components.
                if (node.Name is not { Length: > 0 } || node.Name is "." or ".." || node.Name.Any(character => character < 32 || character is '/' or ':' or '\\' or '\0')
                    || (cursor != index && !node.IsDirectory)) throw new InvalidDataException("Unsafe title-update entry");
                stack.Add(node.Name);
            }
            stack.Reverse(); result[index] = Path.Combine(stack.ToArray());
            // Paths differing only in letter case count as duplicates.
            if (!names.Add(result[index])) throw new InvalidDataException("Duplicate title-update path");
        }
        return result;
    }
    /// <summary>
    /// Lowercase hex of the file's SHA-256, the form used for the ISO, the update and every
    /// manifest entry.
    /// </summary>
    private static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(Engine_Hash.Sha256(stream)).ToLowerInvariant(); }
    public static void DeleteOwnedChild(string attempt, string child)
    {
        if (child != "input" && child != "game") throw new InvalidDataException("Unknown installer temporary directory");
        var owner = Path.Combine(attempt, ".peldelix-install-owner");
        // The attempt must hold the marker whose text equals its own name, be named install-…, and
        // not itself be a reparse point.
        if (!File.Exists(owner) || File.ReadAllText(owner) != Path.GetFileName(attempt) || !Path.GetFileName(attempt).StartsWith("install-", StringComparison.Ordinal)
            || (File.GetAttributes(attempt) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Temporary directory is not owned by this installer");
        // A missing child is a no-op; otherwise the whole tree is scanned for links before the
        // recursive delete.
        var target = Path.Combine(attempt, child); if (!Directory.Exists(target)) return;
        RejectLinks(target); Directory.Delete(target, true);
    }
    private static void RejectLinks(string path)
    {
        // Each entry is tested for a reparse point before Directory.Exists is asked, so recursion
        // only descends into directories that are not links.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Installer cleanup does not follow symbolic links");
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Installer cleanup does not follow symbolic links");
            if (Directory.Exists(entry)) RejectLinks(entry);
        }
    }
}
