using System;
using System.Collections.Generic;
using System.Text;
using Godot;

namespace Peldelix.Core;

/// <summary>
/// Per-pass GPU timing from the rendering device's captured timestamps, read back
/// on the render thread and published into a <see cref="GpuPassHistory"/> once per
/// captured device frame. Passes that share a key within one frame are summed.
/// Cost once per frame: a handful of device calls.
/// </summary>
public static class Engine_GpuPasses
{
    private static readonly GpuPassHistory History = new();
    /// <summary>
    /// Starts at a value no device frame ID is expected to match, so the first readback is never
    /// taken for a repeat.
    /// </summary>
    private static ulong _lastFrame = ulong.MaxValue;
    private static byte[] _names = new byte[Engine_GpuPasses.NameStride * 32];
    private static long[] _cpu = new long[32], _gpu = new long[32];
    private static string[] _nameStrings = new string[32];
    private static string[] _keys = new string[32];
    private static readonly Dictionary<string, double> _frameSums = new();
    private static readonly List<string> _frameOrder = new();
    private static long _frames;
    private static uint _nameCount;
    private static long _namesReadAt;
    private const double NanosecondsPerMs = 1e6;
    private const long NameRefreshFrames = 600;
    private static readonly Callable OnRenderThread = Callable.From((Action)SampleOnRenderThread);

    /// <summary>At least one completed GPU timestamp frame has been published.</summary>
    public static bool Available => History.Available;
    public static double LastTotalMs => History.LastTotalMs;

    /// <summary>Fixed name-slot stride: at most 47 encoded characters, zero-padded.</summary>
    public const int NameStride = 48;
    /// <summary>Optional observer, called on the render thread with the name slots, their stride,
    /// the CPU and GPU timestamps and the captured count.</summary>
    public static Action<byte[], uint, long[], long[], int> Sink;

    /// <summary>Schedules one readback on the render thread; the callback checks device availability.</summary>
    public static void Sample() { RenderingServer.CallOnRenderThread(OnRenderThread); }

    private static void SampleOnRenderThread()
    {
        RenderingDevice rd = RenderingServer.GetRenderingDevice();
        if (rd == null)
        {
            return;
        }
        uint captured = rd.GetCapturedTimestampsCount();
        // One interval needs two timestamps. This also keeps the total read of _gpu[captured - 1]
        // and _gpu[0] in range.
        if (captured < 2) { return; }  // markers rode a frame that was never drawn
        ulong frame = rd.GetCapturedTimestampsFrame();
        // Sample can be scheduled more often than the device captures a new frame, so the same
        // frame must not be published twice.
        if (frame == _lastFrame) { return; }  // second read of the same frame
        _lastFrame = frame;
        _frames++;
        if (captured > (uint)_cpu.Length)
        {
            // Grows at least by doubling: capacity 32 with 40 captured becomes 64, and 100
            // captured becomes 100.
            int n = Math.Max((int)captured, _cpu.Length * 2);
            _cpu = new long[n];
            _gpu = new long[n];
            _names = new byte[Engine_GpuPasses.NameStride * n];
        }
        // Names and keys are re-read only when the marker count changes or after 600 published
        // frames. In between, the cached keys are reused on the assumption that labels keep their
        // positions.
        if (captured != _nameCount || _frames - _namesReadAt >= Engine_GpuPasses.NameRefreshFrames)
        {
            // Zero every slot first: bytes past a name are zero and never stale text.
            if (_nameStrings.Length < captured)
            {
                _nameStrings = new string[Math.Max((int)captured, _nameStrings.Length * 2)];
                _keys = new string[_nameStrings.Length];
            }
            // Only the slots for this capture are cleared. Slots past captured keep their earlier
            // bytes, so a Sink must read only the first captured slots.
            Array.Clear(_names, 0, (int)captured * Engine_GpuPasses.NameStride);
            for (uint i = 0; i < captured; i++)
            {
                string n = rd.GetCapturedTimestampName(i);
                _nameStrings[i] = n;
                System.Text.Encoding.UTF8.GetBytes(n, 0, Math.Min(n.Length, 47),
                    _names, (int)i * Engine_GpuPasses.NameStride);
            }

            // Markers inside one renderer's viewport pass are not global names.
            // Qualify them before any exact pass key escapes: later SubViewports
            // reuse labels such as Spatial Buffer.
            Stack<string> viewports = new Stack<string>();
            for (uint i = 0; i < captured; i++)
            {
                string n = _nameStrings[i];
                if (n.StartsWith("> Render Viewport ", StringComparison.Ordinal))
                {
                    // "> Render Viewport 2" pushes "vp2". Nested viewports stack, and the
                    // innermost one qualifies the keys.
                    viewports.Push("vp" + n.Substring("> Render Viewport ".Length));
                }

                // The opening marker is pushed before its key is built, and the closing marker is
                // popped after, so both carry their own viewport prefix. For example, "Spatial
                // Buffer" inside viewport 2 becomes "vp2/Spatial Buffer".
                _keys[i] = viewports.Count > 0 ? viewports.Peek() + "/" + n : n;

                // An unmatched closing marker with an empty stack is ignored rather than thrown
                // on.
                if (n.StartsWith("< Render Viewport ", StringComparison.Ordinal) && viewports.Count > 0)
                {
                    viewports.Pop();
                }
            }
            _nameCount = captured;
            _namesReadAt = _frames;
        }
        for (uint i = 0; i < captured; i++)
        {
            _cpu[i] = (long)rd.GetCapturedTimestampCpuTime(i);
            _gpu[i] = (long)rd.GetCapturedTimestampGpuTime(i);
        }

        // Several render viewports draw the same labels many times per frame.
        // Publish one cumulative interval per stable pass so the panel and report agree.
        _frameSums.Clear();
        _frameOrder.Clear();
        for (uint i = 0; i + 1 < captured; i++)
        {
            // Interval i runs from timestamp i to timestamp i + 1 and is charged to marker i, so
            // the last marker gets no interval. For example, 2,500,000 ns becomes 2.5 ms.
            double ms = (_gpu[i + 1] - _gpu[i]) / NanosecondsPerMs;
            string key = _keys[i];
            if (_frameSums.TryGetValue(key, out double sum))
            {
                _frameSums[key] = sum + ms;
            }
            else
            {
                _frameSums[key] = ms;
                // First-seen position within the frame becomes the pass order in the report.
                _frameOrder.Add(key);
            }
        }
        // The total is the span from the first to the last timestamp, so it includes gaps that no
        // marker covers.
        History.PublishCompletedFrame(frame, _frameOrder, _frameSums, (_gpu[captured - 1] - _gpu[0]) / NanosecondsPerMs);
        // The arrays can be longer than captured, so only the first captured entries belong to
        // this frame.
        Sink?.Invoke(_names, NameStride, _cpu, _gpu, (int)captured);
    }

    /// <summary>Snapshot of the additive pass history for the registry report and the optional panel line.</summary>
    public static Dictionary<string, object> Report() => History.Report();
}

/// <summary>Transactional, monotonic history for completed GPU-pass publications.</summary>
public sealed class GpuPassHistory
{
    /// <summary>One averaged interval. Order is explicit provenance, not Dictionary enumeration order.</summary>
    private sealed class Pass
    {
        public double AverageMs, PeakMs, LastMs;
        public int Order;
        public long LastFrame;
        public ulong CapturedFrame;
    }

    /// <summary>Immutable/readback row: age compares published-sample ordinals; captured age compares device IDs when monotonic.</summary>
    private readonly record struct Row(string Name, double AverageMs, double PeakMs, double LastMs,
        int Order, long LastFrame, ulong CapturedFrame, long FrameAge, ulong? CapturedFrameAge);

    /// <summary>Published generation plus retained rows; nothing can publish between age and exclusion decisions.</summary>
    private sealed record Snapshot(long Frames, ulong? CapturedFrame, double LastTotalMs, IReadOnlyList<Row> Rows);
    private const long RetentionFrames = 300;
    private readonly object _gate = new object();
    private readonly Dictionary<string, Pass> _passes = new Dictionary<string, Pass>();
    private readonly HashSet<string> _pendingNames = new HashSet<string>();
    private readonly List<(string Name, double Ms)> _pendingRows = new List<(string Name, double Ms)>();
    private long _frames;
    private ulong? _capturedFrame;
    private double _lastTotalMs;

    /// <summary>At least one completed frame has been validated and latched.</summary>
    public bool Available { get { lock (_gate) { return _frames > 0; } } }
    /// <summary>Most recently validated completed GPU epoch.</summary>
    public double LastTotalMs { get { lock (_gate) { return _lastTotalMs; } } }

    /// <summary>Atomically publishes one validated completed device frame. Duplicate IDs are idempotent.</summary>
    public bool PublishCompletedFrame(ulong capturedFrame, IReadOnlyList<string> order,
        IReadOnlyDictionary<string, double> sums, double totalMs)
    {
        if (order == null) { throw new ArgumentNullException(nameof(order)); }
        if (sums == null) { throw new ArgumentNullException(nameof(sums)); }
        lock (_gate)
        {
            // Only the most recent device ID is compared, so a repeat of an older ID would be
            // published again.
            if (_capturedFrame == capturedFrame) { return false; }
            if (order.Count != sums.Count || !double.IsFinite(totalMs))
            {
                throw new ArgumentException("A completed GPU frame requires matching keys and a finite total.");
            }

            // Validate the quoted frame wholly before mutating any map. A partial frame must not enter history.
            _pendingNames.Clear();
            _pendingRows.Clear();
            foreach (string name in order)
            {
                if (name == null || !_pendingNames.Add(name)
                    || !sums.TryGetValue(name, out double ms) || !double.IsFinite(ms))
                {
                    throw new ArgumentException("A completed GPU frame requires unique keys with finite intervals.");
                }
                _pendingRows.Add((name, ms));
            }
            // The publication ordinal is committed only after every row is recorded, and
            // validation happens before any map change.
            long publication = _frames + 1;
            for (int i = 0; i < _pendingRows.Count; i++)
            {
                Record(_pendingRows[i].Name, _pendingRows[i].Ms, i, publication, capturedFrame);
            }
            // int.MaxValue sorts the total after every real pass.
            Record("total", totalMs, int.MaxValue, publication, capturedFrame);
            _lastTotalMs = totalMs;
            _capturedFrame = capturedFrame;
            _frames = publication;
            return true;
        }
    }

    private void Record(string name, double ms, int order, long publication, ulong capturedFrame)
    {
        // A new pass seeds its average with its first interval, so the average does not climb up
        // from zero.
        if (!_passes.TryGetValue(name, out Pass p)) { p = new Pass { AverageMs = ms }; _passes.Add(name, p); }
        p.LastMs = ms; p.LastFrame = publication; p.CapturedFrame = capturedFrame; p.Order = order;
        // Moving average with weight 0.05: an average of 2 ms with a new 4 ms interval gives 2.1
        // ms.
        p.AverageMs += (ms - p.AverageMs) * 0.05;
        // The peak decays 2% on each publication that records this pass, then takes the new
        // interval if it is larger. For example, a 10 ms peak with a 3 ms interval gives 9.8 ms.
        p.PeakMs = Math.Max(p.PeakMs * 0.98, ms);
    }

    /// <summary>Lock-owned defensive projection; readback and epoch exclusion see one publication generation.</summary>
    private Snapshot Capture()
    {
        lock (_gate)
        {
            // Retain rows with an approximately five-second publication age. Absence means "not retained in
            // the current exclusive epoch" rather than evidence about a valid zero-cost pass.
            List<Row> rows = new List<Row>(_passes.Count);
            foreach ((string name, Pass pass) in _passes)
            {
                // Age counts publications, not time. A pass not seen for 300 publications drops
                // out of the report but stays in the map.
                long age = _frames - pass.LastFrame;
                if (age < RetentionFrames)
                {
                    // Null when the device ID went backwards, so no distance can be claimed.
                    ulong? capturedAge = _capturedFrame is { } current && current >= pass.CapturedFrame
                        ? current - pass.CapturedFrame : null;
                    rows.Add(new Row(name, pass.AverageMs, pass.PeakMs, pass.LastMs, pass.Order,
                        pass.LastFrame, pass.CapturedFrame, age, capturedAge));
                }
            }

            // Orders come from the frame in which each pass was last seen, so stale rows can share
            // an order with current ones.
            rows.Sort((a, b) => a.Order.CompareTo(b.Order));
            return new Snapshot(_frames, _capturedFrame, _lastTotalMs, rows.AsReadOnly());
        }
    }

    /// <summary>Publication-age report, not an epoch report. Store freshness with each row.</summary>
    public Dictionary<string, object> Report()
    {
        Snapshot s = Capture();
        var r = new Dictionary<string, object>
        {
            ["available"] = s.Frames > 0,
            ["frames"] = s.Frames,
            ["capturedFrame"] = s.CapturedFrame,
        };
        if (s.Frames == 0)
        {
            r["note"] = "no completed GPU timestamp frame has been published — launch with --gpu-profile "
                        + "(the desktop launcher uses gpu_profile = true in peldelix.toml) and relaunch";
            return r;
        }

        int currentRows = 0, staleRows = 0;
        var rows = new List<Dictionary<string, object>>(s.Rows.Count);
        foreach (Row row in s.Rows)
        {
            // Current means the pass was recorded in the latest publication.
            bool current = row.FrameAge == 0;
            // The total row is counted as neither current nor stale.
            if (row.Name != "total") { if (current) { currentRows++; } else { staleRows++; } }
            rows.Add(new Dictionary<string, object>
            {
                ["pass"] = row.Name,
                ["avgMs"] = Math.Round(row.AverageMs, 3),
                ["peakMs"] = Math.Round(row.PeakMs, 3),
                ["lastMs"] = Math.Round(row.LastMs, 3),
                ["lastFrame"] = row.LastFrame,
                ["capturedFrame"] = row.CapturedFrame,
                ["frameAge"] = row.FrameAge,
                ["capturedFrameAge"] = row.CapturedFrameAge, // monotonic device-ID distance only; null cannot prove recency
                ["current"] = current,
            });
        }

        r["passes"] = rows;
        r["lastTotalMs"] = Math.Round(s.LastTotalMs, 3);
        r["currentPassCount"] = currentRows;
        r["stalePassCount"] = staleRows;
        r["pass_scope"] = "current marks the latest completed publication; sum only current lastMs intervals excluding total. "
                          + "frameAge counts published samples; capturedFrameAge is the device-ID difference when monotonic. avgMs/peakMs retain history, including inactive passes.";
        return r;
    }
}
