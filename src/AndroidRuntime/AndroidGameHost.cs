/*
 * Boots and runs a native guest game inside a Godot scene on Android, and reports on it. _Ready
 * reads the private runtime options. It exports environment variables to both managed and native
 * code before the engine layout and asset mount read them. It then prepares the runtime config
 * file and starts the asset mount and shader warmup. _Process starts audio and the native session
 * only after the mount succeeded and warmup is done. Once the session is initialized, each frame
 * samples it, attaches and follows the front end, and creates the world when the guest reports
 * being in game. Errors go through Fail, which keeps the first one. SaveStatus snapshots
 * diagnostics on a cadence, and focus and Back notifications drive input and a delayed pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using Peldelix.Assets;
using Peldelix.Audio;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Hero;
using Peldelix.Host;
using Peldelix.Launcher.Core;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Mods;
using Peldelix.Textures;
using Peldelix.Ui;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Fresh-install Android guest host. A packaged bootstrap creates
/// <c>android-runtime.json</c> in the app data directory and restarts Godot.
/// This script then mounts the privately supplied game, warms its materials,
/// and runs the real guest frame through one host frame source. The host owns
/// window/input/audio and records phase diagnostics to
/// <c>android-status.json</c> beside the other guest files.
/// </summary>
public partial class AndroidGameHost : Node3D
{
	#region P/Invoke
	/// <summary>
	/// Bound to libc so SetEnvironment can also update the native process environment. The
	/// overwrite argument of 1 replaces any existing value, and a nonzero return is turned into an
	/// exception by the caller.
	/// </summary>
	[DllImport("libc", EntryPoint = "setenv", CallingConvention = CallingConvention.Cdecl)]
	private static extern int setenv(string name, string value, int overwrite);
	#endregion

	#region Lifecycle
	/// <summary>
	/// Null until android-runtime.json parses in _Ready. _Process will not start the guest while it
	/// is null.
	/// </summary>
	private AndroidRuntimeOptions? _options;
	private Engine_GameAssets? _assets;
	private GameWorld? _world;
	private GameAudio? _audio;
	private GameInput? _input;
	private Node? _uiNode;
	private bool _frontEndAttached;
	private IGameTitleUi? _ui;
	private Control? _touchNode;
	private IAndroidTouchControls? _touch;
	private CanvasLayer? _uiLayer;
	private bool? _canvasLeanSetting;
	private Label? _status;
	private PanelContainer? _statusPanel;
	/// <summary>
	/// Owns the startup video flow. Its Finished, InWorld and FrontEndPending delegates read this
	/// host's state lazily each time they are evaluated.
	/// </summary>
	private AndroidStartup? _startup;
	private AndroidNativeSession? _guest;
	private AndroidGuestPlacement? _placement;
	private AndroidLoadPlacement? _loadPlacement;
	private FrontEndSample? _frontEnd;
	/// <summary>
	/// Set only by OnMounted, and true only when at least one file was mounted. It is one of the
	/// gates _Process checks before creating the guest session.
	/// </summary>
	private bool _assetsReady;
	/// <summary>
	/// Starts true and is flipped by focus and pause notifications. It gates the pause countdown
	/// and seeds GameInput.DevicesEnabled when the front end attaches.
	/// </summary>
	private bool _focused = true;
	/// <summary>
	/// Negative means no pause is pending; otherwise it holds the seconds left before Start is
	/// pressed. Idle power sets it to 0, so the press comes on the next focused frame.
	/// </summary>
	private double _pauseOnReturn = -1;
	private const double PauseOnReturnDelay = 0.3;
	/// <summary>
	/// Human-readable progress text written to the status file. A change from _statusPhase makes
	/// SaveStatus due early.
	/// </summary>
	private string _phase = "waiting for private Android configuration";
	/// <summary>
	/// Empty means healthy. Fail stores only the first exception's full text, and every start gate
	/// in _Process checks for emptiness.
	/// </summary>
	private string _failure = string.Empty;
	private string _userDirectory = string.Empty;
	private string _runtimeConfig = string.Empty;
	/// <summary>
	/// Message of the last config read error caught in RefreshRenderScale; it is cleared again
	/// after a successful refresh. It is reported as render.configError.
	/// </summary>
	private string _renderScaleError = string.Empty;
	private string _renderThreadError = string.Empty;
	private AndroidProfilingOptions? _profiling;
	/// <summary>
	/// Accumulates frame time up to one second, then triggers a settings refresh and a
	/// failure-panel update.
	/// </summary>
	private double _reportAge;
	/// <summary>
	/// Time since the last SaveStatus, handed to AndroidStatusCadence to decide when the next write
	/// is due.
	/// </summary>
	private double _statusAge;
	private long _presentationFrames;
	private AndroidDiagnosticButtons? _diagnostics;
	private readonly AndroidRenderScale _renderScale = new();
	private readonly Engine_MeshLodPolicy _meshLod = new();
	private readonly AndroidSunShadows _sunShadows = new();
	private AndroidStatusWriter? _statusWriter;
	/// <summary>
	/// Copies of _phase and _failure taken at the last SaveStatus, so _Process can tell whether
	/// either changed since.
	/// </summary>
	private string _statusPhase = string.Empty;
	private string _statusFailure = string.Empty;
	/// <summary>
	/// Cache filled by LiveSettings: the raw config values, the parsed settings and the file stamp
	/// they came from. All three are replaced together.
	/// </summary>
	private SortedDictionary<string, string>? _liveValues;
	private GameWindowSettings? _liveSettings;
	private AndroidConfigStamp _liveStamp;
	/// <summary>
	/// Filled lazily by the first SaveStatus and reused afterwards, since neither value changes
	/// while the process runs.
	/// </summary>
	private string? _godotVersion;
	private string? _renderingMethod;

	/// <summary>
	/// Projects the last FrontEndSample into a plain object for the status JSON, turning the screen
	/// enum into a string. Returns null until FollowFrontEnd has stored a sample.
	/// </summary>
	private object? DescribeFrontEnd()
	{
		if (_frontEnd is not { } value)
		{
			return null;
		}

		return new
		{
			found = value.Found,
			screen = value.Screen.ToString(),
			state = value.State,
			canPressA = value.CanPressA,
			cursor = value.Cursor,
			slide = value.Slide,
			slideCount = value.SlideCount,
			guiUp = value.GuiUp,
			reveal = value.Reveal,
		};
	}

	/// <summary>
	/// Returns the cached diagnostic-buttons node while Godot still considers it valid. Otherwise
	/// it looks the node up again by name and caches the result, which may be null.
	/// </summary>
	private AndroidDiagnosticButtons? Diagnostics()
	{
		if (_diagnostics is { } held && GodotObject.IsInstanceValid(held))
		{
			return held;
		}

		return _diagnostics = GetNodeOrNull<AndroidDiagnosticButtons>("AndroidDiagnosticButtons");
	}

	/// <summary>
	/// One frame's result of HostBridge.TryGetFrontEnd, together with the reveal decision
	/// FollowFrontEnd made from it. It is kept only for status reporting.
	/// </summary>
	private readonly record struct FrontEndSample(
		bool Found,
		Engine_UiModel.FrontEndScreen Screen,
		uint State,
		bool CanPressA,
		uint Cursor,
		int Slide,
		int SlideCount,
		bool GuiUp,
		bool Reveal);

	/// <summary>
	/// True once the game shows a screen of its own -- front end, title or
	/// world -- or startup has failed, so the user sees the message.
	/// </summary>
	private bool GameHasScreen =>
		(_ui?.IsRevealed ?? false) || Engine_TitleGame.Active.Input.TitleScreenUp
			|| (_world?.Entities?.ReadyForRelease ?? false)
			|| _failure.Length != 0;

	/// <summary>
	/// Runs once. The steps before the try block are outside Fail's reach. Inside it, any exception
	/// is recorded by Fail, and the trailing RefreshStatusSettings and SaveStatus still run so the
	/// status file shows the failure.
	/// </summary>
	public override void _Ready()
	{
		AndroidNativeLog.StartPump();
		AndroidLastExit.RecordOnce();
		GD.Print($"[thread-pool] idle spin {AndroidPoolSpin.Outcome}");
		KeepInMemoryWhileAway();
		// In Godot a lower process priority runs earlier, so this host's _Process comes before
		// most other nodes each frame.
		ProcessPriority = -100;
		Engine_TreeSwayFar.Apply();
		AndroidPoseRate.Apply();
		AndroidOffscreenRigs.Apply();
		AndroidSkipIndexHolds.Apply();
		// Godot maps Android Back to UI Canceled. Keep Back itself at the
		// app/OS layer.
		GetTree().QuitOnGoBack = false;

		// Base directory for the status file, the title directory holding android-runtime.json,
		// and the runtime folder.
		_userDirectory = OS.GetUserDataDir();
		_statusWriter = new AndroidStatusWriter(Path.Combine(_userDirectory, "android-status.json"));
		BuildStatusOverlay();
		// Touch controls are optional. _touch stays null if the node is missing or does not
		// implement IAndroidTouchControls.
		_touchNode = GetNodeOrNull<Control>("AndroidTouchLayer/AndroidTouchControls");
		_touch = _touchNode as IAndroidTouchControls;
		_diagnostics = GetNodeOrNull<AndroidDiagnosticButtons>("AndroidDiagnosticButtons");
		// Wires touch and diagnostics together only when both exist. ConfigPath reads
		// _runtimeConfig lazily because it is still empty here. SettingsWritten forces
		// LiveSettings to reread the file.
		if (_touch is not null && _diagnostics is { } diagnosticButtons)
		{
			_touch.PassThrough = diagnosticButtons.AddRects;
			_touch.OptionsPressed = diagnosticButtons.Toggle;
			diagnosticButtons.Touch = _touch;
			GameInput.HostUiRects = diagnosticButtons.AddRects;
			diagnosticButtons.ConfigPath = () => _runtimeConfig;
			diagnosticButtons.SettingsWritten = () => RefreshRenderScale(force: true);
		}
		if (_touch is not null)
		{
			// UiLayer is passed as a method, so the game UI's layer is looked up later, after
			// AttachFrontEnd has created it.
			AddChild(new AndroidCanvasLean { Name = "CanvasLean", Touch = _touchNode!, Target = UiLayer });
		}

		try
		{
		var optionsFile = Path.Combine(
			AndroidRuntimeOptions.TitleDirectory(_userDirectory), "android-runtime.json");
		// Without the options file the FileNotFoundException lands in Fail. The guest is then
		// never started and the failure panel appears on the next one-second tick.
		if (!File.Exists(optionsFile))
		{
			throw new FileNotFoundException(
				"Supply private android-runtime.json before booting; see docs/android-runtime.md",
				optionsFile);
		}

		_options = AndroidRuntimeOptions.Parse(File.ReadAllText(optionsFile), _userDirectory);
		// The runtime folder becomes PELDELIX_APP_ROOT and holds the per-title config file created
		// below.
		var runtime = Path.Combine(_userDirectory, "runtime");
		// PELDELIX_APP_ROOT must be set before Invalidate and EnsureLayout, which derive the layout
		// from it.
		SetEnvironment("PELDELIX_APP_ROOT", runtime);
		Engine_AppRoot.Invalidate();
		Engine_AppRoot.EnsureLayout();
		// Needs the layout prepared just above, because it installs from
		// Engine_AppRoot.BundledModsDirectory. Each line it returns is logged.
		foreach (var line in AndroidBundledMods.Install(Engine_AppRoot.BundledModsDirectory, Engine_GameAssets.ModsRoot))
			GD.Print("[mods] " + line);
		SetEnvironment("PELDELIX_GAME_DATA", _options.GameRoot);
		SetEnvironment("PELDELIX_MATERIALS_MODERNIZED", "0");
		SetEnvironment("PELDELIX_TEX_UPSCALE", "0");
		SetEnvironment("PELDELIX_TEX_ORM", "0");
		// Worker existence is a separate gate. Keep it at one.
		SetEnvironment("PELDELIX_TEX_WORKERS", "1");
		// The cache budget is exported before Engine_TexCache.Maintain runs, so maintenance can
		// see it.
		SetEnvironment("PELDELIX_TEX_CACHE_MB", "512");
		Engine_TexCache.Maintain();
		// The lighting model is forced to the named fallback unless android_modern_lighting is set
		// true; the flag defaults to false.
		if (!Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "android_modern_lighting", false))
		{
			SetEnvironment("PELDELIX_LIGHTING_MODEL", "fable");
		}
		AndroidEntityProps.ApplyBatching();
		Engine_GiRefresh.ForcedOff = true;
		Engine_TickClock.HostOwnsClock = false;
		Engine_TickClock.UseStatedClock = true;
		GetViewport().Msaa3D = Viewport.Msaa.Disabled;
		GetViewport().UseTaa = false;
		Engine_RenderStats.Track(GetViewport());
		AndroidTextureUpload.InitializeOnMainThread();
		// On first boot the config file is written with shadow and warmup defaults, so every later
		// read finds a file.
		var configFile = Path.Combine(runtime, Engine_Title.Active.ConfigFileName);
		if (!File.Exists(configFile))
		{
			File.WriteAllText(configFile, "sun_shadow_map = 1024\nsun_shadow_splits = 2\nshader_warmup_enabled = false\n");
		}

		var startupValues = RuntimeConfig.ReadValues(configFile);
		// A copy made before the preset and upgrade steps change startupValues, so
		// ShareWithOtherTitles can compare the values before and after.
		var baseline = new Dictionary<string, string>(startupValues, StringComparer.Ordinal);
		var presetAdded = AndroidLauncherSettings.ApplyPresetOnce(startupValues);
		// The launcher's v1 -> v2 backfill: only pre-V2 files are touched.
		var upgraded = GraphicsPresets.Upgrade(startupValues);
		// The file is rewritten only when the preset or the upgrade changed something. Because of
		// short-circuiting, sharing with other titles happens only when that write succeeded.
		if ((presetAdded || upgraded)
			&& RuntimeConfig.WriteValues(configFile, startupValues, out _))
		{
			AndroidLauncherSettings.ShareWithOtherTitles(configFile, baseline, startupValues);
		}
		// Set only here. Until then RefreshRenderScale returns early and RenderThreadStatus
		// returns null.
		_runtimeConfig = configFile;
		foreach (var (environmentName, environmentValue) in AndroidIdleWaits.Environment(startupValues))
		{
			SetEnvironment(environmentName, environmentValue);
		}
		AndroidClothLand.Apply(startupValues);
		_sunShadows.Apply(startupValues, GetTree().Root);
		// PauseNow sets the countdown to 0, so the next focused frame presses Start if the pause
		// policy allows it. The screen timeout defaults to 10 minutes.
		AddChild(new AndroidIdlePower
		{
			Name = "IdlePower",
			PauseNow = () => _pauseOnReturn = 0,
			ScreenMinutes = Engine_PeldelixConfig.Int(startupValues, "android_idle_screen_minutes", 10),
		});
		// Before anything renders: the native handle is process-wide.
		_renderThreadError = AndroidRenderThread.Apply(RuntimeConfig.ReadValues(configFile));
		// A max_fps of 0 is the default. The policy applies its result through the two setters;
		// RefreshRenderScale later replaces Engine.MaxFps with the idle-power frame cap.
		Engine_PresentationPolicy.ApplyAndroid(
			Engine_PeldelixConfig.Int(RuntimeConfig.ReadValues(configFile), "max_fps", 0),
			value => Engine.MaxFps = value,
			value => DisplayServer.WindowSetVsyncMode(value));
		SetEnvironment("PELDELIX_POSTFX", Engine_PresentationPolicy.PostFxMode(RuntimeConfig.ReadValues(configFile)));
		ConfigureProfiling();

		// The GameAssets autoload must exist; otherwise setup stops here through Fail.
		_assets = Engine_GameAssets.Instance ?? throw new InvalidOperationException("GameAssets autoload is missing");
		// Handlers are attached before Mount, so a result raised during the call still reaches
		// OnMounted or OnMountFailed.
		_assets.Mounted += OnMounted;
		_assets.MountFailed += OnMountFailed;
		_phase = "mounting privately supplied game assets";
		_assets.Mount(_options.GameRoot);
		// _Process will not create the guest until Engine_ShaderWarmup.Done is true.
		Engine_ShaderWarmup.Begin(this, null);
		Engine_ShaderWarmup.BeginStartupScreen(this, "Loading Albion...");
		_startup = new AndroidStartup
		{
			Name = "AndroidStartup",
			Finished = () => GameHasScreen,
			InWorld = () => _world is not null,
			FrontEndPending = () => _guest is not null && !_frontEndAttached,
		};
		AddChild(_startup);
		}
		catch (Exception e)
		{
			// Records the setup failure. Every later start gate checks _failure, so the guest
			// never starts after this.
			Fail(e);
		}

		// Runs whether or not setup failed, so the first status file exists right away.
		RefreshStatusSettings();
		SaveStatus();
	}

	/// <summary>
	/// Exceptions that RefreshRenderScale does not catch itself reach Fail here instead of escaping
	/// _Ready or _Process.
	/// </summary>
	private void RefreshStatusSettings()
	{
		try
		{
			RefreshRenderScale();
		}
		catch (Exception e)
		{
			Fail(e);
		}
	}

	/// <summary>
	/// Runs every frame. The per-frame ticks come first, then guest startup and stepping inside a
	/// try routed to Fail, then diagnostics and status cadence.
	/// </summary>
	public override void _Process(double delta)
	{
		AndroidDebugIdleQuit.Tick();
		// Losing focus pauses the game once focus returns.
		PauseOnReturn(delta);
		Engine_PropFarShading.Tick(this);
		AndroidTreeCards.Tick(this);
		AndroidCharacterLevers.Tick(this);
		AndroidEntityProps.Tick();
		try
		{
			// Passes only once, because _guest becomes non-null inside. It needs no failure, a
			// successful mount, finished warmup, and both assets and options present.
			if (_failure.Length == 0 && _guest is null && _assetsReady
				&& Engine_ShaderWarmup.Done && _assets is not null && _options is not null)
			{
				_audio = new GameAudio { Name = "GameAudio" };
				AddChild(_audio);
				// The real-clock flag is true only when a config path is known and that config
				// enables it.
				_guest = new AndroidNativeSession(
					_options,
					Engine_AppRoot.Path,
					_assets,
					_runtimeConfig.Length != 0
						&& AndroidNativeSession.RealClockConfigured(RuntimeConfig.ReadValues(_runtimeConfig)));
				_guest.Start();
				// The placement and GC stress helpers read their values from the config, so they
				// start only when its path is set.
				if (_runtimeConfig.Length != 0)
				{
					var placementValues = RuntimeConfig.ReadValues(_runtimeConfig);
					_placement = AndroidGuestPlacement.Start(placementValues);
					_loadPlacement = AndroidLoadPlacement.Start(
						placementValues,
						() => GameWorld.WorldBuildHeld);
					AndroidGcStress.Start(placementValues);
				}
				_phase = "booting native guest";
				Engine_ShaderWarmup.SetStatus("Preparing Albion...");
				_startup?.PlayVideos(_guest);
			}

			// A guest error becomes a failure at most once. Fail ignores any later errors.
			if (_guest?.Error.Length > 0 && _failure.Length == 0)
			{
				Fail(new InvalidOperationException(_guest.Error));
			}

			// Per-frame guest work begins only after the session reports initialized and while
			// there is no failure.
			if (_failure.Length == 0 && _guest?.IsInitialized == true)
			{
				// The sample callback asks HostBridge for a guest frame only while
				// Engine_GuestFrame.Frame is still 0. The remaining delegates supply change
				// detection and the entity-walk kick.
				AndroidEntityFeed.SampleAndKick(GameEntities.FeedEveryFrame, () =>
				{
					if (Engine_GuestFrame.Frame == 0)
					{
						HostBridge.SampleGuestFrame();
					}
				}, () => Engine_GuestFrame.Changed, HostEntityWalk.Kick);

				// SimClock may return no value. When it does return one, its second item is
				// published as the guest tick and paired with HostBridge.SimTick.
				var simClock = HostBridge.SimClock();
				if (simClock is { } clock)
				{
					Engine_TickClock.PublishGuestGameTick(clock.Item2);
					Engine_TickClock.ObserveCounterPair(HostBridge.SimTick, clock.Item2);
				}
				// Native patch -> Godot texture replacement, uploaded here on
				// the main thread. Bounded so one frame cannot stall.
				Engine_TexLibrary.Pump(2);
				// Reports texture library changes on every 600th process frame rather than every
				// frame.
				if (Godot.Engine.GetProcessFrames() % 600 == 0)
				{
					Engine_TexLibrary.ReportIfChanged();
				}

				// Waits while startup holds the front end, for example during videos.
				// AttachFrontEnd itself runs only once.
				if (_startup?.HoldsFrontEnd != true)
				{
					AttachFrontEnd();
				}
				// Runs every frame, but does nothing until AttachFrontEnd has produced an
				// IGameTitleUi.
				FollowFrontEnd();
				Engine_TitleGame.Active.Step();
				// The world node is created once, the first frame HostBridge reports the guest in
				// game.
				if (_world is null && HostBridge.IsInGame)
				{
					_world = new GameWorld { Name = "GameWorld" };
					AddChild(_world);
					_phase = "building the native guest world";
				}

				var entities = _world?.Entities;
				// The phase reads game world ready only when entities can be released and the
				// world build is not held.
				if (entities?.ReadyForRelease == true && !GameWorld.WorldBuildHeld)
				{
					_phase = "game world ready";
				}
			}
			// Mods are pumped whenever a session exists, even after a failure. The last argument
			// tells them whether the guest is healthy.
			if (_guest is not null)
			{
				ModFrame.Pump(
					this,
					HostBridge.IsGuestUp,
					_failure.Length == 0 && _guest.IsInitialized);
			}
		}
		catch (Exception e)
		{
			Fail(e);
		}
		_presentationFrames++;
		// Errors from the status writer's own thread are surfaced here on the main thread.
		if (_statusWriter?.TakeError() is { } statusError)
		{
			Fail(statusError);
		}
		_statusAge += delta;
		_reportAge += delta;
		// Resetting to 0 drops any overshoot. With 0.6 s frames, the refresh fires at 1.2 s and
		// counting restarts from 0.
		var writeDiagnostics = _reportAge >= 1.0;
		if (writeDiagnostics)
		{
			_reportAge = 0;
			RefreshStatusSettings();
		}
		// The cadence decides from the age and whether phase or failure changed since the last
		// write, so a new failure is written without waiting.
		if (AndroidStatusCadence.StatusDue(_statusAge, _phase != _statusPhase, _failure != _statusFailure)) SaveStatus();

		// Only a hard failure replaces the whole screen.
		if (writeDiagnostics && _failure.Length != 0)
		{
			ShowFailure();
		}
	}

	public override void _ExitTree()
	{
		// Before anything else leaves the tree: a mod's worker is blocked in the
		// progress callback, and stopping late risks touching freed nodes.
		ModFrame.Stop();
	}

	/// <summary>
	/// Does nothing unless the PeldelixInstall singleton exists. Its play call takes the title
	/// name, and a non-empty reply is treated as a refusal and logged as a warning.
	/// </summary>
	private static void KeepInMemoryWhileAway()
	{
		if (!Engine.HasSingleton("PeldelixInstall"))
		{
			return;
		}

		var refusal = Engine.GetSingleton("PeldelixInstall").Call("play", Engine_Title.Active.Name).AsString();
		if (refusal.Length > 0)
		{
			GD.PushWarning("[android] the game is not kept in memory in the background: " + refusal);
		}
	}
	#endregion

	#region Android callbacks
	/// <summary>
	/// Focus loss or pause disables input devices, releases the controller, marks the guest away
	/// and cancels any pending pause. Regaining focus reverses this and may schedule a pause. Back
	/// is resolved by AndroidSystemKeys after diagnostic panels get first claim.
	/// </summary>
	public override void _Notification(int what)
	{
		if (what == NotificationApplicationFocusOut || what == NotificationApplicationPaused)
		{
			_focused = false;
			if (_input is not null)
			{
				_input.DevicesEnabled = false;
			}
			_guest?.ReleaseController();
			if (_guest is not null)
			{
				_guest.Away = true;
			}
			// Cancelled so a countdown started earlier cannot expire while the app is away.
			_pauseOnReturn = -1;
		}
		else if (what == NotificationApplicationFocusIn || what == NotificationApplicationResumed)
		{
			_focused = true;
			if (_input is not null)
			{
				_input.DevicesEnabled = true;
			}
			// Read before Away is cleared, so the pause policy sees that the guest really was
			// away.
			var wasAway = _guest?.Away ?? false;
			if (_guest is not null)
			{
				_guest.Away = false;
			}
			// A pause is scheduled only once the title UI exists. The delay lets the window settle
			// before PauseOnReturn presses Start.
			if (_ui is not null && AndroidSystemKeys.PauseOnReturn(
				    wasAway,
				    HostPanelUp,
				    GameInput.Playing,
				    GameInput.InOverlay,
				    BoardUp,
				    Engine_TitleGame.Active.InteractionDialogUp))
			{
				_pauseOnReturn = PauseOnReturnDelay;
			}
		}
		else if (what == NotificationWMGoBackRequest)
		{
			// An open diagnostic panel consumes Back first, and the game sees nothing.
			if (GetNodeOrNull<AndroidDiagnosticButtons>("AndroidDiagnosticButtons")?.CloseTop() == true)
				return;
			switch (AndroidSystemKeys.Back(
				_ui is not null,
				HostPanelUp,
				GameInput.Playing,
				GameInput.InOverlay,
				BoardUp,
				Engine_TitleGame.Active.InteractionDialogUp))
			{
				case AndroidBack.Pause:
					// Playing: raise the pause menu (Start).
					GameInput.PressOnce(16u);
					break;
				case AndroidBack.BackOut:
					// A shop or the evolve ceremony consumes this as Cancel,
					// as on the keyboard's Escape path.
					GameInput.PressOnce(8192u);
					break;
				// Photo mode takes precedence; otherwise the title handles the close request.
				case AndroidBack.ClosePanel:
					if (GamePhotoMode.Active)
					{
						GamePhotoMode.RequestBack();
					}
					else
					{
						Engine_TitleGame.Active.RequestBack();
					}
					break;
			}
		}
	}

	/// <summary>
	/// Counts down the pause requested on focus return and presses Start once
	/// it expires while the window has focus.
	/// </summary>
	private void PauseOnReturn(double delta)
	{
		// The countdown only runs while both the host flag and the window have focus. At 60 fps
		// the 0.3 s delay expires after about 18 to 19 frames.
		if (_pauseOnReturn < 0 || !_focused || !GetWindow().HasFocus())
		{
			return;
		}
		_pauseOnReturn -= delta;
		if (_pauseOnReturn >= 0)
		{
			return;
		}
		// The policy is checked again at expiry because the game may have changed screens during
		// the countdown. The countdown stays negative afterwards, so Start is pressed at most
		// once.
		if (AndroidSystemKeys.PauseOnReturn(
			    true,
			    HostPanelUp,
			    GameInput.Playing,
			    GameInput.InOverlay,
			    BoardUp,
			    Engine_TitleGame.Active.InteractionDialogUp))
		{
			GameInput.PressOnce(16u);
		}
	}

	/// <summary>A front-end panel owns Back: the cancel queue is its code.</summary>
	private static bool HostPanelUp =>
		GamePhotoMode.Active || Engine_TitleGame.Active.InteractionOwnsDevices;

	/// <summary>The quest, cricket or dialog board owns Back (on any thread).</summary>
	private static bool BoardUp => Engine_TitleGame.Active.InteractionBoardUp;
	#endregion

	#region Instance
	/// <summary>
	/// A mount of zero files is treated as a failure, not as success.
	/// </summary>
	private void OnMounted(int count)
	{
		_assetsReady = count > 0;
		if (!_assetsReady)
		{
			OnMountFailed("No files were mounted from game_root");
		}
	}

	private void OnMountFailed(string reason) => Fail(new InvalidDataException(reason));

	/// <summary>
	/// Runs once per session. GameInput feeds controller state to the guest and starts enabled only
	/// if the app is focused. If the title UI node is null or not an IGameTitleUi, _ui stays null
	/// and FollowFrontEnd does nothing.
	/// </summary>
	private void AttachFrontEnd()
	{
		if (_frontEndAttached || _guest is null)
		{
			return;
		}

		_frontEndAttached = true;
		_input = new GameInput
		{
			Name = "GameInput",
			ControllerStateSink = _guest.PublishController,
			DevicesEnabled = _focused,
		};
		AddChild(_input);
		_uiNode = Engine_TitleGame.Active.CreateUi();
		_ui = _uiNode as IGameTitleUi;
		if (_uiNode is not null)
		{
			AddChild(_uiNode);
		}
		// A local copy, so the photo-mode and session-node callbacks keep setting Held on this
		// session.
		var guest = _guest;
		AddChild(new GamePhotoMode { Name = "PhotoMode", HoldGuest = held => guest.Held = held });
		Engine_TitleGame.Active.AddSessionNodes(this, held => guest.Held = held);

		// Everything a first play builds is paid here, in the normal boot,
		// instead of inside the Continue click's completion frame.
		(_uiNode as IAndroidMenuPrebuild)?.PrebuildMenuNow();
	}

	/// <summary>
	/// When the guest reports a front end, the UI follows its screen and slide. The UI is revealed
	/// when ShouldReveal says so, and concealed only when it also should not stay revealed;
	/// otherwise it is left as it is. The phase text follows the front end only until a world
	/// exists.
	/// </summary>
	private void FollowFrontEnd()
	{
		if (_ui is null)
		{
			return;
		}

		var found = HostBridge.TryGetFrontEnd(
			out var screen,
			out var state,
			out var canPressA,
			out var cursor,
			out var slide,
			out var slideCount);
		if (found)
		{
			_ui.FollowGuest(screen, slide);
		}

		var guiUp = HostBridge.FrontEndGuiIsUp;
		var reveal = InteractiveFrontEndPolicy.ShouldReveal(found, screen, guiUp, canPressA, _ui.HasInGameUi);
		if (reveal)
		{
			_ui.Reveal();
		}
		else if (!InteractiveFrontEndPolicy.StaysRevealed(_ui.IsRevealed, guiUp, _ui.HasInGameUi))
		{
			_ui.Conceal("native guest has no visible interactive UI");
		}
		_frontEnd = new FrontEndSample(
			found,
			screen,
			state,
			canPressA,
			cursor,
			slide,
			slideCount,
			guiUp,
			reveal);
		if (_world is null)
		{
			_phase = InteractiveFrontEndPolicy.Status(found, screen, guiUp, canPressA);
		}
	}

	/// <summary>
	/// Builds the failure overlay on canvas layer 100, above lower layers. The panel starts hidden
	/// and ignores the mouse, so touches pass through it.
	/// </summary>
	private void BuildStatusOverlay()
	{
		var layer = new CanvasLayer { Name = "AndroidBootStatus", Layer = 100 };
		AddChild(layer);
		_statusPanel = new PanelContainer
		{
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		_statusPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center, Control.LayoutPresetMode.KeepSize);
		_statusPanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
		{
			BgColor = new Color(0, 0, 0, 0.85f),
			ContentMarginLeft = 28,
			ContentMarginRight = 28,
			ContentMarginTop = 20,
			ContentMarginBottom = 20,
			CornerRadiusTopLeft = 8,
			CornerRadiusTopRight = 8,
			CornerRadiusBottomLeft = 8,
			CornerRadiusBottomRight = 8,
		});
		_status = new Label
		{
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(760, 0),
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		_status.AddThemeFontSizeOverride("font_size", 22);
		_statusPanel.AddChild(_status);
		layer.AddChild(_statusPanel);
	}

	/// <summary>
	/// Resetting the size to zero lets the panel shrink to its content before centring. For a
	/// 1920x1080 view and a minimum of 816x200 (the 760 label width plus 28 px margins on each
	/// side), the panel lands at (552, 440).
	/// </summary>
	private void ShowFailure()
	{
		if (_status is null || _statusPanel is null)
		{
			return;
		}

		_status.Text = AndroidFailureText.For(_failure, Engine_Title.Active.Name);
		_statusPanel.Visible = true;
		_statusPanel.Size = Vector2.Zero;
		var minimum = _statusPanel.GetCombinedMinimumSize();
		_statusPanel.Position = (GetViewport().GetVisibleRect().Size - minimum) / 2;
	}

	/// <summary>
	/// Only the first error is kept and logged. Later calls return immediately without printing
	/// anything.
	/// </summary>
	private void Fail(Exception error)
	{
		if (_failure.Length != 0)
		{
			return;
		}

		_failure = error.ToString();
		_phase = "Android startup/presentation failed";
		GD.PrintErr("[android] " + error);
	}

	/// <summary>
	/// Resets the cadence and snapshots phase and failure even when there is no writer. Everything
	/// is read on the main thread, and only serialization is posted to the writer.
	/// </summary>
	private void SaveStatus()
	{
		_statusAge = 0;
		_statusPhase = _phase;
		_statusFailure = _failure;
		var writer = _statusWriter;
		if (writer is null) return;
		// Every diagnostic read happens here, on the main thread the session
		// and passes mutate; the writer thread only serializes the values.
		try
		{
			var viewport = GetViewport();
			var size = viewport.GetVisibleRect().Size;
			var texture = viewport.GetTexture().GetSize();
			// Falls back to 1.0 when the project defines no 3D scale.
			var source3DScale = (float)ProjectSettings.GetSetting("rendering/scaling_3d/scale", 1.0f);
			var stretch = viewport.GetStretchTransform().Scale;
			// Combines the visible size, the canvas stretch and the current 3D scale into the size
			// the scaled render is expected to have.
			var expectedSize = AndroidRenderScale.ExpectedSize(
				size,
				stretch,
				viewport.Scaling3DScale);
			var audio = _audio?.GetNodeOrNull<Engine_AudioOutput>("AudioOutput");
			var counters = Engine_RenderStats.Of(viewport);
			var nested = _assets?.NestedBankCache;
			// Queried on the first save only and reused from the cached field afterwards.
			var godotVersion = _godotVersion ??= Engine.GetVersionInfo()["string"].AsString();
			var renderingMethod = _renderingMethod ??= RenderingServer.GetCurrentRenderingMethod();
			var root = GetTree().Root;
			var report = new
			{
				schema = 1,
				updatedUtc = DateTime.UtcNow.ToString("O"),
				phase = _phase,
				failure = _failure,
				godotVersion,
				renderingMethod,
				postFx = Engine_PostFxParams.Mode,
				presentation = new
				{
					maxFps = Engine.MaxFps,
					vsync = DisplayServer.WindowGetVsyncMode().ToString(),
					targetFps = Engine_PresentationPolicy.TargetFps(true),
					budgetMs = Engine_PresentationPolicy.BudgetMs(true),
					note = "App-level presentation settings; Android compositor/display may still pace output; target is diagnostic, not a cap",
				},
				render = new
				{
					windowWidth = root.Size.X,
					windowHeight = root.Size.Y,
					visibleWidth = size.X,
					visibleHeight = size.Y,
					textureWidth = texture.X,
					textureHeight = texture.Y,
					textureNote = "Actual GetTexture().GetSize() 2D accessor; Window includes canvas stretch; not RenderingServer or internal 3D buffer size",
					meshLodThreshold = viewport.MeshLodThreshold,
					meshLodPixels = _meshLod.ConfiguredPixels,
					meshLodParityThreshold = _meshLod.ParityThreshold,
					projectScale = source3DScale,
					stretchX = stretch.X,
					stretchY = stretch.Y,
					scaling3DScale = viewport.Scaling3DScale,
					scaling3DMode = viewport.Scaling3DMode.ToString(),
					expectedWidth = expectedSize.X,
					expectedHeight = expectedSize.Y,
					expectedNote = "Expected dimensions before renderer rounding/alignment; not a GPU readback",
					renderBuffers = Engine_PostFxEffect.RenderBuffers,
					renderBuffersNote = "Actual active compositor RenderSceneBuffersRD internal/target sizes; detached scalar observation with capture UTC, not a GPU pixel readback",
					config = _runtimeConfig,
					configError = _renderScaleError,
				},
				applicationFocus = _focused,
				presentationFrames = _presentationFrames,
				assetsMounted = _assetsReady,
				fileCount = _assets?.FileCount ?? 0,
				nestedContainerCache = nested,
				nestedContainerCacheNote = "Process-wide BnkFileSystem nested cache; the budget bounds inflated containers only, memory-mapped containers are counted separately",
				guest = _guest?.Describe(),
				guestPlacement = _placement?.Report(),
				loadPlacement = _loadPlacement?.Report(),
				interactiveUi = _ui?.DescribeInteractiveUi(),
				frontEnd = DescribeFrontEnd(),
				controllerInput = _input?.DescribeControllerInput(),
				gameReleasedToWorld = _world is not null,
				worldBuildHeld = GameWorld.WorldBuildHeld,
				regionRetirement = _world?.RetirementStatus,
				entitiesReadyForRelease = _world?.Entities?.ReadyForRelease ?? false,
				heroStatus = _world?.Entities?.DescribeHero(),
				renderCounters = AndroidRenderCounters.Capture(counters),
				renderThread = RenderThreadStatus(),
				gpuPasses = new
				{
					debugChannel = _profiling?.DebugChannel ?? false,
					handshakePath = _profiling?.HandshakePath ?? string.Empty,
					gpuProfileArgumentVisible = _profiling?.GpuProfileArgumentVisible ?? false,
					passes = Engine_GpuPasses.Report(),
					note = "gpu_passes.available proves captured timestamps; managed arguments may omit packaged --gpu-profile; debug channel is startup opt-in",
				},
				audio = audio is null ? null : DescribeAudio(audio),
				texturePolicy = AndroidTextureUpload.Policy,
				texturesPrepared = AndroidTextureUpload.PreparedImages,
				textureUploads = AndroidTextureUpload.Uploads,
				texturePayloadNote = "Cumulative successful upload payload, including replacements; not live VRAM or driver allocation bytes",
				heroTextureCache = Engine_HeroTextureMorph.CacheMetrics,
				heroTextureCacheBoundary = "Current decoded dictionary top-level managed RGBA and composite texture references; excludes active callers, temporary Images and textures retained only by live materials; CompositesBuilt is cumulative",
				gpuTextureCache = new
				{
					hits = AndroidGpuTextureCache.Hits,
					misses = AndroidGpuTextureCache.Misses,
					invalid = AndroidGpuTextureCache.Invalid,
					payloadBytes = AndroidGpuTextureCache.PayloadBytes,
				},
				firstCompositesBuilt = false,
				controls = new
				{
					initialAttached = _touch?.ControlsEnabled == true,
					requestedContext = (_touch?.CurrentContext ?? 0).ToString(),
					touchMode = Engine_UiInputMode.Touch,
				},
				debugPanels = new
				{
					profiling = GetNodeOrNull<GamePerfOverlay>("GamePerfOverlay")?.Visible == true,
					timing = GetNodeOrNull<GameDevMenu>("GameDevMenu")?.IsOpen == true,
					dev = Diagnostics()?.Visible == true,
				},
				note = "Foreground controller and touch prototype; explicit movie skipping; guest teardown unsupported",
			};

			// The lambda captures the finished report object, and the writer serializes it with
			// StatusJson off the main thread.
			writer.Post(() => Engine_Json.Serialize(report, StatusJson));
		}
		catch (Exception error)
		{
			// A failure while collecting diagnostics is recorded. It changes _failure, so the
			// cadence sees a change on the next frame.
			Fail(error);
		}
	}
	#endregion

	#region Settings
	/// <summary>
	/// Returns null while the config path is unset or the file is gone. Otherwise it uses the
	/// values cached by LiveSettings, or reads the file when there are none.
	/// </summary>
	private object? RenderThreadStatus()
	{
		if (_runtimeConfig.Length == 0 || !File.Exists(_runtimeConfig))
		{
			return null;
		}
		var values = _liveValues ?? RuntimeConfig.ReadValues(_runtimeConfig);
		return new
		{
			active = AndroidRenderThread.Describe(values),
			lastSetError = _renderThreadError,
		};
	}

	/// <summary>
	/// An unready sink reports only ready = false. Otherwise output and guest counters come from
	/// HostBridge, and the two unused guest statistics are discarded.
	/// </summary>
	private object DescribeAudio(Engine_AudioOutput sink)
	{
		if (!sink.IsReady)
		{
			return new { ready = false };
		}

		HostBridge.AudioOutputStats(out var outputFrames, out var outputDropped, out var outputQueued);
		HostBridge.AudioStats(out var streams, out var guestFrames, out _, out var guestDropped, out _);
		return new
		{
			ready = true,
			mixRate = (int)AudioServer.GetMixRate(),
			speakerPairs = sink.SpeakerPairs,
			outputQueued,
			outputFrames,
			guestFrames,
			streams,
			guestDropped,
			outputDropped,
			guestFramesPerSecond = _audio?.GuestFramesPerSecond ?? 0d,
		};
	}

	/// <summary>
	/// Profiling options come from the user directory and the command line. The first callback
	/// exports the handshake and port before adding the debug server; the second adds frame start
	/// and end marker nodes.
	/// </summary>
	void ConfigureProfiling()
	{
		_profiling = AndroidProfilingOptions.Read(_userDirectory, OS.GetCmdlineArgs());
		_profiling.InstallFrameSampling(
			(handshake, _) =>
			{
				SetEnvironment("PELDELIX_DEBUG_HANDSHAKE", handshake);
				SetEnvironment("PELDELIX_DEBUG_PORT", "8787");
				AddChild(new GameDebugServer { Name = "GameDebugServer" });
			},
			() =>
			{
				AddChild(new Engine_FrameStartNode { Name = "FrameStart" });
				AddChild(new Engine_FrameEndNode { Name = "FrameEnd" });
			});
	}

	/// <summary>
	/// Does nothing until _runtimeConfig is set. Settings come from LiveSettings, cached unless the
	/// file stamp changed or force is set. Read, access and argument errors are caught here and
	/// logged once per distinct message; any other exception reaches Fail through
	/// RefreshStatusSettings.
	/// </summary>
	private void RefreshRenderScale(bool force = false)
	{
		if (_runtimeConfig.Length == 0)
		{
			return;
		}

		try
		{
			var settings = LiveSettings(force);
			// The frame cap is written and logged only when it differs from the current value, and
			// 0 is logged as off.
			var targetFps = AndroidIdlePower.FrameCap(settings.MaxFps);
			if (Engine.MaxFps != targetFps)
			{
				Engine.MaxFps = targetFps;
				GD.Print("[android] frame cap " + (targetFps == 0 ? "off" : targetFps + " fps"));
			}
			// Scale the root 3D viewport only. Content viewports include the
			// UI/canvas, so stretch its source decoupled (docs/scaling.md).
			var canvasLayout = AndroidCanvasResolution.Apply(
					GetTree().Root,
					Engine_PeldelixConfig.Bool(
						Engine_PeldelixConfig.Read(out _),
						"android_canvas_layout_size",
						false),
					out var stretch,
					out var physical);
			// Scales only the root viewport's 3D render. On the mobile renderer it switches to
			// bilinear scaling first, and it logs only when Apply reports a change.
			if (_renderScale.Apply(
				    settings,
				    scale =>
				    {
					    var viewport = GetViewport();
					    if (RenderingServer.GetCurrentRenderingMethod() == "mobile"
						    && viewport.Scaling3DMode != Viewport.Scaling3DModeEnum.Bilinear)
					    {
						    viewport.Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear;
					    }
					    viewport.Scaling3DScale = scale;
				    },
				    scale => AndroidCanvasResolution.WorldScale(
					    scale,
					    stretch,
					    canvasLayout)))
			{
				GD.Print($"[android] root world render scale {_renderScale.Applied:P0}; "
					+ "canvas/UI viewports unchanged");
			}
			// Colour format on the ROOT viewport only.
			ApplyTextureSampling(GetViewport(), settings);
			ApplyColourBuffer(GetViewport(), settings);
			AndroidOpaqueOrder.ApplyFrontToBack(Engine_PeldelixConfig.Bool(
				Engine_PeldelixConfig.Read(out _),
				"android_opaque_front_to_back",
				false));
			AndroidEnginePatchSwitches.Apply(Engine_PeldelixConfig.Read(out _));
			ApplyCanvasLean(settings);
			_sunShadows.Apply(
				Engine_PeldelixConfig.Read(out _),
				GetTree().Root);
			// LOD threshold follows the physical root axes reported above.
			// Canvas scale is excluded.
			var lodViewport = GetViewport();
			var projectScale = (float)ProjectSettings.GetSetting("rendering/scaling_3d/scale", 1.0f);
			// Uses the physical root size reported by the canvas resolution step, so canvas
			// stretch does not affect the LOD threshold.
			if (_meshLod.Apply(
				    settings.MeshLodPixels,
				    physical.X,
				    physical.Y,
				    projectScale,
				    threshold => lodViewport.MeshLodThreshold = threshold))
			{
				GD.Print($"[android] root mesh LOD threshold {_meshLod.ParityThreshold}; "
					+ $"physical root {physical}, project scale {projectScale}; "
					+ "visibility ranges unchanged");
			}
			// Reached only after every step succeeded, clearing any earlier error message.
			_renderScaleError = string.Empty;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// The log prints only when the message differs from the last one, so a persistent
			// error does not repeat every second.
			if (_renderScaleError != e.Message) GD.Print("[android] render scale config read failed: " + e.Message);
			_renderScaleError = e.Message;
		}
	}

	/// <summary>
	/// Returns the cached settings unless the stamp says to reread or force is set. The cache is
	/// cleared before reading, so a failed read leaves nothing stale. The new values, stamp and
	/// settings are stored together only after parsing succeeds.
	/// </summary>
	private GameWindowSettings LiveSettings(bool force)
	{
		var file = AndroidConfigStamp.Of(_runtimeConfig);
		if (_liveSettings is { } current && !AndroidConfigStamp.Reread(_liveStamp, file, force))
		{
			return current;
		}
		_liveSettings = null;
		_liveValues = null;
		if (!File.Exists(_runtimeConfig))
			throw new FileNotFoundException(
				"Live render-scale configuration is unavailable", _runtimeConfig);

		var values = RuntimeConfig.ReadValues(_runtimeConfig);
		var settings = AndroidRenderScale.SettingsOf(values, _runtimeConfig);
		_liveValues = values;
		_liveStamp = file;
		_liveSettings = settings;
		return settings;
	}

	/// <summary>Applied only when the setting changes.</summary>
	private void ApplyCanvasLean(GameWindowSettings settings)
	{
		// The nullable field starts null and never equals a bool, so the first refresh always
		// applies and logs the setting.
		if (_canvasLeanSetting == settings.CanvasLean)
		{
			return;
		}
		_canvasLeanSetting = settings.CanvasLean;
		Engine_CanvasLean.Enabled = settings.CanvasLean;
		GD.Print("[android] canvas_lean " + (settings.CanvasLean ? "on" : "off"));
	}

	/// <summary>
	/// The game UI's own CanvasLayer. The host also owns a touch layer, so a
	/// <c>GetNodeOrNull</c> by name would return the wrong node.
	/// </summary>
	private CanvasLayer? UiLayer()
	{
		// Reuses the cached layer while Godot still considers it valid. Otherwise it looks for
		// UiLayer under the game UI node, which yields null until the front end is attached.
		if (_uiLayer is not null && GodotObject.IsInstanceValid(_uiLayer))
		{
			return _uiLayer;
		}
		return _uiLayer = _uiNode is not null && GodotObject.IsInstanceValid(_uiNode)
			? _uiNode.GetNodeOrNull<CanvasLayer>("UiLayer")
			: null;
	}

	/// <summary>Switches the root viewport's 2D HDR colour buffer when the setting changes.</summary>
	private static void ApplyColourBuffer(Viewport viewport, GameWindowSettings settings)
	{
		// Written and logged only when the setting differs from the viewport.
		if (viewport.UseHdr2D != settings.Hdr2D)
		{
			viewport.UseHdr2D = settings.Hdr2D;
			GD.Print("[android] world colour buffer "
				+ (settings.Hdr2D ? "RGBA16F" : "RGB10A2, canvas RGBA8"));
		}
	}

	/// <summary>
	/// Mipmap bias follows the render scale; anisotropic filtering follows the
	/// configured level.
	/// </summary>
	private static void ApplyTextureSampling(Viewport viewport, GameWindowSettings settings)
	{
		// Scales below 1 push the bias up by -log2(scale), and scales of 1 or more add nothing. At
		// scale 0.5 with a configured bias of -0.5, the result is 1 - 0.5 = 0.5. The 0.001
		// tolerance avoids rewrites caused by float noise.
		var bias = -MathF.Log2(MathF.Min(viewport.Scaling3DScale, 1f)) + settings.MipmapBias;
		if (MathF.Abs(viewport.TextureMipmapBias - bias) > 0.001f)
		{
			viewport.TextureMipmapBias = bias;
			GD.Print($"[android] texture mip bias {bias:0.00} at render scale {viewport.Scaling3DScale:P0}");
		}

		var clamped = settings.Anisotropic;
		// Rounds down to the nearest supported level: 12 becomes 8x, 3 becomes 2x, and 1 or less
		// disables filtering.
		var level = clamped >= 16
			? Viewport.AnisotropicFiltering.Anisotropy16X
			: clamped >= 8
				? Viewport.AnisotropicFiltering.Anisotropy8X
				: clamped >= 4
					? Viewport.AnisotropicFiltering.Anisotropy4X
					: clamped >= 2
						? Viewport.AnisotropicFiltering.Anisotropy2X
						: Viewport.AnisotropicFiltering.Disabled;
		if (viewport.AnisotropicFilteringLevel != level)
		{
			viewport.AnisotropicFilteringLevel = level;
			GD.Print($"[android] anisotropic filtering {level}");
		}
	}

	// Managed SetEnvironmentVariable does not reach native getenv without this.
	private static void SetEnvironment(string name, string value)
	{
		// The managed variable is always set. The native setenv runs only on Android.
		System.Environment.SetEnvironmentVariable(name, value);
		if (Engine_Platform.IsAndroid && setenv(name, value, 1) != 0)
		{
			// Inside _Ready this exception lands in Fail and stops setup.
			throw new InvalidOperationException($"Android setenv failed for {name}");
		}
	}
	#endregion

	#region StatusJson
	/// <summary>
	/// Indented file output for Android diagnostics that tolerates NaN and
	/// infinity in floating-point values.
	/// </summary>
	private static readonly JsonSerializerOptions StatusJson = new()
	{
		WriteIndented = true,
		NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
	};
	#endregion
}
