/*
 * Runs a Mage Dice pub game inside a Godot node. On _Ready it finds the game data, mounts the
 * files if needed and loads the SWF scene UI. It then builds the game from a command sink, a timer
 * and a seeded random source, and applies localization, settings, overrides and the player profile
 * before starting the game. Each frame, _Process advances the game through the shared driver,
 * advances the scene UI, fits the stage to the window and refreshes a diagnostic label. The
 * session properties read the command sink and stay false until loading has succeeded. Environment
 * variables can turn on autoplay, force reel results, pick the variant and log the board once a
 * second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Peldelix.Assets;
using Peldelix.Textures;

namespace Peldelix.Titles.Fable2.PubGames.MageDice;

/// <summary>
/// Pub Games &gt; Mage Dice, loaded from the game's own public catalog.
/// </summary>
public partial class MageDiceHost : Node, IPubGameSession
{
	public const string GameName = "Magedice";
	public const int Unset = -1;

	private MageDice _game;
	private Player _human;
	private Node2D _view;
	private Label _status;
	private PubStopwatchTimer _timer;
	private PubGameCommandSink _commands;
	private MageDiceOverlayManager _overlays;
	private SwfSceneUi _sceneUi;
	private IPubClip _root;
	/// <summary>
	/// Seconds and frames counted since the last FPS update; _fps keeps the last rate computed from
	/// them.
	/// </summary>
	private double _fpsAccumulator;
	private int _fpsFrames;
	private double _fps;
	/// <summary>
	/// Set only after Load succeeds; it gates _Process and the IsFinished, ReloadRequested and
	/// TutorialRequested properties.
	/// </summary>
	private bool _ready;
	private bool _failed;
	/// <summary>
	/// Used until LoadSceneUi replaces it with the scene's own stage size.
	/// </summary>
	private Vector2 _stageSize = new(640f, 462f);
	private readonly PubGameShot _shot = new();
	private readonly PubGameDriver _driver = new();

	[Export] public string GameRoot { get; set; } = "assets/game";
	[Export] public string Language { get; set; } = "en";
	/// <summary>
	/// A value of -1 here, in Skin or in BuyIn keeps whatever the settings files chose;
	/// ApplySettings overrides only values other than -1.
	/// </summary>
	[Export] public int AiPlayers { get; set; } = -1;
	[Export] public int Skin { get; set; } = -1;
	[Export] public string Variant { get; set; } = "CowAndCorset1";
	[Export] public int BuyIn { get; set; } = -1;
	[Export] public int StartingGold { get; set; } = 2000;
	[Export] public bool ShowDiagnostics { get; set; } = true;
	/// <summary>
	/// Zero means no fixed seed; ResolveSeed then uses the current UTC tick count.
	/// </summary>
	[Export] public ulong Seed { get; set; }

	public PubGameSeed Profile { get; set; }

	/// <summary>
	/// Read once in Load, when it is copied into the command sink's Forward, so it must be assigned
	/// before the node enters the tree.
	/// </summary>
	public IPubGameHost Guest { get; set; }

	public MageDice Game
		=> _game;

	public SwfSceneUi SceneUi
		=> _sceneUi;

	public override void _Notification(int what)
		=> _sceneUi?.ReleaseOnPredelete(what);

	public override void _Ready()
	{
		// Registered before any scene content is loaded.
		Engine_TexEnhance.EnsureRegistered();

		_view = new();
		AddChild(_view);
		_status = new()
		{
			Position = new(8f, 8f),
			Visible = ShowDiagnostics
		};
		AddChild(_status);

		// On failure the label is shown even when ShowDiagnostics is off, so the reason stays
		// visible.
		if (!Load())
		{
			string message = $"mage dice not found under {GameRoot}";
			_status.Text = message;
			_status.Visible = true;
			GD.PushWarning($"[pubgame] {message}");
			
			_failed = true;
			return;
		}

		_ready = true;
	}

	private bool Load()
	{
		string root = ResolveRoot();
		PubGamesSet gameSet = PubGamesCatalog.Discover(root);
		// string.Contains is ordinal and case-sensitive, so only names containing lowercase
		// "magedice" match, and the first match wins.
		PubGameEntry game = gameSet?.Games.FirstOrDefault(g => g.Name.Contains("magedice"));
		if (gameSet is null || game is null) { return false; }

		// The scene UI has to load before the game is built, because the game is constructed with
		// its root clip.
		if (!LoadSceneUi(root)) { return false; }

		_timer = new();
		PubRandom random = new(ResolveSeed());
		_commands = new()
		{
			Forward = Guest
		};
		_game = new(_commands, _timer, random, _root);

		// Localization, then settings, then the profile: the profile's ApplyAfterSettings runs
		// once the settings and overrides are already in place.
		LoadLocalization(gameSet, game);
		List<string> applied = ApplySettings(gameSet, game);
		GD.Print($"[pubgame] settings: {string.Join(", ", applied)}");
		WarnIfTableMissing(applied);

		PubGameSeed seed = Profile ?? PubGameSeed.Default(StartingGold);
		_human = seed.CreateHuman(_game);
		seed.ApplyAfterSettings(_game);
		// The overlay manager is attached before Initialize and Run.
		_overlays = new(_game, _root);
		_game.OverlayManager = _overlays;
		_game.Initialize();
		_game.Run();
		// Set PELDELIX_MAGEDICE_AUTOPLAY=1 to let the game play itself.
		if (System.Environment.GetEnvironmentVariable("PELDELIX_MAGEDICE_AUTOPLAY") == "1")
		{
			_game.AutoPlay = true;
			GD.Print("[pubgame] autoplay on (PELDELIX_MAGEDICE_AUTOPLAY)");
		}
		// PELDELIX_MAGEDICE_FORCE="3,3,2" pins the reels.
		string forced = System.Environment.GetEnvironmentVariable("PELDELIX_MAGEDICE_FORCE") ?? string.Empty;
		if (forced.Length != 0)
		{
			List<int> reels = new();
			// Tokens that do not parse are dropped without warning, so "3,x,2" forces [3 2].
			foreach (string token in forced.Split(',', StringSplitOptions.RemoveEmptyEntries))
			{
				if (int.TryParse(token.Trim(), out int index)) { reels.Add(index); }
			}
			// Called even when no token parsed, for example with ",,", which passes an empty list.
			_game.ForceReels(reels);
			GD.Print($"[pubgame] forcing reels [{string.Join(" ", reels)}]");
		}

		GD.Print($"[pubgame] {game.Name} from {gameSet.Root}: " +
			$"scene {_sceneUi.ScenePath}, {_stageSize.X:0}x{_stageSize.Y:0} stage, " +
			$"variant '{_game.VariantName}', {_game.Variant.GameType} reels");
		return true;
	}

	/// <summary>
	/// Mounts the game's files when they are not mounted yet, then loads the scene UI under the view.
	/// </summary>
	private bool LoadSceneUi(string root)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		// When the shared asset service has not mounted anything, the game's files are mounted
		// here.
		if (Engine_GameAssets.Instance is not { IsMounted: true })
		{
			// Standalone run: mount the game's files here.
			string gameRoot = PubGamesCatalog.ResolveRoot(root);
			// An empty resolved root means the catalog found no game folder, so the given root is
			// mounted as is.
			BnkFileSystem.Mount(gameRoot.Length != 0 ? gameRoot : root);
			Engine_SwfAssets.EnsureLoaders();
		}
		double mounted = stopwatch.Elapsed.TotalMilliseconds;
		_sceneUi = SwfSceneUi.Load(GameName);
		if (_sceneUi is null) { return false; }
		double loaded = stopwatch.Elapsed.TotalMilliseconds;
		_view.AddChild(_sceneUi.Node);
		_root = _sceneUi.Root;
		_stageSize = _sceneUi.StageSize;
		// The three times are mounting, loading plus instantiating, and adding to the tree.
		GD.Print($"[pubgame] scene ui: mount {mounted:0} ms, load+instantiate {loaded - mounted:0} ms, " +
			$"in tree {stopwatch.Elapsed.TotalMilliseconds - loaded:0} ms");
		return true;
	}

	private List<string> ApplySettings(PubGamesSet set, PubGameEntry game)
	{
		// A missing file yields null, and parse diagnostics are discarded.
		PubGameSettings catalog = File.Exists(set.SettingsPath) ? PubGamesText.ParseSettings(File.ReadAllBytes(set.SettingsPath), out _) : null;
		string perGame = Path.Combine(game.Folder, "settings.xml");
		PubGameSettings file = File.Exists(perGame) ? PubGamesText.ParseSettings(File.ReadAllBytes(perGame), out _) : null;
		string variant = System.Environment.GetEnvironmentVariable("PELDELIX_MAGEDICE_VARIANT") ?? string.Empty;
		// A non-empty PELDELIX_MAGEDICE_VARIANT takes precedence over the Variant export.
		_game.VariantName = variant.Length != 0 ? variant : Variant;
		// MageDiceConfig.Apply returns the list of applied entries; each export override below
		// adds an "override ..." entry to it.
		var applied = MageDiceConfig.Apply(_game, catalog, file);
		if (AiPlayers != -1)
		{
			_game.NumberOfAIPlayers = AiPlayers;
			applied.Add($"override numberOfAIPlayers={AiPlayers}");
		}
		if (Skin != -1)
		{
			_game.SkinIndex = Skin;
			applied.Add($"override skinIndex={Skin}");
		}
		if (BuyIn != -1)
		{
			_game.BuyIn = BuyIn;
			applied.Add($"override buyIn={BuyIn}");
		}
		return applied;
	}

	/// <summary>
	/// Flags every setting whose table this game's settings.xml does not define.
	/// </summary>
	private static void WarnIfTableMissing(List<string> applied)
	{
		foreach (string entry in applied)
		{
			if (!entry.EndsWith("(NOT IN FILE)", StringComparison.Ordinal)) { continue; }
			// Strips the marker suffix, so "foo(NOT IN FILE)" is reported as "foo".
			string table = entry[..^"(NOT IN FILE)".Length];
			GD.PushWarning($"[pubgame] {table} is not a table in this game's settings.xml; playing the file's defaults instead");
		}
	}

	private ulong ResolveSeed()
		=> Seed == 0 ? (ulong)DateTime.UtcNow.Ticks : Seed;

	/// <summary>
	/// Prefers an explicit path, then the canonical game-data roots, then the inspector value relative to the
	/// running executable.
	/// </summary>
	private string ResolveRoot()
	{
		// A rooted GameRoot is used only if the catalog can resolve it; otherwise the known data
		// roots are tried, then GameRoot beside the executable, and finally GameRoot unchanged.
		if (Path.IsPathRooted(GameRoot) && PubGamesCatalog.ResolveRoot(GameRoot).Length != 0)
		{
			return GameRoot;
		}
		string found = Engine_GameData.ResolveWhere(candidate => PubGamesCatalog.ResolveRoot(candidate).Length != 0);
		if (found.Length != 0) { return found; }

		string executableDirectory = Path.GetDirectoryName(OS.GetExecutablePath()) ?? string.Empty;
		string sideBySide = Path.Combine(executableDirectory, GameRoot);
		return Directory.Exists(sideBySide) ? sideBySide : GameRoot;
	}
	
	private void LoadLocalization(PubGamesSet set, PubGameEntry game)
	{
		List<string> files = new();
		// Shared strings are set first and the game's own strings after them, so a key present in
		// both ends with the game's value.
		if (set.SharedLocalization.TryGetValue(Language, out string shared)) { files.Add(shared); }
		if (game.Localization.TryGetValue(Language, out string local)) { files.Add(local); }

		foreach (string path in files.Where(File.Exists))
		{
			Dictionary<string, string> strings = PubGamesText.ParseLocalization(File.ReadAllBytes(path), out _);
			// A file that fails to parse is skipped, and the other file still loads.
			if (strings is null) { continue; }
			foreach ((string key, string message) in strings)
			{
				_game.Localizer.SetString(key, message);
			}
		}
	}

	public override void _Process(double delta)
	{
		if (!_ready) { return; }

		// The driver advances the game before the pad is read, so the readout shows this frame's
		// input state.
		_driver.Advance(_game, delta, this);
		// The game's own pad state is used when present; otherwise the keyboard pad is read.
		GamePad pad = _game.Pad ?? _game.Input.GetKeyboardPadState();
		_sceneUi?.Advance(delta);
		Fit();
		Report(delta, pad);
		_shot.Tick(this);
	}

	/// <summary>
	/// Scales the stage to the visible window.
	/// </summary>
	private void Fit()
		=> PubGameStageFit.Apply(_view, GetViewport().GetVisibleRect().Size, _stageSize);

	public bool IsFinished => _ready && _commands.GameOverIssued;

	public bool ReloadRequested => _ready && _commands.ReloadRequested;

	public bool TutorialRequested => _ready && _commands.TutorialRequested;

	public bool Failed => _failed;

	PubGame IPubGameSession.Game => _game;

	private void Report(double delta, GamePad pad)
	{
		if (!ShowDiagnostics) { return; }

		_fpsAccumulator += delta;
		_fpsFrames++;
		// Updated about once a second: 60 frames over 1.0083 s gives roughly 59.5 fps, and then
		// both counters reset.
		if (_fpsAccumulator >= 1.0)
		{
			_fps = _fpsFrames / _fpsAccumulator;
			_fpsAccumulator = 0.0;
			_fpsFrames = 0;
			if (System.Environment.GetEnvironmentVariable("PELDELIX_MAGEDICE_LOG") == "1")
			{
				GameBoard logBoard = _game.GetBoard(0);
				List<string> symbols = new();
				// GameType is used as the reel count; a switch value outside ReelImages shows as
				// "-".
				for (int i = 0; i < _game.Variant.GameType; i++)
				{
					int images = logBoard.GetSwitch(i).Value;
					symbols.Add(images >= 0 && images < _game.Variant.ReelImages.Count
						? _game.Variant.ReelImages[images] : "-");
				}
				GD.Print($"[magedice] spin {_game.TotalSpins} [{string.Join(" ", symbols)}] " +
					$"bet {logBoard.CostPerSpin()} chips {_human.Chips} " +
					$"won {logBoard.Paid} chains {logBoard.Chains.Count} " +
					$"free {logBoard.FreeSpins}/{logBoard.TotalFreeSpins} mult x{logBoard.BonusMultiplier}");
			}
		}

		string device = PubGameInput.DeviceName;
		// While an overlay absorbs input, its footer replaces the board readout and the method
		// returns early.
		if (_overlays.AbsorbingInput)
		{
			// An open overlay owns the controls, so the readout is that overlay's footer and the running figures.
			_status.Text =
				$"{device}   {_fps:F1} fps\n" +
				(_overlays.NeedChipsShowing ? "not enough chips - A visits the bank  B cancels" :
				_overlays.HelpShowing ? "how to play  left/right pages  B closes" :
				_overlays.CashOutShowing ? "cash out - A confirms and ends the session" :
				_overlays.QuitShowing ? "quit? A confirms  B cancels" :
				_overlays.StandingsShowing ? "session stats - release RT or B closes" :
				_overlays.QuickTipsShowing ? "paytable - release LT or B closes" :
				_overlays.BankSubShowing ? $"left/right sets amount: {_overlays.SliderValue}   A confirms  B cancels" :
				$"bank: {_overlays.SelectedOption}   up/down  A selects  B closes") +
				$"\nchips {_human.Chips}  gold {_human.Gold}  debt {_human.Debt}";
			return;
		}
		// The readout uses board 0 and the same reel-to-symbol mapping as the log line.
		GameBoard board = _game.GetBoard(0);
		List<string> reels = new();
		for (int i = 0; i < _game.Variant.GameType; i++)
		{
			int images = board.GetSwitch(i).Value;
			reels.Add(images >= 0 && images < _game.Variant.ReelImages.Count
				? _game.Variant.ReelImages[images] : "-");
		}
		_status.Text =
			$"{device}   {_fps:F1} fps\n" +
			$"{_game.VariantName}  {_game.Variant.GameType} reels  skin {_game.SkinIndex}\n" +
			$"bet {board.CostPerSpin()} (x{board.BetMultiple})   chips {_human.Chips}\n" +
			$"reels [{string.Join(" ", reels)}]\n" +
			$"spin {_game.TotalSpins}  won {board.RunningPayout}  " +
			$"free {board.FreeSpins}/{board.TotalFreeSpins}  mult x{board.BonusMultiplier}\n" +
			$"A spins   left/right adjusts bet   Y bank   LT paytable   RT stats";
	}
}
