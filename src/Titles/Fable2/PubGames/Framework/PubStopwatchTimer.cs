/*
 * Wall clock whose Milliseconds counts real time since construction, because the stopwatch starts
 * immediately.
 */
using System.Diagnostics;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

public sealed class PubStopwatchTimer : IPubTimer
{
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    public double Milliseconds => _stopwatch.Elapsed.TotalMilliseconds;
}
