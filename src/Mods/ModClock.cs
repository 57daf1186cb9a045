namespace Peldelix.Mods;

/// <summary>
/// <c>after(seconds, fn [, key])</c>, made deterministic — a correction
/// to the contract, which let mods use the clock for their own logic and
/// pierced determinism rather than defining it.
///
/// One element of the fixed 60 Hz step: Godot calls this exactly once per
/// step, before anything the step does, and the matching tracker — the
/// Pascal callout bookkeeping this replaced never triggered, its
/// PostLateApplyMovesAction is set unconditionally — clears on the same
/// transition. Schedules are measured against <c>Now</c>, which measures
/// <i>fight time</i>: while the fight is paused it stands still, so
/// pausing inside a pending timer cannot let online peers disagree about
/// when a callback fires.
///
/// Replay: the osero matcher's in-match <c>after(…, "kill_timer")</c> used
/// to be elided under rollback restores, because a timer carries a closure
/// and a network snapshot cannot. The same score now restarts its timers
/// after every restore <i>and</i> at every replay step's own frame
/// transition, through its replay-neutral schedule — the matcher's own
/// replay test drives both calls and asserts a killed round fires exactly
/// once.
///
/// Bounded by the steps, not the wall clock: tick N+1 starts only after
/// OnStep returns; a step's time is its frame budget (short steps allowed
/// in training) plus its timer callbacks; and the external consumer
/// idle-waits during netplay stalls and skips loading frames under
/// catch-up. A native <c>Godot.Timer</c> would have been disqualified
/// outright — its elapsed accumulates inside await/suspend regardless of
/// what the fight is doing, the very band it fixed, and ticks in real
/// time through menus where ticking in fight time was the fix.
/// </summary>
public sealed class ModClock<T>
{
    /// <summary>Measured in fight time: standing still while the fight is
    /// paused, which is how a paused fight behaves.</summary>
    public double Now { get; private set; }

    /// <summary>Measured in real time.</summary>
    public double RealNow { get; private set; }

    /// <summary>
    /// Counts pending timers only; fired ones have already left the list.
    /// </summary>
    public int Count => _timers.Count;

    /// <summary>Returns the key, or a fresh number when there is none.
    /// Re-scheduling under a key replaces the pending timer:
    /// <c>kill_timer</c> must be cancelled before the next <c>after</c>
    /// under the same key, per the contract.</summary>
    public object After(double seconds, T run, object key = null)
    {
        // Cancelling every timer under an equal key first leaves at most one pending timer per
        // key.
        if (key != null)
        {
            Cancel(key);
        }

        // Incremented before use, so the first keyless timer gets 1. Seq also breaks ties between
        // timers due at the same moment.
        _seq++;
        // NaN and infinities become 0, and negative delays are kept, so both are due on the next
        // unpaused Tick. For example, with Now at 2.0, After(0.5) is due at 2.5.
        _timers.Add(new Timer(Now + (double.IsFinite(seconds) ? seconds : 0), key, _seq, run));
        // A keyless timer returns its sequence number boxed as a long; Cancel accepts it back as a
        // long, an int or a whole double.
        return key ?? _seq;
    }

    /// <summary>A key matches the timers scheduled under an equal key; a
    /// whole number also matches the keyless timer it was returned for.
    /// True when anything was removed.</summary>
    public bool Cancel(object key)
    {
        // Maps a numeric key to a sequence number, so a whole double such as 3.0 cancels keyless
        // timer 3. A fractional double or any other type maps to nothing.
        var number = key switch
        {
            long l => l,
            int i => i,
            double d when d == Math.Floor(d) => (long)d,
            _ => (long?)null,
        };
        // Keyed timers match only through Equals, and numbers match only keyless timers through
        // Seq. A boxed int 3 does not Equal a boxed long 3, so the key's type matters for keyed
        // timers.
        return _timers.RemoveAll(t => t.Key != null && t.Key.Equals(key)
            || t.Key == null && number is { } n && n == t.Seq) > 0;
    }

    /// <summary>Advance both clocks by the tick's wall time; while
    /// <c>paused</c>, only <c>RealNow</c> moves. Timers due by the new
    /// <c>Now</c> are removed and returned in due order — due time, then
    /// registration. Each is run once.</summary>
    public List<T> Tick(double seconds, bool paused)
    {
        var due = new List<T>();
        // Zero, negative, NaN or infinite wall time advances neither clock.
        var delta = double.IsFinite(seconds) && seconds > 0 ? seconds : 0;
        RealNow += delta;
        // While paused, RealNow still moves, but Now does not, and nothing fires even if it is
        // overdue.
        if (paused)
        {
            return due;
        }

        Now += delta;
        // Fast path: no lists are allocated on the common tick where nothing is due.
        if (!_timers.Exists(t => t.At <= Now))
        {
            return due;
        }

        var fired = new List<Timer>();
        var pending = new List<Timer>();
        foreach (var timer in _timers)
        {
            (timer.At <= Now ? fired : pending).Add(timer);
        }

        // The pending list is swapped in before the callbacks are handed back. An After or Cancel
        // issued while the caller runs them acts only on pending timers, and a zero-second After
        // made then fires on a later tick at the earliest.
        _timers = pending;
        // Ordered by due time, then by Seq. For example, C at 0.5 (seq 3), B at 1.0 (seq 1) and A
        // at 1.0 (seq 2) come out as C, B, A.
        fired.Sort((a, b) => a.At == b.At ? a.Seq.CompareTo(b.Seq) : a.At.CompareTo(b.At));
        foreach (var timer in fired)
        {
            due.Add(timer.Run);
        }

        return due;
    }

    /// <summary>
    /// Drops the timers but keeps Now, RealNow and the sequence, so later keyless numbers never
    /// repeat earlier ones.
    /// </summary>
    public void Clear() => _timers.Clear();

    List<Timer> _timers = new();
    long _seq;

    /// <summary>
    /// Key is null for a keyless timer, which Cancel then matches by Seq alone.
    /// </summary>
    sealed record Timer(double At, object Key, long Seq, T Run);
}
