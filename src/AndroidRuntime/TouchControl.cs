using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// A finger target, in the resolution-independent space the HUD is drawn in.
/// </summary>
public sealed record TouchControl(
    string Id,
    TouchControlKind Kind,
    Rect2 Bounds,
    bool Round,
    uint Bits,
    TouchTrigger Trigger,
    string Label,
    string Caption,
    Color Color,
    /// <summary>A direction can be swiped across, unlike a button.</summary>
    bool Steers = false,
    /// <summary>Above the HUD here, so removing the HUD leaves it standing.</summary>
    bool OverHud = false)
{
    /// <summary>
    /// Forgives a miss by this much, like Android's touch slop, judged by the distance to the
    /// control's edge so a square key and a round one that look alike also feel alike.
    /// </summary>
    public const float Slop = 8f;

    /// <summary>
    /// Round keys take half the width as radius, so a 100-wide key answers within 58 of its centre.
    /// Square keys grow 8 on every side, while sticks and look pads get no slop.
    /// </summary>
    public bool Hit(Vector2 point) => Kind switch
    {
        // The circle is beneath the thumb's own grab area, and it's the one the eye is drawn to,
        // so the whole circle and the slack around it answers.
        TouchControlKind.Stick or TouchControlKind.Look => Bounds.HasPoint(point),
        _ => Round
            ? point.DistanceTo(Bounds.GetCenter()) <= Bounds.Size.X * 0.5f + Slop
            : Bounds.Grow(Slop).HasPoint(point),
    };
}
