using Peldelix.Core;

namespace Peldelix.Mods;

/// <summary>
/// One per-frame pump for the mod surfaces: settings, the title game's mods, errors and the
/// Godot scripts, plus the matching stop.
/// </summary>
public static class ModFrame
{
    public static void Pump(global::Godot.Node session, bool guestUp, bool driven)
    {
        ModSettings.Pump(guestUp);
        global::Peldelix.Core.Engine_TitleGame.Active.PumpMods(guestUp);
        ModErrors.Pump();
        // Godot scripts run only while the session is driven and the guest is up; either turning
        // false stops them.
        ModGodot.Pump(session, driven & guestUp);
    }

    /// <summary>Tears down the mods' Godot-script state.</summary>
    public static void Stop()
        => ModGodot.Stop();
}
