/*
 * Accumulates one frame's main-thread time per named phase. BeginFrame zeroes the counters, Lap or
 * AddTicks add stopwatch ticks by phase index, and disposing the returned Frame publishes each
 * total in milliseconds.
 */
using System;
using System.Diagnostics;

namespace Peldelix.Core;

/// <summary>
/// A frame's main-thread work accumulated per named phase in raw stopwatch
/// ticks; the totals are converted to milliseconds and published once when
/// the frame is disposed.
/// </summary>
internal sealed class Engine_FrameWork
{
    private readonly string[] _names;
    private readonly double[] _ticks;

    /// <summary>
    /// The names are copied, so later edits to the caller's array don't rename phases; the phase
    /// indexes given to Lap and AddTicks are positions in this array.
    /// </summary>
    internal Engine_FrameWork(params string[] names)
    {
        if (names.Length == 0)
            throw new ArgumentException("At least one phase is required.", nameof(names));
        foreach (var name in names)
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Phase names must be nonempty.", nameof(names));
        _names = (string[])names.Clone();
        _ticks = new double[names.Length];
    }

    internal Frame BeginFrame()
    {
        Array.Clear(_ticks);
        return new Frame(this);
    }

    /// <summary>
    /// Charges the time since `since` to the phase and moves `since` to now, so repeated laps with
    /// one variable split the frame with no gap or overlap; a backwards timestamp counts as zero.
    /// </summary>
    internal void Lap(int phase, ref long since)
    {
        var now = Stopwatch.GetTimestamp();
        AddTicks(phase, Math.Max(0, now - since));
        since = now;
    }

    internal void AddTicks(int phase, long ticks)
    {
        if (ticks < 0) throw new ArgumentOutOfRangeException(nameof(ticks));
        _ticks[phase] += ticks;
    }

    internal void Publish(Action<string, double>? sink = null)
    {
        for (var index = 0; index < _names.Length; index++)
        {
            // For example, 25,000 ticks at a Frequency of 10,000,000 become 2.5 ms.
            var ms = _ticks[index] * 1000.0 / Stopwatch.Frequency;
            if (sink == null)
                Engine_FramePhases.Record(_names[index], ms, false);
            else
                sink(_names[index], ms);
        }
    }

    internal readonly struct Frame : IDisposable
    {
        private readonly Engine_FrameWork _owner;
        internal Frame(Engine_FrameWork owner) => _owner = owner;
        public void Dispose() => _owner.Publish();
    }
}
