using System.Buffers.Binary;
using System.Text;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Install;
using Peldelix.Launcher;
using Peldelix.Launcher.Recompile;
using Peldelix.Mods;
using Xunit;

namespace Peldelix.Tests;

/// <summary>
/// The launcher's install steps and settings on an app folder the test lays out: the game-data step
/// refusing a disc that is not a supported pressing, the title card as the install on disk stands,
/// a title update kept inside the install, the game-code status, the consent native mods wait on,
/// the direct launch, uninstalling, and a title's settings written to its config and read back.
/// The app root is pointed at the test's folder through PELDELIX_APP_ROOT, as the program reads it.
/// </summary>
[CollectionDefinition(nameof(LauncherCoreBuildTests), DisableParallelization = true)]
public sealed class LauncherCoreBuildCollection;

[Collection(nameof(LauncherCoreBuildTests))]
public sealed class LauncherCoreBuildTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-app-").FullName;

    public LauncherCoreBuildTests()
    {
        Environment.SetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable, _root);
        Engine_AppRoot.Invalidate();
        Ini.LoadFromText("[Game]\nGamePath=assets/\n", Path.Combine(_root, "config.cfg"));
        Engine_Title.Active = Engine_Title.Fable2;
        Installer.InvalidateReinstallStepStatus();
        GameCodeBuild.InvalidateStatus();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Engine_AppRoot.EnvironmentVariable, null);
        Engine_AppRoot.Invalidate();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>A XEX2 head of the supported pressing (LauncherCoreTests builds it).</summary>
    private static byte[] XexHead(uint titleId, uint version, uint? patchedFrom = null) =>
        LauncherCoreTests.XexHead(titleId, LauncherCoreTests.UsaEuropeMediaId, version, patchedFrom);

    /// <summary>An XDVDFS image whose root holds the files (InstallTests builds it).</summary>
    private string WriteImage(params (string Name, byte[] Bytes)[] files)
    {
        string path = Path.Combine(_root, "disc.iso");
        File.WriteAllBytes(path, InstallTests.FlatImage(files));
        return path;
    }

    [Fact]
    public async Task InstallPipeline_refuses_a_disc_that_is_not_a_supported_pressing()
    {
        Engine_Title fable2 = Engine_Title.Fable2;
        string iso = WriteImage(("default.xex", XexHead(fable2.TitleId, 26)), ("data.bnk", [1, 2, 3]));
        string update = Path.Combine(_root, "update.xexp");
        File.WriteAllBytes(update, XexHead(0, 282, patchedFrom: 26));
        var log = new List<string>();

        InstallPipeline.Outcome outcome = await new InstallPipeline().RunAsync(fable2,
            [new InstallPipeline.Step(InstallPipeline.StepKind.GameData, iso, update)], log.Add);

        Assert.False(outcome.Ok);
        Assert.False(outcome.Stopped);
        Assert.Equal(InstallPipeline.StepKind.GameData, outcome.FailedStep);
        Assert.Contains("image digest", outcome.Error);
        // Nothing counts as installed: the failure marker stands, the patch was not written.
        string game = Installer.GetGameDataDirectoryPath(fable2);
        Assert.False(File.Exists(Path.Combine(game, Installer.InstallOkFileName)));
        Assert.Contains("image digest", File.ReadAllText(Path.Combine(game, Installer.InstallFailedFileName)));
        Assert.False(File.Exists(Installer.GetGameMarkerPath(fable2)));
        Assert.False(Installer.HasExtractedAssets(game, Installer.GetGameMarkerPath(fable2)));
    }

    // The card the dock shows for a title with nothing on disk, with an extraction that did not
    // finish (its failure sentinel still there), and with the game data in place. The install is
    // the app's own assets folder, which the game-data lookup also tries.
    [Fact]
    public void TitleCardFollowsTheInstallOnDisk()
    {
        var title = Engine_Title.Fable2;
        TitleCardState Card() => GameLaunchDock.EvaluateCardState(title, Installer.AssetsExist(title),
            titleRuntimeExists: true, needsBuild: false);

        var absent = Card();
        Assert.Equal(TitleCardActionKind.Install, absent.Action);
        Assert.Equal("Not installed", absent.StatusText);

        string game = Path.Combine(_root, "assets", title.Folder, "game");
        Directory.CreateDirectory(Path.Combine(game, "data"));
        File.WriteAllBytes(Path.Combine(game, "data", "levels.bnk"), new byte[16]);
        File.WriteAllBytes(Path.Combine(game, "default.xexp"), new byte[16]);
        string failed = Path.Combine(game, Installer.InstallFailedFileName);
        File.WriteAllBytes(failed, []);
        Assert.Equal(TitleCardActionKind.Install, Card().Action);

        File.Delete(failed);
        var installed = Card();
        Assert.Equal(TitleCardActionKind.Play, installed.Action);
        Assert.True(installed.PrimaryEnabled);
    }

    [Fact]
    public void Title_update_is_not_written_outside_the_install_root()
    {
        string update = Path.Combine(_root, "update.xexp");
        File.WriteAllBytes(update, XexHead(0, 282, patchedFrom: 26));
        string elsewhere = Path.Combine(_root, "elsewhere.xexp");

        Assert.False(Installer.InstallTitleUpdate(Engine_Title.Fable2, update, elsewhere, out string error));
        Assert.Contains("outside the install root", error);
        Assert.False(File.Exists(elsewhere));
    }

    [Fact]
    public void GameCodeBuild_needs_a_build_until_the_module_matches_the_install()
    {
        Engine_Title fable2 = Engine_Title.Fable2;
        string executable = Installer.GetGameExecutablePath(fable2);
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        File.WriteAllBytes(executable, XexHead(fable2.TitleId, 26));

        Assert.True(GameCodeBuild.NeedsBuild(fable2, out string reason));
        Assert.Contains("not been built", reason);

        string module = GameCodeBuild.GetModulePath(fable2);
        Directory.CreateDirectory(Path.GetDirectoryName(module)!);
        File.WriteAllBytes(module, [0x7F, (byte)'E', (byte)'L', (byte)'F']);
        Assert.True(GameCodeBuild.NeedsBuild(fable2, out reason));
        Assert.Contains("without a record", reason);

        // The record a finished build leaves: what it was built from.
        var info = new FileInfo(executable);
        File.WriteAllLines(GameCodeBuild.GetRecordPath(fable2),
        [
            "launcher=" + (typeof(GameCodeBuild).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
                ?? typeof(GameCodeBuild).Assembly.GetName().Version?.ToString()),
            $"executable={info.Length}:{info.LastWriteTimeUtc.Ticks}",
            "patch=",
            "mods=",
            "built=2026-02-03 04:05",
        ]);
        Assert.False(GameCodeBuild.NeedsBuild(fable2, out reason), reason);

        // An enabled native mod is built in only once consent is given, and other native code
        // under the same name waits for consent again.
        string mods = ModWorkspace.GetDefaultModsRoot(fable2.AssetsDirectory);
        void Package(string source) => Assert.True(F2ModPackage.Create(Path.Combine(mods, "hooks.f2mod"),
            new ModMetadata { Title = "Hooks", Version = "1.0" },
            [("native/hooks/speed.c", Encoding.UTF8.GetBytes(source))], out string error), error);
        Package("int speed(void) { return 2; }\n");
        var order = new ModLoadOrder();
        order.RegisterMod("hooks");
        order.Enabled.Add("hooks");
        Assert.True(order.Write(mods, out string writeError), writeError);
        Assert.False(GameCodeBuild.NeedsBuild(fable2, out reason), reason);
        NativeModConsent.Grant(ModNative.ReadEnabled(mods).Single());
        Assert.True(GameCodeBuild.NeedsBuild(fable2, out reason));
        Assert.Contains("native code changed", reason);
        Package("int speed(void) { return 3; }\n");
        Assert.False(GameCodeBuild.NeedsBuild(fable2, out reason), reason);

        // A reinstalled executable makes the module stale.
        File.SetLastWriteTimeUtc(executable, info.LastWriteTimeUtc.AddMinutes(1));
        Assert.True(GameCodeBuild.NeedsBuild(fable2, out reason));
        Assert.Contains("executable changed", reason);
    }

    [Fact]
    public void LaunchController_starts_the_runtime_with_its_log_file_and_the_chosen_patches()
    {
        // The runtime here is a script that writes down its arguments (a Unix shell script).
        if (OperatingSystem.IsWindows()) return;
        Engine_Title fable2 = Engine_Title.Fable2;
        string runtime = Directory.CreateDirectory(Path.Combine(_root, "runtime")).FullName;
        string seen = Path.Combine(_root, "arguments.txt");
        string program = Path.Combine(runtime, Platform.ExecutableName);
        File.WriteAllText(program, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{seen}'\n");
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The runtime starts in the title's install folder.
        Directory.CreateDirectory(Installer.GetInstallBasePath(fable2));
        string previous = Platform.RuntimeDirectoryOverride;
        Platform.RuntimeDirectoryOverride = runtime;
        try
        {
            var patches = new Patches();
            patches.Init("REXCVAR_DEFINE_BOOL(skip_intro, false, \"Patches\", \"Skip the intro movies\");");
            patches.Items[0].Enabled = true;

            LaunchResult result = new LaunchController(patches).Launch(fable2);

            Assert.True(result.Success, result.Message);
            Assert.True(result.Handle!.Process.WaitForExit(10_000));
            Assert.Equal(["--log-file", Path.Combine(fable2.LogsDirectory, "godot.log"), "--skip_intro=true"], File.ReadAllLines(seen));
            // The title's runtime config is laid down before the start.
            Assert.True(File.Exists(Installer.GetRuntimeConfigPath(fable2)));
        }
        finally
        {
            Platform.RuntimeDirectoryOverride = previous;
        }
    }

    [Fact]
    public void Installer_uninstalls_the_managed_folders_and_keeps_the_rest()
    {
        Engine_Title fable2 = Engine_Title.Fable2;
        string[] managed =
        [
            Installer.GetGameDataDirectoryPath(fable2),
            Installer.GetUpdateDirectoryPath(fable2),
            Installer.GetCompileCacheDirectoryPath(fable2),
            Installer.GetGeneratedCodeDirectoryPath(fable2),
        ];
        foreach (string folder in managed)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "file.bin"), "x");
        }
        string kept = Path.Combine(Installer.GetInstallBasePath(fable2), "notes.txt");
        File.WriteAllText(kept, "mine");

        Assert.True(Installer.UninstallManagedFiles(fable2, out string log));

        Assert.All(managed, folder => Assert.False(Directory.Exists(folder)));
        Assert.True(File.Exists(kept));
        Assert.Contains("removed successfully", log);
        // A second uninstall finds nothing to remove.
        Assert.False(Installer.UninstallManagedFiles(fable2, out log));
        Assert.Equal(string.Empty, log);
    }

    [Fact]
    public void RuntimeConfig_writes_a_title_config_from_the_tables_and_reads_it_back()
    {
        Engine_Title fable2 = Engine_Title.Fable2;
        string config = Path.Combine(_root, fable2.ConfigFileName);

        Assert.True(RuntimeConfig.EnsureDefaultsForTitle(fable2, config, out string error), error);
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        Assert.Equal("info", values["log_level"]);
        Assert.Equal("1280", values["video_mode_width"]);
        Assert.Equal(Installer.GetGameDataDirectoryPath(fable2), values["game_data_root"]);
        string text = File.ReadAllText(config);
        Assert.Contains("log_level = \"info\"", text);
        Assert.Contains("vsync = true", text);

        // A change and a preset, written and read back as the runtime reads them.
        values["video_mode_width"] = "1920";
        values["log_file"] = "C:\\logs\\peldelix \"one\".log";
        Assert.True(DesktopGraphicsPresets.Apply(DesktopGraphicsPresets.High, values));
        Assert.True(RuntimeConfig.WriteValuesForTitle(fable2, config, values, out error), error);

        SortedDictionary<string, string> back = RuntimeConfig.ReadValues(config);
        Assert.Equal(1920, Engine_PeldelixConfig.Int(back, "video_mode_width", 0));
        Assert.True(Engine_PeldelixConfig.Bool(back, "vsync", false));
        Assert.Equal("C:\\logs\\peldelix \"one\".log", Engine_PeldelixConfig.String(back, "log_file", string.Empty));
        Assert.Equal(DesktopGraphicsPresets.High, DesktopGraphicsPresets.Current(back));

        // A second look adds nothing: the file is left as it is.
        DateTime written = File.GetLastWriteTimeUtc(config);
        Assert.True(RuntimeConfig.EnsureDefaultsForTitle(fable2, config, out error), error);
        Assert.Equal(written, File.GetLastWriteTimeUtc(config));
    }
}
