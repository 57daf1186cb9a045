/*
 * Builds the message shown when the game cannot continue: the title, instructions for reporting,
 * and only the first line of the error, trimmed.
 */
namespace Peldelix.AndroidRuntime;

public static class AndroidFailureText
{
    public static string For(string error, string title)
    {
        string line = error.Split('\n', 2)[0].Trim();
        return title + " ran into a problem and can't continue.\n\n" + "To report it, close the game and open it again, then in the launcher choose File > Export logs and saves, and attach the file it puts in your Download folder.\n\n" + "Error: " + line;
    }
}
