using System;
using System.IO;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Peldelix.Models;
using Peldelix.Textures;
using Peldelix.Host;
using Peldelix.Lighting;
using Godot;
using FrontEndScreen = Peldelix.Ui.Engine_UiModel.FrontEndScreen;

namespace Peldelix.Game;

/// <summary>
/// The game's client area: boots the machine, mounts the trees, instantiates
/// the guest and paints it every frame.
///
/// It lives under the ROOT window (see <see cref="GameLauncher"/>), so the
/// launcher stays a normal Godot program and is restored when the game exits.
/// </summary>
public partial class GameWindow : Node
{
    static GameWindow _current;

    /// <summary>Whether a game is on screen.</summary>
    public static bool IsOpen => _current != null && GodotObject.IsInstanceValid(_current);

    GameSession _session;

    /// <summary>The running entry — the launcher registers and closes it on RunningGames.</summary>
    public GameSession Session => _session;

    /// <summary>
    /// Boot the game INTO the front end (the notice, the title, then the
    /// menu) — which is what a player launching the game sees — or without
    /// a guest at all, for machine-level diagnostics.
    /// </summary>
    public bool StartGuest { get; set; } = true;

    IGameTitleUi _ui;
    GameVideo _video;

    DisplayServer.WindowMode _launcherMode = DisplayServer.WindowMode.Windowed;
    bool _launcherRestored;
    bool _movieConcealPending;
    int _movieConcealWaited;
    private const int MovieRectWaitFrames = 30;
    bool _triedAdaptive;

    string _shotDirectory;
    int _shotEvery = 600;
    int _shotFrames;

    bool _wasInGame;
    int _fenceTicks;
    string _lastLoadTrace = "";
    (FrontEndScreen Screen, uint State, bool CanPressA, uint Cursor) _lastFrontEnd;
    (bool InitRan, bool TickGatePasses, bool Graphics, bool Stamped) _lastFrontEndInit
        = (true, true, true, true);
    GameWindowSettings _windowSettings;
    private Action _onRootSizeChanged;
    private Action<string, string> _onConfigChanged;

    /// <summary>
    /// Whether the root viewport's 3D quality was last applied for an
    /// active world; the root viewport is re-applied only when this changes.
    /// </summary>
    private bool _appliedActiveWorld;

    /// <summary>
    /// The frame cap while the window has no focus and nothing needs full-rate
    /// frames (no load cover held, no shader warmup pending).
    /// </summary>
    internal const int UnfocusedMaxFps = 30;

    bool _stoppedShown;

    public override void _Ready()
    {
        // The game window is where decoder SEGVs and unhandled exceptions land;
        // be the first to say so.
        CrashReporting.Install();
        DisplayServer.WindowSetTitle(Engine_Title.Active.RemakeName);
        Engine_TitleIcon.Apply();

        GameWindowSettings settings = GameWindowSettings.Load();
        GD.Print("[game] window: " + settings);
        DisplayServer.WindowSetSize(settings.Size);

        // Place the game window on the monitor it was configured for.
        int monitor = settings.Monitor < DisplayServer.GetScreenCount()
            ? settings.Monitor
            : 0;
        Vector2I screenSize = DisplayServer.ScreenGetSize(monitor);
        // If the monitor reports a zero size, the configured window size stands in, so the UI edge
        // below never becomes zero.
        Vector2I fullscreenTargetSize = settings.Fullscreen
            && screenSize.X > 0
            && screenSize.Y > 0
                ? screenSize
                : settings.Size;
        // Set here from the target size before the window is resized; ApplyRoot3DQuality updates
        // it again for the real size.
        Engine_TexSemantic.UpdateUiMaxEdgeForResolution(
            fullscreenTargetSize.X,
            fullscreenTargetSize.Y);
        // Centered on the target monitor, and set BEFORE switching to
        // fullscreen so the fullscreen swapchain is created directly there
        // instead of wherever the window happened to sit.
        DisplayServer.WindowSetPosition(
            (screenSize - settings.Size) / 2 + DisplayServer.ScreenGetPosition(monitor));
        if (settings.Fullscreen)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else
        {
            // The launcher may have saved us in fullscreen last time; a game
            // that opts into a window gets its window back.
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        }
        DisplayServer.WindowMoveToForeground();

        // Draw at the window's own size, without content scaling.
        Godot.Window root = GetTree().Root;
        root.ContentScaleMode = Godot.Window.ContentScaleModeEnum.Disabled;
        root.ContentScaleAspect = Godot.Window.ContentScaleAspectEnum.Ignore;
        root.ContentScaleSize = settings.Size;
        root.Size = settings.Size;
        DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, settings.Borderless);
        Engine.MaxFps = settings.MaxFps;
        Engine_TickClock.Pin = settings.DrawLatencyTicks;
        Godot.Viewport view = GetViewport();

        _windowSettings = settings;
        // In fullscreen the drawn area is the monitor, so the screen size is used when it is
        // taller than the configured size.
        Vector2I actualWindowSize = settings.Fullscreen && screenSize.Y > settings.Size.Y
            ? screenSize
            : root.Size;
        ApplyViewportQualityAndVsync(
            root,
            view,
            settings,
            actualWindowSize,
            true);

        _onRootSizeChanged = () =>
        {
            // The size signal can fire while the tree is being torn down, so both objects are
            // checked before use.
            if (GodotObject.IsInstanceValid(root) && GodotObject.IsInstanceValid(view))
            {
                ApplyRoot3DQuality(view, _windowSettings, root.Size, GameWorld.HasActiveWorld);
            }
        };
        root.SizeChanged += _onRootSizeChanged;
        _onConfigChanged = (_, _) =>
            CallDeferred(MethodName.ReloadWindowSettingsFromConfig);
        Engine_PeldelixConfig.OnConfigChanged += _onConfigChanged;

        _session = new GameSession { Name = "GameSession", StartGuest = StartGuest };
        AddChild(_session);
        AddChild(new GameAudio { Name = "GameAudio" });
        Node ui = Engine_TitleGame.Active.CreateUi();
        if (ui != null)
        {
            AddChild(ui);
            _ui = ui as IGameTitleUi;
        }
        AddChild(new GameWorld { Name = "GameWorld" });
        _video = new GameVideo { Name = "GameVideo" };
        AddChild(_video);
        AddChild(new GamePerfOverlay { Name = "GamePerfOverlay" });
        AddChild(new GameDevMenu { Name = "GameDevMenu" });
        AddChild(new GamePresence { Name = "GamePresence" });
        // Each new movie restarts the wait, and the first check runs at once so a rect that is
        // already known conceals the UI without a frame's delay.
        _video.MovieStarted += _ =>
        {
            _movieConcealPending = true;
            _movieConcealWaited = 0;
            ResolveMovieConceal();
        };
        if (_ui != null)
        {
            _ui.Video = _video;
        }
        _session.Stopped += OnSessionStopped;

        // The window manager closing us is an exit like any other, but ONLY from
        // here — ESC inside levels belongs to the game.
        GetTree().Root.CloseRequested += () =>
        {
            GD.Print("[window] close_requested from the window manager");
            GetTree().Quit();
        };
    }

    /// <summary>
    /// A movie that belongs OVER the UI (a front-end menu video) starts
    /// behind it. <see cref="GameVideo.StatedFullscreenIfKnown"/> decides,
    /// waiting up to <see cref="MovieRectWaitFrames"/> frames for the guest
    /// to state the movie's rect, and the UI is concealed for a full-screen one.
    /// </summary>
    private void ResolveMovieConceal()
    {
        if (!_movieConcealPending || _ui == null || _video == null)
        {
            return;
        }
        // A movie that stopped, plays embedded, or sits inside the UI's own frame needs no
        // concealing, so the request is dropped.
        if (!_video.IsPlaying || _video.EmbedOrdinal >= 0 || _ui.HasEmbeddedMovie)
        {
            _movieConcealPending = false;
            return;
        }
        bool? fullscreen = _video.StatedFullscreenIfKnown();
        if (fullscreen == null)
        {
            _movieConcealWaited++;
            // The guest gets MovieRectWaitFrames frames to state the rect; this runs each frame
            // from _Process while the request is pending.
            if (_movieConcealWaited < MovieRectWaitFrames)
            {
                return;
            }
            GD.Print("[game-video] the guest has a live movie player and stated no rect for it " +
                $"in {MovieRectWaitFrames} frames — treating the movie as fullscreen");
        }
        _movieConcealPending = false;
        // A null answer after the wait also lands here, and null counts as full-screen, so the UI
        // is concealed.
        if (fullscreen != false)
        {
            _ui.Conceal("a full-screen movie started over it");
        }
    }

    /// <summary>
    /// Turn on HDR OUTPUT if the player asked for it and the display server
    /// supports it, with the configured reference and peak luminance.
    /// </summary>
    private static void ApplyHdr(Godot.Window root, GameWindowSettings settings)
    {
        // Un-primed: the first frame draws SDR. Only the headroom
        // notification raises this.
        Engine_PostFxParams.OutputHeadroom = 1f;
        if (!settings.Hdr)
        {
            return;
        }
        // HDR output is called by name: the 4.6 API has no such members, so an engine without them draws SDR.
        if (!ClassDB.ClassHasMethod("DisplayServer", "window_is_hdr_output_enabled"))
        {
            GD.Print("[game] hdr: this display server has no HDR output; drawing SDR");
            return;
        }
        // A value of 0 or less leaves the display's own luminance untouched.
        if (settings.HdrReferenceNits > 0)
        {
            DisplayServer.Singleton.Call("window_set_hdr_output_reference_luminance", settings.HdrReferenceNits);
        }
        if (settings.HdrPeakNits > 0)
        {
            DisplayServer.Singleton.Call("window_set_hdr_output_max_luminance", settings.HdrPeakNits);
        }
        root.Set("hdr_output_requested", true);
        root.Connect("output_max_linear_value_changed", Callable.From((float _) => FollowHeadroom(root, settings)));
        FollowHeadroom(root, settings);
    }

    /// <summary>The window's output headroom; 1 where the engine has no HDR output.</summary>
    private static float OutputMaxLinearValue(Godot.Window root) =>
        root.HasMethod("get_output_max_linear_value")
            ? root.Call("get_output_max_linear_value").AsSingle()
            : 1f;

    /// <summary>
    /// The headroom follows the DISPLAY: publish it to the post effects and
    /// scale the emission boost with it.
    /// </summary>
    private static void FollowHeadroom(Godot.Window root, GameWindowSettings settings)
    {
        // Clamped to 1 so an SDR or unknown display never pushes the headroom below plain white.
        float headroom = Mathf.Max(OutputMaxLinearValue(root), 1f);
        Engine_PostFxParams.OutputHeadroom = headroom;
        // The boost lifts the guest's AUTHORED emission above the clamp so
        // bloom has source light to spread instead of re-clipping at white.
        bool hdrActive = DisplayServer.Singleton.Call("window_is_hdr_output_enabled").AsBool()
            && headroom > 1.001f;
        // Worked example: a headroom of 3.0 gives a boost of 1 + 0.375 × 2 = 1.75; SDR keeps it at
        // 1.
        float boost = hdrActive
            ? 1f + 0.375f * (headroom - 1f)
            : 1f;
        Engine_PostFxParams.EmissionBoost = boost;
        try { RenderingServer.GlobalShaderParameterSet("fable_emission_boost", boost); }
        catch { }
        GD.Print(hdrActive
            ? $"[game] hdr: on, white {DisplayServer.Singleton.Call("window_get_hdr_output_current_reference_luminance").AsSingle():0} nits, " +
              $"peak {DisplayServer.Singleton.Call("window_get_hdr_output_current_max_luminance").AsSingle():0} nits, " +
              $"headroom {headroom:0.00}x, emission boost {boost:0.00}x"
            : "[game] hdr: requested, but HDR output is not active " +
              "(screen is SDR, or rendering driver does not support HDR output on this platform)");
    }

    /// <summary>
    /// Mailbox was requested. If the driver fell back to plain vsync, try
    /// adaptive once; whatever remains is logged.
    /// </summary>
    private void SettleVsync()
    {
        int win = 0;
        DisplayServer.VSyncMode mode = DisplayServer.WindowGetVsyncMode(win);
        if (mode == DisplayServer.VSyncMode.Mailbox)
        {
            return;
        }
        // Adaptive is tried only once; on the timer's second pass any mode other than mailbox is
        // logged and left as it is.
        if (mode == DisplayServer.VSyncMode.Enabled && !_triedAdaptive)
        {
            _triedAdaptive = true;
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Adaptive, win);
            // The driver's fallback may only show later, so the mode is read again after a second.
            GetTree().CreateTimer(1.0).Timeout += SettleVsync;
            return;
        }
        GD.Print("[game] vsync: mailbox is not available on this driver; using "
            + mode.ToString().ToLowerInvariant()
            + (mode == DisplayServer.VSyncMode.Enabled
                ? " (adaptive is not available either)" : ""));
    }

    public override void _Process(double delta)
    {
        using var phase = Engine_FramePhases.Measure("gamewindow");
        UpdateEffectiveMaxFps();
        SyncRoot3DQualityWithWorldState();
        if (Engine_GuestFrame.Frame == 0)
        {
            HostBridge.SampleGuestFrame();
        }
        // Live world entities (GameEntities) are fed once per rendered guest
        // frame, or every frame when they ask for it.
        if (GameEntities.Current != null && (Engine_GuestFrame.Changed || GameEntities.FeedEveryFrame))
        {
            HostEntityWalk.Kick();
        }
        else if (GameEntities.Current != null)
        {
            GameEntities.FeedFramesSkipped++;
        }
        TraceFrontEnd();
        StepShots();
        ResolveMovieConceal();
        // While a movie plays, the reveal and conceal decisions wait, so they do not fight the
        // movie concealment.
        if (_ui == null || _video == null || _video.IsPlaying)
        {
            return;
        }
        if (HostBridge.TryGetAbiVersion() == null)
        {
            return;
        }
        // The front-end GUI can be up with the front-end state at 0; it owns
        // the screen exactly like the front-end texts do.
        bool guestUiUp = HostBridge.FrontEndGuiIsUp || _ui.HasInGameUi;
        // Once revealed, the UI is concealed only when neither the front-end GUI nor an in-game UI
        // is left.
        if (_ui.IsRevealed)
        {
            if (!guestUiUp)
            {
                GD.Print("[game-ui] the guest has no live UI; hiding the layer");
                _ui.Conceal("the guest has no live UI left");
            }
            return;
        }
        // Front-end state 0 with no in-game UI means there is nothing to reveal yet.
        if (HostBridge.FrontEndState() == 0 && !_ui.HasInGameUi)
        {
            return;
        }
        _ui.Reveal();
    }

    /// <summary>
    /// Writes the presented image every N rendered frames when
    /// PELDELIX_SHOT_DIR is set, so a headless player can look at what the game
    /// drew. The frame itself is untouched.
    /// </summary>
    void StepShots()
    {
        if (_shotDirectory == null)
        {
            _shotDirectory = OS.GetEnvironment("PELDELIX_SHOT_DIR");
            if (_shotDirectory.Length == 0)
            {
                return;
            }
            // A missing, unreadable or non-positive value keeps the default of one shot every 600
            // frames.
            if (int.TryParse(OS.GetEnvironment("PELDELIX_SHOT_EVERY"), out int every) && every > 0)
            {
                _shotEvery = every;
            }
            DirAccess.MakeDirRecursiveAbsolute(_shotDirectory);
            GD.Print($"[game-shot] writing a shot every {_shotEvery} frames to {_shotDirectory}");
        }
        // An unset variable leaves the directory as an empty string, so the environment is read
        // only once and shots stay off afterwards.
        if (_shotDirectory.Length == 0 || (++_shotFrames % _shotEvery) != 0)
        {
            return;
        }
        if (_video is { IsPlaying: true })
        {
            // Stepping the counter back keeps it on the multiple, so the shot is retried on each
            // frame until the movie ends.
            _shotFrames--;
            return; // a movie is up; try again next frame
        }
        Image image = GetViewport().GetTexture().GetImage();
        // Unless the window draws HDR to a display with headroom, convert
        // these formats from linear to sRGB for the PNG.
        Godot.Window window = GetWindow();
        if (window == null || !window.UseHdr2D || OutputMaxLinearValue(window) <= 1.001f)
        {
            Image.Format format = image.GetFormat();
            // These formats are treated as linear and converted, so the PNG looks like the screen.
            bool linear = format == Image.Format.Rgba8 || format == Image.Format.Rgbaf
                || format == Image.Format.Rgbah;
            if (linear)
            {
                image.LinearToSrgb();
            }
        }
        // Numbers are zero-padded to six digits, for example shot_000600.png, so the files sort in
        // frame order.
        string path = $"{_shotDirectory}/shot_{_shotFrames:D6}.png";
        GD.Print(image.SavePng(path) == Error.Ok
            ? $"[game-shot] {path} (frontEnd={HostBridge.FrontEndGuiIsUp} inGame={HostBridge.IsInGame})"
            : "[game-shot] could not write " + path);
    }

    /// <summary>
    /// The level-load chain, traced once a second when it changes: the render
    /// fence, the loading screen, the scene streams, the init markers and the
    /// game loop pacer.
    /// </summary>
    void TraceLevelLoad()
    {
        if (HostBridge.TryGetAbiVersion() == null)
        {
            return;
        }
        bool inGame = HostBridge.IsInGame;
        if (inGame != _wasInGame)
        {
            _wasInGame = inGame;
            GD.Print($"[guest-game] byte_83496A5E={(inGame ? 1 : 0)} — the guest says it is {(inGame ? "IN GAME" : "out of the game")}");
        }
        HostBridge.RenderFence? fenceRead = HostBridge.GetRenderFence();
        if (fenceRead is not HostBridge.RenderFence fence)
        {
            return;
        }
        // Once a second: a round takes minutes, and the only thing that changes
        // while the line stays the same is the time.
        if ((++_fenceTicks % 60) != 0)
        {
            return;
        }
        HostBridge.LoadingScreen? loader = HostBridge.GetLoadingScreen();
        string loading = loader is HostBridge.LoadingScreen l
            ? $"{l.Manager:X8}/{l.Screen:X8}/{l.Fade:F1}/{l.Requested}/{l.Done}"
            : "none";
        string rings = "";
        foreach (var ring in HostBridge.GetSceneStreams())
        {
            rings += $"{ring.WriteCursor:X}:{ring.ReaderConsumed:X};";
        }
        var markers = HostBridge.GetInitMarkers();
        var pacer = HostBridge.GetGameLoopPacer();
        // Once the game runs with nothing loading, the fields that tick all the time are replaced
        // by "steady", so the signature stops changing and the trace goes quiet.
        bool pacerSteady = inGame && !fence.BlocksLevelLoad && !fence.Busy && loading == "none";
        string pacerSubmitted = pacerSteady ? "steady" : $"{fence.Submitted:F1}";
        string pacerSimulatedSeconds = pacerSteady ? "steady" : $"{(int)pacer.SimTime}";
        string signature = $"{fence.Busy}/{fence.BlocksLevelLoad}/{pacerSubmitted}|{loading}|{rings}|" +
            $"{markers.GdbManager:X8}/{markers.InGame}/{markers.GameMode:X8}/{markers.FrontEndMode:X8}|" +
            $"{pacer.Known}/{pacerSimulatedSeconds}/{pacer.SimulationGate}/{pacer.WorldGate}";
        // Nothing is printed while the whole signature matches the last one printed.
        if (signature == _lastLoadTrace)
        {
            return;
        }
        _lastLoadTrace = signature;
        GD.Print($"[guest-fence] mgr=0x{fence.Manager:X8} preloading={fence.Busy} " +
            $"holder={fence.Holder} " +
            $"(submitted={fence.Submitted:F2} deadline={fence.Deadline:F2}) " +
            $"{(fence.BlocksLevelLoad ? "BLOCKS the level load" : "clear")}");
        HostBridge.LoadingScreen? loadingScreen = HostBridge.GetLoadingScreen();
        if (loadingScreen is HostBridge.LoadingScreen screen)
        {
            HostBridge.LoadingArt? art = HostBridge.GetLoadingScreenArt();
            string screenLine = $"[guest-loadscreen] mgr=0x{screen.Manager:X8} obj=0x{screen.Screen:X8} " +
                $"fade={screen.Fade} requested={screen.Requested} done={screen.Done}" +
                $"{(art is HostBridge.LoadingArt a ? $" type={a.Type} art='{a.Name}' body=0x{a.Body:X8}" : " art=UNREADABLE")} " +
                $"worldReady={HostBridge.WorldIsReady()}";
            GD.Print(screenLine);
        }
        foreach (var ring in HostBridge.GetSceneStreams())
        {
            GD.Print($"[guest-ring] obj=0x{ring.Object:X8} cap=0x{ring.Capacity:X} " +
                $"write=0x{ring.WriteCursor:X} consumed=0x{ring.WriteConsumed:X} " +
                $"reader=0x{ring.ReaderConsumed:X} lastRead=0x{ring.LastRead:X}" +
                (ring.WouldBlock(4) ? "  WOULD BLOCK" : ""));
        }
        if (pacer.Known)
        {
            GD.Print($"[guest-pacer] game=0x{pacer.Game:X8} sim={pacer.SimTime:F2}s " +
                $"gates sim={pacer.SimulationGate} world={pacer.WorldGate} quit={pacer.QuitByte} " +
                $"| presented={pacer.Presented} completed={pacer.Completed} " +
                $"inFlight={pacer.InFlight} slot={pacer.SyncSlot} lock={pacer.ReaderLock} " +
                $"| timebase epoch={pacer.TimebaseEpoch:F0} hz={pacer.TimebaseTicksPerSecond:F0} " +
                $"| gui players={pacer.GuiRegisteredPlayers} update={pacer.GuiUpdateEnabled} " +
                $"window={pacer.GuiDoStringWindow} hudT={pacer.HudPresentationTime:F0} " +
                $"screenT={pacer.ScreenPresentationTime:F0}");
            if (pacer.WorldGate && HostBridge.IsInGame && pacer.GuiRegisteredPlayers == 0 && pacer.GuiUpdateEnabled != 0)
            {
                // The in-game GUI draws only for registered players.
                GD.Print("[guest-pacer] the in-game GUI reports 0 registered players — asking the guest to register the first one (sub_82371860)");
                HostBridge.PostFrontEndAction("RegisterPlayer");
            }
        }
        GD.Print($"[guest-init] gdbManager=0x{markers.GdbManager:X8} inGame={markers.InGame} " +
            $"gameMode=0x{markers.GameMode:X8} frontEndMode=0x{markers.FrontEndMode:X8}");
    }

    void TraceFrontEnd()
    {
        TraceLevelLoad();
        if (HostBridge.TryGetAbiVersion() == null)
        {
            return;
        }
        if (!HostBridge.TryGetFrontEnd(out FrontEndScreen screen, out uint state, out bool canPressA,
                out uint cursor, out int slot, out int frames))
        {
            return;
        }

        // The UI follows the guest on every frame; only the log below waits for a change.
        _ui?.FollowGuest(screen, slot);

        var now = (screen, state, canPressA, cursor);
        // Cursor moves and state steps count as changes; a slot or frame count that changes alone
        // does not.
        if (now == _lastFrontEnd)
        {
            return;
        }
        _lastFrontEnd = now;
        string guiDetail = "";
        if (screen == FrontEndScreen.Looping)
        {
            // The loop runs outside a screen state machine, so the front-end
            // heap words are captured at each change.
            uint[] heap = HostBridge.GetFrontEndRaw();
            if (heap != null)
            {
                guiDetail = $" gui=0x{heap[0]:X8} guiVtable=0x{heap[9]:X8} " +
                    $"active=0x{heap[1]:X8} activeVtable=0x{heap[8]:X8}";
                guiDetail += HostBridge.FrontEndGuiIsUp
                    ? " (front-end GUI, no screen active)"
                    : " (NOT the front-end GUI — the game has taken it over)";
            }
        }
        GD.Print($"[guest-ui] {screen} state={state}" +
            (screen == FrontEndScreen.Title
                ? $" canPressA={canPressA}"
                : $" cursor={cursor}") +
            guiDetail);
        ReportFrontEndInit();
    }

    /// <summary>
    /// The front-end INIT chain, reported on CHANGE: whether Init ran,
    /// whether the tick gate passes, the presentation and the input stamp.
    /// </summary>
    void ReportFrontEndInit()
    {
        if (HostBridge.TryGetFrontEndInit() is not HostBridge.FrontEndInit init)
        {
            return;
        }
        var now = (init.InitRan, init.TickGatePasses, init.Presentation != 0, init.Stamped);
        // Since the first comparison is against all-true, a healthy chain is never printed; the
        // first line shows up only when some step is missing.
        if (now == _lastFrontEndInit)
        {
            return;
        }
        _lastFrontEndInit = now;
        GD.Print($"[guest-ui] front end: Init {(init.InitRan ? "RAN" : "NEVER RAN")}, " +
            $"tick gate {(init.TickGatePasses ? "passes" : "BLOCKS the whole front-end frame")} " +
            $"(logo {init.LogoReady}, button {init.ButtonReady}), " +
            $"presentation 0x{init.Presentation:X8}, " +
            $"input stamp {(init.Stamped ? "written" : "never — this is the CONSTRUCTED state")}");
    }

    /// <summary>
    /// Resolve the root-window vsync mode from the loaded settings: disabled
    /// when vsync is off, plain vsync for "on", adaptive for "adaptive"
    /// (plain vsync on D3D12), and mailbox otherwise (plain vsync on D3D12).
    /// </summary>
    public static DisplayServer.VSyncMode ResolveVsyncMode(
        GameWindowSettings settings, bool isD3d12)
    {
        // With vsync off, the mode string is ignored.
        if (!settings.Vsync)
        {
            return DisplayServer.VSyncMode.Disabled;
        }
        switch (settings.VsyncMode)
        {
            case "on":
                return DisplayServer.VSyncMode.Enabled;
            case "adaptive":
                // On D3D12 both adaptive and mailbox resolve to plain vsync.
                return isD3d12
                    ? DisplayServer.VSyncMode.Enabled
                    : DisplayServer.VSyncMode.Adaptive;
            default:
                return isD3d12
                    ? DisplayServer.VSyncMode.Enabled
                    : DisplayServer.VSyncMode.Mailbox;
        }
    }

    void ApplyViewportQualityAndVsync(
        Godot.Window root,
        Godot.Viewport view,
        GameWindowSettings settings,
        Vector2I actualWindowSize,
        bool scheduleMailboxSettle)
    {
        Engine.MaxFps = settings.MaxFps;
        Engine_TickClock.Pin = settings.DrawLatencyTicks;

        // Sun shadow resolution; 0 keeps the 4096 default.
        int sunShadowSize = settings.SunShadowMap > 0 ? settings.SunShadowMap : 4096;
        RenderingServer.DirectionalShadowAtlasSetSize(sunShadowSize, true);
        RenderingServer.DirectionalSoftShadowFilterSetQuality(
            (RenderingServer.ShadowQuality)settings.SunShadowFilter);
        Engine_LevelLighting.SunShadowMap = sunShadowSize;
        Engine_LevelLighting.ReloadConfig();
        if (root.FindChild("Sun", true, false) is DirectionalLight3D sun)
        {
            sun.ShadowBias = Engine_LevelLighting.SunBiasFor(sunShadowSize);
        }

        // The placed-light shadow atlas, bounded by the light shadow budget.
        int lightAtlasSize = GameWindowSettings.ResolvePositionalShadowAtlasSize(
            settings.PlacedLightShadows, Engine_LightShadowBudget.Budget);
        // Assigned only when it differs, so a reload does not rebuild an atlas that is unchanged.
        if (view.PositionalShadowAtlasSize != lightAtlasSize)
        {
            view.PositionalShadowAtlasSize = lightAtlasSize;
        }

        bool activeWorld = GameWorld.ShouldEnableWorldQualityAndEffects(
            GameWorld.HasActiveWorld,
            GameWorld.CoverHeld,
            GameWorld.ReadyForWarmupAndSettle);
        ApplyRoot3DQuality(view, settings, actualWindowSize, activeWorld);
        // Recorded so the per-frame sync does not apply the same state again.
        _appliedActiveWorld = activeWorld;

        // The FSR sharpness and the texture layers' mip bias are RUNTIME
        // settings.
        view.FsrSharpness = settings.FsrSharpness;
        view.TextureMipmapBias = settings.MipmapBias;

        // Values between the steps round down, so 6 gives X4; 0, 1 or any negative value turns
        // filtering off.
        view.AnisotropicFilteringLevel = settings.Anisotropic switch
        {
            >= 16 => Godot.Viewport.AnisotropicFiltering.Anisotropy16X,
            >= 8 => Godot.Viewport.AnisotropicFiltering.Anisotropy8X,
            >= 4 => Godot.Viewport.AnisotropicFiltering.Anisotropy4X,
            >= 2 => Godot.Viewport.AnisotropicFiltering.Anisotropy2X,
            _ => Godot.Viewport.AnisotropicFiltering.Disabled,
        };
        view.UseDebanding = settings.Debanding;
        ApplyHdr(root, settings);

        string renderingDriver = RenderingServer.GetCurrentRenderingDriverName();
        bool isD3D12 = renderingDriver.Contains("d3d12",
            StringComparison.OrdinalIgnoreCase);
        DisplayServer.VSyncMode vsyncMode =
            ResolveVsyncMode(settings, isD3D12);
        DisplayServer.WindowSetVsyncMode(vsyncMode);
        // Re-resolve the frame cap so a vsync change retimes the frame
        // immediately, not only after the next focus flip.
        UpdateEffectiveMaxFps();
        // The settle check runs only when mailbox was asked for on a driver other than D3D12. The
        // flag is reset so every reload may try adaptive once again.
        if (scheduleMailboxSettle && !isD3D12
            && vsyncMode == DisplayServer.VSyncMode.Mailbox)
        {
            _triedAdaptive = false;
            GetTree().CreateTimer(1.0).Timeout += SettleVsync;
        }
    }

    private void SyncRoot3DQualityWithWorldState()
    {
        if (!IsInsideTree())
        {
            return;
        }
        Godot.Window root = GetTree()?.Root;
        if (root == null || !GodotObject.IsInstanceValid(root))
        {
            return;
        }
        Godot.Viewport view = GetViewport();
        if (!GodotObject.IsInstanceValid(view))
        {
            return;
        }
        bool activeWorld = GameWorld.ShouldEnableWorldQualityAndEffects(
            GameWorld.HasActiveWorld,
            GameWorld.CoverHeld,
            GameWorld.ReadyForWarmupAndSettle);
        // The root viewport is touched only when the active-world state flips, not on every frame.
        if (activeWorld == _appliedActiveWorld)
        {
            return;
        }
        _appliedActiveWorld = activeWorld;
        ApplyRoot3DQuality(view, _windowSettings, root.Size, activeWorld);
    }

    /// <summary>
    /// Apply the resolved 3D scaling, mesh LOD and anti-aliasing modes to the
    /// root viewport, and the UI texture edge for the window size.
    /// </summary>
    private static void ApplyRoot3DQuality(
        Godot.Viewport view,
        GameWindowSettings settings,
        Vector2I actualWindowSize,
        bool activeWorld)
    {
        var (
            scalingMode, renderResolutionScale, lodThreshold, msaa,
            screenSpaceAntialiasing, useTemporalAntialiasing)
            = settings.ResolveRoot3DQuality(actualWindowSize, activeWorld);
        view.Msaa3D = msaa;
        view.Scaling3DMode = scalingMode;
        view.Scaling3DScale = renderResolutionScale;
        view.MeshLodThreshold = lodThreshold;
        view.ScreenSpaceAA = screenSpaceAntialiasing;
        view.UseTaa = useTemporalAntialiasing;

        if (actualWindowSize.X > 0 && actualWindowSize.Y > 0)
        {
            Engine_TexSemantic.UpdateUiMaxEdgeForResolution(
                actualWindowSize.X, actualWindowSize.Y);
        }
    }

    /// <summary>
    /// The effective frame cap: the configured one while the window has
    /// focus or a load cover is held, otherwise at most
    /// <see cref="UnfocusedMaxFps"/> (also when the configured cap is unlimited).
    /// </summary>
    public static int ResolveEffectiveMaxFps(
        int configuredMaxFps, bool focused, bool loadCoverHeld)
    {
        if (focused || loadCoverHeld)
        {
            return configuredMaxFps;
        }
        // An unlimited cap (0 or less) becomes 30 when unfocused. A cap of 144 also becomes 30,
        // while a cap of 20 stays at 20.
        if (configuredMaxFps <= 0)
        {
            return UnfocusedMaxFps;
        }
        return Math.Min(configuredMaxFps, UnfocusedMaxFps);
    }

    private void UpdateEffectiveMaxFps()
    {
        // With no window to ask, the game counts as focused and keeps its full cap.
        bool focused = GetWindow()?.HasFocus() ?? true;
        // Pending shader warmup counts as a held cover, so warmup runs at the full rate even
        // without focus.
        bool loadCoverHeld = GameWorld.CoverHeld || !Engine_ShaderWarmup.Done;
        int maxFps = ResolveEffectiveMaxFps(_windowSettings.MaxFps, focused, loadCoverHeld);
        if (Engine.MaxFps != maxFps)
        {
            Engine.MaxFps = maxFps;
        }
    }

    /// <summary>Re-read the settings after a config change and apply them to the root viewport.</summary>
    private void ReloadWindowSettingsFromConfig()
    {
        if (!IsInsideTree())
        {
            return;
        }
        Godot.Window root = GetTree()?.Root;
        if (root == null || !GodotObject.IsInstanceValid(root))
        {
            return;
        }
        Godot.Viewport view = GetViewport();
        if (!GodotObject.IsInstanceValid(view))
        {
            return;
        }
        _windowSettings = GameWindowSettings.Load();
        ApplyViewportQualityAndVsync(root, view, _windowSettings, root.Size, true);
    }

    /// <summary>
    /// Unhook from the config and the root window, and log the node counts
    /// at teardown.
    /// </summary>
    public override void _ExitTree()
    {
        if (_onConfigChanged != null)
        {
            Engine_PeldelixConfig.OnConfigChanged -= _onConfigChanged;
            _onConfigChanged = null;
        }
        if (_onRootSizeChanged != null)
        {
            Godot.Window root = GetTree()?.Root;
            if (root != null && GodotObject.IsInstanceValid(root))
            {
                // The root may already be freed at shutdown; the handler is dropped either way.
                root.SizeChanged -= _onRootSizeChanged;
            }
        }
        _onRootSizeChanged = null;
        GD.Print($"[window] leaving the tree after {Engine.GetProcessFrames()} frames " +
            $"(inTree={IsInsideTree()}); nodes {Performance.GetMonitor(Performance.Monitor.ObjectNodeCount):0}, " +
            $"orphan nodes {Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount):0}");
        // Cleared only when this instance is the current one, so an instance exiting late cannot
        // clear a newer window.
        if (_current == this)
        {
            _current = null;
        }
    }

    /// <summary>
    /// Send the launcher window out of the way for the game and remember the
    /// mode it was in, so <see cref="RestoreLauncher"/> can give it back exactly.
    /// </summary>
    private void MinimiseLauncher()
    {
        _launcherMode = DisplayServer.WindowGetMode();
        if (_launcherMode == DisplayServer.WindowMode.Minimized)
        {
            // Restoring to minimised would leave the launcher hidden.
            _launcherMode = DisplayServer.WindowMode.Windowed;
        }
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Minimized);
    }

    /// <summary>Bring the launcher back exactly as the player left it.</summary>
    private void RestoreLauncher()
    {
        // Runs only once, so a second call cannot undo a mode the player has set since.
        if (_launcherRestored)
        {
            return;
        }
        _launcherRestored = true;
        DisplayServer.WindowSetMode(_launcherMode);
        DisplayServer.WindowMoveToForeground();
    }

    /// <summary>
    /// The session ended on its own: tell the player why and wait for a key.
    /// </summary>
    void OnSessionStopped(string reason)
    {
        GD.Print("[game] session stopped: " + reason);
        DisplayServer.WindowSetTitle(Engine_Title.Active.RemakeName + " — stopped (" + reason + ")");
        ShowStopped(reason);
    }

    void ShowStopped(string reason)
    {
        // Shown once, and not at all while the game is already quitting.
        if (_stoppedShown || GameExit.Quitting)
        {
            return;
        }
        _stoppedShown = true;

        // A high layer, so the stop screen covers the game's UI layers drawn beneath it.
        var layer = new CanvasLayer { Name = "StoppedLayer", Layer = 126 };
        var backdrop = new ColorRect
        {
            Color = new Color(0, 0, 0, 0.82f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(backdrop);

        float height = GetTree().Root.GetVisibleRect().Size.Y;
        // Worked example: a 1080-pixel height gives 27; anything under 720 pixels keeps the
        // minimum of 18.
        int fontSize = Mathf.Max(18, Mathf.RoundToInt(height / 40));
        var label = new Label
        {
            Text = $"{Engine_Title.Active.RemakeName} stopped\n\n{reason}\n\n" +
                "The logs are in:\n" +
                $"{Path.GetDirectoryName(GameLogPaths.GodotLog)}\n\n" +
                "Press Esc, Enter or any pad button to close and return to the launcher.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        label.OffsetLeft = 48;
        label.OffsetRight = -48;
        layer.AddChild(label);

        AddChild(layer);
    }

    public override void _Input(InputEvent @event)
    {
        // Releases and key repeats are ignored, so a key that was already held when the game
        // stopped does not close the screen on its own.
        if (!_stoppedShown || !@event.IsPressed() || @event.IsEcho())
        {
            return;
        }
        bool confirm = @event is InputEventJoypadButton
            || (@event is InputEventKey key && key.Keycode is Key.Space or Key.Enter or Key.KpEnter or Key.Escape);
        if (confirm)
        {
            // Marked as handled so no other node also acts on the same press.
            GetViewport().SetInputAsHandled();
            GameExit.ToDesktop(GetTree());
        }
    }

    /// <summary>
    /// Create the window under the root of <paramref name="parent"/>'s tree,
    /// unless one is already open. The add is deferred.
    /// </summary>
    public static GameWindow Open(Node parent, bool startGuest = true)
    {
        if (IsOpen)
        {
            // Callers get null when a window is already open and must not treat that as a new
            // window.
            return null;
        }
        Window root = parent.GetTree().Root;
        var window = new GameWindow { Name = "GameWindow", StartGuest = startGuest };
        // Set before the deferred add, so a second Open in the same frame already sees IsOpen and
        // returns null.
        _current = window;
        // The add is deferred, so _Ready and everything it sets up run on a later idle pass, not
        // inside this call.
        root.CallDeferred(Node.MethodName.AddChild, window);
        return window;
    }
}
