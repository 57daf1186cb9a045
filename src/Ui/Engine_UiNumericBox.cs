using System.Linq;
using Godot;

namespace Peldelix.Ui;

// engine_ui_numeric_box.cs: the authored numeric adjuster, one more Mesh View with the same
// joins and readout spelling as the other authored boxes.

/// <summary>One authored numeric adjuster placed in the world: the query panel, the dimmed
/// backing and the paper, cloned in as they shipped with their arrows, the numeral as its own
/// mesh. Hidden until asked.</summary>
public partial class Engine_UiNumericBox : Node3D, IUiSurfaceView
{
    /// <summary>The base-named group of authored units.</summary>
    public const uint Block = 1022u;

    public static string BoxName => Engine_UiTemplates.BoxUnit(Block, 0, "QueryBox");
    public static string DimName => Engine_UiTemplates.BoxUnit(Block, 1, "Background");
    public static string PaperName => Engine_UiTemplates.BoxUnit(Block, 2, "Paper");

    private Node3D _box;

    /// <summary>The price widget's own join ordinals, resolved from its Text and its
    /// up/down arrows.</summary>
    public sealed class Joins
    {
        public int Body = -1, Value = -1, ArrowUp = -1, ArrowDown = -1;
    }

    public string LastReport { get; private set; } = string.Empty;
    public Engine_UiTheme Theme { get; set; }
    public bool HasShippedArt { get; private set; }

    /// <summary>This authored unit's own presentation-record name inside the base block.</summary>
    public static string Presentation => Engine_UiTemplates.BoxPresentation(Block, "numericadjusterbox");

    private static string P(string path) => Engine_UiTemplates.BoxPath(Block, path);

    /// <summary>The joins, resolved from the window's own decoded records.</summary>
    public static Joins Resolve(Engine_UiScreen screen)
    {
        UiNode box = Engine_UiStatedPanel.FindByName(
            screen.Roots, Engine_UiTemplates.BoxUnit(Block, 0, "QueryBox"));
        UiNode body = Engine_UiStatedPanel.Child(box, P("Text"));
        UiNode price = Engine_UiStatedPanel.Child(box, P("PriceWidget"));
        UiNode value = Engine_UiStatedPanel.Child(price, P("Text"));
        UiNode arrows = Engine_UiStatedPanel.Child(price, P("Arrows"));
        UiNode up = Engine_UiStatedPanel.Child(arrows, P("up"));
        UiNode down = Engine_UiStatedPanel.Child(arrows, P("down"));
        // A Joins is returned only when all four parts are found; a window missing any of them
        // gets null, never a partial set of ordinals.
        if (body is null || value is null || up is null || down is null) { return null; }
        return new Joins
        {
            Body = body.Ordinal,
            Value = value.Ordinal,
            ArrowUp = up.Ordinal,
            ArrowDown = down.Ordinal,
        };
    }

    /// <summary>Stands the box up cloned from the pattern book.</summary>
    public static Engine_UiNumericBox FromPatternBook(Engine_UiTheme book, string name = "NumericBox")
    {
        Engine_UiNumericBox box = new()
        {
            Name = name,
            Visible = false,
            Theme = book,
        };
        if (book is null)
        {
            box.LastReport = "no pattern book — the box has no art";
            return box;
        }

        int cloned = 0;
        foreach (string unit in new[] { BoxName, DimName, PaperName })
        {
            Node3D source = book.ArtSourceNode(unit);
            Node3D group = book.Art(unit);
            if (source is not null && group is not null)
            {
                group.Transform = Engine_UiTheme.CanvasTransform(source);
                Engine_UiStatedPanel.CoverWindow(group, unit);
                box.AddChild(group);
                // ShowStated and ArrowAt work only through the query panel, so without it the box
                // stays unusable whatever else cloned.
                if (unit == BoxName) { box._box = group; }
                cloned++;
            }
        }

        // Groups that did clone stay attached even when fewer than three did, so a partial box can
        // still show.
        box.HasShippedArt = cloned == 3;
        box.LastReport = $"{cloned}/3 authored groups cloned";
        return box;
    }

    /// <summary>Shows the box asked: the value and whether either arrow is live.</summary>
    public void ShowStated(string body, string value, bool canIncrement, bool canDecrement)
    {
        if (_box is null || Theme is null) { LastReport = "no art — not standing in"; return; }
        // An empty caption leaves the previous caption in place; body must not be null.
        if (body.Length > 0)
        {
            MeshInstance3D bodyLabel = _box.GetNodeOrNull<MeshInstance3D>(P("Text"));
            if (bodyLabel is not null) { LastReport = Theme.SetMeshText(bodyLabel, body); }
        }
        MeshInstance3D valueLabel = _box.GetNodeOrNull<MeshInstance3D>(P("PriceWidget/Text"));
        // Only the caption's result goes into LastReport; the value's result is dropped.
        if (valueLabel is not null) { Theme.SetMeshText(valueLabel, value); }
        SetArrow("up", canIncrement);
        SetArrow("down", canDecrement);
        // The box is shown even when either label was not found.
        Visible = true;
    }

    /// <summary>The step a canvas point hits, or zero; the up arrow is tried first.</summary>
    public int ArrowAt(Vector2 at)
    {
        // Up yields -1 and down +1, and up is tried first, so where the two bounds overlap the
        // point counts as up. An arrow turned off in SetArrow is hidden, so it can never be hit.
        foreach ((string arrow, int step) in new[] { ("up", -1), ("down", 1) })
        {
            Node3D node = _box?.GetNodeOrNull<Node3D>(P("PriceWidget/Arrows/") + arrow);
            if (node is not null && node.Visible
                && Engine_UiPointer.CanvasBounds(node) is Rect2 bounds && bounds.HasPoint(at))
            { return step; }
        }
        return 0;
    }

    private void SetArrow(string arrow, bool enabled)
    {
        Node3D node = _box?.GetNodeOrNull<Node3D>(P("PriceWidget/Arrows/") + arrow);
        // A disabled arrow is hidden rather than greyed.
        if (node is not null) { node.Visible = enabled; }
    }
}
