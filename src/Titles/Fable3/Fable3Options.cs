using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The menu's shared settings screen, with its own face.
/// </summary>
/// <remarks>
/// What moves the highlight is the game's own input: the d-pad or the
/// stick rises and falls between rows, and the value arrows left and right
/// on scrolls and volumes.
/// </remarks>
public partial class Fable3Options : Fable3ListScreen
{
    /// <summary>
    /// A held direction sends at once, again after 0.35 s, then every 0.2 s: held for one second it
    /// sends at 0, 0.35, 0.55, 0.75 and 0.95.
    /// </summary>
    private const double RepeatDelay = 0.35;
    private const double RepeatEvery = 0.2;
    private const int StickDeadZone = 16000;

    private readonly List<string> _languages = new();
    /// <summary>
    /// Starts past the one-second mark, so the first frame on the language page fetches at once.
    /// </summary>
    private double _languagesAge = double.MaxValue;

    private int _page;
    private int _selected;
    private uint _wasDown;
    private int _held;
    private double _repeat;
    private int _walkTarget = -1;
    private bool _walkAccept;
    private double _walkWait;
    private double _walkAge;

    // Walking the real cursor one row at a time, paced well above a frame.
    private const double StepPace = 0.25;
    private const double GiveUp = 4.0;

    protected override string LogTag => "fable3-options";

    protected override string? LogContext => $"page {_page} ";

    private const string QueryRoot = "Options.Sections.QueryBox";

    /// <summary>
    /// Whether the open page offers the settings hub's prompt.
    /// </summary>
    public static bool OffersControls { get; private set; }

    /// <inheritdoc />
    protected override Fable3ScreenPage? Compose(double delta)
    {
        // Reset every frame, so it is false whenever no page is composed.
        OffersControls = false;
        var words = HostBridge.IsGuestUp ? Fable3OptionsState.Current : null;
        if (words == null || Fable3HostOptions.IsOpen)
        {
            // A shut box, or the host's own options over it, drops any pending walk.
            _walkTarget = -1;
            return null;
        }
        // The game's own volumes when the host knows them, defaults otherwise.
        var sliders = HostBridge.GetOptionSliders();
        var snapshot = sliders.Known
            ? Fable3OptionsState.Snapshot(words, sliders.Gamma, sliders.Music,
                sliders.Sfx, sliders.Speech, sliders.Speaker)
            : Fable3OptionsState.Snapshot(words, 0.5f, 1f, 1f, 0.9f, -1);
        _page = snapshot.Page;
        // The snapshot's row is 1-based; a row of 0 leaves nothing selected (-1).
        _selected = snapshot.SelectedRow - 1;

        // The installed languages, fetched for the language page alone and
        // asked again once a second.
        if (snapshot.Page == 4)
        {
            _languagesAge += delta;
            if (_languagesAge > 1.0)
            {
                _languagesAge = 0;
                // Cleared before refilling, so a language that is gone drops out of the list.
                _languages.Clear();
                foreach (var language in Engine_UiSource.Current.GetLanguages())
                {
                    _languages.Add(language.Name);
                }
            }
        }

        var rows = Fable3OptionsModel.Rows(snapshot, Resolve, _languages, Stated);
        if (rows.Count == 0)
        {
            // When the model names none of the rows, fall back on every
            // word the game has stated for the page.
            rows = Fable3OptionsModel.StatedRows(snapshot.Page, StatedTexts());
        }

        var shown = new List<Fable3ScreenPage.Row>(rows.Count);
        foreach (var row in rows)
        {
            shown.Add(new Fable3ScreenPage.Row(
                row.Name, Fable3OptionsModel.Line(row), row.Ghosted, row.Description));
        }

        // A question is only shown while the query word is nonzero.
        var query = words[Fable3OptionsState.QueryWord] == 0 ? null : Query(words[0]);

        OffersControls = (query == null
            && snapshot.Page is 3 or 4);

        Drive(delta, rows.Count);

        var prompts = OffersControls
            ? new[] { new Fable3ScreenPage.Prompt("X", Fable3SettingsHub.Page.Title) }
            : System.Array.Empty<Fable3ScreenPage.Prompt>();

        return new Fable3ScreenPage(Resolve(Fable3OptionsModel.PageTitle(snapshot.Page)), shown,
            _selected, string.Empty, prompts, true, query);
    }

    private void Drive(double delta, int rowCount)
    {
        var buttons = GameInput.Pad0.Buttons;
        // Only rising edges answer, so a held button answers once.
        var pressed = buttons & ~_wasDown;
        _wasDown = buttons;
        var pad = GameInput.Pad0;
        // The game's own menu cut, through the shared answer table.
        var action = Fable3BoxAnswers.OptionsAction(new Fable3BoxAnswers.Press(
            (pressed & GameInput.PadA) != 0,
            (pressed & GameInput.PadB) != 0,
            false,
            (pressed & GameInput.PadY) != 0,
            false,
            false,
            false,
            false));
        // An answer cancels the walk and skips this frame's direction and walk steps.
        if (action is int click)
        {
            _walkTarget = -1;
            Send(click);
            Engine_TitleGame.Active.Input.HoldUntilReleased();
            return;
        }

        // The first match wins, d-pad bit or stick past the dead zone. 29 and 30 are the codes
        // Walk sends to move toward a lower and a higher row.
        var direction = (buttons & GameInput.PadUp) != 0
            || pad.LeftY > StickDeadZone ? 29
            : (buttons & GameInput.PadDown) != 0 || pad.LeftY < -StickDeadZone
            ? 30
            : (buttons & GameInput.PadLeft) != 0 || pad.LeftX < -StickDeadZone
            ? 31
            : (buttons & GameInput.PadRight) != 0 || pad.LeftX > StickDeadZone
            ? 32
            : 0;

        // A new direction, or a release to 0, re-arms the first delay. Any direction the player
        // sends cancels the pointer walk.
        if (direction != _held)
        {
            _held = direction;
            _repeat = RepeatDelay;
            if (direction != 0)
            {
                _walkTarget = -1;
                Send(direction);
            }
        }
        else if (direction != 0 && (_repeat -= delta) <= 0)
        {
            _repeat = RepeatEvery;
            Send(direction);
        }

        Walk(delta, rowCount);
    }

    /// <summary>
    /// Walks the cursor to the row it is pointed at, one send at a time,
    /// and accepts it there when it was clicked.
    /// </summary>
    private void Walk(double delta, int rowCount)
    {
        if (_walkTarget < 0)
        {
            return;
        }
        _walkAge += delta;
        // The walk is dropped after GiveUp seconds, or when its row no longer exists after the
        // rows shrank.
        if (_walkAge > GiveUp || _walkTarget >= rowCount)
        {
            _walkTarget = -1;
            return;
        }
        if ((_walkWait -= delta) > 0)
        {
            return;
        }
        _walkWait = StepPace;
        // The selection comes from the game's own report, so each step is decided from where the
        // last one landed. StepPace keeps a step from going out before the game has shown the
        // previous one.
        if (_selected == _walkTarget)
        {
            if (_walkAccept)
            {
                // The accept goes out only for a click, and only once the cursor stands on the
                // row.
                Send(Fable3BoxAnswers.OptionsAccept);
            }
            _walkTarget = -1;
            return;
        }
        Send(_selected < _walkTarget ? 30 : 29);
    }

    private static void Send(int action) =>
        HostBridge.PostFrontEndAction(Fable3BoxAnswers.Options(action));

    protected override void PointAt(int row, bool clicked)
    {
        if (row < 0)
        {
            return;
        }
        // Hovering the same row again keeps the give-up clock running. A click always re-arms, and
        // hovering a new row drops a pending click.
        if (row != _walkTarget || clicked)
        {
            _walkTarget = row;
            _walkAccept = clicked;
            _walkAge = 0;
        }
    }

    /// <summary>
    /// The confirmation prompt the game stated over its own menus.
    /// </summary>
    /// <remarks>
    /// The question comes from the game's own statement when it matches the
    /// open box, else from the stated query text; each answer comes from
    /// its stated button text, else from the game's YES and NO tags.
    /// </remarks>
    private static Fable3ScreenPage.QueryBox? Query(uint box)
    {
        // The statement is used only when it names this box and its tag resolves. Otherwise the
        // latest stated query text is used, else an empty question.
        var question = Fable3UiStatements.OptionsQuery is var q && q is { } v && v.Item1 == box
                       && Fable3Elements.TagText(v.Item2) is { } t
                       ? t
                       : Fable3Elements.Latest(QueryRoot + ".Group.QueryBox.Text")?
                             .StatedTextValue
                         ?? string.Empty;
        var answers = new List<Fable3ScreenPage.Prompt>(2);
        foreach (var (button, tag) in new[] { ("A", "GUI_YES"), ("B", "GUI_NO") })
        {
            var label = Fable3Elements
                            .Latest($"{QueryRoot}.Buttons.Buttons.{button}_Button.small.Text")?
                            .StatedTextValue
                        ?? Fable3Elements.TagNameText(tag);
            // An answer with an empty label is left out, so the box can carry fewer than two.
            if (label is { Length: > 0 } l)
            {
                answers.Add(new Fable3ScreenPage.Prompt(button, l));
            }
        }
        return new Fable3ScreenPage.QueryBox(string.Empty, question, answers);
    }

    /// <summary>A word the game has stated, found by its own element path.</summary>
    private static string? Stated(string path)
    {
        // The first match in the element set's order wins.
        foreach (var ((_, elementPath), element) in Fable3Elements.All)
        {
            if (elementPath == path && element.StatedTextValue is { Length: > 0 } text)
            {
                return text;
            }
        }
        return null;
    }

    /// <summary>
    /// Every word the game has stated, for a page that shows its own fixed
    /// rows rather than the published containers.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> StatedTexts()
    {
        foreach (var ((_, path), element) in Fable3Elements.All)
        {
            if (element.StatedTextValue is { Length: > 0 } text)
            {
                yield return new(path, text);
            }
        }
    }
}
