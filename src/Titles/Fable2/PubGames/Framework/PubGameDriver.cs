using Godot;
using Peldelix.Game;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Host-loop half of StepFrame: bank wall-clock, then advance once at least 15 ms have banked.
/// PublicGames.cs StepFrame, OutpostPubGames.cs:241-252, enforces MIN_ADVANCE_MS.
/// </summary>
public sealed class PubGameDriver
{
    /// <summary>
    /// OutpostPubGames.cs:68, and itself 3x the 5 ms normalised slot.
    /// </summary>
    public const double MinimumAdvanceMs = 15.0;

    private double _elapsed;
    private int _lastButtons;

    // A gap in the process frame counter means this node missed frames, e.g. while
    // the tree was paused.
    private ulong _lastProcessFrame;

    /// <summary>
    /// One process tick. Returns how much time was advanced, for tests and the
    /// conformance bridge's elapsed ledger.
    /// </summary>
    public double Advance(PubGame game, double deltaSeconds, Node host)
    {
        ulong physicsFrame = Godot.Engine.GetProcessFrames();
        // Zero means no tick has run yet, so the first call never counts as a resume; only a jump
        // of more than one frame does.
        bool resumed = _lastProcessFrame != 0 && physicsFrame > _lastProcessFrame + 1;

        _lastProcessFrame = physicsFrame;

        if (resumed)
        {
            // Coming back from a pause: drop the banked time and resample the pad
            // without advancing the game.
            _elapsed = 0;
            // A resume reads the pad so the next press edge is measured from the current state,
            // but the game does not advance.
            SamplePad(game, host);
            game.UpdatePadAfterPause();
            return 0;
        }

        // Time is banked in milliseconds. At 144 Hz a tick adds about 6.9 ms, so the game advances
        // every third tick with about 20.8 ms.
        _elapsed += deltaSeconds * 1000.0;

        if (_elapsed < MinimumAdvanceMs)
        {
            // OutpostPubGames.cs:242-244 "Insufficient time has elapsed since the last
            // frame - back to sleep". Nothing else moves either.
            return 0;
        }

        // The whole bank is passed on, not just 15 ms, and then cleared, so no remainder carries
        // over.
        double milliseconds = _elapsed;
        _elapsed = 0;

        // The pad is read only on ticks that advance, so edges compare one advanced frame with the
        // last.
        SamplePad(game, host);
        game.OnEnterFrame(milliseconds);
        return milliseconds;
    }

    private void SamplePad(PubGame game, Node host)
    {
        Window window = host.IsInsideTree() ? host.GetWindow() : null;
        bool focused = window is null || window.HasFocus();

        PubGameInput.Sample sample = PubGameInput.Read(focused);

        // Buttons that are down now but were not last time. Last 0x10 and now 0x11 gives 0x01.
        int edges = (_lastButtons ^ sample.Buttons) & sample.Buttons;
        _lastButtons = sample.Buttons;

        if (game.RetailGame && (edges & 0x10) != 0)
            game.ActivateShimPause();

        PubGameInput.Publish(game, sample);
    }
}
