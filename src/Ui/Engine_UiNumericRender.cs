using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>The render start state of each numeric widget the presenter
/// emits, keyed by its nonzero display id. Populated when the numeric box is
/// built; the mutation intercept resolves against it instead of inventing a
/// range.</summary>
public static class Engine_UiNumericRender
{
    private static readonly Dictionary<uint, Engine_UiGuiBoxes.AdjusterState> _rendered = new();

    public static void Stated(
        uint widget,
        int value,
        int min,
        int max,
        int step,
        int flags)
    {
        // Bits 0-1 give a value from 0 to 3 and bit 2 a flag, so flags 6 gives 2 and true.
        // Redrawing a widget replaces its entry.
        _rendered[widget] = new Engine_UiGuiBoxes.AdjusterState(
            min,
            max,
            step,
            flags & 3,
            (flags & 4) != 0
        )
        {
            Value = value,
        };
    }

    public static Engine_UiGuiBoxes.AdjusterState Of(uint widget)
    {
        // Id 0 always yields null.
        return widget != 0 && _rendered.TryGetValue(widget, out Engine_UiGuiBoxes.AdjusterState state)
            ? state
            : null;
    }

    public static void Clear()
    {
        _rendered.Clear();
    }
}
