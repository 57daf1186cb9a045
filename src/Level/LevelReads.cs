using Environment = System.Environment;
namespace Peldelix.Level;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;

/// <summary>
/// One bounded, **lock-coalesced** byte-read scope for a whole level.
///
/// Concurrent readers of the same path share one in-flight fetch instead of
/// starting duplicates, and completed reads are cached within a per-file and a
/// total byte budget. Bytes are treated as **immutable once cached** — several
/// callers hold the same buffer concurrently.
///
/// Thread-safety: every instance method is safe to call from any thread, and one
/// scope is meant to be shared between a main thread and background workers.
/// </summary>
public sealed class LevelReads
{
    /// <summary>
    /// Instance ids come from this shared counter, so the first scope in the process gets id 1 and
    /// every later one a higher id.
    /// </summary>
    static long _nextId;
    static readonly object CompletedLock = new();
    static Statistics? _lastCompleted;

    /// <summary>Nesting and path ownership are tracked per thread, so one
    /// thread's read scope is never inherited by another thread.</summary>
    [ThreadStatic] static HashSet<LevelReads>? _ownedReadScopes;
    /// <summary>
    /// Keys are the scope and the canonical path. A key still present when the same thread reaches
    /// Load again means the source read re-entered Read for that very path.
    /// </summary>
    [ThreadStatic] static HashSet<(LevelReads Scope, string Path)>? _ownedReadPaths;

    readonly Func<string, byte[]?> _raw;
    readonly long _id = Interlocked.Increment(ref _nextId);
    readonly object _cacheLock = new();
    readonly Dictionary<string, byte[]> _cache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// A path's entry lives only while a read of it is in flight. ExecutionAndPublication runs Load
    /// once per gate. If Load throws, every waiter on that gate gets the same exception.
    /// </summary>
    readonly ConcurrentDictionary<string, Lazy<byte[]?>> _pending =
        new(StringComparer.Ordinal);
    readonly long _fileLimit;
    readonly long _totalLimit;
    readonly int _prefetchWorkers;
    readonly SemaphoreSlim? _readSlots;
    /// <summary>
    /// Guarded by _cacheLock, like _cache, _peakHeld and _released. It never exceeds _totalLimit.
    /// </summary>
    long _held;
    long _peakHeld;
    long _hits;
    long _coalesced;
    long _loads;
    long _calls;
    long _sourceBytes;
    long _decodedBytes;
    long _largestDecoded;
    long _inflations;
    long _oversize;
    long _budget;
    long _failures;
    int _activeReaders;
    int _peakReaders;
    /// <summary>
    /// Set once by Complete and never cleared. Reads after that still return bytes but nothing is
    /// cached.
    /// </summary>
    bool _released;

    /// <summary>Immutable diagnostic snapshot. It performs no filesystem access.</summary>
    public readonly record struct Statistics(
        long Id,
        long LimitBytes,
        long HeldBytes,
        long PeakHeldBytes,
        int Entries,
        long CacheHits,
        long CoalescedReads,
        long SourceLoads,
        long SourceCalls,
        long SourceBytes,
        long DecodedBytes,
        long LargestDecodedBytes,
        long Inflations,
        int ActiveReaders,
        int PeakReaders,
        int PendingPaths,
        long OversizeSkips,
        long BudgetSkips,
        long Failures)
    {
        public override string ToString() =>
            $"id={Id} held={HeldBytes}/{LimitBytes}B peak={PeakHeldBytes}B entries={Entries} "
            + $"hits={CacheHits} shared={CoalescedReads} loads={SourceLoads} calls={SourceCalls} "
            + $"source={SourceBytes}B decoded={DecodedBytes}B largest={LargestDecodedBytes}B "
            + $"gzip={Inflations} readers={ActiveReaders}/{PeakReaders} pending={PendingPaths} "
            + $"oversize={OversizeSkips} budget={BudgetSkips} failures={Failures}";
    }

    /// <summary>Most recently completed scope, kept for later benchmark comparison.</summary>
    public static Statistics? LastCompleted
    {
        // Statistics is a multi-field struct, so copying it is not atomic. The lock prevents
        // reading a half-written snapshot.
        get { lock (CompletedLock) return _lastCompleted; }
    }

    /// <summary>
    /// <paramref name="raw"/> is the uncached read, returning **null** for a
    /// missing file.
    /// </summary>
    public LevelReads(Func<string, byte[]?> raw)
        : this(raw, Engine_Platform.IsAndroid)
    {
    }

    /// <summary>Internal for deterministic tests. Android: 256 MiB total, two
    /// prefetch workers and at most two concurrent source reads. Desktop:
    /// 512 MiB total, up to eight prefetch workers and no read limit. Both cap
    /// a single cached file at 64 MiB.</summary>
    internal LevelReads(
        Func<string, byte[]?> raw,
        bool android)
        : this(
            raw,
            android ? 256L * 1024 * 1024 : 512L * 1024 * 1024,
            64L * 1024 * 1024,
            android ? 2 : Math.Min(Math.Max(2, System.Environment.ProcessorCount - 1), 8),
            android ? 2 : 0)
    {
    }

    /// <summary>
    /// Limits are in bytes. A concurrentReads of 0 means no semaphore and no limit on source reads.
    /// </summary>
    internal LevelReads(
        Func<string, byte[]?> raw,
        long totalLimit,
        long fileLimit,
        int prefetchWorkers,
        int concurrentReads)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // Zero limits are accepted. Misses and empty files, at length 0, still pass both checks
        // and are cached.
        if (totalLimit < 0 || fileLimit < 0 || prefetchWorkers < 1
            || concurrentReads < 0)
        {
            // The same parameter name is reported whichever argument is out of range.
            throw new ArgumentOutOfRangeException(
                nameof(totalLimit),
                "Cache bounds must be nonnegative and workers positive");
        }
        _raw = raw;
        _totalLimit = totalLimit;
        _fileLimit = fileLimit;
        _prefetchWorkers = prefetchWorkers;
        // Maximum equals the initial count, so a Release without a matching Wait throws instead of
        // raising the limit.
        _readSlots = concurrentReads == 0
            ? null
            : new SemaphoreSlim(concurrentReads, concurrentReads);
    }

    /// <summary>One lock-consistent diagnostic view. Safe from any thread.</summary>
    public Statistics Snapshot()
    {
        // The lock keeps held bytes, peak and entry count consistent with one another. The
        // counters are read one by one and may run slightly ahead.
        lock (_cacheLock)
        {
            return new Statistics(
                _id,
                _totalLimit,
                _held,
                _peakHeld,
                _cache.Count,
                Interlocked.Read(ref _hits),
                Interlocked.Read(ref _coalesced),
                Interlocked.Read(ref _loads),
                Interlocked.Read(ref _calls),
                Interlocked.Read(ref _sourceBytes),
                Interlocked.Read(ref _decodedBytes),
                Interlocked.Read(ref _largestDecoded),
                Interlocked.Read(ref _inflations),
                Volatile.Read(ref _activeReaders),
                Volatile.Read(ref _peakReaders),
                _pending.Count,
                Interlocked.Read(ref _oversize),
                Interlocked.Read(ref _budget),
                Interlocked.Read(ref _failures));
        }
    }

    /// <summary>
    /// Stop retaining completed buffers while preserving the final summary. A
    /// retained higher-level scope therefore cannot pin a level's whole byte set.
    /// </summary>
    public Statistics Complete()
    {
        // Taken before the cache is cleared, so the summary records the bytes held at completion.
        Statistics completed = Snapshot();
        lock (CompletedLock) _lastCompleted = completed;
        // In-flight gates are left alone. A read that finishes later sees _released and does not
        // re-fill the cache.
        lock (_cacheLock)
        {
            _released = true;
            _cache.Clear();
            _cache.TrimExcess();
            _held = 0;
        }
        return completed;
    }

    /// <summary>
    /// Return the file's decoded bytes, sharing one fetch between concurrent
    /// readers of the same path. A `data/…` path that misses is retried stripped
    /// (or the reverse).
    /// </summary>
    public byte[]? Read(string path)
    {
        // All callers share this key. For example, "\Data\Tex\A.dds" and "tex/a.dds" both become
        // "tex/a.dds".
        string key = Canonical(path);

        // Fast path: a completed read, on any thread.
        if (TryCached(key, out byte[]? cached))
        {
            return cached;
        }

        // A nested read on a thread already loading through this scope loads
        // directly instead of waiting on the shared gate.
        if (_ownedReadScopes?.Contains(this) == true)
        {
            return Load(path, key);
        }

        // Miss: create a per-path single-flight gate rather than calling the VFS
        // once for every waiting consumer. Re-check after entering it in case the
        // owner completed between our optimistic probe and GetOrAdd.
        var fetch = new Lazy<byte[]?>(
            () => Load(path, key),
            LazyThreadSafetyMode.ExecutionAndPublication);
        // A losing Lazy is simply dropped. Its factory never runs until Value is read.
        Lazy<byte[]?> shared = _pending.GetOrAdd(key, fetch);
        if (!ReferenceEquals(fetch, shared))
        {
            Interlocked.Increment(ref _coalesced);
        }
        // The pair form removes the entry only while it still maps to this gate, so a newer gate
        // for the key survives. Once a gate is removed, a failed path is tried again on the next
        // Read.
        try { return shared.Value; }
        finally { _pending.TryRemove(new KeyValuePair<string, Lazy<byte[]?>>(key, shared)); }
    }

    bool TryCached(string key, out byte[]? bytes)
    {
        lock (_cacheLock)
        {
            if (!_cache.TryGetValue(key, out bytes))
            {
                return false;
            }
            // A cached miss is stored as null, so it also counts as a hit and returns true with
            // null bytes.
            Interlocked.Increment(ref _hits);
            return true;
        }
    }

    byte[]? Load(string path, string key)
    {
        // Exact requested and `data/`-normalised spellings are one engine read.
        if (TryCached(key, out byte[]? cached))
        {
            return cached;
        }

        HashSet<(LevelReads Scope, string Path)> owned = _ownedReadPaths
            ??= new HashSet<(LevelReads Scope, string Path)>();
        // Throwing here stops a raw reader that reads its own path from recursing without end.
        if (!owned.Add((this, key)))
        {
            throw new InvalidOperationException(
                "Recursive level read of the same canonical path");
        }
        bool enteredScope = false;
        try
        {
            // This may block on a read slot. The cache is probed again afterwards because another
            // thread may have finished the same key while this one waited.
            enteredScope = EnterReadScope();
            if (TryCached(key, out byte[]? owner))
            {
                return owner;
            }
            // One load can make up to two source calls, the requested spelling and then the
            // alternative.
            Interlocked.Increment(ref _loads);

            byte[]? bytes = ReadSource(path);
            if (bytes == null)
            {
                // The original spelling is used, not the key, with only its slashes normalised to
                // find the prefix. "data/a.bin" or "\Data\a.bin" is retried as "a.bin", and
                // "a.bin" as "data/a.bin".
                string slashed = path.Replace('\\', '/').TrimStart('/');
                string alternative = slashed.StartsWith(
                    "data/",
                    StringComparison.OrdinalIgnoreCase)
                    ? slashed[5..]
                    : "data/" + path;
                bytes = ReadSource(alternative);
            }
            // Level files are often gzip-wrapped on disk; normalise once so
            // consumers share the inflated bytes.
            if (bytes != null && Engine_GameGzip.MaybeGunzip(ref bytes))
            {
                Interlocked.Increment(ref _inflations);
            }

            // A miss counts as 0 bytes, so it never trips the per-file or budget checks.
            long length = bytes?.Length ?? 0;
            Interlocked.Add(ref _decodedBytes, length);
            SetMaximum(ref _largestDecoded, length);

            // Misses are cached too, so a repeated miss is not read again.
            // Files over the per-file limit or beyond the remaining budget are
            // returned without being cached.
            lock (_cacheLock)
            {
                if (!_released)
                {
                    if (length > _fileLimit)
                    {
                        Interlocked.Increment(ref _oversize);
                    }
                    else if (length > _totalLimit - _held)
                    {
                        Interlocked.Increment(ref _budget);
                    }
                    else if (!_cache.ContainsKey(key))
                    {
                        _cache.Add(key, bytes!);
                        _held += length;
                        _peakHeld = Math.Max(_peakHeld, _held);
                    }
                }
            }
            return bytes;
        }
        catch
        {
            // Nothing is cached for a failed key, so a later read tries the source again.
            Interlocked.Increment(ref _failures);
            throw;
        }
        finally
        {
            // Done in finally so a throwing read never leaves the path marked in progress or a
            // read slot taken.
            owned.Remove((this, key));
            if (enteredScope)
            {
                ExitReadScope();
            }
        }
    }

    byte[]? ReadSource(string path)
    {
        Interlocked.Increment(ref _calls);
        byte[]? bytes = _raw(path);
        Interlocked.Add(ref _sourceBytes, bytes?.Length ?? 0);
        return bytes;
    }

    bool EnterReadScope()
    {
        // Only the outermost load on a thread takes a slot. With two slots, nested loads waiting
        // for a second slot could otherwise block each other forever.
        HashSet<LevelReads> owned = _ownedReadScopes ??= new HashSet<LevelReads>();
        if (owned.Contains(this))
        {
            return false;
        }

        _readSlots?.Wait();
        owned.Add(this);
        int active = Interlocked.Increment(ref _activeReaders);
        int observed, peak, replacement;
        // Raises the peak to this count only when it is higher. The loop retries if another thread
        // changed the peak between the read and the swap.
        do
        {
            peak = active;
            observed = Volatile.Read(ref _peakReaders);
            replacement = observed;
        }
        while (peak > observed && Interlocked.CompareExchange(
            ref _peakReaders,
            active,
            replacement) != replacement);
        return true;
    }

    void ExitReadScope()
    {
        // Only reached when EnterReadScope returned true, so the set exists and holds this scope.
        _ownedReadScopes!.Remove(this);
        Interlocked.Decrement(ref _activeReaders);
        _readSlots?.Release();
    }

    /// <summary>
    /// Lock-free maximum. The value at location never decreases.
    /// </summary>
    static void SetMaximum(ref long location, long value)
    {
        long observed, replacement, current;
        do
        {
            replacement = value;
            current = Interlocked.Read(ref location);
            observed = current;
        }
        while (replacement > current && Interlocked.CompareExchange(
            ref location,
            value,
            observed) != observed);
    }


    /// <summary>
    /// Warm the cache for <paramref name="paths"/> on a small worker pool.
    /// Paths already cached — including ones fetched by the main thread in the
    /// meantime — cost a dictionary probe. Returns how many paths yielded bytes
    /// and the paths that returned nothing (or failed), so the caller can replay
    /// genuine misses through its own fallbacks later.
    /// </summary>
    public (int Fetched, List<string> Missing) Prefetch(
        IReadOnlyList<string> paths)
    {
        var missing = new List<string>();
        if (paths.Count == 0)
        {
            return (0, missing);
        }

        // At least one worker, since both operands are at least 1 here, and never more workers
        // than paths.
        int workers = Math.Min(_prefetchWorkers, paths.Count);
        var missingBag = new ConcurrentBag<string>();
        // Starts at -1 so the first increment claims index 0 and each index is claimed exactly
        // once.
        int cursor = -1;
        int fetched = 0;
        Task[] tasks = new Task[workers];
        Action worker = delegate
        {
            while (true)
            {
                int slot = Interlocked.Increment(ref cursor);
                if (slot >= paths.Count)
                {
                    break;
                }
                byte[]? bytes;
                // Failures are swallowed here and reported as missing, just like cached or fresh
                // misses.
                try { bytes = Read(paths[slot]); }
                catch (Exception) { bytes = null; }
                // Duplicate entries in paths are each counted or listed separately.
                if (bytes != null) { Interlocked.Increment(ref fetched); }
                else { missingBag.Add(paths[slot]); }
            }
        };
        for (int i = 0; i < workers; i++)
        {
            tasks[i] = Task.Run(worker);
        }

        // Blocks the caller until every worker has drained the list.
        Task.WaitAll(tasks);
        // The bag gives no order, so Missing does not follow the order of paths.
        missing.AddRange(missingBag);
        return (fetched, missing);
    }

    static string Canonical(string path)
    {
        string normalized = path.Replace('\\', '/')
            .ToLowerInvariant().TrimStart('/');
        return normalized.StartsWith("data/", StringComparison.Ordinal)
            ? normalized[5..] : normalized;
    }
}
