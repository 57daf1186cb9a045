/*
 * Runs the launcher's primary action and the work around it: starting a game session, installing
 * or rebuilding a title's files, and checking for and installing launcher updates.
 * ExecutePrimaryForTitle decides what a press does. Missing assets open the install dialog, a
 * stale code build starts a rebuild, a running session blocks the press, and otherwise the game
 * starts, possibly elevated after a prompt. Install and build requests all go through StartSteps
 * into RunPipelineAsync, which refuses while a pipeline or a game is running. While a game runs
 * the launcher stands down (minimized, throttled, viewport off, memory trimmed), and _Process
 * restores it once the session ends. In unattended mode the dialogs are skipped and
 * DriveUnattended presses the primary action on a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Install;
using Peldelix.Launcher.Updates;
using Peldelix.Launcher.Recompile;
using Peldelix.Game;
using Godot;
using Environment = System.Environment;

namespace Peldelix.Launcher;

public partial class LauncherApp : Control
{
    /// <summary>
    /// Each check that fires returns, so one press starts at most one action. The elevate flag
    /// skips only the config prompt, not the asset, build or running-game checks.
    /// </summary>
    private void ExecutePrimaryForTitle(
        Engine_Title title,
        bool elevate)
    {
        // Pending settings are written first, because the config read and the build steps below
        // use what the panel holds.
        _settingsPanel.SaveIfDirty();

        if(!Installer.AssetsExist(title))
        {
            StartInstallFlow(title);
            return;
        }

        // A game's code build that no longer fits is caught here and
        // rebuilt, not trusted.
        string buildFaults;
        // The fault text from NeedsBuild goes into the log line, giving "{Name}: {faults} Building
        // it now."
        if(GameCodeBuild.NeedsBuild(title, out buildFaults))
        {
            Log($"{title.Name}: {buildFaults} Building it now.");
            StartGameCodeBuild(title);
            return;
        }

        // This check comes after the asset and build checks, so those still route to their own
        // flows. StartGameCodeBuild itself returns quietly while a game runs.
        if(_launch.GameIsRunning)
        {
            Log("A game session is already running.");
            return;
        }

        if(elevate)
        {
            StartGame(title, true);
            return;
        }

        string confError;
        // Elevation is decided by the title's config as read here. When it is wanted, the player
        // chooses, and an unattended launcher takes the plain start so no permission prompt can
        // block the run.
        if(GameElevatedLaunch.Wanted(
            Engine_PeldelixConfig.ReadFor(title, out confError)))
        {
            if(Unattended)
            {
                Log($"Unattended: starting {title.Name} without Tracy's "
                    + "advanced data (it needs Administrator).");
                StartGame(title, false);
                return;
            }

            // Both choices end in StartGame, which checks for a running session again, so a choice
            // picked late cannot start a second game.
            AskChoice(
                $"Run {title.Name} as Administrator?",
                "Tracy's advanced data is on (tracy_advanced): CPU sampling "
                    + "with call stacks and context switches for the game's "
                    + "threads. On Windows that comes from the kernel's "
                    + "event tracing, which only an Administrator may start. "
                    + "Windows will ask for permission next. "
                    + "Without it the game runs normally and those parts of "
                    + "a capture stay empty.",
                new ChoiceDialog.Choice(
                    "Run as Administrator",
                    () => StartGame(title, true)),
                new ChoiceDialog.Choice(
                    "Run without the advanced data",
                    () => StartGame(title, false)));
            return;
        }

        StartGame(title, false);
    }

    /// <summary>
    /// This is reachable from a dialog callback some time after the press, which is why the
    /// running-session check is repeated here.
    /// </summary>
    private void StartGame(Engine_Title title, bool elevated)
    {
        if(_launch.GameIsRunning)
        {
            Log("A game session is already running.");
            return;
        }

        ProcessHandle child;
        string launchError;
        // If the spawn fails, only a log line results; no launcher state has changed yet.
        if(!GameChildProcess.Spawn(title, elevated, out child, out launchError))
        {
            Log($"Failed to start {title.Name}. {launchError}");
            return;
        }

        // From here on, _launch tracks the child, and its GameIsRunning flag is what _Process
        // polls to bring the launcher back.
        _launch.AdoptGameProcess(child, title);

        // The launcher steps out of the way while the game runs; a launcher
        // that was minimized already comes back windowed.
        _launcherModeBeforePlay = DisplayServer.WindowGetMode();
        // Restoring to Minimized would leave the launcher hidden. A launcher that was minimized at
        // the press therefore comes back Windowed.
        if(_launcherModeBeforePlay == DisplayServer.WindowMode.Minimized)
            _launcherModeBeforePlay = DisplayServer.WindowMode.Windowed;
        DisplayServer.WindowSetMode(
            DisplayServer.WindowMode.Minimized);
        // _Process checks this flag every frame. It is set only after the mode to restore has been
        // recorded.
        _standingDownForGame = true;

        // The launcher itself stops burning while the game is running.
        Engine.MaxFps = 1;
        // With MaxFps at 1 and low-processor mode on, the launcher loop ticks roughly once a
        // second. _Process undoes both when the game closes.
        OS.LowProcessorUsageMode = true;
        _backgrounds.Suspend();
        // The launcher UI stops drawing entirely while the game runs.
        RenderingServer.ViewportSetActive(GetViewport().GetViewportRid(), false);

        // What the launcher allocated is collected and its working set
        // trimmed, so the memory goes back to the OS for the game.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true);
        // Finalizers run between the two collections, so objects they release are freed by the
        // second, compacting pass. That pass also compacts the large object heap once.
        GC.WaitForPendingFinalizers();
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        // The working set is trimmed only after the collections, so the pages just freed are among
        // those returned.
        GameElevatedLaunch.TrimProcessWorkingSet();

        Log($"Started {title.Name}"
            + $"{(elevated ? " as Administrator" : string.Empty)} "
            + $"(pid {child.ProcessId}); the launcher will return when it "
            + "closes.");
        // RefreshState runs last so the UI reflects the adopted session.
        RefreshState();
    }

    /// <summary>
    /// A null result ends the check with no log and no refresh. With ask false, the result is still
    /// logged and refreshed, but no offer is shown. Unattended runs never see the offer.
    /// </summary>
    private async void StartUpdateCheck(string logPrefix, bool ask = true)
    {
        UpdateCheckResult result = await _updates.CheckAsync(logPrefix);
        if(result == null)
            return;

        if(result.Message.Length != 0)
            Log(result.Message);

        RefreshState();

        if(ask && result.UpdateAvailable)
        {
            ReleaseBuild latest = result.Latest;
            if(latest != null && !Unattended)
                AskChoice(
                    $"{latest.Title} is available",
                    "A newer build is published on the "
                        + ReleaseUpdates.ChannelName(ReleaseUpdates.Channel)
                        + " channel. Updating downloads it and replaces the "
                        + "app's own files; your game data, saves and "
                        + "settings are kept. The channel is chosen on the "
                        + "Updates tab.",
                    new ChoiceDialog.Choice("Update now", StartUpdateInstall),
                    new ChoiceDialog.Choice("Later", () => { }));
        }
    }

    private static string DescribeInstalledBuild()
    {
        // A stamp "X@Y" gives "Installed: X, published Y." An empty stamp, one with no '@', or one
        // starting with '@' gets the fallback text.
        string stamp = ReleaseUpdates.InstalledStamp;
        int boundary = stamp.IndexOf('@');
        if(boundary > 0)
            return $"Installed: {stamp.Substring(0, boundary)}, published "
                + $"{stamp.Substring(boundary + 1)}.";
        return "Installed: a build the launcher has not updated yet.";
    }

    /// <summary>
    /// The updates panel's entry for the installed build: where the
    /// download (or the install it ends in) stands, else the last attempt's
    /// failure, else what the last check found.
    /// </summary>
    private string DescribeUpdateState(bool updating)
    {
        // The progress label is built for a button and may contain line breaks, so it is flattened
        // to one line for the panel.
        if(updating)
            return ReleaseInstaller.BuildProgressButtonLabel(
                _downloadProgress).Replace('\n', ' ');

        // A failed attempt is news even over a still-available release.
        if(_updateError.Length != 0)
            return "The update failed: " + _updateError;

        // A recovered-update note is shown only when no newer release is pending; otherwise the
        // check falls through to the release state.
        if(_recoveredUpdate.Length != 0 && !_updates.UpdateAvailable)
            return _recoveredUpdate;

        if(_fileCheckFault.Length != 0)
            return _fileCheckFault;

        string channel =
            ReleaseUpdates.ChannelName(ReleaseUpdates.Channel);
        ReleaseBuild latest = _updates.Latest;
        // With no latest build, the text depends on whether the release list was ever reached and
        // whether reading it failed.
        if(latest == null)
        {
            if(!_updates.Reached)
            {
                return _updates.Failure.Length == 0
                    ? "The project's releases have not been read yet."
                    : "The project's releases could not be read. "
                        + _updates.Failure;
            }

            return $"No {channel} is published for this platform yet.";
        }

        if(!_updates.UpdateAvailable)
            return $"Up to date: {latest.Title}.";

        return $"{latest.Title} is available.";
    }

    private void StartUpdateInstall()
    {
        // Only one update runs at a time, and never over a running build or game. The player is
        // told it waits rather than being refused silently.
        if(_downloadProgress != null || _pipeline.Running
            || _launch.GameIsRunning)
        {
            Log("An update waits for the running game or build to finish.");
            return;
        }

        // The previous failure is cleared so the panel does not keep showing it after this
        // attempt.
        _updateError = string.Empty;
        // The install runs from the download's callback. OnUpdateInstalled is
        // the main thread's word that the build is there.
        _downloadProgress = _updates.StartDownload(
            () => CallDeferred(nameof(OnUpdateInstalled)));
        // A null return means there is nothing to download. _downloadProgress stays null, so
        // neither this guard nor DriveUnattended treats an update as running.
        if(_downloadProgress == null)
            Log("There is no update to install.");

        RefreshState();
    }

    private void OnUpdateInstalled()
    {
        _updates.MarkInstalled();
        // The title falls back to "The update" when no latest build is known.
        string title = _updates.Latest?.Title ?? "The update";
        Log(title + " is installed. Restart the launcher to use it.");
        RefreshState();

        // The offer comes last: by now the player knows the install worked.
        AskChoice(
            $"{title} is installed",
            "The new build is in place. The launcher restarts to load it; "
                + "the game code is rebuilt for it the next time you play.",
            new ChoiceDialog.Choice("Restart now", RestartLauncher),
            new ChoiceDialog.Choice("Later", () => { }));
    }

    private void RestartLauncher()
    {
        // The new process is started before quitting, with the same executable and arguments as
        // this one.
        OS.CreateProcess(OS.GetExecutablePath(), OS.GetCmdlineArgs());
        GetTree().Quit();
    }

    private void UpdateArtCredit()
    {
        string credit = _backgrounds.CurrentCredit;
        float alpha = _backgrounds.CurrentCreditAlpha;
        // An empty credit, or one faded below 0.01 alpha, hides the label instead of drawing it
        // nearly invisible.
        _artCredit.Visible = credit.Length != 0 && alpha > 0.01f;
        if(!_artCredit.Visible)
            return;

        _artCredit.Text = credit;
        _artCredit.Modulate = new Color(1f, 1f, 1f, alpha);
    }

    private void StartInstall(
        Engine_Title title,
        string isoPath,
        string xexpPath,
        bool classicShaders)
    {
        // Game data comes first, then game code, with classic shaders appended last when asked
        // for. The pipeline receives them in this order.
        var steps = new List<InstallPipeline.Step>
        {
            new InstallPipeline.Step(
                InstallPipeline.StepKind.GameData,
                isoPath,
                xexpPath),
            new InstallPipeline.Step(InstallPipeline.StepKind.GameCode, "", "")
        };

        if(classicShaders)
            steps.Add(
                new InstallPipeline.Step(
                    InstallPipeline.StepKind.ClassicShaders, "", ""));

        StartSteps(title, steps);
    }

    /// <summary>
    /// This returns silently when busy, before the speed question, so no dialog appears for work
    /// that could not start.
    /// </summary>
    private void StartGameCodeBuild(Engine_Title title)
    {
        if(_pipeline.Running || _launch.GameIsRunning)
            return;

        AskBuildSpeed(
            $"Build {title.Name} Game Code",
            useAllCores =>
            {
                // The static setting is set before the steps start, so the build reads the
                // player's answer.
                GameCodeBuild.UseAllCores = useAllCores;
                StartSteps(
                    title,
                    new[]
                    {
                        new InstallPipeline.Step(
                            InstallPipeline.StepKind.GameCode, "", "")
                    });
            });
    }

    private void StartShaderBuild(Engine_Title title)
    {
        StartSteps(
            title,
            new[]
            {
                new InstallPipeline.Step(
                    InstallPipeline.StepKind.ClassicShaders, "", "")
            });
    }

    private void StartAssetPrebuild(Engine_Title title)
    {
        StartSteps(
            title,
            new[]
            {
                new InstallPipeline.Step(
                    InstallPipeline.StepKind.ModernizedAssets, "", "")
            });
    }

    private void StartSteps(
        Engine_Title title,
        IReadOnlyList<InstallPipeline.Step> steps)
    {
        if(_pipeline.Running || _launch.GameIsRunning)
            return;

        // The task is discarded; RunPipelineAsync reports through the log and RefreshState
        // instead.
        _ = RunPipelineAsync(title, steps);
    }

    private async System.Threading.Tasks.Task RunPipelineAsync(
        Engine_Title title,
        IReadOnlyList<InstallPipeline.Step> steps)
    {
        _settingsPanel.SaveIfDirty();
        SetSelectedManageTitle(title);
        // The refresh before awaiting lets the UI show the pipeline as running.
        RefreshState();

        InstallPipeline.Outcome outcome = await _pipeline.RunAsync(
            title,
            steps,
            Log);

        // The steps changed the installed state; the cached checks of it
        // must be redone.
        Installer.InvalidateReinstallStepStatus();
        // Both caches are cleared whatever the outcome, since a failed or stopped run may still
        // have changed files.
        GameCodeBuild.InvalidateStatus();

        bool hasData = false;
        // hasData is true if any step is GameData, which among these starters only StartInstall
        // adds.
        foreach(InstallPipeline.Step step in steps)
            hasData |= step.Kind == InstallPipeline.StepKind.GameData;

        if(outcome.Ok)
        {
            Log(
                hasData
                ? $"{title.Name} installation complete."
                : $"{title.Name}: Done.");

            // The packages the title loads now are the ones the player just
            // put in place.
            if(hasData)
                MountGameAssets(title);
        }
        else
        {
            // A stopped run is not logged as a failure.
            if(!outcome.Stopped)
            {
                // With no failed step recorded, the message is labelled "Install".
                string label = outcome.FailedStep == null
                    ? "Install" : outcome.FailedStep.ToString();
                Log($"{title.Name} {label} failed: {outcome.Error}");
            }

            // An unattended build that failed must read as "failed", not as a
            // player who has not pressed yet: the autopress cadence would
            // otherwise build again a few seconds later.
            if(Unattended && !outcome.Stopped
                && outcome.FailedStep == InstallPipeline.StepKind.GameCode)
            {
                // This flag makes DriveUnattended return early. Nothing in these methods clears
                // it.
                _unattendedHalted = true;
                Log("Unattended: the game code build failed; not pressing "
                    + "again.");
            }
        }

        RefreshState();
    }

    private void StartInstallFlow(Engine_Title title)
    {
        SetSelectedManageTitle(title);
        var dialog = new InstallDialog(
            title,
            null,
            LauncherScale.Font(14),
            _baseStyle);

        // The speed question comes after the dialog's install request, and the install starts only
        // from its answer.
        dialog.InstallRequested += (xex, xexp, classicShaders) =>
        {
            AskBuildSpeed(
                $"Install {title.Name}",
                useAllCores =>
                {
                    GameCodeBuild.UseAllCores = useAllCores;
                    StartInstall(title, xex, xexp, classicShaders);
                });
        };

        AddChild(dialog);
    }

    /// <summary>
    /// PELDELIX_LAUNCHER_AUTOPRESS: presses the primary action on its own, for
    /// unattended testing, once a few seconds have passed with nothing
    /// running and the game window closed. Only under the switch; the
    /// interactive launcher never presses anything.
    /// </summary>
    private void DriveUnattended(double delta)
    {
        // Frame time accumulates until 3 seconds have passed since the last reset.
        _autoPressAge += delta;
        if(_autoPressAge < 3.0)
            return;

        if(GameWindow.IsOpen)
            return;

        // A halted unattended run stays halted, which stops a failing build from repeating.
        if(_unattendedHalted)
            return;

        // Busy work resets the clock, so a press comes at least 3 seconds after the work ends. For
        // example, a build that finishes at t is followed by a press near t+3.
        if(_pipeline.Running || _launch.GameIsRunning || _downloadProgress != null)
        {
            _autoPressAge = 0.0;
            return;
        }

        _autoPressAge = 0.0;
        Log("Unattended: pressing the primary action.");
        OnPrimaryPressed();
    }

    private void AskBuildSpeed(string heading, Action<bool> proceed)
    {
        if(Unattended)
        {
            // Unattended runs always use every core.
            proceed(true);
            return;
        }

        int cores = Environment.ProcessorCount;
        // For example, 8 cores give 4, and 1 core gives 1, because Math.Max keeps the half from
        // reaching 0.
        int half = Math.Max(1, cores / 2);
        AskChoice(
            heading,
            "Your game's code has to be compiled on this machine — around "
                + "150,000 functions. It takes a "
                + "while, and it is only done once.",
            new ChoiceDialog.Choice(
                $"Use {half} of {cores} threads  —  slower, PC stays usable",
                () => proceed(false)),
            new ChoiceDialog.Choice(
                $"Use all {cores} threads  —  fastest, PC will be sluggish",
                () => proceed(true)));
    }

    /// <summary>
    /// Asks a question in a dialog of its own.
    /// </summary>
    private void AskChoice(
        string heading,
        string text,
        params ChoiceDialog.Choice[] choices)
    {
        var dialog = new ChoiceDialog(
            null,
            LauncherScale.Font(14),
            _baseStyle,
            heading,
            text,
            choices);
        AddChild(dialog);
        // The dialog is added as a child before it is animated, so it is in the tree when the
        // animation starts.
        AnimateIn(dialog);
    }

    public override void _Process(double delta)
    {
        // On the phone path, ProcessAndroid handles the whole frame.
        if(_phone != null)
        {
            ProcessAndroid(delta);
            return;
        }

        // A spawned game-process child or an elevation relay does none of
        // the launcher's own work.
        if(GameChildProcess.IsChild || GameElevatedLaunch.IsRelay)
            return;

        // Once the game has closed, the launcher clears its own sleeps and
        // comes back.
        if(_standingDownForGame)
        {
            // While the game runs, the frame ends here, so none of the work below runs during
            // play.
            if(!_launch.GameIsRunning)
            {
                _standingDownForGame = false;
                OS.LowProcessorUsageMode = false;
                // MaxFps 0 lifts the frame cap set to 1 at launch.
                Engine.MaxFps = 0;
                _backgrounds.Resume();
                RenderingServer.ViewportSetActive(GetViewport().GetViewportRid(), true);
                // The saved window mode is restored before the window is moved to the front.
                DisplayServer.WindowSetMode(_launcherModeBeforePlay);
                DisplayServer.WindowMoveToForeground();
                Log("The game closed; the launcher is back.");
                RefreshState();
            }
            else
                return;
        }

        // The measurement is disposed at method exit, so it covers the rest of this frame's work.
        using var launcherPhase = Engine_FramePhases.Measure("launcherapp");

        _backgrounds.Update((float)delta);
        UpdateArtCredit();

        // In the editor only the background and credit animate.
        if(Engine.IsEditorHint())
            return;

        // While a pipeline runs, the state is refreshed every frame to show progress.
        if(_pipeline.Running)
            RefreshState();

        // The state also refreshes during a download, and whenever the running flag differs from
        // _lastGameRunning.
        if(_downloadProgress != null
            || _launch.GameIsRunning != _lastGameRunning)
        {
            RefreshState();
        }

        if(Unattended)
            DriveUnattended(delta);
    }
}
