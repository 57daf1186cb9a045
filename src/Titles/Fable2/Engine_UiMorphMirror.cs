using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The native Murgo's Mirror screen: a parchment page with a list of settings
/// rows and three action buttons. <see cref="ActionAt"/> owns
/// the click subjects; rows are the visible slice of <see cref="Engine_MorphMirrorSettings"/>.
/// </summary>
public partial class Engine_UiMorphMirror : Node3D
{
    private readonly MeshInstance3D[] _names = new MeshInstance3D[10], _values = new MeshInstance3D[10];
    private readonly Node3D[] _rows = new Node3D[10];
    /// <summary>
    /// Hit areas 0..19 are the arrows of the ten rows and 20..22 the buttons, which is what
    /// ActionAt relies on.
    /// </summary>
    private readonly Rect2[] _hits = new Rect2[23];

    /// <summary>The parchment's size.</summary>
    public const float Width = 480, Height = 640;

    /// <summary>Row ink and selected-row ink.</summary>
    private static readonly Color Ink = new(0.16f, 0.12f, 0.08f, 1f);
    private static readonly Color SelectedInk = new(0.45f, 0.13f, 0.07f, 1f);

    private Engine_UiTheme _theme = null!;
    private MeshInstance3D _status = null!, _band = null!;
    private int _count, _first;

    /// <summary>The first shown settings row.</summary>
    public int FirstRow => _first;

    /// <summary>
    /// Centre of the top row and the step between rows, down the page.
    /// </summary>
    private const float FirstRowY = 177, RowStep = 32;

    /// <summary>Builds the parchment, titles, rows, status line and buttons.</summary>
    public void Build(Engine_UiTheme theme)
    {
        _theme = theme;
        var art = theme.Art("MsgFrame") ?? throw new InvalidOperationException("The native menu parchment is unavailable.");
        AddChild(art);
        var bounds = Engine_UiPointer.CanvasBounds(art) ?? throw new InvalidOperationException("The native parchment is empty.");
        // The parchment's canvas bounds are made relative to this node, so the next two lines
        // centre it on the node's origin.
        var center = bounds.GetCenter() - new Vector2(GlobalPosition.X, GlobalPosition.Y);
        art.Scale = new Vector3(Width / bounds.Size.X, Height / bounds.Size.Y, 1);
        art.Position = new Vector3(-center.X * art.Scale.X, -center.Y * art.Scale.Y, 0);
        _band = Engine_UiTheme.SelectionBand(new Vector2(446, 30));
        AddChild(_band);

        Label(this, "Murgo's Mirror", 28, new Vector2(0, 259), 400, 1, SelectedInk);
        Label(this, "Shape your appearance", 17, new Vector2(0, 224), 400, 1);

        for (var i = 0; i < _rows.Length; i++)
        {
            // Rows go down the page: row 0 sits at 177 and row 9 at 177 - 9 * 32 = -111.
            var y = FirstRowY - i * RowStep;
            _rows[i] = new Node3D(); AddChild(_rows[i]);
            _names[i] = Label(_rows[i], "", 18, new Vector2(-204, y), 212);
            _values[i] = Label(_rows[i], "", 17, new Vector2(112, y), 128, 1);
            Label(_rows[i], "<", 20, new Vector2(30, y), 28, 1);
            Label(_rows[i], ">", 20, new Vector2(200, y), 28, 1);
            // Each hit box is 36 by 30 around its arrow label, e.g. the left arrow at x 30 gives
            // 12..48.
            _hits[i * 2] = new Rect2(12, y - 15, 36, 30);
            _hits[i * 2 + 1] = new Rect2(182, y - 15, 36, 30);
        }
        _status = Label(this, "", 15, new Vector2(0, -160), 405, 1);
        Action(20, "a_img", "Apply", new Vector2(-185, -215));
        Action(21, "b_img", "Cancel", new Vector2(20, -215));
        Action(22, "x_img", "Reset", new Vector2(-82, -262));
    }

    /// <summary>A themed label at a point of the page, in Ink unless a colour is given.</summary>
    private MeshInstance3D Label(Node3D parent, string text, int size, Vector2 at, float width, int align = 0,
        Color? color = null)
    {
        var label = _theme.Label(text, size, color ?? Ink, align, 1, width);
        label.Position = new Vector3(at.X, at.Y, 10);
        parent.AddChild(label);
        return label;
    }

    /// <summary>One button image with its label and hit area.</summary>
    private void Action(int action, string tag, string text, Vector2 at)
    {
        var marker = Engine_UiTextMarkup.Find(tag) ?? throw new InvalidOperationException("The native mirror button artwork is unavailable.");
        var texture = _theme.Textures?.Invoke(marker.Texture + ".tex")
            ?? throw new InvalidOperationException("The native mirror button artwork is unavailable.");
        AddChild(new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(36, 36) },
            MaterialOverride = Engine_UiTheme.IconMaterial(texture, 1f), Position = new Vector3(at.X + 18, at.Y, 10), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        Label(this, text, 18, at + new Vector2(43, 0), 130);
        // The box covers the 36-wide icon and the label to its right.
        _hits[action] = new Rect2(at.X - 3, at.Y - 19, 175, 38);
    }

    /// <summary>Shows the visible slice of the settings, keeping the selection in view.</summary>
    public void ShowSettings(Engine_MorphMirrorSettings settings)
    {
        // The first clamp keeps the selection on screen: with Selected 14 and ten rows, _first
        // stays within 5..14. The second clamp, applied last, stops the page scrolling past the
        // end even if that hides the selection.
        _first = Math.Clamp(_first, Math.Max(0, settings.Selected - _rows.Length + 1), Math.Max(0, settings.Selected));
        _first = Math.Clamp(_first, 0, Math.Max(0, settings.Count - _rows.Length));
        _count = Math.Min(_rows.Length, settings.Count - _first);
        for (var i = 0; i < _rows.Length; i++)
        {
            _rows[i].Visible = i < _count;
            if (i >= _count) continue;
            var row = _first + i;
            var ink = row == settings.Selected ? SelectedInk : Ink;
            _theme.Paint(_names[i], settings.Title(row), 18, ink, 0, 1, 212);
            // Values shrink to fit their column.
            _theme.Paint(_values[i], settings.Display(row), 17, ink, 1, 1, 128);
            // Example: a value 256 units wide is scaled to 0.5; the Max with 1 avoids dividing by
            // zero for empty text.
            _values[i].Scale = Vector3.One * Math.Min(1, 128 / Math.Max(_values[i].GetAabb().Size.X, 1));
        }
        var selected = settings.Selected - _first;
        _band.Visible = selected >= 0 && selected < _count;
        // The band sits at depth 5, between the parchment and the text at depth 10.
        _band.Position = new Vector3(10, FirstRowY - selected * RowStep, 5);
        // Rows below LookRows are locked while automatic morphs are on.
        SetStatus(settings.Automatic && settings.Selected < settings.LookRows
            ? "Turn automatic morphs off to customise" : "");
    }

    /// <summary>Places the page near the left edge of a screen of the given width.</summary>
    public void Layout(float width) => Position = new Vector3(-width / 2 + 20 + 240, 0, 0);

    /// <summary>The status line above the buttons.</summary>
    public void SetStatus(string text) => _theme.Paint(_status, text, 15, SelectedInk, 1, 1, 405);

    /// <summary>Buttons are indexes 20..22; the arrows of shown row i are 2i and 2i + 1.</summary>
    public int ActionAt(Vector2 point)
    {
        for (var i = 0; i < _hits.Length; i++)
            if ((i >= 20 || i < _count * 2) && _hits[i].HasPoint(point)) return i;
        return -1;
    }
}
