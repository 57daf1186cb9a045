using System.Buffers.Binary;
using System.Text;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Xiso;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Installing from a disc image and reading a title-update package, on small images the tests write.
/// Neither image is one of the supported pressings; LauncherCoreTests shows the ownership check
/// (SupportedGame) refusing such images.
/// </summary>
public sealed class InstallTests : IDisposable
{
    private const int Sector = 2048;
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-install-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // ---- XDVDFS -------------------------------------------------------------------------------

    internal record XisoEntry(string Name, uint Sector, uint Size, bool Directory);

    /// <summary>
    /// One XDVDFS directory table: entries packed at 4-byte alignment, each the right child of the one
    /// before, padded with 0xFF.
    /// </summary>
    internal static byte[] Table(params XisoEntry[] entries)
    {
        var table = Enumerable.Repeat((byte)0xFF, Sector).ToArray();
        int at = 0;
        for (int i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            int next = (at + 14 + entry.Name.Length + 3) & ~3;
            BinaryPrimitives.WriteUInt16LittleEndian(table.AsSpan(at), 0);
            BinaryPrimitives.WriteUInt16LittleEndian(table.AsSpan(at + 2), (ushort)(i + 1 < entries.Length ? next / 4 : 0));
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(at + 4), entry.Sector);
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(at + 8), entry.Size);
            table[at + 12] = entry.Directory ? (byte)0x10 : (byte)0x20;
            table[at + 13] = (byte)entry.Name.Length;
            Encoding.ASCII.GetBytes(entry.Name).CopyTo(table, at + 14);
            at = next;
        }

        return table;
    }

    /// <summary>An image of <paramref name="sectors"/> sectors: the header at 0x10000 (sector 32) names the root table at sector 33.</summary>
    internal static byte[] BlankImage(int sectors)
    {
        var image = new byte[sectors * Sector];
        var magic = Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA");
        magic.CopyTo(image, 0x10000);
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(0x10014), 33);
        BinaryPrimitives.WriteUInt32LittleEndian(image.AsSpan(0x10018), Sector);
        magic.CopyTo(image, 0x10000 + 2028);
        return image;
    }

    /// <summary>An image whose root holds the files, one a sector from sector 34 on.</summary>
    internal static byte[] FlatImage(params (string Name, byte[] Bytes)[] files)
    {
        var image = BlankImage(34 + files.Length);
        Table(files.Select((file, i) => new XisoEntry(file.Name, (uint)(34 + i), (uint)file.Bytes.Length, false)).ToArray())
            .CopyTo(image, 33 * Sector);
        for (int i = 0; i < files.Length; i++)
            files[i].Bytes.CopyTo(image, (34 + i) * Sector);
        return image;
    }

    /// <summary>
    /// Header at 0x10000 (sector 32), root table at sector 33, "data" table at 34, file bytes at 35 and 36.
    /// </summary>
    private string WriteImage(string rootFirstName, byte[] readme, byte[] nested, string readmeName = "readme.txt")
    {
        var image = BlankImage(37);

        // Root: rootFirstName (a directory) whose right child is the readme.
        Table(new XisoEntry(rootFirstName, 34, Sector, true),
              new XisoEntry(readmeName, 35, (uint)readme.Length, false)).CopyTo(image, 33 * Sector);
        Table(new XisoEntry("level.bin", 36, (uint)nested.Length, false)).CopyTo(image, 34 * Sector);
        readme.CopyTo(image, 35 * Sector);
        nested.CopyTo(image, 36 * Sector);

        var path = Path.Combine(_root, "disc.iso");
        File.WriteAllBytes(path, image);
        return path;
    }

    [Fact]
    public void ExtractImage_writes_every_file_of_the_tree()
    {
        var readme = Encoding.ASCII.GetBytes("hello from the disc");
        var nested = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        var iso = WriteImage("data", readme, nested);
        var destination = Path.Combine(_root, "game");
        var reports = new List<(int Completed, int Total)>();

        bool ok = XisoExtractor.ExtractImage(iso, destination, out var error,
            progress => reports.Add((progress.CompletedFiles, progress.TotalFiles)));

        Assert.True(ok, error);
        Assert.Equal(readme, File.ReadAllBytes(Path.Combine(destination, "readme.txt")));
        Assert.Equal(nested, File.ReadAllBytes(Path.Combine(destination, "data", "level.bin")));
        Assert.Equal((2, 2), reports[^1]);
    }

    [Fact]
    public void ExtractImage_refuses_what_is_not_a_disc_and_names_that_leave_the_folder()
    {
        var notAnImage = Path.Combine(_root, "plain.iso");
        File.WriteAllBytes(notAnImage, new byte[40 * Sector]);
        Assert.False(XisoExtractor.ExtractImage(notAnImage, Path.Combine(_root, "a"), out var notImageError));
        Assert.Contains("valid Xbox ISO", notImageError);

        var escaping = WriteImage("..", new byte[4], new byte[4]);
        var destination = Path.Combine(_root, "b");
        Assert.False(XisoExtractor.ExtractImage(escaping, destination, out var nameError));
        Assert.Contains("invalid filename", nameError);
        Assert.False(File.Exists(Path.Combine(_root, "level.bin")));
    }

    // ---- Title update package (STFS) ----------------------------------------------------------

    private static readonly byte[] MadeUpMediaId = Enumerable.Range(0x30, 16).Select(i => (byte)i).ToArray();

    /// <summary>A XEX2 patch: a delta descriptor from version 5 to version 0x105, and a made-up media ID.</summary>
    private static byte[] WritePatch()
    {
        var xex = new byte[0x300];
        Encoding.ASCII.GetBytes("XEX2").CopyTo(xex, 0);
        BinaryPrimitives.WriteUInt32BigEndian(xex.AsSpan(16), 0x100); // security offset
        BinaryPrimitives.WriteUInt32BigEndian(xex.AsSpan(20), 1);     // one optional header
        BinaryPrimitives.WriteUInt32BigEndian(xex.AsSpan(24), 0x000005FF);
        BinaryPrimitives.WriteUInt32BigEndian(xex.AsSpan(28), 0x40);
        BinaryPrimitives.WriteUInt32BigEndian(xex.AsSpan(0x44), 0x105);
        BinaryPrimitives.WriteUInt32BigEndian(xex.AsSpan(0x48), 5);
        MadeUpMediaId.CopyTo(xex, 0x100 + 0x140);
        return xex;
    }

    /// <summary>
    /// A CON package: header with a one-block file table at block 0; the patch at block 1 and a data
    /// bank at block 2, both contiguous.
    /// </summary>
    private string WritePackage(byte[] patch, byte[] bank)
    {
        var package = new byte[0xC000 + 3 * 0x1000];
        Encoding.ASCII.GetBytes("CON ").CopyTo(package, 0);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(0x340), 0xAD0E);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(0x344), 0x000B0000);
        BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(0x360), 0x12345678);
        package[0x379 + 3] = 1; // file table block count
        // file table start block 0

        void Entry(int slot, string name, int block, byte[] data)
        {
            int at = 0xC000 + slot * 0x40;
            Encoding.ASCII.GetBytes(name).CopyTo(package, at);
            package[at + 0x28] = (byte)(0x40 | name.Length);
            package[at + 0x29] = 1; // block count
            package[at + 0x2F] = (byte)block;
            package[at + 0x32] = 0xFF;
            package[at + 0x33] = 0xFF;
            BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(at + 0x34), (uint)data.Length);
            data.CopyTo(package, 0xC000 + block * 0x1000);
        }

        Entry(0, "default.xexp", 1, patch);
        Entry(1, "tu1_data.bnk", 2, bank);
        var path = Path.Combine(_root, "update");
        File.WriteAllBytes(path, package);
        return path;
    }

    [Fact]
    public void TitleUpdate_loads_the_patch_and_data_bank_out_of_a_package()
    {
        var patch = WritePatch();
        var bank = Encoding.ASCII.GetBytes("bank bytes");
        var path = WritePackage(patch, bank);

        Assert.True(Launcher.Stfs.StfsPackage.TryReadHeader(path, out var header, out var headerError), headerError);
        Assert.Equal(Launcher.Stfs.StfsPackage.ContentTypeTitleUpdate, header.ContentType);

        Assert.True(TitleUpdate.TryLoad(path, out var update, out var error), error);
        Assert.Equal("title update package", update.SourceKind);
        Assert.Equal(patch, update.Patch);
        Assert.Equal(bank, update.DataBank);
        Assert.True(update.Identity.IsPatch);
        Assert.Equal(5u, update.Identity.SourceVersion);
        Assert.Equal(0x105u, update.Identity.Version);
    }

    [Fact]
    public void TitleUpdate_applies_only_to_the_same_pressing_at_its_source_version()
    {
        Assert.True(TitleUpdate.TryLoad(WritePackage(WritePatch(), Array.Empty<byte>()), out var update, out var error), error);
        Assert.False(update.HasDataBank);

        var disc = new XexIdentity { Version = 5 };
        MadeUpMediaId.CopyTo(disc.MediaId, 0);
        Assert.True(update.AppliesTo(disc, out error), error);

        disc.Version = 6;
        Assert.False(update.AppliesTo(disc, out error));
        Assert.Contains("patches version", error);

        disc.Version = 5;
        disc.MediaId[0] ^= 1;
        Assert.False(update.AppliesTo(disc, out error));
        Assert.Contains("different pressing", error);
    }

    [Fact]
    public void TitleUpdate_refuses_a_full_executable()
    {
        var xex = WritePatch();
        BinaryPrimitives.WriteUInt32BigEndian(xex.AsSpan(24), 0x00040006); // execution info instead of a delta
        var path = Path.Combine(_root, "default.xexp");
        File.WriteAllBytes(path, xex);

        Assert.False(TitleUpdate.TryLoad(path, out _, out var error));
        Assert.Contains("full executable", error);
    }
}
