using Peldelix.Game;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Walks the game's own cursor to a pointed row, one step at a time.
/// </summary>
/// <remarks>
/// A step is the stick held for a few frames, paced like a held key's
/// repeat. Once the cursor reaches the row, a pending accept is held the
/// same way.
/// </remarks>
public static class Fable3PointerSteps
{
    private const double Pace = 0.32;
    private const int HoldFrames = 3;
    private const double GiveUp = 4.0;

    private static int _target = -1;
    private static bool _accept;
    private static double _wait;
    private static double _age;
    private static int _holdFrames;
    private static int _holdStick;
    private static bool _holdAccept;

    public static void Toward(int row, bool accept)
    {
        // The age restarts only for a new row; repeated calls for the same row keep counting
        // toward the give-up.
        if (row != _target)
        {
            _age = 0;
        }
        _target = row;
        // A click stays pending until Cancel, even when later calls pass no accept.
        _accept |= accept;
    }

    public static void Cancel()
    {
        _target = -1;
        _accept = false;
    }

    public static void Tick(int selected, double delta)
    {
        _wait -= delta;
        // The wait runs down even while idle. No new step starts while a hold still rides the pad.
        if (_target < 0 || selected < 0 || _holdFrames > 0 || _wait > 0)
        {
            return;
        }
        // The age counts attempts rather than seconds: at 0.32 a step, the twelfth attempt reaches
        // 3.84 and the thirteenth, at 4.16, cancels.
        if ((_age += Pace) > GiveUp)
        {
            Cancel();
            return;
        }
        if (selected != _target)
        {
            // The stick is positive when the cursor is past the target row; Held scales it to
            // ±32767.
            _holdStick = selected > _target ? 1 : -1;
            _holdFrames = HoldFrames;
            _wait = Pace;
            return;
        }
        if (_accept)
        {
            _holdAccept = true;
            _holdFrames = HoldFrames;
            _wait = Pace;
        }
        // Cancel clears the target and the accept, but an accept already loaded into the hold
        // still rides out its frames.
        Cancel();
    }

    /// <summary>The step riding the pad this tick, stick and accept both.</summary>
    public static (int Stick, bool Accept) Held()
    {
        if (_holdFrames <= 0)
        {
            return default;
        }
        // Each call uses up one frame of the hold, so this must be read once per frame. Three
        // calls return the step, then nothing.
        _holdFrames--;
        var held = (_holdStick * 32767, _holdAccept);
        if (_holdFrames == 0)
        {
            _holdStick = 0;
            _holdAccept = false;
        }
        return held;
    }
}
