using System;

namespace Peldelix.Core;

/// <summary>Where one recorder stands between two sim steps.
///
/// Drawing is paced to the host's presentation period: each swap anchors the
/// phase, and a read returns the fraction of a period elapsed since the anchor.
/// The period is measured from the spacing between swaps, or taken from a stated
/// host frame duration, and may be shared between playheads. A stated swap snaps
/// the anchor unless the playhead carries, in which case it only nudges it. The
/// carrying form reads between <see cref="Floor"/> and <see cref="Ceiling"/>
/// rather than between 0 and 1.</summary>
public sealed class Engine_PairPlayhead(
    double nominalUsec,
    bool carry = false,
    bool sharedPeriod = false,
    bool periodOwner = false)
{
    /// <summary>The carrying form's highest read.</summary>
    public const double Ceiling = 1.5;

    /// <summary>The carrying form's lowest read.</summary>
    public const double Floor = -1d;

    // How far a fresh measurement moves the period estimate and the anchor.
    private const double PeriodTrust = 0.1;
    /// <summary>
    /// A near-edge swap moves the anchor by 5% of its error.
    /// </summary>
    private const double AnchorTrust = 0.05;

    private readonly double _nominalUsec = nominalUsec;

    private readonly bool _sharedPeriod = sharedPeriod;

    private readonly bool _periodOwner = periodOwner;

    private double _anchorUsec;
    private double _observedUsec;

    private double _ownPeriodUsec = nominalUsec;

    /// <summary>The period last measured by the owning playhead, read by every
    /// playhead that shares it.</summary>
    public static double SharedPeriodUsec { get; private set; }

    private double _periodUsec
    {
        // A sharing playhead reads the owner's last published period, or its own nominal one until
        // the owner has published.
        get => !_sharedPeriod ? _ownPeriodUsec : SharedPeriodUsec > 0d ? SharedPeriodUsec : _nominalUsec;
        set
        {
            // A sharing playhead never writes the period. Only the owner publishes its value to
            // every sharer.
            if (_sharedPeriod)
            {
                return;
            }

            _ownPeriodUsec = value;
            if (_periodOwner)
            {
                SharedPeriodUsec = value;
            }
        }
    }

    /// <summary>
    /// Without carrying, reads clamp to 0 through 1.
    /// </summary>
    private readonly double _ceiling = carry ? Ceiling : 1d;
    private readonly double _floor = carry ? Floor : 0d;
    private readonly bool _carry = carry;

    /// <summary>The highest alpha a read returns.</summary>
    public double TopAlpha => _ceiling;

    public double PeriodRatio => _periodUsec / _nominalUsec;

    /// <summary>Whether at least one swap has been timed, which is what makes a
    /// playhead read. Alpha before then is meaningless.</summary>
    public bool Ready => _anchorUsec > 0;

    /// <summary>How many reads landed past the sample just confirmed.</summary>
    public long Extrapolated { get; private set; }

    /// <summary>How many reads were held at the ceiling.</summary>
    public long Held { get; private set; }

    /// <summary>How many swaps arrived off the phase and snapped it back.</summary>
    public long Restarts { get; private set; }

    /// <summary>Where the last measured swap sits within its window.</summary>
    public double LastSwapAlpha { get; private set; }

    /// <summary>How many swaps arrived carrying a stated host frame duration.</summary>
    public long StatedSwaps { get; private set; }

    /// <summary>The farthest a measured stated swap landed from the end of its window,
    /// either way.</summary>
    public double WorstSwapError { get; private set; }

    /// <summary>How many reads were clamped up to the floor.</summary>
    public long Floored { get; private set; }

    /// <summary>The lowest fraction seen, so a test can fail with a number.</summary>
    public double WorstEarly { get; private set; }

    /// <summary>The margin <see cref="DrawAlpha"/> subtracts from the playhead.</summary>
    public double MarginTicks { get; private set; }

    /// <summary>How late swaps land within the phase, at the
    /// <see cref="LatenessPercentile"/>-quantile, in display periods.</summary>
    public double LatenessTicks
    {
        get
        {
            if (_latenessCount == 0)
            {
                return 0;
            }

            // Sorts a scratch copy, so the ring keeps its write order. With 32 readings this picks
            // index (int)(0.9 × 31) = 27, and with one reading it picks index 0.
            Array.Copy(_lateness, _latenessSorted, _latenessCount);
            Array.Sort(_latenessSorted, 0, _latenessCount);
            return _latenessSorted[(int)(LatenessPercentile * (_latenessCount - 1))];
        }
    }

    // Recent lateness readings; the margin follows their upper percentile rather
    // than their mean. Readings past the hitch are left out.
    private const int LatenessWindow = 32;
    private const double LatenessPercentile = 0.9;
    private const double LatenessHitch = 0.85;

    // How far the margin may rise or fall per nominal period elapsed.
    private const double MarginRiseTolerance = 0.02;
    /// <summary>
    /// The margin rises ten times faster than it falls. One nominal period of elapsed time allows
    /// +0.02 or −0.002.
    /// </summary>
    private const double MarginFallTolerance = 0.002;

    // Recent swap spacings, averaged into the period estimate.
    private const int PeriodWindow = 16;

    private readonly double[] _lateness = new double[LatenessWindow];
    private readonly double[] _latenessSorted = new double[LatenessWindow];
    private int _latenessCount;
    private int _latenessAt;

    private readonly double[] _swapDeltaUsec = new double[PeriodWindow];
    private readonly int[] _swapSteps = new int[PeriodWindow];
    private int _periodCount;
    private int _periodAt;
    private double _sumDeltaUsec;
    private int _sumSteps;

    /// <summary>Move the draw margin toward the recent swap lateness, at a rate bounded
    /// by the time elapsed since the previous frame.</summary>
    public void BeginFrame(double nowUsec)
    {
        var previousFrame = _marginFrameUsec;
        // The frame time is stored before the early return, so the next frame measures from this
        // one.
        _marginFrameUsec = nowUsec;
        // The target margin is capped at the hitch, 0.85, and is zero until a swap has been timed.
        var rectifyMargin = Ready ? Math.Min(LatenessTicks, LatenessHitch) : 0;
        // The first frame after a reset, a clock that has not advanced, or a zero nominal period
        // leaves the margin unchanged.
        if (previousFrame <= 0 || nowUsec <= previousFrame || _nominalUsec <= 0)
        {
            return;
        }

        var elapsed = (nowUsec - previousFrame) / _nominalUsec;
        var delta = rectifyMargin - MarginTicks;
        var maxDelta = elapsed * (delta > 0 ? MarginRiseTolerance : MarginFallTolerance);
        // For example, two nominal periods elapsed with a target of 0.3 and a margin of 0 moves
        // the margin to 0.04.
        MarginTicks += Math.Clamp(delta, -maxDelta, maxDelta);
    }

    /// <summary>Where to draw this frame: the playhead, less the margin.</summary>
    public double DrawAlpha(double nowUsec) => Alpha(nowUsec) - MarginTicks;

    private void RecordLateness(double swapAlpha)
    {
        // A swap far past where it was expected is a stall, not lateness.
        var lateness = swapAlpha - 1;
        // NaN and stall readings never enter the window.
        if (double.IsNaN(lateness) || lateness > LatenessHitch)
        {
            return;
        }

        // An early swap counts as zero lateness, not negative.
        _lateness[_latenessAt] = lateness < 0 ? 0 : lateness;
        _latenessAt = (_latenessAt + 1) % LatenessWindow;
        if (_latenessCount < LatenessWindow)
        {
            _latenessCount++;
        }
    }

    private double _marginFrameUsec;

    /// <summary>A swap arrived with the host frame's duration stated.</summary>
    public void SwapStated(double nowUsec, double intervalUsec)
    {
        // The period is read before the stated interval can replace it, so this swap is measured
        // against the period the anchor was set with.
        var period = _periodUsec;
        var measurable = _anchorUsec > 0 && period > 0;

        if (measurable)
        {
            LastSwapAlpha = (nowUsec - _anchorUsec) / period;
            RecordLateness(LastSwapAlpha);
            var measuredError = Math.Abs(LastSwapAlpha - 1d);
            if (measuredError > WorstSwapError)
            {
                WorstSwapError = measuredError;
            }
        }

        StatedSwaps++;

        // An interval strictly between 0.25 and 8 nominal periods is adopted as is. At a nominal
        // 16,667 µs that is about 4,167 to 133,333 µs. A sharing playhead ignores it.
        if (intervalUsec > _nominalUsec * 0.25
            && intervalUsec < _nominalUsec * 8)
        {
            _periodUsec = intervalUsec;
        }

        _observedUsec = nowUsec;

        // Without carrying, the stated swap simply becomes the anchor.
        if (!_carry)
        {
            _anchorUsec = nowUsec;
            return;
        }

        // A swap too far off the expected edge restarts the phase there; one near
        // it only nudges the anchor.
        var expectedAnchor = _anchorUsec + period;
        var anchorError = nowUsec - expectedAnchor;
        // More than one period early or two late restarts the phase. The first stated swap only
        // anchors.
        if (!measurable || anchorError < -period || anchorError > period * 2)
        {
            if (_anchorUsec > 0)
            {
                Restarts++;
            }

            _anchorUsec = nowUsec;
            return;
        }

        // For example, an expected edge at 1,000 µs and a swap at 1,040 µs puts the anchor at
        // 1,002 µs.
        _anchorUsec = expectedAnchor + anchorError * AnchorTrust;
    }

    /// <summary>A swap landed, <paramref name="steps"/> frames after the last one.</summary>
    public void Swap(double nowUsec, int steps = 1)
    {
        if (steps < 1)
        {
            steps = 1;
        }

        // The first swap, or one whose time has not advanced, only records the time and never
        // feeds the period.
        if (_observedUsec > 0 && nowUsec > _observedUsec)
        {
            var delta = nowUsec - _observedUsec;
            var stated = delta / steps;

            // Only a believable spacing steers the period: a stall stretches it out
            // and says nothing about the host's rate.
            if (stated > _nominalUsec * 0.25
                && stated < _nominalUsec * 4)
            {
                // A ring of 16 spacings with running sums. A full ring subtracts the entry about
                // to be overwritten.
                if (_periodCount == PeriodWindow)
                {
                    _sumDeltaUsec -= _swapDeltaUsec[_periodAt];
                    _sumSteps -= _swapSteps[_periodAt];
                }
                else
                {
                    _periodCount++;
                }

                _swapDeltaUsec[_periodAt] = delta;
                _swapSteps[_periodAt] = steps;
                _sumDeltaUsec += delta;
                _sumSteps += steps;
                _periodAt = (_periodAt + 1) % PeriodWindow;
                if (_sumSteps > 0)
                {
                    // The estimate is weighted by steps. Spacings of 33,334 µs over 2 steps and
                    // 16,667 µs over 1 step give 50,001 / 3 = 16,667 µs.
                    var estimated = _sumDeltaUsec / _sumSteps;
                    // The period moves 10% toward the estimate each accepted swap.
                    _periodUsec += (estimated - _periodUsec) * PeriodTrust;
                }
            }
        }

        _observedUsec = nowUsec;

        if (_anchorUsec > 0 && _periodUsec > 0)
        {
            LastSwapAlpha = (nowUsec - _anchorUsec) / _periodUsec;
            // The frames skipped before the last one are removed, so only lateness against the
            // final frame counts. With 3 steps, an alpha of 3.1 records 0.1.
            RecordLateness(LastSwapAlpha - (steps - 1));
        }

        // The expected edge uses the period just updated above.
        var expected = _anchorUsec + _periodUsec * steps;
        var error = nowUsec - expected;
        if (_anchorUsec <= 0 || error < -_periodUsec || error > _periodUsec * 2)
        {
            if (_anchorUsec > 0)
            {
                Restarts++;
            }

            _anchorUsec = nowUsec;
            return;
        }

        _anchorUsec = expected + error * AnchorTrust;
    }

    /// <summary>Forget the phase.</summary>
    public void Reset()
    {
        _anchorUsec = 0;
        _observedUsec = 0;
        // A sharing playhead ignores this and keeps reading the shared period. The counters and
        // worst values survive a reset; only ResetForTests clears them.
        _periodUsec = _nominalUsec;
        _latenessCount = 0;
        _latenessAt = 0;
        _periodCount = 0;
        _periodAt = 0;
        _sumDeltaUsec = 0;
        _sumSteps = 0;
        MarginTicks = 0;
        _marginFrameUsec = 0;
    }

    /// <summary>Forget the phase and every accumulated observation, for replaying a test.</summary>
    public void ResetForTests()
    {
        Reset();
        Extrapolated = 0;
        Held = 0;
        Restarts = 0;
        LastSwapAlpha = 0;
        StatedSwaps = 0;
        WorstSwapError = 0;
        Floored = 0;
        WorstEarly = 0;
    }

    /// <summary>
    /// Where to read, as a fraction of one period past the anchor. Returns 1 before
    /// any swap has been timed, and otherwise stays between the floor and the ceiling.
    /// </summary>
    public double Alpha(double nowUsec)
    {
        if (_anchorUsec <= 0 || _periodUsec <= 0)
        {
            // Before any swap this reads 1, the newest sample.
            return 1;
        }

        var alpha = (nowUsec - _anchorUsec) / _periodUsec;

        if (alpha <= 1)
        {
            // WorstEarly is taken before the floor clamp, so clamped reads still record how early
            // they were.
            if (alpha < 0 && alpha < WorstEarly)
            {
                WorstEarly = alpha;
            }

            if (alpha < _floor)
            {
                Floored++;
                return _floor;
            }

            return alpha;
        }

        // Every read past 1 counts, including the ones held at the ceiling.
        Extrapolated++;

        if (alpha >= _ceiling)
        {
            Held++;
            return _ceiling;
        }

        return alpha;
    }
}
