using System;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Titles.Fable2.PubGames;
using Peldelix.Titles.Fable2.PubGames.Framework;
using Peldelix.Titles.Fable2.PubGames.Keystone;
using Peldelix.Titles.Fable2.PubGames.MageDice;
using Peldelix.Titles.Fable2.PubGames.WizardsTower;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The pub games under one bridge. It mounts whichever game the guest named, seats it with the
/// guest's gold and profile, passes what the game reports back to the guest, and hands the table
/// back the moment the game stops.
/// </summary>
public partial class GamePubGames : Node
{
    public const int LayerIndex = 9;

    private CanvasLayer? _layer;
    private Node? _host;
    private IPubGameSession? _session;
    private readonly GuestLink _link = new();
    private string _reported = string.Empty;
    /// <summary>
    /// The all-ones start differs from any stage the guest is likely to report, so the first poll
    /// logs the state.
    /// </summary>
    private uint _lastStage = 0xFFFFFFFF;
    private bool _claimed;
    private bool _answered;
    private Fable2Bridge.PubGameState _pub;
    private PubGameSeed? _seed;
    private string _variation = string.Empty;
    private bool _left;

    /// <summary>The name of the game on the board, or blank.</summary>
    public static string Showing { get; private set; } = string.Empty;

    /// <summary>
    /// The guest's own pillarbox: black strips on either side of the placed board. The rect is the
    /// board's, so the strips meet it where it ends.
    /// </summary>
    private sealed partial class Letterbox : Control
    {
        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Ignore;
            SetAnchorsPreset(LayoutPreset.FullRect);
        }

        public override void _Process(double delta)
        {
            Visible = Showing.Length != 0;
            if (Visible) QueueRedraw();
        }

        public override void _Draw()
        {
            Rect2 board = PubGameStageFit.Placed;
            Vector2 screen = GetViewportRect().Size;
            // A zero-width placement means no board is placed, so no strips are drawn.
            if (board.Size.X <= 0f) return;
            if (board.Position.X > 0f)
                DrawRect(new Rect2(0f, 0f, board.Position.X, screen.Y), Colors.Black);
            if (board.End.X < screen.X)
                DrawRect(new Rect2(board.End.X, 0f, screen.X - board.End.X, screen.Y), Colors.Black);
        }
    }

    public bool IsShowing => _host is not null;

    /// <summary>Whether a dialogue on the board is absorbing input.</summary>
    public static bool DialogUp { get; private set; }

    private void ReleaseLeftBoard()
    {
        // Boards are released only on a poll that finds no host. A reload tears down and reopens
        // in the same poll, so the released board's assets stay held for the new one.
        if (_host is null && _left)
        {
            _left = false;
            Engine_SwfAssets.ReleaseBoards();
        }
    }

    public override void _Ready()
    {
        _layer = new CanvasLayer { Name = "PubGameLayer", Layer = LayerIndex };
        AddChild(_layer);
        // On Android the pillarbox is the guest's own picture: a rect from the same fit, drawn where
        // nothing else is.
        if (Engine_Platform.IsAndroid)
            _layer.AddChild(new Letterbox { Name = "Letterbox" });
    }

    public override void _ExitTree()
    {
        // The flags are static, so they are cleared whether or not a board is up.
        Showing = string.Empty;
        DialogUp = false;
        // The claim is handed back on exit so the bridge is not left held.
        if (_claimed) { Fable2Bridge.ClaimPubGames(false); _claimed = false; }
    }

    public void Poll()
    {
        ReleaseLeftBoard();
        // A missing guest also drops the claim, so it is asked for again when the guest returns.
        if (Fable2Bridge.GetPubGame() is not { } pub) { _claimed = false; Abandon("the guest is gone"); return; }
        // The claim is retried each poll until the bridge grants it.
        if (!_claimed) _claimed = Fable2Bridge.ClaimPubGames(true);
        // Only when the stage changes, not once a frame.
        if (pub.Stage != _lastStage)
        {
            _lastStage = pub.Stage;
            GD.Print($"[pubgame] guest state {pub.Stage}" + (pub.Game.Length == 0 ? string.Empty : $" '{pub.Game}'") +
                     (pub.Variation.Length == 0 ? string.Empty : $" variation '{pub.Variation}'") +
                     $", profile 0x{pub.Profile:X8}, gold {pub.Gold:N0}, debt {pub.Debt:N0}");
        }
        // The link's save check reads this, so it is set before the game gets a chance to send
        // commands.
        _link.Stage = pub.Stage;
        // Events are taken on every poll; those that arrive while no board is up are dropped
        // rather than held for the next game.
        var events = Fable2Bridge.TakePubGameEvents();
        if (_host is not null) Running(pub, events);
        else
        {
            // _answered holds off a restart after this side has already ended or settled a game.
            // It clears only once the guest leaves the live state; otherwise a guest still asking
            // for a host would get the same game reopened every poll.
            if (!pub.IsLive) _answered = false;
            if (pub.WantsHost && !_answered) Start(pub);
        }
    }

    private void Running(Fable2Bridge.PubGameState pub, Fable2Bridge.PubGameEvent events)
    {
        if (!pub.IsLive) { Abandon($"the guest moved to state {pub.Stage}"); return; }
        var game = _session?.Game;
        DialogUp = game?.OverlayManager is OverlayManager { AbsorbingInput: true };
        if ((events & (Fable2Bridge.PubGameEvent.SaveEnded | Fable2Bridge.PubGameEvent.SaveSkipped)) != 0)
            _link.SaveEnded(game);
        if ((events & Fable2Bridge.PubGameEvent.EndGame) != 0)
        {
            Report($"[pubgame] the guest is ending '{pub.Game}'");
            game?.EndGame();
        }
        // A board the game could not open.
        if (_session?.Failed == true)
        {
            Report($"[pubgame] '{pub.Game}' could not open its board — ending it with nothing spent");
            Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.GameOver);
            _answered = true;
            Teardown();
            return;
        }
        if (_session is null) return;
        if (_session.ReloadRequested || _session.TutorialRequested)
        {
            // A reload reuses the state and seed kept at Start, so the new board opens with the
            // same gold and profile. A tutorial request wins over a plain reload.
            string requested = _session.TutorialRequested ? "Tutorial" : _variation;
            Report($"[pubgame] reloading '{pub.Game}' as '{requested}'");
            Teardown();
            Open(_pub, requested);
            return;
        }
        if (_session.IsFinished)
        {
            Report($"[pubgame] '{pub.Game}' is over; the guest settles it");
            _answered = true;
            Teardown();
        }
    }

    private void Start(Fable2Bridge.PubGameState pub)
    {
        if (Fable2Bridge.GetPubGameProfile() is not { } profile)
        {
            Report($"[pubgame] '{pub.Game}' has no profile to seed from — ending it with nothing spent");
            Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.GameOver);
            _answered = true;
            return;
        }
        var size = GetViewport().GetVisibleRect().Size;
        _pub = pub;
        // Gold and debt are pinned to 0..int.MaxValue, so -5 becomes 0 and 3,000,000,000 becomes
        // 2,147,483,647. Volumes scale to tenths and truncate, so 0.75 becomes 7. The wide flag
        // needs width of at least 1.5 × height: 1920×1080 is wide, 1024×768 is not.
        _seed = new PubGameSeed(profile.Name, Clamp(pub.Gold), Clamp(pub.Debt), (int)profile.Rank,
                                profile.TotalPoints, profile.Points, profile.Items,
                                (int)(profile.SoundVolume * 10f), (int)(profile.MusicVolume * 10f),
                                size.X >= size.Y * 1.5f, profile.Language.Length > 0 ? profile.Language : "en");
        // The table that the profile's rank plays.
        _variation = Table(pub.Variation, profile.Rank);
        Report($"[pubgame] the guest started '{pub.Game}' variation '{pub.Variation}' → table " +
               $"'{_variation}' for '{profile.Name}' (rank {profile.Rank}) with {pub.Gold:N0} gold " +
               $"and {pub.Debt:N0} debt");
        Open(pub, _variation);
    }

    /// <summary>
    /// Which page of the game. A variation that does not already end in a digit gets the rank
    /// appended; a blank one stays as given.
    /// </summary>
    private static string Table(string variation, long rank)
        => variation.Length == 0 || char.IsAsciiDigit(variation[^1]) ? variation
         : variation + rank.ToString(CultureInfo.InvariantCulture);

    private void Open(Fable2Bridge.PubGameState pub, string table)
    {
        if (_layer is null || _seed is null) return;
        Node? node = pub.Game switch
        {
            "keystone"     => new KeystoneHost   { Name = "PubGame", Profile = _seed,
                Guest = _link, Language = _seed.Language, AiPlayers = -1, Skin = -1, BuyIn = -1, ShowDiagnostics = false, Variant = table },
            "magedice"     => new MageDiceHost   { Name = "PubGame", Profile = _seed,
                Guest = _link, Language = _seed.Language, AiPlayers = -1, Skin = -1, BuyIn = -1, ShowDiagnostics = false, Variant = table },
            "wizardstower" => new WizardsTowerHost{ Name = "PubGame", Profile = _seed,
                Guest = _link, Language = _seed.Language, AiPlayers = -1, Skin = -1, BuyIn = -1, ShowDiagnostics = false, Variant = table },
            _ => null,
        };
        // An unknown game name yields null. A node that is not a session is freed, and the guest
        // is told the game is over so it does not wait.
        if (node is not IPubGameSession session)
        {
            Report($"[pubgame] the guest asked for '{pub.Game}', which has no gameplay — ending it " +
                   "with nothing spent");
            node?.QueueFree();
            Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.GameOver);
            _answered = true;
            return;
        }
        _host = node;
        _session = session;
        Showing = pub.Game;
        // The lambda reads _session at call time, so after Teardown the link sees no game.
        _link.Game = () => _session?.Game;
        _layer.AddChild(node);
    }

    private void Abandon(string why)
    {
        if (_host is null) return;
        Report($"[pubgame] abandoning the board: {why}");
        Teardown();
    }

    private void Teardown()
    {
        // The save flag is reset even when no board is up.
        _link.Reset();
        if (_host is null) return;
        _host.QueueFree();
        _host = null;
        _left = true;
        _session = null;
        Showing = string.Empty;
        DialogUp = false;
    }

    /// <summary>To the game's own range.</summary>
    private static int Clamp(long gold) => (int)Math.Clamp(gold, 0, int.MaxValue);

    /// <summary>Print a line only when it differs from the last, so a failure is one read and not a flood.</summary>
    private void Report(string line)
    {
        // Only a repeat of the immediately previous line is suppressed.
        if (line == _reported) return;
        _reported = line;
        GD.Print(line);
    }

    /// <summary>What the games tell the guest, passed on to the bridge.</summary>
    private sealed class GuestLink : IPubGameHost
    {
        /// <summary>Where the notices land; set when a game opens.</summary>
        public Func<PubGame?> Game { get; set; } = static () => null;

        /// <summary>The guest's last stage.</summary>
        public uint Stage { get; set; }

        /// <summary>Cleared with the board, so the next game can save again.</summary>
        private bool _saving;

        public void Reset() => _saving = false;

        public void Command(string command, string argument)
        {
            argument ??= string.Empty;
            // Commands not listed here, "Running" included, post nothing.
            switch (command)
            {
                case "NewRank":
                {
                    // The argument splits on ';', ':' and space with empty parts dropped, and
                    // token 1 is the value. So "rank: 4.7" gives 4. A missing or unparsable value
                    // gives 0.
                    var rank = Split(argument, ";: ");
                    Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.Rank, null, 0, 0, 0,
                                                    (int)(float)Number(rank, 1), 0);
                    break;
                }
                case "UpdateSoundVolume":
                case "UpdateMusicVolume":
                {
                    var level = Split(argument, ";: ");
                    Fable2Bridge.PostPubGameCommand(command == "UpdateSoundVolume"
                                                    ? Fable2Bridge.PubGameCommand.SoundVolume
                                                    : Fable2Bridge.PubGameCommand.MusicVolume,
                                                    null, (float)Number(level, 1) / 10f, 0, 0, 0, 0);
                    break;
                }
                case "PlaySound":
                    // This splits on '?', ' ', '&' and '='. Token 0 is the sound and tokens 2, 4
                    // and 6 are the values after each key. For example "click?a=1&b=0.5&c=2" gives
                    // 1, 0.5 and 2.
                    if (Split(argument, "? &=") is { Length: > 0 } sound)
                        Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.PlaySound, sound[0],
                                                        Number(sound, 2), Number(sound, 4), Number(sound, 6),
                                                        0, 0);
                    break;
                case "PauseSound":
                    Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.PauseSound, null, 0, 0, 0,
                                                    Bool(argument) ? 1 : 0, 0);
                    break;
                case "Running":
                    break;
                case "UpdatePlayerHoldings":
                {
                    var holdings = Split(argument, ";: ");
                    // "gold:120;debt:30" posts 120 and 30. A value too large for int posts 0.
                    Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.Holdings, null, 0, 0, 0,
                                                    Integer(holdings, 1), Integer(holdings, 3));
                    // A save is opened once, and only while the guest is at stage 3.
                    if (!_saving && Stage == 3 && Game() is { } game)
                    {
                        _saving = true;
                        game.StartSave();
                    }
                    break;
                }
                case "PointsEarned":
                {
                    var points = Split(argument, ";: ");
                    Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.Points, null, 0, 0, 0,
                        (long)(float)Number(points, 1), Game()?.GameIndex ?? 0);
                    break;
                }
                case "GameOver":
                    Fable2Bridge.PostPubGameCommand(Fable2Bridge.PubGameCommand.GameOver);
                    break;
            }
        }

        /// <summary>
        /// When the guest's save ends or is skipped, the game's open save is closed.
        /// </summary>
        public void SaveEnded(PubGame? game)
        {
            // A save end with no save opened by this link is ignored.
            if (!_saving) return;
            _saving = false;
            game?.EndSave();
        }

        private static string[] Split(string text, string delimiters)
            => text.Split(delimiters.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        private static double Number(string[] tokens, int index)
            => index < tokens.Length && double.TryParse(tokens[index], NumberStyles.Float,
                                                        CultureInfo.InvariantCulture, out double value)
               ? value : 0f;
        private static long Integer(string[] tokens, int index)
            => index < tokens.Length && int.TryParse(tokens[index], NumberStyles.Integer,
                                                     CultureInfo.InvariantCulture, out int value) ? value : 0;
        private static bool Bool(string text) => text.Length > 0 && "tTyY1".IndexOf(text[0]) >= 0;
    }
}
