using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Game;

/// <summary>
/// Connects Core's hang watchdog to its Host-native feed (Core cannot call the Host capability
/// assembly - the dependency direction runs the other way). Installed once.
/// </summary>
public static class GameHangWatchdog
{
    private static bool _installed;

    public static void Install()
    {
        // Repeat calls do nothing, so the feed is registered exactly once.
        if (_installed)
            return;
        _installed = true;
        Engine_HangWatchdogFeed.Install(
            HostBridge.RegisterFramePhase,
            HostBridge.SetFramePhase,
            HostBridge.FrameAlive);
        // The host writes its hang reports into the same godot.log the game uses.
        HostBridge.SetHostLogPath(GameLogPaths.GodotLog);
    }
}
