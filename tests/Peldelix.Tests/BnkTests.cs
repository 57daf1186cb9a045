/*
 * BnkWriter turns a list of path and byte entries into a bank, either in memory or as a file, and
 * BnkArchive opens it again from a file or a byte array. One test round-trips two entries and
 * checks that stored paths are normalised. The others check that duplicate paths and a truncated
 * bank are refused with an error message. Each instance writes under its own temporary directory
 * and deletes it on dispose.
 */
using System.Text;
using Peldelix.Bnk;
using Xunit;

namespace Peldelix.Tests;

/// <summary>Game archives: a bank written by BnkWriter, opened and read back by BnkArchive.</summary>
public sealed class BnkTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-bnk-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Written_bank_opens_and_reads_back_every_entry()
    {
        // 5000 bytes of i * 7 wrapped to a byte, longer than any one-byte pattern.
        var model = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        var text = Encoding.UTF8.GetBytes("a small text file");
        // The mods folder does not exist yet, so a successful write has to create it.
        var path = Path.Combine(_root, "mods", "derp.bnk");

        Assert.True(BnkWriter.WriteFile(path, new[]
        {
            new BnkWriterEntry { Path = "characters/derp/derp.mdl", Bytes = model },
            new BnkWriterEntry { Path = "\\text\\notes.txt\\", Bytes = text },
        }, out var writeError), writeError);
        // A successful write leaves no .writing file beside the bank.
        Assert.False(File.Exists(path + ".writing"));

        Assert.True(BnkArchive.TryOpen(path, out var archive, out var openError), openError);
        using (archive)
        {
            Assert.Equal(3, archive.FormatVersion);
            // Leading and trailing backslashes are dropped and inner ones become slashes, so the
            // entry order is kept as written.
            Assert.Equal(new[] { "characters/derp/derp.mdl", "text/notes.txt" },
                archive.Entries.Select(entry => entry.RelativePath));
            Assert.Equal(model, archive.ReadEntryBytes(archive.Entries[0]));
            Assert.Equal(text, archive.ReadEntryBytes(archive.Entries[1]));
            // ReadEntryHead returns only the first 16 bytes of the entry.
            Assert.Equal(model[..16], archive.ReadEntryHead(archive.Entries[0], 16));
        }
    }

    [Fact]
    public void Writer_refuses_a_path_twice_ignoring_case_and_separators_and_leaves_no_file()
    {
        var path = Path.Combine(_root, "clash.bnk");

        // After normalisation both paths are a/b, ignoring case, so the write fails.
        Assert.False(BnkWriter.WriteFile(path, new[]
        {
            new BnkWriterEntry { Path = "a/B", Bytes = new byte[1] },
            new BnkWriterEntry { Path = "\\A\\b\\", Bytes = new byte[2] },
        }, out var error));
        Assert.Contains("duplicate bank entry", error);
        // A refused write leaves no file at the target path.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void Archive_refuses_a_bank_cut_short()
    {
        var bank = BnkWriter.Write(new[] { new BnkWriterEntry { Path = "x.bin", Bytes = new byte[64] } });

        // The 64 data bytes and part of the table's terminator are gone.
        Assert.False(BnkArchive.TryOpenBytes("<cut>", bank[..^70], out _, out var error));
        // The entry table then points past the end of the shortened bytes.
        Assert.Contains("exceeds bank size", error);
    }
}
