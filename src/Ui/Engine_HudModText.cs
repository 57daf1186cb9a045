using System;

namespace Peldelix.Ui;

/// <summary>HUD text options: custom format and alignment.</summary>
public static class Engine_HudModText
{
    public const string ModPrefix = "mod:";

    public const int DefaultSize = 18;

    /// <summary>
    /// Both spellings of centre are listed because Align accepts either.
    /// </summary>
    public static readonly string[] AlignNames = { "left", "centre", "center", "right" };

    /// <summary>Resolves text through the shared value sources, with mod values looked up by the given function.</summary>
    public static string Resolve(string text, string format, Func<string, float?> modValue, Func<string, string> tag) => Engine_UiValueSources.Text(text, format, new() { Mod = modValue }, tag);

    public static string Resolve(string text, string format, Engine_UiValueSources.Context context, Func<string, string> tag) => Engine_UiValueSources.Text(text, format, context, tag);

    public static string Format(string format, float value) => Engine_UiValueSources.Format(format, value);

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Centre " gives 1; any unrecognised name,
    /// not just "left", gives 0.
    /// </summary>
    public static int Align(string align) => align.Trim().ToLowerInvariant() switch { "centre" or "center" => 1, "right" => 2, _ => 0 };
}
