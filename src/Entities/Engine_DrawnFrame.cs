using System;
using System.Diagnostics;

using Godot;

using Peldelix.Core;

namespace Peldelix.Entities;

/// <summary>
///     The frame's bridge to the renderer: the host-time pair playhead, the last observed stated tick with its swap
///     cadence, and the blend between the previous and current stated back-state.
/// </summary>
/// <seealso cref="Peldelix.Core.Engine_TickClock" />
public static class Engine_DrawnFrame
{
    /// <summary>
    /// Zero means no frame has pinned a time, and NowUsec then reads the stopwatch. For example,
    /// 3,000,000 ticks at 10 MHz give 300,000 µs.
    /// </summary>
    private static ulong _now;
    public static long Frames;
    private static uint _statedTick;
    private static bool _heldByPause;

    /// <summary>The pair-calibrated session every hold-and-lerp in the renderer reads.</summary>
    public static Engine_PairPlayhead Playhead => Engine_TickClock.Pair;

    /// <summary>The playhead's draw alpha at this frame's host wall-clock time.</summary>
    public static float Alpha => (float) Playhead.DrawAlpha(NowUsec);

    /// <summary>
    ///     The current draw tick as a continuous number: the last stated tick minus one plus the draw alpha.
    ///     <see cref="double.NaN" /> until a stated tick has been observed and the playhead is ready.
    /// </summary>
    public static double DrawTick
        => StatedTick != 0u && Playhead.Ready ? StatedTick - 1d + Playhead.DrawAlpha(NowUsec) : double.NaN;

    /// <summary>The captured host time in seconds handed to the last <see cref="BeginFrame(ulong, double)" />, or NaN.</summary>
    public static double GuestSeconds { get; private set; } = double.NaN;

    /// <summary>How many stated swaps advanced by each number of publisher ticks (1–8), over the whole run.</summary>
    public static readonly long[] SwapIntervals = new long[16];

    /// <summary>Wall-clock microseconds at frame entry, or the current stopwatch time before any frame has begun.</summary>
    public static ulong NowUsec
        => _now != 0 ? _now : (ulong) (Stopwatch.GetTimestamp() * 1_000_000.0 / Stopwatch.Frequency);

    /// <summary>Pins this frame's host time and begins the playhead's frame with it.</summary>
    public static void BeginFrame(ulong nowUsec)
    {
        // GuestSeconds keeps its previous value.
        _now = nowUsec;
        Playhead.BeginFrame(nowUsec);
    }

    /// <summary>
    ///     Variant for root drives whose frame has already captured a local host tick and wants that same value to
    ///     drive this session's alpha/ramp. <c>nowUsec</c> remains host wall-clock; <c>guestSeconds</c> is the
    ///     captured host time in seconds, not emulator guest time.
    /// </summary>
    public static void BeginFrame(ulong nowUsec, double guestSeconds)
    {
        _now = nowUsec;
        GuestSeconds = guestSeconds;
        Playhead.BeginFrame(nowUsec);
    }

    /// <summary>
    ///     Clears the per-frame host clock, captured host time, stated tick, pause hold, frame count and swap
    ///     counters, and resets the playhead.
    /// </summary>
    public static void ResetForTests()
    {
        _now = 0;
        GuestSeconds = double.NaN;
        _statedTick = 0;
        _heldByPause = false;
        Frames = 0;
        System.Array.Clear(SwapIntervals);
        Playhead.ResetForTests();
    }

    /// <summary>
    ///     Polls the published game tick and, only on a new one, swaps the playhead with the number of publisher
    ///     ticks since the last one (1–8).
    /// </summary>
    public static void NoteRestated()
    {
        // The hold is set only if a tick was already seen. The first new tick after the pause then
        // counts as one publisher tick.
        if (Engine_StatedPause.Latched)
        {
            // Frozen world: hold the captured tick — no re-rate, no swap count.
            _heldByPause = _statedTick != 0;
            return;
        }
        uint tick = Engine_TickClock.GuestGameTick;
        // Zero means nothing has been published yet.
        if (tick == 0 || tick == _statedTick)
        {
            return;
        }
        // Gaps are clamped to 1–8: 100 to 103 gives 3, and 100 to 120 gives 8. A tick lower than
        // the last gives a negative difference, which clamps to 1.
        int publisherTicks = _statedTick == 0 || _heldByPause
            ? 1
            : (int) Math.Clamp(tick - (long) _statedTick, 1, 8);
        _heldByPause = false;
        _statedTick = tick;
        // Masking keeps the index inside the 16 slots. Only slots 1–8 are reached.
        SwapIntervals[publisherTicks & 15] += 1;
        Playhead.Swap(NowUsec, publisherTicks);
    }

    /// <summary>The shared blend between the previous and current stated back-state.</summary>
    public static Transform3D Blend(Transform3D previous, Transform3D stated, float alpha)
        => new(previous.Basis.Slerp(stated.Basis, alpha), previous.Origin.Lerp(stated.Origin, alpha));

    /// <summary>
    /// Uses this frame's playhead alpha. For example, stated tick 10 with alpha 0.25 puts DrawTick
    /// at 9.25.
    /// </summary>
    public static Transform3D Blend(Transform3D previous, Transform3D stated) => Blend(previous, stated, Alpha);

    /// <summary>The last observed stated tick, for scheduling decisions read outside the drawn playhead.</summary>
    public static uint StatedTick => _statedTick;
}
