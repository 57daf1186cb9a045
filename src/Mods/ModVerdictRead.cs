using System.Text;

namespace Peldelix.Mods;

/// <summary>
/// The read side of a mod's verdict queries: which verbs may be read, the line a read sends, and the fields a read answers.
/// </summary>
public static class ModVerdictRead
{
    /// <summary>The results of a read that could not run: called outside every on_verdict handler, or refused.</summary>
    public const int Outside = -1, Refused = -2;

    /// <summary>
    /// True only for a verb that ModApi.VerdictReads lists.
    /// </summary>
    public static bool Allowed(string verb)
    {
        return ModApi.VerdictReads.Any(r => r.Item1 == verb);
    }

    /// <summary>
    /// One read's line: the verb, then each word with its spaces turned into underscores. Null for a verb that may not be read.
    /// </summary>
    public static string? Line(string? verb, IEnumerable<string> words)
    {
        if (string.IsNullOrEmpty(verb) || !Allowed(verb!)) return null;
        var line = new StringBuilder(verb!);
        // Spaces become underscores, so each word stays one token of the space-separated line:
        // "New York" is sent as "New_York".
        foreach (string word in words) line.Append(' ').Append(word.Replace(' ', '_'));
        return line.ToString();
    }

    /// <summary>
    /// The answer a read gives. When the read ran, it holds the answer's fields; otherwise it holds an error that says why the read did not run.
    /// </summary>
    public static List<KeyValuePair<string, object?>> Fields(int result, string? answer, string verb)
    {
        // Any result above zero means the read ran. Zero, and any negative value other than the
        // two named ones, gives "no answer".
        return result switch
        {
            > 0 => PeldelixHost.ParseFieldsPlain(answer),
            Outside => Error($"read(\"{verb}\") answers only inside an on_verdict handler, on the game's thread; use ask(\"{verb}\", args, callback)"),
            Refused => Error($"read(\"{verb}\"): not a query verb that changes nothing (ModApi.VerdictReads); use ask"),
            _ => Error($"read(\"{verb}\"): no answer")
        };
    }

    /// <summary>
    /// Every error answer has ok set to false, followed by the reason.
    /// </summary>
    private static List<KeyValuePair<string, object?>> Error(string error) => new()
    {
        new("ok", false),
        new("error", error)
    };
}
