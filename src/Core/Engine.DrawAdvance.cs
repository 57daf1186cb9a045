using System;

namespace Peldelix.Core;

/// <summary>
/// Wall time as the game's fifteen-per-second counters, for the drawn
/// counters, geared by the rate the drawtick has actually been advancing.
/// </summary>
public static class Engine_DrawAdvance
{
    /// <summary>Time constant of the pace smoothing, in seconds.</summary>
    public const double PaceSeconds = 0.4;

    /// <summary>
    /// Largest drawtick advance between two draws that still counts as a
    /// measurement; a bigger jump restarts the window.
    /// </summary>
    public const double MaxTicks = 8.0;

    /// <summary>Draws the average is taken over.</summary>
    private const int WindowSize = 16;
    /// <summary>
    /// A ring of the last 16 samples. The running sums let the average update without rescanning
    /// the ring.
    /// </summary>
    private static readonly double[] _winSeconds = new double[WindowSize];
    private static readonly double[] _winMoved = new double[WindowSize];
    private static int _winCount;
    private static int _winAt;

    /// <summary>
    /// Measured rate over a valid window: 1.0 = fifteen drawticks per second
    /// of wall time. Starts at 1.0.
    /// </summary>
    public static double Pace { get; private set; } = 1.0;

    /// <summary>Virtual-clock stamp and drawtick of the last measured draw.</summary>
    private static ulong _paceUsec;
    private static double _paceDrawTick = double.NaN;

    private static void ClearWindow()
    {
        _winCount = 0;
        _winAt = 0;
        // The sums must be zeroed along with the count, or stale totals would leak into the next
        // window.
        _sumSeconds = 0;
        _sumMoved = 0;
    }
    private static double _sumSeconds;
    private static double _sumMoved;

    /// <summary>Returns the singleton to a fresh process: 1.0, nothing measured.</summary>
    public static void ResetForTests()
    {
        Pace = 1.0;
        _paceUsec = 0;
        _paceDrawTick = double.NaN;
        ClearWindow();
    }

    /// <summary>
    /// Ticks a drawn transition must advance for <paramref name="seconds"/>
    /// of wall time, given what the rendered frames have been covering.
    /// </summary>
    /// <param name="seconds">Wall time the transition travels.</param>
    /// <param name="nowUsec">The caller's virtual-clock stamp.</param>
    /// <param name="drawTick">Its drawtick right now.</param>
    public static double Ticks(double seconds, ulong nowUsec, double drawTick)
    {
        // Dropping the baseline keeps the first draw after resuming from being measured across the
        // pause.
        if (Engine_StatedPause.Latched)
        {
            // Paused: nothing advances and nothing is measured; the next
            // measurement starts afresh.
            _paceUsec = 0;
            _paceDrawTick = double.NaN;
            ClearWindow();
            return 0.0;
        }
        Measure(nowUsec, drawTick);
        // 0.5 s at pace 1.0 gives 7.5 ticks; at pace 0.8 it gives 6.
        return seconds * 15.0 * Pace;
    }

    /// <summary>
    /// <paramref name="delta"/> seconds of wall time rescaled to the
    /// measured rate. Zero under a latched pause.
    /// </summary>
    public static double Seconds(double delta)
        => Engine_StatedPause.Latched ? 0.0 : delta * Pace;

    /// <summary>
    /// Feeds the window: one frame per call.
    /// </summary>
    private static void Measure(ulong nowUsec, double drawTick)
    {
        // Repeat calls with the same stamp add no sample, so each frame counts only once.
        if (nowUsec == _paceUsec)
        {
            return;
        }
        ulong prevUsec = _paceUsec;
        double prevTick = _paceDrawTick;
        _paceUsec = nowUsec;
        _paceDrawTick = drawTick;
        // The current draw is stored as the baseline even when the window restarts. Pace keeps its
        // last value.
        if (prevUsec == 0 || nowUsec <= prevUsec || double.IsNaN(drawTick) || double.IsNaN(prevTick))
        {
            ClearWindow();
            return;
        }
        double seconds = (nowUsec - prevUsec) * 1e-6;
        double moved = drawTick - prevTick;
        // A gap over 0.25 s, the drawtick going back more than half a tick, or a jump past
        // MaxTicks breaks the measurement.
        if (seconds > 0.25 || moved < -0.5 || moved > MaxTicks)
        {
            ClearWindow();
            return;
        }
        // When the window is full, the oldest slot (the one about to be overwritten) leaves the
        // sums first.
        if (_winCount == WindowSize)
        {
            _sumSeconds -= _winSeconds[_winAt];
            _sumMoved -= _winMoved[_winAt];
        }
        else
        {
            _winCount++;
        }
        _winSeconds[_winAt] = seconds;
        _winMoved[_winAt] = moved;
        _sumSeconds += seconds;
        _sumMoved += moved;
        _winAt = (_winAt + 1) % WindowSize;
        if (_sumSeconds > 1e-9)
        {
            // 6 ticks over 0.5 s measure 6 / 7.5 = 0.8, clamped to the range 0 to 2.
            double rate = Math.Clamp(_sumMoved / (_sumSeconds * 15.0), 0.0, 2.0);
            // The step scales with frame length: a 1/60 s frame moves Pace about 4% of the way
            // toward the rate.
            Pace += (rate - Pace) * (1.0 - Math.Exp(-seconds / PaceSeconds));
        }
    }
}
