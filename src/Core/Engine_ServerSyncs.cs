using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Godot;
using Peldelix.Textures;
using Environment = System.Environment;

namespace Peldelix.Core;

/// <summary>
/// Instrumentation for Godot's mid-session server-sync calls. Every instrumented call
/// is timed and attributed to a <see cref="Site"/> bucket, so a report names the call
/// that was waited on and for how long. Also paces GPU upload work onto the main thread.
/// </summary>
/// <remarks>
/// Accumulation is lock-free (<see cref="Interlocked"/>) and cheap: two clock reads per call.
/// </remarks>
public static class Engine_ServerSyncs
{
    /// <summary>
    /// 32L &lt;&lt; 20 is 33,554,432 bytes.
    /// </summary>
    internal const long MaxBackgroundUploadBytesPerFrame = 32L << 20; // 32 MiB
    // With load cover active nothing is visible during uploads, so a larger budget is used.
    internal const long MaxLoadCoverUploadBytesPerFrame = 96L << 20;  // 96 MiB
    internal const long MaxD3D12BackgroundUploadBytesPerFrame = 24L << 20;  // 24 MiB
    internal const long MaxD3D12LoadCoverUploadBytesPerFrame = 64L << 20;   // 64 MiB

    private static readonly GpuUploadPacer DefaultPacer = new GpuUploadPacer();

    /// <summary>Marks the executing thread as Godot's main/draw thread.</summary>
    public static void MarkMainThread()
    {
        DefaultPacer.MarkMainThread();
    }

    internal static void ResetMainThreadForTest()
    {
        DefaultPacer.Reset();
    }

    /// <summary>
    /// Records that the main thread has advanced a frame even when no new upload
    /// batch was queued.
    /// </summary>
    public static void NotifyMainFrameTick()
    {
        DefaultPacer.NotifyMainFrameTick();
    }

    /// <summary>
    /// True on the thread registered via <see cref="MarkMainThread"/>.
    /// Unregistered test/tool threads return false.
    /// </summary>
    public static bool OnMainThread => DefaultPacer.OnMainThread;

    /// <summary>Adaptive per-frame upload budget selection.</summary>
    public static long EffectiveMaxUploadBytesPerFrame(bool loadCoverActive, bool isD3D12)
    {
        // Direct3D 12 uses smaller budgets than other drivers in both modes.
        if (isD3D12)
            return loadCoverActive ? MaxD3D12LoadCoverUploadBytesPerFrame
                                   : MaxD3D12BackgroundUploadBytesPerFrame;
        return loadCoverActive ? MaxLoadCoverUploadBytesPerFrame
                               : MaxBackgroundUploadBytesPerFrame;
    }

    /// <summary>
    /// Delegating property forwarding to the default <see cref="GpuUploadPacer"/> instance.
    /// </summary>
    internal static long FrameUploadBytes => DefaultPacer.FrameUploadBytes;

    /// <summary>
    /// Number of worker-thread GPU upload requests remaining in the default
    /// <see cref="GpuUploadPacer"/> queue.
    /// </summary>
    public static int PendingUploadCount => DefaultPacer.PendingWorkerUploads;

    /// <summary>True while the load-cover overlay is visible.</summary>
    public static bool LoadCoverActive
    {
        get => DefaultPacer.LoadCoverActive;
        set => DefaultPacer.LoadCoverActive = value;
    }

    /// <summary>
    /// Records that Godot has entered the draw pass for this frame.
    /// </summary>
    public static void MarkDrawBegin()
    {
        DefaultPacer.MarkDrawBegin();
    }

    /// <summary>
    /// Records that Godot has left the draw pass for this frame. Advances the drawn-frame
    /// count, resets the per-frame upload byte budget and wakes frame waiters.
    /// </summary>
    public static void MarkDrawEnd()
    {
        DefaultPacer.MarkDrawEnd();
    }

    /// <summary>
    /// Waits off the main thread until the given number of further draw passes have
    /// completed. Returns false on timeout, cancellation, device loss, or when called
    /// on the main thread.
    /// </summary>
    public static bool WaitForNextDrawnFrame(int frames = 1, int timeoutMs = 100,
                                             Func<bool>? isCancelled = null)
    {
        return DefaultPacer.WaitForNextDrawnFrame(frames, timeoutMs, isCancelled);
    }

    /// <summary>
    /// Resets the per-frame upload byte budget at the start of each main-thread idle call.
    /// </summary>
    public static void BeginMainFrameUploadBudget()
    {
        DefaultPacer.BeginMainFrameUploadBudget();
    }

    /// <summary>
    /// Drains a bounded amount of worker-thread GPU upload work on the main/rendering
    /// thread, within the given time budget and the per-frame byte budget.
    /// </summary>
    public static void PumpWorkerGpuUploads(double budgetMs)
    {
        DefaultPacer.PumpWorkerGpuUploads(budgetMs, waitForWorkers: false);
    }

    /// <summary>As <see cref="PumpWorkerGpuUploads(double)"/>, optionally waiting for
    /// worker-submitted requests during load cover. Returns the completed request count.</summary>
    public static int PumpWorkerGpuUploads(double budgetMs, bool waitForWorkers)
    {
        return DefaultPacer.PumpWorkerGpuUploads(budgetMs, waitForWorkers);
    }

    /// <summary>
    /// Runs a GPU upload directly on the main thread, or routes it through the main
    /// thread and waits for completion if called from a worker thread. The action has
    /// no return value; use <see cref="RunGpuUpload{T}(long,Func{T})"/> when a result
    /// is needed.
    /// </summary>
    public static void RunGpuUpload(long estimatedBytes, Action action)
    {
        DefaultPacer.RunGpuUpload(estimatedBytes, action);
    }

    /// <summary>
    /// Returns a value from a main-thread GPU upload. Worker callers are serialized and
    /// executed between bounded idle-frame upload drains.
    /// </summary>
    public static T RunGpuUpload<T>(long estimatedBytes, Func<T> func)
    {
        T result = default!;
        // The result is written only if the action runs. When the upload is suppressed by device
        // loss or cancelled, default(T) is returned.
        RunGpuUpload(estimatedBytes, () => result = func());
        return result;
    }

    // ── The bucketed boundary ──────────────────────────────────────────────
    // One per Godot sync API the game calls.
    public enum Site
    {
        MaterialDuplicate = 0,
        ShaderUniformList = 1,
        ShaderParamDefault = 2,
        MultimeshTransform = 3,
        MultimeshBuffer = 4,
        MultimeshAabb = 5,
        MultimeshColor = 6,
        InstanceParam = 7,
        SurfaceArrays = 8,
        TextureImage = 9,
        TextureRd = 10,
        GlobalParamList = 11,
    }
    /// <summary>
    /// Site values index the counter arrays, so they must stay contiguous from 0.
    /// </summary>
    private static readonly int SiteCount = Enum.GetValues<Site>().Length;

    // ── Accumulation ───────────────────────────────────────────────────────
    // Lock-free: a single Interlocked.Add pair per call, no allocations, no contention.

    private static readonly long[] Counts = new long[SiteCount];
    private static readonly long[] Ticks = new long[SiteCount];
    private static readonly long[] MainCounts = new long[SiteCount];
    private static readonly long[] MainTicks = new long[SiteCount];
    private static readonly long[] PeakTicks = new long[SiteCount];

    /// <summary>Marks when a sync call starts. Pair with <see cref="End"/>.</summary>
    public static long Begin() => Stopwatch.GetTimestamp();

    /// <summary>Attributes a sync call begun at <paramref name="from"/> to a bucket.</summary>
    public static void End(Site site, long from)
    {
        long dt = Stopwatch.GetTimestamp() - from;
        int i = (int)site;
        Interlocked.Increment(ref Counts[i]);
        Interlocked.Add(ref Ticks[i], dt);
        // Main-thread counts stay zero until MarkMainThread has run, because OnMainThread is false
        // before then.
        if (OnMainThread)
        {
            Interlocked.Increment(ref MainCounts[i]);
            Interlocked.Add(ref MainTicks[i], dt);
        }
        // Worst single sync seen by this site — the hitch's call, not just its total.
        long peak = Volatile.Read(ref PeakTicks[i]);
        while (dt > peak)
        {
            // A lost race re-reads the value another thread stored and retries only while this
            // call's duration still exceeds it, so the peak only ever grows.
            long seen = Interlocked.CompareExchange(ref PeakTicks[i], dt, peak);
            if (seen == peak) break;
            peak = seen;
        }
    }

    // ── The call sites — one bucket per Godot sync the game touches ──

    /// <summary>
    /// Local AABB of a geometry instance. For a multimesh instance a custom AABB is
    /// returned directly; otherwise the multimesh read is timed.
    /// </summary>
    public static Aabb LocalAabb(GeometryInstance3D node)
    {
        if (node is not MultiMeshInstance3D mmi)
            return node.GetAabb();
        MultiMesh? multimesh = mmi.Multimesh;
        // A missing multimesh yields an empty Aabb and is not timed.
        if (multimesh == null) return new Aabb();

        // An explicit custom AABB is caller-owned state. Return it directly.
        Aabb custom = multimesh.CustomAabb;
        // A default Aabb counts as "no custom AABB"; a custom one is returned without timing.
        if (custom != new Aabb()) return custom;

        long start = Begin();
        Aabb value = multimesh.GetAabb();
        End(Site.MultimeshAabb, start);
        return value;
    }

    /// <summary>Current multimesh buffer.</summary>
    public static float[] Buffer(MultiMesh multimesh)
    {
        long start = Begin();
        float[] value = multimesh.Buffer;
        End(Site.MultimeshBuffer, start);
        return value;
    }

    /// <summary>Color of one multimesh instance.</summary>
    public static Color InstanceColor(MultiMesh multimesh, int instance)
    {
        long start = Begin();
        Color value = multimesh.GetInstanceColor(instance);
        End(Site.MultimeshColor, start);
        return value;
    }

    /// <summary>Surface arrays of a mesh, read on the main thread.</summary>
    public static Godot.Collections.Array SurfaceArrays(Mesh mesh, int surface)
    {
        long start = Begin();
        // Timing includes any wait for the main thread to run the read, so worker calls record the
        // queue delay as well.
        Godot.Collections.Array value = RunGpuUpload(4096L, () => mesh.SurfaceGetArrays(surface));
        End(Site.SurfaceArrays, start);
        return value;
    }

    /// <summary>Image of a texture, read on the main thread.</summary>
    public static Image? Image(Texture2D? texture)
    {
        if (texture == null) return null;
        long start = Begin();
        Image? value = RunGpuUpload(4096L, () => texture.GetImage());
        End(Site.TextureImage, start);
        return value;
    }

    /// <summary>
    /// A texture's RenderingDevice backing handle.
    /// </summary>
    public static Rid RdTexture(Rid texture)
    {
        long start = Begin();
        Rid value = RenderingServer.TextureGetRdTexture(texture, false);
        End(Site.TextureRd, start);
        return value;
    }

    /// <summary>List of global shader parameters.</summary>
    public static Godot.Collections.Array<StringName> GlobalParameters()
    {
        long start = Begin();
        Godot.Collections.Array<StringName> value = RenderingServer.GlobalShaderParameterGetList();
        End(Site.GlobalParamList, start);
        return value;
    }

    // ── Readout ────────────────────────────────────────────────────────────

    /// <summary>Point-in-time reading of every counter.</summary>
    public readonly struct Snapshot
    {
        internal readonly long[] Counts, Ticks, MainCounts, MainTicks;

        internal Snapshot(long[] counts, long[] ticks, long[] mainCounts, long[] mainTicks)
        {
            Counts = counts;
            Ticks = ticks;
            MainCounts = mainCounts;
            MainTicks = mainTicks;
        }

        /// <summary>
        /// True only for a default-constructed Snapshot. Take always fills the arrays.
        /// </summary>
        public bool IsEmpty => Counts == null;
    }

    /// <summary>Reads the counters now — the baseline a later <see cref="Report"/> diffs against.</summary>
    public static Snapshot Take()
    {
        // Each counter is read atomically but not all together, so a concurrent End can show its
        // count without its ticks.
        var counts = new long[SiteCount];
        var ticks = new long[SiteCount];
        var mainCounts = new long[SiteCount];
        var mainTicks = new long[SiteCount];
        for (int i = 0; i < SiteCount; i++)
        {
            counts[i] = Interlocked.Read(ref Counts[i]);
            ticks[i] = Interlocked.Read(ref Ticks[i]);
            mainCounts[i] = Interlocked.Read(ref MainCounts[i]);
            mainTicks[i] = Interlocked.Read(ref MainTicks[i]);
        }
        return new Snapshot(counts, ticks, mainCounts, mainTicks);
    }

    /// <summary>
    /// What the game waited on between two snapshots: totals, main-thread share, a per-site
    /// breakdown, and the worst call any site saw. <c>since</c> defaults to session start.
    /// </summary>
    public static Dictionary<string, object?> Report(Snapshot since = default, Snapshot until = default)
    {
        // A default until means the counters now. A default since has null arrays, which At reads
        // as zeros, giving totals since session start.
        var now = until.IsEmpty ? Take() : until;
        // At 10,000,000 ticks per second this is 0.0001 ms per tick.
        double toMs = 1000.0 / Stopwatch.Frequency;
        long totalN = 0, totalTicks = 0, mainN = 0, mainTicks = 0;
        var sites = new Dictionary<string, object?>();
        for (int i = 0; i < SiteCount; i++)
        {
            long n = At(now.Counts, i) - At(since.Counts, i);
            // Sites with no calls in the interval are omitted from the breakdown.
            if (n == 0) continue;
            long t = At(now.Ticks, i) - At(since.Ticks, i);
            long mn = At(now.MainCounts, i) - At(since.MainCounts, i);
            long mt = At(now.MainTicks, i) - At(since.MainTicks, i);
            totalN += n;
            totalTicks += t;
            mainN += mn;
            mainTicks += mt;
            sites[((Site)i).ToString()] = new Dictionary<string, object?>
            {
                ["count"] = n, ["ms"] = Math.Round(t * toMs, 1),
                ["mainCount"] = mn, ["mainMs"] = Math.Round(mt * toMs, 1),
                ["peakMs"] = Math.Round(Interlocked.Read(ref PeakTicks[i]) * toMs, 2),
            };
        }
        return new Dictionary<string, object?>
        {
            ["count"] = totalN,
            ["ms"] = Math.Round(totalTicks * toMs, 1),
            ["mainCount"] = mainN,
            ["mainMs"] = Math.Round(mainTicks * toMs, 1),
            ["sites"] = sites,
        };
    }

    /// <summary>
    /// Null arrays belong to a default Snapshot and read as zero.
    /// </summary>
    private static long At(long[] values, int i) => values == null ? 0 : values[i];
    

    /// <summary>One line for the session log: total, main-thread share, the top sites.</summary>
    public static string Describe(Snapshot since, Snapshot until)
    {
        double toMs = 1000.0 / Stopwatch.Frequency;
        var parts = new List<(long Ticks, string Text)>();
        long totalN = 0, totalTicks = 0, mainTicks = 0;
        for (int i = 0; i < SiteCount; i++)
        {
            long n = At(until.Counts, i) - At(since.Counts, i);
            if (n == 0) continue;
            long t = At(until.Ticks, i) - At(since.Ticks, i);
            totalN += n;
            totalTicks += t;
            mainTicks += At(until.MainTicks, i) - At(since.MainTicks, i);
            parts.Add((t, $"{(Site)i} {n}x {t * toMs:0} ms"));
        }
        // Sorted by waited time, largest first; only the top three are named.
        parts.Sort((a, b) => b.Ticks.CompareTo(a.Ticks));
        var sb = new System.Text.StringBuilder($"{totalN} server sync(s), {totalTicks * toMs:0} ms waited ({mainTicks * toMs:0} ms on main)");
        for (int i = 0; i < parts.Count && i < 3; i++)
            sb.Append(i == 0 ? ": " : ", ").Append(parts[i].Text);
        return sb.ToString();
    }

    /// <summary>
    /// Serializes GPU uploads and enforces a bounded per-frame budget for upload work.
    /// The main thread runs its uploads inline; worker threads post requests that the
    /// main thread executes during idle frames while the worker waits.
    ///
    /// <para>Budget: 32 MiB per idle frame by default (see
    /// <see cref="Engine_ServerSyncs.EffectiveMaxUploadBytesPerFrame"/>).
    /// When the budget is exhausted, queued worker requests wait until a later frame
    /// resets it.</para>
    /// </summary>
    internal sealed class GpuUploadPacer : IDisposable
    {
        private readonly object _gpuUploadGate = new object();

        private readonly ConcurrentQueue<GpuUploadWorkItem> _workerUploads
            = new ConcurrentQueue<GpuUploadWorkItem>();

        private readonly ManualResetEventSlim _uploadAvailable
            = new ManualResetEventSlim(initialState: false);

        private int _mainThreadId = -1;
        private long _lastMainFrameTickMs;

        private bool _inDraw;

        private long _drawnFrame;

        private long _frameUploadBytes;

        private int _frameFenceWaiters;

        public bool LoadCoverActive { get; set; }

        public bool OnMainThread =>
            Environment.CurrentManagedThreadId == Volatile.Read(ref _mainThreadId);

        public long DrawnFrame => Interlocked.Read(ref _drawnFrame);

        public long FrameUploadBytes => Interlocked.Read(ref _frameUploadBytes);

        public int PendingWorkerUploads => _workerUploads.Count;

        public void MarkMainThread()
        {
            Volatile.Write(ref _mainThreadId, Environment.CurrentManagedThreadId);
            Volatile.Write(ref _lastMainFrameTickMs, Environment.TickCount64);
        }

        public void NotifyMainFrameTick()
        {
            Volatile.Write(ref _lastMainFrameTickMs, Environment.TickCount64);
        }

        public void MarkDrawBegin()
        {
            lock (_gpuUploadGate)
            {
                Volatile.Write(ref _inDraw, true);
            }
        }

        public void MarkDrawEnd()
        {
            lock (_gpuUploadGate)
            {
                Volatile.Write(ref _inDraw, false);
                Interlocked.Increment(ref _drawnFrame);
                // The byte budget resets here and again in BeginMainFrameUploadBudget, so either
                // call starts a fresh allowance.
                Interlocked.Exchange(ref _frameUploadBytes, 0L);
                Monitor.PulseAll(_gpuUploadGate);
            }
        }

        public bool WaitForNextDrawnFrame(int frames = 1, int timeoutMs = 100,
                                          Func<bool>? isCancelled = null)
        {
            // Requires positive frames and timeoutMs. The registered main thread always gets false
            // here without waiting.
            if (frames <= 0 || timeoutMs <= 0 || OnMainThread || Engine_RdHealth.IsDeviceLost)
                return false;
            if (isCancelled != null && isCancelled()) return false;

            long started = Stopwatch.GetTimestamp();
            // At 10,000,000 ticks per second, 100 ms is 1,000,000 ticks.
            long timeoutTicks = (long)(timeoutMs * (Stopwatch.Frequency / 1000.0));
            // The finally keeps this count balanced on every early return.
            Interlocked.Increment(ref _frameFenceWaiters);
            try
            {
                lock (_gpuUploadGate)
                {
                    // The target is read under the same gate that MarkDrawEnd holds while it
                    // increments, so no frame can end between reading the count and starting to
                    // wait. For example, drawn 10 and frames 2 gives target 12.
                    long target = Interlocked.Read(ref _drawnFrame) + frames;
                    while (Interlocked.Read(ref _drawnFrame) < target)
                    {
                        if (Engine_RdHealth.IsDeviceLost ||
                            (isCancelled != null && isCancelled()))
                            return false;
                        long elapsedTicks = Stopwatch.GetTimestamp() - started;
                        if (elapsedTicks >= timeoutTicks) return false;
                        int remainingMs = (int)Math.Ceiling(
                            (timeoutTicks - elapsedTicks) * 1000.0 / Stopwatch.Frequency);
                        if (remainingMs <= 0) return false;
                        // Waits in slices of at most 16 ms so cancellation and device loss are
                        // polled even when no draw end pulses the gate.
                        Monitor.Wait(_gpuUploadGate, Math.Min(16, remainingMs));
                    }
                    return true;
                }
            }
            finally { Interlocked.Decrement(ref _frameFenceWaiters); }
        }

        public void BeginMainFrameUploadBudget()
        {
            NotifyMainFrameTick();
            Interlocked.Exchange(ref _frameUploadBytes, 0L);
        }

        public int PumpWorkerGpuUploads(double budgetMs, bool waitForWorkers = false)
        {
            NotifyMainFrameTick();

            // Only the main thread drains worker requests — workers are the producers.
            // Before any main thread is registered, the caller drains directly.
            if (!OnMainThread && Volatile.Read(ref _mainThreadId) != -1) return 0;

            long started = Stopwatch.GetTimestamp();
            // The time budget is floored at 0.5 ms. Time is checked only after an item runs, so
            // one item can run even with budgetMs 0.
            long budgetTicks = (long)(Math.Max(0.5, budgetMs) * (Stopwatch.Frequency / 1000.0));

            // On device loss, queued items are cancelled instead of run, which releases their
            // blocked workers.
            if (Engine_RdHealth.IsDeviceLost)
            {
                while (_workerUploads.TryDequeue(out GpuUploadWorkItem? suppressed))
                    suppressed.Cancel();
                return 0;
            }

            int completed = 0;
            while (true)
            {
                // Peek before dequeue so that a break on an exhausted byte budget leaves the item
                // at the head for the next frame.
                if (!_workerUploads.TryPeek(out GpuUploadWorkItem? pending))
                {
                    // Queue empty: during load cover, optionally wait for workers to submit more.
                    if (!waitForWorkers || !LoadCoverActive)
                        break;
                    long limit = Engine_ServerSyncs.EffectiveMaxUploadBytesPerFrame(
                        LoadCoverActive, Peldelix.Textures.Engine_TextureUpload.IsD3D12Driver);
                    if (Interlocked.Read(ref _frameUploadBytes) >= limit)
                        break;
                    long elapsed = Stopwatch.GetTimestamp() - started;
                    if (elapsed >= budgetTicks)
                        break;
                    // The event is reset first and the queue is checked again, so an
                    // enqueue-and-set landing just after the peek is not lost. The wait is 1 ms at
                    // most so the byte and time checks run again soon.
                    _uploadAvailable.Reset();
                    if (_workerUploads.IsEmpty)
                    {
                        int remainingMs = (int)Math.Ceiling(
                            (budgetTicks - elapsed) * 1000.0 / Stopwatch.Frequency);
                        if (remainingMs <= 0)
                            break;
                        _uploadAvailable.Wait(Math.Min(1, remainingMs));
                    }
                    continue;
                }

                if (Engine_RdHealth.IsDeviceLost)
                {
                    while (_workerUploads.TryDequeue(out GpuUploadWorkItem? lost))
                        lost.Cancel();
                    break;
                }
                // A head item that is no longer pending is dropped without running.
                if (Volatile.Read(ref pending.State) != 0)
                {
                    _workerUploads.TryDequeue(out _);
                    continue;
                }

                long frameLimit = Engine_ServerSyncs.EffectiveMaxUploadBytesPerFrame(
                    LoadCoverActive, Peldelix.Textures.Engine_TextureUpload.IsD3D12Driver);
                long frameBytes = Interlocked.Read(ref _frameUploadBytes);

                // The budget is checked before an item runs, so one item can overshoot it. With 30
                // MiB used under a 32 MiB limit, a 24 MiB item still runs and the frame ends at 54
                // MiB.
                if (frameBytes >= frameLimit && frameBytes > 0L)
                    break; // idle-frame byte budget exhausted — wait for next frame

                if (_workerUploads.TryDequeue(out GpuUploadWorkItem? item))
                {
                    if (item.TryExecute(this))
                        completed++;
                    NotifyMainFrameTick();
                    if (Stopwatch.GetTimestamp() - started >= budgetTicks)
                        break;
                }
            }

            return completed;
        }

        public void RunGpuUpload(long estimatedBytes, Action action)
        {
            // Once the rendering device is lost, renderer work is skipped.
            if (Engine_RdHealth.IsDeviceLost)
            {
                Engine_RdHealth.NoteSuppressed();
                return;
            }

            // Every upload is charged at least 4096 bytes, so an estimate of 0 still uses budget.
            long bytes = Math.Max(4096, estimatedBytes);
            // Until a main thread is registered, every caller runs its upload inline on its own
            // thread.
            bool onMain = OnMainThread || Volatile.Read(ref _mainThreadId) == -1;

            if (onMain)
            {
                lock (_gpuUploadGate)
                {
                    // Device loss is checked again after taking the gate, because it may have
                    // happened while this thread was waiting for the lock.
                    if (Engine_RdHealth.IsDeviceLost)
                    {
                        Engine_RdHealth.NoteSuppressed();
                        return;
                    }
                    // Inline uploads are never refused for budget. Their bytes still count against
                    // the limit that stops worker drains in the same frame.
                    Interlocked.Add(ref _frameUploadBytes, bytes);
                    action();
                }
                return;
            }

            // Worker-thread path: submit to the queue and wait for main thread to execute.
            var workItem = new GpuUploadWorkItem(bytes, action);
            _workerUploads.Enqueue(workItem);
            _uploadAvailable.Set();
            // Blocks with no timeout until the main thread executes or cancels the item, or until
            // Reset cancels it.
            workItem.Done.Wait();
            workItem.Done.Dispose();

            if (workItem.Error != null)
                ExceptionDispatchInfo.Capture(workItem.Error).Throw();
        }

        public void Reset()
        {
            // With no main thread registered, the next upload from any thread runs inline.
            Volatile.Write(ref _mainThreadId, -1);
            LoadCoverActive = false;
            Interlocked.Exchange(ref _frameUploadBytes, 0L);
            _uploadAvailable.Reset();
            // Cancelling wakes every worker still blocked on a queued item.
            while (_workerUploads.TryDequeue(out GpuUploadWorkItem? item))
                item.Cancel();
        }

        public void Dispose()
        {
            Reset();
        }

        private sealed class GpuUploadWorkItem
        {
            public readonly long  Bytes;
            public readonly Action Action;
            public Exception?      Error;
            public int              State; // 0=pending, 1=executing, 2=done

            public readonly ManualResetEventSlim Done
                = new ManualResetEventSlim(initialState: false);

            public GpuUploadWorkItem(long bytes, Action action)
            {
                Bytes  = bytes;
                Action = action;
            }

            public bool TryExecute(GpuUploadPacer owner)
            {
                // Claims the item by moving it from pending to executing. A Cancel racing with
                // this fails its own 0→2 exchange, so only one of them ever sets Done.
                if (Interlocked.CompareExchange(ref State, 1, 0) != 0)
                    return false;
                if (Engine_RdHealth.IsDeviceLost)
                {
                    Engine_RdHealth.NoteSuppressed();
                    Volatile.Write(ref State, 2);
                    Done.Set();
                    return false;
                }

                try
                {
                    lock (owner._gpuUploadGate)
                    {
                        // Bytes are charged before the action runs, so a throwing upload still
                        // uses up budget.
                        Interlocked.Add(ref owner._frameUploadBytes, Bytes);
                        Action();
                    }
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
                finally
                {
                    Volatile.Write(ref State, 2);
                    Done.Set();
                }

                return true;
            }

            public void Cancel()
            {
                // Only a pending item is cancelled; one already executing finishes normally. Done
                // is set with no Error, so the waiting worker returns as if the upload had run.
                if (Interlocked.CompareExchange(ref State, 2, 0) == 0)
                    Done.Set();
            }
        }
    }
}
