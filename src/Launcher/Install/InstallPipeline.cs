/*
 * Runs a title's setup as an ordered list of steps, each handled by a private method that updates
 * the label, status and progress fraction which callers can poll through the public properties.
 * RunAsync refuses to start while `_running` is set, switches `Engine_Title.Active` to the chosen
 * title, runs each step and returns at the first outcome that is not Ok. Its finally block
 * restores the previous title and clears the shared state. The game-code and shader steps publish
 * a BuildControl in `_control` while they run, and TogglePause, Stop and DisplayStatus act only on
 * that control. Errors go through Fail and user stops through Stopped, so only a real failure sets
 * LastErrorTitle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Peldelix.Assets;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Launcher.Recompile;
using Peldelix.Launcher.Shaders;
using Peldelix.Launcher.Xiso;
using Peldelix.Textures;

namespace Peldelix.Launcher.Install;

/// <summary>
/// The ordered title-setup pipeline: install the game data from an ISO, build the
/// recompiled game module from the title's executable, build the shader banks, then
/// build modernized assets. Steps can run on their own or through the full
/// <see cref="RunAsync(IReadOnlyList{Step},Action{string})"/>. A running step can be
/// paused, resumed or stopped through its build control.
/// </summary>
public sealed class InstallPipeline
{
    /// <summary>One pipeline step. A record: the kind plus whatever input that kind
    /// needs, matched in order by <see cref="RunAsync(IReadOnlyList{Step},Action{string})"/>.</summary>
    public enum StepKind { GameData, GameCode, ClassicShaders, ModernizedAssets }
    /// <summary>
    /// Only the GameData step reads IsoPath and TitleUpdatePath; an empty TitleUpdatePath changes
    /// the status text but is still passed to `Installer.InstallTitleUpdate`.
    /// </summary>
    public sealed record Step(StepKind Kind, string IsoPath = "", string TitleUpdatePath = "");

    /// <summary>
    /// Success is Ok true with a null FailedStep, a user stop is Ok false with Stopped true and
    /// Error "stopped", and a failure is Ok false with Stopped false and the failing step.
    /// </summary>
    public readonly record struct Outcome(bool Ok, bool Stopped, StepKind? FailedStep, string Error);

    /// <summary>
    /// Checked and then set at the top of RunAsync, and cleared only in its finally block.
    /// </summary>
    private volatile bool _running;
    private BuildControl? _control;
    private StepKind? _current;
    private Engine_Title? _activeTitle;
    private Engine_Title? _lastErrorTitle;
    private volatile string _label = string.Empty;
    private volatile string _status = string.Empty;
    private volatile string _error = string.Empty;
    /// <summary>
    /// -1 means no measurable progress; the progress callbacks write it from pool or dedicated
    /// threads, so every access goes through Volatile.
    /// </summary>
    private float _fraction = -1f;

    public bool Running => _running;
    public Engine_Title? ActiveTitle => _activeTitle;
    public Engine_Title? LastErrorTitle => _lastErrorTitle;
    public string Label => _label;
    public string Status => _status;
    public string Error => _error;
    public float Fraction => Volatile.Read(ref _fraction);
    public BuildControl? Control => _control;
    public StepKind? Current => _current;

    public string DisplayStatus()
    {
        // A local copy keeps the null checks and the calls below on the same control even if a
        // step or RunAsync's finally clears `_control` meanwhile.
        BuildControl? control = _control;
        if (control == null)
        {
            return _status;
        }

        // Stopping is tested before paused, so a paused step that has been asked to stop shows
        // "Stopping... ".
        if (control.IsStopping)
        {
            return string.Concat("Stopping... ", _status);
        }

        return control.IsPaused ? string.Concat("Paused... ", _status) : _status;
    }

    public void TogglePause(Action<string> log)
    {
        // During the GameData and ModernizedAssets steps no control is published, so this returns
        // without logging.
        BuildControl? control = _control;
        if (control == null)
        {
            return;
        }

        if (control.IsPaused)
        {
            control.Resume();
            log(string.Concat(_label, " resumed."));
        }
        else
        {
            control.Pause();
            log(string.Concat(_label, " paused."));
        }
    }

    /// <summary>Requests a stop of the active step.</summary>
    public void Stop(Action<string> log)
    {
        BuildControl? control = _control;
        // A repeated Stop while the first is still pending is ignored, so the log gets a single
        // "stop requested" line.
        if (control == null || control.IsStopping)
        {
            return;
        }

        control.Stop();
        log(string.Concat(_label, " stop requested."));
    }

    /// <summary>Runs the pipeline steps in order for the active title, stopping at the
    /// first step that does not succeed.</summary>
    public Task<Outcome> RunAsync(IReadOnlyList<Step> steps, Action<string> log) =>
        RunAsync(Engine_Title.Active, steps, log);

    /// <summary>Runs pipeline steps for one explicit title. The selected title stays
    /// active while the steps run and the previous one is restored afterwards.</summary>
    public async Task<Outcome> RunAsync(Engine_Title title, IReadOnlyList<Step> steps, Action<string> log)
    {
        if (_running)
        {
            // The rejected call leaves the running pipeline's title, status and control untouched,
            // and reports no FailedStep.
            return new Outcome(false, false, null, "another install step is running");
        }

        _running = true;
        _activeTitle = title;
        _lastErrorTitle = null;
        _error = string.Empty;
        // The previous title is captured before it is overwritten so the finally block can restore
        // it, even when a step throws.
        Engine_Title previousTitle = Engine_Title.Active;
        Engine_Title.Active = title;
        try
        {
            foreach (Step step in steps)
            {
                _current = step.Kind;
                // Each step starts with no measurable progress; the build steps then set 0
                // themselves.
                Volatile.Write(ref _fraction, -1f);
                Outcome outcome = step.Kind switch
                {
                    StepKind.GameData => await InstallGameDataAsync(title, step, log),
                    StepKind.GameCode => await BuildGameCodeAsync(title, log),
                    StepKind.ClassicShaders => await BuildShadersAsync(title, log),
                    StepKind.ModernizedAssets => await BuildModernizedAssetsAsync(title, log),
                    _ => new Outcome(false, false, step.Kind, "unknown step"),
                };

                // For steps GameData, GameCode and ClassicShaders, a stopped GameCode returns
                // here, shaders never run, and LastErrorTitle stays null because the outcome is
                // Stopped.
                if (!outcome.Ok)
                {
                    if (!outcome.Stopped)
                    {
                        _lastErrorTitle = title;
                    }
                    return outcome;
                }
            }

            // An empty step list reaches this line at once and counts as success.
            return new Outcome(true, false, null, string.Empty);
        }
        finally
        {
            // Also runs when a step method throws, so the pipeline never stays marked as running.
            Engine_Title.Active = previousTitle;
            _activeTitle = null;
            _current = null;
            _control = null;
            _running = false;
            Volatile.Write(ref _fraction, -1f);
        }
    }

    /// <summary>A step failed: the status becomes its stage, the error (or the stage
    /// when there is no error text) is logged and returned.</summary>
    private Outcome Fail(StepKind step, string stage, string error, Action<string> log)
    {
        _status = stage;
        // With error text "" the stage is used, e.g. GameCode with stage "Building game code
        // failed." logs and returns exactly that stage.
        _error = error.Length == 0 ? stage : error;
        log(_error);
        return new Outcome(false, false, step, _error);
    }

    /// <summary>The user canceled the step: logged, but not an error to show.</summary>
    private Outcome Stopped(string what, Action<string> log)
    {
        // Clearing the label and status leaves nothing behind for DisplayStatus after a stop.
        _label = string.Empty;
        _status = string.Empty;
        _error = string.Empty;
        log(what + " stopped.");
        // `_current` still holds the step here because RunAsync clears it only in its finally
        // block.
        return new Outcome(false, true, _current, "stopped");
    }

    /// <summary>
    /// Installs the title's game data from the setup ISO image and the optional title
    /// update, stamping the install marker on success and the failure marker otherwise.
    /// </summary>
    private async Task<Outcome> InstallGameDataAsync(Engine_Title title, Step step, Action<string> log)
    {
        _label = string.Concat(title.Name, ": Installing");
        _status = "Starting installation...";
        // Checked before any marker or file is touched, so a too-long base path leaves the
        // previous install's markers as they were.
        if (!Installer.InstallBasePathLeavesWindowsPathRoom(Installer.GetInstallBasePath(), out string pathError))
        {
            return Fail(StepKind.GameData, "Install path is too long.", pathError, log);
        }

        string destination = Installer.GetGameDataDirectoryPath();
        string failedMarker = Path.Combine(destination, ".install-failed");
        string okMarker = Path.Combine(destination, ".install-ok");
        try
        {
            Directory.CreateDirectory(destination);
            // The ok marker is removed and a failed marker written before extraction, so a crash
            // midway leaves the failed marker; errors writing markers are swallowed and do not
            // block the install.
            if (File.Exists(okMarker)) { File.Delete(okMarker); }
            File.WriteAllText(failedMarker, "Installation in progress or incomplete.");
        }
        catch { }

        // The `?.` skips the unmount when no asset instance exists.
        Engine_GameAssets.Instance?.Unmount();
        _status = "Extracting ISO...";
        log($"Extracting {step.IsoPath} to {destination}");
        (bool extracted, string extractError) = await Task.Run(() =>
        {
            // Extraction blocks, so it runs on the thread pool; an out value cannot leave the
            // lambda, so it comes back in the tuple.
            bool ok = XisoExtractor.ExtractImage(
                step.IsoPath,
                destination,
                out string savedExtractError,
                (XisoExtractor.ExtractProgress progress) =>
            {
                // A zero total would divide by zero, so the fraction is only updated once a size
                // is known; 50 of 200 bytes gives 0.25.
                if (progress.TotalBytes > 0L)
                {
                    Volatile.Write(ref _fraction, Math.Clamp((float)progress.CopiedBytes / progress.TotalBytes, 0f, 1f));
                }

                // With 3 of 120 files done and a current file, the status reads "Extracting ISO...
                // 3/120 (name)".
                string counts = progress.TotalFiles <= 0
                    ? "Extracting ISO..."
                    : $"Extracting ISO... {progress.CompletedFiles}/{progress.TotalFiles}";
                string file = progress.CurrentFile.Length == 0
                    ? counts
                    : $"{counts} ({progress.CurrentFile})";
                _status = file;
            });
            return (ok, savedExtractError);
        });

        if (!extracted)
        {
            // The failed marker is rewritten with the actual error text.
            try { File.WriteAllText(failedMarker, extractError); } catch { }
            Installer.InvalidateReinstallStepStatus();
            // The stage passed is the last progress line, so the status keeps showing where
            // extraction stopped.
            return Fail(StepKind.GameData, _status, extractError, log);
        }

        _status = step.TitleUpdatePath.Length == 0 ? "Finishing the game install..." : "Installing title update...";
        // The title update reports no progress, so the bar returns to indeterminate.
        Volatile.Write(ref _fraction, -1f);
        if (!Installer.InstallTitleUpdate(step.TitleUpdatePath, Installer.GetGameMarkerPath(), out string titleUpdateError))
        {
            try { File.WriteAllText(failedMarker, titleUpdateError); } catch { }
            Installer.InvalidateReinstallStepStatus();
            return Fail(StepKind.GameData, _status, titleUpdateError, log);
        }

        try
        {
            // Success swaps the markers: the failed one is deleted and the ok one holds a UTC
            // timestamp in round-trip format.
            if (File.Exists(failedMarker)) { File.Delete(failedMarker); }
            File.WriteAllText(okMarker, $"Installed: {DateTime.UtcNow:O}");
        }
        catch { }
        Installer.InvalidateReinstallStepStatus();
        // The check result only changes how the message is logged; the step succeeds either way.
        log(Installer.CheckInstalledTitleUpdate(out string message) ? message : $"Title update check: {message}");
        return new Outcome(true, false, null, string.Empty);
    }

    /// <summary>
    /// Builds the recompiled game module from the title's executable under a build
    /// control that can pause or stop it.
    /// </summary>
    private async Task<Outcome> BuildGameCodeAsync(Engine_Title title, Action<string> log)
    {
        _label = string.Concat(title.Name, ": Building game code");
        _status = "Preparing game code...";
        // Starting at 0 rather than -1 shows a determinate bar from the first moment of the build.
        Volatile.Write(ref _fraction, 0f);
        log($"Building the recompiled game module from {title.Name}'s installed executable.");

        GameCodeBuild.Result result;
        using (var control = new BuildControl())
        {
            // `_control` is cleared in the finally block before the using block disposes the
            // control, so Pause and Stop never see a disposed one.
            _control = control;
            try
            {
                result = await GameCodeBuild.RunAsync((GameCodeBuild.Progress progress) =>
                {
                    _status = progress.Status;
                    Volatile.Write(ref _fraction, progress.Fraction);
                }, control);
            }
            finally { _control = null; }
        }

        // Runs whether the build was stopped, failed or succeeded.
        GameCodeBuild.InvalidateStatus();
        // A stop is checked before Ok, so a stopped build is logged as stopped rather than failed.
        if (result.Stopped)
        {
            return Stopped("Game code build", log);
        }

        if (!result.Ok)
        {
            return Fail(StepKind.GameCode, "Building game code failed.", result.Error, log);
        }

        log($"Game code built: {GameCodeBuild.GetModulePath(title)}");
        return new Outcome(true, false, null, string.Empty);
    }

    /// <summary>
    /// Compiles the title's shader banks from its installed game data under a build
    /// control that can pause or stop it.
    /// </summary>
    private async Task<Outcome> BuildShadersAsync(Engine_Title title, Action<string> log)
    {
        _label = string.Concat(title.Name, ": Compiling shaders");
        _status = "Preparing shader compile...";
        Volatile.Write(ref _fraction, 0f);
        log($"Compiling the shader banks from {title.Name}'s installed game data.");

        GameCodeBuild.Result result;
        using (var control = new BuildControl())
        {
            _control = control;
            try
            {
                // The shader build reuses GameCodeBuild's Progress and Result types and also
                // receives the log.
                result = await ShaderBuild.RunAsync((GameCodeBuild.Progress progress) =>
                {
                    _status = progress.Status;
                    Volatile.Write(ref _fraction, progress.Fraction);
                }, control, log);
            }
            finally { _control = null; }
        }

        if (result.Stopped)
        {
            return Stopped("Shader compile", log);
        }

        if (!result.Ok)
        {
            return Fail(StepKind.ClassicShaders, "Compiling shaders failed.", result.Error, log);
        }

        log($"Shaders compiled: {ShaderBuild.ReportPath}");
        return new Outcome(true, false, null, string.Empty);
    }

    /// <summary>
    /// Builds the modernized assets from the title's installed game data on a dedicated
    /// background thread, reporting built and failed counts as it goes.
    /// </summary>
    private async Task<Outcome> BuildModernizedAssetsAsync(Engine_Title title, Action<string> log)
    {
        string directory = Installer.ResolveGameDataDirectory(title);
        // An empty path means no game data was found; this fails before the label is set.
        if (directory.Length == 0)
        {
            return Fail(StepKind.ModernizedAssets, "Building modernized assets", "No game data found to build modernized assets from.", log);
        }

        Engine_TexEnhance.RegisterDefault();
        _label = string.Concat(title.Name, ": Building modernized assets");
        _status = "Finding what to build...";
        log($"Building modernized assets from {directory}");

        // RunContinuationsAsynchronously keeps the awaiting continuation off the worker thread
        // that completes the source.
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The work runs on a dedicated background thread.
        new Thread(() =>
        {
            try
            {
                // This thread adopts the title this run builds for and restores the
                // previous one on exit.
                Engine_Title previousTitle = Engine_Title.Active;
                Engine_Title.Active = title;
                try
                {
                    // No BuildControl is published and the token is None, so Pause and Stop have
                    // no effect on this step.
                    Engine_TexPrebuild.Progress result = Engine_TexPrebuild.Run(directory,
                        (Engine_TexPrebuild.Progress progress) =>
                        {
                            // A zero total means discovery is still running, so the fraction stays
                            // at the -1 set by RunAsync.
                            if (progress.Total > 0)
                            {
                                Volatile.Write(ref _fraction, (float)progress.Done / progress.Total);
                            }

                            // Done 250 of 1000 with 240 built and 10 failed reads "250 of 1,000
                            // (25%) — built 240, failed 10" under an English culture.
                            _status = progress.Total == 0
                                ? "Finding what to build..."
                                : $"{progress.Done:N0} of {progress.Total:N0} " +
                                  $"({100d * progress.Done / progress.Total:F0}%) — " +
                                  $"built {progress.Built:N0}, failed {progress.Failed:N0}";
                        }, CancellationToken.None);
                    // A run with 1000 total and 3 failed reports "Built 997 of 1,000, 3 could not
                    // be read." if Built is 997.
                    done.SetResult(result.Total == 0
                        ? "Nothing to build — no material records were found."
                        : $"Built {result.Built:N0} of {result.Total:N0}" +
                          (result.Failed > 0 ? $", {result.Failed:N0} could not be read." : "."));
                }
                finally
                {
                    // Restored even when Run throws, before the exception reaches the catch block
                    // below.
                    Engine_Title.Active = previousTitle;
                }
            }
            catch (Exception ex)
            {
                // The exception resurfaces at the await of `done.Task` and becomes a failed
                // outcome carrying its message.
                done.SetException(ex);
            }
        })
        {
            // As a background thread it does not keep the process alive on exit, and BelowNormal
            // priority yields the CPU to the UI.
            IsBackground = true,
            Name = "peldelix-prebuild",
            Priority = ThreadPriority.BelowNormal,
        }.Start();

        try
        {
            string report = await done.Task;
            log($"Modernized assets: {report}");
            return new Outcome(true, false, null, string.Empty);
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; its stack trace is not logged.
            return Fail(StepKind.ModernizedAssets, "Building modernized assets failed.", ex.Message, log);
        }
    }
}
