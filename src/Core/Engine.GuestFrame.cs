using System;

namespace Peldelix.Core;

/// <summary>The guest's presentation-frame identity, published by the guest step and
/// observed by the Godot frame it lands in. The Godot frame clock is the engine's
/// redraw rate, which is not the guest's present rate, so this records whether each
/// Godot frame saw a new guest frame and whether it falls on the game's own beat.</summary>
public static class Engine_GuestFrame
{
    /// <summary>The last frame the guest published; 0 before the first publish.</summary>
    public static uint Frame { get; private set; }

    /// <summary>Whether this Godot frame ran on a guest frame the previous one had not.</summary>
    public static bool Changed { get; private set; } = true;

    /// <summary>How many Godot frames ran back-to-back on the SAME guest frame. This is
    /// the measurement backing the claim that a guest frame and a display refresh are
    /// not the same thing once Godot's renderer is the clock.</summary>
    public static long Unchanged { get; private set; }

    /// <summary>Whether THIS frame is on the game's own 2x beat: the frame changed and
    /// either the game tick advanced since the last publish, or - while the game has
    /// never ticked at all - the frame count is even. Pairs with <see cref="Changed"/>.</summary>
    public static bool HalfRate { get; private set; } = true;

    private static uint _lastGameTick;

    /// <summary>Stores the new guest frame. Frame 0 and any value differing from the last
    /// one count as a change. A new game tick from the tick clock gates the half-rate
    /// beat; before the game has ticked, an even frame count does.</summary>
    public static void Publish(uint frame)
    {
        // Frame 0 always counts as a change, even when it repeats.
        Changed = frame == 0 || frame != Frame;
        // Cumulative count; nothing here ever resets it.
        if (!Changed) { Unchanged++; }
        uint gameTick = Engine_TickClock.GuestGameTick;
        // Game tick 0 means the game has not ticked yet, so it never counts as a step.
        bool gameStepped = gameTick != 0 && gameTick != _lastGameTick;
        _lastGameTick = gameTick;
        // The even-frame fallback applies only while the game tick is still 0.
        HalfRate = Changed && (gameStepped || (gameTick == 0 && (frame & 1) == 0));
        Frame = frame;
    }
}

/// <summary>30 Hz presentation-step pacer: one width-independent phase for guest readback,
/// software presentation and the GPU dissolve. Exactly 30 Hz off a `delta` accumulator:
/// 75 Hz yields a 2-and-1-tick cadence, 60 Hz yields 2:2, 30 Hz yields 1:1.</summary>
public struct Engine_GuestPacer
{
    /// <summary>The width-independent game presentation cadence.</summary>
    public const double StepsPerSecond = 30.0;
    /// <summary>Seconds per created guest present at 30 Hz.</summary>
    public const double Period = 1.0 / StepsPerSecond;
    /// <summary>A Godot frame at least this long is a stall: stale debt is cleared and one step is granted.</summary>
    public const double HitchThresholdSeconds = 0.2;
    /// <summary>The stall length, equal to <see cref="HitchThresholdSeconds"/>.</summary>
    public const double HitchDeltaSeconds = HitchThresholdSeconds;

    /// <summary>Most steps granted from one Godot delta; beyond it the residual debt is cleared
    /// without spiral catch-up.</summary>
    public const int MaxStepsPerFrame = 4;

    /// <summary>Outstanding step demand at which grants are withheld. While withheld, the
    /// accumulator is pinned just below one ordinary grant so a starved consumer can neither
    /// pace faster nor store up creation debt.</summary>
    public const ulong MaxUnconsumedHfSteps = 4;
    private double _accumulated;

    /// <summary>Interpolation factor within the current step period, for renderers.</summary>
    public readonly double Phase => Math.Clamp(_accumulated / Period, 0.0, 0.999999);

    /// <summary>Diagnostic mirror of the owned accumulator, immune to direct-readout clamping.</summary>
    public readonly double AccumulatedSeconds => _accumulated;

    /// <summary>Restarts pacing without stored debt.</summary>
    public void Reset() => _accumulated = 0.0;

    /// <summary>Clears only real-time debt owned by this pacer.</summary>
    public void ClearAccumulated() => _accumulated = 0.0;

    /// <summary>Measurement and predicate behind backpressure: half a game tick of lead per
    /// outstanding step, and grants are withheld once the outstanding steps reach
    /// <see cref="MaxUnconsumedHfSteps"/>.</summary>
    public static void EvaluateBackpressure(ulong unconsumedHfSteps,
        out double leadGameTicks, out bool withholdGrant)
    {
        // Each outstanding step is half a game tick of lead, so 3 outstanding steps give 1.5
        // ticks.
        leadGameTicks = unconsumedHfSteps * 0.5;
        withholdGrant = unconsumedHfSteps >= MaxUnconsumedHfSteps;
    }

    /// <summary>Advances time and evaluates the outstanding step demand in one pacer step.</summary>
    public int Advance(double delta, ulong unconsumedHfSteps, out double leadGameTicks,
        out bool withholdGrant)
    {
        EvaluateBackpressure(unconsumedHfSteps, out leadGameTicks, out withholdGrant);
        return Advance(delta, 0.0, withholdGrant);
    }

    /// <summary>Accumulates by Godot's actual delta and grants one step per <see cref="Period"/>
    /// of elapsed time, at most <see cref="MaxStepsPerFrame"/>. A stall of at least
    /// <see cref="HitchThresholdSeconds"/> clears the debt and grants exactly one step. While a
    /// grant is withheld, nothing is granted and the accumulator stays below one period.
    /// <paramref name="wallNowSeconds"/> does not alter the result.</summary>
    public int Advance(double delta, double wallNowSeconds = 0.0, bool withholdGrant = false)
    {
        // Written as !(delta > 0.0) so that NaN is also rejected.
        if (!(delta > 0.0) || !double.IsFinite(delta))
        {
            return 0; // skipped or invalid frame time cannot owe or release a guest step
        }
        if (delta >= HitchThresholdSeconds)
        {
            if (withholdGrant)
            {
                // The stalled time still builds up, but it is capped just under one Period. Once
                // the withholding ends, a grant still needs newly elapsed time.
                _accumulated = Math.Min(_accumulated + Period, 0.033299999999999996);
                return 0;
            }
            // Any earlier debt is dropped, not carried across the stall.
            _accumulated = 0.0; // renderer stall: show the current frame at the next
            return 1;           // deadline, no catch-up burst (spiral-of-death guard)
        }
        _accumulated += delta;
        if (withholdGrant)
        {
            // The same cap as in the stall branch: a withheld consumer cannot build up more than
            // one step of debt.
            _accumulated = Math.Min(_accumulated, 0.033299999999999996);
            return 0;
        }
        if (_accumulated < Period) { return 0; } // no new frame due yet
        // The remainder carries over. For example, 0.07 s gives 2 steps and leaves about 0.0033 s.
        int steps = (int)(_accumulated / Period);
        // More than 4 steps means at least 5 periods, about 0.167 s, built up without reaching the
        // stall threshold. All of it is dropped, including the fraction.
        if (steps > MaxStepsPerFrame) // a long frame below the stall threshold: drop the excess debt
        {
            _accumulated = 0.0;
            return MaxStepsPerFrame;
        }
        _accumulated -= steps * Period;
        return steps;
    }
}

/// <summary>Binds the frame-phase profiler's announcements to the executor's hang
/// watchdog surface: every named phase gets a stable index at first entry (0 =
/// unnamed/overflow and reserved), and every announcement with a known index is
/// passed on to the watchdog.</summary>
public static class Engine_HangWatchdogFeed
{
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, uint>
        Indices = new(StringComparer.Ordinal);

    /// <summary>Distinct phase names currently mapped (telemetry).</summary>
    public static int RegisteredCount => Indices.Count;

    private static Func<string, uint> _register;
    private static Action<uint> _enter;

    /// <summary>Wires the executor watchdog surface.
    /// <paramref name="register"/> interns a phase name with the watchdog's index table and returns
    /// its stable index. <paramref name="enter"/> stamps one committed host phase change; <paramref name="alive"/>
    /// stamps one real presentation overlay.</summary>
    public static void Install(Func<string, uint> register, Action<uint> enter, Action<long> alive)
    {
        // Runs before the new delegates are set, so indices from an earlier watchdog are never
        // reused.
        Indices.Clear(); // a new watchdog generation names phases afresh
        _register = register; _enter = enter;
        Engine_FramePhases.PhaseEnter = OnPhaseEnter;
        Engine_FramePhases.FrameAlive = alive;
    }

    /// <summary>The phase's stable index, registering it on first sight.</summary>
    public static uint IndexOf(string name)
    {
        if (Indices.TryGetValue(name, out uint index))
        {
            return index;
        }
        // Without an installed register, every name maps to 0.
        index = _register?.Invoke(name) ?? 0; // 0 = overflow/unnamed: the watchdog records
        // A 0 index is cached too, so that name is never offered for registration again until the
        // next Install.
        Indices[name] = index;                // it unknown, the detector never trusts it
        return index;
    }

    /// <summary>The host's phase-change sink.</summary>
    public static void OnPhaseEnter(string name)
    {
        uint index = IndexOf(name);
        // Phases with index 0 are never passed on to the watchdog.
        if (index != 0)
        {
            _enter?.Invoke(index);
        }
    }
}
