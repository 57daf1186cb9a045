using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// A panel of stacked items, scrolled against the shorter window it shows through.
/// </summary>
/// <remarks>
/// The items are stacked end to end under the window's top, and scrolling moves the
/// contents node within the page, along with the scroll thumb.
/// </remarks>
public sealed class Engine_UiPage
{
    /// <summary>The scroll speed, in page fractions a second per stick unit.</summary>
    public const float ScrollSpeed = 15f;

    /// <summary>The icon's authored edge, used where the mesh's local bounds are not known yet.</summary>
    public const float IconSize = 180f;

    /// <summary>The quad the sizing derives from.</summary>
    public const float QuadBaseSize = 100f;

    /// <summary>
    /// Items are kept in the depth-first order of the contents tree.
    /// </summary>
    private readonly List<(MeshInstance3D Node, float Height)> _items = new();

    private Node3D? _contents;
    private Node3D? _dimensions;
    private Node3D? _upArrow;
    private Node3D? _downArrow;
    private Node3D? _thumb;

    /// <summary>How much of <see cref="TotalHeight"/> shows at once, in body units.</summary>
    public float VisualRange { get; private set; } = QuadBaseSize;

    /// <summary>Every item's height, stacked one under the next.</summary>
    public float TotalHeight { get; private set; } = QuadBaseSize;

    /// <summary><c>0</c> is the top, <c>1</c> puts the last item on the window's edge.</summary>
    public float Position { get; private set; } = 1f;

    /// <summary>The pivot the body sits at inside its node, in that node's units.</summary>
    public Func<Node3D, Vector3>? PivotOf { get; set; }

    /// <summary>Whether the page's parts were found on the body.</summary>
    public bool IsBound => _contents is not null && _dimensions is not null;

    /// <summary>Items collected.</summary>
    public int ItemCount => _items.Count;

    /// <summary>
    /// Finds the page's parts and takes the window's height from its mesh.
    /// </summary>
    public bool Bind(Node3D page)
    {
        _contents = Engine_UiTheme.FindByName(page, "Contents") as Node3D;
        _dimensions = Engine_UiTheme.FindByName(page, "DimensionsImage") as Node3D;
        _upArrow = Engine_UiTheme.FindByName(page, "UpArrow") as Node3D;
        _downArrow = Engine_UiTheme.FindByName(page, "DownArrow") as Node3D;
        _thumb = Engine_UiTheme.FindByName(page, "VerticalScrollingIcon") as Node3D;

        if (!IsBound) return false;

        // The window's height is the hidden quad's Y scale times 100, so a scale of 3.2 gives 320.
        VisualRange = _dimensions!.Scale.Y * QuadBaseSize;
        _dimensions.Visible = false;

        return true;
    }

    /// <summary>
    /// Stacks every item end to end and takes the scroller's height, and then puts the
    /// page in place.
    /// </summary>
    /// <remarks>
    /// The first item's top sits at <c>DimensionsImage</c>'s, and each next one is
    /// stepped down by the height of the one before. The thumb and the page are then
    /// seated at the current position.
    /// </remarks>
    public void Arrange()
    {
        if (!IsBound) return;

        _items.Clear();
        Collect(_contents!);

        // With first at 50 and item heights 40 and 60, the items are placed at 50 and 10, and the
        // total is 100.
        var first = StatedY(_dimensions!);
        var top = 0f;

        foreach (var (node, height) in _items)
        {
            SetStatedY(node, first - top);
            top += height;
        }

        // An empty stack counts as one quad tall, so Scroll never divides by zero.
        TotalHeight = top == 0f ? QuadBaseSize : top;

        UpdateScrollThumb();
        UpdatePagePosition();
    }

    /// <summary>
    /// Scrolls the page by a stick's value.
    /// </summary>
    /// <remarks>
    /// The step is scaled by how much of the stack one quad is, and the position is
    /// kept between <c>0</c> and <c>1</c>.
    /// </remarks>
    public bool Scroll(float stickY, double delta)
    {
        if (!IsBound) return false;

        // With a total of 400, page is 0.25. Stick 1 at a delta of 1/60 then steps 1 × 1/60 × 15 ×
        // 0.25 = 0.0625.
        var page = QuadBaseSize / TotalHeight;
        var next = Position + stickY * (float)delta * ScrollSpeed * page;
        next = Mathf.Clamp(next, 0f, 1f);

        // Once clamped at either end, nothing moves and this returns false.
        if (Mathf.IsEqualApprox(next, Position)) return false;

        Position = next;

        UpdateScrollThumb();
        UpdatePagePosition();
        return true;
    }

    /// <summary>
    /// Places the thumb along the window for the current position.
    /// </summary>
    private void UpdateScrollThumb()
    {
        if (_thumb is null || !GodotObject.IsInstanceValid(_thumb)) return;

        // The thumb travels over the window less 90, centred on zero. A 300 window gives 210, so
        // the thumb runs from -105 at position 0 to 105 at 1.
        var range = VisualRange - 90f;
        SetStatedY(_thumb, -range / 2f + range * Position);
    }

    private void UpdatePagePosition()
    {
        if (_contents is null || !GodotObject.IsInstanceValid(_contents)) return;
        // With a total of 500 in a 300 window, the contents sit at 200 at position 0 and at 0 at
        // position 1. A stack shorter than the window gives a negative offset.
        SetStatedY(_contents, (TotalHeight - VisualRange) * (1f - Position));
    }

    /// <summary>Every item's height and slot, in its stacking order.</summary>
    private void Collect(Node node)
    {
        // Only meshes tagged with "text" meta count. Their height is the local bounds, so the
        // node's own scale is not applied.
        if (node is MeshInstance3D mesh && mesh.Mesh is not null && mesh.HasMeta("text"))
        {
            _items.Add((mesh, mesh.GetAabb().Size.Y));
        }

        foreach (var child in node.GetChildren())
        {
            Collect(child);
        }
    }

    /// <summary>
    /// This is the pivot's Y in the parent's space, not the node's origin.
    /// </summary>
    private float StatedY(Node3D node) => node.Position.Y + (node.Transform.Basis * Pivot(node)).Y;

    private void SetStatedY(Node3D node, float y)
    {
        var pivot = Pivot(node);
        var basis = node.Transform.Basis;
        var stated = node.Position + basis * pivot;
        stated.Y = y;
        // Only the pivot's Y is moved. X and Z stay where they were.
        node.Position = stated - basis * pivot;
    }

    /// <summary>
    /// Without PivotOf, the node's origin is the pivot.
    /// </summary>
    private Vector3 Pivot(Node3D node) => PivotOf is null ? Vector3.Zero : PivotOf(node);

    /// <summary>The page's dimensions, in one line, for the logs.</summary>
    public string Describe() =>
        $"{_items.Count} item(s), {TotalHeight:0} tall in a {VisualRange:0} window, " +
        $"at {Position:0.00}" +
        (_thumb is null ? ", no thumb" : string.Empty) +
        (_upArrow is null && _downArrow is null ? ", no arrows" : string.Empty);
}
