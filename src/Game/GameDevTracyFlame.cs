/*
 * Draws a flame graph from a flat list of tree nodes, where each node points to its parent by
 * index. Show turns sample counts into left edges and widths, stored as fractions of the total.
 * Span maps those fractions to pixels for the current zoom. Both _Draw and HitTest go through
 * Span, so a node that is not drawn cannot be hovered or clicked. Mouse input updates the hover
 * and focus indices and raises Picked.
 */
using System;
using System.Collections.Generic;

using Godot;

using Peldelix.Host;

namespace Peldelix.Game;

// Global by-name flame view: every leaf sample relative to the depth-limited main tree. Left click drills in, right
// click steps back out. Hover tooltip shows the node's total time.
public partial class GameDevTracyFlame : Control {
    /// <summary>
    /// Raised only when a left click hits a node, passing that node's address and name; the same
    /// click also zooms in on the node.
    /// </summary>
    public event Action<ulong, string>? Picked;

    const float RowHeight = 18;
    const int FontSize = 12;

    readonly List<HostTracy.TreeNode> _nodes = [];
    /// <summary>
    /// Each node's left edge and width as fractions of _samples, indexed the same way as _nodes.
    /// </summary>
    double[] _x = [], _w = [];
    ulong _samples;
    /// <summary>
    /// Index of the zoomed-in node; -1 shows the whole tree.
    /// </summary>
    int _focus = -1;
    int _hover = -1;
    Vector2 _mouse;

    public GameDevTracyFlame() {
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
    }

    /// <summary>
    /// Sibling nodes are packed left to right inside their parent, and left[p] holds the next free
    /// offset within parent p. Roots are packed from 0 using rootLeft. A parent must come before
    /// its children in the list. Example: with 100 samples, a root of total 60 gets x 0 and w 0.6;
    /// its children of totals 20 and 30 get x 0 and x 0.2.
    /// </summary>
    public void Show(List<HostTracy.TreeNode> nodes, ulong samples) {
        _nodes.Clear();
        _nodes.AddRange(nodes);
        // Clamped to at least 1 so that an empty capture does not divide by zero.
        _samples = Math.Max(1, samples);
        _x = new double[nodes.Count];
        _w = new double[nodes.Count];
        var left = new double[nodes.Count];
        var rootLeft = 0d;
        var depths = 0;

        for (var i = 0; i < nodes.Count; i++) {
            var n = nodes[i];
            _w[i] = (double) n.Total / _samples;

            if (n.Parent < 0) {
                _x[i] = rootLeft;
                rootLeft += _w[i];
            } else {
                _x[i] = left[n.Parent];
                left[n.Parent] += _w[i];
            }

            left[i] = _x[i];
            depths = Math.Max(depths, n.Depth + 1);
        }

        // The old indices are no longer valid for the new list, so focus and hover are cleared.
        _focus = -1;
        _hover = -1;
        CustomMinimumSize = new(0, depths * RowHeight + 24);
        QueueRedraw();
    }

    // Visible [left, right) in pixels at the current focus, null if outside it or too narrow (not drawn).
    (float, float)? Span(int i) {
        // The visible window in fractional units, given as an offset and a width; with no focus it
        // is [0, 1).
        var o = 0d;
        var w = 1d;

        if (_focus >= 0) {
            // The focused node and all its ancestors stretch to the full width, so the path from
            // the root stays visible.
            if (IsAncestorOfFocus(i)) {
                return (0, Size.X);
            }

            o = _x[_focus];
            w = _w[_focus];

            // Nodes outside the focused range are hidden. The 1e-12 margin absorbs rounding from
            // summing widths.
            if (_x[i] < o - 1e-12 || _x[i] + _w[i] > o + w + 1e-12) {
                return null;
            }
        }

        // Example: focus at x 0.2 with w 0.5, a node at x 0.3 with w 0.1, and a width of 1000 px
        // give l 200 and r 400.
        var l = (float) ((_x[i] - o) / w * Size.X);
        var r = (float) ((_x[i] + _w[i] - o) / w * Size.X);
        return r - l < 0.5f ? null : (l, r);
    }

    bool IsAncestorOfFocus(int node) {
        var n = _focus;

        while (n >= 0) {
            if (n == node) {
                return true;
            }

            n = _nodes[n].Parent;
        }

        return false;
    }

    public override void _Draw() {
        DrawRect(new(Vector2.Zero, Size), new(0, 0, 0, 0.3f));
        var font = ThemeDB.FallbackFont;

        if (_nodes.Count == 0) {
            DrawString(font, new(8, 20), "no samples in this range", default, -1, FontSize,
                new(1, 1, 1, 0.5f));
            return;
        }

        for (var i = 0; i < _nodes.Count; i++) {
            if (Span(i) is not var (left, right)) {
                continue;
            }

            var y = _nodes[i].Depth * RowHeight;
            var colour = GameDevTracyTimeline.HashColour(_nodes[i].Name);

            if (i == _hover) {
                colour = colour.Lightened(0.35f);
            }

            // Shrinking by one pixel leaves a visible gap between blocks, while keeping every
            // block at least 1 px wide.
            DrawRect(new(left, y, Mathf.Max(1, right - left - 1), RowHeight - 1), colour);

            if (right - left is var width and > 40) {
                // Estimates how many characters fit, taking a glyph as 0.58 of the font size wide.
                // A 100 px block gives 94 / 6.96, which truncates to 13, so a longer name shows
                // its first 12 characters and an ellipsis.
                var max = (int) ((width - 6) / (FontSize * 0.58f));
                var label = _nodes[i].Name;

                label = label.Length <= max ? label : max > 1 ? label[..(max - 1)] + "…" : string.Empty;

                DrawString(font, new(left + 3, y + RowHeight - 5), label, default, -1,
                    FontSize, new(0.05f, 0.05f, 0.05f));
            }
        }

        if (_hover >= 0) {
            var n = _nodes[_hover];

            var lines = new[] {
                n.Name,
                $"{n.Total:N0} samples ({n.Total * 100.0 / _samples:0.0} %)   self {n.Self:N0} ({n.Self * 100.0 / _samples:0.0} %)"
            };

            var wide = 0f;

            foreach (var line in lines) {
                wide = Mathf.Max(wide, font.GetStringSize(line, default, -1, FontSize).X);
            }

            var at = new Rect2(_mouse + new Vector2(14, 14), new(wide + 12, 38));

            // Moves the tooltip left when it would run past the right edge.
            if (at.End.X > Size.X) {
                at.Position = new(Mathf.Max(0, Size.X - at.Size.X), at.Position.Y);
            }

            DrawRect(at, new(0.08f, 0.09f, 0.11f, 0.95f));
            DrawRect(at, new(1, 1, 1, 0.3f), false, 1);
            DrawString(font, at.Position + new Vector2(6, 15), lines[0], default, -1, FontSize, Colors.White);
            DrawString(font, at.Position + new Vector2(6, 30), lines[1], default, -1, FontSize,
                new(0.8f, 0.85f, 0.9f));
        }
    }

    int HitTest(Vector2 position) {
        // Picks the row from the height alone, then finds the node at that depth whose visible
        // span contains x.
        var row = (int) (position.Y / RowHeight);

        for (var i = 0; i < _nodes.Count; i++) {
            if (_nodes[i].Depth == row && Span(i) is var (left, right) && position.X >= left && position.X < right) {
                return i;
            }
        }

        return -1;
    }

    public override void _GuiInput(InputEvent @event) {
        if (@event is InputEventMouseButton button && button.Pressed) {
            if (button.ButtonIndex == MouseButton.Left) {
                _mouse = button.Position;
                var node = HitTest(button.Position);
                _hover = node;

                if (node >= 0) {
                    _focus = node;
                    Picked?.Invoke(_nodes[node].Address, _nodes[node].Name);
                }

                QueueRedraw();
                AcceptEvent();
            } else if (button.ButtonIndex == MouseButton.Right) {
                // Steps the focus up to its parent; a root's parent is -1, which returns to the
                // full view.
                _focus = _focus < 0 ? -1 : _nodes[_focus].Parent;
                QueueRedraw();
                AcceptEvent();
            }
        } else if (@event is InputEventMouseMotion motion) {
            _mouse = motion.Position;
            _hover = HitTest(motion.Position);
            QueueRedraw();
        }
    }

    public override void _Notification(int what) {
        // Clears the hover when the mouse leaves, removing both the highlight and the tooltip.
        if (what == NotificationMouseExit) {
            _hover = -1;
            QueueRedraw();
        }
    }

    public void ResetFocus() {
        _focus = -1;
        QueueRedraw();
    }
}
