using Godot;
using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Titles.Fable2;
using static Peldelix.Ui.Engine_UiModel;
using static Peldelix.Titles.Fable2.Engine_UiLiveAttributes;
using Environment = System.Environment;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Verification: with the host bridge built against the runtime split, does
/// the guest run under Godot's own loop?
///
/// Each Godot process may have exactly ONE bridge lifetime — re-initialising
/// deliberately crashes the process, because the runtime's per-thread cache
/// cannot be safely invalidated. So this tool is a single short run: boot,
/// drive the guest for a few seconds, report, shut down.
///
/// Set PELDELIX_HOST_BOOT=1 to actually initialise and drive the guest;
/// PELDELIX_HOST_BOOT_NEWGAME=1 requests a new game, and PELDELIX_HOST_BOOT_SECONDS
/// overrides the watch time.
/// </summary>
public partial class HostDrivenCheck : Node
{
    [Export] public double WatchSeconds { get; set; } = 30;

    bool _startRequested;
    bool _startPosted;
    double _elapsed;
    bool _driving;
    long _steps;

    public override void _Ready()
    {
        // The bridge must report exactly this ABI. A null result fails the same check and prints
        // "unavailable".
        int? abi = HostBridge.TryGetRawAbiVersion();
        if (abi != 248)
        {
            GD.Print($"host bridge ABI {abi?.ToString() ?? "unavailable"}, " +
                     $"expected {248} — rebuild peldelix_hostbridge.");
            GetTree().Quit(1);
            return;
        }

        // An empty path means no game data was located, so the run exits 1 before the bridge is
        // initialised.
        string gameDir = Engine_GameData.Resolve();
        if (gameDir.Length == 0)
        {
            GD.Print("no game data found; set PELDELIX_GAME_DATA or stage assets/Fable2/game.");
            GetTree().Quit(1);
            return;
        }

        GD.Print($"host bridge ABI {abi}");
        GD.Print("game directory: " + gameDir);

        // Only the exact value "1" counts. Unset or any other value leaves the request off.
        _startRequested = Environment.GetEnvironmentVariable("PELDELIX_HOST_BOOT_NEWGAME") == "1";
        // An unset, unparsable or non-positive value keeps the exported default of 30 seconds.
        if (double.TryParse(Environment.GetEnvironmentVariable("PELDELIX_HOST_BOOT_SECONDS"), out double seconds) &&
            seconds > 0)
            WatchSeconds = seconds;

        // The dry run still prints the ABI and game directory, then exits 0 without initialising.
        if (Environment.GetEnvironmentVariable("PELDELIX_HOST_BOOT") != "1")
        {
            GD.Print("DRY RUN — set PELDELIX_HOST_BOOT=1 to initialise and drive the guest.");
            GetTree().Quit(0);
            return;
        }

        GD.Print("initialising (this blocks for a few seconds)...");
        // Runs at most once per process, because the bridge cannot be re-initialised.
        var result = HostBridge.Initialize(gameDir, Array.Empty<string>());
        GD.Print("initialize: " + result.Message);
        if (!result.Success)
        {
            GetTree().Quit(1);
            return;
        }

        // Godot renders the guest's UI: wire the ScaleForm backend before Step
        // so the guest's first frame already routes presentation commands.
        HostUiSource.Install();
        // Until this is set _Process returns at once, so Step never runs before a successful
        // Initialize.
        _driving = true;
    }

    public override void _Process(double delta)
    {
        if (!_driving)
            return;

        _elapsed += delta;

        if (!HostBridge.Step())
        {
            GD.Print($"guest stopped after {_elapsed:F1}s and {_steps:N0} steps: {HostBridge.HostedStatus}");
            GD.Print("HOST DRIVEN FAILED — guest stopped on its own");
            _driving = false;
            GetTree().Quit(1);
            return;
        }

        _steps++;

        // Exercise the front-end action end to end: ask the real presentation pump to move
        // from the boot UI into the New Game UI. The nonblocking dispatcher is
        // clocked by the guest game thread, so this must not block this process.
        if (_startRequested && !_startPosted && _elapsed >= WatchSeconds / 3.0)
        {
            _startPosted = true;
            uint queued = HostBridge.PostFrontEndAction("New Game");
            GD.Print($"[host-driven] posted 'New Game' to the guest tick pump (queue {queued})");
        }

        // The presentation sample is meaningful only once the game has had time to
        // bring a presentation level up (EngineUtilLoad → StartReqPresentation).
        // Continuously: the first sample for a given presentation lands within
        // ~50 steps whether or not New Game was requested, and the thing to watch is
        // whether its interface attributes move once the guest thread is running —
        // which is exactly what they do not do under a render-only scaleform.
        if (_startRequested && _startPosted && _elapsed >= WatchSeconds / 2.0 && _elapsed - _lastPresentationReport >= 5)
        {
            _lastPresentationReport = _elapsed;
            ReportPresentations($"t={_elapsed:F0}s");
        }

        if (_elapsed >= WatchSeconds)
        {
            GD.Print($"drove the guest for {_elapsed:F1}s across {_steps:N0} steps " +
                     $"({_steps / _elapsed:F0} steps/s): {HostBridge.HostedStatus}");
            GD.Print("HOST DRIVEN OK — Godot owns the loop and the guest is alive");
            ReportPresentations("final");
            _driving = false;
            GetTree().Quit(0);
        }
    }

    /// <summary>
    /// Starts at zero, so the first report also needs at least 5 s elapsed.
    /// </summary>
    double _lastPresentationReport;

    static void ReportPresentations(string when)
    {
        List<Presentation> live = HostBridge.GetPresentations();
        GD.Print($"[presentation] {when}: {live.Count} live " +
                 $"(inGame={HostBridge.IsInGame})");

        foreach (Presentation presentation in live)
        {
            // Two live decorations won't decode through the UiModel primitives
            // (a 32-byte vec4 attribute, and bool120): the two-element uint opacity
            // is the one reported here, because alpha is what SHOWS one of these.
            string detail = string.Empty;
            if (presentation.IsShowing)
            {
                LiveAttribute[,] opacity = HostBridge.GetUiAttributes(OpacityIds, presentation.Address);
                // Null means no opacity could be read for this presentation.
                if (opacity is null)
                {
                    detail = " opacity=NONE";
                }
                else
                {
                    int reported = 0, zero = 0;
                    for (int i = 0; i < opacity.GetLength(0); i++)
                    {
                        // Only column 0 is inspected. Absent entries count neither as reported nor
                        // as zero.
                        if (!opacity[i, 0].Present)
                            continue;
                        reported++;
                        // Anything at or below 0.001 counts as zero, absorbing float noise near
                        // fully transparent.
                        if (opacity[i, 0].AsFloat <= 0.001f)
                            zero++;
                    }
                    detail = $" opacity={reported} reported/{zero} at zero";
                }
            }

            // 'ACTIVE' must not be read as 'visible': an element can be alive
            // while its presentation is not showing.
            GD.Print($"[presentation]   {presentation.Address:X8} root={presentation.Root:X8} " +
                     $"{(presentation.IsShowing ? "SHOWING" : "hidden ")} active={presentation.ActiveElements,-5} " +
                     $"{(presentation.IsFrozen ? "FROZEN " : string.Empty)}{(presentation.IsSuppressed ? "PARKED " : string.Empty)}" +
                     $"'{presentation.Name}'{detail}");
        }
    }

    public override void _ExitTree()
    {
        // Shutdown is skipped when the bridge reports no ABI version.
        if (HostBridge.TryGetAbiVersion() != null)
            GD.Print("shutdown: " + HostBridge.Shutdown().Message);
    }
}
