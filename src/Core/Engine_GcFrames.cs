/*
 * Keeps ring buffers of per-frame GC figures for diagnostics. Each FrameStart reads the current
 * counters and, from the second call on, stores a Row of deltas for the previous frame; when the
 * gen0 count moved, it also stores a Collection from the runtime's latest GC info. RowsSince and
 * CollectionsSince copy the retained entries newer than a frame under Gate, and Summarise and
 * Describe turn them into dictionaries. Worker threads add bytes to the public counters through
 * Note, which Workers reports.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Environment = System.Environment;

namespace Peldelix.Core;

/// <summary>
/// Per-frame GC allocation: the main thread's and the process's total
/// managed allocation, collection counts and pause time, stamped at each
/// FrameStart. `Note` accumulates allocation counters for worker threads.
/// </summary>
public static partial class Engine_GcFrames
{
    /// <summary>
    /// Rows older than the newest 2048 are overwritten in place.
    /// </summary>
    public const int Capacity = 2048;

    private const int CollectionCapacity = 128;

    private static readonly Row[] Rows = new Row[Capacity];
    private static readonly Collection[] Collections = new Collection[CollectionCapacity];
    /// <summary>
    /// Gate guards Rows, Collections and both counts; the baseline fields are touched only by
    /// FrameStart and RecordCollection.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Counts every entry ever written, so the slot is count % Capacity; after 2050 rows, slots 0
    /// and 1 hold rows 2048 and 2049.
    /// </summary>
    private static long _rowCount;
    private static long _collectionCount;
    private static bool _started;
    /// <summary>
    /// Counter values from the last FrameStart, which the next call subtracts.
    /// </summary>
    private static long _mainAtStart, _totalAtStart;
    private static int _gen0AtStart, _gen1AtStart, _gen2AtStart;
    private static double _pauseAtStart;
    /// <summary>
    /// Index of the last recorded collection, so the same GC is never stored twice.
    /// </summary>
    private static long _lastGcIndex;
    private static long _totalAtLastGc;

    /// <summary>
    /// Cumulative byte totals from worker threads; nothing here resets them.
    /// </summary>
    public static long EntityWalkBytes, TextureWorkerBytes, GuestAssetReadBytes, PoseBatchBytes, ClothBytes;

    public static void Note(ref long counter, long bytes)
    {
        // Non-positive amounts are ignored; Interlocked keeps concurrent adds from being lost.
        if (bytes > 0) Interlocked.Add(ref counter, bytes);
    }

    public static void FrameStart(long frame, double frameMs)
    {
        var main = GC.GetAllocatedBytesForCurrentThread();
        var total = GC.GetTotalAllocatedBytes(false);
        var gen0 = GC.CollectionCount(0);
        var gen1 = GC.CollectionCount(1);
        var gen2 = GC.CollectionCount(2);
        var pause = GC.GetTotalPauseDuration().TotalMilliseconds;

        // Each call closes the previous frame, hence frame - 1; the first call has no baseline and
        // only primes it.
        if (_started)
        {
            // Collection counts clamp at 255 to fit a byte, so 300 gen0 collections in one frame
            // are stored as 255.
            var row = new Row
            {
                Frame = frame - 1,
                FrameMs = (float)frameMs,
                MainBytes = main - _mainAtStart,
                TotalBytes = total - _totalAtStart,
                Gen0 = (byte)Math.Min(255, gen0 - _gen0AtStart),
                Gen1 = (byte)Math.Min(255, gen1 - _gen1AtStart),
                Gen2 = (byte)Math.Min(255, gen2 - _gen2AtStart),
                PauseMs = (float)(pause - _pauseAtStart),
            };
            lock (Gate)
            {
                Rows[_rowCount % Capacity] = row;
                _rowCount++;
            }
            // Higher-generation collections also raise the gen0 count, so this catches any GC;
            // only the latest one is recorded, even if several ran.
            if (gen0 != _gen0AtStart)
                RecordCollection(frame - 1, total);
        }
        else
        {
            // Setting these baselines means collections before the first frame aren't recorded,
            // and the first AllocatedSincePreviousKB starts here.
            _totalAtLastGc = total;
            _lastGcIndex = GC.GetGCMemoryInfo().Index;
        }
        _started = true;
        _mainAtStart = main;
        _totalAtStart = total;
        _gen0AtStart = gen0;
        _gen1AtStart = gen1;
        _gen2AtStart = gen2;
        _pauseAtStart = pause;
    }

    /// <summary>
    /// Records the runtime's latest collection once, with what was allocated since the one
    /// recorded before it.
    /// </summary>
    private static void RecordCollection(long frame, long total)
    {
        var info = GC.GetGCMemoryInfo(GCKind.Any);
        // An unchanged index means no new collection since the last one recorded.
        if (info.Index == _lastGcIndex) return;
        double pauseMs = 0;
        // Sums every pause the collection reports rather than taking only the first.
        foreach (var duration in info.PauseDurations) pauseMs += duration.TotalMilliseconds;
        // AllocatedSincePreviousKB uses the total read at this FrameStart, so it runs from the
        // previous recorded point to this frame's start, past the GC itself.
        var collection = new Collection
        {
            Index = info.Index,
            Frame = frame,
            Generation = info.Generation,
            Compacted = info.Compacted,
            Concurrent = info.Concurrent,
            PauseMs = pauseMs,
            PromotedKB = info.PromotedBytes / 1024.0,
            Gen0BeforeKB = info.GenerationInfo.Length > 0 ? info.GenerationInfo[0].SizeBeforeBytes / 1024.0 : 0,
            HeapMB = info.HeapSizeBytes / (1024.0 * 1024.0),
            FragmentedMB = info.FragmentedBytes / (1024.0 * 1024.0),
            MemoryLoadPercent = info.TotalAvailableMemoryBytes > 0 ? info.MemoryLoadBytes * 100.0 / info.TotalAvailableMemoryBytes : 0,
            AllocatedSincePreviousKB = (total - _totalAtLastGc) / 1024.0,
        };
        lock (Gate)
        {
            Collections[_collectionCount % CollectionCapacity] = collection;
            _collectionCount++;
        }
        _totalAtLastGc = total;
        _lastGcIndex = info.Index;
    }

    public static long LatestFrame
    {
        get
        {
            // Gives -1 before any row exists.
            lock (Gate)
                return _rowCount == 0 ? -1 : Rows[(_rowCount - 1) % Capacity].Frame;
        }
    }

    public static List<Row> RowsSince(long sinceFrame)
    {
        var rows = new List<Row>();
        lock (Gate)
        {
            // Walks only the retained entries, oldest first: with 3000 rows it reads 952 through
            // 2999; the strict Frame > sinceFrame test lets callers pass the last frame they saw.
            for (var i = Math.Max(0, _rowCount - Capacity); i < _rowCount; i++)
            {
                var row = Rows[i % Capacity];
                if (row.Frame > sinceFrame) rows.Add(row);
            }
        }
        return rows;
    }

    public static List<Collection> CollectionsSince(long sinceFrame)
    {
        var collections = new List<Collection>();
        lock (Gate)
        {
            for (var i = Math.Max(0, _collectionCount - CollectionCapacity); i < _collectionCount; i++)
            {
                var collection = Collections[i % CollectionCapacity];
                if (collection.Frame > sinceFrame) collections.Add(collection);
            }
        }
        return collections;
    }

    /// <summary>Tail shape over a window of drained rows; all KB and MB fields are per frame or per second.</summary>
    public static Dictionary<string, object?> Summarise(List<Row> rows)
    {
        // Per-frame KB values, sorted further down so percentiles can be read by index.
        var n = rows.Count;
        var main = new double[n];
        var allocated = new double[n];
        var frameMs = 0.0;
        var pause = 0.0;
        double frameMsWith = 0.0, frameMsWithout = 0.0;
        int with = 0, with1 = 0, with2 = 0, gcs = 0;
        double worstPause = 0;
        for (var i = 0; i < n; i++)
        {
            var row = rows[i];
            main[i] = row.MainBytes / 1024.0;
            allocated[i] = row.TotalBytes / 1024.0;
            // Sums the clamped gen0 counts; gen1 and gen2 frames are counted only among frames
            // that show a gen0 change.
            gcs += row.Gen0;
            pause += row.PauseMs;
            worstPause = Math.Max(worstPause, row.PauseMs);
            if (row.Gen0 > 0)
            {
                with++;
                frameMsWith += row.FrameMs;
                if (row.Gen1 > 0) with1++;
                if (row.Gen2 > 0) with2++;
            }
            else
            {
                frameMsWithout += row.FrameMs;
            }
        }
        // Floor rank capped at the last index: with 20 values, q = 0.95 picks index 19, the
        // maximum; with 100 values it picks index 95.
        static double Pct(double[] sorted, double q)
            => sorted.Length == 0 ? 0 : sorted[Math.Min(sorted.Length - 1, (int)(q * sorted.Length))];
        static double Mean(double[] values)
        {
            var sum = 0.0;
            foreach (var v in values) sum += v;
            return values.Length == 0 ? 0 : sum / values.Length;
        }
        // Window length in seconds, taken from the frames' own durations.
        foreach (var row in rows) frameMs += row.FrameMs / 1000.0;
        Array.Sort(main);
        Array.Sort(allocated);
        // totalMBPerSec is mean KB times frame count, so total KB, over 1024 and over the seconds;
        // 60 frames averaging 512 KB across 1 s give 30 MB/s. The two averages give 0 when their
        // group of frames is empty.
        return new Dictionary<string, object?>
        {
            ["frames"] = n,
            ["seconds"] = Math.Round(frameMs, 2),
            ["mainKBPerFrame"] = Math.Round(Mean(main), 1),
            ["mainKBp50"] = Math.Round(Pct(main, 0.50), 1),
            ["mainKBp95"] = Math.Round(Pct(main, 0.95), 1),
            ["mainKBmax"] = Math.Round(n == 0 ? 0 : main[n - 1], 1),
            ["totalKBPerFrame"] = Math.Round(Mean(allocated), 1),
            ["totalKBp95"] = Math.Round(Pct(allocated, 0.95), 1),
            ["totalMBPerSec"] = frameMs > 0 ? Math.Round(Mean(allocated) * n / 1024.0 / frameMs, 2) : 0.0,
            ["gcs"] = gcs,
            ["framesWithGc"] = with,
            ["framesWithGen1"] = with1,
            ["framesWithGen2"] = with2,
            ["pauseMs"] = Math.Round(pause, 1),
            ["worstFramePauseMs"] = Math.Round(worstPause, 1),
            ["frameMsWithGc"] = with == 0 ? 0.0 : Math.Round(frameMsWith / with, 1),
            ["frameMsWithout"] = n - with == 0 ? 0.0 : Math.Round(frameMsWithout / (n - with), 1),
        };
    }

    public static Dictionary<string, object?> Describe(Collection c) => new()
    {
        ["index"] = c.Index,
        ["frame"] = c.Frame,
        ["gen"] = c.Generation,
        ["compacted"] = c.Compacted,
        ["concurrent"] = c.Concurrent,
        ["pauseMs"] = Math.Round(c.PauseMs, 2),
        ["promotedKB"] = Math.Round(c.PromotedKB, 1),
        ["gen0BeforeKB"] = Math.Round(c.Gen0BeforeKB, 1),
        ["allocatedSincePreviousKB"] = Math.Round(c.AllocatedSincePreviousKB, 1),
        ["heapMB"] = Math.Round(c.HeapMB, 1),
        ["fragmentedMB"] = Math.Round(c.FragmentedMB, 1),
        ["memoryLoadPercent"] = Math.Round(c.MemoryLoadPercent, 1),
    };

    /// <summary>
    /// Cumulative totals since process start, truncated to whole KB by integer division.
    /// </summary>
    public static Dictionary<string, object?> Workers() => new()
    {
        ["entityWalkKB"] = Interlocked.Read(ref EntityWalkBytes) / 1024,
        ["textureWorkersKB"] = Interlocked.Read(ref TextureWorkerBytes) / 1024,
        ["guestAssetReadsKB"] = Interlocked.Read(ref GuestAssetReadBytes) / 1024,
        ["poseBatchesKB"] = Interlocked.Read(ref PoseBatchBytes) / 1024,
        ["clothKB"] = Interlocked.Read(ref ClothBytes) / 1024,
    };

    private static Dictionary<string, object?>? _configuration;

    /// <summary>
    /// The GC settings the process runs with, read once and cached.
    /// </summary>
    public static Dictionary<string, object?> Configuration()
    {
        // Later calls return the same dictionary instance, so a caller that edits it changes what
        // every later caller sees.
        if (_configuration is { } cached) return cached;
        var result = new Dictionary<string, object?>();
        // A failure stores only the exception type name; the GCSettings entries below are still
        // added.
        try
        {
            foreach (var (key, value) in GC.GetConfigurationVariables())
                result[key] = value;
        }
        catch (Exception cause) { result["error"] = cause.GetType().Name; }
        result["isServerGC"] = System.Runtime.GCSettings.IsServerGC;
        result["latencyMode"] = System.Runtime.GCSettings.LatencyMode.ToString();
        // An empty string when the variable is unset.
        result["preinitApplied"] = Environment.GetEnvironmentVariable("PELDELIX_DOTNET_GC_APPLIED") ?? string.Empty;
        _configuration = result;
        return result;
    }

    /// <summary>
    /// One frame's deltas, labelled with the frame they describe.
    /// </summary>
    public struct Row
    {
        public long Frame;
        public float FrameMs;
        public long MainBytes;
        public long TotalBytes;
        public byte Gen0, Gen1, Gen2;
        public float PauseMs;
    }

    /// <summary>
    /// One runtime collection, with sizes converted to KB or MB when recorded.
    /// </summary>
    public struct Collection
    {
        public long Index;
        public long Frame;
        public int Generation;
        public bool Compacted, Concurrent;
        public double PauseMs, PromotedKB, Gen0BeforeKB, HeapMB, FragmentedMB, MemoryLoadPercent;
        public double AllocatedSincePreviousKB;
    }
}
