/*
 * Checks that a save's sidecar JSON reads back into typed layers, and that writing it back keeps
 * layers no reader knows. Each test works in its own temporary folder, which is removed on
 * dispose, and writes the file at the path SaveSidecar.PathFor gives before reading it.
 */
using Peldelix.Save;
using Xunit;

namespace Peldelix.Tests;

/// <summary>A save's sidecar, as the launcher's saves panel reads it.</summary>
public sealed class DataSidecarTests : IDisposable
{
    readonly string _save = Directory.CreateTempSubdirectory("peldelix-sidecar-").FullName;

    public void Dispose() => Directory.Delete(_save, recursive: true);

    /// <summary>
    /// Record ids are hex strings. "0x0000002A" reads as 42 and "0x00000007" as 7, while the
    /// unparseable "zz" reads as 0.
    /// </summary>
    const string Json = """
        {
          "schema": "peldelix-save/1",
          "peldelix": { "build": "b42", "written": "2026-01-02T03:04:05Z", "player_state": ["peldelix_player.txt"] },
          "mods": {
            "api": 3, "digest": "abc",
            "set": [ { "name": "bigsword", "title": "Big Sword", "version": "1.2", "order": 1, "native": true,
                       "records": ["0x0000002A"], "keys": ["sword"] },
                     { "title": "no name" } ],
            "held": { "Pack": { "title": "Old Pack", "melee": "0x00000007", "ranged": "zz" } }
          },
          "othertool": { "kept": [1, 2, 3] }
        }
        """;

    [Fact]
    public void Read_GivesTheLayersBack_AndWriteKeepsOtherToolsLayers()
    {
        File.WriteAllText(SaveSidecar.PathFor(_save), Json);

        SaveSidecar sidecar = SaveSidecar.Read(_save);

        Assert.Equal(("b42", "2026-01-02T03:04:05Z"), (sidecar.Peldelix!.Build, sidecar.Peldelix.Written));
        Assert.Equal(new[] { "peldelix_player.txt" }, sidecar.Peldelix.PlayerState);
        Assert.Equal(3, sidecar.Mods!.Api);
        // The unnamed mod entry is dropped.
        SaveSidecar.ModEntry mod = Assert.Single(sidecar.Mods.Set);
        Assert.Equal(("Big Sword 1.2", true, 42u), (mod.Label, mod.Native, Assert.Single(mod.Records)));
        // Lookup by mod name ignores case, and so does the Held key "pack" on the next line
        // against the stored "Pack".
        Assert.Same(mod, sidecar.Mods.Find("BIGSWORD"));
        SaveSidecar.HeldRecords held = sidecar.Mods.Held["pack"];
        Assert.Equal((7u, 0u), (held.Melee, held.Ranged));

        // The othertool layer is held as raw JSON text and goes back out unchanged, while the
        // typed layers are written from their parsed values.
        sidecar.Write(_save);
        SaveSidecar again = SaveSidecar.Read(_save);
        Assert.Equal("""{ "kept": [1, 2, 3] }""", again.Layers["othertool"]);
        Assert.Equal(42u, again.Mods!.Set[0].Records[0]);
    }

    [Fact]
    public void Read_MissingOrBrokenFile_GivesAnEmptySidecar()
    {
        // With no file yet, reading gives an empty sidecar rather than throwing. A JSON array and
        // text that is no JSON at all do the same.
        Assert.Null(SaveSidecar.Read(_save).Peldelix);
        File.WriteAllText(SaveSidecar.PathFor(_save), "[1, 2]");
        Assert.Null(SaveSidecar.Read(_save).Mods);
        File.WriteAllText(SaveSidecar.PathFor(_save), "{ not json");
        Assert.Empty(SaveSidecar.Read(_save).Layers);
    }
}
