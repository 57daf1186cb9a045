/*
 * Writes bank archives into a temporary game folder with BnkWriter and mounts them with
 * BnkFileSystem.Mount. The tests cover listing, reading, which copy wins, and how failures are
 * reported. A bank stored as a file inside another bank is read as a nested archive, and its files
 * join the same virtual path space. A loose file on disk and an update root can each stand in for
 * a bank's copy.
 */
using System.Text;
using Peldelix.Bnk;
using Xunit;

namespace Peldelix.Tests;

/// <summary>Mounting the installed game's archives, listing them and reading a file.</summary>
public sealed class DataBnkTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string _game = Directory.CreateTempSubdirectory("peldelix-bnk-").FullName;

    public void Dispose() => Directory.Delete(_game, recursive: true);

    static BnkWriterEntry Entry(string path, byte[] bytes) => new() { Path = path, Bytes = bytes };
    static BnkWriterEntry Entry(string path, string text) => Entry(path, Encoding.ASCII.GetBytes(text));

    [Fact]
    public void Mount_ListsAndReadsBankAndNestedBankFiles()
    {
        // The inner bank is built in memory and stored in main.bnk as data/inner.bnk.
        byte[] inner = BnkWriter.Write(new[] { Entry("art/b.txt", "nested") });
        Directory.CreateDirectory(Path.Combine(_game, "data"));
        Assert.True(BnkWriter.WriteFile(Path.Combine(_game, "data", "main.bnk"),
            new[] { Entry("data/readme.txt", "hello"), Entry("data/inner.bnk", inner) }, out string error), error);

        using BnkFileSystem mounted = BnkFileSystem.Mount(_game);

        Assert.Empty(mounted.Failures);
        // The nested bank is counted, and it is still listed as a file next to its own contents.
        Assert.Equal(1, mounted.NestedArchiveCount);
        // The paths are sorted because only the set is checked, not the enumeration order.
        string[] paths = mounted.EnumerateAllFiles().Select(file => file.VirtualPath).Order(StringComparer.Ordinal).ToArray();
        Assert.Equal(new[] { "art/b.txt", "data/inner.bnk", "data/readme.txt" }, paths);
        Assert.True(mounted.TryGetFile("data/readme.txt", out BnkFile readme));
        Assert.Equal("hello", Encoding.ASCII.GetString(readme.ReadAllBytes()));
        Assert.True(mounted.TryGetFile("art/b.txt", out BnkFile nested));
        Assert.Equal("nested", Encoding.ASCII.GetString(nested.ReadAllBytes()));
    }

    [Fact]
    public void Mount_AnUpdateBanksNestedFileReplacesTheBaseCopyEvenWhenSmaller()
    {
        string game = Path.Combine(_game, "game"), update = Path.Combine(_game, "update");
        Directory.CreateDirectory(game);
        Directory.CreateDirectory(update);
        Assert.True(BnkWriter.WriteFile(Path.Combine(game, "main.bnk"), new[]
        {
            Entry("data/inner.bnk", BnkWriter.Write(new[] { Entry("art/b.txt", "the base game's longer text") })),
        }, out string error), error);
        // The update's nested file holds shorter text than the base copy, so size cannot be what
        // picks the winner.
        Assert.True(BnkWriter.WriteFile(Path.Combine(update, "patch.bnk"), new[]
        {
            Entry("data/inner.bnk", BnkWriter.Write(new[] { Entry("art/b.txt", "updated") })),
        }, out error), error);

        using BnkFileSystem mounted = BnkFileSystem.Mount(game, updateRoot: update);

        Assert.True(mounted.TryGetFile("art/b.txt", out BnkFile nested));
        Assert.Equal("updated", Encoding.ASCII.GetString(nested.ReadAllBytes()));
    }

    [Fact]
    public void Mount_LooseFileOnDiskReplacesTheBankCopy()
    {
        Assert.True(BnkWriter.WriteFile(Path.Combine(_game, "main.bnk"), new[] { Entry("data/readme.txt", "bank") }, out string error), error);
        Directory.CreateDirectory(Path.Combine(_game, "data"));
        // The loose file takes the same virtual path as the bank's entry.
        File.WriteAllText(Path.Combine(_game, "data", "readme.txt"), "loose");

        using BnkFileSystem mounted = BnkFileSystem.Mount(_game);

        Assert.True(mounted.TryGetFile("data/readme.txt", out BnkFile readme));
        Assert.True(readme.IsLoose);
        Assert.Equal("loose", Encoding.ASCII.GetString(readme.ReadAllBytes()));
        // The bank's own copy is still there for whoever asks for the base game's bytes.
        Assert.Equal("bank", Encoding.ASCII.GetString(mounted.ReadBaseBytes("data/readme.txt")));
    }

    [Fact]
    public void Mount_ABrokenBankIsAFailureNotAnException()
    {
        // Four bytes that are not a bank: mounting records a failure prefixed with the file name
        // and lists no files, where a throw would fail the test.
        File.WriteAllBytes(Path.Combine(_game, "broken.bnk"), new byte[] { 1, 2, 3, 4 });

        using BnkFileSystem mounted = BnkFileSystem.Mount(_game);

        Assert.StartsWith("broken.bnk: ", Assert.Single(mounted.Failures));
        Assert.Empty(mounted.EnumerateAllFiles());
    }
}
