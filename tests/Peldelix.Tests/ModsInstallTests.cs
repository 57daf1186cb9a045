/*
 * Checks installing mod packages into a mods folder: a new package is copied under its file name
 * and added to the load order but not enabled, and a reinstall keeps the previous file as a
 * backup. Unreadable or refused packages leave nothing behind. It also checks that manifest
 * validation reports errors and warnings with a key and line pointer, and that each template's
 * rendered files validate without errors.
 */
using System.Text;
using Peldelix.Mods;
using Xunit;

namespace Peldelix.Tests;

public sealed class ModInstallerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, which is deleted in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-install-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Package(string name, string version)
    {
        var path = Path.Combine(_root, "downloads", name + ".f2mod");
        var meta = new ModMetadata { Title = "Cool Mod", Version = version };
        Assert.True(F2ModPackage.Create(path, meta, new[] { ("mod/init.lua", Encoding.UTF8.GetBytes("Peldelix.log('x')\n")) }, out var error), error);
        return path;
    }

    [Fact]
    public void InstallsAPackageDisabledAndKeepsTheOldOneOnReinstall()
    {
        var mods = Path.Combine(_root, "mods");
        // The name comes from the file name and the title and version from the package metadata;
        // Replaces is false because nothing was installed before.
        var first = ModInstaller.InstallFromFile(Package("cool-mod", "1.0"), mods, ".f2mod");
        Assert.True(first.Ok, first.Error);
        Assert.Equal(Path.Combine(mods, "cool-mod.f2mod"), first.Path);
        Assert.Equal(("cool-mod", "Cool Mod", "1.0", false), (first.Name, first.Title, first.Version, first.Replaces));
        var order = ModLoadOrder.Read(mods);
        Assert.Equal(new[] { "cool-mod" }, order.Order);
        Assert.Empty(order.Enabled);

        // Reinstalling sets Replaces and leaves the previous file beside it with the backup
        // extension, while discovery still finds exactly one install, now at version 1.1.
        var again = ModInstaller.InstallFromFile(Package("cool-mod", "1.1"), mods, ".f2mod");
        Assert.True(again.Ok, again.Error);
        Assert.True(again.Replaces);
        Assert.True(File.Exists(Path.Combine(mods, "cool-mod.f2mod" + ModInstaller.BackupExtension)));
        Assert.Equal("1.1", ModWorkspace.DiscoverModInstalls(mods, ".f2mod").Single().Metadata.Version);
    }

    [Fact]
    public void RefusesWhatIsNotAModPackage()
    {
        var mods = Path.Combine(_root, "mods");
        var broken = Path.Combine(_root, "broken.f2mod");
        // Sixty-four zero bytes fail the magic check, and nothing is copied into the mods folder.
        File.WriteAllBytes(broken, new byte[64]);
        var result = ModInstaller.InstallFromFile(broken, mods, ".f2mod");
        Assert.False(result.Ok);
        Assert.StartsWith("Not a readable mod package: Invalid magic", result.Error);
        Assert.False(File.Exists(Path.Combine(mods, "broken.f2mod")));

        // A well-formed package named peldelix is still refused, and a .zip file is refused as not
        // being a mod package.
        Assert.False(ModInstaller.InstallFromFile(Package("peldelix", "1.0"), mods, ".f2mod").Ok);
        var zip = Path.Combine(_root, "cool.zip");
        File.WriteAllBytes(zip, new byte[64]);
        Assert.Contains("is not a mod package", ModInstaller.InstallFromFile(zip, mods, ".f2mod").Error);
    }
}

public class ModValidateTests
{
    [Fact]
    public void BadManifestIsReported()
    {
        // Errors and warnings both carry the key and its line: title and the unclosed requires
        // array are errors, while the unquoted version and the unknown key are warnings.
        var issues = ModValidate.Validate("mod.toml",
            "title = \"Cool\" # note\nversion = 1.2\nrequires = [\"core >= 1.0\", \">= 2\"\nmystery = \"x\"\n");
        Assert.Contains(issues, i => i.Error && i.Pointer == "title (line 1)");
        Assert.Contains(issues, i => !i.Error && i.Pointer == "version (line 2)" && i.Message.StartsWith("TOML text is quoted"));
        Assert.Contains(issues, i => i.Error && i.Pointer == "requires (line 3)");
        Assert.Contains(issues, i => !i.Error && i.Pointer == "mystery (line 4)");
        Assert.Empty(ModValidate.Validate("mod.toml", "title = \"Cool\"\nversion = \"1.2\"\nrequires = [\"core >= 1.0\"]\n"));
    }

    [Fact]
    public void NewModFromATemplateValidates()
    {
        foreach (var template in ModTemplates.All)
        {
            foreach (var (path, body) in template.Render("my_mod", "My Mod"))
            {
                Assert.DoesNotContain(ModValidate.Validate(path, body), i => i.Error);
            }
        }
    }
}
