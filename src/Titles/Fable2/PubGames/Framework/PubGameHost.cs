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
