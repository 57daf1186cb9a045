using Peldelix.Level;
using Xunit;

namespace Peldelix.Tests;

public class LevelTests
{
    [Fact]
    public void LevelEntryMapsWorldAndLevelToItsScene()
    {
        var level = new LevelEntry { World = "albion", LevelPath = "bowerstone/market", Name = "Market" };
        Assert.Equal("res://levels/albion/bowerstone/market.tscn", level.ScenePath);

        var variant = new LevelEntry { World = "albion", LevelPath = "bowerstone/market", Name = "Market", Variant = "night" };
        Assert.Equal("res://levels/albion/bowerstone/market/night.tscn", variant.ScenePath);
        Assert.Equal("Market_night", variant.SceneNodeName);
    }

    [Fact]
    public void ScenarioManifestSortsLinesByExtension()
    {
        var manifest = Engine_LevelManifest.Parse("Data\\Worlds\\A\\a.gdb\r\nworlds/a/a.ghf\nx.ama.3\n\nworlds/a/a.engine_level\nodd.txt\n");
        Assert.Single(manifest.Gdb);
        Assert.Single(manifest.Ghf);
        Assert.Single(manifest.AudioMaps);
        Assert.Single(manifest.EngineLevel);
        Assert.Single(manifest.Unrecognized);
        Assert.Equal(4, manifest.Total);
        Assert.Equal("worlds/a/a.gdb", Engine_LevelManifest.VirtualPath(manifest.Gdb[0]));
    }
}
