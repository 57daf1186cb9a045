namespace Peldelix.Ui;

/// <summary>The text a script set for a message box, by kind and id, so the box can draw
/// it; a box the script never set reads null.</summary>
public static class Engine_UiModalText
{
    /// <summary>
    /// Only one text is held. A later Stated replaces it, so For on the earlier kind and id then
    /// reads null.
    /// </summary>
    private static uint _kind;
    private static uint _id;
    private static string? _text;

    /// <summary>The last adjuster a screen stated: its id, the row it sits on, and its state.</summary>
    private static uint _adjusterId;
    private static uint _adjusterWidget;
    private static Engine_UiGuiBoxes.AdjusterState? _adjuster;

    public static void Stated(uint kind, uint id, string text)
    {
        _kind = kind;
        _id = id;
        _text = text;
    }

    public static string? For(uint kind, uint id)
    {
        return _text is not null && _kind == kind && _id == id ? _text : null;
    }

    public static void Clear()
    {
        // The ids are left as they were. Every read checks for null first, so the old ids never
        // match anything.
        _text = null;
        _adjuster = null;
    }

    /// <summary>A screen drew one of its adjusters at this id — its current number, bounds, step,
    /// and the row it sits on. The low two bits of the flags and bit 4 go to the state.</summary>
    public static void StatedAdjuster(uint id, int value, int min, int max, int step, int flags, uint widget)
    {
        _adjusterId = id;
        _adjusterWidget = widget;
        // For example, flags 7 gives a mode of 3 and true, and flags 4 gives 0 and true.
        _adjuster = new Engine_UiGuiBoxes.AdjusterState(min, max, step, flags & 3, (flags & 4) != 0) { Value = value };
    }

    /// <summary>The adjuster at this id as it was last handed over, or null.</summary>
    public static Engine_UiGuiBoxes.AdjusterState? Adjuster(uint id)
    {
        return _adjuster is not null && _adjusterId == id ? _adjuster : null;
    }

    /// <summary>The row the adjuster at this id sits on, or 0.</summary>
    public static uint AdjusterWidget(uint id)
    {
        return _adjuster is not null && _adjusterId == id ? _adjusterWidget : 0;
    }
}
