using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Save;
using Xunit;

namespace Peldelix.Tests;

/// <summary>The phone's first-boot save import (android-runtime.json's save_import_root).</summary>
public sealed class AndroidSaveImporterTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("peldelix-import-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // The saves are taken into an empty save folder, and never again once it holds a file, so a
    // played save is not mixed with an imported one.
    [Fact]
    public void ImportIfEmpty_takes_the_saves_into_an_empty_folder_only()
    {
        uint title = Engine_Title.Fable2.TitleId;
        string import = Path.Combine(_root, "import");
        string save = Path.Combine(import, Engine_SaveLayout.TitleIdText(title), Engine_SaveLayout.SaveGameType, "Save1");
        Directory.CreateDirectory(save);
        File.WriteAllBytes(Path.Combine(save, "mainsave.bin"), [1, 2, 3]);
        string saves = Path.Combine(_root, "saves");

        AndroidSaveImporter.Result first = AndroidSaveImporter.ImportIfEmpty(import, saves);

        Assert.True(first.Imported, first.Status);
        string slots = Engine_SaveLayout.SaveGames(Engine_SaveProfiles.ActiveDirectory(saves), title);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(slots, "Save1", "mainsave.bin")));

        AndroidSaveImporter.Result second = AndroidSaveImporter.ImportIfEmpty(import, saves);

        Assert.False(second.Imported);
        Assert.Contains("already present", second.Status);
    }
}
