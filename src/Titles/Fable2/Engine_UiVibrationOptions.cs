using System;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// A host options page with one row: controller vibration. It reads and writes the byte the game
/// keeps for it, inside its 4-aligned word of guest memory. An unreadable word reads as on.
/// </summary>
public sealed class Engine_UiVibrationOptions : Peldelix.Ui.Engine_UiHostOptionsPage
{
    public const string PageName = "ControllerVibration", OpenCommand = "options:vibration", PageTitle = "Controller Vibration";

    /// <summary>The guest address of the vibration byte, chosen by game build.</summary>
    public static uint RumbleEnabledByte => HostBridge.PickByBuild<uint>(0x8331924Fu, 0x833191E2u);

    /// <summary>The dword containing it, for the host reads and writes.</summary>
    private static uint RumbleEnabledWord => RumbleEnabledByte & ~3u;

    /// <summary>The byte's big-endian lane inside its 4-aligned word.</summary>
    private static int LaneShift => 8 * (3 - ((int)RumbleEnabledByte & 3));
    /// <summary>
    /// For a byte at ...4F, the low bits are 3, so the shift is 0 and the mask is 0xFF. For ...E2,
    /// the shift is 8 and the mask is 0xFF00.
    /// </summary>
    private static uint ByteLane => 0xFFu << LaneShift;
    private static uint On => 1u << LaneShift;

    public override string Name => PageName;
    public override string Title => PageTitle;
    public override int Count => 1;

    public override string RowTitle(int row) => "Controller vibration";

    public override int Choices(int row) => 2;

    public override string Caption(int row, int index) => index == 0 ? "Off" : "On";

    /// <summary>
    /// An unreadable word reads as on, and any non-zero byte in the lane counts as on.
    /// </summary>
    public static bool GuestEnabled()
        => !HostBridge.TryPeekWord(RumbleEnabledWord, out uint raw) || (raw & ByteLane) != 0;
    public override int[] Read() => [GuestEnabled() ? 1 : 0];

    /// <summary>Writes the chosen state into the byte's lane. The other bytes of the word are
    /// left unchanged.</summary>
    public override bool Commit(System.Func<int, int> index)
    {
        // The write reads the word, modifies the lane and writes it back. When the read fails
        // nothing is written, and the method still returns true.
        if (HostBridge.TryPeekWord(RumbleEnabledWord, out uint raw))
            HostBridge.Poke(RumbleEnabledWord, (raw & ~ByteLane) | (index(0) != 0 ? On : 0));
        return true;
    }

    /// <summary>The shared page instance.</summary>
    public static readonly Engine_UiVibrationOptions Page = new();
}
