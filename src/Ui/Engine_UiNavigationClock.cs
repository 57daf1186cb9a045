namespace Peldelix.Ui;

/// <summary>
/// The timing policy for UI list navigation. It deliberately knows nothing about lists,
/// rows, cards, focus, audio, or the client.
/// </summary>
public sealed class Engine_UiNavigationClock
{
    /// <summary>
    /// Caps elapsed time so it cannot grow without bound. Ten seconds exceeds the default
    /// intervals.
    /// </summary>
    private const double LongEnough = 10;

    /// <summary>
    /// Starting at the cap makes the very first navigation immediate.
    /// </summary>
    private double _sinceLastNavigate = LongEnough;
    private int _navigationCount, _held;
    /// <summary>
    /// FirstInterval set later takes effect only at the next Rearm.
    /// </summary>
    private double _interval = 0.25;

    /// <summary>Delay before the second navigation after a fresh hold.</summary>
    public double FirstInterval { get; set; } = 0.25;

    /// <summary>Repeat interval once the hold has become continuous scrolling.</summary>
    public double SubsequentInterval { get; set; } = 0.14;

    /// <summary>Advance the clock. Callers own time and input timing policy.</summary>
    public void Tick(double delta) => _sinceLastNavigate = System.Math.Min(_sinceLastNavigate + delta, LongEnough);

    /// <summary>Whether enough time has passed for the next navigation.</summary>
    public bool CanNavigate => _interval <= _sinceLastNavigate;

    /// <summary>Record one accepted navigation.</summary>
    public void DoNavigate()
    {
        // Reset to zero rather than reduced by the interval, so time left over in a long tick is
        // lost.
        _sinceLastNavigate = 0;
        _navigationCount++;
        // The second step waits FirstInterval and later steps SubsequentInterval. With the
        // defaults, steps fall at 0, 0.25, 0.39, 0.53 s.
        if (_navigationCount > 1)
        {
            _interval = SubsequentInterval;
        }
    }

    /// <summary>Allow the next input to become an immediate fresh navigation.</summary>
    public void Release()
    {
        Rearm();
        // Since Rearm sets the interval to FirstInterval, this makes CanNavigate true at once.
        _sinceLastNavigate = FirstInterval;
    }

    private void Rearm()
    {
        _navigationCount = 0;
        _interval = FirstInterval;
    }

    /// <summary>Repeated navigation steps a held direction earned this tick; direction 0 releases it.</summary>
    public int Steps(int direction, double delta)
    {
        if (direction == 0)
        {
            Tick(delta);
            Release(); // a release alone must arm the next hold as a fresh one
            // The next direction then counts as a new hold.
            _held = 0;
            return 0;
        }
        // Reversing rearms but keeps the elapsed time. For example, a reverse 0.1 s after a step
        // waits until 0.25 s.
        if (_held != direction)
        {
            _held = direction;
            Rearm();
        }
        Tick(delta);
        // At most one step per call, however large delta is.
        if (!CanNavigate)
        {
            return 0;
        }
        DoNavigate();
        return 1;
    }
}
