/*
 * KeystoneHost is a Godot node that finds the pub games data and builds the Keystone rules engine
 * with a command sink, a timer and a seeded random source. It then feeds the engine localization
 * and layered settings, loads the swf scene ui, and initializes and runs the game. Each frame,
 * _Process advances the driver and the scene ui, fits the view to the viewport and rewrites a
 * diagnostics label. The _ready flag gates all per-frame work and the session properties. Load's
 * order matters: the engine must exist before localization and settings are applied, and the scene
 * must be loaded before the overlays, which need its root clip.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

/// <summary>
/// Hosts Keystone: the rules engine plus its .swf scene ui.
/// </summary>
public partial class KeystoneHost : Node, IPubGameSession
{
    /// <summary>
    /// Sentinel that AiPlayers, Skin and BuyIn are compared against in ApplySettings; a knob left
    /// at -1 keeps whatever KeystoneConfig.Apply set.
    /// </summary>
    public const int Unset = -1;

    public const string GameName = "Keystone";

    /// <summary>
    /// Load hides every root child found at this depth, but only after the game has run.
    /// </summary>
    public const int UnresolvedLightingDepth = 3;

    /// <summary>
    /// When null, Load falls back to PubGameSeed.Default(StartingGold) to create the human player
    /// and apply post-settings.
    /// </summary>
    public PubGameSeed Profile { get; set; }

    /// <summary>
    /// Used as-is only when it is rooted and the catalog resolves it; otherwise ResolveRoot
    /// searches the known data locations and then a folder of this name beside the executable.
    /// </summary>
    [Export]
    public string GameRoot { get; set; } = "assets/game";

    [Export]
    public string Language { get; set; } = "en";

    [Export]
    public int RenderWidth { get; set; } = 640;

    [Export]
    public int RenderHeight { get; set; } = 462;

    /// <summary>-1 keeps the file's value.</summary>
    [Export]
    public int AiPlayers { get; set; } = -1;

    /// <summary>0 seeds from the clock.</summary>
    [Export]
    public ulong Seed { get; set; } = 0;

    /// <summary>-1 keeps the file's skin.</summary>
    [Export]
    public int Skin { get; set; } = -1;

    /// <summary>The variant used when PELDELIX_KEYSTONE_VARIANT is unset or empty.</summary>
    [Export]
    public string Variant { get; set; } = "Standard1";

    /// <summary>-1 keeps the file's buy-in.</summary>
    [Export]
    public int BuyIn { get; set; } = -1;

    /// <summary>
    /// Only read when Profile is null.
    /// </summary>
    [Export]
    public int StartingGold { get; set; } = 2000;

    /// <summary>
    /// Sets the label's initial visibility and gates Report entirely; a load failure shows the
    /// label regardless.
    /// </summary>
    [Export]
    public bool ShowDiagnostics { get; set; } = true;

    /// <summary>
    /// Becomes the command sink's Forward target in Load, so it must be assigned before _Ready runs
    /// to take effect.
    /// </summary>
    public IPubGameHost Guest { get; set; }
    public SwfSceneUi SceneUi => _sceneUi;
    public KeystoneOverlayManager Overlays => _overlays;

    private Keystone _keystone;
    private GameBoard _board;
    private KeystonePlayer _human;

    private Node2D _view;
    private KeystoneOverlayManager _overlays;
    private Label _status;
    /// <summary>
    /// Replaced by the scene's stage size once the scene loads; Fit scales the view against this
    /// value.
    /// </summary>
    private Vector2 _stageSize = new(640, 462);

    /// <summary>Opens the bank on the first frame when PELDELIX_KEYSTONE_OPEN_BANK is 1.</summary>
    private bool _autoOpenBank = System.Environment.GetEnvironmentVariable("PELDELIX_KEYSTONE_OPEN_BANK") == "1";
    /// <summary>
    /// Ticked at the end of every processed frame.
    /// </summary>
    private readonly PubGameShot _shot = new();
    private readonly PubGameDriver _driver = new();
    private PubStopwatchTimer _timer;
    /// <summary>
    /// Records game-over, reload and tutorial requests, which IsFinished, ReloadRequested and
    /// TutorialRequested read.
    /// </summary>
    private PubGameCommandSink _commands;

    private SwfSceneUi _sceneUi;
    private IPubClip _root;

    /// <summary>
    /// Frame time and frame count gathered since the last fps sample; both are reset once a
    /// second's worth has accumulated.
    /// </summary>
    private double _fpsAccumulator;
    private int _fpsFrames;
    private double _fps;
    private bool _ready;
    /// <summary>
    /// Set only when Load returns false.
    /// </summary>
    private bool _failed;
    private double _processMs;

    /// <summary>
    /// Forwards every notification to the scene ui; the null-conditional covers notifications that
    /// arrive before the scene loads or after it fails to.
    /// </summary>
    public override void _Notification(int what) => _sceneUi?.ReleaseOnPredelete(what);

    public override void _Ready()
    {
        // Registered before any scene content is built.
        Peldelix.Textures.Engine_TexEnhance.EnsureRegistered();
        _view = new Node2D();
        AddChild(_view);

        // Added after _view, so as the later sibling it draws over the scene.
        _status = new Label { Position = new Vector2(8, 8), Visible = ShowDiagnostics };
        AddChild(_status);

        // On failure the label is forced visible even with diagnostics off, and _ready stays
        // false, so _Process does nothing and the request properties stay false.
        if (!Load())
        {
            string message = "pub games not found under " + GameRoot;
            _status.Text = message;
            _status.Visible = true;
            GD.PushWarning("[pubgame] " + message);

            _failed = true;
            return;
        }

        _ready = true;
    }

    private bool Load()
    {
        string root = ResolveRoot();
        PubGamesSet set = PubGamesCatalog.Discover(root);

        // Case-sensitive substring match on the entry name; the first match wins.
        PubGameEntry game = set?.Games.FirstOrDefault(g => g.Name.Contains("keystone"));
        if (set is null || game is null)
        {
            return false;
        }

        // The timer, random source and sink are created before the engine, because Keystone's
        // constructor takes all three.
        _timer = new PubStopwatchTimer();
        PubRandom rng = new(ResolveSeed());
        _commands = new PubGameCommandSink { Forward = Guest };
        _keystone = new Keystone(_commands, _timer, rng);

        // Localization and settings go in before the scene loads and before Initialize runs.
        LoadLocalization(set, game);
        var applied = ApplySettings(set, game);

        GD.Print("[pubgame] settings: " + string.Join(", ", applied));
        // Called after the log line, so the full list is printed before any warning.
        WarnIfTableMissing(applied);

        if (!LoadSceneUi(root))
        {
            GD.PushWarning("[pubgame] Keystone: the scene ui did not load; the board does not open");
            return false;
        }

        // Root children named "jackpot" are hidden before the game initializes.
        foreach (var child in RootChildren())
        {
            if (child.Name == "jackpot")
            {
                child.Visible = false;
            }
        }

        Peldelix.Titles.Fable2.PubGames.Framework.IPubClip betStats = _root.GetChild("betStats");
        if (betStats is not null)
        {
            betStats.Alpha = 100f;
        }

        // The overlays need the scene's root clip, so they are built after LoadSceneUi and handed
        // to the engine before Initialize.
        _overlays = new KeystoneOverlayManager(_keystone, _root);
        _keystone.OverlayManager = _overlays;
        _keystone.Root = _root;
        _keystone.Initialize();

        // The human is created after Initialize, and ApplyAfterSettings runs after that; the cast
        // throws if the profile returns a player that is not a KeystonePlayer.
        PubGameSeed profile = Profile ?? PubGameSeed.Default(StartingGold);
        Player human = profile.CreateHuman(_keystone);
        _human = (KeystonePlayer)human;
        profile.ApplyAfterSettings(_keystone);

        // Board is read after Run, once the game has started.
        _keystone.Run();
        _board = _keystone.Board;

        // Hide the clip left at the unresolved lighting depth.
        foreach (var child in RootChildren())
        {
            if (child.GetDepth() == UnresolvedLightingDepth)
            {
                child.Visible = false;
            }
        }

        GD.Print($"[pubgame] {game.Name} from {set.Root}: " +
            $"scene {_sceneUi.ScenePath}, {_stageSize.X:0}x{_stageSize.Y:0} stage");
        return true;
    }

    /// <summary>
    /// Mounts the game archive when needed, loads the game's swf scene and adds it to the view.
    /// Returns false when the scene does not load, and the caller says so.
    /// </summary>
    private bool LoadSceneUi(string root)
    {
        var clock = Stopwatch.StartNew();

        // The pattern also matches when Instance is null, so the archive is mounted whenever no
        // mounted instance exists; if the catalog cannot resolve a disc root, the given root is
        // mounted instead.
        if (Engine_GameAssets.Instance is not { IsMounted: true })
        {
            string cdRoot = PubGamesCatalog.ResolveRoot(root);
            BnkFileSystem.Mount(cdRoot.Length > 0 ? cdRoot : root);
            Engine_SwfAssets.EnsureLoaders();
        }

        // Cumulative marks: with mount 12 ms, instance 40 ms and a final 45 ms, the log reads
        // mount 12, load+instantiate 28, in tree 5.
        double mountMs = clock.Elapsed.TotalMilliseconds;

        _sceneUi = SwfSceneUi.Load(GameName);
        if (_sceneUi is null)
        {
            return false;
        }

        double instanceMs = clock.Elapsed.TotalMilliseconds;
        _view.AddChild(_sceneUi.Node);
        _root = _sceneUi.Root;
        _stageSize = _sceneUi.StageSize;

        GD.Print($"[pubgame] scene ui: mount {mountMs:0} ms, " +
            $"load+instantiate {instanceMs - mountMs:0} ms, " +
            $"in tree {clock.Elapsed.TotalMilliseconds - instanceMs:0} ms");
        return true;
    }

    private void AdvanceUi(double delta) => _sceneUi?.Advance(delta);

    /// <summary>
    /// Assumes the scene loaded; only called after LoadSceneUi has succeeded.
    /// </summary>
    private IEnumerable<IPubClip> RootChildren() => _sceneUi.Root.Children;

    /// <summary>Layers the machine's file on the generic one, then the knobs.</summary>
    private List<string> ApplySettings(PubGamesSet set, PubGameEntry game)
    {
        // A missing file leaves its layer null, and any parse diagnostics are discarded.
        PubGameSettings generic = File.Exists(set.SettingsPath)
            ? PubGamesText.ParseSettings(File.ReadAllBytes(set.SettingsPath), out _)
            : null;
        string machinePath = Path.Combine(game.Folder, "settings.xml");
        PubGameSettings machine = File.Exists(machinePath)
            ? PubGamesText.ParseSettings(File.ReadAllBytes(machinePath), out _)
            : null;

        // the empty string is "unset", so it falls back to the default variant
        string environmentVariant = System.Environment.GetEnvironmentVariable("PELDELIX_KEYSTONE_VARIANT") ?? string.Empty;
        // A non-empty environment value takes precedence over the exported Variant.
        _keystone.VariantName = environmentVariant.Length > 0 ? environmentVariant : Variant;

        // Both layers are passed to KeystoneConfig.Apply; its returned lines are what gets logged
        // and scanned for "(NOT IN FILE)".
        List<string> applied = KeystoneConfig.Apply(_keystone, generic, machine);

        // Knob overrides run after the file layers, so a set knob always wins and is noted in the
        // applied list.
        if (AiPlayers != Unset)
        {
            _keystone.NumberOfAIPlayers = AiPlayers;
            applied.Add($"override numberOfAIPlayers={AiPlayers}");
        }

        if (Skin != Unset)
        {
            _keystone.SkinIndex = Skin;
            applied.Add($"override skinIndex={Skin}");
        }

        if (BuyIn != Unset)
        {
            _keystone.BuyIn = BuyIn;
            applied.Add($"override buyIn={BuyIn}");
        }

        return applied;
    }

    /// <summary>
    /// Warns for each table missing from the game's settings.xml; the game then plays
    /// the file's defaults.
    /// </summary>
    private static void WarnIfTableMissing(List<string> applied)
    {
        foreach (string line in applied)
        {
            // For "payouts (NOT IN FILE)", the slice drops the suffix and leaves "payouts " before
            // the warning text.
            if (line.EndsWith("(NOT IN FILE)", System.StringComparison.Ordinal))
            {
                GD.PushWarning("[pubgame] " + line[..^"(NOT IN FILE)".Length] +
                    " is not a table in this game's settings.xml; playing the file's defaults instead");
            }
        }
    }

    private ulong ResolveSeed()
    {
        // Any non-zero Seed repeats the same sequence; 0 takes the current UTC tick count, so each
        // run differs.
        return Seed != 0 ? Seed : (ulong)System.DateTime.UtcNow.Ticks;
    }

    private string ResolveRoot()
    {
        // A rooted path is accepted only when the catalog can resolve it.
        if (Path.IsPathRooted(GameRoot) && PubGamesCatalog.ResolveRoot(GameRoot).Length > 0)
        {
            return GameRoot;
        }

        // the known data locations, then next to the executable
        string where = Engine_GameData.ResolveWhere(candidate =>
            PubGamesCatalog.ResolveRoot(candidate).Length > 0);
        if (where.Length > 0)
        {
            return where;
        }

        // If the directory is null, Combine with an empty string yields GameRoot itself; when no
        // folder exists beside the executable, the bare GameRoot is returned for Discover to try.
        string exeDir = Path.GetDirectoryName(OS.GetExecutablePath()) ?? string.Empty;
        string beside = Path.Combine(exeDir, GameRoot);
        return Directory.Exists(beside) ? beside : GameRoot;
    }

    private void LoadLocalization(PubGamesSet set, PubGameEntry game)
    {
        // Shared strings are added first and the game's own file after, so the game's entries are
        // set last; files that do not exist are skipped.
        List<string> files = [];

        if (set.SharedLocalization.TryGetValue(Language, out string shared))
        {
            files.Add(shared);
        }

        if (game.Localization.TryGetValue(Language, out string own))
        {
            files.Add(own);
        }

        foreach (string path in files.Where(System.IO.File.Exists))
        {
            var entries = PubGamesText.ParseLocalization(System.IO.File.ReadAllBytes(path), out _);
            // A file that fails to parse contributes nothing.
            if (entries is not null)
            {
                foreach ((string key, string value) in entries)
                {
                    _keystone.Localizer.SetString(key, value);
                }
            }
        }
    }

    public override void _Process(double delta)
    {
        if (!_ready)
        {
            return;
        }

        // time the frame's own work for the diagnostics
        long t0 = Stopwatch.GetTimestamp();

        // One-shot: the flag is cleared so the bank opens only on the first processed frame.
        if (_autoOpenBank)
        {
            _autoOpenBank = false;
            _overlays.OpenBank();
        }

        _driver.Advance(_keystone, delta, this);
        // Uses the engine's pad when it has one, else the keyboard-derived state.
        GamePad pad = _keystone.Pad ?? _keystone.Input.GetKeyboardPadState();
        AdvanceUi(delta);
        Fit();

        // Covers the driver, scene advance and fit, but not Report or the screenshot tick.
        _processMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

        Report(delta, pad);
        _shot.Tick(this);
    }

    /// <summary>True once a game has been announced over.</summary>
    public bool IsFinished => _ready && _commands.GameOverIssued;

    /// <summary>True once the game has asked to be reloaded.</summary>
    public bool ReloadRequested => _ready && _commands.ReloadRequested;

    /// <summary>True once the game has asked for the tutorial.</summary>
    public bool TutorialRequested => _ready && _commands.TutorialRequested;

    /// <summary>True when load failed; the launcher should not wait for IsFinished.</summary>
    public bool Failed => _failed;

    /// <summary>
    /// Explicit implementation, so the interface sees the engine as a PubGame while the public Game
    /// property exposes the Keystone type.
    /// </summary>
    PubGame IPubGameSession.Game => _keystone;

    /// <summary>The rules, for anything reading the game.</summary>
    public Keystone Game => _keystone;

    /// <summary>The board, for anything that needs to see the layout.</summary>
    public GameBoard Board => _board;

    private void Fit()
    {
        // Runs every frame, so window resizes are picked up without a separate signal.
        PubGameStageFit.Apply(_view, GetViewport().GetVisibleRect().Size, _stageSize);
    }

    private void Report(double delta, GamePad pad)
    {
        if (!ShowDiagnostics)
        {
            return;
        }

        _fpsAccumulator += delta;
        _fpsFrames++;
        // With 62 frames summed over 1.02 s, fps becomes 62 / 1.02 ≈ 60.8.
        if (_fpsAccumulator >= 1.0)
        {
            _fps = _fpsFrames / _fpsAccumulator;
            _fpsAccumulator = 0;
            _fpsFrames = 0;

            // The node walk runs at most once per fps sample, and only when
            // PELDELIX_KEYSTONE_CLIP_LOG is "1".
            if (_sceneUi is not null && System.Environment.GetEnvironmentVariable("PELDELIX_KEYSTONE_CLIP_LOG") == "1")
            {
                int nodes = 0;
                int players = 0;
                int playing = 0;
                int meshes = 0;

                void Walk(Node node)
                {
                    nodes++;
                    if (node is AnimationPlayer player)
                    {
                        players++;
                        if (player.IsPlaying())
                        {
                            playing++;
                        }
                    }

                    if (node is MeshInstance2D)
                    {
                        meshes++;
                    }

                    foreach (Node child in node.GetChildren())
                    {
                        Walk(child);
                    }
                }

                Walk(_sceneUi.Node);
                GD.Print($"[perf] fps {_fps:F1} nodes {nodes} meshes {meshes} players {players} " +
                    $"playing {playing} process {_processMs:F2} ms  " +
                    $"frame {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0:F1} ms  " +
                    $"draw calls {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)}  " +
                    $"objects {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame)}");
            }
        }

        string device = PubGameInput.DeviceName;
        // With A and the right shoulder held, this reads "A--- RB".
        string buttons = (pad.BtnA ? "A" : "-") + (pad.BtnB ? "B" : "-") + (pad.BtnX ? "X" : "-") + (pad.BtnY ? "Y" : "-")
            + (pad.LeftShoulder ? " LB" : "") + (pad.RightShoulder ? " RB" : "");

        // The ternary chain sets the priority: need-chips first, then help, cash out, quit,
        // standings, quick tips and the bank slider, with the bank menu as the fallback.
        if (_overlays.AbsorbingInput)
        {
            // nothing on the table can be asked while a dialog is up, so
            // say what the sticks will do with it
            _status.Text =
                $"{device}   {_fps:F1} fps\n" +
                (_overlays.NeedChipsShowing ? "not enough chips - A visits the bank  B cancels"
                : _overlays.HelpShowing ? $"how to play {_overlays.HelpSection}/{_overlays.HelpSectionCount}  left/right pages  B closes"
                : _overlays.CashOutShowing ? "cash out - A confirms and ends the session"
                : _overlays.QuitShowing ? "quit? A confirms  B cancels"
                : _overlays.StandingsShowing ? "session stats - release RT or B closes"
                : _overlays.QuickTipsShowing ? "odds table - release LT or B closes"
                : _overlays.BankSubShowing ? $"left/right sets amount: {_overlays.SliderValue}   A confirms  B cancels"
                : $"bank: {_overlays.SelectedOption}   up/down  A selects  B closes") +
                $"\nchips {_human.Chips}  gold {_human.Gold}  debt {_human.Debt}  " +
                $"credit {_overlays.Bank.GetCredit()}";
        }
        else
        {
            // The prompt is chosen by the name of the current pump method; any other method, or a
            // null pump, falls through to the animating text.
            string phase = _keystone.PumpFunction?.Method.Name switch
            {
                nameof(Keystone.BetOnStones) => "bet the arch, X moves inside   RB repeats last bets",
                nameof(Keystone.BetOnInside) => "bet inside, X rolls   RB repeats last bets",
                nameof(Keystone.WaitForContinue) => "press A to collect",
                _ => "animating - A speeds it up",
            };

            _status.Text =
                $"{device}   {_fps:F1} fps\n" +
                $"space {KeystoneRules.BetIdToString(_keystone.Current)}  " +
                $"pays {_keystone.GetPayoutRate(_keystone.Current)}:{_keystone.GetPayoutBet(_keystone.Current)}\n" +
                $"bet {_human.Bets[_keystone.Current]}   chips {_human.Chips}   " +
                $"staked {_human.GetTotalBetAmount()}\n" +
                $"game {_keystone.CurrentGame} roll {_keystone.CurrentRoll}   " +
                $"last {_keystone.Roll1}+{_keystone.Roll2}+{_keystone.Roll3}={_keystone.RollTotal}\n" +
                $"buttons [{buttons}]   stick ({pad.ThumbLX:F2},{pad.ThumbLY:F2})\n{phase}";
        }

    }
}
