using System;

namespace Peldelix.Ui;

/// <summary><para>
/// The carousel's layout rules as pure arithmetic: how many cards the viewport seats,
/// whether the scroll bar shows, where its marker sits and which step the highlight
/// takes next.
/// </para></summary>
public static class Engine_UiCarouselBar
{
    /// <summary>Seats in the ten-entry viewport; each fading end claims one.</summary>
    public static int Capacity(bool fadesTopEnd, bool fadesBottomEnd)
        => 10 - (fadesTopEnd ? 1 : 0) - (fadesBottomEnd ? 1 : 0);

    /// <summary>Shown whenever more cards exist than the viewport seats.</summary>
    public static bool Shown(int count, int capacity) => count > capacity;

    /// <summary>
    /// Marker position in [0, 1] for a 1-based highlight.
    /// </summary>
    public static float Position(int highlight, int count)
        => count > 1
            ? Math.Clamp((float)(highlight - 1) / (count - 1), 0, 1)
            : 0f;

    /// <summary>The 1-based highlight under a track fraction.</summary>
    public static int IndexAt(float position, int count)
        => count > 1
            ? 1 + (int)MathF.Round(Math.Clamp(position, 0, 1) * (count - 1))
            : 1;

    /// <summary>
    /// One step of carousel movement toward <paramref name="target"/>: down when the
    /// target lies below the current highlight, up when above, none when on it.
    /// </summary>
    public static bool StepToward(Engine_UiExpandableMenu model, int target)
    {
        // Takes one step per call, however far away the target is.
        var current = model.CurrentHighlightIdx;
        // When the target equals the highlight, the && short-circuits, so ScrollDown is not called
        // and false is returned. Otherwise the result is whatever ScrollDown or ScrollUp reports.
        return target >= current ? target > current && model.ScrollDown() : model.ScrollUp();
    }

    /// <summary>
    /// The steps the carousel still owes: steps already sent are not sent a second time.
    /// </summary>
    public static int StepsToSend(int start, int target, int sent) => target - start - sent;
}
