/*
 * Collects timing for named frame phases and turns it into moving averages, decaying peaks, hitch
 * reports and optional trace lines. The draw marks assume one call order per frame:
 * MarkFrameStart, MarkFrameEnd, MarkDeferredEnd, MarkPreDraw, MarkDrawEnd, each timing the span
 * since an earlier mark. Code inside the frame reports through Measure scopes, Lap or Record. All
 * of these feed one Phases table and an ordered list of timestamped marks, both guarded by Gate.
 * At each frame start the finished frame is checked for hitches, Godot monitors and .NET GC
 * counters are diffed against the previous frame, and steady allocation rates are refreshed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Godot;
using Environment = System.Environment;

namespace Peldelix.Core;

public static class Engine_FramePhases
{
    /// <summary>
    /// Running statistics for one phase name. AverageMs and AverageAllocBytes are exponential
    /// moving averages, PeakMs decays, and LastFrame tells which frame produced LastMs.
    /// </summary>
    private sealed class Phase
    {
        public double AverageMs;
        public double PeakMs;
        public double LastMs;
        public long LastFrame;
        public double AverageAllocBytes;
    }

    /// <summary>
    /// Keyed by phase name. Every read and write of this table happens while Gate is held.
    /// </summary>
    private static readonly Dictionary<string, Phase> Phases = new();
    private static readonly Engine_TracedLock Gate = new("frame phases");
    /// <summary>
    /// Optional hooks, each invoked only when set. ZoneBegin returns a zone id, and 0 means no zone
    /// was opened, so ZoneEnd is skipped.
    /// </summary>
    public static Func<string, ulong> ZoneBegin;
    public static Action<ulong> ZoneEnd;
    public static Action<string> PhaseEnter;
    public static Action<long> FrameAlive;
    public static Action<string, double> Plot;
    /// <summary>
    /// Zero in _frameStart, _processEnd or _drawEnd means that mark has not happened since launch
    /// or ResetMetrics, and the spans that depend on it are not recorded.
    /// </summary>
    private static long _frameStart;
    private static long _frameIndex;
    private static long _processEnd;
    private static long _drawEnd;
    /// <summary>
    /// Holds the name and timestamp of each Record call and Scope end in the current frame, in
    /// order. It is cleared at frame start, and marks beyond 192 are dropped.
    /// </summary>
    private static readonly (string Name, long At)[] _marks = new (string, long)[192];
    private static int _markCount;
    /// <summary>
    /// Times a block from construction to Dispose and also measures the bytes allocated on the
    /// calling thread. Use it with a using statement via Measure.
    /// </summary>
    public readonly struct Scope : IDisposable
    {
        private readonly string _name;
        private readonly long _start;
        private readonly long _allocStart;
        private readonly ulong _zone;

        public Scope(string name)
        {
            _name = name;
            _start = Stopwatch.GetTimestamp();
            _allocStart = System.GC.GetAllocatedBytesForCurrentThread();
            _zone = ZoneBegin?.Invoke(name) ?? 0;
            PhaseEnter?.Invoke(name);
        }

        public void Dispose()
        {
            if (_zone != 0)
                ZoneEnd?.Invoke(_zone);
            // Converts Stopwatch ticks to milliseconds. Example: 30,000 ticks at a 10 MHz
            // frequency gives 3.0 ms.
            var elapsed = (Stopwatch.GetTimestamp() - _start) * 1000.0 / Stopwatch.Frequency;
            var allocated = System.GC.GetAllocatedBytesForCurrentThread() - _allocStart;
            using (Gate.Hold())
            {
                if (!Phases.TryGetValue(_name, out var phase))
                {
                    // The first sample seeds both averages, so they do not ramp up from zero.
                    phase = new Phase { AverageMs = elapsed, AverageAllocBytes = allocated };
                    Phases[_name] = phase;
                }
                phase.LastMs = elapsed;
                phase.LastFrame = _frameIndex;
                // Moving average with weight 0.05. Example: an average of 10 ms and a new sample
                // of 20 ms gives 10.5 ms.
                phase.AverageMs += (elapsed - phase.AverageMs) * 0.05;
                // The peak decays by 2% per sample unless beaten. Example: a peak of 30 and a
                // sample of 5 give 29.4.
                phase.PeakMs = Math.Max(phase.PeakMs * 0.98, elapsed);
                phase.AverageAllocBytes += (allocated - phase.AverageAllocBytes) * 0.05;
                if (_markCount < _marks.Length)
                    _marks[_markCount++] = (_name, Stopwatch.GetTimestamp());
            }
        }
    }

    public static Scope Measure(string name) => new Scope(name);

    /// <summary>
    /// Times the segment since `since` and then moves `since` to now, so repeated Laps with one
    /// variable measure back-to-back slices. The value is always sent to Plot.
    /// </summary>
    public static void Lap(string name, ref long since)
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = (now - since) * 1000.0 / Stopwatch.Frequency;
        Record(name, elapsed);
        Plot?.Invoke(name, elapsed);
        since = now;
    }

    public static long FrameIndex => Volatile.Read(ref _frameIndex);
    /// <summary>
    /// The longest frames seen, longest first, with at most MaxHitches entries. CatchHitch writes
    /// it while Gate is held.
    /// </summary>
    public static readonly List<Hitch> Hitches = new();
    /// <summary>
    /// Frames at or above HitchThresholdMs are candidates for Hitches. HitchLogThresholdMs decides
    /// printing and is read once, when the type initializes.
    /// </summary>
    public static double HitchThresholdMs = 25;
    public static double HitchLogThresholdMs = ReadHitchLogThreshold();
    private const int MaxHitches = 12;

    /// <summary>
    /// Runs under Gate from MarkFrameStart before the frame index advances, so LastFrame ==
    /// _frameIndex selects the phases recorded during the frame that just ended. Once the list is
    /// full, only a frame longer than its shortest entry gets in.
    /// </summary>
    private static void CatchHitch(double totalMs)
    {
        if (totalMs < HitchThresholdMs)
            return;
        if (Hitches.Count >= MaxHitches && totalMs <= Hitches[Hitches.Count - 1].TotalMs)
            return;
        var breakdown = new List<(string Name, double Ms)>();
        foreach (var pair in Phases)
        {
            var phase = pair.Value;
            if (phase.LastFrame == _frameIndex && pair.Key != "frame_total" && phase.LastMs >= 1)
                breakdown.Add((pair.Key, phase.LastMs));
        }
        // Keeps at most five phases of at least 1 ms, longest first, as "name ms" pairs such as
        // "draw 12.3 process_total 8.0".
        breakdown.Sort((a, b) => b.Ms.CompareTo(a.Ms));
        var phases = new StringBuilder();
        for (var i = 0; i < breakdown.Count && i < 5; i++)
            phases.Append(i == 0 ? string.Empty : " ").Append(breakdown[i].Name).Append(' ')
                  .Append(breakdown[i].Ms.ToString("0.0"));
        // Finds the longest stretch between consecutive marks, starting at the frame start. The
        // frame_total mark recorded just before this call closes the last stretch at the new
        // frame's start.
        var gap = string.Empty;
        var gapMs = 0.0;
        var previousAt = _frameStart;
        var previousName = "frame start";
        for (var i = 0; i < _markCount; i++)
        {
            var step = (_marks[i].At - previousAt) * 1000.0 / Stopwatch.Frequency;
            if (step > gapMs)
            {
                gapMs = step;
                gap = $"{step:0.0} ms between '{previousName}' and '{_marks[i].Name}'";
            }
            previousAt = _marks[i].At;
            previousName = _marks[i].Name;
        }
        Hitches.Add(new Hitch { TotalMs = totalMs, Phases = phases.ToString(), Gap = gap });
        // Keeps the list sorted descending so the early exit above can compare with the last
        // entry, then trims it back to MaxHitches.
        Hitches.Sort((a, b) => b.TotalMs.CompareTo(a.TotalMs));
        if (Hitches.Count > MaxHitches)
            Hitches.RemoveAt(Hitches.Count - 1);
    }

    public sealed class Hitch
    {
        public double TotalMs;
        public string Phases = string.Empty;
        public string Gap = string.Empty;
    }

    /// <summary>
    /// A snapshot of Godot render and object monitors plus cumulative .NET GC counts and pause
    /// time. Memory readings are divided by 1048576 to give MB. LogHitch and the draw trace report
    /// differences between two snapshots.
    /// </summary>
    public struct FrameCounters
    {
        public double PipelinesCanvas, PipelinesMesh, PipelinesSurface, PipelinesDraw, PipelinesSpecialization;
        public double VideoMemMB, TextureMemMB, BufferMemMB;
        public double ObjectsDrawn, Primitives;
        public int Gen0, Gen1, Gen2;
        public double GcPauseMs;
        public double Resources, Nodes;

        public static FrameCounters Sample() => new FrameCounters
        {
            PipelinesCanvas = Godot.Performance.GetMonitor(Performance.Monitor.PipelineCompilationsCanvas),
            PipelinesMesh = Godot.Performance.GetMonitor(Performance.Monitor.PipelineCompilationsMesh),
            PipelinesSurface = Godot.Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSurface),
            PipelinesDraw = Godot.Performance.GetMonitor(Performance.Monitor.PipelineCompilationsDraw),
            PipelinesSpecialization = Godot.Performance.GetMonitor(Performance.Monitor.PipelineCompilationsSpecialization),
            VideoMemMB = Godot.Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0,
            TextureMemMB = Godot.Performance.GetMonitor(Performance.Monitor.RenderTextureMemUsed) / 1048576.0,
            BufferMemMB = Godot.Performance.GetMonitor(Performance.Monitor.RenderBufferMemUsed) / 1048576.0,
            ObjectsDrawn = Godot.Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame),
            Primitives = Godot.Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame),
            Gen0 = System.GC.CollectionCount(0),
            Gen1 = System.GC.CollectionCount(1),
            Gen2 = System.GC.CollectionCount(2),
            GcPauseMs = System.GC.GetTotalPauseDuration().TotalMilliseconds,
            Resources = Godot.Performance.GetMonitor(Performance.Monitor.ObjectResourceCount),
            Nodes = Godot.Performance.GetMonitor(Performance.Monitor.ObjectNodeCount),
        };
    }

    /// <summary>
    /// Reads hitch_log_ms with a default of 200. A non-positive value or any exception while
    /// reading also yields 200 ms.
    /// </summary>
    private static double ReadHitchLogThreshold()
    {
        try
        {
            var lines = Engine_PeldelixConfig.Read(out _);
            var value = Engine_PeldelixConfig.Int(lines, "hitch_log_ms", 200);
            return value > 0 ? value : 200.0;
        }
        catch (Exception)
        {
            return 200.0;
        }
    }

    /// <summary>
    /// Counters from the most recent frame start. _haveCounters stays false until the first sample,
    /// so no delta is printed against an empty baseline.
    /// </summary>
    private static FrameCounters _previousCounters;
    private static bool _haveCounters;

    public static FrameCounters LatestCounters => _previousCounters;

    /// <summary>
    /// Samples counters on every frame start, so each printed delta spans exactly the frame that
    /// just ended. It prints only when an earlier sample exists and the frame reached
    /// HitchLogThresholdMs. The phase and gap text come from the Hitches entry whose TotalMs
    /// matches within 0.001 ms, and stay empty when CatchHitch did not keep this frame.
    /// </summary>
    private static void LogHitch(double totalMs)
    {
        var now = FrameCounters.Sample();
        if (_haveCounters && totalMs >= HitchLogThresholdMs)
        {
            var before = _previousCounters;
            var dominant = string.Empty;
            var biggestGap = string.Empty;
            foreach (var hitch in Hitches)
                if (Math.Abs(hitch.TotalMs - totalMs) < 0.001) { dominant = hitch.Phases; biggestGap = hitch.Gap; break; }
            var summary = $"[hitch] {DateTime.Now:HH:mm:ss.fff} frame {totalMs:0} ms" +
                $" | {dominant} | gap: {biggestGap}" +
                $" | pipelines +{now.PipelinesSurface - before.PipelinesSurface:0} surface" +
                $" +{now.PipelinesSpecialization - before.PipelinesSpecialization:0} spec" +
                $" +{now.PipelinesDraw - before.PipelinesDraw:0} draw" +
                $" +{now.PipelinesMesh - before.PipelinesMesh:0} mesh" +
                $" +{now.PipelinesCanvas - before.PipelinesCanvas:0} canvas" +
                $" | gc gen0 +{now.Gen0 - before.Gen0} gen1 +{now.Gen1 - before.Gen1} gen2 +{now.Gen2 - before.Gen2}" +
                $" pause +{now.GcPauseMs - before.GcPauseMs:0.0} ms" +
                $" | vram {now.VideoMemMB:0} MB ({now.VideoMemMB - before.VideoMemMB:+0;-0} MB)" +
                $" tex {now.TextureMemMB - before.TextureMemMB:+0;-0} MB" +
                $" buf {now.BufferMemMB - before.BufferMemMB:+0;-0} MB" +
                $" | objects {now.ObjectsDrawn:0} ({now.ObjectsDrawn - before.ObjectsDrawn:+0;-0})" +
                $" prims {now.Primitives / 1e6:0.0}M" +
                $" | resources {now.Resources:0} ({now.Resources - before.Resources:+0;-0})" +
                $" nodes {now.Nodes:0} ({now.Nodes - before.Nodes:+0;-0})" +
                $" | updates: {Engine_InstanceUpdates.LastFrameSummary()}" +
                $" | events: {Engine_SpikeNotes.LastFrameSummary()}";
            GD.Print(summary);
        }
        _previousCounters = now;
        _haveCounters = true;
    }

    /// <summary>
    /// Closes the previous frame and opens the next. The first call after launch or ResetMetrics
    /// only seeds the counters. Later calls record frame_total as the start-to-start time, then end
    /// the per-frame helpers and run hitch capture and logging under one Gate hold. after_draw is
    /// the gap from the previous MarkDrawEnd to this start.
    /// </summary>
    public static void MarkFrameStart()
    {
        var now = Stopwatch.GetTimestamp();
        Engine_LoadTimeline.FrameStart(now);
        var totalMs = 0.0;
        if (_frameStart != 0)
        {
            totalMs = (now - _frameStart) * 1000.0 / Stopwatch.Frequency;
            Record("frame_total", totalMs);
            using (Gate.Hold())
            {
                Engine_InstanceUpdates.EndFrame();
                Engine_SpikeNotes.EndFrame();
                CatchHitch(totalMs);
                LogHitch(totalMs);
            }
        }
        else
        {
            using (Gate.Hold())
            {
                Engine_InstanceUpdates.EndFrame();
                Engine_SpikeNotes.EndFrame();
                LogHitch(0);
            }
        }
        // The marks are cleared only after CatchHitch has used them, and the index advances only
        // after the finished frame's phases have been matched.
        _markCount = 0;
        _frameIndex++;
        // Receives the new frame index together with the total of the frame that just ended, which
        // is 0 on the first frame.
        Engine_GcFrames.FrameStart(_frameIndex, totalMs);
        FrameAlive?.Invoke(_frameIndex);
        SampleSteadyGc(now);
        if (_drawEnd != 0)
            Record("after_draw", (now - _drawEnd) * 1000.0 / Stopwatch.Frequency);
        _frameStart = now;
    }

    /// <summary>
    /// Baseline for the steady GC window. A window start of 0 means no window is open yet.
    /// </summary>
    private static long _steadyWindowStart;
    private static long _steadyStartAllocBytes;
    private static int _steadyStartGen0, _steadyStartGen2;

    public static double SteadyAllocMBPerSec { get; private set; }
    public static double SteadyGen0PerMin { get; private set; }
    public static double SteadyGen2PerMin { get; private set; }

    private static void ResetSteadyGc(long now)
    {
        _steadyWindowStart = now;
        _steadyStartAllocBytes = System.GC.GetTotalAllocatedBytes(false);
        _steadyStartGen0 = System.GC.CollectionCount(0);
        _steadyStartGen2 = System.GC.CollectionCount(2);
        SteadyAllocMBPerSec = 0;
        SteadyGen0PerMin = 0;
        SteadyGen2PerMin = 0;
    }

    /// <summary>
    /// Needs at least one second of window before computing rates. Example: 52,428,800 bytes and 3
    /// gen0 collections over 2 s give 25 MB/s and 90 per minute. Between updates the last rates
    /// stay in place.
    /// </summary>
    private static void SampleSteadyGc(long now)
    {
        if (_steadyWindowStart == 0)
        {
            ResetSteadyGc(now);
            return;
        }
        var elapsed = (double)(now - _steadyWindowStart) / Stopwatch.Frequency;
        if (elapsed < 1.0)
            return;
        var allocated = System.GC.GetTotalAllocatedBytes(false);
        var gen0 = System.GC.CollectionCount(0);
        var gen2 = System.GC.CollectionCount(2);
        SteadyAllocMBPerSec = Math.Max(0, allocated - _steadyStartAllocBytes) / 1048576.0 / elapsed;
        SteadyGen0PerMin = Math.Max(0, gen0 - _steadyStartGen0) * 60.0 / elapsed;
        SteadyGen2PerMin = Math.Max(0, gen2 - _steadyStartGen2) * 60.0 / elapsed;
        // After five seconds the baseline moves to now, so the rates always cover a window of one
        // to five seconds.
        if (elapsed >= 5.0)
        {
            _steadyWindowStart = now;
            _steadyStartAllocBytes = allocated;
            _steadyStartGen0 = gen0;
            _steadyStartGen2 = gen2;
        }
    }

    /// <summary>
    /// Clears timings, hitches and frame timestamps, so the next MarkFrameStart behaves like the
    /// first frame. The frame index, the mark list, the trace countdown and LatestCounters are not
    /// touched.
    /// </summary>
    public static void ResetMetrics()
    {
        using (Gate.Hold())
        {
            Phases.Clear();
            Hitches.Clear();
            _haveCounters = false;
            _frameStart = 0;
            _processEnd = 0;
            _drawEnd = 0;
            _deferredEnd = 0;
            _preDraw = 0;
            ResetSteadyGc(Stopwatch.GetTimestamp());
        }
    }

    /// <summary>
    /// Read once when the type initializes, so changing the variable later has no effect.
    /// </summary>
    private static readonly bool TraceAllDraws =
        Environment.GetEnvironmentVariable("PELDELIX_DX12_TRACE") == "1";

    private static string _traceStage = string.Empty;
    private static string _activeDrawStage = string.Empty;
    private static int _traceFramesRemaining;

    /// <summary>
    /// Only active when PELDELIX_DX12_TRACE equals "1". A smaller frame count never shortens a pending
    /// trace; the stage is always replaced.
    /// </summary>
    public static void ArmDrawTrace(string stage, int frames = 1)
    {
        if (!TraceAllDraws || Engine_AppRoot.IsTestHost || frames <= 0)
            return;
        using (Gate.Hold())
        {
            _traceStage = stage;
            if (frames > _traceFramesRemaining)
                _traceFramesRemaining = frames;
        }
    }

    /// <summary>
    /// Records process_total from the frame start, then decides whether this frame's draw is
    /// traced. The decision, the stage name and the pre-draw counters are handed to MarkDrawEnd
    /// through the _activeDraw fields and _preDrawCounters.
    /// </summary>
    public static void MarkFrameEnd()
    {
        _processEnd = Stopwatch.GetTimestamp();
        Engine_LoadTimeline.FrameEnd(_processEnd);
        if (_frameStart != 0)
            Record("process_total", (_processEnd - _frameStart) * 1000.0 / Stopwatch.Frequency);
        bool traced;
        string stage;
        using (Gate.Hold())
        {
            // A frame is traced while armed frames remain or when the environment switch is on,
            // never under the test host. Each MarkFrameEnd uses up one armed frame.
            traced = !Engine_AppRoot.IsTestHost && (_traceFramesRemaining > 0 || TraceAllDraws);
            if (_traceFramesRemaining > 0)
                _traceFramesRemaining--;
            stage = string.IsNullOrEmpty(_traceStage) ? "frame" : _traceStage;
            _activeDrawTraced = traced;
            _activeDrawStage = stage;
        }
        if (traced)
        {
            var before = FrameCounters.Sample();
            using (Gate.Hold())
                _preDrawCounters = before;
            var detail = string.Empty;
            // Any exception from the provider is swallowed, and the line is printed without
            // detail.
            try { detail = PreDrawDetailProvider?.Invoke() ?? string.Empty; }
            catch { /* diagnostic only */ }
            GD.Print($"[dx12-trace] pre-draw frame={_frameIndex} stage={stage} obj={before.ObjectsDrawn:0} prims={before.Primitives / 1e6:0.00}M " +
                $"vram={before.VideoMemMB:0}MB(tex={before.TextureMemMB:0},buf={before.BufferMemMB:0}) " +
                $"pendingUploads={Engine_ServerSyncs.PendingUploadCount} uploadKB={Engine_ServerSyncs.FrameUploadBytes / 1024} {detail}");
        }
        // FrameAlive fires here as well as at frame start, both times with the same index.
        FrameAlive?.Invoke(_frameIndex);
    }

    public static Func<string> PreDrawDetailProvider;
    private static bool _activeDrawTraced;
    private static FrameCounters _preDrawCounters;
    private static long _deferredEnd;
    private static long _preDraw;

    /// <summary>
    /// Times the span from the end of process to this mark.
    /// </summary>
    public static void MarkDeferredEnd()
    {
        _deferredEnd = Stopwatch.GetTimestamp();
        if (_processEnd != 0)
            Record("draw.deferred", (_deferredEnd - _processEnd) * 1000.0 / Stopwatch.Frequency);
    }

    /// <summary>
    /// draw.sync is recorded only when the deferred mark belongs to this frame, meaning it is not
    /// earlier than the process end.
    /// </summary>
    public static void MarkPreDraw()
    {
        _preDraw = Stopwatch.GetTimestamp();
        if (_processEnd != 0 && _deferredEnd >= _processEnd)
            Record("draw.sync", (_preDraw - _deferredEnd) * 1000.0 / Stopwatch.Frequency);
    }

    public static void MarkDrawEnd()
    {
        _drawEnd = Stopwatch.GetTimestamp();
        var drawMs = 0.0;
        if (_processEnd != 0)
        {
            drawMs = (_drawEnd - _processEnd) * 1000.0 / Stopwatch.Frequency;
            Record("draw", drawMs);
            // draw.post needs both intermediate marks in order after the process end. Otherwise a
            // stale mark from an earlier frame would skew it.
            if (_deferredEnd >= _processEnd && _preDraw >= _deferredEnd)
                Record("draw.post", (_drawEnd - _preDraw) * 1000.0 / Stopwatch.Frequency);
        }
        bool traced;
        string stage;
        FrameCounters before;
        using (Gate.Hold())
        {
            // Reads and clears the flag in one hold, so one MarkFrameEnd decision covers one draw.
            traced = _activeDrawTraced;
            stage = _activeDrawStage;
            before = _preDrawCounters;
            _activeDrawTraced = false;
        }
        // Also prints for any draw of at least one second. When that draw was not traced, the
        // deltas use whatever pre-draw counters were stored last, which may be from an earlier
        // frame or the default.
        if (!Engine_AppRoot.IsTestHost && (traced || drawMs >= 1000))
        {
            var after = FrameCounters.Sample();
            GD.Print($"[dx12-trace] post-draw frame={_frameIndex} stage={stage} draw={drawMs:0.0}ms obj={after.ObjectsDrawn:0} prims={after.Primitives / 1e6:0.00}M " +
                $"vram={after.VideoMemMB:0}MB({after.VideoMemMB - before.VideoMemMB:+0;-0},tex={after.TextureMemMB - before.TextureMemMB:+0;-0},buf={after.BufferMemMB - before.BufferMemMB:+0;-0}) " +
                $"pipelines=+{after.PipelinesSurface - before.PipelinesSurface:0}s/+{after.PipelinesSpecialization - before.PipelinesSpecialization:0}sp/+{after.PipelinesDraw - before.PipelinesDraw:0}d " +
                $"deviceLost={Engine_RdHealth.IsDeviceLost}");
        }
    }

    public static void Record(string name, double ms, bool plot)
    {
        Record(name, ms);
        if (plot)
            Plot?.Invoke(name, ms);
    }

    /// <summary>
    /// Keeps the same timing statistics as Scope.Dispose but leaves AverageAllocBytes alone, so
    /// phases fed only here report allocKB 0.
    /// </summary>
    public static void Record(string name, double ms)
    {
        using (Gate.Hold())
        {
            if (!Phases.TryGetValue(name, out var phase))
            {
                phase = new Phase { AverageMs = ms };
                Phases[name] = phase;
            }
            phase.LastMs = ms;
            phase.LastFrame = _frameIndex;
            if (_markCount < _marks.Length)
                _marks[_markCount++] = (name, Stopwatch.GetTimestamp());
            phase.AverageMs += (ms - phase.AverageMs) * 0.05;
            phase.PeakMs = Math.Max(phase.PeakMs * 0.98, ms);
        }
    }

    /// <summary>
    /// Unknown names return (0, 0) rather than failing.
    /// </summary>
    public static (double Average, double Peak) Get(string name)
    {
        using (Gate.Hold())
            return Phases.TryGetValue(name, out var phase) ? (phase.AverageMs, phase.PeakMs) : (0, 0);
    }

    public static double Last(string name)
    {
        using (Gate.Hold())
            return Phases.TryGetValue(name, out var phase) ? phase.LastMs : 0;
    }

    /// <summary>
    /// Builds rounded copies while Gate is held, so callers never see the live Phase objects.
    /// </summary>
    public static Dictionary<string, object> Report()
    {
        var rows = new Dictionary<string, object>();
        using (Gate.Hold())
            foreach (var pair in Phases)
                rows[pair.Key] = new Dictionary<string, object>
                {
                    ["avgMs"] = Math.Round(pair.Value.AverageMs, 2),
                    ["peakMs"] = Math.Round(pair.Value.PeakMs, 2),
                    ["lastMs"] = Math.Round(pair.Value.LastMs, 2),
                    ["allocKB"] = Math.Round(pair.Value.AverageAllocBytes / 1024, 1),
                };
        return rows;
    }
}
