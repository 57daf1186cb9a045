using Peldelix.Save;
using Xunit;

namespace Peldelix.Tests;

/// <summary>Saves: SaveStream reading back what it wrote, and SaveSnapshots taking and restoring a snapshot.</summary>
public sealed class SaveTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose deletes it afterwards.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-save-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static SaveStream Sample()
    {
        var hero = new SaveNode("Hero");
        hero.Attributes.Add(("Name", "Sparrow"));
        hero.Attributes.Add(("Gold", 1500u));
        hero.Field("Health", 0.75f);
        hero.Field("Renown", -3);
        var quest = hero.Field("Quest", "Sparrow");
        quest.Field("Done", true);
        quest.TextAt = 1; // the quest's own text follows its child
        var save = new SaveStream { Tail = new byte[] { 9, 8, 7 } };
        save.Documents.Add(hero);
        save.Documents.Add(new SaveNode("World") { Text = 42u, TextAt = 0 });
        return save;
    }

    [Fact]
    public void SaveStream_reads_back_the_save_it_wrote()
    {
        var path = Path.Combine(_root, "mainsave.bin");
        // Larger than one compressed piece, so the frames must join back into one stream.
        var original = Sample();
        var world = original.Document("World")!;
        for (var i = 0; i < 2000; i++) world.Field("Entry" + i, (uint)i);
        original.WriteFile(path);

        var read = SaveStream.ReadFile(path);

        // Comparing the serialized bytes checks everything at once: every node, attribute, order,
        // TextAt and the tail. The asserts below check that each value comes back as the same kind
        // of value (uint, float, int, bool), not just the same number.
        Assert.Equal(original.Serialize(), read.Serialize());
        var hero = read.Document("Hero")!;
        Assert.True(hero.TryGetAttribute("Gold", out var gold));
        Assert.Equal(1500u, gold);
        Assert.Equal(0.75f, hero.Child("Health")!.Text);
        Assert.Equal(-3, hero.Child("Renown")!.Text);
        Assert.Equal("Sparrow", hero.Child("Quest")!.Text);
        Assert.Equal(1, hero.Child("Quest")!.TextAt);
        Assert.Equal(true, hero.Child("Quest")!.Child("Done")!.Text);
        Assert.Equal(1999u, read.Document("World")!.Child("Entry1999")!.Text);
        Assert.Equal(new byte[] { 9, 8, 7 }, read.Tail);
    }

    [Fact]
    public void SaveStream_keeps_a_broken_document_in_the_tail_and_refuses_a_cut_frame()
    {
        var bytes = Sample().Serialize();
        var second = Array.IndexOf(bytes, (byte)'W') - 7; // the World document's opening element
        var broken = bytes[..^5]; // World loses its end, and the tail goes with it

        var read = SaveStream.Parse(broken);

        Assert.Single(read.Documents);
        // Parse keeps the documents it could read. It returns everything from the first unreadable
        // document onward as Tail instead of throwing.
        Assert.Equal(broken[second..], read.Tail);

        var file = SaveStream.Deflate(bytes);
        // Three bytes short of the end, the deflated file must throw rather than inflate to a
        // shorter stream.
        Assert.Throws<InvalidDataException>(() => SaveStream.Inflate(file[..^3]));
    }

    private string SaveFolder()
    {
        var folder = Path.Combine(_root, "game", "00000001", "42");
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void Snapshot_is_taken_staged_over_the_slot_and_restored()
    {
        var folder = SaveFolder();
        File.WriteAllText(Path.Combine(folder, SaveSnapshots.MainSave), "before");
        File.WriteAllText(Path.Combine(folder, "extra.bin"), "slot only");
        var taken = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        // The error text is the failure message, so a refused Take shows its reason.
        Assert.True(SaveSnapshots.Take(folder, "run.1", taken, out var error), error);
        // Taken returns the time that was passed in, not the time of the call.
        Assert.Equal(taken, SaveSnapshots.Taken(folder, "run.1"));

        File.WriteAllText(Path.Combine(folder, SaveSnapshots.MainSave), "after");
        File.Delete(Path.Combine(folder, "extra.bin"));
        Assert.True(SaveSnapshots.Stage(folder, "run.1", out error), error);

        // Stage brings back the snapshot's set of files, including extra.bin, which was deleted
        // from the slot after Take.
        Assert.True(SaveSnapshots.IsStaged(folder));
        Assert.Equal("before", File.ReadAllText(Path.Combine(folder, SaveSnapshots.MainSave)));
        Assert.Equal("before", File.ReadAllText(Path.Combine(folder, SaveSnapshots.FailQuestSave)));
        Assert.Equal("slot only", File.ReadAllText(Path.Combine(folder, "extra.bin")));
        // The snapshot's time record stays with the snapshot and is never copied into the slot.
        Assert.False(File.Exists(Path.Combine(folder, SaveSnapshots.TakenName)));

        // Restore returns the slot to its state before Stage. Its files come back, and files only
        // the snapshot had (extra.bin, the fail-quest save) are removed.
        SaveSnapshots.Restore(folder);

        Assert.False(SaveSnapshots.IsStaged(folder));
        Assert.Equal("after", File.ReadAllText(Path.Combine(folder, SaveSnapshots.MainSave)));
        Assert.False(File.Exists(Path.Combine(folder, "extra.bin")));
        Assert.False(File.Exists(Path.Combine(folder, SaveSnapshots.FailQuestSave)));
    }

    [Fact]
    public void Restore_keeps_a_file_the_game_wrote_while_staged()
    {
        var folder = SaveFolder();
        File.WriteAllText(Path.Combine(folder, SaveSnapshots.MainSave), "snapshot");
        Assert.True(SaveSnapshots.Take(folder, "run.1", DateTime.UtcNow, out var error), error);
        File.WriteAllText(Path.Combine(folder, SaveSnapshots.MainSave), "slot");
        Assert.True(SaveSnapshots.Stage(folder, "run.1", out error), error);

        // This write differs from what Stage put there, so Restore has to keep it rather than
        // bring back "slot".
        File.WriteAllText(Path.Combine(folder, SaveSnapshots.MainSave), "played on from the snapshot");
        SaveSnapshots.Restore(folder);

        Assert.Equal("played on from the snapshot", File.ReadAllText(Path.Combine(folder, SaveSnapshots.MainSave)));
    }

    /// <summary>
    /// "run.1" is accepted above. Each case here breaks that shape: no dot, a directory part, an
    /// empty part between dots, or a trailing dot.
    /// </summary>
    [Theory]
    [InlineData("run")]
    [InlineData("../run.1")]
    [InlineData("a..b")]
    [InlineData("run.")]
    public void Snapshot_refuses_a_key_that_is_not_one_path_name(string key)
    {
        var folder = SaveFolder();
        File.WriteAllText(Path.Combine(folder, SaveSnapshots.MainSave), "x");

        Assert.False(SaveSnapshots.Take(folder, key, DateTime.UtcNow, out _));
        // A refused key gives no directory at all, so no path can be built from it.
        Assert.Null(SaveSnapshots.SnapshotDirectory(folder, key));
    }
}
