using Peldelix.Level;
using Xunit;

namespace Peldelix.Tests;

public class LevelTests
{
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
