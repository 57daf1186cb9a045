namespace Peldelix.Core;

/// <summary>
/// Masks pause and back presses so that a press only counts while the game is in the
/// same phase, playing or paused, that it was in when no key was down.
/// </summary>
public sealed class Engine_PauseBackKeys
{
    /// <summary>
    /// The phase latched while no key was down.
    /// </summary>
    private bool _pressInPlay;

    /// <summary>Paired (pause, back) requests after the press-phase mask.</summary>
    public (bool PauseRequested, bool BackRequested) Map(
        bool playing,
        bool pauseDown,
        bool backDown)
    {
        // With both keys up, latch the current phase.
        if (!pauseDown && !backDown)
        {
            _pressInPlay = playing;
            return (false, false);
        }
        // A press that began in the other phase is ignored until both keys are released. So the
        // press that pauses the game does not also act as a press while paused.
        if (_pressInPlay != playing)
        {
            return (false, false);
        }
        // While playing, back is ignored. While paused, holding both keys yields back only.
        return playing ? (pauseDown, false) : (pauseDown && !backDown, backDown);
    }
}
