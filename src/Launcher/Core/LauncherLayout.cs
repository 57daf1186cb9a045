// Fable launcher — layout calculations

using Godot;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Calculates window positions and sizes for the single main window in both modes.
/// </summary>
public readonly struct LauncherLayout
{
    /// <summary>
    /// Positions are absolute coordinates that already include viewportPos. Sizes are final pixel
    /// values, because Build scales every design length through LauncherScale.Px.
    /// </summary>
    public Vector2 InfoPos { get; init; }
    public Vector2 InfoSize { get; init; }
    public Vector2 SettingsPos { get; init; }
    public Vector2 SettingsSize { get; init; }
    public Vector2 WarningPos { get; init; }
    public Vector2 WarningSize { get; init; }
    public Vector2 ActionPos { get; init; }
    public Vector2 ActionSize { get; init; }

    /// <summary>
    /// These base values are design units. Build scales them with LauncherScale.Px, which reads the
    /// current LauncherScale.Unit, so LauncherScale.Update must run before Build for the layout to
    /// match the window.
    /// </summary>
    public const float BasePrimaryButtonHeight = 52.0f;
    public const float BaseDualDockHeight = 114.0f;
    public const float BaseDualDockPipelineHeight = 166.0f;
    public const float BasePanelPadding = 24.0f;
    public const float BaseInfoHeight = 440.0f;
    public const float BasePanelTopClearance = 56.0f;

    /// <summary>
    /// The upper bound is applied first and the lower bound second, so if minimum exceeds maximum
    /// the result is minimum.
    /// </summary>
    private static float ClampFloat(float value, float minimum, float maximum)
    {
        return Mathf.Max(minimum, Mathf.Min(value, maximum));
    }

    public static LauncherLayout Build(Vector2 viewportPos, Vector2 viewportSize, float menuBarHeight,
                                       bool dualDock = false, bool pipelineStripVisible = false)
    {
        // Zero or negative viewport sizes are raised to 1 so the width and height arithmetic below
        // starts from a positive extent.
        var viewportWidth = Mathf.Max(1f, viewportSize.X);
        var viewportHeight = Mathf.Max(1f, viewportSize.Y);
        var padding = LauncherScale.Px(BasePanelPadding);
        var topClearance = LauncherScale.Px(BasePanelTopClearance);
        var warningHeight = LauncherScale.Px(32.0f);

        // At unit 1, a 1440-wide viewport gives 1440 * 0.44 = 633.6, which lies inside 540..680
        // and is kept.
        var settingsWidth = ClampFloat(viewportWidth * 0.44f,
            LauncherScale.Px(540.0f),
            LauncherScale.Px(680.0f));
        // The panel is inset by padding on both sides of its column, so its right edge lands at
        // viewportPos.X + viewportWidth - padding.
        var settingsPos = new Vector2(viewportPos.X + viewportWidth - settingsWidth + padding,
            viewportPos.Y + topClearance);
        var settingsSize = new Vector2(settingsWidth - padding * 2.0f,
            viewportHeight - topClearance - padding);

        var leftColumnW = Mathf.Max(1f, viewportWidth - settingsWidth);
        // Dual dock fits the dock to the left column within 400..548 and makes it taller when the
        // pipeline strip shows. Otherwise the action is a fixed 280 by 52 button.
        var primarySize = dualDock
            ? new Vector2(
                ClampFloat(leftColumnW - padding * 2.0f,
                    LauncherScale.Px(400.0f),
                    LauncherScale.Px(548.0f)),
                LauncherScale.Px(pipelineStripVisible ? BaseDualDockPipelineHeight : BaseDualDockHeight))
            : new Vector2(LauncherScale.Px(280.0f),
                LauncherScale.Px(BasePrimaryButtonHeight));
        // The action area is anchored to the bottom-left corner, and the warning and info panels
        // stack upward from it.
        var actionPos = new Vector2(viewportPos.X + padding,
            viewportPos.Y + viewportHeight - padding - primarySize.Y);

        var warningW = !dualDock
            ? LauncherScale.Px(420.0f)
            : primarySize.X;
        // The warning is never wider than the left column minus its side padding.
        var warningSize = new Vector2(Mathf.Min(warningW, leftColumnW - padding * 2.0f), warningHeight);
        var warningPos = new Vector2(viewportPos.X + padding,
            actionPos.Y - warningHeight - LauncherScale.Px(12.0f));

        var infoW = ClampFloat(viewportWidth * 0.38f,
            LauncherScale.Px(400.0f),
            LauncherScale.Px(500.0f));
        var infoBottomClearance = LauncherScale.Px(36.0f);
        var infoTopFloor = viewportPos.Y + menuBarHeight + LauncherScale.Px(BasePanelPadding);
        var infoBottom = warningPos.Y - infoBottomClearance;
        // Worked at unit 1 with a 1440x840 viewport at the origin and a 30-pixel menu bar: actionY
        // = 764, warningY = 720, infoBottom = 684, floor = 54, space = 630, so the info panel is
        // 440 tall at Y 244. The 150 minimum lets the space reach above the floor on short
        // windows.
        var infoSpaceH = Mathf.Max(LauncherScale.Px(150.0f), infoBottom - infoTopFloor);
        // The minimum height is capped to the available space, so the clamp bounds below stay
        // ordered.
        var infoMinimumHeight = Mathf.Min(LauncherScale.Px(180.0f), infoSpaceH);
        var infoSize = Mathf.Clamp((float)LauncherScale.Px(BaseInfoHeight), infoMinimumHeight, infoSpaceH);
        var infoPos = new Vector2(viewportPos.X + padding, infoBottom - infoSize);
        var infoPanelSize = new Vector2(infoW - padding * 2.0f, infoSize);

        return new LauncherLayout
        {
            InfoPos = infoPos,
            InfoSize = infoPanelSize,
            SettingsPos = settingsPos,
            SettingsSize = settingsSize,
            WarningPos = warningPos,
            WarningSize = warningSize,
            ActionPos = actionPos,
            ActionSize = primarySize
        };
    }
}
