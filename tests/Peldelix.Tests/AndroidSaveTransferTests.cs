/*
 * Checks AndroidSaveTransfer.Import against export zips written by Export in a per-instance
 * temporary user folder. A valid export replaces the active save profile's saves after exactly one
 * call to the backup callback, while the profile's rexnet identity key stays. An export holding a
 * path that climbs out with ../ is refused before the backup is made or any file changes.
 */
using System.IO.Compression;
using System.Text;
using Peldelix.AndroidRuntime;
using Peldelix.Save;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The phone's save import: an export zip the test writes replaces the save profile, the old save
/// handed to the backup first and the profile's own network identity kept.
/// </summary>
public sealed class AndroidSaveTransferTests : IDisposable
{
    private readonly string _user = Directory.CreateTempSubdirectory("peldelix-import-").FullName;

    public void Dispose() => Directory.Delete(_user, recursive: true);

    private string Export(params (string Name, string Text)[] entries)
    {
        // Every call reuses export.zip, deleting the previous one first; File.Delete does nothing
        // when the file is absent.
        string path = Path.Combine(_user, "export.zip");
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach ((string name, string text) in entries)
        {
            using Stream entry = zip.CreateEntry(name).Open();
            entry.Write(Encoding.UTF8.GetBytes(text));
        }
        return path;
    }

    [Fact]
    public void Import_replaces_the_profile_after_the_backup_and_refuses_an_unsafe_name()
    {
        // The profile is the one under the phone's saves root, the same one Import writes to.
        string profile = Engine_SaveProfiles.Ensure(AndroidLogBundle.SavesRoot(_user));
        Directory.CreateDirectory(Path.Combine(profile, "4D5307F1", "Old"));
        File.WriteAllText(Path.Combine(profile, "4D5307F1", "Old", "mainsave.bin"), "old");
        // A local identity key whose content must survive an import that carries another one.
        Directory.CreateDirectory(Path.Combine(profile, "rexnet"));
        File.WriteAllText(Path.Combine(profile, "rexnet", "identity.key"), "mine");
        const string root = AndroidSaveTransfer.SaveRoot + "Player/";
        string export = Export(
            (root + "4D5307F1/Headers/4D5307F1/hero.header", "header"),
            (root + "4D5307F1/00000001/Save1/mainsave.bin", "new"),
            (root + "rexnet/identity.key", "theirs"));
        // Counts backup callback calls, so the test sees that the refused import below never
        // reached the backup.
        int backups = 0;

        // The callback's return value comes back as Result.Backup.
        AndroidSaveTransfer.Result result = AndroidSaveTransfer.Import(export, _user, () => { backups++; return "backup"; });

        // Two files are counted, the header and the save, plus one hero from the one header. The
        // export's identity.key is not counted and is not applied.
        Assert.Equal((2, 1, "backup"), (result.Imported.Files, result.Imported.Heroes, result.Backup));
        Assert.Equal(1, backups);
        Assert.Equal("new", File.ReadAllText(Path.Combine(profile, "4D5307F1", "00000001", "Save1", "mainsave.bin")));
        // The old save folder is gone, so the import replaces the saves rather than merging into
        // them.
        Assert.False(Directory.Exists(Path.Combine(profile, "4D5307F1", "Old")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(profile, "rexnet", "identity.key")));

        // A name that would leave the staging folder refuses the whole export; the save stays.
        string unsafeExport = Export((root + "4D5307F1/Headers/4D5307F1/hero.header", "header"), (root + "../outside.bin", "x"));
        // The ../ entry makes the whole export fail with InvalidDataException, including its valid
        // header.
        Assert.Throws<InvalidDataException>(() => AndroidSaveTransfer.Import(unsafeExport, _user, () => "backup"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(profile, "4D5307F1", "00000001", "Save1", "mainsave.bin")));
        // The backup count is still 1, so the refusal happened before any backup.
        Assert.Equal(1, backups);
    }
}
