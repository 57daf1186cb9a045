using System.Collections.Generic;
using Godot;
using Peldelix.Game;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Records commands instead of playing them. Tests assert on the log.
/// </summary>
public sealed class PubGameHostLog : IPubGameHost
{
    public List<string> Commands { get; } = new();

    public void Command(string command, string argument)
    {
        // A null argument logs the bare command. Otherwise the entry is "command:argument".
        Commands.Add(argument is null ? command : $"{command}:{argument}");
    }
}

/// <summary>
/// The body the Pub Games send their audio commands to; each call is forwarded
/// to the host as a named command.
/// </summary>
public sealed class Audio
{
    /// <summary>
    /// Every command goes through this host; the class keeps no state of its own.
    /// </summary>
    private readonly IPubGameHost _host;

    public Audio(IPubGameHost host) => _host = host;

    // ScriptType.cs:2654-2657
    public void PlaySound(string soundName) => _host.Command(nameof(PlaySound), soundName);

    // ScriptType.cs:2663-2666
    public void PauseLoopingSounds(bool pause) => _host.Command("PauseSound", pause ? "true" : "false");
}
