/*
 * Checks the level helpers: scene paths built from a level entry, manifest lines sorted by
 * extension, and a mod package losing its globals overlay when a level compile result is written
 * into it. It also checks that backslashed data paths are normalised before lookup and that banks
 * are classified by the group they sit in.
 */
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Level;
using Peldelix.Mods;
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
        // A variant becomes a scene file inside a folder named after the level, and the node name
        // gains an underscore and the variant.
        Assert.Equal("res://levels/albion/bowerstone/market/night.tscn", variant.ScenePath);
        Assert.Equal("Market_night", variant.SceneNodeName);
    }

    [Fact]
    public void ScenarioManifestSortsLinesByExtension()
    {
        // CRLF and LF endings are both accepted, and "x.ama.3" counts as an audio map despite its
        // trailing number. The blank line is dropped and the .txt line is unrecognized, so Total
        // counts only the four recognized lines.
        var manifest = Engine_LevelManifest.Parse("Data\\Worlds\\A\\a.gdb\r\nworlds/a/a.ghf\nx.ama.3\n\nworlds/a/a.engine_level\nodd.txt\n");
        Assert.Single(manifest.Gdb);
        Assert.Single(manifest.Ghf);
        Assert.Single(manifest.AudioMaps);
        Assert.Single(manifest.EngineLevel);
        Assert.Single(manifest.Unrecognized);
        Assert.Equal(4, manifest.Total);
        // The virtual path drops the Data prefix, lower-cases the text and uses forward slashes:
        // "Data\Worlds\A\a.gdb" becomes "worlds/a/a.gdb".
        Assert.Equal("worlds/a/a.gdb", Engine_LevelManifest.VirtualPath(manifest.Gdb[0]));
    }

    [Fact]
    public void AnEmptyGlobalsPatchTakesTheOldGlobalsOverlayOutOfThePackage()
    {
        string root = Directory.CreateTempSubdirectory("peldelix-level-").FullName;
        try
        {
            var globals = new GdbPatchDatabase();
            globals.Entries.Add(new GdbPatchEntry(Engine_GameHash.Fnv1("Sword")));
            string package = Path.Combine(root, "edits.f2mod");
            Assert.True(F2ModPackage.Create(package, new ModMetadata { Title = "Edits", Version = "1.0.0" },
                new[] { ("globals/globals.gdb.tu", GdbWriter.Serialize(globals)) }, out string error), error);

            // The compile result carries only a level path, and writing it must take the earlier
            // globals entry out of the package.
            var result = new LevelPatchCompileResult { LevelGdbSubPath = "levels/a.gdb" };
            Assert.True(LevelGdbPatchCompiler.WriteCompileResultToModPackage(package, result, out error), error);

            Assert.True(F2ModPackage.TryOpen(package, out var opened, out error), error);
            using (opened)
                Assert.False(opened!.TryGetEntry("globals/globals.gdb.tu", out _));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void ABackslashedDataPathIsReadUnderItsStrippedName()
    {
        var files = new Dictionary<string, byte[]> { ["Tex/A.dds"] = new byte[] { 1, 2, 3 } };
        // The read callback gives null for unknown keys, so the read succeeds only if the leading
        // \Data\ is stripped and the backslashes are turned into slashes first.
        var reads = new LevelReads(path => files.GetValueOrDefault(path));
        Assert.Equal(new byte[] { 1, 2, 3 }, reads.Read("\\Data\\Tex\\A.dds"));
    }

    [Fact]
    public void BanksAfterANestedTextureGroupAreNotTextureBanks()
    {
        // Only the bank inside the texture group counts as a texture body bank; the two banks in
        // the models group come out as a model bank and a streaming bank.
        var config = Engine_LevelVfsConfig.Parse(
            "<Group ID=\"level\"><Group ID=\"level_textures\"><Bank Path=\"a_textures.bnk\"/></Group>"
            + "<Group ID=\"level_models\"><Bank Path=\"a_models.bnk\"/><Bank Path=\"a_streaming.bnk\"/></Group></Group>");
        Assert.Equal(new[] { "a_textures.bnk" }, config.TextureBodyBanks);
        Assert.Equal(new[] { "a_models.bnk" }, config.ModelBanks);
        Assert.Equal(new[] { "a_streaming.bnk" }, config.StreamingBanks);
    }
}
