using Peldelix.Mods;
using Xunit;

namespace Peldelix.Tests;

public class ModSyncTests
{
    private static string Sha(char c) => new(c, 64);

    [Fact]
    public void JoiningPlayerFetchesOnlyWhatItLacks()
    {
        ModFingerprint.Mod armour = new("armour", "Armour", "1.0", Sha('a'), 100);
        ModFingerprint.Mod quests = new("quests", "Quests", "2.0", Sha('b'), 200);
        ModFingerprint.Mod weather = new("weather", "Weather", "1.0", Sha('c'), 300);
        ModFingerprint.Mod mine = new("mine", "Mine", "1.0", Sha('d'), 50);
        var host = ModFingerprint.From(2, new[] { armour, quests, weather });
        var own = ModFingerprint.From(2, new[] { armour, mine });
        var installed = new List<ModSync.Item> { new(armour, ModSync.Source.Installed, "mods/armour.f2mod"), new(mine, ModSync.Source.Installed, "mods/mine.f2mod") };
        // Fetched in an earlier session under another name: found by its digest.
        var cached = new List<ModSync.Item> { new(quests with { Name = "old-name" }, ModSync.Source.Cached, "cache/b.f2mod") };

        var plan = ModSync.Resolve(host, own, installed, cached);

        Assert.True(plan.Ok, plan.Blocked);
        Assert.Equal(new[] { ("armour", ModSync.Source.Installed), ("quests", ModSync.Source.Cached), ("weather", ModSync.Source.Download) },
            plan.Order.Select(i => (i.Mod.Name, i.From)));
        Assert.Equal(300, plan.DownloadBytes);
        Assert.Equal(new[] { "mine" }, plan.Suspend.Select(m => m.Name));
        Assert.Empty(plan.Replaced);
        Assert.Equal(host.Digest(), plan.HostDigest);

        var tight = ModSync.Resolve(host, own, installed, cached, ceiling: 299);
        Assert.False(tight.Ok);
        Assert.Contains("a session may download", tight.Blocked);
        Assert.False(ModSync.Resolve(ModFingerprint.From(3, new[] { armour }), own, installed, cached).Ok);
    }
}
