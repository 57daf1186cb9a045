using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

/// <summary>Groups of HUD members that are placed, zoomed and moved as one block.</summary>
public static class Engine_HudModGroups
{
    public const string Section = "groups";

    /// <summary>One group; its scale and offset texts are <c>null</c> where the file gave none.</summary>
    public sealed record Group(string Id, string Mod,
        Engine_HudLayout.Anchor Anchor, Vector2 Pivot, string? Scale, string? OffsetX, string? OffsetY,
        float TouchScale = 1f);

    /// <summary>Whether the game runs on a handheld, where a group's touch scale applies.</summary>
    public static bool Handheld { get; set; }

    /// <summary>What a group contributes: Scale a uniform zoom on every member's own frame (1 =
    /// unchanged), Offset a displacement (x right, y up) in design pixels.</summary>
    public readonly record struct Transform(float Scale, Vector2 Offset)
    {
        public static readonly Transform Identity = new(1f, Vector2.Zero);
    }

    public static Transform Resolve(Group group, Engine_UiValueSources.Context context)
    {
        // A missing, non-positive or non-finite scale falls back to 1.
        float scale = Number(group.Scale, context) is { } written && written > 0f
                      && float.IsFinite(written)
            ? written : 1f;
        // On a handheld the group's touch scale is applied on top.
        if (Handheld && group.TouchScale > 0f && float.IsFinite(group.TouchScale))
            scale *= group.TouchScale;
        // A non-finite offset falls back to 0 on that axis alone.
        return new Transform(scale,
            new Vector2(Number(group.OffsetX, context) is { } x && float.IsFinite(x) ? x : 0f,
                Number(group.OffsetY, context) is { } y && float.IsFinite(y) ? y : 0f));
    }

    /// <summary>One point moved by the group: zoomed about the group's own box so a member at the
    /// anchor stays put, then displaced by the design-pixel offset.</summary>
    public static Vector2 Apply(Vector2 point, Group group, Transform transform, Vector2 extent)
    {
        // The group's anchor point within the extent is the fixed point of the zoom.
        Vector2 anchor = Engine_HudLayout.Place(new Engine_HudLayout.Piece(group.Id, string.Empty,
            group.Anchor, group.Pivot, "", Engine_HudLayout.Drive.None, -1,
            true, null, 0f, false, default), extent);
        // The offset is in design pixels, so it is multiplied by the layout scale. Y is negated
        // because offset y points up while screen y grows down. For example, offset (10, 5) at
        // layout scale 2 moves a point by (20, -10).
        float scale = Engine_HudLayout.Scale(extent);
        return anchor + (point - anchor) * transform.Scale
            + new Vector2(transform.Offset.X * scale, -transform.Offset.Y * scale);
    }

    /// <summary>A group's number text; a leading minus before a value source negates that source's
    /// value.</summary>
    public static float? Number(string? text, Engine_UiValueSources.Context context)
    {
        string written = (text ?? string.Empty).Trim();
        // Negation applies only when the rest looks like a source. If that source has no value,
        // the result is null, not 0.
        if (Negated(written) is { } inner)
            return Engine_UiValueSources.Number(inner, context) is { } value
                ? -value : (float?)null;
        return Engine_UiValueSources.Number(written, context);
    }

    /// <summary>Per-thread memo of <see cref="Negated"/>'s results, cleared once it holds 1024
    /// entries so it cannot only ever grow.</summary>
    [System.ThreadStatic]
    static Dictionary<string, string>? _negated;

    /// <summary>Why the text is no number, looking past a leading minus before a source.</summary>
    public static string? Problem(string? text)
        => Engine_UiValueSources.NumberProblem(Negated((text ?? string.Empty).Trim()) ?? text);

    /// <summary>The text after a leading minus when it looks like a value source; otherwise
    /// <c>null</c>.</summary>
    static string? Negated(string written)
    {
        // A lone "-" is never treated as a negated source.
        if (written.Length <= 1 || written[0] != '-') return null;
        // The field is created lazily because a ThreadStatic initializer would run on one thread
        // only.
        _negated ??= new Dictionary<string, string>(System.StringComparer.Ordinal);
        if (_negated.TryGetValue(written, out string? remembered)) return remembered;
        if (_negated.Count >= 1024) _negated.Clear();
        string inner = written[1..];
        // A null result is stored too, so texts that are not sources are also answered from the
        // memo.
        return _negated[written] = Engine_UiValueSources.LooksLikeSource(inner) ? inner : null;
    }
}
