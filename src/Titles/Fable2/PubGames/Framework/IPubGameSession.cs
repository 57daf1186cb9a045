namespace Peldelix.Titles.Fable2.PubGames.Framework;


/* Shared presentation boundary. The shell frame sees a game identity and a
   completion state but not the game's rules. */
public interface IPubGameSession
{
    /// <summary>
    /// IsFinished and Failed are separate flags, so a caller checks both.
    /// </summary>
    bool IsFinished { get; }
    bool ReloadRequested { get; }
    bool TutorialRequested { get; }
    PubGame Game { get; }
    bool Failed { get; }
}
