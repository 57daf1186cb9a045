using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>The two-player options' "Game Mode" row, painted from a copy of a pick box pattern.
/// Its arrowleft and arrowright are the targets the pointer can hit.</summary>
public partial class Engine_UiCoopModeRow : Node3D
{
    /// <summary>The name of the pick box pattern the row is copied from.</summary>
    public const string PatternName = "pickbox1";

    /// <summary>
    /// Indexed by mode; Show clamps any mode outside 0 to 2 to the nearest end, so 7 shows "Split
    /// Screen: Top and Bottom".
    /// </summary>
    public static readonly string[] Labels = { "Shared Screen", "Split Screen: Side by Side", "Split Screen: Top and Bottom" };

    private MeshInstance3D? _label;
    private Node3D? _left;
    private Node3D? _right;
    private string _painted = string.Empty;

    public Engine_UiTheme? Theme { get; set; }

    /// <summary>A copy of the pattern, placed at the row's own origin.</summary>
    public static Engine_UiCoopModeRow? FromPattern(Node3D pickbox, Engine_UiTheme theme)
    {
        if (pickbox is null) return null;
        var row = new Engine_UiCoopModeRow { Name = "CoopModeRow", Theme = theme };
        var copy = (Node3D)pickbox.Duplicate();
        // Keeps the pattern's rotation and scale but drops its position, so only the row's own
        // transform places the copy.
        copy.Transform = new Transform3D(pickbox.Transform.Basis, Vector3.Zero);
        copy.Visible = true;
        row.AddChild(copy);
        row._label = Engine_UiTheme.FindByName(copy, "text") as MeshInstance3D;
        row._left = Engine_UiTheme.FindByName(copy, "arrowleft") as Node3D;
        row._right = Engine_UiTheme.FindByName(copy, "arrowright") as Node3D;
        return row;
    }

    public void Show(int mode)
    {
        string label = Labels[Mathf.Clamp(mode, 0, Labels.Length - 1)];
        // Skips repainting an unchanged label. _painted is set only after the null checks, so a
        // call made before the label or theme exists is retried on the next call.
        if (label == _painted || _label is null || Theme is null) return;
        _painted = label;
        int size = _label.HasMeta("text_size") ? (int)_label.GetMeta("text_size") : 20;
        int hAlign = _label.HasMeta("text_halign") ? (int)_label.GetMeta("text_halign") : (int)HorizontalAlignment.Center;
        int vAlign = _label.HasMeta("text_valign") ? (int)_label.GetMeta("text_valign") : (int)VerticalAlignment.Center;
        Vector2 box = _label.HasMeta("text_box") ? (Vector2)_label.GetMeta("text_box") : Vector2.Zero;
        Color colour = _label.HasMeta("text_colour") ? (Color)_label.GetMeta("text_colour") : Colors.White;
        // Alpha is forced to 1 whatever the stored colour says.
        Theme.Paint(_label, label, size, new Color(colour.R, colour.G, colour.B, 1f), hAlign, vAlign, box.X, box.Y, 0);
    }

    /// <summary>-1 left, 1 right: where the pointer sits, given the arrows' own bounds.</summary>
    public int ArrowAt(Vector2 at)
    {
        // Each arrow's bounds grow by 8 units of slack. Left is tested first, so it wins where the
        // two overlap. 0 means neither.
        if (_left is not null && Engine_UiPointer.CanvasBounds(_left) is { } left && left.Grow(8f).HasPoint(at)) return -1;
        if (_right is not null && Engine_UiPointer.CanvasBounds(_right) is { } right && right.Grow(8f).HasPoint(at)) return 1;
        return 0;
    }
}
