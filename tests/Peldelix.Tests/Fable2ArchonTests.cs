using Peldelix.Titles.Fable2;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// Archon's Toolbox beside the game data: the mods it runs stamped into a save's layer, and a later
/// look at the install telling which of them are no longer enabled.
/// </summary>
public sealed class Fable2ArchonTests : IDisposable
{
    private readonly string _game = Directory.CreateTempSubdirectory("peldelix-archon-").FullName;

    public void Dispose() => Directory.Delete(_game, recursive: true);

    private void WriteEnabled(bool rain) => File.WriteAllText(
        Path.Combine(_game, "data", "scripts", "Mod Manager", ArchonToolbox.InstalledModsFile),
        "-- written by the mod manager\n" +
        "installedmods = {\n" +
        "  [\"Better Loot\"] = { NameID = \"Better Loot\", VersionMajor = 2, VersionMinor = 1, Enabled = true, Installed = true },\n" +
        $"  Rain = {{ VersionMajor = 1, Enabled = {(rain ? "true" : "false")}, Installed = true, Deps = {{ \"x\" }} }},\n" +
        "  Off = { Enabled = false, Installed = true },\n" +
        "}\n");

    [Fact]
    public void A_saves_stamp_names_the_toolbox_mods_no_longer_enabled()
    {
        string runner = Directory.CreateDirectory(Path.Combine(_game, "data", "scripts", "Mod Manager")).FullName;
        File.WriteAllText(Path.Combine(_game, "data", ArchonToolbox.ManifestFile), string.Empty);
        File.WriteAllText(Path.Combine(runner, ArchonToolbox.RunnerFile), "Runner = { Version = 1.4, }\n");
        WriteEnabled(rain: true);

        // The layer a save carries, as it is written into the save and read back.
        ArchonLayer? stamp = ArchonLayer.FromJson(ArchonToolbox.Stamp(ArchonToolbox.Detect(_game))!.ToJson());
        Assert.NotNull(stamp);
        Assert.Equal("1.4", stamp.Runner);
        Assert.Equal(["Better Loot 2.1", "Rain 1"], stamp.Mods.Select(mod => mod.Label));

        WriteEnabled(rain: false);
        ArchonToolbox.Diff now = ArchonToolbox.Compare(stamp, ArchonToolbox.Detect(_game));

        Assert.True(now.Present);
        Assert.Equal(["Rain"], now.Missing.Select(mod => mod.Name));
        Assert.Empty(now.Added);
        Assert.Contains("Rain 1" + ArchonToolbox.NotEnabledMark, ArchonToolbox.NoticeText(stamp, now));
    }
}
