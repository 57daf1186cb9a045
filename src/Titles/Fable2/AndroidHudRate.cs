using Peldelix.Core;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The phone's HUD redraw rate (GameUi.DriveHudRate): on Android the HUD overlay's viewport is
/// redrawn only every other frame while the HUD stands still, that is while it shows, nothing on
/// it follows the world (no lit world icons or sprites, no mod pieces) and the camera has barely
/// turned since the last drawn frame. Everything else is drawn every frame.
/// </summary>
public static class AndroidHudRate
{
    /// <summary>The camera counts as still while its forward is within about 2.5 degrees of the
    /// last drawn frame's.</summary>
    private const float StillDot = 0.999f;

    /// <summary>On Android while the hud_half_rate setting is on (read live).</summary>
    public static bool Enabled => Engine_Platform.IsAndroid && Engine_Switches.Flag("hud_half_rate", false);

    /// <summary>Whether this frame's redraw can be skipped; never two in a row.</summary>
    public static bool Skip(bool hudShowing, int lit, bool modPieces, float turn, bool skipped)
        => !skipped && hudShowing && lit == 0 && !modPieces && turn >= StillDot;
}
