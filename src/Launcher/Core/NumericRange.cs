namespace Peldelix.Launcher.Core;

/// <summary>
/// UI-independent numeric bounds for a setting.
/// </summary>
public readonly record struct NumericRange(
    double Min,
    double Max,
    double Step,
    string Suffix = "",
    string? ZeroText = null,
    bool ZeroIsFirst = false)
{
    /// <summary>The spin box beside the slider takes values past Max: the rows whose 0 is a named setting.</summary>
    public bool AllowGreater => ZeroIsFirst;

    /// <summary>What a value of 0 is shown as, when 0 means something other than the number.</summary>
    public string? ZeroLabel => ZeroText;
}
