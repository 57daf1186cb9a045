namespace Peldelix.Titles.Fable2;

// The full-screen movie state: the movie the game last asked for, if any.
public sealed class Engine_UiGuiMovie
{
    // A movie request: its name, whether it depends on the player's gender or the
    // language, and whether it plays with sound.
    public readonly record struct Request(string Name, bool Gendered, bool Localised, bool Sound)
    {
        // A localised name is already the guest's own path; any other is read from the
        // game's video folder.
        public string GuestPath => Localised ? Name : "GAME:\\Data\\Art\\Videos\\" + Name;
    }
    public Request? Current { get; private set; }
    public ulong Generation { get; private set; }
    public int Asked { get; private set; }

    /// <summary>
    /// Every request replaces Current and counts, even a repeat of the same movie. Asked is never
    /// reset, not even by Clear.
    /// </summary>
    public Request State(string name, bool gendered, bool localised, bool sound)
    {
        var request = new Request(name, gendered, localised, sound);
        Current = request;
        ++Generation;
        ++Asked;
        return request;
    }

    // The channel emptied.
    public void Clear()
    {
        // Clearing when nothing was asked for leaves Generation as it is.
        if (Current == null) return;
        Current = null;
        ++Generation;
    }

    /// <summary>
    /// Sound off is marked SILENT. For example, a non-localised "a.wmv" ends in "-&gt;
    /// GAME:\Data\Art\Videos\a.wmv".
    /// </summary>
    public string Describe() =>
        Current is { } r ? $"'{r.Name}'{(r.Localised ? " localised" : "")}{(r.Gendered ? " gendered" : "")}{(r.Sound ? "" : " SILENT")} -> {r.GuestPath}" : "nothing asked for";
}
