using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Godot;
using Peldelix.Animations;
using Peldelix.Core;
using Peldelix.Entities;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Simulates a moving player across refresh rates, frame jitter, hitches and slow guest steps.
/// Compares how evenly the body, the clip playhead and the pose copy advance per real second.
/// Each scenario runs twice: once with walk ticks granted right after the frame, once with
/// them granted just after their read.
/// </summary>
public partial class AnimTimingLab : Node
{
    private sealed record Scenario(string Name, double Hz, double JitterFraction, int HitchEvery, double HitchMs,
                                   double LatencyMinMs, double LatencyMaxMs, double WalkMinMs, double WalkMaxMs);

    private readonly record struct Frame(double Usec, double Body, double ClipNew, double PoseNew, double ClipOld, double PoseOld, double PoseIdeal, double BodyNew);

    private static readonly Scenario[] Scenarios =
    [
        new("60hz", 60, 0.02, 0, 0, 3, 12, 1, 4),
        new("75hz", 75, 0.02, 0, 0, 3, 12, 1, 4),
        new("120hz", 120, 0.02, 0, 0, 3, 12, 1, 4),
        new("144hz", 144, 0.02, 0, 0, 3, 12, 1, 4),
        new("165hz", 165, 0.02, 0, 0, 3, 12, 1, 4),
        new("uncapped-90-jitter", 90, 0.20, 300, 40, 3, 12, 1, 4),
        new("uncapped-110-loaded", 110, 0.25, 200, 60, 5, 28, 1, 6),
        new("45fps", 45, 0.05, 0, 0, 3, 12, 1, 4),
        // 49 fps with late walk reads
        new("live-49fps-late-reads", 49, 0.25, 0, 0, 2, 8, 6, 14),
        // a slow guest step: completions land 45-57 ms after their grant
        new("slow-guest-65pct", 100, 0.10, 0, 0, 45, 57, 4, 12),
    ];

    // One step of the 30 Hz tick units the trace uses.
    private const double StepUsec = 1e6 / 30.0;
    private const double Seconds = 30.0;
    private const double WarmupSeconds = 2.0;
    // Slots in each pose stamp ring.
    private const int PoseSlots = 6;
    // Clip loop length in seconds, from PELDELIX_LAB_LOOP; 0 plays the clip without looping.
    private static readonly double LoopLength = double.TryParse(OS.GetEnvironment("PELDELIX_LAB_LOOP"),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double laboratoryLoop) ? laboratoryLoop : 0.0;

    public override void _Ready()
    {
        string csvPath = OS.GetEnvironment("PELDELIX_LAB_CSV");
        string onlyScenario = OS.GetEnvironment("PELDELIX_LAB_SCENARIO");
        GD.Print("[anim-lab] rate p5/p50/p95 = drawn motion per real second (1.000 = even); hold = frames under 0.25x, jump = over 1.75x; rms = RMS rate error; jitter = ms off a constant lag");
        for (int index = 0; index < Scenarios.Length; index++)
        {
            Scenario scenario = Scenarios[index];
            // Each run gets its own tick range: 100000 and 200000 for the first scenario, 300000
            // and 400000 for the second. A 30 s run completes well under 1000 steps, so ticks
            // published to the static clock in one run never repeat in another.
            uint delayedBase = (uint)(100000 * ((2 * index) + 1));
            uint promptBase = (uint)(100000 * ((2 * index) + 2));
            // Both runs start from the same seed, but the grant-last run draws one extra number
            // per frame, so the two sequences part after the first frame's interval.
            int seed = 1234 + index;
            List<Frame> early = Run(scenario, delayedBase, seed, grantLast: false);
            List<Frame> late = Run(scenario, promptBase, seed, grantLast: true);
            Report(scenario, early, late);
            // Only one trace is written: the first scenario by default, otherwise the one whose
            // name matches exactly. A name that matches nothing writes no file.
            bool wanted = onlyScenario.Length == 0 ? index == 0 : onlyScenario == scenario.Name;
            if (csvPath.Length > 0 && wanted)
            {
                WriteCsv(csvPath, late);
            }
        }
        GetTree().Quit(0);
    }

    // *_tick fields in the trace are 30 ticks/s units, so a 15 fps player's snapshot pair is 0 -> 2.
    // grantLast grants each walk tick just after its read instead of right after the frame starts.
    private static List<Frame> Run(Scenario s, uint tickBase, int seed, bool grantLast)
    {
        var rng = new System.Random(seed);
        var frames = new List<Frame>();
        var doneAt = new List<double>();
        int completed = -1;

        // mirrors built from the real trackers so the constants cannot drift
        var clipMirror = new Engine_ClipPlayhead();
        var stampMirror = new Engine_StampRing(PoseSlots);
        var poses = new double[PoseSlots];
        var stampIdealMirror = new Engine_StampRing(PoseSlots);
        var posesIdeal = new double[PoseSlots];

        var clipOldPlayhead = new Engine_PairPlayhead(2 * StepUsec, carry: false);
        double clipOldStart = 0;
        double clipOldEnd = 0;
        uint clipOldLast = 0;

        var poseOldPlayhead = new Engine_PairPlayhead(StepUsec, carry: false);
        var stampTimeMirror = new Engine_StampRing(2);
        double poseOldStart = 0;
        double poseOldEnd = 0;
        int stampsPushed = 0;

        var bodyPlayhead = new Engine_PairPlayhead(2 * StepUsec, carry: true);
        double bodyStart = 0;
        double bodyEnd = 0;
        double lastBodySeconds = double.NaN;
        uint bodyLast = 0;

        // facing load: the steered body reads its position through this timeline
        var clockTimeline = new Engine_TickTimeline();
        double accumulator = 0;

        double nowUsec = 1e6;
        double previousUsec = nowUsec;
        double lastDrawUsec = nowUsec;
        int frameIndex = 0;

        while (nowUsec < 1e6 + 30e6)
        {
            frameIndex++;

            // Frame interval with normal jitter. At 60 Hz and 2%, that is 16667 µs with a standard
            // deviation of about 333 µs.
            double delta = 1e6 / s.Hz * (1 + (Gaussian(rng) * s.JitterFraction));
            if (s.HitchEvery > 0 && frameIndex % s.HitchEvery == 0)
            {
                delta += s.HitchMs * 1000;
            }
            // A large negative draw can make delta zero or negative, so the floor of 1 ms keeps
            // time moving forward and keeps the rate divisor in Line nonzero.
            nowUsec += Math.Max(delta, 1000);

            double elapsedUsec = nowUsec - previousUsec;
            previousUsec = nowUsec;
            Engine_DrawnFrame.BeginFrame((ulong)nowUsec);

            // what the renderer knows at the top of this frame
            int head = Completed(doneAt, nowUsec);
            // Two completed 30 Hz steps make one guest tick, so guest ticks run at 15 Hz.
            uint guestTick = tickBase + ((uint)head / 2);
            Engine_TickClock.PublishGuestGameTick(guestTick);
            Engine_TickClock.PublishGuestFrame((uint)(head + 7), guestTick);
            // A snapshot fires only on frames where at least one step completed since the previous
            // frame.
            bool fireSnapshot = head != completed;
            completed = head;

            // the walk tick that owns the transform drawn on this frame
            double sayUsec = nowUsec + ((s.WalkMinMs + (rng.NextDouble() * (s.WalkMaxMs - s.WalkMinMs))) * 1000);
            // Grant first releases the step 0.3 ms into the frame. Grant last releases it 1-3 ms
            // after the walk read.
            double grantUsec = grantLast ? sayUsec + ((1 + (rng.NextDouble() * 2)) * 1000) : nowUsec + 300;

            // a guest step is due every StepUsec of real time and completes a latency after its grant
            accumulator += elapsedUsec;
            // At most one step is issued per frame, even when the accumulator holds several.
            if (accumulator >= StepUsec)
            {
                accumulator -= StepUsec;
                double latency = (s.LatencyMinMs + (rng.NextDouble() * (s.LatencyMaxMs - s.LatencyMinMs))) * 1000;
                // Steps are serialized: a step cannot start before the previous one completes, so
                // doneAt stays nondecreasing. At 45-57 ms per step against a 33.3 ms cadence,
                // completions settle near one per 51 ms, about 65% of 30 Hz.
                double start = doneAt.Count == 0 ? grantUsec : Math.Max(grantUsec, doneAt[doneAt.Count - 1]);
                doneAt.Add(start + latency);
            }
            // The cap of 4 steps (133 ms) keeps a long hitch from building an unbounded backlog.
            accumulator = Math.Min(accumulator, 4 * StepUsec);

            Engine_DrawnFrame.NoteRestated();
            int headAtSay = Completed(doneAt, sayUsec);
            int headSoon = Completed(doneAt, nowUsec + ((0.2 + (rng.NextDouble() * 1.3)) * 1000));

            // Needs at least two completed steps, which is one whole guest tick.
            if (fireSnapshot && headAtSay >= 2)
            {
                // headAtSay / 2 is integer division, so oldStamp moves in whole 1/15 s ticks.
                double oldTick = tickBase + (headAtSay / 2);
                double oldStamp = oldTick / 15.0;
                double newStamp = (tickBase / 15.0) + ((headAtSay - 1) / Seconds);
                clipMirror.Observe((oldTick - 1) / 15.0, oldStamp,
                    guestTick, LoopLength, LoopLength > 0, false, Engine_DrawnFrame.DrawTick);

                if (guestTick != clipOldLast)
                {
                    // The first update counts as one tick. Later updates count at least one tick,
                    // and each tick spans 2 × StepUsec = 66.7 ms.
                    double measured = clipOldLast == 0 ? 1 : Math.Max(1, (double)guestTick - clipOldLast);
                    clipOldPlayhead.SwapStated(sayUsec, measured * 2 * StepUsec);
                    clipOldStart = clipOldLast == 0 ? oldStamp : clipOldEnd;
                    clipOldEnd = oldStamp;
                    clipOldLast = guestTick;
                }

                // a stamp holds its position until it advances again
                double clockStamp = Engine_TickClock.FrameStamp;
                if (double.IsNaN(clockStamp))
                {
                    clockStamp = stampMirror.NextHalfTick(guestTick);
                }
                // Only strictly newer stamps are pushed, so the ring stays increasing and an equal
                // stamp keeps its first pose.
                if (stampMirror.Count == 0 || clockStamp > stampMirror.NewestStamp)
                {
                    poses[stampMirror.Push(clockStamp)] = newStamp;
                }

                posesIdeal[stampIdealMirror.Push(tickBase + ((headAtSay - 1) / 2.0))] = newStamp;

                // the old pose copy blends across the spacing of its own half-tick stamps
                double previousStamp = stampTimeMirror.NewestStamp;
                double leftStamp = stampTimeMirror.NextHalfTick(guestTick);
                stampTimeMirror.Push(leftStamp);
                // When there is no earlier stamp or the stamp did not advance, the spacing falls
                // back to 0.5, which gives a 33.3 ms segment.
                double emissionTicks = stampsPushed > 0 && leftStamp > previousStamp
                    ? leftStamp - previousStamp : 0.5;
                poseOldPlayhead.SwapStated(sayUsec, emissionTicks * 2 * StepUsec);
                poseOldStart = stampsPushed == 0 ? newStamp : poseOldEnd;
                poseOldEnd = newStamp;
                stampsPushed++;

                clockTimeline.Observe(guestTick,
                    new Transform3D(Basis.Identity, new Vector3((float)(headSoon / 2 / 15.0), 0, 0)), 0f);

                // the body position from its own measured segments
                if (guestTick != bodyLast)
                {
                    double current = headAtSay / Seconds;
                    double derived = double.IsNaN(lastBodySeconds) ? 0 : (current - lastBodySeconds) * 1e6;
                    // A measured segment is accepted only between 16.7 ms and 533 ms. Anything
                    // else, including the first one, falls back to the tick count.
                    if (derived > StepUsec / 2 && derived < 16 * StepUsec)
                    {
                        bodyPlayhead.SwapStated(nowUsec, derived);
                    }
                    else
                    {
                        // The long casts keep the uint subtraction from wrapping, and the count is
                        // clamped to 1-8 ticks.
                        int ticks = bodyLast == 0 ? 1 : (int)Math.Clamp((long)guestTick - (long)bodyLast, 1, 8);
                        bodyPlayhead.Swap(nowUsec, ticks);
                    }
                    bodyStart = bodyLast == 0 ? oldStamp : bodyEnd;
                    bodyEnd = oldStamp;
                    bodyLast = guestTick;
                    lastBodySeconds = current;
                }
            }

            // nothing is drawn until the body has a segment and the pose ring two stamps
            if (!bodyPlayhead.Ready || stampMirror.Count < 2)
            {
                // The clock keeps advancing while nothing is drawn, so the first drawn clip step
                // covers one frame rather than the time since the run began.
                lastDrawUsec = nowUsec;
            }
            else
            {
                double readTick = Engine_DrawnFrame.DrawTick;
                double bodySteered = clockTimeline.Advance((ulong)nowUsec, readTick).Origin.X + (tickBase / 15.0);
                double clipTime = clipMirror.Advance((nowUsec - lastDrawUsec) / 1e6, readTick);
                lastDrawUsec = nowUsec;

                frames.Add(new Frame(nowUsec,
                    bodyStart + ((bodyEnd - bodyStart) * bodyPlayhead.Alpha(nowUsec)),
                    clipTime,
                    PoseAt(stampMirror, poses, readTick),
                    clipOldStart + ((clipOldEnd - clipOldStart) * clipOldPlayhead.Alpha(nowUsec)),
                    poseOldStart + ((poseOldEnd - poseOldStart) * poseOldPlayhead.Alpha(nowUsec)),
                    PoseAt(stampIdealMirror, posesIdeal, readTick),
                    bodySteered));
            }
        }

        return frames;
    }

    /// <summary>A stamp ring read at a drawn tick: the two slots bracketing the tick,
    /// blended by the fraction between them.</summary>
    private static double PoseAt(Engine_StampRing ring, double[] values, double drawTick)
    {
        if (ring.Locate(drawTick, 4, out int oldSlot, out int newSlot, out double alpha) == Engine_StampRing.Where.Between)
        {
            return values[oldSlot] + ((values[newSlot] - values[oldSlot]) * alpha);
        }
        // Any result other than Between holds the value in newSlot.
        return values[newSlot];
    }

    /// <summary>
    /// The count stops at the first later completion. Because doneAt is nondecreasing, this equals
    /// the number completed by that time.
    /// </summary>
    private static int Completed(List<double> done, double at)
    {
        int count = 0;
        while (count < done.Count && done[count] <= at)
        {
            count++;
        }
        return count;
    }

    private static double Gaussian(System.Random rng)
    {
        // 1 - NextDouble lies in (0, 1], so Log never receives zero.
        double u1 = 1 - rng.NextDouble();
        double u2 = rng.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    private static void Report(Scenario s, List<Frame> early, List<Frame> late)
    {
        GD.Print($"[anim-lab] --- {s.Name}: {s.Hz:0} Hz, jitter {s.JitterFraction:P0}, guest step {s.LatencyMinMs:0}-{s.LatencyMaxMs:0} ms" +
                 (s.HitchEvery > 0 ? $", {s.HitchMs:0} ms hitch every {s.HitchEvery} frames" : string.Empty));
        GD.Print($"[anim-lab] {"series",-30} {"p5",7} {"p50",7} {"p95",7} {"hold",7} {"jump",7} {"rms",7} {"jitter",8}");
        Line("body, grant first", early, f => f.Body);
        Line("clip time, before", early, f => f.ClipOld);
        Line("pose copy, before", early, f => f.PoseOld);
        Line("clip time, after, grant first", early, f => f.ClipNew);
        Line("pose copy, after, grant first", early, f => f.PoseNew);
        Line("body, grant last", late, f => f.Body);
        Line("body steered, grant last", late, f => f.BodyNew);
        Skate("skate: old body vs clip", late, f => f.Body - f.ClipNew);
        Skate("skate: body steered vs clip", late, f => f.BodyNew - f.ClipNew);
        Line("clip time, after, grant last", late, f => f.ClipNew);
        // The playhead counters are static and add up across both runs. They must be printed
        // before they are reset, or the next scenario would start from this one's totals.
        GD.Print($"[anim-lab] playhead restarts {Engine_ClipPlayhead.Restarts}, saturated {Engine_ClipPlayhead.Saturated} (both runs)");
        Engine_ClipPlayhead.Restarts = 0;
        Engine_ClipPlayhead.Saturated = 0;
        Line("pose copy, after, grant last", late, f => f.PoseNew);
        Line("pose, ideal stamp, grant last", late, f => f.PoseIdeal);
    }

    /// <summary>Rate of a series per real second after the warm-up: how even the drawn
    /// motion is, with hold, jump, RMS error and lag jitter.</summary>
    private static void Line(string name, List<Frame> frames, System.Func<Frame, double> of)
    {
        var rates = new List<double>();
        var lags = new List<double>();
        // The first two seconds of drawn frames are skipped. The first counted rate still uses the
        // last warm-up frame as its predecessor.
        double settled = frames.Count == 0 ? 0 : frames[0].Usec + 2e6;
        for (int index = 1; index < frames.Count; index++)
        {
            if (frames[index].Usec < settled)
            {
                continue;
            }
            double deltaSec = (frames[index].Usec - frames[index - 1].Usec) / 1e6;
            // Seconds of motion per real second, where 1.0 means even. Below 0.25 counts as a hold
            // and above 1.75 as a jump.
            rates.Add((of(frames[index]) - of(frames[index - 1])) / deltaSec);
            // The lag includes the constant tickBase / 15 offset. Only its spread is reported, and
            // subtracting the mean cancels that offset.
            lags.Add((frames[index].Usec / 1e6) - of(frames[index]));
        }

        if (rates.Count == 0)
        {
            GD.Print($"[anim-lab] {name,-30} no frames");
            return;
        }

        double hold = 0;
        double jump = 0;
        double squared = 0;
        foreach (double rate in rates)
        {
            hold += rate < 0.25 ? 1 : 0;
            jump += rate > 1.75 ? 1 : 0;
            squared += (rate - 1) * (rate - 1);
        }

        // jitter: the spread of playback lag about its own mean, in ms. 0 is a constant lag -
        // evenly wrong but steady; anything above is positions reaching the eye unevenly
        double meanLag = 0;
        foreach (double lag in lags)
        {
            meanLag += lag;
        }
        meanLag /= lags.Count;
        double lagVariance = 0;
        foreach (double lag in lags)
        {
            lagVariance += (lag - meanLag) * (lag - meanLag);
        }

        rates.Sort();
        GD.Print(string.Create(CultureInfo.InvariantCulture, $"[anim-lab] {name,-30} {Pct(rates, 0.05),7:0.000} {Pct(rates, 0.50),7:0.000} {Pct(rates, 0.95),7:0.000} "
               + $"{hold / rates.Count,7:P1} {jump / rates.Count,7:P1} {Math.Sqrt(squared / rates.Count),7:0.000} {Math.Sqrt(lagVariance / lags.Count) * 1000,6:0.00}ms"));
    }

    /// <summary>Spread of the difference between two series after the warm-up, in ms.</summary>
    private static void Skate(string name, List<Frame> frames, System.Func<Frame, double> of)
    {
        // skip the first two seconds while the runs settle
        var values = new List<double>();
        double settled = frames.Count == 0 ? 0 : frames[0].Usec + 2e6;
        foreach (Frame frame in frames)
        {
            if (frame.Usec >= settled)
            {
                values.Add(of(frame));
            }
        }

        if (values.Count == 0)
        {
            return;
        }

        double average = 0;
        foreach (double value in values)
        {
            average += value;
        }
        average /= values.Count;

        double squared = 0;
        double worst = 0;
        foreach (double value in values)
        {
            squared += (value - average) * (value - average);
            worst = Math.Max(worst, Math.Abs(value - average));
        }

        GD.Print(string.Create(CultureInfo.InvariantCulture, $"[anim-lab] {name,-36} sd {Math.Sqrt(squared / values.Count) * 1000:0.00} ms, worst {worst * 1000:0.00} ms"));
    }

    private static double Pct(List<double> sorted, double p)
    {
        // Lower nearest rank. With 100 rates, p = 0.05 gives index 4, since 4.95 is truncated.
        return sorted[Math.Clamp((int)(p * (sorted.Count - 1)), 0, sorted.Count - 1)];
    }

    /// <summary>Writes one row per drawn frame: the frame time in microseconds and
    /// each series in seconds.</summary>
    private static void WriteCsv(string path, List<Frame> frames)
    {
        // The steered body series is not written to the trace.
        var csv = new StringBuilder("usec,body,clip_before,clip_after,pose_before,pose_after,pose_ideal\n");
        foreach (Frame sample in frames)
        {
            csv.Append(System.FormattableString.Invariant(
                $"{sample.Usec:0},{sample.Body:0.000000},{sample.ClipOld:0.000000},{sample.ClipNew:0.000000},{sample.PoseOld:0.000000},{sample.PoseNew:0.000000},{sample.PoseIdeal:0.000000}\n"));
        }
        // Any existing file at the path is overwritten.
        System.IO.File.WriteAllText(path, csv.ToString());
        GD.Print($"[anim-lab] wrote {frames.Count} frames to {path}");
    }
}
