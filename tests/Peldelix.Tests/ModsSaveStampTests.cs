using Peldelix.Mods;
using Peldelix.Save;
using Xunit;

namespace Peldelix.Tests;

public class ModSaveStampTests
{
    [Fact]
    public void SaveMadeUnderAnotherModSetShowsWhatIsMissingChangedAndNew()
    {
        var saved = ModFingerprint.From(2, new ModFingerprint.Mod[]
        {
            new("armour", "Armour Pack", "1.0", new string('a', 64)),
            new("quests", "", "2.0", new string('b', 64)),
            new("camera", "", "1.0", new string('c', 64)),
        });
        var records = new Dictionary<string, IReadOnlyCollection<uint>>(StringComparer.OrdinalIgnoreCase)
        {
            ["quests"] = new uint[] { 0x1234, 0x5678 },
        };
        var stamp = ModSaveStamp.Build(saved, records, new HashSet<string> { "camera" });
        Assert.Equal(new[] { 0, 1, 2 }, stamp.Set.Select(m => m.Order));

        var now = ModFingerprint.From(2, new ModFingerprint.Mod[]
        {
            new("Armour", "Armour Pack", "1.1", new string('a', 64)),
            new("weather", "", "1.0", new string('d', 64)),
        });
        var diff = ModSaveStamp.Compare(stamp, now);

        Assert.False(diff.Same);
        // The session-only mod that is gone now is no missing need.
        Assert.Equal(new[] { "quests" }, diff.Missing.Select(m => m.Name));
        Assert.Equal(new[] { "armour" }, diff.Changed.Select(c => c.Saved.Name));
        Assert.Equal(new[] { "weather" }, diff.Added.Select(m => m.Name));
        Assert.Equal(new uint[] { 0x1234, 0x5678 }, diff.MissingRecords().OrderBy(id => id));
        Assert.Equal(new[] { "quests." }, diff.MissingKeys());
        Assert.True(ModSaveStamp.Compare(ModSaveStamp.Build(now, records), now).Same);
    }
}
