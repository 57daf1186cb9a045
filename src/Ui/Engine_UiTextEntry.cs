/*
 * Builds a centered on-screen keyboard at runtime and lets GameInput.Pad0 type into a LineEdit by
 * moving a highlighted cell over four rows of characters plus a row of actions. Open fills in the
 * text and resets the cursor, then shows the panel. Each frame, _Process rescales the panel to the
 * viewport and polls the pad, feeding new presses and held directions with auto-repeat into Press,
 * Type, Delete, Shift, Accept or Cancel. Mouse clicks and the LineEdit's own submit go through the
 * same Press and Accept paths. A static counter tracks how many instances are showing.
 */
using System;
using Godot;
using GameInput = Peldelix.Game.GameInput;

namespace Peldelix.Ui;

/// <summary>
/// On-screen keyboard for entering text with the game pad: letters are chosen one at a time from a grid.
/// </summary>
public partial class Engine_UiTextEntry : Control
{
    /// <summary>
    /// Each string must be exactly ten characters, because _Ready and Relabel index columns 0 to 9
    /// directly and the grid has ten columns.
    /// </summary>
    private static readonly string[] Rows =
    [
        "1234567890",
        "qwertyuiop",
        "asdfghjkl'",
        "zxcvbnm-.!",
    ];

    /// <summary>
    /// Press maps column 0 to Shift, 1 to Space, 2 to Del and any other column to OK, so the order
    /// of these entries matters.
    /// </summary>
    private static readonly string[] Actions =
    [
        "Shift",
        "Space",
        "Del",
        "OK",
    ];

    /// <summary>
    /// Layout divides the viewport height by this. At 1080 pixels the scale is 1.5, which gives a
    /// 30-point font and 51-pixel key height.
    /// </summary>
    private const float ReferenceHeight = 720f;
    private const float PanelWidth = 560f;
    /// <summary>
    /// In seconds: a held direction moves once at once, again after 0.4 seconds, then every 0.1
    /// seconds.
    /// </summary>
    private const double RepeatDelay = 0.4;
    private const double RepeatEvery = 0.1;
    /// <summary>
    /// Stick axis values between -16000 and 16000 count as centered.
    /// </summary>
    private const int StickDeadZone = 16000;

    /// <summary>
    /// The extra last row holds the action keys, but only its first Actions.Length cells are filled
    /// and the rest stay null. That is why Layout skips nulls.
    /// </summary>
    private readonly Button[,] _keys = new Button[Rows.Length + 1, 10];
    private PanelContainer _panel;
    private Label _title;
    private Label _description;
    private LineEdit _line;
    private int _row;
    private int _column;
    private bool _shift;
    /// <summary>
    /// Button mask from the previous poll. Open seeds it with the current state so a button already
    /// held when the panel opens does not fire.
    /// </summary>
    private uint _wasDown;
    private Vector2I _heldDirection;
    private double _repeat;

    public event Action<string> Accepted;

    public event Action Cancelled;

    /// <summary>
    /// Counts instances whose panel is visible. It rises only on a hidden-to-visible change in Open
    /// and falls in Close or _ExitTree, so repeated Open calls do not count twice.
    /// </summary>
    private static int _open;

    /// <summary>True while any keyboard is on screen.</summary>
    public static bool AnyOpen => _open > 0;

    public bool IsOpen => _panel.Visible;

    /// <summary>
    /// A keyboard removed while still open must still give back its share of the shared count.
    /// </summary>
    public override void _ExitTree()
    {
        if (_panel.Visible)
        {
            _open--;
            _panel.Visible = false;
        }
    }

    /// <summary>
    /// Every field used by Open, Layout and Relabel is created here, so those methods need _Ready
    /// to have run first.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        _panel = new PanelContainer { Name = "TextEntry", Visible = false };
        AddChild(_panel);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        _panel.AddChild(box);

        _title = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _description = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _line = new LineEdit { CaretBlink = true };
        _line.TextSubmitted += _ => Accept();

        box.AddChild(_title);
        box.AddChild(_description);
        box.AddChild(_line);

        var grid = new GridContainer { Columns = 10 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        box.AddChild(grid);

        for (var r = 0; r < Rows.Length; r++)
        {
            for (var c = 0; c < 10; c++)
            {
                // Per-iteration copies, so each key's callback keeps its own cell rather than the
                // loop's final values.
                var row = r;
                var column = c;
                var key = Key(string.Empty, () => Press(row, column));
                grid.AddChild(key);
                _keys[r, c] = key;
            }
        }

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 4);
        box.AddChild(actions);
        for (var c = 0; c < Actions.Length; c++)
        {
            var column = c;
            var key = Key(Actions[c], () => Press(Rows.Length, column));
            key.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            actions.AddChild(key);
            _keys[Rows.Length, c] = key;
        }

        // The letter keys were created with empty labels, and this fills them in.
        Relabel();
    }

    public void Open(string title, string description, string text, int maxLength)
    {
        _title.Text = title;
        _description.Text = description;
        _description.Visible = description.Length > 0;
        // A maxLength of zero or less becomes 1. The cursor starts at row 1, column 0.
        _line.MaxLength = Math.Max(1, maxLength);
        _line.Text = text;
        _line.CaretColumn = text.Length;
        _row = 1;
        _column = 0;
        _shift = false;
        _wasDown = GameInput.Pad0.Buttons;
        _heldDirection = Vector2I.Zero;
        Relabel();
        if (!_panel.Visible)
        {
            _open++;
        }

        _panel.Visible = true;
        // While open, the full-rect control stops mouse input from reaching what lies behind it.
        // Close sets it back to Ignore.
        MouseFilter = MouseFilterEnum.Stop;
        _line.GrabFocus();
    }

    public override void _Process(double delta)
    {
        if (!_panel.Visible)
        {
            return;
        }

        Layout();
        ReadPad(delta);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Escape cancels only while the panel is visible, and the event is marked handled.
        if (_panel.Visible && @event is InputEventKey { Pressed: true, Keycode: Godot.Key.Escape })
        {
            Cancel();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Runs every frame, so the panel follows viewport resizes. On a 1280x720 viewport the scale is
    /// 1, so width is min(560, 1248), which is 560.
    /// </summary>
    private void Layout()
    {
        var scale = GetViewportRect().Size.Y / ReferenceHeight;
        var width = Mathf.Min(PanelWidth * scale, GetViewportRect().Size.X - 32f * scale);
        var font = Mathf.RoundToInt(20f * scale);
        foreach (var control in new Control[] { _title, _description, _line })
        {
            control.AddThemeFontSizeOverride("font_size", font);
        }

        foreach (var key in _keys)
        {
            if (key != null)
            {
                key.AddThemeFontSizeOverride("font_size", font);
                key.CustomMinimumSize = new Vector2(0, 34f * scale);
            }
        }

        _panel.CustomMinimumSize = new Vector2(width, 0);
        // The height is taken from the combined minimum size after the font sizes above have
        // changed.
        _panel.Size = new Vector2(width, _panel.GetCombinedMinimumSize().Y);
        _panel.Position = (GetViewportRect().Size - _panel.Size) * 0.5f;
    }

    private void ReadPad(double delta)
    {
        var buttons = GameInput.Pad0.Buttons;
        // Keeps only the bits that went down since the last poll.
        var pressed = buttons & ~_wasDown;
        _wasDown = buttons;
        var direction = Direction(buttons, GameInput.Pad0.LeftX, GameInput.Pad0.LeftY);
        // Any change of direction, including letting go, restarts the 0.4-second delay. Move
        // ignores the zero direction.
        if (direction != _heldDirection)
        {
            _heldDirection = direction;
            _repeat = RepeatDelay;
            Move(direction);
        }
        else if (direction != Vector2I.Zero && (_repeat -= delta) <= 0)
        {
            _repeat = RepeatEvery;
            Move(direction);
        }

        // Only one action runs per poll, in this order of priority, when several buttons go down
        // together.
        if ((pressed & GameInput.PadA) != 0)
        {
            Press(_row, _column);
        }
        else if ((pressed & GameInput.PadX) != 0)
        {
            Delete();
        }
        else if ((pressed & GameInput.PadY) != 0)
        {
            Type(" ");
        }
        else if ((pressed & GameInput.PadLeftShoulder) != 0)
        {
            Shift();
        }
        else if ((pressed & GameInput.PadStart) != 0)
        {
            Accept();
        }
        else if ((pressed & GameInput.PadB) != 0)
        {
            Cancel();
        }
    }

    /// <summary>
    /// The D-pad outranks the stick, and left outranks right and up outranks down when both are
    /// held. A positive stick Y means up, which maps to the previous row.
    /// </summary>
    private static Vector2I Direction(uint buttons, int stickX, int stickY)
    {
        var horizontal = (buttons & GameInput.PadLeft) != 0 || stickX < -StickDeadZone ? -1
            : (buttons & GameInput.PadRight) != 0 || stickX > StickDeadZone ? 1
            : 0;
        var vertical = (buttons & GameInput.PadUp) != 0 || stickY > StickDeadZone ? -1
            : (buttons & GameInput.PadDown) != 0 || stickY < -StickDeadZone ? 1
            : 0;
        return new Vector2I(horizontal, vertical);
    }

    private void Move(Vector2I direction)
    {
        if (direction == Vector2I.Zero)
        {
            return;
        }

        var rowCount = Rows.Length + 1;
        var previous = Columns(_row);
        // Rows wrap around. Moving up from row 0 lands on the action row, index 4.
        _row = ((_row + direction.Y) % rowCount + rowCount) % rowCount;
        if (direction.Y != 0 && Columns(_row) != previous)
        {
            // The column is scaled to the new row length. Column 7 in a ten-key row becomes 7*4/10
            // = 2 (Del) in the action row. Going back, column 2 becomes 2*10/4 = 5.
            _column = Math.Min(Columns(_row) - 1, _column * Columns(_row) / previous);
        }

        // The double modulo keeps the result non-negative, because % in C# can return a negative
        // value.
        _column = ((_column + direction.X) % Columns(_row) + Columns(_row)) % Columns(_row);
        Relabel();
    }

    private static int Columns(int row) => row < Rows.Length ? Rows[row].Length : Actions.Length;

    private void Press(int row, int column)
    {
        // Moves the highlight to the pressed cell, so mouse clicks and pad presses share one
        // cursor.
        _row = row;
        _column = column;
        if (row < Rows.Length)
        {
            var text = Rows[row][column].ToString();
            Type(_shift ? text.ToUpperInvariant() : text);
            // Shift is one-shot: it turns itself off after typing one uppercase letter.
            if (_shift)
            {
                Shift();
            }

            Relabel();
            return;
        }

        switch (column)
        {
            case 0:
                Shift();
                break;
            case 1:
                Type(" ");
                break;
            case 2:
                Delete();
                break;
            default:
                Accept();
                break;
        }
    }

    private void Type(string text)
    {
        // Text that would exceed MaxLength is dropped whole, not cut short.
        if (_line.Text.Length + text.Length > _line.MaxLength)
        {
            return;
        }

        var caret = Math.Clamp(_line.CaretColumn, 0, _line.Text.Length);
        _line.Text = _line.Text.Insert(caret, text);
        _line.CaretColumn = caret + text.Length;
    }

    private void Delete()
    {
        var caret = Math.Clamp(_line.CaretColumn, 0, _line.Text.Length);
        // Removes the character before the caret and does nothing when the caret is at the start.
        if (caret > 0)
        {
            _line.Text = _line.Text.Remove(caret - 1, 1);
            _line.CaretColumn = caret - 1;
        }
    }

    private void Shift()
    {
        _shift = !_shift;
        Relabel();
    }

    private void Accept()
    {
        if (!_panel.Visible)
        {
            return;
        }

        // Closing happens before the event fires, so a handler that calls Open again finds the
        // panel hidden and the count stays right.
        Close();
        Accepted?.Invoke(_line.Text);
    }

    private void Cancel()
    {
        if (!_panel.Visible)
        {
            return;
        }

        Close();
        Cancelled?.Invoke();
    }

    private void Close()
    {
        if (_panel.Visible)
        {
            _open--;
        }

        _panel.Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        _line.ReleaseFocus();
    }

    /// <summary>
    /// Updates the letter case and the highlight, using the toggle state of the buttons to mark the
    /// cursor cell.
    /// </summary>
    private void Relabel()
    {
        for (var r = 0; r < Rows.Length; r++)
        {
            for (var c = 0; c < 10; c++)
            {
                var text = Rows[r][c].ToString();
                _keys[r, c].Text = _shift ? text.ToUpperInvariant() : text;
            }
        }

        for (var r = 0; r <= Rows.Length; r++)
        {
            for (var c = 0; c < Columns(r); c++)
            {
                _keys[r, c].ButtonPressed = r == _row && c == _column;
            }
        }

        // The Shift key shows its state through the case of its label.
        _keys[Rows.Length, 0].Text = _shift ? "SHIFT" : "Shift";
    }

    private static Button Key(string text, Action pressed)
    {
        // The buttons never take focus from the LineEdit. Toggle mode lets ButtonPressed show the
        // highlight.
        var button = new Button
        {
            Text = text,
            ToggleMode = true,
            FocusMode = FocusModeEnum.None,
        };
        button.Pressed += pressed;
        return button;
    }
}
