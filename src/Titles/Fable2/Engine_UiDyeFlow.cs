using Godot;

namespace Peldelix.Titles.Fable2;

// The dye flow: which dye is chosen, and the menu the screen shows while it is.
public static class Engine_UiDyeFlow
{
    public static uint Dye { get; private set; }
    /// <summary>
    /// Dye 0 means no dye, so Begin(0) leaves the flow inactive.
    /// </summary>
    public static bool Active => Dye != 0;

    // The menu the screen shows while a dye is chosen.
    public const string MenuScript = "DyeMenu";

    // The screen the verb is not offered on.
    public const uint ItemsScreen = 15;

    // The action a dye row carries.
    public const string SelectAction = "Inventory:dyeselect:";

    public static void Begin(uint dye)
    {
        Dye = dye;
        GD.Print($"[dye] chose dye 0x{dye:X8} — the items screen shows '{MenuScript}'");
    }

    public static void End()
    {
        // The log line only appears when a dye was chosen, so a second End is harmless.
        if (Dye != 0) GD.Print($"[dye] dye 0x{Dye:X8} put away");
        Dye = 0;
    }
}
