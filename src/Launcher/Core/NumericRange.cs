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
    bool AllowGreater = false)
{
    /// <summary>What a value of 0 is shown as, when 0 means something other than the number.</summary>
    public string? ZeroLabel => ZeroText;
}
