namespace Peldelix.Launcher.Core;

/// <summary>
/// UI-independent numeric bounds for a setting.
/// </summary>
public readonly record struct NumericRange(
    double Min,
    double Max,
    double Step,
    string Suffix = "",
    string? ZeroLabel = null,
    bool AllowGreater = false);
