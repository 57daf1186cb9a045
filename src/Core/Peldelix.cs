using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Environment = System.Environment;

namespace Peldelix.Core;

/// <summary>
/// Shader cost diagnostic mask, set through a request and published as a shader global.
/// </summary>
internal sealed class Engine_ShaderCostDiagnostic
{
    internal const string Global = "fable_shader_cost_diagnostic";

    internal int Mask { get; private set; }

    internal void ApplyRequest(JsonElement request, Action<string, int> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        if (!request.TryGetProperty("shaderCostDiagnostic", out JsonElement element))
        {
            return;
        }
        // A missing property leaves the mask alone. A non-integer or a value outside 0..15 throws.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int mask) || mask < 0 || mask > 15)
        {
            throw new JsonException("shaderCostDiagnostic must be an integer from 0 through 15.");
        }
        // Published before it is stored, so a throwing publish leaves Mask unchanged.
        publish(Global, mask);
        Mask = mask;
    }
}

/// <summary>
/// Shader work switches; a request may change one of them at a time.
/// </summary>
internal sealed class Engine_ShaderZeroWorkControls
{
    internal const string SpecularGlobal = "fable_zero_specular_work";
    internal const string CliffGlobal = "fable_zero_cliff_work";
    internal const string NearFogGlobal = "fable_near_fog_precompute";
    internal const string SparseTerrainGlobal = "fable_sparse_terrain_work";

    internal bool Specular { get; private set; } = true;
    internal bool Cliff { get; private set; } = true;
    internal bool NearFog { get; private set; } = true;
    internal bool SparseTerrain { get; private set; } = true;

    internal void ApplyRequest(JsonElement request, Action<string, bool> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        // All four properties are read before anything is published, so one malformed value throws
        // with no change made.
        bool? specular = ReadBoolean(request, "shaderZeroSpecular");
        bool? cliff = ReadBoolean(request, "shaderZeroCliff");
        bool? nearFog = ReadBoolean(request, "shaderNearFog");
        bool? sparseTerrain = ReadBoolean(request, "shaderSparseTerrain");
        int changes = (specular.HasValue ? 1 : 0) + (cliff.HasValue ? 1 : 0)
            + (nearFog.HasValue ? 1 : 0) + (sparseTerrain.HasValue ? 1 : 0);
        // A request with none of them changes nothing.
        if (changes > 1)
        {
            throw new JsonException("Change one shader control per request.");
        }
        if (specular.HasValue)
        {
            bool value = specular.GetValueOrDefault();
            publish(SpecularGlobal, value);
            Specular = value;
            return;
        }
        if (cliff.HasValue)
        {
            bool value = cliff.GetValueOrDefault();
            publish(CliffGlobal, value);
            Cliff = value;
            return;
        }
        if (nearFog.HasValue)
        {
            bool value = nearFog.GetValueOrDefault();
            publish(NearFogGlobal, value);
            NearFog = value;
            return;
        }
        if (sparseTerrain.HasValue)
        {
            bool value = sparseTerrain.GetValueOrDefault();
            publish(SparseTerrainGlobal, value);
            SparseTerrain = value;
        }
    }

    private static bool? ReadBoolean(JsonElement request, string name)
    {
        if (!request.TryGetProperty(name, out JsonElement element))
        {
            return null;
        }
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new JsonException(name + " must be a boolean.")
        };
    }
}

/// <summary>
/// Per-frame event counts and timings, summarised once per frame.
/// </summary>
public static class Engine_SpikeNotes
{
    public enum Kind
    {
        FxNode,
        FxMaterial,
        FxTexture,
        FxSurfaceBuild,
        FxUpload,
        FxSimWorst,
        EntityCreate,
        PoseWait,
        PoseFoldInline,
        ClipDecode,
        ClipDecodeQueued,
        Count
    }

    /// <summary>
    /// Running totals. EndFrame turns them into per-frame deltas without resetting them, so Note
    /// stays lock-free.
    /// </summary>
    private static readonly long[] _count = new long[(int)Kind.Count];
    private static readonly long[] _value = new long[(int)Kind.Count];
    private static readonly long[] _countAtStart = new long[(int)Kind.Count];
    private static readonly long[] _valueAtStart = new long[(int)Kind.Count];
    private static readonly long[] _lastCount = new long[(int)Kind.Count];
    private static readonly long[] _lastValue = new long[(int)Kind.Count];
    private static long _worstSim;
    private static long _lastWorstSim;

    public static void Note(Kind kind, long ticks = 0)
    {
        // The count rises even when ticks is 0, so events without a timing still show in the
        // summary.
        System.Threading.Interlocked.Increment(ref _count[(int)kind]);
        if (ticks != 0)
        {
            System.Threading.Interlocked.Add(ref _value[(int)kind], ticks);
        }
    }

    public static void Since(Kind kind, long fromTicks)
    {
        Note(kind, Stopwatch.GetTimestamp() - fromTicks);
    }

    public static void Upload(long bytes)
    {
        // For FxUpload the value is bytes, not ticks.
        Note(Kind.FxUpload, bytes);
    }

    public static void Sim(long ticks)
    {
        if (ticks > _worstSim)
        {
            _worstSim = ticks;
        }
    }

    public static void EndFrame()
    {
        for (int i = 0; i < (int)Kind.Count; i++)
        {
            long count = System.Threading.Interlocked.Read(in _count[i]);
            long value = System.Threading.Interlocked.Read(in _value[i]);
            _lastCount[i] = count - _countAtStart[i];
            _lastValue[i] = value - _valueAtStart[i];
            _countAtStart[i] = count;
            _valueAtStart[i] = value;
        }
        _lastWorstSim = _worstSim;
        _worstSim = 0;
    }

    public static string LastFrameSummary()
    {
        var text = new StringBuilder();
        for (int i = 0; i < (int)Kind.Count; i++)
        {
            var kind = (Kind)i;
            // FxSimWorst is reported from Sim, not from the counters.
            if (kind == Kind.FxSimWorst)
            {
                if (_lastWorstSim > 0)
                {
                    Append(text, $"FxSimWorst {Ms(_lastWorstSim):0.0} ms");
                }
                continue;
            }
            long count = _lastCount[i];
            if (count == 0)
            {
                continue;
            }
            long value = _lastValue[i];
            if (kind == Kind.FxUpload)
            {
                // 5120 bytes shows as "5 KB".
                Append(text, $"FxUpload {count} ({value / 1024.0:0} KB)");
            }
            else if (value > 0)
            {
                Append(text, $"{kind} {count} ({Ms(value):0.0} ms)");
            }
            else
            {
                Append(text, $"{kind} {count}");
            }
        }
        return text.Length == 0 ? "none" : text.ToString();
    }

    private static double Ms(long ticks)
    {
        // Stopwatch ticks to ms: with a frequency of 10,000,000, 25,000 ticks is 2.5 ms.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    private static void Append(StringBuilder text, string part)
    {
        text.Append(text.Length == 0 ? string.Empty : " ").Append(part);
    }
}

/// <summary>
/// A ring of stamps; the oldest are overwritten first.
/// </summary>
public sealed class Engine_StampRing
{
    public enum Where { Empty, After, Before, Between, Stale }

    private readonly double[] _stamp;
    private int _head;
    private int _stampPhase;
    private uint _stampSim = uint.MaxValue;

    public Engine_StampRing(int capacity) { _stamp = new double[capacity]; }

    public int Capacity => _stamp.Length;
    public int Count { get; private set; }

    /// <summary>
    /// The capacity is added before the modulo so that going back past slot 0 wraps instead of
    /// going negative. This holds for back up to the capacity.
    /// </summary>
    public int Slot(int back) { return (_head - back + _stamp.Length) % _stamp.Length; }
    public double Stamp(int back) { return _stamp[Slot(back)]; }
    public double NewestStamp => Count == 0 ? double.NaN : _stamp[_head];

    public void Clear() { Count = 0; }

    /// <summary>Appends a stamp and returns its slot.</summary>
    public int Push(double stamp)
    {
        // After Clear the next stamp restarts at slot 0. Old values stay in the array but are
        // outside Count.
        _head = Count == 0 ? 0 : (_head + 1) % _stamp.Length;
        _stamp[_head] = stamp;
        // Count saturates at the capacity. From then on each push overwrites the oldest stamp.
        Count = Math.Min(Count + 1, _stamp.Length);
        return _head;
    }

    /// <summary>The next half-tick stamp for a sim frame: sim - 0.5 first, then sim, and always past the newest stamp.</summary>
    public double NextHalfTick(uint sim)
    {
        if (sim != _stampSim)
        {
            _stampSim = sim;
            _stampPhase = 0;
        }
        // The first call for a sim frame gives sim - 0.5, and later calls give sim. Sim 10 gives
        // 9.5, then 10. _stampSim starts at uint.MaxValue, so the first real frame resets the
        // phase.
        double stamp = sim - 0.5 + 0.5 * Math.Min(_stampPhase, 1);
        _stampPhase++;
        // Keeps stamps strictly increasing, which Locate relies on. If the newest is 10, a second
        // 10 becomes 10.25.
        if (Count != 0 && stamp <= _stamp[_head])
        {
            stamp = _stamp[_head] + 0.25;
        }
        return stamp;
    }

    /// <summary>Where <paramref name="at"/> falls on the timeline.</summary>
    public Where Locate(double at, double staleSpan, out int earlier, out int later, out double t)
    {
        t = 1;
        earlier = later = _head;
        if (Count == 0)
        {
            return Where.Empty;
        }
        // With fewer than two stamps, a NaN time, or a time at or past the newest, t stays 1.
        // Earlier is the previous stamp when there is one.
        if (Count < 2 || double.IsNaN(at) || at >= _stamp[_head])
        {
            earlier = Count < 2 ? _head : Slot(1);
            return Where.After;
        }
        // Walks from newest to oldest. The failed earlier step proves at < newer, so span is
        // positive and t falls in [0, 1).
        for (int back = 1; back < Count; back++)
        {
            int newer = Slot(back - 1);
            int older = Slot(back);
            if (at >= _stamp[older])
            {
                later = newer;
                earlier = older;
                double span = _stamp[newer] - _stamp[older];
                if (span > staleSpan)
                {
                    return Where.Stale;
                }
                t = (at - _stamp[older]) / span;
                return Where.Between;
            }
        }
        // At is older than every kept stamp. Both sides point at the oldest, with t 0.
        earlier = later = Slot(Count - 1);
        t = 0;
        return Where.Before;
    }
}

/// <summary>
/// Decides whether the playhead holds: Latched rides the game's StatedPause state or the host's own hold.
/// </summary>
public static class Engine_StatedPause
{
    public static bool Latched { get; private set; }
    public static bool HostHold { get; set; }

    /// <summary>Frames spent holding right now, and since launch.</summary>
    public static long HeldFrames { get; private set; }
    public static long HeldFramesTotal { get; private set; }
    public static long Pauses { get; private set; }

    public static void BeginFrame(bool stated)
    {
        // HeldFrames is 1 on the first held frame. Pauses counts only transitions into the latch.
        if (stated || HostHold)
        {
            if (!Latched)
            {
                Latched = true;
                HeldFrames = 0;
                Pauses++;
            }
            HeldFrames++;
            HeldFramesTotal++;
        }
        else
        {
            Latched = false;
            HeldFrames = 0;
        }
    }

    /// <summary>True for every screen except 31 and unknown ids.</summary>
    public static bool StatesPause(uint screenId)
    {
        // uint.MaxValue stands for an unknown screen id.
        return screenId != 31 && screenId != uint.MaxValue;
    }
}

/// <summary>
/// Settings read by key: an environment variable first, then the config file, then the caller's
/// fallback. Every read is recorded for Manifest, last read wins.
/// </summary>
public static class Engine_Switches
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (string Value, string Source)> Seen =
        new(StringComparer.OrdinalIgnoreCase);
    private static IReadOnlyDictionary<string, string>? _file;
    private static string _filePath = string.Empty;
    private static readonly Dictionary<string, string?> EnvByKey =
        new(StringComparer.OrdinalIgnoreCase);

    public static int Generation { get; private set; }

    /// <summary>
    /// Generation rises so callers holding derived values can tell that a reload happened.
    /// </summary>
    public static void Invalidate()
    {
        lock (Gate)
        {
            _file = null;
            _filePath = string.Empty;
            EnvByKey.Clear();
            Generation++;
        }
    }

    public static bool Flag(string key, bool fallback)
    {
        string? raw = Raw(key, out string source);
        if (raw is null)
        {
            Record(key, fallback ? "true" : "false", source);
            return fallback;
        }
        // Surrounding whitespace, then quotes, are stripped: " \"1\" " reads as true.
        string value = raw.Trim().Trim('"');
        bool result = fallback;
        // An unrecognised value keeps the fallback but is still recorded under its env or toml
        // source.
        if (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1")
        {
            result = true;
        }
        else if (value.Equals("false", StringComparison.OrdinalIgnoreCase) || value == "0")
        {
            result = false;
        }
        Record(key, result ? "true" : "false", source);
        return result;
    }

    public static int Int(string key, int fallback)
    {
        string? raw = Raw(key, out string source);
        // Only a whole integer in invariant culture parses. "1.5" falls back.
        int result = raw is not null
            && int.TryParse(raw.Trim().Trim('"'), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int value)
            ? value
            : fallback;
        Record(key, result.ToString(System.Globalization.CultureInfo.InvariantCulture),
            raw is null ? "default" : source);
        return result;
    }

    public static float Float(string key, float fallback)
    {
        string? raw = Raw(key, out string source);
        // NaN and infinities fall back too.
        float result = raw is not null
            && float.TryParse(raw.Trim().Trim('"'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float value)
            && float.IsFinite(value)
            ? value
            : fallback;
        Record(
            key,
            result.ToString(System.Globalization.CultureInfo.InvariantCulture),
            raw is null ? "default" : source
        );
        return result;
    }

    public static string String(string key, string fallback)
    {
        string? raw = Raw(key, out string source);
        string result = raw is null ? fallback : raw.Trim().Trim('"');
        Record(key, result, raw is null ? "default" : source);
        return result;
    }

    public static string Manifest()
    {
        lock (Gate)
        {
            var text = new StringBuilder();
            text.Append("[switches] ").Append(Seen.Count).Append(" read");
            if (_filePath.Length != 0)
            {
                text.Append(" (toml: ").Append(_filePath).Append(')');
            }
            foreach (KeyValuePair<string, (string Value, string Source)> item in Seen)
            {
                text.Append("\n  ").Append(item.Key).Append('=').Append(item.Value.Value)
                    .Append(" [").Append(item.Value.Source).Append(']');
            }
            return text.ToString();
        }
    }

    private static string? Raw(string key, out string source)
    {
        string? env;
        lock (Gate)
        {
            if (!EnvByKey.TryGetValue(key, out env))
            {
                // The key "a-b" becomes PELDELIX_A_B. An empty variable counts as unset.
                string raw = Environment.GetEnvironmentVariable(
                    "PELDELIX_" + key.Replace('-', '_').ToUpperInvariant()) ?? string.Empty;
                env = raw.Length == 0 ? null : raw;
                // Misses are cached too, so environment changes are seen only after Invalidate.
                EnvByKey[key] = env;
            }
        }
        if (env is not null)
        {
            source = "env";
            return env;
        }
        if (File().TryGetValue(key, out string? value))
        {
            source = "toml";
            return value;
        }
        source = "default";
        return null;
    }

    private static IReadOnlyDictionary<string, string> File()
    {
        lock (Gate)
        {
            // The file is read once, lazily, under the lock, and it also sets the path shown by
            // Manifest.
            return _file ??= Engine_PeldelixConfig.Read(out _filePath);
        }
    }

    private static void Record(string key, string value, string source)
    {
        lock (Gate)
        {
            Seen[key] = (value, source);
        }
    }
}
/// <summary>
/// Derives simulation-time phase for a half-tick guest frame.
/// </summary>
public static class Engine_TickClock
{
/// <summary>
/// Latency change allowed per real tick elapsed, rising and falling.
/// </summary>
const double LatencyRiseTolerance = 0.02;
const double LatencyFallTolerance = 0.002;
    /// <summary>
    /// Seeds the averaged frame length on the first frame.
    /// </summary>
    static bool _frameTicksSeeded;
/// <summary>
/// One tick at 15 ticks per second, in microseconds (1,000,000 / 15).
/// </summary>
public const double TickUsec = 66666.66666666667;

    /// <summary>
    /// The guest simulates on half ticks.
    /// </summary>
    public const double GuestLatencyTicks = 0.5;

    public const double GameTicksPerSecond = 15.0;
    public const double HighFrequencyStepsPerSecond = 30.0;

    const double MinLatencyTicks = 0.75;
    const double MaxLatencyTicks = 4.0;
    const double RateWindowTicks = 15.0;
    static double _rateDrawnTicks;
    static double _rateRealTicks;

    static double _slackMarginTicks = 0.35;

    static double _frameStartUsec = double.NaN;

    /// <summary>
    /// Drawn ticks per real tick, measured over a window of frames.
    /// </summary>
    public static double PlaybackRate { get; private set; } = 1.0;

    /// <summary>
    /// Worst <c>|playback rate - 1|</c> seen, or 0 when nothing deviated.
    /// </summary>
    public static double PlaybackRateWorst { get; private set; }

    public static void ResetPlaybackRateWorst()
    {
        PlaybackRateWorst = 0;
    }

    /// <summary>
    /// Starved frames: the newest step was within a tick of the highest one seen.
    /// </summary>
    public static long Starved;

    public static long Sampled;

    static double _originUsec = double.NaN;
    static double _prevDrawTick = double.NaN;

    /// <summary>
    /// Smoothed length of a host frame, in ticks.
    /// </summary>
    public static double FrameTicks { get; private set; } = GuestLatencyTicks;
    static uint _highestTick;
    public static bool Disciplined;

    /// <summary>Rendered playhead minus the highest guest tick.</summary>
    public static double PlayheadVsNewest { get; private set; } = double.NaN;

    /// <summary>
    /// Ticks the drawn state trails the clock by; eased toward the wanted latency each frame.
    /// </summary>
    public static double DrawLatencyTicks { get; private set; } = 1.0;

    /// <summary>
    /// Latency override in ticks. Zero means automatic.
    /// </summary>
    public static double Pin;
    static double _hostTickOffset;
    static bool _hostOffsetSeeded;

    /// <summary>
    /// Frame and tick counter of the last stamped guest frame. 0 until the first frame with a
    /// counter lands.
    /// </summary>
    static uint _stampFrame;
    static uint _stampFrameTick;

    /// <summary>
    /// The parity of the frame that is half a tick early, proven by a step of one frame and
    /// one tick. -1 until proven; then no frame can be stamped.
    /// </summary>
    static int _tickParity = -1;

    /// <summary>
    /// Consecutive frames whose step did not fit the parity.
    /// </summary>
    static int _parityDisagreements;

    public static uint GuestGameTick { get; private set; }

    /// <summary>
    /// Stamp of the last guest frame, in ticks. NaN until the parity is proven.
    /// </summary>
    public static double FrameStamp { get; private set; } = double.NaN;

    public static readonly Engine_PairPlayhead Pair = new Engine_PairPlayhead(TickUsec, true, false, true);

    public static bool HostOwnsClock = true;

    /// <summary>
    /// Host steps published so far, in ticks. NaN until the host publishes.
    /// </summary>
    static double _hostTicks = double.NaN;

    public static void PublishGuestFrame(uint frame, uint tick)
    {
        if (tick == 0)
        {
            FrameStamp = double.NaN;
            return;
        }
        // Parity is learned only from a step of exactly one frame and one tick between consecutive
        // stamped frames. Frames whose tick is 0 never update the chain.
        if (_stampFrame != 0 && frame == _stampFrame + 1 && tick == _stampFrameTick + 1)
        {
            // One backlog burst can fit the wrong chain, so a second consecutive
            // disagreement adopts the new parity.
            int wanted = (int)(frame & 1);
            if (_tickParity < 0)
            {
                _tickParity = wanted;
            }
            else if (wanted != _tickParity)
            {
                if (++_parityDisagreements >= 2)
                {
                    _tickParity = wanted;
                    _parityDisagreements = 0;
                }
            }
            else
            {
                _parityDisagreements = 0;
            }
        }
        _stampFrame = frame;
        _stampFrameTick = tick;
        // The frame whose parity matches is stamped half a tick early. With parity 1, frame 7 at
        // tick 20 is 19.5 and frame 8 at tick 20 is 20.
        FrameStamp = _tickParity < 0 ? double.NaN : (tick - ((int)(frame & 1) == _tickParity ? 0.5 : 0));
    }

    /// <summary>
    /// Stamp of any guest frame, half a tick per frame from the last stamped one. NaN until
    /// a frame has been stamped.
    /// </summary>
    public static double StampOfGuestFrame(double frame)
    {
        // Each frame is half a tick. With stamp 19.5 at frame 7, frame 10 is 19.5 + 3 * 0.5 = 21.
        return !double.IsNaN(FrameStamp) && _stampFrame != 0
            ? FrameStamp + (frame - _stampFrame) * GuestLatencyTicks
            : double.NaN;
    }

    public static void PublishGuestGameTick(uint tick)
    {
        if (tick == 0)
        {
            return;
        }
        // A tick more than 64 below the highest is taken as a counter that restarted, and the
        // period model is reset. Smaller backward steps are kept as jitter.
        if (tick + 64 < _highestTick)
        {
            ResetOnCounterRestart();
        }
        if (tick > _highestTick)
        {
            _highestTick = tick;
        }
        if (tick == GuestGameTick)
        {
            return;
        }
        // A counter that went back or jumped far breaks the pair.
        if (GuestGameTick != 0 && (tick < GuestGameTick || tick - GuestGameTick > 8))
        {
            // Equal ticks return early above, so only a real change can reset the pair.
            Pair.Reset();
        }
        GuestGameTick = tick;
    }

    public static bool UseHostPhase;

    public static bool HostClockLive { get; private set; }

    /// <summary>Publishes the host's step tally. Negative steps or a NaN fraction publish nothing
    /// and take the host clock offline.</summary>
    public static void PublishHostTicks(long steps, double fraction)
    {
        if (!HostOwnsClock || steps < 0 || double.IsNaN(fraction))
        {
            HostClockLive = false;
            return;
        }
        double f = Math.Clamp(fraction, 0, 1);
        // Steps are half ticks: 30 steps plus fraction 0.5 give 15.25 ticks. The fraction is
        // clamped to 0..1 first.
        double value = (steps + f) * GuestLatencyTicks;
        // The host clock never runs backwards.
        if (!double.IsNaN(_hostTicks) && value < _hostTicks)
        {
            value = _hostTicks;
        }
        _hostTicks = value;
        // Fresh host ticks stay offline until AlignHostClock has seeded an offset, so Playhead
        // never mixes ticks with an unseeded offset.
        HostClockLive = _hostOffsetSeeded;
    }

    public static double HostTickOffset => _hostTickOffset;

    public static double HostGrantLead { get; set; }

    public static bool HostGrantWithheld { get; set; }

    /// <summary>Offset seeds past <see cref="HostOffsetSnapTicks"/>.</summary>
    public static long HostOffsetSnaps { get; private set; }

    /// <summary>Largest snap observed, in ticks.</summary>
    public static double HostOffsetSnapWorst { get; private set; }

    public static long StampLostTicks { get; private set; }

    public static long StampAheadTicks { get; private set; }

    static uint _prevStampTick;
    static uint _prevGameTick;

    /// <summary>
    /// Above this many ticks a new offset seed replaces the old one outright.
    /// </summary>
    const double HostOffsetSnapTicks = 3.0;

    /// <summary>
    /// Between snaps the offset follows the seed at this exponential weight.
    /// </summary>
    const double HostOffsetFollow = 0.01;

    /// <summary>
    /// True while a stated pause held a seeded offset.
    /// </summary>
    static bool _heldByStatedPause;

    /// <summary>
    /// Aligns the host offset with the highest guest tick once per frame; frozen while a
    /// stated pause holds, reseeded right after it.
    /// </summary>
    static void AlignHostClock()
    {
        if (!HostOwnsClock || double.IsNaN(_hostTicks) || _highestTick == 0)
        {
            return;
        }
        if (Engine_StatedPause.Latched)
        {
            _heldByStatedPause = _hostOffsetSeeded;
            return;
        }
        // The seed is the offset that maps host ticks onto the highest guest tick. Playhead equals
        // that tick right after a snap.
        double seed = _highestTick - _hostTicks;
        // The first frame after a stated pause takes the seed outright, and this is not counted as
        // a snap.
        if (_heldByStatedPause)
        {
            _heldByStatedPause = false;
            _hostTickOffset = seed;
            _hostOffsetSeeded = true;
            HostClockLive = true;
            return;
        }
        if (!_hostOffsetSeeded || Math.Abs(seed - _hostTickOffset) > HostOffsetSnapTicks)
        {
            if (_hostOffsetSeeded)
            {
                double jump = Math.Abs(seed - _hostTickOffset);
                HostOffsetSnaps++;
                if (jump > HostOffsetSnapWorst)
                {
                    HostOffsetSnapWorst = jump;
                }
            }
            _hostTickOffset = seed;
            _hostOffsetSeeded = true;
            HostClockLive = true;
            return;
        }
        // Between snaps the offset moves 1% of the gap per frame: offset 10 with seed 12 becomes
        // 10.02.
        _hostTickOffset += (seed - _hostTickOffset) * HostOffsetFollow;
        HostClockLive = true;
    }

    public static double PeriodUsec => _periodUsec;

    public static bool UseStatedClock;
    public static bool StatedLive { get; private set; }
    static double _statedAnchorTicks = double.NaN;
    static double _statedAnchorUsec = double.NaN;

    /// <summary>
    /// The last clock reading behind the anchor; a repeated reading moves nothing.
    /// </summary>
    static double _statedSeenSeconds = double.NaN;

    /// <summary>
    /// Anchors the stated clock on a new reading: snaps when it is far from the prediction,
    /// otherwise slews toward it.
    /// </summary>
    public static void ObserveStatedClock(double seconds, double nowUsec)
    {
        if (!UseStatedClock || double.IsNaN(seconds) || seconds < 0)
        {
            StatedLive = false;
            return;
        }
        // Readings are compared for exact equality. A repeated reading leaves the anchor and its
        // time alone, so the prediction keeps running from the older anchor.
        if (seconds == _statedSeenSeconds)
        {
            return;
        }
        _statedSeenSeconds = seconds;
        double ticks = seconds * GameTicksPerSecond;
        // After an invalid reading StatedLive is false, so the next valid reading anchors afresh
        // instead of slewing.
        if (!StatedLive || double.IsNaN(_statedAnchorTicks))
        {
            StatedLive = true;
            _statedAnchorTicks = ticks;
            _statedAnchorUsec = nowUsec;
            return;
        }
        double predicted = _statedAnchorTicks + (nowUsec - _statedAnchorUsec) / 1_000_000.0 * GameTicksPerSecond;
        double error = ticks - predicted;
        if (Math.Abs(error) > PhaseSnapTicks)
        {
            _statedAnchorTicks = ticks;
            _statedAnchorUsec = nowUsec;
            return;
        }
        // The slew limit grows with time since the anchor: 1 s is 15 ticks, allowing 0.075 ticks
        // of correction.
        double maxSlew = (nowUsec - _statedAnchorUsec) / 1_000_000.0 * GameTicksPerSecond * PhaseTolerance;
        _statedAnchorTicks = predicted + Math.Clamp(error, -maxSlew, maxSlew);
        _statedAnchorUsec = nowUsec;
    }

    public static double StatedTicks(double seconds)
    {
        return double.IsNaN(seconds) ? double.NaN : (seconds * GameTicksPerSecond);
    }

    static void ResetOnCounterRestart()
    {
        _originUsec = double.NaN;
        _highestTick = 0;
        _periodUsec = TickUsec;
        _prevDrawTick = double.NaN;
        _phaseSeeded = false;
        _hostOffsetSeeded = false;
        _heldByStatedPause = false;
        Array.Clear(_fitUsed);
        Restarts++;
    }

    /// <summary>The automatic draw latency in ticks, from the refresh rate and present interval.</summary>
    public static double StatedLatencyTicks()
    {
        double refresh = RefreshHz > 1 ? RefreshHz : 60.0;
        double presentSeconds = PresentInterval / refresh;
        // At 60 Hz and a present interval of 1: (1/15 + 2/60 + 1/60) * 15 = 1 + 0.5 + 0.25 = 1.75
        // ticks. A refresh rate of 1 or less counts as 60.
        return (1.0 / GameTicksPerSecond + 2.0 * presentSeconds + 1.0 / refresh) * GameTicksPerSecond;
    }

    /// <summary>Parity of the 30 Hz step at <paramref name="seconds"/>, -1 when unknown.</summary>
    public static int StatedStepPhase(double seconds)
    {
        // This rounds to the nearest 30 Hz step. The double modulo keeps negative steps at 0 or 1.
        // For example, 0.1 s is step 3, parity 1, and 0.05 s rounds to step 2, parity 0.
        return double.IsNaN(seconds) ? -1 : (int)(((long)Math.Floor(seconds * HighFrequencyStepsPerSecond + 0.5) % 2L + 2L) % 2L);
    }

    /// <summary>
    /// The host playhead, or NaN while the host clock is not live.
    /// </summary>
    public static double Playhead
    {
        get
        {
            return HostClockLive && !double.IsNaN(_hostTicks) ? (_hostTicks + _hostTickOffset) : double.NaN;
        }
    }

    public static uint HighestTick => _highestTick;
    public static double SlackMarginTicks => _slackMarginTicks;

    static double _periodUsec = TickUsec;

    // Fit window: up to FitTicks recent guest ticks, each keeping its earliest observation.
    const int FitTicks = 90;
    const int MinFitTicks = 8;
    const double PeriodFollow = 0.02;
    const double PhaseTolerance = 0.005;
    const double PhaseSnapTicks = 0.75;
    static readonly uint[] _fitTick = new uint[FitTicks];
    static readonly double[] _fitArrival = new double[FitTicks];
    static readonly bool[] _fitUsed = new bool[FitTicks];
    static bool _phaseSeeded;

    // Discipline was toggled; re-seed.
    static bool _lastDisciplined;
    public static double RefreshHz = 60.0;
    public static double PresentInterval = 1.0;

    /// <summary>True when any clock for the current frame is available.</summary>
    public static bool Ready => HostClockLive || StatedLive || !double.IsNaN(_originUsec);

    /// <summary>
    /// Refreshes the clock once per frame: averages the frame length, aligns the host clock,
    /// disciplines the period, eases the draw latency and measures the playback rate.
    /// </summary>
    public static void BeginFrame(double nowUsec)
    {
        bool firstFrame = double.IsNaN(_frameStartUsec);
        double elapsedUsec = firstFrame ? 0 : nowUsec - _frameStartUsec;

        if (!firstFrame)
        {
            double length = elapsedUsec / TickUsec;
            // Only lengths between 0 and 4 ticks (GuestLatencyTicks * 8) are averaged, so a stall
            // does not skew FrameTicks. A 60 Hz frame is 0.25 ticks.
            if (length > 0 && length < GuestLatencyTicks * 8)
            {
                // The weight is 0.5 * 0.2 = 0.1 per frame. The first accepted length seeds the
                // average directly.
                FrameTicks = _frameTicksSeeded
                    ? FrameTicks + (length - FrameTicks) * GuestLatencyTicks * 0.2
                    : length;
                _frameTicksSeeded = true;
            }
        }
        _frameStartUsec = nowUsec;

        // The host offset and the fitted origin must be updated before the playhead below reads
        // them.
        AlignHostClock();
        Discipline(nowUsec, elapsedUsec);

        // Pin 0 = automatic latency.
        double desired = Pin > 0 ? Pin : StatedLatencyTicks();
        double step;
        // The first frame, or a frame with no forward time, jumps straight to the wanted latency.
        if (firstFrame || elapsedUsec <= 0)
        {
            step = desired - DrawLatencyTicks;
            DrawLatencyTicks = desired;
        }
        else
        {
            double earlierMovement = desired - DrawLatencyTicks;
            // Latency may rise ten times faster than it falls. In a 0.25-tick frame it rises at
            // most 0.005 ticks and falls at most 0.0005.
            double maximumLatencyRate =
                earlierMovement > 0 ? LatencyRiseTolerance : LatencyFallTolerance;
            double maximumChange = elapsedUsec / TickUsec * maximumLatencyRate;
            step = Math.Clamp(earlierMovement, -maximumChange, maximumChange);
            DrawLatencyTicks += step;
        }

        // A stated pause is not simulation movement: re-arm the rate estimate at the next draw.
        if (Engine_StatedPause.Latched)
        {
            // Returns before the playhead is computed, so PlaybackRate keeps its last windowed
            // value through the pause.
            _prevDrawTick = double.NaN;
            _rateDrawnTicks = 0;
            _rateRealTicks = 0;
            PlayheadVsNewest = double.NaN;
            return;
        }

        // The drawn frame's tick is used only when it was stamped at this same microsecond.
        // Otherwise the sources fall back in order: host clock, stated clock, fitted origin, or
        // NaN.
        double punchThroughTicks = Peldelix.Entities.Engine_DrawnFrame.NowUsec == (ulong)nowUsec
            ? Peldelix.Entities.Engine_DrawnFrame.DrawTick
            : double.NaN;
        double playhead = !double.IsNaN(punchThroughTicks) ? punchThroughTicks :
            HostClockLive ? (_hostTicks + _hostTickOffset - DrawLatencyTicks) :
            StatedLive ? (_statedAnchorTicks + (nowUsec - _statedAnchorUsec) / 1_000_000.0 * GameTicksPerSecond - DrawLatencyTicks) :
            double.IsNaN(_originUsec) ? double.NaN : (nowUsec - _originUsec) / _periodUsec - DrawLatencyTicks;

        // Playback rate by drawn tick against real time, over a window. A cold or paused gap
        // contributes no sample.
        if (!firstFrame && elapsedUsec > 0 && !double.IsNaN(playhead) && !double.IsNaN(_prevDrawTick))
        {
            _rateDrawnTicks += playhead - _prevDrawTick;
            _rateRealTicks += elapsedUsec / TickUsec;
            if (_rateRealTicks >= RateWindowTicks)
            {
                // A window of 15 ticks is one real second. Drawing 14.7 ticks in it gives a rate
                // of 0.98 and a deviation of 0.02.
                PlaybackRate = _rateDrawnTicks / _rateRealTicks;
                double deviation = Math.Abs(PlaybackRate - 1.0);
                if (deviation > PlaybackRateWorst)
                {
                    PlaybackRateWorst = deviation;
                }
                _rateDrawnTicks = 0;
                _rateRealTicks = 0;
            }
        }
        _prevDrawTick = playhead;

        // A negative value means the playhead trails the newest guest tick.
        PlayheadVsNewest = double.IsNaN(playhead) || _highestTick == 0 ? double.NaN : playhead - _highestTick;
    }

    public static void NoteStarved(double newestTick)
    {
        if (newestTick + 1.0 >= _highestTick)
        {
            Starved++;
        }
    }

    /// <summary>Interpolation position: the host phase when it is in use and live, the drawn
    /// frame's alpha otherwise.</summary>
    public static double PairAlpha
    {
        get
        {
            return !UseHostPhase || !HostClockLive || double.IsNaN(_hostTicks)
                ? Peldelix.Entities.Engine_DrawnFrame.Alpha
                : HostPhase;
        }
    }

    /// <summary>
    /// Position of the host playhead between its tick boundary and the next.
    /// </summary>
    public static double HostPhase
    {
        get
        {
            double playhead = _hostTicks + _hostTickOffset;
            double phase = playhead - Math.Floor(playhead);
            // A NaN playhead fails both comparisons and comes back NaN, which is why PairAlpha
            // checks _hostTicks first.
            return phase < 0 ? 0 : (phase > 1 ? 1 : phase);
        }
    }

    public static double PairAlphaAnchored => Pair.Alpha(Godot.Time.GetTicksUsec());

    public static double PairPeriodTicks => Pair.PeriodRatio;

    public static long PairExtrapolatedFrames => Pair.Extrapolated;

    public static long PairHeldFrames => Pair.Held;

    /// <summary>
    /// Compares steps of the stamp tick and the game tick; the difference counts as lost or
    /// ahead ticks.
    /// </summary>
    public static void ObserveCounterPair(uint stampTick, uint gameTick)
    {
        if (_prevStampTick != 0 && _prevGameTick != 0 && stampTick >= _prevStampTick && gameTick >= _prevGameTick)
        {
            // Both counters must have moved forward from nonzero values, and a step of 64 or more
            // is ignored as a break. Stamp +3 against game +2 adds one ahead tick.
            long dStamp = stampTick - _prevStampTick;
            long dGame = gameTick - _prevGameTick;
            if (dStamp < 64 && dGame < 64)
            {
                long delta = dStamp - dGame;
                if (delta < 0)
                {
                    StampLostTicks += -delta;
                }
                else if (delta > 0)
                {
                    StampAheadTicks += delta;
                }
            }
        }
        _prevStampTick = stampTick;
        _prevGameTick = gameTick;
    }

    /// <summary>Folds <paramref name="tick"/> into the period model. The fit keeps the earliest
    /// observation per counter value. Undisciplined, the nominal period is kept and the origin
    /// follows the earliest observation.</summary>
    public static void Observe(uint tick, double nowUsec)
    {
        if (tick + 64 < _highestTick)
        {
            ResetOnCounterRestart();
        }
        if (tick > _highestTick)
        {
            _highestTick = tick;
        }
        Samples++;

        int slot = (int)(tick % FitTicks);
        // Slots are keyed by tick % FitTicks, so tick 95 takes over the slot of tick 5. A repeated
        // tick keeps its earliest arrival, because that arrival is the frame that first saw the
        // counter change.
        if (!_fitUsed[slot] || _fitTick[slot] != tick)
        {
            // First observation of this counter value: this is the frame that changed the counter.
            _fitUsed[slot] = true;
            _fitTick[slot] = tick;
            _fitArrival[slot] = nowUsec;
        }
        else if (nowUsec < _fitArrival[slot])
        {
            _fitArrival[slot] = nowUsec;
        }

        if (!Disciplined)
        {
            _periodUsec = TickUsec;
            double candidate = nowUsec - tick * TickUsec;
            // Undisciplined, an earlier candidate origin is taken at once and a later one is
            // followed at 5%. For example, origin 1000 µs and candidate 1400 µs give 1020 µs.
            if (double.IsNaN(_originUsec) || (candidate < _originUsec))
            {
                _originUsec = candidate;
            }
            else
            {
                // Slow lag absorber: a later observation drags the origin a twentieth of the way.
                _originUsec += (candidate - _originUsec) * 0.05;
            }
            return;
        }

        // Disciplined, the origin is only seeded here. Discipline moves it afterwards.
        if (double.IsNaN(_originUsec))
        {
            _originUsec = nowUsec - tick * _periodUsec;
        }
    }

    /// <summary>
    /// Fits period and origin over the fit window and adjusts them. The fit is skipped until
    /// enough distinct ticks are in view. The period follows slowly; the phase slews, or snaps
    /// when the divergence gets large.
    /// </summary>
    static void Discipline(double nowUsec, double elapsedUsec)
    {
        if (Disciplined != _lastDisciplined)
        {
            _lastDisciplined = Disciplined;
            _phaseSeeded = false;
        }
        if (!Disciplined || double.IsNaN(_originUsec) || elapsedUsec <= 0)
        {
            return;
        }

        int count = 0;
        double sumT = 0, sumA = 0, sumTT = 0, sumTA = 0;
        for (int slot = 0; slot < FitTicks; slot++)
        {
            // Only ticks among the FitTicks newest enter the fit, so a slot left over from an
            // older lap of the window is ignored. Offsets are taken relative to the highest tick
            // (t <= 0), which keeps the sums small.
            if (_fitUsed[slot] && _fitTick[slot] + FitTicks > _highestTick)
            {
                double t = (double)_fitTick[slot] - _highestTick;
                double arrival = _fitArrival[slot];
                count++;
                sumT += t;
                sumA += arrival;
                sumTT += t * t;
                sumTA += t * arrival;
            }
        }
        if (count < MinFitTicks)
        {
            return;
        }

        // The denominator is zero when every sampled tick is the same. Distinct ticks make it
        // positive.
        double denom = count * sumTT - sumT * sumT;
        if (denom <= 0)
        {
            return;
        }
        double slope = (count * sumTA - sumT * sumA) / denom;
        // The slope must land within 10% of the nominal tick. Comparing with negation also rejects
        // a NaN slope.
        if (!(slope > TickUsec * 0.9) || !(slope < TickUsec * 1.1))
        {
            return;
        }

        // The fitted line's origin (tick 0)...
        double fittedOrigin = (sumA - slope * sumT) / count - _highestTick * slope;
        // ...and where our current period says the playhead is.
        double currentEstimate = (nowUsec - _originUsec) / _periodUsec;

        _periodUsec += (slope - _periodUsec) * PeriodFollow;

        // Move the origin with the period change so the mapping stays continuous.
        _originUsec = nowUsec - currentEstimate * _periodUsec;

        // Divergence is how far the fitted line puts "now" from the current estimate, in ticks.
        // The first fit after seeding or a discipline toggle, or any divergence over
        // PhaseSnapTicks (0.75), moves the origin all the way. Otherwise the correction is capped
        // at PhaseTolerance of the elapsed ticks: a 16.67 ms frame is 0.25 ticks, so at most
        // 0.00125 ticks per frame.
        double divergence = (nowUsec - fittedOrigin) / slope - currentEstimate;
        if (!_phaseSeeded || Math.Abs(divergence) > PhaseSnapTicks)
        {
            _phaseSeeded = true;
            _originUsec -= divergence * _periodUsec;
        }
        else
        {
            double maxSlew = elapsedUsec / _periodUsec * PhaseTolerance;
            _originUsec -= Math.Clamp(divergence, -maxSlew, maxSlew) * _periodUsec;
        }
    }

    public static long Samples { get; private set; }
    public static int Restarts { get; private set; }

    /// <summary>
    /// Forgets everything so a second run in one process starts from silence, like a relaunch.
    /// </summary>
    public static void ResetForTests()
    {
        ResetOnCounterRestart();
        // ResetOnCounterRestart counts a restart, so Restarts is zeroed after it.
        Restarts = 0;
        Samples = 0;
        Starved = 0;
        Sampled = 0;
        GuestGameTick = 0;
        FrameStamp = double.NaN;
        _stampFrame = 0;
        _stampFrameTick = 0;
        _tickParity = -1;
        _parityDisagreements = 0;
        _hostTicks = double.NaN;
        _hostTickOffset = 0;
        HostClockLive = false;
        HostOffsetSnaps = 0;
        HostOffsetSnapWorst = 0;
        HostGrantLead = 0;
        HostGrantWithheld = false;
        StampLostTicks = 0;
        StampAheadTicks = 0;
        _prevStampTick = 0;
        _prevGameTick = 0;
        _frameStartUsec = double.NaN;
        _frameTicksSeeded = false;
        FrameTicks = GuestLatencyTicks;
        PlaybackRate = 1.0;
        PlaybackRateWorst = 0;
        _rateDrawnTicks = 0;
        _rateRealTicks = 0;
        PlayheadVsNewest = double.NaN;
        // 0.5 * 2 = 1.0, the same as the initial value.
        DrawLatencyTicks = GuestLatencyTicks * 2.0;
        Pin = 0;

        StatedLive = false;
        _statedAnchorTicks = double.NaN;
        _statedAnchorUsec = double.NaN;
        _statedSeenSeconds = double.NaN;
        Pair.Reset();
    }
}
