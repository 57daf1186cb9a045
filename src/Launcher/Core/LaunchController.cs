using System;
using System.Collections.Generic;

using System.IO;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Handle is set only on a successful launch.
/// </summary>
public sealed record LaunchResult(bool Success, string Message, ProcessHandle? Handle = null);

public sealed class LaunchController
{
    private readonly Patches _patches;
    private Peldelix.Core.Engine_Title? _runningTitle;

    public LaunchController(Patches patches)
    {
        _patches = patches;
    }

    public ProcessHandle? GameProcess { get; private set; }

    /// <summary>Title of the tracked game process (null when none is running).</summary>
    public Peldelix.Core.Engine_Title? RunningTitle => GameIsRunning ? _runningTitle : null;

    public bool GameIsRunning
    {
        get
        {
            // Null or an exited process both count as not running.
            return GameProcess is { IsRunning: true };
        }
    }

    /// <summary>
    /// Picks the primary action: install when game files are missing, download a build
    /// when one can be downloaded and none is installed or an update is available,
    /// report a missing runtime when no build is installed, otherwise launch.
    /// </summary>
    public static PrimaryAction ResolveAction(
        bool assetsExist, bool canDownloadBuild, bool installedBuildExists, bool updateAvailable)
    {
        // Missing game files win over everything else. A download is offered before a missing
        // runtime is reported.
        if (!assetsExist) return PrimaryAction.Install;
        if (canDownloadBuild && (!installedBuildExists || updateAvailable)) return PrimaryAction.DownloadBuild;
        if (!installedBuildExists) return PrimaryAction.RuntimeMissing;
        return PrimaryAction.Launch;
    }

    public void AdoptGameProcess(ProcessHandle handle, Peldelix.Core.Engine_Title? title = null)
    {
        GameProcess = handle;
        // Without a title, the adopted process is attributed to the currently active title.
        _runningTitle = title ?? Peldelix.Core.Engine_Title.Active;
    }

    public LaunchResult Launch()
    {
        return Launch(Peldelix.Core.Engine_Title.Active);
    }

    public LaunchResult Launch(Peldelix.Core.Engine_Title title)
    {
        // A config that cannot be prepared aborts the launch before any process starts.
        if (!Installer.EnsureRuntimeConfigFile(title, out string configError))
        {
            return new LaunchResult(false, $"Failed to prepare runtime config. {configError}");
        }

        string appPath = Installer.GetInstalledExecutablePath();
        List<string> appArgs = _patches.GetPatchLaunchArguments();

        // The game's log file goes into the title's logs folder.
        string logs = title.LogsDirectory;
        // A logs folder that cannot be created does not stop the launch.
        try { Directory.CreateDirectory(logs); } catch (Exception) { }

        // The two inserts go in reverse order, so the arguments start with "--log-file <path>"
        // ahead of the patch arguments.
        appArgs.Insert(0, Path.Combine(logs, "godot.log"));
        appArgs.Insert(0, "--log-file");

        if (!Platform.LaunchProcess(Installer.GetInstallBasePath(), appPath, appArgs, out var handle, out string message))
        {
            return new LaunchResult(false, $"Failed to launch game. {message}");
        }

        // The process and title are tracked only after a successful start.
        GameProcess = handle;
        _runningTitle = title;
        return new LaunchResult(true, "Game launched successfully.", handle);
    }
}
