using System;
using Peldelix.Core;
using Peldelix.Entities;

namespace Peldelix.Animations;

/// <summary>Where a model's stated clip is to be in time, and how fast to walk there.
/// The time walks on at the stated rate and is nudged towards a reference interpolated from the last two stated
/// samples (never by more than <see cref="MaxCorrection"/>); when the reference is too far away the time jumps to it.</summary>
public sealed class Engine_ClipPlayhead
{
    /// <summary>Engine ticks a second: the stated state's resolution.</summary>
    private const double TicksPerSecond = 15.0;

    /// <summary>The largest gap, in seconds, that is still walked towards instead of jumped.</summary>
    public const double RestartSeconds = 1.0 / 15.0 * 4.0;

    /// <summary>How strongly the time is pulled back towards the reference, a second's worth at a time.</summary>
    private const double Gain = 4.0;

    /// <summary>The strongest pull, per second and per unit of rate.</summary>
    public const double MaxCorrection = 0.08;

    /// <summary>How many ticks past the last sample the reference may be carried forward.</summary>
    private const double MaxLeadTicks = 2.5;

    private double _previous;
    private double _statedPrevious;
    private double _current;
    private double _stamp;
    private double _length;
    private bool _loop;

    /// <summary>Times the time jumped because the reference was too far away to be caught up to.</summary>
    public static long Restarts;

    /// <summary>Corrections that had to stop at <see cref="MaxCorrection"/> because the reference was a long way off.</summary>
    public static long Saturated;

    /// <summary>Where the model is in its clip.</summary>
    public double Time { get; private set; }

    /// <summary>The speed the clip plays at, in seconds per second.</summary>
    public double Rate { get; private set; }

    /// <summary>The gap between <see cref="Time"/> and the reference, in seconds.</summary>
    public double Error { get; private set; }

    /// <summary>False until the playhead has a time at all.</summary>
    public bool Started { get; private set; }

    /// <summary>The tick of the last sample taken in.</summary>
    public double Stamp => _stamp;

    /// <summary>Notes the two samples the game's state has been read down to. A pair equal to the one held last
    /// time is ignored.</summary>
    public void Observe(double previous, double current, uint tick, double length, bool loop, bool cut, double drawTick)
    {
        if (Started && previous == _statedPrevious && current == _current)
        {
            return;
        }

        _length = length;
        _loop = loop && length > 0.0;

        var start = previous;
        var at = (double)tick;
        var span = 1.0;
        double rate;

        if (Started && cut && previous == current && tick > _stamp)
        {
            // A cut that did not move the time: where the playhead was moving, measure the rate from the last
            // sample over the ticks that passed, and take it as no cut if that rate is within reach.
            if (Math.Abs(Rate) > 0.001)
            {
                // The run is clamped to 1 to 4 ticks, so a long wait does not shrink the measured
                // rate towards zero.
                var run = Math.Clamp(tick - _stamp, 1.0, 4.0);
                var gap = Gap(current - _current) / run;
                if (gap >= -RestartSeconds && gap < RestartSeconds)
                {
                    cut = false;
                    previous = _current;
                    span = run;
                }
            }
        }
        else if (Started && !cut && Math.Abs(Gap(previous - _current)) < 0.0001)
        {
            // The pair follows on from the last one: spread it over the ticks that passed, or hold its time
            // at least a tick after the last sample.
            if (tick > _stamp + 1.0)
            {
                span = Math.Clamp(tick - _stamp, 1.0, 4.0);
            }
            else
            {
                // The time is held at least one tick after the last sample, but never more than a
                // tick past the stated tick.
                at = Math.Clamp(_stamp + 1.0, tick, tick + 1.0);
            }
        }

        // A clip that starts from zero and is already well in is taken as a cut playing at one tick a tick.
        if ((!Started || Math.Abs(_current) > 0.0001) && !cut && start == 0.0 && current > 0.1)
        {
            // This is one tick of clip time per tick, that is, one second a second.
            rate = 1.0 / TicksPerSecond;
            cut = true;
        }
        else
        {
            rate = Gap(current - previous) / span;
            // The negated test also treats a NaN rate as out of range. The bound is per tick, 4/15
            // of a second.
            if (!(rate >= -RestartSeconds) || rate >= RestartSeconds)
            {
                rate = 0.0;
                cut = true;
            }
        }

        // The stated previous is kept, not the rewritten one, so the repeat test on entry compares
        // what the game sent.
        _statedPrevious = start;
        // This is one tick of rate behind current, not the stated previous, so Reference
        // extrapolates at the measured rate. For example, current 2.0 at rate 0.1 a tick gives
        // 1.9.
        _previous = current - rate;
        _current = current;
        _stamp = at;
        Rate = rate * TicksPerSecond;

        if (!Started || cut)
        {
            Time = Reference(drawTick);
            Error = 0.0;
            Started = true;
        }
    }

    /// <summary>Walks the time on at the stated rate, then nudges it towards the reference.</summary>
    public double Advance(double seconds, double drawTick)
    {
        // While the pause is latched, the time holds.
        if (!Started || Engine_StatedPause.Latched)
        {
            return Time;
        }

        Time += (Rate / TicksPerSecond) * Engine_DrawAdvance.Ticks(seconds, Engine_DrawnFrame.NowUsec, drawTick);

        var gap = Gap(Reference(drawTick) - Time);
        Error = gap;

        if (Math.Abs(gap) > RestartSeconds)
        {
            // The reference has run too far away to reach with a nudge; jump to it.
            Restarts++;
            Time += gap;
            Error = 0.0;
            return Time;
        }

        // For example, at 60 frames a second the pull factor is 1 - e^(-4/60), about 0.0645, so a
        // 0.1 s gap asks for 0.00645 s. The limit at rate 1 is 0.08/60, about 0.00133 s, so that
        // correction is clamped and counted.
        var correction = gap * (1.0 - Math.Exp(-Gain * seconds));
        // The floor of 1 lets a stopped clip still be pulled in.
        var limit = MaxCorrection * Math.Max(Math.Abs(Rate), 1.0) * seconds;
        if (Math.Abs(correction) > limit)
        {
            correction = Math.Sign(correction) * limit;
            Saturated++;
        }

        Time += correction;

        return Time;
    }

    /// <summary>Walks the time on at the stated rate without correcting it; a clip that does not loop stops at its end.</summary>
    public double Freewheel(double seconds, double drawTick)
    {
        if (Started && !Engine_StatedPause.Latched)
        {
            Time += (Rate / TicksPerSecond) * Engine_DrawAdvance.Ticks(seconds, Engine_DrawnFrame.NowUsec, drawTick);
            if (!_loop && _length > 0.0 && Time >= _length)
            {
                Time = _length;
                Rate = 0.0;
            }
        }

        return Time;
    }

    /// <summary>Notes a prop's state the way <see cref="Observe"/> notes a stated model's clip.</summary>
    public void ObserveProp(double previous, double current, uint tick, double length, bool loop, double drawTick)
    {
        if (Started && previous == _statedPrevious && current == _current)
        {
            return;
        }

        _length = length;
        _loop = loop && length > 0.0;

        // A non-looping prop counts as restarted when it lands more than 0.15 s behind the time
        // and in its clip's first half.
        var cut = !Started || (!loop && Started && current < Time - 0.15 && current < length * 0.5);
        var span = Started && tick > _stamp ? Math.Clamp(tick - _stamp, 1.0, 4.0) : 1.0;
        // The step comes from the stated pair when it differs. Otherwise it comes from the change
        // since the last sample over the ticks that passed.
        var step = previous != current ? Gap(current - previous) : Started && tick > _stamp ? Gap(current - _current) / span : 0.0;

        _statedPrevious = previous;
        _current = current;
        _stamp = tick;

        if (!loop)
        {
            // A prop first seen at its end stays there; otherwise it plays forward at one second a second.
            var settled = !Started && length > 0.0 && current >= length - 0.05 && previous >= length - 0.05;

            if (cut)
            {
                Time = settled ? current : Math.Min(previous, current);
                Rate = settled ? 0.0 : 1.0;
                Error = 0.0;
                Started = true;
            }
            else if (length > 0.0 && Time >= length)
            {
                Rate = 0.0;
            }
            else
            {
                Rate = 1.0;
            }

            return;
        }

        // An out-of-range step keeps the old rate once started.
        if (step > -RestartSeconds && step < RestartSeconds)
        {
            Rate = step * TicksPerSecond;
        }
        else if (!Started)
        {
            Rate = 0.0;
        }

        if (!Started)
        {
            _previous = current - Rate / TicksPerSecond;
            Time = Reference(drawTick);
            Error = 0.0;
            Started = true;
        }
    }

    /// <summary>The time the clip should be at for the given draw tick, interpolated from the last two samples.</summary>
    private double Reference(double drawTick)
    {
        // Without a draw tick there is nothing to interpolate, so the latest sample stands.
        if (double.IsNaN(drawTick))
        {
            return _current;
        }

        // ticks is 0 a tick before the stamp and 1 at the stamp. For example, stamp 100 and
        // drawTick 101.5 give 2.5, the cap, so the reference is previous plus 2.5 steps.
        var ticks = Math.Clamp(drawTick - (_stamp - 1.0), -1.0, MaxLeadTicks);

        return _previous + (_current - _previous) * ticks;
    }

    /// <summary>Measures a gap the shorter way round in a looping clip.</summary>
    private double Gap(double gap)
    {
        if (!_loop)
        {
            return gap;
        }

        // C# % keeps the dividend's sign; the result is then folded into half a length either way.
        // For example, length 2 and gap 1.5 give -0.5.
        gap = gap % _length;

        if (gap > _length * 0.5)
        {
            gap -= _length;
        }
        else if (gap < -_length * 0.5)
        {
            gap += _length;
        }

        return gap;
    }
}
