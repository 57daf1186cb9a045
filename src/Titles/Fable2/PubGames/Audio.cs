using Peldelix.Titles.Fable2.PubGames.Framework;

// Declared here rather than in Framework: inside namespace Peldelix the name Audio binds to the
// namespace Peldelix.Audio before any using directive is consulted, and every game's namespace
// sits below this one.
namespace Peldelix.Titles.Fable2.PubGames;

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
