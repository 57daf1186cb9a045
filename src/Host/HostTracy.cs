/*
 * Wraps the native profiling bridge so managed code can start, stop, save or discard a capture,
 * report heap and lock events, and read recorded data back for display. Every public entry point
 * except the three lock-wait calls first checks Up. When the bridge is absent or at another ABI,
 * those calls return empty lists, zero counts or false instead of calling into native code.
 * Queries pass caller-sized parallel arrays that the bridge fills. The returned count then limits
 * how many rows are turned into records, and text arrives in fixed-stride byte slots that Slot
 * decodes. Source locations are cached per capture, and Start and Discard clear that cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

// Thin managed wrapper over the Tracy profiling bridge in peldelix_hostbridge.
//
// Names and locations come back as fixed-stride copies of the NUL-padded arena slot,
// decoded here. A source location is copied once when first seen and cached for the
// rest of the capture.
namespace Peldelix.Host;

/// <summary>
/// Managed P/Invoke surface for <c>peldelix_hostbridge</c>'s Tracy profiler.
/// </summary>
public static partial class HostTracy
{
    /// <summary>
    /// Every DllImport below binds to this one native library name.
    /// </summary>
    const string Library = "peldelix_hostbridge";
    /// <summary>
    /// Native bridge sentinel for work recorded on another process' thread.
    /// </summary>
    public const ulong OtherProcessThread = uint.MaxValue - 1;
    /// <summary>
    /// Requested guest sample frequency.
    /// </summary>
    public const uint GuestSamplesPerSecond = 250;
    /// <summary>
    /// Maximum guest address-stack depth recorded by the sampler.
    /// </summary>
    public const uint GuestSampleDepth = 48;
    /// <summary>
    /// Byte width of one name slot in the packed text buffers. A buffer for N rows is N times this
    /// size, and Slot steps through it by the same amount.
    /// </summary>
    const uint NameStride = 96;
    /// <summary>
    /// File paths get a wider slot than names. This stride is used for source-location files and
    /// sampled-symbol files.
    /// </summary>
    const uint FileStride = 192;
    /// <summary>
    /// Slot width for message text and disassembly lines.
    /// </summary>
    const uint TextStride = 160;

    /// <summary>
    /// True when peldelix_hostbridge is loaded at the ABI this wrapper was written against. The
    /// answer is taken once: the library does not come or go while the process runs.
    /// </summary>
    static bool Up => _up ??= HostBridge.TryGetRawAbiVersion() == HostBridge.ExpectedAbiVersion;
    /// <summary>
    /// Stays null until Up is first read, and ??= then stores the ABI comparison. Later reads
    /// return the stored result without asking the bridge again.
    /// </summary>
    static bool? _up;

    /// <summary>
    /// The int result is nonzero on success, and Start turns it into a bool. systemTracing is
    /// passed as 1 or 0 because the native side takes an int.
    /// </summary>
    [DllImport(Library)] static extern int PeldelixHostTracyStart(long memoryLimitBytes, int systemTracing);
    [DllImport(Library)] static extern void PeldelixHostTracyStop();
    [DllImport(Library)] static extern void PeldelixHostTracyDiscard();
    /// <summary>
    /// The struct is passed by ref so the bridge writes straight into the caller's Status. The size
    /// argument comes from Marshal.SizeOf in GetStatus.
    /// </summary>
    [DllImport(Library)] static extern void PeldelixHostTracyGetStatus(ref Status status, uint size);
    /// <summary>
    /// LPUTF8Str marshals the managed path as a NUL-terminated UTF-8 string for the native call.
    /// </summary>
    [DllImport(Library)] static extern int PeldelixHostTracySave(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path);
    [DllImport(Library)] static extern void PeldelixHostTracySetCrashDirectory(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string directory);

    /// <summary>
    /// first and total work as a cursor. total reports how many frames exist, and the return value
    /// is how many were copied into start and end.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetFrames(ulong first, uint capacity, [Out] long[] start,
        [Out] long[] end, out ulong total);

    /// <summary>
    /// names is one flat buffer holding capacity slots of nameStride bytes each, and row i of id
    /// and flags pairs with slot i.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetThreads(uint capacity, [Out] ulong[] id, [Out] uint[] flags,
        [Out] byte[] names, uint nameStride);

    /// <summary>
    /// Besides the thread and time window, minNs and maxDepth are handed to the bridge with the
    /// output arrays. srcloc values from this call are the keys that Location resolves.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetZones(ulong thread, long t0, long t1, long minNs,
        uint maxDepth, uint capacity, [Out] long[] start, [Out] long[] end, [Out] short[] srcloc,
        [Out] byte[] depth);

    /// <summary>
    /// Three caller buffers with their sizes receive the name, function and file text. line and
    /// color come back as out values, and the int result tells whether the lookup succeeded.
    /// </summary>
    [DllImport(Library)]
    static extern int PeldelixHostTracyGetSourceLocation(short srcloc, [Out] byte[] name,
        uint nameSize, [Out] byte[] function, uint functionSize, [Out] byte[] file,
        uint fileSize, out uint line, out uint color);

    /// <summary>
    /// Eight parallel output arrays, one row per source location, filled up to capacity.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetZoneStats(uint capacity, [Out] short[] srcloc,
        [Out] ulong[] count, [Out] long[] total, [Out] long[] min, [Out] long[] max,
        [Out] long[] median, [Out] long[] p95, [Out] long[] selfTotal);

    /// <summary>
    /// Nonzero means live; the Live property turns this into a bool.
    /// </summary>
    [DllImport(Library)] static extern int PeldelixHostTracyLive();

    // Host heap events for the memory view.
    [DllImport(Library)]
    static extern void PeldelixHostTraceAlloc(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pool, ulong id, ulong size);

    /// <summary>
    /// Pairs with PeldelixHostTraceAlloc through the same pool name and id.
    /// </summary>
    [DllImport(Library)]
    static extern void PeldelixHostTraceFree(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pool, ulong id);

    // Mutex events for the lock contention tab. A lockable is announced once: the
    // bridge hands back an id, and the wait calls then take that id.
    [DllImport(Library)]
    static extern ulong PeldelixHostTraceLockAnnounce(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Returns an int that LockBefore reports as a bool.
    /// </summary>
    [DllImport(Library)] static extern int PeldelixHostTraceLockBefore(ulong handle);
    [DllImport(Library)] static extern void PeldelixHostTraceLockAfter(ulong handle);
    [DllImport(Library)] static extern void PeldelixHostTraceLockAfterUnlock(ulong handle);
    /// <summary>
    /// Takes the rate and stack depth; Start passes GuestSamplesPerSecond and GuestSampleDepth.
    /// </summary>
    [DllImport(Library)] static extern int PeldelixHostGuestSamplerStart(uint hz, uint depth);
    [DllImport(Library)] static extern void PeldelixHostGuestSamplerStop();

    /// <summary>
    /// Like the other list queries, but for locks over [t0, t1]: one name slot plus eight numeric
    /// columns per lock.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetLocks(long t0, long t1, uint capacity, [Out] byte[] names,
        uint nameStride, [Out] uint[] threads, [Out] ulong[] acquired, [Out] ulong[] contended,
        [Out] long[] waitTotal, [Out] long[] waitMax, [Out] long[] holdTotal,
        [Out] long[] holdMax, [Out] long[] worstWaitAt);

    /// <summary>
    /// Per-pool totals; names use the same stride layout as the thread and lock names.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetMemoryPools(uint capacity, [Out] byte[] names,
        uint nameStride, [Out] ulong[] allocations, [Out] ulong[] live, [Out] ulong[] bytes,
        [Out] ulong[] peak);

    /// <summary>
    /// pool selects which pool's allocations come back, filled up to capacity.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetMemoryLargest(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pool, uint capacity,
        [Out] ulong[] id, [Out] ulong[] size, [Out] long[] time);

    /// <summary>
    /// Same output columns as PeldelixHostTracyGetZoneStats, narrowed to one thread and a time
    /// window.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetZoneStatsRange(ulong thread, long t0, long t1,
        uint capacity, [Out] short[] srcloc, [Out] ulong[] count, [Out] long[] total,
        [Out] long[] min, [Out] long[] max, [Out] long[] median, [Out] long[] p95,
        [Out] long[] selfTotal);

    /// <summary>
    /// Fills the caller's histogram with buckets entries, returns summary figures through out
    /// parameters, and returns how many slow instances it wrote into the three slow arrays.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyFindZone(short srcloc, ulong thread, long t0, long t1,
        uint buckets, int logScale, [Out] ulong[] histogram, out long min, out long max,
        out ulong count, out long total, out long median, out long p95,
        uint slowestCapacity, [Out] long[] slowStart, [Out] long[] slowEnd,
        [Out] ulong[] slowThread);

    /// <summary>
    /// Tree rows come back as parallel arrays, with parent holding a row index. samples reports the
    /// sample total separately from the row count.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetSampleTree(ulong thread, long t0, long t1, int inverted,
        uint minSamples, uint capacity, [Out] int[] parent, [Out] byte[] depth,
        [Out] ulong[] address, [Out] uint[] total, [Out] uint[] self,
        [Out] byte[] names, uint nameStride, out ulong samples);

    /// <summary>
    /// One row per plot with its name, type byte, format byte, point count and value range.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetPlots(uint capacity, [Out] byte[] names, uint nameStride,
        [Out] byte[] type, [Out] byte[] format, [Out] ulong[] count, [Out] double[] min, [Out] double[] max);

    /// <summary>
    /// plot is an index, and capacity bounds how many time/value pairs are written.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetPlotData(uint plot, long t0, long t1, uint capacity,
        [Out] long[] time, [Out] double[] value);

    /// <summary>
    /// Cursor-based like frames: first and total let a caller page through messages, and text uses
    /// textStride slots.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetMessages(ulong first, uint capacity, [Out] long[] time,
        [Out] ulong[] thread, [Out] uint[] color, [Out] byte[] text, uint textStride,
        out ulong total);

    /// <summary>
    /// Returns up to capacity GPU contexts, each with a name slot and a zone count.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetGpuContexts(uint capacity, [Out] byte[] names,
        uint nameStride, [Out] ulong[] zones);

    /// <summary>
    /// Same shape as PeldelixHostTracyGetZones, but keyed by context index instead of thread id.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetGpuZones(uint context, long t0, long t1, long minNs,
        uint maxDepth, uint capacity, [Out] long[] start, [Out] long[] end, [Out] short[] srcloc, [Out] byte[] depth);

    /// <summary>
    /// Running spans of one thread, each tagged with a CPU number in a byte array.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetRunning(ulong thread, long t0, long t1, uint capacity,
        [Out] long[] start, [Out] long[] end, [Out] byte[] cpu);

    /// <summary>
    /// CpuSlices accepts CPU indices up to this count.
    /// </summary>
    [DllImport(Library)] static extern uint PeldelixHostTracyGetCpuCount();

    /// <summary>
    /// Slices on one CPU, each tagged with the thread that ran.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetCpuSlices(uint cpu, long t0, long t1, uint capacity,
        [Out] long[] start, [Out] long[] end, [Out] ulong[] thread);

    /// <summary>
    /// Two text buffers with different strides, names and files, are filled alongside the numeric
    /// columns.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyGetSampledSymbols(uint capacity, [Out] ulong[] address,
        [Out] uint[] inclusive, [Out] uint[] exclusive, [Out] byte[] names, uint nameStride,
        [Out] byte[] files, uint fileStride, [Out] uint[] line);

    /// <summary>
    /// Each instruction row carries an address, a sample count and one text slot.
    /// </summary>
    [DllImport(Library)]
    static extern uint PeldelixHostTracyDisassemble(ulong symbol, uint capacity, [Out] ulong[] address,
        [Out] uint[] samples, [Out] byte[] text, uint textStride);

    public static bool Start(long memoryLimitBytes, bool systemTracing, bool guestStacks)
    {
        // Returns false without touching the cache or sampler when the bridge is not usable.
        if (!Up) return false;
        var started = PeldelixHostTracyStart(memoryLimitBytes, systemTracing ? 1 : 0) != 0;
        if (started)
        {
            // Cached source locations belong to the previous capture, so they are dropped only
            // once a new capture has actually started. A failed start leaves the cache as it was.
            SourceLocations.Clear();
            // Runs only after a successful native start, so it happens inside the new capture.
            Peldelix.Core.Engine_TracedMemory.Replay();
            // The guest sampler is started last and only when requested; a failed capture start
            // never reaches it.
            if (guestStacks) PeldelixHostGuestSamplerStart(GuestSamplesPerSecond, GuestSampleDepth);
        }
        return started;
    }

    public static void Stop()
    {
        if (Up)
        {
            // The sampler is stopped before the capture so it does not outlive it. Unlike Discard,
            // Stop leaves the source-location cache in place.
            PeldelixHostGuestSamplerStop();
            PeldelixHostTracyStop();
        }
    }

    /// <summary>
    /// Stops capture and discards all recorded data without producing a
    /// trace file.
    /// </summary>
    public static void Discard()
    {
        if (Up)
        {
            // Same order as Stop: sampler first, then the capture, and the cache is cleared only
            // after the native discard.
            PeldelixHostGuestSamplerStop();
            PeldelixHostTracyDiscard();
            SourceLocations.Clear();
        }
    }

    public static bool Live => Up && PeldelixHostTracyLive() != 0;

    public static void Alloc(string pool, ulong id, ulong size)
    {
        // Heap events are dropped silently when the bridge is not usable, so callers need not
        // check Up.
        if (Up) PeldelixHostTraceAlloc(pool, id, size);
    }

    public static void Free(string pool, ulong id)
    {
        if (Up) PeldelixHostTraceFree(pool, id);
    }

    /// <summary>
    /// Returns 0 as the handle when the bridge is not usable. Otherwise the returned id is what the
    /// three wait calls below take.
    /// </summary>
    public static ulong LockAnnounce(string name) => Up ? PeldelixHostTraceLockAnnounce(name) : 0;
    /// <summary>
    /// These three calls go straight to native code without the Up check used elsewhere. Their
    /// handle comes from LockAnnounce.
    /// </summary>
    public static bool LockBefore(ulong handle) => PeldelixHostTraceLockBefore(handle) != 0;
    public static void LockAfter(ulong handle) => PeldelixHostTraceLockAfter(handle);
    public static void LockAfterUnlock(ulong handle) => PeldelixHostTraceLockAfterUnlock(handle);

    public static Status GetStatus()
    {
        // Starts from default, so with the bridge unusable every field is zero and Capture reads
        // as CaptureState.None.
        Status status = default;
        // Passing the marshalled size tells the native side how many bytes of Status the managed
        // layout has.
        if (Up) PeldelixHostTracyGetStatus(ref status, (uint)Marshal.SizeOf<Status>());
        return status;
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so no native call is made and false is returned when Up is
    /// false.
    /// </summary>
    public static bool Save(string path) => Up && PeldelixHostTracySave(path) != 0;

    /// <summary>Sets the directory the bridge uses for crash captures.</summary>
    public static void SetCrashDirectory(string directory)
    {
        if (Up) PeldelixHostTracySetCrashDirectory(directory);
    }

    /// <summary>
    /// Shared frame buffers that persist across calls. The tuple returned by Frames hands out these
    /// same arrays, so each call overwrites what the previous caller received.
    /// </summary>
    static long[] _frameStart = new long[4096];
    static long[] _frameEnd = new long[4096];

    /// <summary>
    /// Frames from <paramref name="first"/>, which carries across calls so a
    /// poll only ever takes frames it has not seen.
    /// </summary>
    public static (long[] Start, long[] End, int Count, ulong Total) Frames(ulong first, int capacity)
    {
        // Both arrays only grow, together, and only when capacity exceeds the current length. For
        // example, a capacity of 8192 replaces both 4096-entry arrays, and a later call asking for
        // 100 keeps the 8192 ones.
        if (_frameStart.Length < capacity)
        {
            _frameStart = new long[capacity];
            _frameEnd = new long[capacity];
        }
        ulong total = 0;
        // With the bridge unusable, count and total stay 0 and the arrays keep whatever an earlier
        // call left in them; only the first Count entries are meaningful.
        var count = Up ? (int)PeldelixHostTracyGetFrames(first, (uint)capacity,
                         _frameStart, _frameEnd, out total) : 0;
        return (_frameStart, _frameEnd, count, total);
    }

    public readonly record struct ThreadInfo(ulong Id, uint Flags, string Name)
    {
        /// <summary>
        /// The three flag bits are read independently, so a thread can have any combination.
        /// </summary>
        public bool HasZones => (Flags & 1) != 0;
        public bool HasSamples => (Flags & 2) != 0;
        public bool HasContextSwitches => (Flags & 4) != 0;
    }

    public static List<ThreadInfo> Threads()
    {
        // Arrays are allocated per call and sized for 256 threads; the names buffer is 256 × 96 =
        // 24576 bytes.
        var result = new List<ThreadInfo>();
        if (!Up) return result;
        const int max = 256;
        var id = new ulong[max];
        var flags = new uint[max];
        var names = new byte[max * NameStride];
        var n = PeldelixHostTracyGetThreads((uint)max, id, flags, names, NameStride);
        // n from the bridge bounds the loop, and each name is decoded from its own slot i.
        for (var i = 0; i < n; i++) result.Add(new(id[i], flags[i], Slot(names, i, NameStride)));
        return result;
    }

    /// <summary>Flat span arrays, grown on demand and reused across calls.</summary>
    public sealed class Spans
    {
        /// <summary>
        /// All four arrays are always replaced together in Reserve, so they share one length and
        /// Start.Length stands for all of them.
        /// </summary>
        public long[] Start = new long[1024], End = new long[1024];
        public short[] SrcLoc = new short[1024];
        public byte[] Depth = new byte[1024];
        /// <summary>
        /// Set by Zones and GpuZones after each fill; entries past Count are stale.
        /// </summary>
        public int Count;

        public void Reserve(int capacity)
        {
            // Grow-only: a smaller request keeps the larger arrays. Growing allocates fresh, empty
            // arrays, so earlier contents are not carried over.
            if (Start.Length >= capacity) return;
            Start = new long[capacity];
            End = new long[capacity];
            SrcLoc = new short[capacity];
            Depth = new byte[capacity];
        }
    }
    public static void Zones(ulong thread, long t0, long t1, long minNs, uint maxDepth,
        int capacity, Spans into)
    {
        // Reserve runs before the call so every array the bridge writes is at least capacity long.
        into.Reserve(capacity);
        // Count is overwritten each time, becoming 0 when the bridge is unusable, so into never
        // reports rows from an earlier fill.
        into.Count = Up ? (int)PeldelixHostTracyGetZones(thread, t0, t1, minNs, maxDepth,
            (uint)capacity, into.Start, into.End, into.SrcLoc, into.Depth) : 0;
    }

    public static void GpuZones(int context, long t0, long t1, long minNs, uint maxDepth,
        int capacity, Spans into)
    {
        into.Reserve(capacity);
        // The int context is cast to uint for the native call.
        into.Count = Up ? (int)PeldelixHostTracyGetGpuZones((uint)context, t0, t1, minNs,
            maxDepth, (uint)capacity, into.Start, into.End, into.SrcLoc, into.Depth) : 0;
    }

    public readonly record struct SourceLocation(string Name, string Function, string File,
        uint Line, uint Color);

    // Per srcloc, fetched at most once per capture.
    static readonly Dictionary<short, SourceLocation> SourceLocations = new();

    public static SourceLocation Location(short srcloc)
    {
        // A cached entry is returned without any native call. Entries are added only on successful
        // lookups, and Start and Discard clear the dictionary.
        if (SourceLocations.TryGetValue(srcloc, out var cached)) return cached;
        // Fallback returned when the bridge is unusable or the lookup fails. It is not cached, so
        // the next call for the same srcloc asks the bridge again.
        var location = new SourceLocation("?", string.Empty, string.Empty, 0, 0);
        if (Up)
        {
            // Name and function share NameStride and file uses the wider FileStride. Each buffer
            // holds one slot, so Slot reads index 0.
            var name = new byte[NameStride];
            var function = new byte[NameStride];
            var file = new byte[FileStride];
            if (PeldelixHostTracyGetSourceLocation(srcloc, name, NameStride, function, NameStride,
                file, FileStride, out var line, out var color) != 0)
            {
                location = new(Slot(name, 0, NameStride), Slot(function, 0, NameStride),
                    Slot(file, 0, FileStride), line, color);
                // Only successful lookups are stored.
                SourceLocations[srcloc] = location;
            }
        }
        return location;
    }

    public readonly record struct ZoneStat(short SrcLoc, ulong Count, long Total, long Min,
        long Max, long Median, long P95, long SelfTotal);

    public static List<ZoneStat> ZoneStats()
    {
        var result = new List<ZoneStat>();
        if (!Up) return result;
        // Room for up to 4096 source locations; eight parallel arrays of that length are allocated
        // per call.
        const int max = 4096;
        var srcloc = new short[max];
        var count = new ulong[max];
        var total = new long[max];
        var min = new long[max];
        // Named zoneMax because max is already the local constant for the array length.
        var zoneMax = new long[max];
        var median = new long[max];
        var p95 = new long[max];
        var selfTotal = new long[max];
        var n = PeldelixHostTracyGetZoneStats((uint)max, srcloc, count, total, min, zoneMax, median, p95, selfTotal);
        for (var i = 0; i < n; i++)
            result.Add(new(srcloc[i], count[i], total[i], min[i], zoneMax[i], median[i], p95[i],
                selfTotal[i]));
        return result;
    }

    /// <summary>
    /// Like <see cref="ZoneStats()"/> but only for <paramref name="thread"/> over
    /// [t0, t1].
    /// </summary>
    public static List<ZoneStat> ZoneStats(ulong thread, long t0, long t1)
    {
        var result = new List<ZoneStat>();
        if (!Up) return result;
        // Same 4096-row limit and column layout as the overall ZoneStats; only the native call
        // differs.
        const int max = 4096;
        var srcloc = new short[max];
        var count = new ulong[max];
        var total = new long[max];
        var min = new long[max];
        var zoneMax = new long[max];
        var median = new long[max];
        var p95 = new long[max];
        var selfTotal = new long[max];
        var n = PeldelixHostTracyGetZoneStatsRange(thread, t0, t1, (uint)max, srcloc, count, total, min, zoneMax, median, p95, selfTotal);
        for (var i = 0; i < n; i++)
            result.Add(new(srcloc[i], count[i], total[i], min[i], zoneMax[i], median[i], p95[i],
                selfTotal[i]));
        return result;
    }

    /// <summary>One measured instance, the subject of the find-zone panel's slow list.</summary>
    public readonly record struct Instance(long Start, long End, ulong Thread);

    public sealed class FindZoneResult
    {
        /// <summary>
        /// Starts empty. FindZone replaces it with an array of the requested bucket count before
        /// calling the bridge.
        /// </summary>
        public ulong[] Histogram = Array.Empty<ulong>();
        public bool LogScale;
        public long Min, Max, Total, Median, P95;
        public ulong Count;
        public List<Instance> Slowest = new();
    }

    public static FindZoneResult FindZone(short srcloc, ulong thread, long t0, long t1,
        int buckets, bool logScale, int slowest)
    {
        // The histogram is sized here and filled in place by the native call. When the bridge is
        // unusable, the caller still gets buckets zero entries and the requested LogScale.
        var result = new FindZoneResult { Histogram = new ulong[buckets], LogScale = logScale };
        if (!Up) return result;
        // The three slow-instance arrays are sized by slowest, and the same value goes to the
        // bridge as their capacity.
        var start = new long[slowest];
        var end = new long[slowest];
        var zoneThread = new ulong[slowest];
        // The out arguments write directly into the result's fields, so no copying follows the
        // call. n counts only the slow instances.
        var n = PeldelixHostTracyFindZone(srcloc, thread, t0, t1, (uint)buckets, logScale ? 1 : 0,
            result.Histogram, out result.Min, out result.Max, out result.Count, out result.Total,
            out result.Median, out result.P95, (uint)slowest, start, end, zoneThread);
        for (var i = 0; i < n; i++) result.Slowest.Add(new(start[i], end[i], zoneThread[i]));
        return result;
    }

    public readonly record struct TreeNode(int Parent, int Depth, ulong Address, uint Total,
        uint Self, string Name);

    /// <summary>
    /// One thread's callstack samples over [t0, t1], folded into a tree, either
    /// top-down or inverted.
    /// </summary>
    public static (List<TreeNode> Nodes, ulong Samples) SampleTree(ulong thread, long t0, long t1,
        bool inverted, uint minSamples, int capacity)
    {
        var result = new List<TreeNode>();
        if (!Up) return (result, 0);
        // Six parallel arrays of capacity rows; parent holds row indices into this same result, so
        // nodes keep the bridge's order.
        var parent = new int[capacity];
        var depth = new byte[capacity];
        var address = new ulong[capacity];
        var total = new uint[capacity];
        var self = new uint[capacity];
        var names = new byte[capacity * NameStride];
        var n = PeldelixHostTracyGetSampleTree(thread, t0, t1, inverted ? 1 : 0, minSamples,
            (uint)capacity, parent, depth, address, total, self, names, NameStride, out var samples);
        for (var i = 0; i < n; i++)
            result.Add(new(parent[i], depth[i], address[i], total[i], self[i], Slot(names, i, NameStride)));
        // samples comes from the bridge separately from the node count n.
        return (result, samples);
    }

    public readonly record struct LockInfo(string Name, uint Threads, ulong Acquired,
        ulong Contended, long WaitTotal, long WaitMax, long HoldTotal, long HoldMax,
        long WorstWaitAt);

    public static List<LockInfo> Locks(long t0, long t1)
    {
        var result = new List<LockInfo>();
        if (!Up) return result;
        // Up to 256 locks; the names buffer is 256 × 96 bytes, with nine columns in total per
        // lock.
        const int max = 256;
        var names = new byte[max * NameStride];
        var threads = new uint[max];
        var acquired = new ulong[max];
        var contended = new ulong[max];
        var waitTotal = new long[max];
        var waitMax = new long[max];
        var holdTotal = new long[max];
        var holdMax = new long[max];
        var worstWaitAt = new long[max];
        var n = PeldelixHostTracyGetLocks(t0, t1, (uint)max, names, NameStride, threads,
            acquired, contended, waitTotal, waitMax, holdTotal, holdMax, worstWaitAt);
        for (var i = 0; i < n; i++)
            result.Add(new(Slot(names, i, NameStride), threads[i], acquired[i], contended[i],
                waitTotal[i], waitMax[i], holdTotal[i], holdMax[i], worstWaitAt[i]));
        return result;
    }

    public readonly record struct MemoryPool(string Name, ulong Allocations, ulong Live, ulong Bytes, ulong Peak);

    public static List<MemoryPool> MemoryPools()
    {
        var result = new List<MemoryPool>();
        if (!Up) return result;
        // Up to 64 pools are read per call.
        const int max = 64;
        var names = new byte[max * NameStride];
        var allocations = new ulong[max];
        var live = new ulong[max];
        var bytes = new ulong[max];
        var peak = new ulong[max];
        var n = PeldelixHostTracyGetMemoryPools((uint)max, names, NameStride, allocations,
            live, bytes, peak);
        for (var i = 0; i < n; i++)
            result.Add(new(Slot(names, i, NameStride), allocations[i], live[i], bytes[i], peak[i]));
        return result;
    }

    public readonly record struct Allocation(ulong Id, ulong Size, long Time);

    /// <summary>Up to <paramref name="capacity"/> allocations of <paramref name="pool"/>.</summary>
    public static List<Allocation> LargestAllocations(string pool, int capacity)
    {
        var result = new List<Allocation>();
        if (!Up) return result;
        // Arrays are sized to the caller's capacity, which the bridge also receives as its limit.
        var id = new ulong[capacity];
        var size = new ulong[capacity];
        var time = new long[capacity];
        var n = PeldelixHostTracyGetMemoryLargest(pool, (uint)capacity, id, size, time);
        for (var i = 0; i < n; i++) result.Add(new(id[i], size[i], time[i]));
        return result;
    }

    /// <summary>How a plot's values read: the bridge's format byte, 0 to 3.</summary>
    public enum PlotFormat : byte { Number, Bytes, Percent, Watts }

    public readonly record struct PlotInfo(int Index, string Name, byte Type, PlotFormat Format,
        ulong Count, double Min, double Max);

    public static List<PlotInfo> Plots()
    {
        var result = new List<PlotInfo>();
        if (!Up) return result;
        // Up to 128 plots. max is a const, so it converts to the uint capacity without a cast.
        const int max = 128;
        var names = new byte[max * NameStride];
        var type = new byte[max];
        var format = new byte[max];
        var count = new ulong[max];
        var min = new double[max];
        // Named zoneMax because max is the array-length constant, as in ZoneStats.
        var zoneMax = new double[max];
        var n = PeldelixHostTracyGetPlots(max, names, NameStride, type, format, count, min, zoneMax);
        for (var i = 0; i < n; i++)
            result.Add(new(i, Slot(names, i, NameStride), type[i], (PlotFormat)format[i], count[i], min[i], zoneMax[i]));
        return result;
    }

    /// <summary>Points of one plot over [t0, t1], as many as
    /// <paramref name="time"/>/<paramref name="value"/> can hold.</summary>
    public static int PlotData(int plot, long t0, long t1, long[] time, double[] value) =>
        Up ? (int)PeldelixHostTracyGetPlotData((uint)plot, t0, t1,
            (uint)Math.Min(time.Length, value.Length), time, value) : 0;

    public readonly record struct Message(long Time, ulong Thread, uint Color, string Text);

    public static (List<Message> Messages, ulong Total) Messages(ulong first, int capacity)
    {
        var result = new List<Message>();
        if (!Up) return (result, 0);
        // The caller picks capacity; text takes capacity × 160 bytes.
        var time = new long[capacity];
        var thread = new ulong[capacity];
        var color = new uint[capacity];
        var text = new byte[capacity * TextStride];
        var n = PeldelixHostTracyGetMessages(first, (uint)capacity, time, thread, color,
            text, TextStride, out var total);
        for (var i = 0; i < n; i++)
            result.Add(new(time[i], thread[i], color[i], Slot(text, i, TextStride)));
        // total is returned with the page so the caller can tell how many messages exist beyond
        // first plus this page's count.
        return (result, total);
    }

    public static List<(string Name, ulong Zones)> GpuContexts()
    {
        var result = new List<(string, ulong)>();
        if (!Up) return result;
        // Up to 16 GPU contexts; each row's position is the index that GpuZones takes as context.
        const int max = 16;
        var names = new byte[max * NameStride];
        var zones = new ulong[max];
        var n = PeldelixHostTracyGetGpuContexts(max, names, NameStride, zones);
        for (var i = 0; i < n; i++) result.Add((Slot(names, i, NameStride), zones[i]));
        return result;
    }

    /// <summary>Flat interval arrays, grown on demand and reused across calls, shared
    /// by running spans and CPU slices.</summary>
    public sealed class Intervals
    {
        public long[] Start = new long[1024], End = new long[1024];
        /// <summary>
        /// Only CpuSlices fills Value and only Running fills Cpu, so an Intervals object reused
        /// across both can hold stale data in the column the last call did not write.
        /// </summary>
        public ulong[] Value = new ulong[1024]; // thread, for CPU slices
        public byte[] Cpu = new byte[1024];
        public int Count;

        public void Reserve(int capacity)
        {
            // Same grow-only rule as Spans.Reserve: all four arrays are replaced together with
            // fresh ones.
            if (Start.Length >= capacity) return;
            Start = new long[capacity];
            End = new long[capacity];
            Value = new ulong[capacity];
            Cpu = new byte[capacity];
        }
    }

    public static void Running(ulong thread, long t0, long t1, int capacity, Intervals into)
    {
        into.Reserve(capacity);
        // Fills Start, End and Cpu, and sets Count to 0 when the bridge is unusable.
        into.Count = Up ? (int)PeldelixHostTracyGetRunning(thread, t0, t1, (uint)capacity,
            into.Start, into.End, into.Cpu) : 0;
    }

    /// <summary>
    /// Returns 0 when the bridge is unusable, so a loop over CPU indices does nothing.
    /// </summary>
    public static int CpuCount() => Up ? (int)PeldelixHostTracyGetCpuCount() : 0;

    public static void CpuSlices(int cpu, long t0, long t1, int capacity, Intervals into)
    {
        into.Reserve(capacity);
        // The cpu index is cast to uint; each slice's thread id lands in Value.
        into.Count = Up ? (int)PeldelixHostTracyGetCpuSlices((uint)cpu, t0, t1, (uint)capacity,
            into.Start, into.End, into.Value) : 0;
    }

    public readonly record struct SampledSymbol(ulong Address, uint Inclusive, uint Exclusive,
        string Name, string File, uint Line);

    /// <summary>
    /// Captured guest functions with their inclusive and exclusive samples. Unlike
    /// <see cref="SampleTree"/> the address is kept, so instructions can be fetched
    /// for one of them.
    /// </summary>
    public static List<SampledSymbol> SampledSymbols(int capacity)
    {
        var result = new List<SampledSymbol>();
        if (!Up) return result;
        // Names and files use different strides, so they need two buffers of capacity × 96 and
        // capacity × 192 bytes.
        var address = new ulong[capacity];
        var inclusive = new uint[capacity];
        var exclusive = new uint[capacity];
        var names = new byte[capacity * NameStride];
        var files = new byte[capacity * FileStride];
        var line = new uint[capacity];
        var n = PeldelixHostTracyGetSampledSymbols((uint)capacity, address, inclusive, exclusive,
            names, NameStride, files, FileStride, line);
        for (var i = 0; i < n; i++)
            result.Add(new(address[i], inclusive[i], exclusive[i], Slot(names, i, NameStride),
                Slot(files, i, FileStride), line[i]));
        return result;
    }

    public readonly record struct Instruction(ulong Address, uint Samples, string Text);

    /// <summary>
    /// One function's instructions, each with the samples the profiler attributed to
    /// it; pass the owning symbol's address.
    /// </summary>
    public static List<Instruction> Disassemble(ulong symbol, int capacity)
    {
        var result = new List<Instruction>();
        if (!Up) return result;
        var address = new ulong[capacity];
        var samples = new uint[capacity];
        // One 160-byte text slot per instruction; symbol should be a SampledSymbol.Address.
        var text = new byte[capacity * TextStride];
        var n = PeldelixHostTracyDisassemble(symbol, (uint)capacity, address, samples, text, TextStride);
        for (var i = 0; i < n; i++) result.Add(new(address[i], samples[i], Slot(text, i, TextStride)));
        return result;
    }

    /// <summary>Decoded from a slot of the bridge's fixed-stride, NUL-padded arrays.</summary>
    static string Slot(byte[] buffer, int index, uint stride)
    {
        // Slot index × stride gives the byte offset. For example, index 2 at stride 96 starts at
        // 192.
        var start = index * (int)stride;
        var end = start;
        while (end < start + stride && buffer[end] != 0) end++;
        // Decoded as UTF-8, matching the LPUTF8Str strings sent the other way.
        return Encoding.UTF8.GetString(buffer, start, end - start);
    }

    /// <summary>
    /// Capture casts State to this enum in declaration order, 0 to 3.
    /// </summary>
    public enum CaptureState { None, Connecting, Live, Stopped }

    /// <summary>
    /// Mirror of the bridge's status struct; its size is passed to the native side
    /// with every query.
    /// </summary>
    public struct Status
    {
        /// <summary>
        /// Fields are laid out sequentially, the C# default for structs, so their order and types
        /// must match the bridge's struct.
        /// </summary>
        public int State; public int Failure;
        public ulong Frames, Zones;
        public long FirstNs, LastNs, MemoryBytes, MemoryLimit;
        public ulong Samples;
        public int ContextSwitches;
        public int SystemTracing;
        /// <summary>
        /// An all-zero Status, as GetStatus returns when the bridge is unusable, reads as
        /// CaptureState.None.
        /// </summary>
        public CaptureState Capture => (CaptureState)State;
    }
}
