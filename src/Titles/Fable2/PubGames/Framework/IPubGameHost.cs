namespace Peldelix.Titles.Fable2.PubGames.Framework;

/* Command channel from a widget to whichever host is running it.
   Commands are the same string constants (PubCommand). */
public interface IPubGameHost
{
    /// <summary>
    /// The command is one of the PubCommand strings; what the argument means depends on the
    /// command.
    /// </summary>
    void Command(string command, string argument);
}
