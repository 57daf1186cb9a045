/*
 * Counts draw-state updates per source and turns them into per-frame figures. Callers on any
 * thread add to running totals through Note, which uses Interlocked, so counts are not lost to
 * races. EndFrame, called once per frame, takes each total's difference from the previous call as
 * that frame's count and folds it into a moving average. Report and LastFrameSummary read those
 * snapshots, so their frame figures stay at zero until EndFrame has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Peldelix.Core;

/// <summary>
/// How many draw-state updates were written to the RenderingServer each
/// frame, and from where.
/// </summary>
public static class Engine_InstanceUpdates
{
    public enum Source
    {
        EntityTransform,
        EntityExtent,
        TwinDriven,
        BatchSlot,
        PropBounds,
        ShadowTwin,
        Fx,
        Light,
        Environment,
        Other,
        /// <summary>
        /// Count is not a source: it sizes the arrays, so a new source must go before it.
        /// </summary>
        Count,
    }

    /// <summary>
    /// Running totals, written with Interlocked; the per-frame arrays below are written only by
    /// EndFrame.
    /// </summary>
    private static readonly long[] _totals = new long[(int)Source.Count];
    private static readonly long[] _atFrameStart = new long[(int)Source.Count];
    private static readonly double[] _lastFrame = new double[(int)Source.Count];
    private static readonly double[] _average = new double[(int)Source.Count];
    private static long _frames;

    public static void Note(Source source)
    {
        Interlocked.Increment(ref _totals[(int)source]);
    }

    public static void Note(Source source, int count)
    {
        // Zero or negative counts are dropped, so a total never falls.
        if (count > 0)
        {
            Interlocked.Add(ref _totals[(int)source], count);
        }
    }

    public static void EndFrame()
    {
        _frames++;
        for (int i = 0; i < _totals.Length; i++)
        {
            long now = Interlocked.Read(ref _totals[i]);
            double delta = now - _atFrameStart[i];
            _atFrameStart[i] = now;
            _lastFrame[i] = delta;
            // Exponential average weighted 1/60: from an average of 0, a frame of 120 updates
            // lifts it to 2.
            _average[i] += (delta - _average[i]) * (1.0 / 60.0);
        }
    }

    public static Dictionary<string, object> Report()
    {
        Dictionary<string, object> rows = new Dictionary<string, object>
        {
            ["frames"] = _frames,
        };
        double lastTotal = 0;
        double averageTotal = 0;
        for (int i = 0; i < _totals.Length; i++)
        {
            string name = ((Source) i).ToString();
            rows[name] = new Dictionary<string, object>
            {
                ["total"] = Interlocked.Read(ref _totals[i]),
                ["lastFrame"] = _lastFrame[i],
                ["perFrame"] = Math.Round(_average[i], 2),
            };
            lastTotal += _lastFrame[i];
            averageTotal += _average[i];
        }
        rows["lastFrameTotal"] = lastTotal;
        rows["perFrameTotal"] = Math.Round(averageTotal, 2);
        return rows;
    }

    /// <summary>
    /// The heaviest sources of the last completed frame, as one line.
    /// </summary>
    public static string LastFrameSummary()
    {
        var rows = new List<(string Name, double Count)>();
        for (int i = 0; i < _lastFrame.Length; i++)
        {
            if (_lastFrame[i] > 0)
            {
                rows.Add((((Source) i).ToString(), _lastFrame[i]));
            }
        }
        // Largest count first.
        rows.Sort((left, right) => right.Count.CompareTo(left.Count));

        var builder = new StringBuilder();
        foreach ((string name, double count) in rows)
        {
            builder.Append(builder.Length == 0 ? string.Empty : " ")
                .Append(name).Append(' ')
                .Append(count.ToString("0", CultureInfo.InvariantCulture));
        }
        return builder.Length == 0 ? "none" : builder.ToString();
    }
}
