/*
 * Runs the Wizard's Tower pub game as a Godot node. _Ready builds a view node and a status label,
 * then Load finds the game in the discovered catalog, mounts assets, instantiates the SWF scene
 * and constructs the game around that scene's root clip. Load then layers localization and
 * settings, applies the exported overrides and the player profile, and starts the game. Each
 * frame, _Process advances the driver and the scene, letterboxes the stage into the window,
 * refreshes the diagnostics label and ticks the screenshot helper. The _ready flag gates both
 * _Process and the session properties, so nothing touches the game until Load has succeeded.
 */
namespace Peldelix.Titles.Fable2.PubGames.WizardsTower;

using Godot;
using Peldelix.Textures;
using Peldelix.Titles.Fable2.PubGames.Framework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RngRandom = Peldelix.Titles.Fable2.PubGames.Framework.PubRandom;

/// <summary>
/// Wizard's Tower on Godot: AS2 with its native rendering pass.
/// </summary>
public partial class WizardsTowerHost : Node, IPubGameSession
{
    /// <summary>
    /// Folder searched for the game set; ResolveRoot decides whether it is used as typed, replaced
    /// by a shared root, or placed beside the executable.
    /// </summary>
    [Export] public string GameRoot { get; set; } = "assets/game";

    [Export] public string Language { get; set; } = "en";

    /// <summary>
    /// Unset (-1) keeps the count from the settings files; any other value is written over it in
    /// ApplySettings.
    /// </summary>
    [Export] public int AiPlayers { get; set; } = -1;

    /// <summary>
    /// Zero means no chosen seed; ResolveSeed then uses the current UTC ticks.
    /// </summary>
    [Export] public ulong Seed { get; set; }

    /// <summary>
    /// Unset (-1) keeps the skin from the settings files.
    /// </summary>
    [Export] public int Skin { get; set; } = -1;

    /// <summary>
    /// Odds variant for the barrel, e.g. Ruby1 or Diamond1. The
    /// PELDELIX_WIZARDSTOWER_VARIANT environment variable takes precedence when set.
    /// </summary>
    [Export] public string Variant { get; set; } = "Ruby1";

    /// <summary>
    /// Buy-in override (-1 keeps the value from the settings files).
    /// </summary>
    [Export] public int BuyIn { get; set; } = -1;

    /// <summary>
    /// Only used when Profile is null, as the gold for the default profile.
    /// </summary>
    [Export] public int StartingGold { get; set; } = 2000;

    /// <summary>
    /// Sets the label's initial visibility and gates Report; a failed load shows the label
    /// regardless.
    /// </summary>
    [Export] public bool ShowDiagnostics { get; set; } = true;

    /// <summary>
    /// When null, Load builds a default profile from StartingGold; the profile is applied after
    /// settings, so its values win over them.
    /// </summary>
    public PubGameSeed? Profile { get; set; }

    /// <summary>
    /// The host that the game's commands are forwarded to.
    /// </summary>
    public IPubGameHost? Guest { get; set; }

    /// <summary>
    /// Created in Load only after the scene has loaded; stays null when loading fails.
    /// </summary>
    WizardsTower? _game;

    Player _human = null!;

    Node2D _view = null!;

    Label _status = null!;

    /// <summary>
    /// Placeholder stage size until LoadSceneUi replaces it with the scene's own size.
    /// </summary>
    Vector2 _stageSize = new(640, 462);

    PubStopwatchTimer _timer = null!;

    /// <summary>
    /// Receives the game's commands, forwards them to Guest, and its flags back IsFinished,
    /// ReloadRequested and TutorialRequested.
    /// </summary>
    PubGameCommandSink _commands = null!;

    /// <summary>
    /// Queried by Report to pick which overlay hint the label shows.
    /// </summary>
    WizardsTowerOverlayManager _overlays = null!;

    SwfSceneUi? _sceneUi;

    /// <summary>
    /// Root clip of the loaded scene, handed to the WizardsTower constructor.
    /// </summary>
    IPubClip _root = null!;

    readonly PubGameShot _shot = new();

    readonly PubGameDriver _driver = new();

    /// <summary>
    /// Seconds and frames accumulated toward the next FPS sample; both reset once a second has
    /// passed.
    /// </summary>
    double _fpsAccumulator;

    int _fpsFrames;

    double _fps;

    /// <summary>
    /// Set only after Load succeeds; until then _commands and _game are unassigned.
    /// </summary>
    bool _ready;

    bool _failed;

    public WizardsTower Game => _game!;

    public SwfSceneUi? SceneUi => _sceneUi;

    PubGame IPubGameSession.Game => _game!;

    /// <summary>
    /// Each flag short-circuits on _ready so _commands is not read before Load has assigned it.
    /// </summary>
    public bool IsFinished => _ready && _commands.GameOverIssued;

    public bool ReloadRequested => _ready && _commands.ReloadRequested;

    public bool TutorialRequested => _ready && _commands.TutorialRequested;

    public bool Failed => _failed;

    /// <summary>
    /// Scene name passed to SwfSceneUi.Load.
    /// </summary>
    public const string GameName = "Wizardstower";

    /// <summary>
    /// Sentinel for the int overrides that should keep the settings' value.
    /// </summary>
    public const int Unset = -1;

    public override void _Notification(int what)
    {
        // Let the scene release its hooks when this node is deleted.
        _sceneUi?.ReleaseOnPredelete(what);
    }

    public override void _Ready()
    {
        // Register the texture enhancement before the scene is instantiated.
        Engine_TexEnhance.EnsureRegistered();
        // The label is added after the view, so it draws over the scene.
        _view = new Node2D();
        AddChild(_view);

        _status = new Label
        {
            Position = new Vector2(8, 8),
            Visible = ShowDiagnostics,
        };
        AddChild(_status);

        // On failure _ready stays false, so _Process returns at once on every frame.
        if (!Load())
        {
            // Nothing to play: show the cause on screen and in the log.
            string reason = $"wizard's tower not found under {GameRoot}";
            _status.Text = reason;
            _status.Visible = true;
            GD.PushWarning($"[pubgame] {reason}");
            _failed = true;
            return;
        }

        _ready = true;
    }

    /// <summary>
    /// The catalog names the set's root and game folder, localization is the set's
    /// base text with the game's layered on top, settings resolve global then
    /// per-game, and the exported inputs (GameRoot, Language, AiPlayers, Seed, Skin,
    /// Variant, BuyIn) override them.
    /// </summary>
    bool Load()
    {
        string root = ResolveRoot();
        PubGamesSet? set = PubGamesCatalog.Discover(root);
        // Picks the first entry whose name contains "wizardstower", compared case-sensitively.
        PubGameEntry? game = set?.Games.FirstOrDefault(g => g.Name.Contains("wizardstower"));
        if (set == null || game == null)
        {
            return false;
        }

        // The scene must exist before the game is built, because the constructor needs its root
        // clip.
        if (!LoadSceneUi(root))
        {
            return false;
        }

        _timer = new PubStopwatchTimer();

        RngRandom random = new(ResolveSeed());
        // Guest is read once here; assigning it after _Ready does not reach the sink.
        _commands = new PubGameCommandSink { Forward = Guest };
        _game = new WizardsTower(_commands, _timer, random, _root);

        // Localization is loaded before settings, and settings before the profile, which gives
        // settings, then exported overrides, then profile as the precedence order.
        LoadLocalization(set, game);
        List<string> applied = ApplySettings(set, game);
        GD.Print("[pubgame] settings: " + string.Join(", ", applied));
        WarnIfTableMissing(applied);

        PubGameSeed? profile = Profile ?? PubGameSeed.Default(StartingGold);
        _human = profile.CreateHuman(_game);
        // Runs after ApplySettings so profile values replace anything the settings set.
        profile.ApplyAfterSettings(_game);

        // The overlay manager is created before Initialize and Run.
        _overlays = _game.CreateOverlayManager();
        _game.Initialize();

        _game.Run();

        // Only the exact value "1" turns autoplay on; the game logic gets the flag too if it
        // already exists after Run.
        if (System.Environment.GetEnvironmentVariable("PELDELIX_WIZARDSTOWER_AUTOPLAY") == "1")
        {
            _game.AutoPlay = true;
            if (_game.VGame != null)
            {
                _game.VGame.AutoPlay = true;
            }

            GD.Print("[pubgame] autoplay on (PELDELIX_WIZARDSTOWER_AUTOPLAY)");
        }

        GD.Print($"[pubgame] {game.Name} from {set.Root}: scene {_sceneUi!.ScenePath}, {_stageSize.X:0}x{_stageSize.Y:0} stage, variant '{_game.VariantName}', {_game.NumberOfRows} rows, {_game.RangeOfCards}x{_game.NumberOfCards} cards " +
            $"+ {_game.NumberOfHeroes} heroes");
        return true;
    }

    bool LoadSceneUi(string root)
    {
        // One stopwatch times three phases: mount, load plus instantiate, and insertion into the
        // tree.
        Stopwatch clock = Stopwatch.StartNew();

        // Mount the bnk tree ourselves when nothing upstream has, and make
        // sure the loaders are registered.
        if (Peldelix.Assets.Engine_GameAssets.Instance is not { IsMounted: true })
        {
            string data = PubGamesCatalog.ResolveRoot(root);
            // An empty resolved path falls back to mounting the unresolved root.
            Peldelix.Bnk.BnkFileSystem.Mount(data.Length != 0 ? data : root);
            Engine_SwfAssets.EnsureLoaders();
        }

        double mounted = clock.Elapsed.TotalMilliseconds;
        _sceneUi = SwfSceneUi.Load(GameName);
        if (_sceneUi == null)
            return false;

        double instantiated = clock.Elapsed.TotalMilliseconds;
        _view.AddChild(_sceneUi.Node);
        _root = _sceneUi.Root;
        _stageSize = _sceneUi.StageSize;

        GD.Print($"[pubgame] scene ui: mount {mounted:0} ms, " +
            $"load+instantiate {instantiated - mounted:0} ms, " +
            $"in tree {clock.Elapsed.TotalMilliseconds - instantiated:0} ms");
        return true;
    }

    /// <summary>
    /// The variant is set before WizardsTowerConfig.Apply reads the files; the AiPlayers, Skin and
    /// BuyIn overrides are written after it, so they win. Each applied value is recorded as a text
    /// entry for logging.
    /// </summary>
    List<string> ApplySettings(PubGamesSet set, PubGameEntry game)
    {
        // Global settings first, then the per-game file over it.
        PubGameSettings? global = File.Exists(set.SettingsPath)
            ? PubGamesText.ParseSettings(File.ReadAllBytes(set.SettingsPath), out string _)
            : null;
        string path = Path.Combine(game.Folder, "settings.xml");
        PubGameSettings? specific = File.Exists(path)
            ? PubGamesText.ParseSettings(File.ReadAllBytes(path), out string _)
            : null;

        // An empty environment value counts as unset, so the exported Variant is used instead.
        string variant = System.Environment.GetEnvironmentVariable("PELDELIX_WIZARDSTOWER_VARIANT") ?? string.Empty;
        _game!.VariantName = variant.Length != 0 ? variant : Variant;
        List<string> applied = WizardsTowerConfig.Apply(_game, global, specific);

        // Each override also appends an entry to the applied list, so the settings log shows it.
        if (AiPlayers != Unset)
        {
            _game.NumberOfAIPlayers = AiPlayers;
            applied.Add($"override numberOfAIPlayers={AiPlayers}");
        }

        if (Skin != Unset)
        {
            _game.SkinIndex = Skin;
            applied.Add($"override skinIndex={Skin}");
        }

        if (BuyIn != Unset)
        {
            _game.BuyIn = BuyIn;
            applied.Add($"override buyIn={BuyIn}");
        }

        return applied;
    }

    /// <summary>
    /// Warns about every applied entry that ends in "(NOT IN FILE)". The suffix is cut off, so
    /// "bonusTable (NOT IN FILE)" is reported as "bonusTable ".
    /// </summary>
    static void WarnIfTableMissing(List<string> applied)
    {
        foreach (string entry in applied)
        {
            if (entry.EndsWith("(NOT IN FILE)", System.StringComparison.Ordinal))
            {
                GD.PushWarning($"[pubgame] {entry[..^"(NOT IN FILE)".Length]} is not a table in this game's settings.xml; playing the file's defaults instead");
            }
        }
    }

    /// <summary>
    /// Seed 0 (the default) means no seed was chosen: a fresh deck order
    /// every time the game opens.
    /// </summary>
    ulong ResolveSeed()
    {
        // UtcNow.Ticks is never zero, so a time-based seed cannot collide with the "unset" meaning
        // of 0.
        return Seed == 0 ? (ulong)DateTime.UtcNow.Ticks : Seed;
    }

    /// <summary>
    /// An absolute root that resolves as typed, else the shared asset root
    /// where it resolves, else a folder beside the executable.
    /// </summary>
    string ResolveRoot()
    {
        // An absolute GameRoot is used only if the catalog can resolve it; otherwise the shared
        // asset root is tried, then a folder beside the executable, and finally GameRoot
        // unchanged.
        if (Path.IsPathRooted(GameRoot) &&
            PubGamesCatalog.ResolveRoot(GameRoot).Length != 0)
        {
            return GameRoot;
        }

        string shared = Core.Engine_GameData.ResolveWhere(
            candidate => PubGamesCatalog.ResolveRoot(candidate).Length != 0);
        if (shared.Length != 0)
        {
            return shared;
        }

        string fallback = Path.Combine(
            Path.GetDirectoryName(OS.GetExecutablePath()) ?? string.Empty,
            GameRoot);
        return Directory.Exists(fallback) ? fallback : GameRoot;
    }

    /// <summary>
    /// Base set first, then the wizardstower set's own layer.
    /// </summary>
    void LoadLocalization(PubGamesSet set, PubGameEntry game)
    {
        // Holds up to two files: the set's shared file for Language, then the game's own file.
        List<string> candidates = [];
        if (set.SharedLocalization.TryGetValue(Language, out string? shared))
        {
            candidates.Add(shared);
        }

        if (game.Localization.TryGetValue(Language, out string? local))
        {
            candidates.Add(local);
        }

        // Files that do not exist or fail to parse are skipped; the game's file is applied last,
        // so its keys are set after the shared ones.
        foreach (string path in candidates.Where(File.Exists))
        {
            Dictionary<string, string>? strings = PubGamesText.ParseLocalization(File.ReadAllBytes(path), out string _);
            if (strings == null)
            {
                continue;
            }

            foreach ((string key, string value) in strings)
            {
                _game!.Localizer.SetString(key, value);
            }
        }
    }

    public override void _Process(double delta)
    {
        if (!_ready)
        {
            return;
        }

        // The driver advances the game before the pad is read, so the pad reflects this frame's
        // state.
        _driver.Advance(_game!, delta, this);
        // Falls back to the keyboard-mapped pad when the game has no pad.
        GamePad pad = _game!.Pad ?? _game.Input.GetKeyboardPadState();
        _sceneUi?.Advance(delta);

        Fit();
        Report(delta, pad);
        _shot.Tick(this);
    }

    /// <summary>
    /// Letterbox the stage into the window so the authored coordinates land
    /// where they read.
    /// </summary>
    void Fit()
    {
        // Runs every frame so window resizes are picked up at once.
        PubGameStageFit.Apply(_view, GetViewport().GetVisibleRect().Size, _stageSize);
    }

    void Report(double delta, GamePad pad)
    {
        if (!ShowDiagnostics)
        {
            return;
        }

        _fpsAccumulator += delta;
        _fpsFrames++;
        // The FPS value is frames divided by elapsed time, e.g. 62 frames over 1.03 s gives about
        // 60.2.
        if (_fpsAccumulator >= 1.0)
        {
            _fps = _fpsFrames / _fpsAccumulator;
            _fpsAccumulator = 0;
            _fpsFrames = 0;

            // Logs the tower state once per FPS sample, and only when the variable is exactly "1".
            if (System.Environment.GetEnvironmentVariable("PELDELIX_WIZARDSTOWER_LOG") == "1")
            {
                GameLogic? logic = _game!.VGame;
                DeckOfCards? deck = _game.VDeck;
                if (logic != null && deck != null)
                {
                    GD.Print($"[wizardstower] hand {logic.HandsPlayed} row {logic.CurrentRow}/{deck.NumberOfRows} card {logic.CurrentCard} " +
                        $"offer {logic.CashOutValue} bonus x{deck.TotalBonus(logic.CurrentRow)} " +
                        $"gate {(logic.BurnCardUsed ? "spent" : "intact")} " +
                        $"chips {_human.Chips} gold {_human.Gold} " +
                        $"in {logic.Players[0].In} out {logic.Players[0].Out}");
                }
            }
        }

        string device = PubGameInput.DeviceName;

        // While an overlay holds input, the label shows the hint for the first overlay in this
        // chain that is showing, with the bank menu as the final case.
        if (_overlays.AbsorbingInput)
        {
            _status.Text = $"{device}   {_fps:F1} fps\n" + (
                _overlays.NeedChipsShowing ? "not enough chips - A visits the bank  B cancels"
                : _overlays.HelpShowing ? "how to play  left/right pages  B closes"
                : _overlays.CashOutShowing ? "cash out - A confirms and ends the session"
                : _overlays.QuitShowing ? "quit? A confirms  B cancels"
                : _overlays.StandingsShowing ? "session stats - release RT or B closes"
                : _overlays.QuickTipsShowing ? "tower odds - release LT or B closes"
                : _overlays.BankSubShowing ? $"left/right sets amount: {_overlays.SliderValue}   A confirms  B cancels"
                : $"bank: {_overlays.SelectedOption}   up/down  A selects  B closes")
                + $"\nchips {_human.Chips}  gold {_human.Gold}  debt {_human.Debt}";
            return;
        }

        GameLogic? game = _game!.VGame;
        DeckOfCards? deck2 = _game!.VDeck;
        // Shown while the game logic or deck has not been built yet.
        if (game == null || deck2 == null)
        {
            _status.Text = $"{device}   {_fps:F1} fps\nbuilding the tower";
            return;
        }

        // Row 1 means no card has been dealt in this hand, so no row is shown.
        string position = game.CurrentRow == 1
            ? "waiting to deal"
            : $"row {game.CurrentRow}/{deck2.NumberOfRows}" + (deck2.RowIsBusted(game.CurrentRow) ? "  BUSTED" : string.Empty);

        _status.Text =
            $"{device}   {_fps:F1} fps\n" +
            $"{_game.VariantName}  {deck2.RangeOfCards}x{deck2.NumberOfCards} cards + {deck2.NumberOfWarriors} heroes  skin {_game.SkinIndex}\n" +
            $"{position}   bet {game.Players[0].Stakes}   chips {_human.Chips}\n" +
            $"offer {game.CashOutValue}  bonus x{deck2.TotalBonus(game.CurrentRow)}  " +
            $"gate card {(game.BurnCardUsed ? "spent" : "intact")}\n" +
            $"hand {game.HandsPlayed}   " +
            (game.CurrentRow == 1 ? "A deals   left/right adjusts bet" : "A deals the next row   B takes the offer") +
            "   Y bank   LT odds   RT stats";
    }

}
