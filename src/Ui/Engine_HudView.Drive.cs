using System;
using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The game's values put AT the slabs the guest made: a text is painted onto its
/// slab with the element's own text style, a bar grows from its slab's left, and
/// the animation tracks slide the pieces the way the guest slid them. An absent
/// value hides its piece.
/// </summary>
public sealed partial class Engine_HudView : Node3D, IEvaluatedExpressionHud
{
    private void Note(Built built, string reason)
    {
        // Notes past the cap are dropped, not rotated.
        if (_why.Count >= WhyCap) return;
        _why.Add(built.Piece.Id + ": " + reason);
    }

    private string Culprit(int ordinal, Engine_UiElementResolve resolve)
    {
        var screen = Screen;
        // A culprit is only sought when the piece is effectively invisible. Otherwise nothing is
        // appended.
        if (screen == null || ordinal < 0 || ordinal >= screen.Nodes.Length || resolve.Opacity[ordinal] > 0.01f) return string.Empty;
        for (var node = screen.Nodes[ordinal]; node != null; node = node.Parent)
        {
            var i = node.Ordinal;
            // The node itself is checked first, then its parents. The negated comparison also
            // counts NaN as dark.
            if (i < resolve.Own.Length && !(resolve.Own[i] > 0.01f))
            {
                // Name what is dark and which part of our reading decided it.
                var how = resolve.Stated[i] ? "the guest STATED it" : "AUTHORED/slid";
                var culprit = $"'{node.Name}'#{i} ({how})";
                _culprits[culprit] = _culprits.TryGetValue(culprit, out var c) ? c + 1 : 1;
                return " — dark at " + culprit;
            }
        }
        return " — dark with no element at zero (a parent chain we did not resolve)";
    }

    private void ScrubTracks(Built built, Vector2 at, Engine_UiElementResolve resolve)
    {
        // Scrub: evaluate every track at a time taken from the meter's value.
        float fill;
        if (Values.Meter(built.Value) is { } scrubFraction) fill = scrubFraction;
        else { built.Node.Visible = false; return; }
        // The meter's 0..100 maps to times 0..1000, so 42.5 scrubs to t 425. Values out of range
        // clamp to the ends.
        ScrubAt(built, at, Mathf.Clamp(fill, 0f, 100f) * 10f, resolve);
    }

    private static void ScrubAt(Built built, Vector2 at, float t, Engine_UiElementResolve resolve)
    {
        foreach (var b in built.Tracks)
            // Only tracks that no value drives are scrubbed.
            if (b.Value == null) ApplyTrack(built, b, at, t, resolve);
        // Gate the windows at the same time.
        GateWindows(built, null, t);
    }

    private static void ApplyTrack(Built built, BoundTrack track, Vector2 at, float t, Engine_UiElementResolve resolve)
    {
        if (!GodotObject.IsInstanceValid(track.Node)) return;
        var v = track.Animation.Evaluate(t);
        // Opacity is layered: the resolve combines the track's value with the element's state.
        if (track.Target == Engine_UiTimeline.Target.Opacity && resolve != null)
            v = resolve.TrackOpacity(built.StateOf(track.Animation.ElementOrdinal), v);

        if (ReferenceEquals(track.Node, built.Node) &&
            (track.Target == Engine_UiTimeline.Target.PositionX
             || track.Target == Engine_UiTimeline.Target.PositionY))
        {
            // A position track on the piece's own node moves it by the track's delta
            // from where the piece was placed.
            var placed = built.Node.Position;
            // Only the track's change from its base moves the piece. With at.X 10, base 5 and
            // value 8, X becomes 13.
            if (track.Target == Engine_UiTimeline.Target.PositionX) placed.X = at.X + (v - track.Base);
            else placed.Y = at.Y + (v - track.Base);
            built.Node.Position = placed;
            return;
        }
        // With a pivot, a scale write keeps the pivot in place, and a position write
        // is offset by the turned pivot.
        var pivot = built.Binding.PivotOf(track.Node);
        bool scaleAt = pivot != Vector3.Zero
                       && (track.Target == Engine_UiTimeline.Target.ScaleX || track.Target == Engine_UiTimeline.Target.ScaleY);
        // The basis is read before the write so the pivot correction can compare both.
        var before = track.Node.Basis;
        Engine_UiTimeline.Write(track.Node, track.Target, v);
        // The difference keeps the pivot point fixed on screen. With pivot (1,0,0), scaling X from
        // 1 to 2 moves the node 1 to the left.
        if (scaleAt) track.Node.Position += before * pivot - track.Node.Basis * pivot;
        if (pivot != Vector3.Zero && (track.Target == Engine_UiTimeline.Target.PositionX
                                      || track.Target == Engine_UiTimeline.Target.PositionY))
        {
            // A position write places the turned pivot rather than the origin, so the turned pivot
            // is subtracted on the written axis only.
            var shift = track.Node.Basis * pivot;
            if (track.Target == Engine_UiTimeline.Target.PositionX) track.Node.Position = track.Node.Position with { X = track.Node.Position.X - shift.X };
            else track.Node.Position = track.Node.Position with { Y = track.Node.Position.Y - shift.Y };
        }
    }

    private void DriveBar(Built built, Vector2 at, float scale, Transform3D placed,
        Transform3D standing, bool barHeld)
    {
        if (Values.Fraction(built.Value) is not { } r)
        {
            built.Node.Visible = false;
            // Forgetting the last write makes the next value rewrite in full.
            built.LastBar = null;
            return;
        }
        built.Node.Visible = !HiddenAsSlab(built);
        // A held bar whose value, scale and place are unchanged keeps what was written.
        if (barHeld && built.LastBar is (_, var r0, var s0, var a0, _)
            && r0 == r && s0 == scale && a0 == at)
        {
            return;
        }
        // Reassert the placed transform before the bar is scaled, and record what we wrote.
        if (barHeld && placed != standing) built.Node.Transform = placed;
        built.Node.Scale = new Vector3(scale * r, scale, 1f);
        var width = built.Width * scale;
        // The center shifts left by half the missing width. With width 100 and r 0.25, it moves
        // 37.5 left.
        built.Node.Position = new Vector3(
            at.X - width * (1f - r) * 0.5f,
            at.Y,
            built.Piece.Depth);
        built.LastBar = new(placed, r, scale, at, built.Node.Transform);
    }

    /// <summary>
    /// How far the live transform moves this element from where the authored file
    /// places it, composed through the element's parents. Zero when no live
    /// position is stated for it.
    /// </summary>
    private Vector2 StatedDelta(Built built)
    {
        var ordinal = built.StateOrdinal;
        var screen = Screen;
        if (screen == null || ordinal < 0 || ordinal >= screen.Nodes.Length
            || LiveTransform == null || ordinal >= LiveTransform.Count) return Vector2.Zero;
        var track = LiveTransform[ordinal];
        if (track == null || track.Length < 2 || (!track[0].HasValue && !track[1].HasValue))
            return Vector2.Zero;
        var node = screen.Nodes[ordinal];
        var file = new Vector2(node.PositionX, node.PositionY);
        // A wide-layout override replaces the authored position per axis before the delta is
        // taken.
        if (Layout.Wide is { } overrides && overrides.TryGetValue(node.Ordinal, out var replacement))
            file = new Vector2(replacement.X ?? file.X, replacement.Y ?? file.Y);
        // An axis with no live value falls back to the file position, so its delta is zero.
        var stated = new Vector2(track[0] ?? file.X, track[1] ?? file.Y);
        for (var ancestor = node.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            // Both points go through the same parent offsets and scales, so the delta is scaled
            // too. Under a parent of scale 2, a stated 15 against a file 10 gives 10.
            stated = new Vector2(ancestor.PositionX + ancestor.ScaleX * stated.X,
                ancestor.PositionY + ancestor.ScaleY * stated.Y);
            file = new Vector2(ancestor.PositionX + ancestor.ScaleX * file.X,
                ancestor.PositionY + ancestor.ScaleY * file.Y);
        }
        return stated - file;
    }

    /// <summary>
    /// Paints the piece's text value onto its mesh in the element's own text style.
    /// </summary>
    private void DriveText(Built built)
    {
        if (built.Node is not MeshInstance3D text || Theme == null) return;
        var shown = Values.Text(built.Value) ?? string.Empty;
        // Styled text is generated once per changed value.
        if (shown == built.Shown) return;
        {
            built.Shown = shown;
            if (shown.Length == 0)
            {
                // An EMPTY text paints NOTHING.
                text.Mesh = null;
                text.MaterialOverride = null;
                Engine_UiCloneBinding.NoteMaterialCleared();
                return;
            }
            UiText u;
            Engine_UiScreen s = Screen;
            Color c;
            int n;
            u = s != null && built.Piece.ElementOrdinal >= 0 && built.Piece.ElementOrdinal < s.Nodes.Length
                ? s.Nodes[built.Piece.ElementOrdinal].Text
                : null;
            // Without an element text style, a fixed color and TextSize are used. A size of 0 or
            // less also falls back to TextSize.
            c = u != null ? new Color(u.R, u.G, u.B) : new(0xffe080ff);
            n = u != null && u.Size > 0 ? u.Size : TextSize;
            Theme.Paint(text, shown, n, c,
                u?.HorzAlign ?? 0,
                u?.VertAlign ?? 1,
                u?.BoxWidth ?? 0f,
                u?.BoxHeight ?? 0f,
                u?.WrapMode ?? 0);
        }
    }

    /// <summary>No shadows anywhere under the node.</summary>
    private static void NoShadow(Node node)
    {
        if (node is GeometryInstance3D geometry) geometry.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        for (int i = 0, n = node.GetChildCount(); i < n; i++) NoShadow(node.GetChild(i));
    }
}
