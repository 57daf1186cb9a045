namespace Peldelix.Ui;

using System;

/// One scrolled list's state: its offset into its own content (the slot
/// ItemListbox rotates through a background ring between presses), the
/// most recently measured range, and one-shot actions for
/// the move that must land on the stepping frame — a wheel jump, a
/// programmatic scroll, a rewind — accumulated as unit offsets and
/// consumed by the next Step. START/BACK holds both directions; either
/// alone rests. Offsets are in whatever units the caller measures in; the
/// fractions scroll meters display are the same motion expressed as 0..1.
/// Kept calibration: full deflection crosses 150 units per second, a
/// wheel notch 45 units.
public sealed class Engine_UiScrollRegion
{
    public const float UnitsPerSecond = 150f;
    public const float UnitsPerNotch = 45f;

    public float Offset { get; private set; }
    /// The most recently measured top-of-range — content minus viewport.
    public float Range { get; private set; }
    /// <summary>
    /// Content that overflows by one unit or less does not count as scrollable.
    /// </summary>
    public bool Scrollable => Range > 1f;

    /// The offset as a 0..1 fraction of the measured range — what a resident
    /// Scroll module's Slide.Rating reads. ListState.Item.n_items keeps the
    /// item count (a hint) and n_units_displayed the viewport size in units;
    /// SMjItemListbox.cpp:430-431.
    public float Fraction => Range > 0f ? Offset / Range : 0f;

    /// <summary>
    /// Several wheel gestures between Steps add together: 2 notches then 1 gives 135 units.
    /// </summary>
    private float _pendingUnits;
    /// <summary>
    /// A pending jump replaces the offset before this Step's stick and wheel motion is applied.
    /// </summary>
    private float? _scrollTo;

    /// A wheel gesture's notches, applied on the next Step.
    public void AddWheel(int notches) => _pendingUnits += notches * UnitsPerNotch;

    /// Jump to a fraction of the range within the next Step.
    public void ScrollTo(float fraction) => _scrollTo = Math.Clamp(fraction, 0f, 1f);

    /// Back to the top without waiting for a Step — for a selection changing
    /// what the list displays, where showing one frame from the old rows at
    /// the new position is a flash worth avoiding.
    public void Rewind() => Offset = 0f;

    /// <summary>
    /// Unlike Rewind, this also drops the measured range and any pending wheel or jump.
    /// </summary>
    public void Reset()
    {
        Offset = 0f;
        Range = 0f;
        _pendingUnits = 0f;
        _scrollTo = null;
    }

    public float Step(float stick, double delta, float range)
    {
        // A negative range is treated as zero, which pins the offset at 0.
        Range = Math.Max(0f, range);
        if (_scrollTo is { } fraction)
        {
            Offset = fraction * Range;
            _scrollTo = null;
        }
        // Positive stick moves toward the top and positive notches move down. Stick 1 for 0.1 s
        // gives -15 units; add 2 notches (+90) for a net +75, clamped to 0..Range.
        Offset = Math.Clamp(Offset - stick * UnitsPerSecond * (float)delta
            + _pendingUnits, 0f, Range);
        _pendingUnits = 0f;
        return Offset;
    }
}
