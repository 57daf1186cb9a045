using Godot;
using System;
using System.Threading;
using Peldelix.Host;
using Peldelix.Core;
using Peldelix.Assets;
using Peldelix.Level;
using Peldelix.Bnk;
using Peldelix.Textures;
using Peldelix.Models;
using Peldelix.Fx;
using Peldelix.Lighting;
using Peldelix.AndroidRuntime;

namespace Peldelix.Game;

/// <summary>
/// Launches the guest against a real game data directory and keeps it
/// pumping.
/// </summary>
public partial class GameSession : Node
{
    /// <summary>Directory holding the game's bnk archives (Data).</summary>
    [Export(PropertyHint.Dir)]
    public string GameDirectory { get; set; } = string.Empty;
    [Export]
    public bool StartGuest { get; set; } = true;

    public const double StepsPerSecond = 30.0;

    const double PaceWindowSeconds = 5.0;

    const double RefreshRateSeconds = 1.0;

    const double StallSeconds = 0.5;

    private bool _driving;
    private long _steps;
    private long _granted;
    private bool _booted;

    private double _paceSeconds;
    private int _paceSteps;
    private int _paceFrames;
    private Engine_GuestPacer _guestPacer;

    private bool _ormStarted;
    private volatile bool _ormDone;
    private volatile string _ormStatus = "Preparing materials...";
    private double _classicStatusTimer;

    private uint _stallTick;
    private double _stallSeconds;

    public bool IsDriving => _driving;
    /// <summary>The live session, so other Godot nodes can reach it.</summary>
    public static GameSession? Current { get; private set; }

    public override void _Ready()
    {
        Current = this;
        AddChild(new Engine_FrameStartNode { Name = "FrameStart" });
        AddChild(new Engine_FrameEndNode   { Name = "FrameEnd"   });
        GameHangWatchdog.Install();

        // Godot runs lower priorities first, so this session processes after nearly every other
        // node each frame; only a node at int.MaxValue can come later.
        ProcessPriority = int.MaxValue - 1;

        Engine_ClassicPath.Ensure(this);

        GameTracy.Start(Engine_PeldelixConfig.Read(out _));
        if (GameTracy.Enabled)
        {
            GD.Print("[game] Tracy is up — capture from the dev menu"
                + (GameTracy.Advanced ? " (advanced data on)" : ""));
            Engine_FramePhases.ZoneBegin = HostBridge.TraceZoneBegin;
            Engine_FramePhases.ZoneEnd   = HostBridge.TraceZoneEnd;
            Engine_FramePhases.Plot      = HostBridge.TracePlot;
            Engine_GpuPasses.Sink        = HostBridge.TraceGpuPasses;
            AddChild(new GameTracyFeed { Name = "GameTracyFeed" });
        }

        if (Engine_RenderDoc.Install(ProjectSettings.GlobalizePath("user://captures"), out string rdocStatus))
            GD.Print($"[renderdoc] {rdocStatus}");
        else if (rdocStatus.Length > 0)
            GD.Print($"[renderdoc] {rdocStatus}");

        if (GameDebugServer.Wanted)
            AddChild(new GameDebugServer { Name = "GameDebugServer" });

        var directory = Directory(GameDirectory);
        if (directory.Length == 0)
        {
            Fail("no game data found; install the game or set PELDELIX_GAME_DATA.");
            return;
        }

        GD.Print($"[game] assets: {directory}");

        // Register the default enhancement set before the mount so its first
        // mount pass sees it.
        Engine_TexEnhance.RegisterDefault();

        // Evict what the last session left over quota before this one fills
        // the disk again.
        Engine_TexCache.Maintain();

        var assets = Engine_GameAssets.Instance;

        if (assets == null)
        {
            Fail("Engine_GameAssets autoload is not present.");
            return;
        }

        // Mounts only when no mount is done or in flight, so a second session does not mount
        // twice.
        if (!assets.IsMounted && !assets.IsMounting)
            assets.Mount(directory);

        if (!StartGuest)
        {
            GD.Print("[game] StartGuest is off — assets only, no guest.");
            return;
        }

        // The guest boots from _Process once the shader warmup is done.
        _bootDirectory = directory;
        Engine_ShaderWarmup.Begin(this, directory);
    }

    private string _bootDirectory = string.Empty;

    private void Boot()
    {
        var directory = _bootDirectory;
        var assets = Engine_GameAssets.Instance;

        if (assets == null)
            return;

        // The mount is still reading the archives' indices from a background
        // thread; the guest mounts against the same bnk archives, so wait
        // rather than start early.
        if (assets.IsMounting)
        {
            GD.Print("[game] waiting for the asset mount before starting the guest...");
            var waited = System.Diagnostics.Stopwatch.StartNew();

            // This blocks the calling frame for up to 120 s, polling every 10 ms. On timeout the
            // boot goes on anyway rather than failing.
            while (assets.IsMounting && waited.Elapsed < TimeSpan.FromSeconds(120))
                Thread.Sleep(10);

            GD.Print(assets.IsMounted
                ? $"[game] assets mounted in {waited.ElapsedMilliseconds} ms — starting the guest"
                : $"[game] the mount did not finish in {waited.ElapsedMilliseconds} ms; " +
                  "starting the guest anyway, and its early asset lookups will miss");
        }

        // Refuse the wrong bridge before it can do any damage, and name the cause.
        var abiVersion = HostBridge.TryGetRawAbiVersion();
        // The expected version must stay equal to the one checked in _ExitTree. A null result
        // (bridge unavailable) also fails here.
        if (abiVersion != 248)
        {
            Fail($"host bridge ABI {abiVersion?.ToString() ?? "unavailable"}, " +
                 $"expected {248} — rebuild peldelix_hostbridge.");
            return;
        }

        GD.Print("[game] initialising guest...");
        // No extra command-line arguments.
        var probe = HostBridge.Initialize(directory);
        GD.Print($"[game] {probe.Message}");

        if (!probe.Success)
        {
            Fail(probe.Message);
            return;
        }

        AddChild(new GameInput { Name = "GameInput" });
        AddChild(new GamePhotoMode { Name = "PhotoMode" });
        Engine_TitleGame.Active.AddSessionNodes(this);

        _driving = true;
        EmitSignal(SignalName.Started);
    }

    /// <summary>
    /// Starts at double.MaxValue so the first frame with a readable guest tick queries the screen
    /// refresh rate at once instead of waiting a full second.
    /// </summary>
    private double _refreshRateAge = 1.7976931348623157E+308;
    public bool Paused { get; set; }

    /// <summary>
    /// Runs the session on Godot's process frame.
    /// </summary>
    public override void _Process(double delta)
    {
        using var phase = Engine_FramePhases.Measure("session_process");
        ProcessBody(delta);
    }

    private void ProcessBody(double delta)
    {
        GameCrashContext.Tick(this, delta);
        Mods.ModFrame.Pump(this, HostBridge.IsGuestUp, _driving);
        Engine_ClassicViews.Begin(GetViewport()?.GetCamera3D());

        if (!Engine_ClassicMaterial.Active && HostBridge.IsGuestUp)
        {
            using var phase = Engine_FramePhases.Measure("session.modern");

            // Read once so that every pump in this frame agrees on whether the level changed.
            bool levelChanged = Engine_GuestFrame.Changed;
            Engine_ModernDecals.Ensure(this).Pump();
            Engine_ModernMist.Ensure(this).Pump();
            Engine_LightZones.Pump();
            if (levelChanged)
            {
                Engine_ClassicTheme.Pump();
                Engine_SkyOverlay.Pump();
            }

            var camera = GetViewport()?.GetCamera3D();
            if (camera != null)
            {
                var eye = camera.GlobalPosition;
                Vector3? splitEye = Engine_ClassicViews.Count > 1 ? Engine_ClassicViews.Eye(1) : null;
                Engine_RoofCut.Pump(eye, splitEye);
                if (levelChanged)
                    Engine_SnowPushes.Pump();
                // A component owns no Godot node, so the session adds it.
                if (Engine_FxMeshTwins.Instance == null)
                    AddChild(new Peldelix.Fx.Engine_FxMeshTwins());
                Engine_FxMeshTwins.Instance?.Pump(camera);
                FableFx.GuestMeshTwins = Engine_FxMeshTwins.FeedLive;
                Peldelix.Models.Engine_ModernFur.Pump(camera);
                if (levelChanged)
                    Engine_ModernDrunk.Pump(this);
                else if (Engine_ModernDrunk.Drawn > 0)
                    AndroidDisplacementGate.WakeDrunk();
                Engine_DisplacementMeshes.Pump();
                AndroidDisplacementGate.AfterPump();
            }
        }

        if (Engine_ClassicMaterial.Active)
        {
            var viewport = GetViewport()?.GetCamera3D();
            // Falls back to 1920x1080 when there is no viewport.
            Engine_ClassicPath.Pump(this, viewport, GetViewport()?.GetVisibleRect().Size ?? new Vector2(1920, 1080));
            _classicStatusTimer += delta;
            if (_classicStatusTimer >= 10.0)
            {
                _classicStatusTimer = 0.0;
                GD.Print(Engine_ClassicPath.Status());
            }
        }

        if (!_booted)
        {
            // Stays empty when no data was found or StartGuest is off, so the guest never boots in
            // those cases.
            if (_bootDirectory.Length == 0 || !Engine_ShaderWarmup.Done)
                return;

            if (!_ormStarted)
            {
                _ormStarted = true;
                var ormDirectory = _bootDirectory;
                // Runs at most once because _ormStarted is set first. The sweeps run off the main
                // thread while _Process keeps showing _ormStatus on the warmup screen.
                new Thread(() =>
                {
                    BnkFileSystem? sharedBanks = null;
                    // The archives are mounted only when a sweep first asks for them. The shared
                    // mount from Engine_GameAssets is preferred, and a private mount of the same
                    // directory is the fallback.
                    var banks = new Lazy<BnkFileSystem>(() =>
                    {
                        sharedBanks = Engine_GameAssets.Instance?.WaitForArchives();
                        return sharedBanks ?? BnkFileSystem.Mount(ormDirectory);
                    });
                    try
                    {
                        var result = Engine_TexPrebuild.RunOrm(ormDirectory,
                            progress => _ormStatus = progress.Total == 0 ? "Preparing materials..."
                                : $"Preparing materials... {progress.Done:N0} of {progress.Total:N0}",
                            mount: banks);
                        GD.Print($"[game] orm sweep: {result.Built} built, "
                            + $"{result.Failed} failed of {result.Total}");

                        // Texture and terrain sweeps run only when upscaling is set to happen at
                        // boot. Otherwise only the material sweep runs.
                        if (Engine_TexSettings.UpscaleWhen == "boot")
                        {
                            var sweep = Engine_TexPrebuild.RunTextures(ormDirectory,
                                progress => _ormStatus = progress.Total == 0
                                    ? "Enhancing textures..."
                                    : $"Enhancing textures... {progress.Done:N0} of {progress.Total:N0}",
                                mount: banks);
                            GD.Print($"[game] texture sweep: {sweep.Built} prepared, "
                                + $"{sweep.Failed} failed of {sweep.Total}");

                            var terrain = Engine_TerrainPrebuild.Run(ormDirectory,
                                progress => _ormStatus = progress.Total == 0
                                    ? "Preparing terrain..."
                                    : $"Preparing terrain... {progress.Done:N0} of {progress.Total:N0}",
                                mount: banks);
                            GD.Print(
                                $"[game] terrain sweep: {terrain.Built} enhanced, " +
                                $"{terrain.Failed} unreadable of {terrain.Total}");
                        }
                    }
                    catch (Exception ormError)
                    {
                        GD.Print($"[game] orm sweep failed: {ormError.Message}");
                    }
                    finally
                    {
                        // Only archives this thread mounted itself are disposed;
                        // the shared mount stays with its owner.
                        if (banks.IsValueCreated && !ReferenceEquals(banks.Value, sharedBanks))
                            banks.Value.Dispose();

                        // The prebuild churned a large heap; let the collector give
                        // it back before the player arrives instead of paying for it
                        // as hitches.
                        System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                        GC.Collect(2,
                            GCCollectionMode.Aggressive, blocking: true, compacting: true);
                        // This is set last, after disposal and collection, so the main thread
                        // never boots while this thread still holds archives or is compacting.
                        _ormDone = true;
                    }
                }) { IsBackground = true, Name = "orm-prebuild" }.Start();
                // The frame that starts the thread goes no further. Later frames poll _ormDone.
                return;
            }
            if (!_ormDone)
            {
                Engine_ShaderWarmup.SetStatus(_ormStatus);
                return;
            }

            // This is set before Boot so that a Boot that fails is not retried every frame.
            // Afterwards _driving stays false and each frame stops at the next check.
            _booted = true;
            Engine_ShaderWarmup.SetStatus("Preparing Albion...");
            Boot();
            Engine_ShaderWarmup.ReleaseScreen();

            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            return;
        }
        if (!_driving)
            return;

        // Paused, or the world is loading: hold the guest at the tick it has now.
        long activationStart = System.Diagnostics.Stopwatch.GetTimestamp();
        bool gameplayFrozen = Paused || GameWorld.FreezeGuestForLoad
            || Engine_ClassicLoad.FreezeGuest;
        // Set on every frame, so the time base follows the freeze state as soon as it flips.
        HostBridge.SetTimeBaseFrozen(gameplayFrozen);
        // The game step runs synchronously on THIS thread, so a pause that still
        // accrued ticks would grant the guest a whole queue at once on resume.
        if (gameplayFrozen)
        {
            _guestPacer.ClearAccumulated();
            if (GameWorld.WorldBuildHeld)
                HostBridge.SetWorldBuildPending(true);
            // Textures keep streaming while the guest is held.
            Engine_TexLibrary.Pump(2);
            Engine_FramePhases.Lap("session.tex", ref activationStart);
            return;
        }

        // A tick of 0 means no clock reading. Observation, refresh-rate tracking and the
        // unconsumed-steps query are all skipped for it.
        uint guestTick = HostBridge.SimClock()?.Item2 ?? 0;
        if (guestTick != 0)
        {
            Engine_TickClock.ObserveCounterPair(
                HostBridge.SimTick,
                guestTick);

            // Refreshing here keeps the refresh rate fresh even when the pacer
            // below lets no frame act.
            _refreshRateAge += delta;
            if (_refreshRateAge >= RefreshRateSeconds)
            {
                _refreshRateAge = 0;
                var screen = DisplayServer.WindowGetCurrentScreen();
                var rate = DisplayServer.ScreenGetRefreshRate(screen);
                if (rate > 1.0f)
                    Engine_TickClock.RefreshHz = rate;
            }
        }

        var ticksSinceNotification = guestTick != 0 && HostBridge.TryGetUnconsumedTimeBaseSteps(out var unapplied) ? unapplied : 0UL;
        var steps = _guestPacer.Advance(delta, ticksSinceNotification, out double grantLead, out bool withheld);

        if (guestTick != 0)
        {
            Engine_TickClock.HostGrantLead     = grantLead;
            Engine_TickClock.HostGrantWithheld = withheld;
        }

        Engine_FramePhases.Lap("session.clock", ref activationStart);

        // Each frame either grants steps or closes the read window, never both.
        if (steps > 0)
        {
            HostBridge.AdvanceTimeBase((uint)steps);
            _granted += steps;
        }
        else
        {
            HostBridge.EndTimeBaseReadWindow();
        }

        Engine_TickClock.PublishHostTicks(_granted, _guestPacer.Phase);

        HostBridge.FrameMark();
        using (Engine_FramePhases.Measure("guest-step"))
        using (var zone = new HostBridge.TraceZone("guest-steps"))
        {
            // Stops at the first failed step. StepGuest has already stopped driving and emitted
            // Stopped, so the rest of this frame is skipped.
            for (int i = 0; i < steps; i++)
            {
                if (!StepGuest())
                    return;
            }

            if (steps == 0)
            {
                // No ticks were due this frame, which is normal. Only a guest whose
                // tick has stopped moving for real is loading, and stepping is how
                // a load finishes.
                bool stalled = GuestStalled(guestTick, delta);
                // Steps at most once per frame, and only after the tick has held for StallSeconds.
                // A tick stuck at 0 also counts as unchanged.
                if (stalled && !StepGuest())
                    return;
            }
        }
        Engine_FramePhases.Lap("session.steps", ref activationStart);

        Engine_TexLibrary.Pump(2);
        Engine_FramePhases.Lap("session.tex", ref activationStart);

        // Judged over the whole window rather than per frame: a frame that granted
        // nothing is normal pacing, not a deficit.
        _paceSeconds += delta;
        _paceSteps += steps;
        _paceFrames++;
        // Uses the same 5 s as PaceWindowSeconds. For example, 130 steps in 5.0 s give 26.0
        // steps/s, which is below the 27 threshold, so the log reports 87% of real time. 135 steps
        // give exactly 27 and are not logged.
        if (_paceSeconds >= PaceWindowSeconds)
        {
            double grantRate = _paceSteps / _paceSeconds;
            if (grantRate < StepsPerSecond - 3)
            {
                GD.Print($"[game-pace] the guest advanced {grantRate:0.0} step(s)/s " +
                    $"against a {StepsPerSecond:0} Hz target while Godot drew " +
                    $"{_paceFrames / _paceSeconds:0.0} frame(s)/s — the world is running at " +
                    $"{grantRate / StepsPerSecond:P0} of real time");
            }
            _paceSeconds = 0;
            _paceSteps = 0;
            _paceFrames = 0;
        }

        if (steps == 0)
            return;
        // _steps counts only successful steps, so 600 is 20 s at 30 Hz. It is checked only on
        // frames that granted steps, and a frame granting several steps can jump past a multiple
        // of 600 and skip that report.
        if (_steps % 600 == 0)
        {
            Engine_TexLibrary.ReportIfChanged();
            Engine_MdlMaterial.ReportIfChanged();
        }

        Engine_TitleGame.Active.Step();

        TraceCamera();
    }

    /// <summary>
    /// True when the guest's own tick has not advanced for long enough to count
    /// as a real stall.
    /// </summary>
    /// <param name="guestTick">The guest's current tick, read this frame.</param>
    bool GuestStalled(uint guestTick, double delta)
    {
        // Any change of tick restarts the stall timer. For example, with a 60 Hz frame time, 30
        // frames on the same tick reach 0.5 s.
        if (guestTick != _stallTick)
        {
            _stallTick = guestTick;
            _stallSeconds = 0;
            return false;
        }

        _stallSeconds += delta;
        return _stallSeconds >= StallSeconds;
    }

    /// <summary>Advances the guest one step, marking it unusable if it stops.</summary>
    bool StepGuest()
    {
        // Once this fails, _driving stays false and no later frame steps the guest.
        if (!HostBridge.Step())
        {
                _driving = false;
                var reason = HostBridge.HostedStatus;
                GD.Print($"[game] guest stopped after {_steps:N0} steps: {reason}");
                HostBridge.MarkUnusable("the guest stopped: " + reason);
                EmitSignal(SignalName.Stopped, reason);
                return false;
            }

            _steps++;
        return true;
    }

    // Where the guest thinks its camera is — useful when a scene renders but
    // sits in the wrong place.
    private HostBridge.GuestCamera? _lastCamera;
    private int _cameraReports;

    private void TraceCamera()
    {
        if (HostBridge.GetCamera() is not { } camera)
            return;

        // A camera that moved by no more than these small thresholds counts as unchanged and is
        // not reported.
        if (_lastCamera is { } previous &&
            previous.Position.DistanceTo(camera.Position) <= 0.01f &&
            previous.Forward.DistanceTo(camera.Forward) <= 0.001f)
            return;

        _lastCamera = camera;

        // Only the first 20 changes are printed, but _lastCamera keeps tracking every change.
        if (++_cameraReports <= 20)
        {
            GD.Print($"[guest-camera] pos={camera.Position} fwd={camera.Forward} " +
                $"up={camera.Up} vfov={camera.VerticalFovDegrees:F1}deg " +
                $"{(camera.IsDefault ? "DEFAULT (no live camera)" : "live")}");
        }
    }

    /// <summary>
    /// Reports and shuts the host down when the session leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        // Cleared only if no newer session has taken the slot.
        if (Current == this)
            Current = null;

        Engine_TexLibrary.Report();
        Engine_MdlMaterial.ReportIfChanged();
        Mods.ModFrame.Stop();

        // Shutdown is called only when the bridge reports the expected version, so a mismatched
        // bridge is never called into.
        if (HostBridge.TryGetRawAbiVersion() == 248)
            GD.Print($"[game] shutdown: {HostBridge.Shutdown().Message}");
    }

    static string Directory(string configured)
        => System.IO.Directory.Exists(configured) ? configured : Engine_GameData.Resolve();

    /// <summary>
    /// Does not touch _driving, so each caller returns right after calling this.
    /// </summary>
    void Fail(string reason)
    {
        GD.PrintErr($"[game] {reason}");

        // Launch refuses until the host is rebuilt, instead of discovering the
        // mismatch through a missing symbol.
        HostBridge.MarkUnusable(reason);
        EmitSignal(SignalName.Stopped, reason);
    }

    [Signal]
    public delegate void StartedEventHandler();

    [Signal]
    public delegate void StoppedEventHandler(string reason);
}
