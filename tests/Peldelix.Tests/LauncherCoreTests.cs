/*
 * The tests build every input in memory or under a temporary folder: XEX2 heads, release zips,
 * depfiles and JSON answers. Each input goes straight to one launcher core class, and the test
 * checks the result and the words of the error. XexHead and UsaEuropeMediaId are internal so that
 * LauncherCoreBuildTests can build its disc images from them. The INI is static process state, so
 * each INI test reloads it from a path under its own root before use. The shared collection keeps
 * these tests from running beside the build tests, which also load and set it.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Updates;
using Peldelix.Recompile;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The launcher's engine-free core: the disc check, the INI, the patches list, the news feed's
/// parsing and the self-update. Every image, archive and answer is written by the test; the update
/// is served from 127.0.0.1.
/// </summary>
// The launcher's INI is one for the process: the classes that load or set it run one at a time.
[Collection(nameof(LauncherCoreBuildTests))]
public sealed class LauncherCoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty folder, and paths
    /// like config.ini never collide between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-launcher-").FullName;

    /// <summary>
    /// Recursive delete also clears the release work folder, the cache folder and anything else a
    /// test put under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    // ---- the disc check --------------------------------------------------------------------------

    internal static readonly byte[] UsaEuropeMediaId =
        [0xA5, 9, 0xA2, 0xD6, 0xD9, 0xE9, 0x98, 0x32, 0x7C, 0x39, 0x80, 0x33, 0x71, 0x6F, 10, 13];

    /// <summary>
    /// A XEX2 head: the optional header table at 24, its records at 0x40, the security block at
    /// 0x100 with the media ID at +0x140. Digests and keys are left zero.
    /// </summary>
    internal static byte[] XexHead(uint titleId, byte[] mediaId, uint version, uint? patchedFrom = null)
    {
        // 0x300 bytes is enough for the header table, the records at 0x40 to 0x8F, and the media
        // ID ending at 0x250. Every byte not written stays zero, digests included.
        var head = new byte[0x300];
        Encoding.ASCII.GetBytes("XEX2").CopyTo(head, 0);
        // The word at 16 is the offset of the security block. The media ID is placed relative to
        // it below, so the two offsets must change together.
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(16), 0x100);
        if (patchedFrom is { } source)
        {
            // In the patch head the header count is 2, with 8-byte entries (key, then record
            // offset) at 24 and 32. The first record, at 0x40, is the delta descriptor; its target
            // version sits at +4 and its source version at +8. The second entry points at 0x60,
            // which is left zeroed.
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(20), 2);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(24), 0x000005FF);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(28), 0x40);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(32), 0x000003FF);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(36), 0x60);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0x44), version);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0x48), source);
        }
        else
        {
            // In the plain head there is a single entry, execution info at 0x40, with the version
            // at +4 and the title ID at +0xC. That gives 0x44 and 0x4C.
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(20), 1);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(24), 0x00040006);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(28), 0x40);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0x44), version);
            BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0x4C), titleId);
        }
        // 0x100 + 0x140 puts the 16-byte media ID at 0x240 to 0x24F. This matches the offset in
        // the word at 16.
        mediaId.CopyTo(head, 0x100 + 0x140);
        return head;
    }

    private static XexIdentity Identity(byte[] head)
    {
        // A head that does not parse fails here with the reader's own error, so a later assertion
        // never runs on a default identity.
        Assert.True(XexIdentity.TryRead(head, out XexIdentity identity, out string error), error);
        return identity;
    }

    [Fact]
    public void SupportedGame_refuses_an_executable_that_is_not_a_supported_pressing()
    {
        var fable2 = Engine_Title.Fable2;

        // Right title, right media ID and version: still refused, its image digest is not the program's.
        Assert.False(SupportedGame.IsExecutable(fable2, Identity(XexHead(fable2.TitleId, UsaEuropeMediaId, 26)), out string error));
        // The digest bytes are left zero by XexHead, so a head with every other field right still
        // reaches this refusal.
        Assert.Contains("image digest", error);

        // The clone keeps the shared static array intact for the other tests. Flipping the last
        // byte yields a media ID that differs in one place only.
        byte[] otherMedia = (byte[])UsaEuropeMediaId.Clone();
        otherMedia[15] ^= 0xFF;
        Assert.False(SupportedGame.IsExecutable(fable2, Identity(XexHead(fable2.TitleId, otherMedia, 26)), out error));
        Assert.Contains("different pressing", error);

        // Only the title ID differs from the first case, so the error names the title and not the
        // pressing.
        Assert.False(SupportedGame.IsExecutable(fable2, Identity(XexHead(0x12345678, UsaEuropeMediaId, 26)), out error));
        Assert.Contains("not Fable 2", error);

        // Version 27 against the supported 26, with the title and media ID unchanged.
        Assert.False(SupportedGame.IsExecutable(fable2, Identity(XexHead(fable2.TitleId, UsaEuropeMediaId, 27)), out error));
        Assert.Contains("only supports version", error);
    }

    [Fact]
    public void SupportedGame_refuses_a_title_update_that_is_not_the_supported_one()
    {
        var fable2 = Engine_Title.Fable2;

        // The supported versions, but not the update's changes (its delta digest).
        XexIdentity patch = Identity(XexHead(0, UsaEuropeMediaId, 282, patchedFrom: 26));
        // The delta descriptor branch of XexHead is what marks the identity as a patch.
        Assert.True(patch.IsPatch);
        Assert.False(SupportedGame.IsTitleUpdate(fable2, patch, out string error));
        // Versions 282 from 26 are the supported pair, so the refusal comes from the zeroed delta
        // data.
        Assert.Contains("first block hash", error);

        // One version step past the supported update is refused as the wrong update, not for its
        // hash.
        Assert.False(SupportedGame.IsTitleUpdate(fable2, Identity(XexHead(0, UsaEuropeMediaId, 283, patchedFrom: 26)), out error));
        Assert.Contains("not the supported title update", error);

        byte[] otherMedia = (byte[])UsaEuropeMediaId.Clone();
        otherMedia[15] ^= 0xFF;
        Assert.False(SupportedGame.IsTitleUpdate(fable2, Identity(XexHead(0, otherMedia, 282, patchedFrom: 26)), out error));
        Assert.Contains("different pressing", error);
    }

    [Fact]
    public void A_title_update_keeps_its_source_version_when_execution_info_follows_the_delta()
    {
        // Execution info keyed after the delta descriptor, as the table is sorted by key.
        byte[] head = XexHead(0, UsaEuropeMediaId, 282, patchedFrom: 26);
        // The count goes from 2 to 3, and the new entry is at 24 + 2 × 8 = 40. Its key sorts after
        // the delta descriptor's key. Its record at 0x80 carries execution info with version 282
        // at 0x84 and no source version, so it must not clear the 26 read from the delta.
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(20), 3);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(40), 0x00040006);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(44), 0x80);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0x84), 282);

        XexIdentity patch = Identity(head);
        Assert.Equal(282u, patch.Version);
        Assert.Equal(26u, patch.SourceVersion);
    }

    // ---- the launcher's INI and the patches window ------------------------------------------------

    [Fact]
    public void Ini_loads_changes_and_saves_the_user_layer_over_its_defaults()
    {
        string path = Path.Combine(_root, "config.ini");
        File.WriteAllText(path, "[Game]\nGamePath=games/\n[Github]\nBranch=\n");
        // Defaults are loaded as a separate layer before the user file, so a later Save writes
        // only the user values.
        Ini.LoadDefaultsFromText("[Github]\nName=owner/project\nBranch=main\n");
        Ini.Load(path);

        // The user file's value wins over the caller's fallback "assets/".
        Assert.Equal("games/", Ini.GetString("GamePath", "assets/", "Game"));
        // An empty user value falls through to the default.
        Assert.Equal("main", Ini.GetString("Branch", "x", "Github"));

        // These keys are in sections the file does not have yet, so Save must create the Audio and
        // Video sections.
        Ini.SetInt("Volume", 7, "Audio");
        Ini.SetBool("Fullscreen", true, "Video");
        Ini.Save();
        // Reloading from disk proves the values were written and not only kept in memory.
        Ini.Load(path);

        Assert.Equal(7, Ini.GetInt("Volume", 0, "Audio"));
        Assert.True(Ini.GetBool("Fullscreen", false, "Video"));
        Assert.Equal("owner/project", Ini.GetString("Name", string.Empty, "Github"));
        // Defaults never reach the file.
        Assert.DoesNotContain("owner/project", File.ReadAllText(path));
    }

    [Fact]
    public void Ini_keeps_headerless_keys_headerless_when_a_section_was_read_first()
    {
        // The file starts with a [Game] header, so a key with no section must be written above it;
        // placed after it, the key would be read back as part of Game.
        string path = Path.Combine(_root, "config.ini");
        File.WriteAllText(path, "[Game]\nGamePath=games/\n");
        Ini.Load(path);

        Ini.SetString("Language", "fr", string.Empty);
        Ini.Save();
        Ini.Load(path);

        Assert.Equal("fr", Ini.GetString("Language", string.Empty, string.Empty));
        // Reading the same key under Game returns the fallback, which shows the key was not
        // attached to the last section read.
        Assert.Equal(string.Empty, Ini.GetString("Language", string.Empty, "Game"));
    }

    [Fact]
    public void Patches_are_read_from_the_source_and_become_launch_arguments()
    {
        // The third line has a different argument shape from the first two (description second, an
        // extra 60 last). The parser must still take 30 as its value.
        const string source = """
            REXCVAR_DEFINE_BOOL(skip_intro, false, "Patches", "Skip the intro movies");
            REXCVAR_DEFINE_INT32(fov_percent, 100, "Patches", "Field of view");
            REXCVAR_DEFINE_INT32(frame_cap, 30, "Frame rate cap", 60);
            """;
        // Loading empty text resets the static INI. Without it, values saved by another test could
        // become the patches' starting values.
        Ini.LoadFromText(string.Empty, Path.Combine(_root, "config.ini"));

        List<Patch> parsed = PatchSource.ParseResponse(source);
        Assert.Equal(["skip_intro", "fov_percent", "frame_cap"], parsed.Select(patch => patch.Name));
        Assert.Equal("Skip the intro movies", parsed[0].Description);
        Assert.Equal(100, parsed[1].IntValue);
        Assert.Equal(30, parsed[2].IntValue);

        var patches = new Patches();
        patches.Init(source);
        patches.Items[0].Enabled = true;
        patches.Items[1].IntValue = 110;

        // Arguments follow the source order. frame_cap was not changed and is still passed, with
        // its default of 30.
        Assert.Equal(["--skip_intro=true", "--fov_percent=110", "--frame_cap=30"], patches.GetPatchLaunchArguments());
        // The chosen values are kept in the INI for the next start.
        Assert.Equal("true", Ini.GetString("skip_intro", string.Empty, "Patches"));
        Assert.Equal("110", Ini.GetString("fov_percent", string.Empty, "Patches"));
    }

    [Fact]
    public void An_int_patch_is_saved_with_its_type()
    {
        // An empty INI bound to a path, so Save below has a file to write to.
        string path = Path.Combine(_root, "config.ini");
        Ini.LoadFromText(string.Empty, path);
        var patches = new Patches();
        patches.Init("""REXCVAR_DEFINE_INT32(fov_percent, 100, "Patches", "Field of view");""");

        // The return value is unused; the call is made because it writes each patch's value and
        // type into the INI.
        patches.GetPatchLaunchArguments();
        Ini.Save();
        Ini.Load(path);

        // Without it the saved value reloads as a bool patch.
        Assert.Equal("int", Ini.GetString("fov_percent_type", "bool", "PatchTypes"));
    }

    // ---- news --------------------------------------------------------------------------------------

    [Fact]
    public void GitHubApi_reads_commits_and_contributors_from_the_answers()
    {
        // The second entry has an empty commit object, with no message, author or date, to test
        // how a partial answer is read.
        const string commits = """
            [{"sha":"0123456789abcdef","commit":{"message":"Fix the bridge (#42)\n\nLonger text","author":{"name":"Ann","date":"2026-02-03T04:05:06Z"}}},
             {"sha":"abc","commit":{}}]
            """;
        List<GitCommit>? parsed = GitHubApi.ParseCommits(commits);
        Assert.NotNull(parsed);
        // The sha is cut to its first 8 characters, the message to its first line, and the date to
        // its day part.
        Assert.Equal(new GitCommit("01234567", "Fix the bridge (#42)", "Ann", "2026-02-03"), parsed[0]);
        // A malformed entry still becomes a row.
        Assert.Equal(new GitCommit("abc", string.Empty, string.Empty, string.Empty), parsed[1]);
        // The trailing " (#42)" is removed from the title and returned separately as "42".
        Assert.Equal("Fix the bridge", GitHubApi.SplitPullRequest(parsed[0].Message, out string pullRequest));
        Assert.Equal("42", pullRequest);

        // The second contributor has no avatar_url and a fractional contribution count.
        List<GitContributor>? contributors = GitHubApi.ParseContributors(
            """[{"login":"ann","avatar_url":"http://127.0.0.1/a.png","contributions":12},{"login":"bo","contributions":1.5}]""");
        Assert.NotNull(contributors);
        Assert.Equal(new GitContributor("ann", string.Empty, "http://127.0.0.1/a.png", 12), contributors[0]);
        // A count of 1.5 is not a whole number and reads as 0, while the row itself is kept.
        Assert.Equal(0, contributors[1].Contributions);

        // An error object is a failure, not an empty list.
        Assert.Null(GitHubApi.ParseCommits("""{"message":"API rate limit exceeded"}"""));
        // Text that is not JSON is also a failure (null), the same as the rate-limit object above.
        Assert.Null(GitHubApi.ParseContributors("not json"));
    }

    // ---- self-update -------------------------------------------------------------------------------

    private static string Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>A release zip: one top folder holding the files and, unless left out, their hash list.</summary>
    private static byte[] ReleaseZip(IReadOnlyList<(string Path, byte[] Bytes)> files, string? hashList = null)
    {
        // The release zip is built entirely in memory and never touches the test folder.
        using var memory = new MemoryStream();
        // The zip is opened with leaveOpen true, and its own using block closes it first. Closing
        // it writes the central directory, so ToArray below returns a complete archive while the
        // stream is still open.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        {
            foreach ((string path, byte[] bytes) in files)
            {
                using Stream entry = zip.CreateEntry("Peldelix/" + path).Open();
                entry.Write(bytes);
            }
            // The default list has one line per file, a lowercase SHA-256 hex, two spaces, then
            // the path inside the top folder. A test can pass its own list to make a hash
            // mismatch.
            hashList ??= string.Concat(files.Select(file => Hex(file.Bytes) + "  " + file.Path + "\n"));
            using Stream list = zip.CreateEntry("Peldelix/package-hashes.txt").Open();
            // The hash list sits beside the files, under the same Peldelix/ top folder.
            list.Write(Encoding.UTF8.GetBytes(hashList));
        }
        return memory.ToArray();
    }

    /// <summary>Serves <paramref name="body"/> once at http://127.0.0.1:port/release.zip and installs it.</summary>
    private async Task<ManagedDownloadProgress> InstallServed(byte[] body)
    {
        // Binding port 0 lets the system pick a free port. The probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The task answers exactly one request, so the installer must fetch the file in a single
        // GET.
        Task serving = Task.Run(async () =>
        {
            HttpListenerContext context = await server.GetContextAsync();
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });

        // The size given to ReleaseBuild is the body's length, so it matches the Content-Length
        // sent above.
        var build = new ReleaseBuild("Peldelix 2", "2026-02-03", "peldelix-linux.zip", body.Length, $"http://127.0.0.1:{port}/release.zip");
        var progress = new ManagedDownloadProgress();
        bool succeeded = false;
        // InstallAsync is not awaited. Completion is observed through progress, polled every 50 ms
        // for at most 600 turns, which is 30 seconds.
        ReleaseInstaller.InstallAsync(build, _root, progress, () => succeeded = true);
        for (int wait = 0; wait < 600 && !progress.IsComplete; wait++)
            await Task.Delay(50);
        // Awaiting the server task makes sure the request was actually served and lets any
        // exception inside it fail the test.
        await serving;

        Assert.True(progress.IsComplete);
        // The success callback must run exactly when progress reports no error, never on a failed
        // install.
        Assert.Equal(!progress.HasError, succeeded);
        return progress;
    }

    [Fact]
    public async Task ReleaseInstaller_installs_a_served_release_over_the_app()
    {
        File.WriteAllText(Path.Combine(_root, "app.txt"), "old");
        byte[] app = Encoding.UTF8.GetBytes("new");
        byte[] library = [1, 2, 3, 4];

        // app.txt replaces an existing file, and bin/lib.so needs a folder the app root does not
        // have yet.
        ManagedDownloadProgress progress = await InstallServed(ReleaseZip([("app.txt", app), ("bin/lib.so", library)]));

        Assert.False(progress.HasError, progress.GetErrorMessage());
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "app.txt")));
        Assert.Equal(library, File.ReadAllBytes(Path.Combine(_root, "bin", "lib.so")));
        // What the package put in place is listed for the next update, and the work files are gone.
        string work = ReleaseInstaller.WorkDirectory(_root);
        // The manifest in the work folder records each installed path, here with a forward slash
        // as in the zip.
        Assert.Contains("bin/lib.so", File.ReadAllLines(Path.Combine(work, ReleaseInstaller.ManifestName)));
        // The staged copy and any .download file are removed once the install is done.
        Assert.False(Directory.Exists(Path.Combine(work, "staged")));
        Assert.Empty(Directory.GetFiles(work, "*.download"));
    }

    [Fact]
    public async Task ReleaseInstaller_leaves_the_app_alone_when_a_file_fails_its_hash()
    {
        File.WriteAllText(Path.Combine(_root, "app.txt"), "old");
        byte[] app = Encoding.UTF8.GetBytes("new");

        // The listed hash belongs to "other", so app.txt fails verification after download.
        ManagedDownloadProgress progress = await InstallServed(
            ReleaseZip([("app.txt", app)], Hex(Encoding.UTF8.GetBytes("other")) + "  app.txt\n"));

        Assert.True(progress.HasError);
        Assert.Contains("damaged", progress.GetErrorMessage());
        // The check happens before anything is applied, so the old file is untouched.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_root, "app.txt")));
    }

    [Fact]
    public void ReleaseInstaller_puts_the_previous_build_back_when_applying_fails()
    {
        File.WriteAllText(Path.Combine(_root, "app.txt"), "old");
        // A folder where the package has a file: the second file cannot be put in place.
        Directory.CreateDirectory(Path.Combine(_root, "bin", "lib.so"));
        // The package is written to disk and passed to Extract directly, skipping the download.
        // Extract returns its error as a string.
        string package = Path.Combine(_root, "release.zip");
        File.WriteAllBytes(package, ReleaseZip([("app.txt", Encoding.UTF8.GetBytes("new")), ("bin/lib.so", [1, 2])]));

        string error = ReleaseInstaller.Extract(package, _root);

        // app.txt was already replaced when bin/lib.so failed, so this message together with "old"
        // below shows the rollback ran.
        Assert.Contains("The previous build was put back.", error);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_root, "app.txt")));
        // The plan file is gone, so nothing is left that marks the apply step as unfinished.
        Assert.False(File.Exists(Path.Combine(ReleaseInstaller.WorkDirectory(_root), ReleaseInstaller.PlanName)));
        // Nothing is left half-done for the next start to undo.
        Assert.Equal(string.Empty, ReleaseInstaller.Recover(_root));
    }
    // ---- the compile cache the game-code build keeps ------------------------------------------------

    [Fact]
    public void CompileCache_reuses_an_object_until_something_it_read_changes()
    {
        // The space in "src dir" makes the depfile escape it, so Parse must undo the escape.
        string source = Path.Combine(_root, "src dir", "a.cpp");
        string header = Path.Combine(_root, "src dir", "a.h");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(source, "#include \"a.h\"\n");
        File.WriteAllText(header, "int x;\n");
        string built = Path.Combine(_root, "a.o");
        File.WriteAllBytes(built, [1, 2, 3]);
        // The dependency file as the compiler writes it: escaped spaces, a continued line.
        string depfile = built + ": " + source.Replace(" ", "\\ ") + " \\\n  " + header.Replace(" ", "\\ ") + "\n";
        // Parse drops the target before the colon, the line continuation and the escapes, and
        // returns the sources in written order.
        Assert.Equal([source, header], CompileDepfile.Parse(depfile));

        // Each call opens a new cache over the same folder, standing in for a separate build run
        // that sees only what is on disk.
        CompileCache Open() => new(Path.Combine(_root, "cache"),
            [CompileInputRoot.DiskHashed("src/", Path.GetDirectoryName(source)!, true)], ["a.cpp", "a.h"], ["src/"], "zig 0.14 -O2");

        CompileCache first = Open();
        // An empty cache finds nothing for a source it has never stored.
        Assert.Null(first.Find(source, "-DA"));
        // Store copies the built object into the cache and returns the copy's path; the bytes must
        // match the object given.
        string stored = first.Store(source, built, depfile, false, "-DA");
        Assert.Equal([1, 2, 3], File.ReadAllBytes(stored));

        CompileCache second = Open();
        // A fresh instance finds the entry stored by the first, keyed by the source and the "-DA"
        // flags.
        Assert.Equal(stored, second.Find(source, "-DA"));
        Assert.True(second.Complete);
        Assert.Contains("a.h", second.TrackedInputs);
        // Other defines are another compile.
        Assert.Null(second.Find(source, "-DB"));

        // a.h was listed in the depfile, so changing its content makes the stored object unusable
        // for a new run.
        File.WriteAllText(header, "int y;\n");
        Assert.Null(Open().Find(source, "-DA"));
    }

    // An object built with the precompiled header is found through it; a run that finds it keeps
    // the header's entry, so pruning the unused entries does not strand the object.
    [Fact]
    public void CompileCache_keeps_the_precompiled_header_a_found_object_was_built_with()
    {
        string tree = Path.Combine(_root, "src");
        Directory.CreateDirectory(tree);
        string source = Path.Combine(tree, "a.cpp"), header = Path.Combine(tree, "pch.h");
        File.WriteAllText(source, "int a;\n");
        File.WriteAllText(header, "int h;\n");
        string built = Path.Combine(_root, "a.o"), pch = Path.Combine(_root, "pch.h.gch");
        File.WriteAllBytes(built, [1]);
        File.WriteAllBytes(pch, [2]);
        CompileCache Open() => new(Path.Combine(_root, "cache"), [CompileInputRoot.DiskHashed("src/", tree, true)], ["a.cpp"], ["src/"], "zig");

        CompileCache first = Open();
        // The precompiled header is stored first with its own depfile, before the object built
        // with it.
        first.StorePch(pch + ": " + header + "\n", pch, null, null);
        // The object's depfile lists pch.h, so finding the object later depends on the header's
        // entry.
        string stored = first.Store(source, built, built + ": " + source + " " + header + "\n", true, null);

        CompileCache second = Open();
        Assert.Equal(stored, second.Find(source, null));
        // The second run found the object, so pruning with these arguments must keep both it and
        // the header entry it was stored with.
        second.KeepOnlyUsed(1, 0L, null);

        // A third run still finds the object, which shows the header's entry survived the prune.
        Assert.Equal(stored, Open().Find(source, null));
    }
}
