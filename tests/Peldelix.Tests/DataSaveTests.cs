using Peldelix.Core;
using Peldelix.Save;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The launcher's saves panel: migrating saves in, listing older saves and swapping one in.</summary>
public sealed class DataSaveTests : IDisposable
{
    static readonly uint Fable2 = Engine_Title.Fable2.TitleId;
    readonly string _root = Directory.CreateTempSubdirectory("peldelix-save-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>A save package folder holding one mainsave.bin of the given bytes and write time.</summary>
    static void WriteSave(string folder, string name, byte content, DateTime written)
    {
        string save = Path.Combine(folder, name);
        Directory.CreateDirectory(save);
        string main = Path.Combine(save, "mainsave.bin");
        File.WriteAllBytes(main, new[] { content, content, content });
        File.SetLastWriteTimeUtc(main, written);
    }

    /// <summary>Another emulator's folder: one title folder of eight hex digits, type 00000001.</summary>
    string Source(string name, int saves, byte firstContent)
    {
        string source = Path.Combine(_root, name);
        string type = Path.Combine(source, Engine_SaveLayout.TitleIdText(Fable2), Engine_SaveLayout.SaveGameType);
        for (int i = 0; i < saves; i++)
            WriteSave(type, $"Save{i + 1}", (byte)(firstContent + i), new DateTime(2020, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc));
        return source;
    }

    [Fact]
    public void MigrateInto_FillsTheSlotsNewestFirstAndKeepsTheRestAsOlderSaves()
    {
        string source = Source("emulator", Engine_Title.Fable2.SaveSlots + 1, 10);
        string profile = Path.Combine(_root, "saves", "Player");

        var report = Engine_SaveMigration.MigrateInto(profile,
            new[] { new Engine_SaveMigration.Source(source, "emulator", true, Fable2) }, null, DateTime.Now);

        Assert.Equal((Engine_Title.Fable2.SaveSlots, 1), report.Saves[Fable2]);
        Assert.Equal(0, report.Failures);
        // The oldest save (Save1) is the one past the slot limit.
        Assert.False(Directory.Exists(Path.Combine(Engine_SaveLayout.SaveGames(profile, Fable2), "Save1")));
        Assert.True(File.Exists(Path.Combine(Engine_SaveLayout.OlderSaves(profile, Fable2), "emulator", "00000001", "Save1", "mainsave.bin")));
        Assert.True(File.Exists(Path.Combine(Engine_SaveLayout.SaveGames(profile, Fable2), "Save7", "mainsave.bin")));
        // An owned source is moved and marked as consumed.
        Assert.True(File.Exists(Path.Combine(source, Engine_SaveMigration.MarkerFileName)));
    }

    [Fact]
    public void MigrateInto_MergesIdenticalCopies()
    {
        // Both sources hold a "Save1"; the second source's Save1 has the first's bytes under
        // another time, its Save2 is new.
        string first = Source("first", 1, 10);
        string second = Source("second", 2, 10);
        string profile = Path.Combine(_root, "saves", "Player");
        var report = Engine_SaveMigration.MigrateInto(profile, new[]
        {
            new Engine_SaveMigration.Source(first, "first", false, Fable2),
            new Engine_SaveMigration.Source(second, "second", false, Fable2),
        }, null, DateTime.Now);

        Assert.Equal(1, report.Merged);
        Assert.Equal(2, report.Copied);
        string[] slots = Directory.GetDirectories(Engine_SaveLayout.SaveGames(profile, Fable2)).Select(Path.GetFileName).Order().ToArray()!;
        Assert.Equal(new[] { "Save1", "Save2" }, slots);
        // Sources not owned are copied and never marked.
        Assert.True(File.Exists(Path.Combine(first, "4D5307F1", "00000001", "Save1", "mainsave.bin")));
        Assert.False(File.Exists(Path.Combine(first, Engine_SaveMigration.MarkerFileName)));
    }

    [Fact]
    public void SwapIn_WithEverySlotUsed_NeedsASaveToSwapOut()
    {
        string profile = Path.Combine(_root, "Player");
        string slots = Engine_SaveLayout.SaveGames(profile, Fable2);
        for (int i = 0; i < Engine_Title.Fable2.SaveSlots; i++)
            WriteSave(slots, $"Slot{i + 1}", (byte)i, new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        string older = Path.Combine(Engine_SaveLayout.OlderSaves(profile, Fable2), "emulator", "00000001");
        WriteSave(older, "Slot1", 99, new DateTime(2019, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        var listed = Assert.Single(Engine_SaveMigration.ListOlderSaves(profile, Fable2));
        Assert.Equal(("emulator", "Slot1"), (listed.Label, listed.Name));

        Assert.Null(Engine_SaveMigration.SwapIn(profile, Fable2, listed, null!, out string error));
        Assert.Contains("choose a save to swap out", error);
        // A name that is no slot is refused, a path outside the slots above all.
        Assert.Null(Engine_SaveMigration.SwapIn(profile, Fable2, listed, "../Slot2", out error));

        string name = Engine_SaveMigration.SwapIn(profile, Fable2, listed, "Slot1", out error);
        Assert.Equal(string.Empty, error);
        Assert.Equal("Slot1", name);
        Assert.Equal(new byte[] { 99, 99, 99 }, File.ReadAllBytes(Path.Combine(slots, "Slot1", "mainsave.bin")));
        // The outgoing save waits in Swapped out, from where it can be swapped back.
        var swapped = Assert.Single(Engine_SaveMigration.ListOlderSaves(profile, Fable2));
        Assert.Equal(("Swapped out", "Slot1"), (swapped.Label, swapped.Name));
        Assert.Equal(new byte[] { 0, 0, 0 }, File.ReadAllBytes(Path.Combine(swapped.Directory, "mainsave.bin")));
    }

    [Fact]
    public void FreeName_ForATakenLongNameStaysWithinTheHeadersFortyTwoCharacters()
    {
        string name = new string('A', 41);
        Directory.CreateDirectory(Path.Combine(_root, name));

        Assert.Equal(new string('A', 39) + "002", Engine_SaveMigration.FreeName(_root, _root, name));
    }
}
