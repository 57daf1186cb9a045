/*
 * Tests the phone runtime's parts that run without the engine, each on text or bytes the test
 * builds: android-runtime.json parsing, the installer's disc and package refusals, the module's
 * ELF check, the movie skip timer, the Back key's outcomes, tombstone decoding and the lean fog
 * table. Xex, Image and Package hand-build installer inputs. Varint, Scalar, Bytes, Text and
 * Message encode the protobuf fields that the tombstone tests feed to AndroidTombstone.Decode.
 * Files go into a per-instance temporary folder that Dispose deletes.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Text;
using Peldelix.AndroidRuntime;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The phone runtime's engine-free parts: its runtime options, the installer's checks, the movie
/// skip policy, the Back key, the tombstone reader and the lean fog table, on data the tests write.
/// </summary>
public sealed class AndroidTests : IDisposable
{
    private const int Sector = 2048;
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-android-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // ---- android-runtime.json -----------------------------------------------------------------

    [Fact]
    public void RuntimeOptions_Parse_reads_the_file_and_takes_relative_paths_from_the_user_folder()
    {
        // The relative game_root and save_import_root are joined to the user folder, and the
        // absolute module_path is kept as given.
        var options = AndroidRuntimeOptions.Parse(
            """{ "game_root": "phone-installs/install-1/game", "module_path": "/abs/module.so", "skip_movies": true, "movie_dwell_seconds": 4.5, "save_import_root": "import" }""",
            _root);

        Assert.Equal(Path.Combine(_root, "phone-installs", "install-1", "game"), options.GameRoot);
        Assert.Equal("/abs/module.so", options.ModulePath);
        Assert.True(options.SkipMovies);
        Assert.Equal(4.5, options.MovieDwellSeconds);
        Assert.Equal(Path.Combine(_root, "import"), options.SaveImportRoot);
    }

    [Fact]
    public void RuntimeOptions_Parse_defaults_the_optional_keys_and_refuses_a_file_without_a_module()
    {
        // Only the two keys Parse requires are present, so every other option falls back to its
        // default.
        var options = AndroidRuntimeOptions.Parse("""{ "game_root": "/g", "module_path": "/m.so" }""", _root);
        Assert.False(options.SkipMovies);
        Assert.Null(options.SaveImportRoot);
        // The default dwell must be one the movie policy accepts.
        _ = new AndroidMovieSkipPolicy(true, options.MovieDwellSeconds);

        // A missing module_path and text that is not JSON both surface as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => AndroidRuntimeOptions.Parse("""{ "game_root": "/g" }""", _root));
        Assert.Throws<InvalidDataException>(() => AndroidRuntimeOptions.Parse("not json", _root));
    }

    // ---- the installer's checks ------------------------------------------------------------------

    /// <summary>An XDVDFS image whose root holds one file, default.xex (InstallTests builds it).</summary>
    private static byte[] Image(byte[] xex) => InstallTests.FlatImage(("default.xex", xex));

    /// <summary>A XEX2 head of a made-up title and pressing.</summary>
    private static byte[] Xex()
    {
        // A 0x300-byte head with the XEX2 magic and a few fixed big-endian fields, plus 16 bytes
        // 0x30 to 0x3F written at 0x100 + 0x140 = 0x240.
        var head = new byte[0x300];
        Encoding.ASCII.GetBytes("XEX2").CopyTo(head, 0);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(16), 0x100);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(24), 0x00040006);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(28), 0x40);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0x44), 1);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(0x4C), 0x12345678);
        Enumerable.Range(0x30, 16).Select(i => (byte)i).ToArray().CopyTo(head, 0x100 + 0x140);
        return head;
    }

    [Fact]
    public void GameInstaller_refuses_a_disc_that_is_not_a_supported_pressing_and_keeps_only_the_failure_record()
    {
        var image = Image(Xex());
        bool updateCopied = false;
        var installs = Path.Combine(_root, "phone-installs");

        // The first callback writes the disc image to the target Prepare names. The second stands
        // for the title-update copy and only records that it ran.
        Assert.Throws<InvalidDataException>(() => AndroidGameInstaller.Prepare(
            (target, _, _) => File.WriteAllBytes(target, image),
            (_, _, _) => updateCopied = true,
            installs, _ => { }, CancellationToken.None));

        // The check comes before the title update is even copied; the copied disc is removed.
        Assert.False(updateCopied);
        // Exactly one attempt folder remains, holding failure.json and neither the copied input
        // nor prepared.json.
        var attempt = Assert.Single(Directory.GetDirectories(installs));
        Assert.True(File.Exists(Path.Combine(attempt, "failure.json")));
        Assert.False(Directory.Exists(Path.Combine(attempt, "input")));
        Assert.False(File.Exists(Path.Combine(attempt, "prepared.json")));
    }

    /// <summary>A CON package with one file, default.xexp, of the given content type.</summary>
    private string Package(uint contentType)
    {
        // A zero-filled package of a 0xC000-byte head and two 0x1000 blocks. Only the fields below
        // are set, among them the passed content type and Launcher.Core.SupportedGame's title id.
        var package = new byte[0xC000 + 2 * 0x1000];
        Encoding.ASCII.GetBytes("CON ").CopyTo(package, 0);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(0x340), 0xAD0E);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(0x344), contentType);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(0x360), Launcher.Core.SupportedGame.TitleId);
        package[0x379 + 3] = 1;
        // One file-table entry at 0xC000 names default.xexp and stores its name length ORed with
        // 0x40.
        int at = 0xC000;
        Encoding.ASCII.GetBytes("default.xexp").CopyTo(package, at);
        package[at + 0x28] = (byte)(0x40 | "default.xexp".Length);
        package[at + 0x29] = 1;
        package[at + 0x2F] = 1;
        package[at + 0x32] = 0xFF;
        package[at + 0x33] = 0xFF;
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(at + 0x34), 16);
        var path = Path.Combine(_root, "title-update");
        File.WriteAllBytes(path, package);
        return path;
    }

    [Fact]
    public void GameInstaller_refuses_a_package_that_is_not_a_title_update()
    {
        // ValidatePackage runs inside Prepare only once a supported disc has passed, which no test
        // image does; it is called directly here.
        var validate = typeof(AndroidGameInstaller).GetMethod("ValidatePackage", BindingFlags.NonPublic | BindingFlags.Static)!;

        var wrongKind = Assert.Throws<TargetInvocationException>(() => validate.Invoke(null, [Package(0x00000001)]));
        Assert.IsType<InvalidDataException>(wrongKind.InnerException);
        Assert.Contains("title-update package", wrongKind.InnerException!.Message);

        // Content type 0x000B0000 passes, which here means no exception is thrown.
        validate.Invoke(null, [Package(0x000B0000)]);
    }

    // ---- the phone module ----------------------------------------------------------------------

    [Fact]
    public void PhoneCompiler_ValidateModule_takes_only_an_arm64_shared_library()
    {
        // Bytes 4 and 5 set to 2 and 1 make a 64-bit little-endian ELF. The value 3 at offset 16
        // marks a shared object and 183 at offset 18 the AArch64 machine.
        var module = new byte[64];
        new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 2, 1 }.CopyTo(module, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(module.AsSpan(16), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(module.AsSpan(18), 183);
        AndroidPhoneCompiler.ValidateModule(module);

        BinaryPrimitives.WriteUInt16LittleEndian(module.AsSpan(18), 62); // x86-64
        Assert.Throws<InvalidDataException>(() => AndroidPhoneCompiler.ValidateModule(module));
        // An all-zero buffer has no ELF magic and is refused as well.
        Assert.Throws<InvalidDataException>(() => AndroidPhoneCompiler.ValidateModule(new byte[64]));
    }

    // ---- movies and keys -----------------------------------------------------------------------

    [Fact]
    public void MovieSkipPolicy_finishes_a_request_once_after_the_dwell_and_again_for_a_new_generation()
    {
        // With a 2-second dwell, generation 1 is first seen at 10.0. It is not finished at 11.9,
        // finishes at 12.0, and stays unfinished at 12.5 because each request finishes once.
        var policy = new AndroidMovieSkipPolicy(true, 2.0);
        Assert.False(policy.ShouldFinish(true, 1, true, 10.0));
        Assert.False(policy.ShouldFinish(true, 1, true, 11.9));
        Assert.True(policy.ShouldFinish(true, 1, true, 12.0));
        Assert.False(policy.ShouldFinish(true, 1, true, 12.5));

        // A new generation restarts the wait from 13.0, so it finishes at 15.0.
        Assert.False(policy.ShouldFinish(true, 2, true, 13.0));
        Assert.True(policy.ShouldFinish(true, 2, true, 15.0));

        // When constructed with false, the policy never finishes, however long the wait.
        var off = new AndroidMovieSkipPolicy(false, 2.0);
        Assert.False(off.ShouldFinish(true, 1, true, 0.0));
        Assert.False(off.ShouldFinish(true, 1, true, 100.0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new AndroidMovieSkipPolicy(true, 0.1));
    }

    [Fact]
    public void SystemKeys_Back_closes_a_panel_first_pauses_play_and_backs_out_elsewhere()
    {
        // The flags are positional. With the first one false, Back is ignored. Without board, a
        // set third flag gives Pause, a clear one gives BackOut, and a set fourth flag turns Pause
        // into Ignore. With board, a set second flag closes the panel, a clear one gives Pause,
        // and boardDialog turns that into BackOut.
        Assert.Equal(AndroidBack.Ignore, AndroidSystemKeys.Back(false, true, true, false));
        Assert.Equal(AndroidBack.ClosePanel, AndroidSystemKeys.Back(true, true, true, false, board: true));
        Assert.Equal(AndroidBack.Pause, AndroidSystemKeys.Back(true, false, false, false, board: true));
        Assert.Equal(AndroidBack.BackOut, AndroidSystemKeys.Back(true, false, false, false, board: true, boardDialog: true));
        Assert.Equal(AndroidBack.BackOut, AndroidSystemKeys.Back(true, false, false, false));
        Assert.Equal(AndroidBack.Pause, AndroidSystemKeys.Back(true, false, true, false));
        Assert.Equal(AndroidBack.Ignore, AndroidSystemKeys.Back(true, false, true, true));

        Assert.True(AndroidSystemKeys.PauseOnReturn(true, false, true, false));
        Assert.False(AndroidSystemKeys.PauseOnReturn(false, false, true, false));
    }

    // ---- crash forensics -----------------------------------------------------------------------

    private static void Varint(List<byte> to, ulong value)
    {
        // Protobuf base-128 varint: seven bits per byte, low group first, with the high bit set on
        // every byte but the last. For example 300 gives 0xAC then 0x02.
        while (value >= 0x80)
        {
            to.Add((byte)(value | 0x80));
            value >>= 7;
        }
        to.Add((byte)value);
    }

    private static List<byte> Scalar(int number, ulong value)
    {
        var field = new List<byte>();
        // A field key is the field number shifted left three bits, with wire type 0 (varint) in
        // the low bits.
        Varint(field, (ulong)number << 3);
        Varint(field, value);
        return field;
    }

    private static List<byte> Bytes(int number, IReadOnlyCollection<byte> value)
    {
        var field = new List<byte>();
        // Wire type 2 is length-delimited: the key, a varint length, then the bytes. Nested
        // messages and strings both use it.
        Varint(field, (ulong)number << 3 | 2);
        Varint(field, (ulong)value.Count);
        field.AddRange(value);
        return field;
    }

    private static List<byte> Text(int number, string text) => Bytes(number, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// A message is just its encoded fields concatenated, so nesting is Bytes of a Message.
    /// </summary>
    private static List<byte> Message(params List<byte>[] fields) => fields.SelectMany(field => field).ToList();

    [Fact]
    public void Tombstone_Decode_reads_the_signal_abort_and_the_faulting_threads_frames()
    {
        // The decoded Frame below takes 0x1234, the file name of the path in field 6, "Step" and
        // 16 from fields 1, 6, 4 and 5.
        var frame = Message(Scalar(1, 0x1234), Text(4, "Step"), Scalar(5, 16), Text(6, "/data/app/lib/arm64/libgame.so"));
        var faulting = Message(Scalar(1, 42), Text(2, "PeldelixAndroidGuest"), Bytes(4, frame));
        var other = Message(Scalar(1, 7), Text(2, "other"), Bytes(4, Message(Scalar(1, 1), Text(6, "x.so"))));
        // Field 6 carries 42, and each field-16 entry pairs a thread id (field 1) with a thread
        // message (field 2). Only thread 42's name and frames are reported; thread 7 and its frame
        // are skipped.
        var tombstone = Message(
            Scalar(6, 42),
            Bytes(10, Message(Text(2, "SIGSEGV"), Text(4, "SEGV_MAPERR"), Scalar(8, 1), Scalar(9, 0xdead))),
            Text(14, "guest step failed"),
            Bytes(15, Text(1, "null pointer dereference")),
            Bytes(16, Message(Scalar(1, 7), Bytes(2, other))),
            Bytes(16, Message(Scalar(1, 42), Bytes(2, faulting))));

        var report = AndroidTombstone.Decode(tombstone.ToArray());

        Assert.NotNull(report);
        Assert.Equal("SIGSEGV", report!.Signal);
        Assert.Equal("SEGV_MAPERR", report.Code);
        Assert.Equal(0xdeadUL, report.FaultAddress);
        Assert.Equal("guest step failed", report.AbortMessage);
        Assert.Equal(["null pointer dereference"], report.Causes);
        Assert.Equal("PeldelixAndroidGuest", report.ThreadName);
        var only = Assert.Single(report.Frames);
        Assert.Equal(new AndroidTombstone.Frame(0x1234, "libgame.so", "Step", 16), only);
        Assert.Contains("fault address 0xdead", AndroidTombstone.Format(report));
    }

    [Fact]
    public void Tombstone_Decode_gives_null_for_bytes_it_cannot_walk()
    {
        // Tag 0x0A is field 1, length-delimited, declaring 0x50 = 80 bytes while only one byte
        // follows, so the walk fails.
        Assert.Null(AndroidTombstone.Decode([0x0A, 0x50, 0x01]));
        // A well-formed message holding only field 6 also yields null.
        Assert.Null(AndroidTombstone.Decode(Message(Scalar(6, 1)).ToArray()));
    }

    // ---- the lean fog table ----------------------------------------------------------------------

    [Fact]
    public void FogTable_volumetric_density_dims_the_far_texels()
    {
        var one = Godot.Vector3.One;
        var fog = new AndroidLeanShading.FogInputs(true, Godot.Vector3.Zero, 0f, 0f, 1f, 2000f, 0f, false,
            one, one, one, one, one, 1f, 0.01f);

        // The test reads table[^4] as the last texel's first value, taking four floats per texel,
        // as its messages do.
        float[] table = AndroidLeanShading.FogTable(in fog);

        // The far curve passes everything (Beta 0), so only the volumetric factor dims the light.
        Assert.True(table[0] <= 1f, $"first texel {table[0]}");
        // The last texel must come out strictly darker than the first.
        Assert.True(table[^4] < table[0], $"last texel {table[^4]} against first {table[0]}");
    }
}
