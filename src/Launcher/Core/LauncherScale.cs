// Fable launcher — continuous UI scaling

using Godot;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Scales the launcher's fonts and chrome with the window size instead of using fixed
/// pixel constants. One unit is computed from the window size and applied everywhere,
/// so the layout compacts on small windows and grows on large ones.
/// </summary>
public static class LauncherScale
{
    // The launcher is authored against a 1440x840 window. Scaling by the ratio of the
    // actual window to that base keeps the proportions without hard-coding a DPI.
    public const float BaseWidth = 1440f;
    public const float BaseHeight = 840f;
    /// <summary>
    /// With the floor at 0.8, windows smaller than 1152x672 stop shrinking the UI.
    /// </summary>
    private const float MinUnit = 0.8f;

    // Upper bound on the unit so very large windows don't grow the panels without limit.
    private const float MaxUnit = 2.2f;

    public static float Unit { get; private set; } = 1f;

    /// <summary>Recompute the scale from the launcher window size.</summary>
    public static void Update(Vector2 viewport)
    {
        // The smaller axis ratio wins so content fits both ways. For example, 1920x840 gives
        // min(1.33, 1.0) = 1.0.
        Unit = Mathf.Clamp(Mathf.Min(viewport.X / BaseWidth, viewport.Y / BaseHeight),
                           MinUnit, MaxUnit);
    }

    /// <summary>Scale a design-unit length (padding, margins, spacing, panel metrics).</summary>
    public static int Px(float designPx)
    {
        // Never below 1 px, so thin rules never round away to nothing.
        return Mathf.Max(1, Mathf.RoundToInt(designPx * Unit));
    }

    /// <summary>Scale a font size.</summary>
    public static int Font(float designPx)
    {
        // Text never scales below 10 px.
        return Mathf.Max(10, Mathf.RoundToInt(designPx * Unit));
    }
}
