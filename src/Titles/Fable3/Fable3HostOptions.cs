using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The host's options pages (<see cref="Engine_UiHostOptionsPage"/>) shown as a list screen:
/// one row per option, stepped with the pad or the pointer, saved with A and left with B.
/// <para>
/// The page opens from the guest's Game Settings with X when <see cref="Fable3Options.OffersControls"/>
/// allows it; pages opened from another page return to it when left.
/// </para>
/// </summary>
public partial class Fable3HostOptions : Fable3ListScreen
{
    /// <summary>
    /// Seconds a held direction waits before it repeats, then the seconds between repeats; both are
    /// counted down by the frame delta in Drive.
    /// </summary>
    private const double RepeatDelay = 0.35;
    private const double RepeatEvery = 0.09;
    /// <summary>
    /// Stick readings between -16000 and 16000 count as centred on either axis.
    /// </summary>
    private const int StickDeadZone = 16000;

    /// <summary>
    /// Whether a host options page is open.
    /// </summary>
    public static bool IsOpen => Engine_UiHostOptionsPage.Current != null;

    /// <summary>
    /// Reads 0 while no instance is ready.
    /// </summary>
    public static int Cursor => _instance?._cursor ?? 0;

    /// <summary>
    /// Rows outside the read values, or no instance, read as index 0 rather than throwing.
    /// </summary>
    public static int IndexOf(int row)
    {
        var instance = _instance;
        return instance == null || row < 0 || row >= instance._indices.Length ? 0 : instance._indices[row];
    }

    protected override string LogTag => "fable3-host-options";

    // The pages under the open one, each with the cursor it had.
    private static readonly Stack<(Engine_UiHostOptionsPage Page, int Cursor)> _under = new();

    private int[] _indices = [];
    private int _cursor;
    private uint _wasDown;
    private int _heldStep;
    private double _repeat;

    private static Fable3HostOptions _instance;

    public override void _Ready()
    {
        base._Ready();
        _instance = this;
    }

    /// <summary>
    /// Opens a page over the one that is open, which is returned to when the new page is left.
    /// </summary>
    public static void Push(Engine_UiHostOptionsPage page)
    {
        if (Engine_UiHostOptionsPage.Current is { } current)
            _under.Push((current, Cursor));
        Enter(page);
    }

    /// <summary>
    /// Opens a page in place of the open one, reading its values and putting the cursor on its
    /// first row.
    /// </summary>
    public static void Enter(Engine_UiHostOptionsPage page)
    {
        Engine_UiHostOptionsPage.Current = page;
        if (_instance is { } instance)
        {
            instance._indices = page.Read();
            instance._cursor = 0;
            // Taking the buttons held now means the button that opened this page is not seen as a
            // fresh press on the next frame.
            instance._wasDown = GameInput.Pad0.Buttons;
        }
    }

    public static void SetIndex(int row, int index)
    {
        var instance = _instance;
        if (instance != null && row >= 0 && row < instance._indices.Length)
            instance._indices[row] = index;
    }

    /// <summary>
    /// Leaves the open page: back to the page under it with its cursor, or closes the menu and
    /// holds the input until it is released.
    /// </summary>
    private static void Leave()
    {
        // Any armed input capture is dropped, so it cannot carry over to the page returned to or
        // to the game.
        Engine_UiInputCapture.Cancel();
        if (_under.Count > 0)
        {
            var (page, cursor) = _under.Pop();
            Enter(page);
            if (_instance is { } instance)
                instance._cursor = cursor;
        }
        else
        {
            Engine_UiHostOptionsPage.Current = null;
            // The B that closed the menu is held back until released, so the game does not also
            // act on it.
            Engine_TitleGame.Active.Input.HoldUntilReleased();
        }
    }

    protected override Fable3ScreenPage? Compose(double delta)
    {
        var down = GameInput.Pad0.Buttons;
        // Only buttons down now and not down last frame count as pressed.
        var pressed = down & ~_wasDown;
        _wasDown = down;

        if (Engine_UiHostOptionsPage.Current is not { } page)
        {
            // X in the guest's Game Settings opens the settings hub.
            if ((pressed & GameInput.PadX) != 0 && Fable3Options.OffersControls)
            {
                // A page opened from the guest starts with nothing under it, so leaving it closes
                // the menu.
                _under.Clear();
                Enter(Fable3SettingsHub.Page);
                GD($"opened '{Fable3SettingsHub.Page.Title}' from the guest's Game Settings (X)");
            }
            return null;
        }
        // The page's row count changed since it was read. The values are read again and the cursor
        // kept in range: 5 rows cut to 3 with the cursor on 4 puts it on 2; 0 rows puts it on 0.
        if (_indices.Length != page.Count)
        {
            _indices = page.Read();
            _cursor = Math.Clamp(_cursor, 0, Math.Max(0, page.Count - 1));
        }

        if (!Engine_UiInputCapture.Blocking)
            Drive(page, pressed, down, delta);
        // Drive may have left the last page, which closes the menu.
        if (Engine_UiHostOptionsPage.Current is not { } shown)
            return null;
        // Drive may also have returned to the page under it, whose values are now the ones read.
        page = shown;

        var rows = new List<Fable3ScreenPage.Row>(page.Count);
        for (var i = 0; i < page.Count; i++)
        {
            var value = i == _cursor && Engine_UiInputCapture.Armed != null
                ? "Press an input…"
                : page.Caption(i, _indices[i]);
            rows.Add(new Fable3ScreenPage.Row($"row{i}", $"{page.RowTitle(i)}{(value.Length > 0 ? "    " + value : string.Empty)}"));
        }
        Fable3ScreenPage.Prompt[] prompts =
        [
            new("A", page is Fable3SettingsHub ? "Open" : "Save"),
            new("B", "Back"),
        ];
        return new Fable3ScreenPage(page.Title, rows, _cursor, string.Empty, prompts, Cursor: true);
    }

    private void Drive(Engine_UiHostOptionsPage page, uint pressed, uint down, double delta)
    {
        if ((pressed & GameInput.PadA) != 0)
        {
            // A failed commit keeps the page open with its values. Rows past the read values are
            // passed as 0.
            var committed = page.Commit(row => row >= 0 && row < _indices.Length ? _indices[row] : 0);
            if (committed)
            {
                GD($"'{page.Title}' saved");
                Leave();
            }
            return;
        }
        if ((pressed & GameInput.PadB) != 0)
        {
            GD($"'{page.Title}' left unsaved");
            Leave();
            return;
        }

        var pad = GameInput.Pad0;
        // Positive LeftY is up, which moves the cursor back. The first direction tested wins when
        // both are held.
        var vertical = (down & GameInput.PadUp) != 0 || pad.LeftY > StickDeadZone
            ? -1
            : (down & GameInput.PadDown) != 0 || pad.LeftY < -StickDeadZone ? 1 : 0;
        var steps = (down & GameInput.PadLeft) != 0 || pad.LeftX < -StickDeadZone
            ? -1
            : (down & GameInput.PadRight) != 0 || pad.LeftX > StickDeadZone ? 1 : 0;

        // Vertical is doubled so that up (-2) and left (-1) count as different held steps.
        // Vertical beats horizontal when both are held.
        var step = vertical != 0 ? vertical * 2 : steps;
        // A new direction acts at once and waits RepeatDelay. The same held direction acts again
        // each RepeatEvery, and none acts not at all.
        if (step != _heldStep) { _heldStep = step; _repeat = RepeatDelay; }
        else if (step == 0 || (_repeat -= delta) > 0) return;
        else _repeat = RepeatEvery;

        if (vertical != 0 && page.Count > 0)
        {
            // Wraps both ways: up from row 0 of 5 gives (0 - 1 + 5) % 5 = 4.
            _cursor = (_cursor + vertical + page.Count) % page.Count;
        }
        else if (steps != 0 && _cursor < _indices.Length)
        {
            // At least one choice, so the modulo never divides by zero. With 3 choices, left from
            // 0 gives (0 - 1 + 3) % 3 = 2.
            var choices = Math.Max(1, page.Choices(_cursor));
            _indices[_cursor] = (_indices[_cursor] + steps + choices) % choices;
            page.Changed(_cursor, _indices[_cursor]);
        }
    }

    protected override void PointAt(int row, bool clicked)
    {
        if (Engine_UiHostOptionsPage.Current is not { } page || row < 0 || row >= _indices.Length)
            return;
        // Clicking the row already selected steps its value forward with a wrap. Clicking another
        // row only moves the cursor there.
        if (clicked && row == _cursor)
        {
            var choices = Math.Max(1, page.Choices(row));
            _indices[row] = (_indices[row] + 1) % choices;
            page.Changed(row, _indices[row]);
        }
        _cursor = row;
    }

    private static void GD(string line) => Godot.GD.Print($"[fable3-host-options] {line}");
}
