using System;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Records every notification a game issues, in order, forwarding to an
/// optional inner host.
/// </summary>
public sealed class PubGameCommandSink : IPubGameHost
{
    private readonly List<String> _commands = new();

    public IReadOnlyList<String> Commands => _commands;

    public IPubGameHost? Forward { get; set; }

    /// <summary>True once the game has reported it finished, the moment it
    /// can be torn down.</summary>
    public Boolean GameOverIssued { get; private set; }

    /// <summary>True once the game has asked for the game settings to be
    /// loaded again.</summary>
    public Boolean ReloadRequested { get; private set; }

    /// <summary>True once the game has asked for the tutorial settings to
    /// be loaded.</summary>
    public Boolean TutorialRequested { get; private set; }

    public void Command(String command, String? argument)
    {
        // The log stops at 4096 entries, but later commands still set the flags and are still
        // forwarded.
        if (_commands.Count < 4096)
        {
            // Entries read, for example, "UpdatePlayerHoldings:gold:10; debt:0", or just the
            // command when it has no argument.
            _commands.Add(argument == null ? command : command + ":" + argument);
        }

        switch (command)
        {
            case "GameOver":
                GameOverIssued = true;
                break;

            case "LoadGameSettings":
                ReloadRequested = true;
                break;

            case "LoadTutorialSettings":
                TutorialRequested = true;
                break;
        }

        // Forwarded after the flags are set, so an inner host that checks this sink sees them
        // already updated.
        Forward?.Command(command, argument);
    }
}
