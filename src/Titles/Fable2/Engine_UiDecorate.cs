/*
 * Builds and drives the decorate-mode side panel: a scaled frame, a paged list of up to seven
 * rows, a fixed set of action buttons, an X/Y/Z rotation readout and a help page. Build must run
 * first, since every other member paints into the label meshes and hit rectangles it creates.
 * Callers push state through ShowRows, Help, Collision, ShowRotation and Status, and map pointer
 * positions to a slot with Hit. The shared _hits table ties them together: ResizePanel and
 * MoveAction rewrite it whenever the panel switches between the full and compact layouts, and Hit
 * filters it by the current mode.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public partial class Engine_UiDecorate : Node3D
{
    private const string TouchHint = "Tap an object to pick it up";
    private const string TouchHelp = "Tap an object   Pick it up\nTap the room   Put it down there\nDrag the object   Slide it\nPlace   Put it down where it is\nLeft side   Move camera\nDrag   Look around\nRaise / Lower   Camera up / down\nTurn left / right   Rotate\nItem up / down   Item height\nTap X / Y / Z   Then Turn: 15 degrees\nCancel   Put it back\nBack gesture   Back, or exit";
    public const float Width = 430;
    public const float Height = 640;
    public const int PageSize = 7;
    /// <summary>
    /// These values double as indices into _hits. Subtracting SelectAction gives the slot in
    /// _actions, so Select is 0 and PutAway is 9; 11 and 12 are the page arrows and have no button.
    /// </summary>
    private const int SelectAction = 7, BackAction = 8, InventoryAction = 9, ControlsAction = 10, HideAction = 13, ExitAction = 14, CollisionAction = 15, PutAwayAction = 16;
    private static readonly Color Ink = new(.16f, .12f, .08f, 1), Red = new(.45f, .13f, .07f, 1);
    public Rect2 PanelBounds { get; private set; } = new(-215, -320, Width, Height);
    private readonly MeshInstance3D[] _rows = new MeshInstance3D[PageSize];
    /// <summary>
    /// Slot layout: 0–6 are list rows, 7–16 are actions and page arrows, and 17–19 are the X/Y/Z
    /// rotation fields; Hit returns the slot index that was hit.
    /// </summary>
    private readonly Rect2[] _hits = new Rect2[20];
    /// <summary>
    /// Indexed by action minus SelectAction; slots 4 and 5 (values 11 and 12) stay null because the
    /// page arrows have no button node.
    /// </summary>
    private readonly Node3D[] _actions = new Node3D[10];
    private Ui.Engine_UiTheme _theme;
    private MeshInstance3D _title, _heading, _page, _collision, _select, _back, _help;
    private string _status = "", _headingText = "";
    private Node3D _body, _frame;
    private Vector2 _frameSize, _frameCenter;
    private float _canvasWidth = 1280;
    private bool _compact, _controller, _placing;
    private Node3D _rotationRow;
    private readonly MeshInstance3D[] _rotationValues = new MeshInstance3D[3];
    private readonly string[] _rotationTexts = { "", "", "" };
    private int _rotationAxis = -1;
    private bool _rotationEditing;
    /// <summary>
    /// NaN never compares equal, so the first ShowRotation(Vector3) call repaints all three axes.
    /// </summary>
    private Vector3 _rotationDegrees = new(float.NaN, float.NaN, float.NaN);
    public bool HelpOpen { get; private set; }
    /// <summary>
    /// Throws if the theme has no frame art or the frame reports no canvas bounds, because the
    /// frame's size and centre are needed to scale it to every panel height.
    /// </summary>
    public void Build(Ui.Engine_UiTheme theme)
    {
        _theme = theme;
        _frame = theme.Art("MsgFrame", 0, false, true) ?? throw new InvalidOperationException("Fable 2's menu frame is unavailable.");
        AddChild(_frame);
        if (Ui.Engine_UiPointer.CanvasBounds(_frame) is not { } frameBounds) throw new InvalidOperationException("The native frame has no bounds.");
        // The centre is stored relative to this node so ResizePanel can offset the scaled frame
        // and centre it on the origin.
        _frameCenter = frameBounds.GetCenter() - new Vector2(GlobalPosition.X, GlobalPosition.Y);
        _frameSize = frameBounds.Size;
        _title = Label("Decorate", 28, new(0, Height / 2 - 50), Width - 70, 1, Red);
        _heading = Label("Furniture inventory", 19, new(0, Height / 2 - 88), Width - 70, 1);
        _body = new Node3D();
        AddChild(_body);
        for (var row = 0; row < PageSize; row++)
        {
            // Rows sit 39 units apart, from 178 for row 0 down to -56 for row 6, and each row's
            // 36-high hit box is centred on its line.
            var top = 178 - row * 39;
            _rows[row] = Label("", 17, new(-178, top), Width - 74, parent: _body);
            _hits[row] = new(-Width / 2 + 30, top - 18, Width - 60, 36);
        }
        _page = Label("", 15, new(0, -96), Width - 70, 1);
        _select = Action(SelectAction, "a_img", "Select / place", new(-Width / 2 + 38, -143));
        _back = Action(BackAction, "b_img", "Deselect", new(18, -143));
        Action(InventoryAction, "x_img", "Inventory", new(-Width / 2 + 38, -185));
        Action(ExitAction, "start.img", "Exit mode", new(18, -185));
        Action(ControlsAction, "back.img", "Controls", new(-Width / 2 + 38, -227));
        Action(HideAction, "right.img", "Hide UI", new(18, -227));
        _collision = Action(CollisionAction, "dpad.img", "Collision: Off", new(-Width / 2 + 38, -269));
        Action(PutAwayAction, "y_img", "Put away", new(18, -269));
        // Put away only applies while an item is being placed, so ShowRows reveals it again in
        // that state.
        _actions[PutAwayAction - SelectAction].Visible = false;
        _help = Label("", 16, new(-178, 175), Width - 74, parent: _body);
        _help.Visible = false;
        // The left and right page-arrow areas flank the "< n / m >" label at y -96.
        _hits[11] = new(-Width / 2 + 30, -111, 150, 30);
        _hits[12] = new(Width / 2 - 180, -111, 150, 30);
        _rotationRow = new Node3D { Position = new(0, 60, 0), Visible = false };
        AddChild(_rotationRow);
        for (var axis = 0; axis < 3; axis++)
        {
            // Axes are spaced 126 apart, giving centres at -126, 0 and 126.
            var x = (axis - 1) * 126f;
            _ = Label(new[] { "X", "Y", "Z" }[axis], 16, new(x, 28), 110, 1, parent: _rotationRow);
            _rotationRow.AddChild(new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = new(110, 32) }, Position = new(x, 0, 9),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    AlbedoColor = new(.45f, .30f, .13f, .15f)
                }
            });
            _rotationValues[axis] = Label("0.0°", 18, new(x, 0), 108, 1, parent: _rotationRow);
            // The hit box reaches from 42 to 78 above the row origin. The row itself sits at y 60,
            // so these boxes use a different origin from the meshes.
            _hits[17 + axis] = new(x - 55, 42, 110, 36);
        }
        // Applies the full-height layout and positions the panel for the default 1280-wide canvas.
        ResizePanel(false);
    }
    /// <summary>
    /// Depth 10 keeps text in front of the frame and in front of the rotation backing quads at
    /// depth 9.
    /// </summary>
    private MeshInstance3D Label(string text, int size, Vector2 at, float width, int align = 0, Color? color = null, Node3D parent = null)
    {
        var mesh = _theme.Label(text, size, color ?? Ink, align, 1, width);
        mesh.Position = new(at.X, at.Y, 10);
        (parent ?? this).AddChild(mesh);
        return mesh;
    }
    /// <summary>
    /// Registers the button node and its hit box under the action's slot and returns the text label
    /// so callers can repaint it later.
    /// </summary>
    private MeshInstance3D Action(int action, string tag, string text, Vector2 at, float width = 145)
    {
        var button = new Node3D { Position = new(at.X, at.Y, 0) };
        AddChild(button);
        _actions[action - SelectAction] = button;
        // The icon is optional: it is added only when the markup tag resolves and the theme's
        // texture loader returns art. Otherwise the button shows text alone.
        if (Engine_UiTextMarkup.Find(tag) is { } marker && _theme.Textures?.Invoke($"{marker.Texture}.tex") is { } art)
            button.AddChild(new MeshInstance3D { Mesh = new QuadMesh { Size = new(30, 30) }, MaterialOverride = Ui.Engine_UiTheme.IconMaterial(art, 1f), Position = new(15, 0, 10), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        // The box starts 3 left of the button and adds 36 to the text width so it covers the
        // 30-wide icon as well.
        _hits[action] = new(at.X - 3, at.Y - 18, width + 36, 36);
        return Label(text, 16, new(36, 0), width, parent: button);
    }
    /// <summary>
    /// Takes the offset from SelectAction rather than the action value. The hit width is fixed at
    /// 181, the default 145 text width plus 36.
    /// </summary>
    private void MoveAction(int action, Vector2 position)
    {
        if (_actions[action] is { } button)
            button.Position = new(position.X, position.Y, 0);
        _hits[SelectAction + action] = new(position.X - 3, position.Y - 18, 181, 36);
    }
    /// <summary>
    /// Records the input mode it laid out for, so ShowRows can detect a later switch between
    /// keyboard/mouse and controller or touch.
    /// </summary>
    private void ResizePanel(bool compact)
    {
        _compact = compact;
        _controller = !Ui.Engine_UiInputMode.KeyboardMouse;
        // Heights are 640 for the full list, 280 for the compact room view, and 400 when compact
        // while placing, which leaves space for the rotation row.
        float height = compact ? _placing ? 400 : 280 : Height;
        PanelBounds = new(-Width / 2, -height / 2, Width, height);
        _frame.Scale = new(Width / _frameSize.X, height / _frameSize.Y, 1);
        // Scaling moves the frame's off-centre midpoint, so the offset is scaled too. This keeps
        // the frame centred on the node's origin.
        _frame.Position = new(-_frameCenter.X * _frame.Scale.X, -_frameCenter.Y * _frame.Scale.Y, 0);
        _title.Position = new(0, compact ? _placing ? 164 : 104 : 270, 10);
        _heading.Position = new(0, compact ? _placing ? 124 : 64 : 232, 10);
        MoveAction(CollisionAction - SelectAction, new(-177, compact ? -106 : -269));
        MoveAction(PutAwayAction - SelectAction, new(18, compact ? -106 : -269));
        MoveAction(SelectAction - SelectAction, new(-177, compact ? 20 : -143));
        MoveAction(BackAction - SelectAction, new(18, compact ? 20 : -143));
        MoveAction(InventoryAction - SelectAction, new(-177, compact ? -22 : -185));
        MoveAction(ExitAction - SelectAction, new(18, compact ? -22 : -185));
        MoveAction(ControlsAction - SelectAction, new(-177, compact ? -64 : -227));
        MoveAction(HideAction - SelectAction, new(18, compact ? -64 : -227));
        Layout(_canvasWidth);
    }
    public void ShowRows(IReadOnlyList<string> labels, int selected, bool room, bool placing, string target = "")
    {
        var compact = !HelpOpen && (room || placing);
        var resized = _placing != placing; _placing = placing;
        // _controller was stored as the negation of KeyboardMouse, so equality here means the
        // input mode changed since the last resize.
        if (resized || _compact != compact || _controller == Ui.Engine_UiInputMode.KeyboardMouse) ResizePanel(compact);
        _rotationRow.Visible = placing && !HelpOpen;
        _actions[PutAwayAction - SelectAction].Visible = placing && !HelpOpen;
        _headingText = HelpOpen ? "Controls" : placing ? "Preview only — confirm to place" : room ? target.Length > 0 ? target : _controller ? "Aim at an object and press A" : Ui.Engine_UiInputMode.Touch ? TouchHint : "Click an object to select it" : "Furniture inventory";
        PaintHeading();
        // Rounds down to the first index of the selected item's page. For example, selected 10
        // gives page 7, so rows show labels 7 through 13.
        var page = selected / PageSize * PageSize;
        for (var index = 0; index < PageSize; index++)
        {
            _rows[index].Visible = !HelpOpen && !compact;
            // Render empty permanent rows when no ordinary page content exists, so
            // room and
            // inventory share one stable panel framing and row gutter.
            var text = page + index < labels.Count ? labels[page + index] : "";
            // Only the first row carries the empty-state message; the remaining rows stay blank.
            if (labels.Count == 0 && index == 0) text = room ? "No movable objects found" : "No furniture in your inventory";
            // The selected row is highlighted in red only in the inventory list; room and placing
            // views use ink for every row.
            _ = _theme.Paint(_rows[index], text, 17, room || placing ? Ink : page + index == selected ? Red : Ink, 0, 1, Width - 74);
            // Shrinks a label whose painted width exceeds 356 so it fits the row. Shorter labels
            // keep scale 1, and the Max guards against an empty label with zero width.
            _rows[index].Scale = Vector3.One * Math.Min(1, (Width - 74) / Math.Max(_rows[index].GetAabb().Size.X, 1));
        }
        // The page count is a ceiling division with a minimum of 1. For example, 15 labels give "1
        // / 3" on the first page, and an empty list shows "1 / 1".
        _ = _theme.Paint(_page, HelpOpen || room || placing ? "" : $"<    {page / PageSize + 1} / {Math.Max(1, (labels.Count + PageSize - 1) / PageSize)}    >", 15, Ink, 1, 1, Width - 70);
        _ = _theme.Paint(_select, placing ? _rotationEditing ? "Done" : "Confirm" : "Select", 16, Ink, 0, 1, 145);
        _ = _theme.Paint(_back, placing ? "Cancel" : HelpOpen || !room ? "Back" : "Deselect", 16, Ink, 0, 1, 145);
    }
    public void Help(bool open)
    {
        HelpOpen = open;
        _help.Visible = open;
        _ = _theme.Paint(_help, Ui.Engine_UiInputMode.Touch ? TouchHelp :
            Ui.Engine_UiInputMode.KeyboardMouse ? "Click / Enter   Select or confirm\nMouse   Move preview\nWASD   Camera   /   RMB   Look\nQ / E   Camera down / up\nWheel   Item up / down; otherwise zoom\nComma / period   Rotate 45 degrees\nZ / C   Rotate   /   F / R   Item height\nClick X / Y / Z   Edit rotation\nEnter   Accept angle   /   Esc   Cancel\nShift   Faster   /   Ctrl   Slower\nDelete   Put away\nTab   Furniture inventory\nK   Collision on / off\nU   Hide UI   /   H   Controls\nF10   Exit Decorate mode" :
            "Left stick   Move camera\nRight stick   Look around\nLT / RT   Camera down / up\nA   Select / confirm   /   B   Cancel\nLB / RB   Rotate preview\nD-pad up / down   Push / pull item\nD-pad left   Collision on / off\nY   Put away   /   Hold L3   Faster\nX   Furniture inventory\nView   Controls   /   R3   Hide UI\nMenu   Exit Decorate mode", 15, Ink, 0, 0, Width - 74);
    }
    public void Collision(bool enabled) => _ = _theme.Paint(_collision, "Collision: " + (enabled ? "On" : "Off"), 16, Ink, 0, 1, 145);
    public void ShowRotation(string text, bool editing) => ShowRotation(text, editing, 1);
    /// <summary>
    /// The axis index must be 0–2. The single-axis overload writes to Y, which is index 1.
    /// </summary>
    public void ShowRotation(string text, bool editing, int axis)
    {
        // Skips repainting when nothing changed, so per-frame calls with the same text are cheap.
        if (_rotationTexts[axis] == text && _rotationEditing == editing && _rotationAxis == axis) return;
        _rotationTexts[axis] = text;
        _rotationEditing = editing; _rotationAxis = axis;
        if (_placing) _ = _theme.Paint(_select, editing ? "Done" : "Confirm", 16, Ink, 0, 1, 145);
        // While editing, the value is drawn red with a " |" cursor; a committed value is drawn in
        // ink with a degree sign.
        _ = _theme.Paint(_rotationValues[axis], text + (editing ? " |" : "°"), 18, editing ? Red : Ink, 1, 1, 108);
    }
    public void ShowRotation(float degrees) => ShowRotation(new Vector3(0, degrees, 0));
    public void ShowRotation(Vector3 degrees)
    {
        // Independent axes: committing an edited X must not reset Y/Z.
        var editing = _rotationEditing ? _rotationAxis : -1;
        for (var axis = 0; axis < 3; axis++)
        {
            var value = MathF.Round(degrees[axis], 1);
            // The axis being edited is repainted even when its value is unchanged; painting it
            // with editing false clears its cursor. Each repaint resets the edit state, so after
            // the loop no axis is marked as editing.
            if (_rotationDegrees[axis] != value || editing == axis)
            {
                _rotationDegrees[axis] = value;
                ShowRotation(value.ToString("0.0", CultureInfo.InvariantCulture), false, axis);
            }
        }
    }
    // Keep possibly long hints inside the menu's safe aperture.
    public void Status(string text)
    {
        // Repeated identical status text causes no repaint. An empty string restores the heading
        // text.
        if (_status == text) return;
        _status = text; PaintHeading();
    }
    // Keep transient prompts inside the visible frame without destroying the
    // owning heading text.
    private void PaintHeading()
    {
        // A status message takes the heading's place, in red, until it is cleared; the help page
        // hides it.
        var statusVisible = _status.Length > 0 && !HelpOpen;
        _ = _theme.Paint(_heading, statusVisible ? _status : _headingText, 19, statusVisible ? Red : Ink, 1, 1, Width - 70);
        // Shrinks the heading so long hints fit within 360 units.
        _heading.Scale = Vector3.One * Math.Min(1, (Width - 70) / Math.Max(_heading.GetAabb().Size.X, 1));
    }
    public void Layout(float canvasWidth)
    {
        _canvasWidth = canvasWidth;
        // Pins the panel's left edge 20 units inside the canvas; at width 1280 the centre is at x
        // -405. Compact panels drop so their bottom rests at -340, for example y -200 for the
        // 280-high panel.
        Position = new(-canvasWidth / 2 + 20 + Width / 2, _compact ? -340 + PanelBounds.Size.Y / 2 : 0, 0);
    }
    public int Hit(Vector2 point)
    {
        // Starts at the first action slot when rows are hidden. The page arrows count only in the
        // full list, and Put away and the rotation fields count only while placing with help
        // closed; the first matching slot wins, and -1 means no hit.
        for (var index = HelpOpen || _compact ? PageSize : 0; index < _hits.Length; index++)
            if ((!HelpOpen && !_compact || (index != 11 && index != 12)) && (index < 16 || _placing && !HelpOpen) && _hits[index].HasPoint(point))
                return index;
        return -1;
    }
}
