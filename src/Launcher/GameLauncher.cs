using System;
using Godot;
using Peldelix.Game;
using Peldelix.Launcher.Tools;

namespace Peldelix.Launcher;

/// <summary>
/// What the one executable runs as when the engine starts its main scene: the launcher itself,
/// the game process the launcher spawns (its <see cref="GameWindow"/> opens under the root window
/// in place of the launcher), the Administrator relay, or a developer tool named by <c>--tool</c>.
/// </summary>
public static class GameLauncher
{
    public enum LauncherMode
    {
        /// <summary>The launcher: title cards, menus and drawers.</summary>
        Launcher,

        /// <summary>The spawned game process (PELDELIX_GAME_CHILD=1): straight into the game.</summary>
        QuickStart,

        /// <summary>The elevated relay copy that starts the game as Administrator and waits on it.</summary>
        ElevatedRelay,

        /// <summary>A developer tool: <c>dotnet run -- --tool bank-list</c>.</summary>
        Tool,
    }

    /// <summary>The name after <c>--tool</c> in the user arguments; empty when there is none.</summary>
    public static string ToolName { get; } = FindToolName();

    public static LauncherMode Mode =>
        GameChildProcess.IsChild ? LauncherMode.QuickStart
        : GameElevatedLaunch.IsRelay ? LauncherMode.ElevatedRelay
        : ToolName.Length != 0 ? LauncherMode.Tool
        : LauncherMode.Launcher;

    /// <summary>The node of the tool <see cref="ToolName"/> names; null for a name no tool has.</summary>
    public static Node CreateTool() => ToolName switch
    {
        "bank-list" => new BankList(),
        "extract" => new BankExtract(),
        _ => null,
    };

    private static string FindToolName()
    {
        // Godot returns only the arguments after "--", as GameElevatedLaunch reads its switch.
        string[] args = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(args, "--tool");
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : string.Empty;
    }
}
