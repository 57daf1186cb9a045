// Fable launcher — theme and config

using Godot;
using System;
using System.Globalization;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Reads theme colors and config keys from the INI layer. Each color is a
/// tuple of 4 floats in config.cfg.
/// </summary>
public static class LauncherTheme
{
    public const string DefaultWindowTitle = "Fable: Return to Albion";

    /// <summary>Patches panel background color.</summary>
    public static Color PatchesBackground { get; private set; }

    /// <summary>Patches panel foreground color.</summary>
    public static Color PatchesForeground { get; private set; }

    /// <summary>ChangeLog panel background color.</summary>
    public static Color ChangeLogBackground { get; private set; }

    /// <summary>ChangeLog panel foreground color.</summary>
    public static Color ChangeLogForeground { get; private set; }

    /// <summary>Menu bar background color.</summary>
    public static Color MenuBarBackground { get; private set; }

    /// <summary>Menu bar foreground color.</summary>
    public static Color MenuBarForeground { get; private set; }

    /// <summary>Warning flash background color.</summary>
    public static Color WarningBackground { get; private set; }

    /// <summary>Warning flash foreground color.</summary>
    public static Color WarningForeground { get; private set; }

    /// <summary>Launch button background color.</summary>
    public static Color LaunchButtonBackground { get; private set; }

    /// <summary>Launch button foreground color.</summary>
    public static Color LaunchButtonForeground { get; private set; }

    /// <summary>Base window background color.</summary>
    public static Color BaseBackground { get; private set; }

    /// <summary>Base window foreground color.</summary>
    public static Color BaseForeground { get; private set; }

    /// <summary>
    /// Window title string.
    /// </summary>
    public static string WindowTitle { get; private set; } = DefaultWindowTitle;

    /// <summary>
    /// Warning message; an empty string means no warning is shown.
    /// </summary>
    public static string WarningText { get; private set; } = string.Empty;

    /// <summary>
    /// Whether to show the patch log panel on startup.
    /// </summary>
    public static bool ShowLog { get; private set; } = true;

    /// <summary>
    /// Minimum background image display time in seconds.
    /// </summary>
    public static float BackgroundMinimumDuration { get; private set; } = 10.0f;

    /// <summary>
    /// Maximum background image display time in seconds.
    /// </summary>
    public static float BackgroundMaximumDuration { get; private set; } = 20.0f;

    /// <summary>
    /// Background image fade-in/fade-out duration in seconds.
    /// </summary>
    public static float BackgroundFadeDuration { get; private set; } = 1.0f;

    // ── Load ───────────────────────────────────────────────────────────────

    public static void Load()
    {
        // Keys are read exactly as spelled, including "_forground". Renaming them would orphan
        // existing config entries.
        PatchesBackground = ReadColor("Patches_background", new Color(0.2f, 0.8f, 0.4f, 1.0f));
        PatchesForeground = ReadColor("Patches_forground", new Color(0.02f, 0.1f, 0.2f, 1.0f));
        ChangeLogBackground = ReadColor("ChangeLog_background", new Color(0.2f, 0.8f, 0.4f, 1.0f));
        ChangeLogForeground = ReadColor("ChangeLog_forground", new Color(0.02f, 0.1f, 0.2f, 1.0f));
        MenuBarBackground = ReadColor("MenuBar_background", new Color(0.2f, 0.8f, 0.4f, 1.0f));
        MenuBarForeground = ReadColor("MenuBar_forground", new Color(0.02f, 0.1f, 0.2f, 1.0f));
        WarningBackground = ReadColor("Warning_background", new Color(1.0f, 0.0f, 0.0f, 1.0f));
        WarningForeground = ReadColor("Warning_forground", new Color(1.0f, 0.0f, 0.0f, 1.0f));
        LaunchButtonBackground = ReadColor("LaunchButton_background", new Color(0.2f, 0.8f, 0.4f, 1.0f));
        LaunchButtonForeground = ReadColor("LaunchButton_forground", new Color(0.02f, 0.1f, 0.2f, 1.0f));
        BaseBackground = ReadColor("BaseColor_background", new Color(0.2f, 0.8f, 0.4f, 1.0f));
        BaseForeground = ReadColor("BaseColor_forground", new Color(0.02f, 0.1f, 0.2f, 1.0f));

        // Legacy Fable 2/3 titles were product-name specific. Treat them as
        // stale user config and use the default title instead.
        var configuredTitle = Ini.GetString("Title", DefaultWindowTitle, "Window");
        // Comparisons are ordinal, so only exact, case-sensitive matches of the legacy titles are
        // replaced. Blank or whitespace-only titles also fall back.
        if (string.IsNullOrWhiteSpace(configuredTitle) ||
            string.Equals(configuredTitle, "Fable 2 Launcher", StringComparison.Ordinal) ||
            string.Equals(configuredTitle, "Fable 3 Launcher", StringComparison.Ordinal))
        {
            configuredTitle = DefaultWindowTitle;
        }

        WindowTitle = configuredTitle;

        // Legacy config may still carry the old intro copy; that is not shown as a warning.
        var warning = Ini.GetString("WarningText", string.Empty, "Window");
        // Only this exact string is suppressed; any edited variant still shows as a warning.
        if (string.Equals(warning, "Fable 2: Return to Albion is not intended to be fully playable yet.",
                StringComparison.Ordinal))
        {
            warning = string.Empty;
        }

        WarningText = warning;
        // Window keys share the "Window" section; background timings use "Background".
        ShowLog = Ini.GetBool("Log", true, "Window");

        // Each value parses independently. A missing or unparsable entry keeps only its own
        // default.
        BackgroundMinimumDuration = ReadFloat("MinimumDuration", 10.0f, "Background");
        BackgroundMaximumDuration = ReadFloat("MaximumDuration", 20.0f, "Background");
        BackgroundFadeDuration = ReadFloat("FadeDuration", 1.0f, "Background");
    }

    // ── Internals ──────────────────────────────────────────────────────────

    private static Color ReadColor(string key, Color fallback)
    {
        // Colours come from the "Theme" section as "r,g,b,a", for example "0.2,0.8,0.4,1". The
        // comma separator is why parsing uses the invariant culture.
        var raw = Ini.GetString(key, string.Empty, "Theme");
        if (string.IsNullOrEmpty(raw))
        {
            return fallback;
        }

        var parts = raw.Split(',');
        // Fewer than four parts falls back entirely; parts past the fourth are ignored.
        if (parts.Length < 4)
        {
            return fallback;
        }

        var components = new float[4];
        for (var i = 0; i < 4; i++)
        {
            // One bad component discards the whole colour. Values are passed on unclamped.
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out components[i]))
            {
                return fallback;
            }
        }

        return new Color(components[0], components[1], components[2], components[3]);
    }

    private static float ReadFloat(string key, float fallback, string section)
    {
        var raw = Ini.GetString(key, string.Empty, section);
        // A missing or unparsable value yields the fallback.
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return fallback;
        }

        return value;
    }
}
