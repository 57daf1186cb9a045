using Godot;
using Peldelix.Core;

namespace Peldelix.Game;

/// <summary>Where the shared <c>godot.log</c> lives, without standing Godot up to ask.</summary>
public static class GameLogPaths
{
    private static string? _godotLog;

    /// <summary>Resolved once per process, and only when something asks.</summary>
    public static string GodotLog => _godotLog ??= Resolve();

    /// <summary>
    /// A child takes the path its parent published; otherwise the project's file-logging setting,
    /// falling back to Godot's default log path.
    /// </summary>
    private static string Resolve()
    {
        // A child uses its parent's published path so that both processes append to one file.
        if (GameChildProcess.IsChild)
            return Engine_Title.Active.GodotLogPath;
        const string setting = "debug/file_logging/log_path";
        // An empty setting means "not configured" and falls back to Godot's default below.
        var configured = (string)ProjectSettings.GetSetting(setting, defaultValue: default);
        return ProjectSettings.GlobalizePath(configured.Length > 0 ? configured : "user://logs/godot.log");
    }
}
