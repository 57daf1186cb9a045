namespace Peldelix.Game;

/// <summary>
/// The per-frame effect spawn limit on a phone.
/// </summary>
public static class AndroidFxSpawns
{
    /// <summary>The override key: absent means the default, zero means off.</summary>
    public const string Key = "android_fx_spawns_per_frame";

    /// <summary>The phone's per-frame limit where the configuration sets none.</summary>
    public const int DefaultLimit = 16;

    /// <summary>
    /// The per-frame spawn limit for a package, read from its effective configuration: on a phone
    /// the configured value (the default where absent, never negative), anywhere else zero, which
    /// means unbounded.
    /// </summary>
    public static int Resolve(System.Collections.Generic.IReadOnlyDictionary<string, string> config, bool phone)
    {
        // A negative configured value clamps to zero, which turns the limit off rather than
        // refusing every spawn.
        return phone ? System.Math.Max(0, Peldelix.Core.Engine_PeldelixConfig.Int(config, Key, DefaultLimit)) : 0;
    }
}

/// <summary>
/// The queue that bounds how many effect spawns one walk admits. Spawns turned away wait in order
/// and get the first places of the next walk; a waiting spawn that is not asked for again in
/// <see cref="MissedWalksBeforeDrop"/> walks is dropped.
/// </summary>
public sealed class AndroidFxSpawnQueue
{
    public const int MissedWalksBeforeDrop = 3;

    /// <summary>
    /// Waiting keys, oldest first. Every key here has an entry in _missed and the reverse holds;
    /// EndWalk's lookup relies on that.
    /// </summary>
    private readonly System.Collections.Generic.List<uint> _order = new();
    /// <summary>
    /// For each waiting key, the walks in a row it went unasked.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<uint, int> _missed = new();
    /// <summary>
    /// Per-walk sets, emptied by BeginWalk.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<uint> _reserved = new();
    private readonly System.Collections.Generic.HashSet<uint> _asked = new();
    private readonly System.Collections.Generic.HashSet<uint> _admitted = new();

    private int _open;
    private int _openUsed;

    /// <summary>The spawns one walk admits; zero or less means unbounded.</summary>
    public int Limit { get; set; }

    public int Waiting => _order.Count;

    public long Deferred { get; private set; }

    public bool IsWaiting(uint key) => _missed.ContainsKey(key);

    public void BeginWalk()
    {
        _asked.Clear();
        _admitted.Clear();
        _reserved.Clear();
        _openUsed = 0;

        if (Limit <= 0)
        {
            _open = int.MaxValue;
            return;
        }

        // The longest-waiting spawns hold their places first; the rest of the limit is open.
        var reserved = System.Math.Min(Limit, _order.Count);
        for (var index = 0; index < reserved; index++)
        {
            _reserved.Add(_order[index]);
        }

        // Limit 16 with 5 waiting reserves those 5 and leaves 11 open places; with 20 waiting, the
        // first 16 are reserved and none are open. A reserved key that is never asked leaves its
        // place unused for the walk.
        _open = Limit - reserved;
    }

    public bool TryAdmit(uint key)
    {
        if (Limit <= 0)
        {
            // Lifting the limit drops every waiting spawn at the first ask, since all are admitted
            // from then on.
            if (_missed.Count != 0)
            {
                Clear();
            }

            return true;
        }

        // A key asked again in the same walk after being admitted passes without taking another
        // place. One refused earlier in the walk goes through the checks again.
        if (!_asked.Add(key) && _admitted.Contains(key))
        {
            return true;
        }

        if (_reserved.Remove(key))
        {
            // Admission takes the key out of the wait, so it is neither reserved nor aged again.
            Forget(key);
            _admitted.Add(key);
            return true;
        }

        // A waiting key that was not reserved may not take an open place, so it cannot pass spawns
        // queued ahead of it.
        if (!_missed.ContainsKey(key) && _openUsed < _open)
        {
            _openUsed++;
            _admitted.Add(key);
            return true;
        }

        // A new refusal joins the end of the wait. A key already waiting keeps its place, and its
        // miss count restarts at zero.
        if (_missed.TryAdd(key, 0))
        {
            _order.Add(key);
        }
        else
        {
            _missed[key] = 0;
        }

        // Counts every refusal, repeats included; Clear does not reset it.
        Deferred++;
        return false;
    }

    public void EndWalk()
    {
        if (_order.Count == 0)
        {
            return;
        }

        _order.RemoveAll(key =>
        {
            // Keys asked this walk keep their count, which their refusal already set to zero.
            if (_asked.Contains(key))
            {
                return false;
            }

            // A key refused in walk 1 and unasked in walks 2, 3 and 4 reaches 1, 2, then 3, and is
            // dropped at the end of walk 4.
            var missed = _missed[key] + 1;
            if (missed < MissedWalksBeforeDrop)
            {
                _missed[key] = missed;
                return false;
            }

            _missed.Remove(key);
            return true;
        });
    }

    /// <summary>
    /// Leaves Limit, Deferred and the open-place counts as they are.
    /// </summary>
    public void Clear()
    {
        _order.Clear();
        _missed.Clear();
        _reserved.Clear();
        _asked.Clear();
        _admitted.Clear();
    }

    private void Forget(uint key)
    {
        if (_missed.Remove(key))
        {
            _order.Remove(key);
        }
    }
}

/// <summary>
/// The memory release a level's load pays on Android: read <c>android_memory_release</c> once when
/// a level's load begins, and collect when the managed heap has grown by 200 MB since the last
/// collection and at least three seconds have passed; with a ceiling configured, only once the heap
/// reaches it or headroom falls under the floor.
/// </summary>
public static class AndroidMemoryRelease
{
    public const string Key = "android_memory_release";

    /// <summary>The heap growth after which the load collects.</summary>
    public const long LoadStepBytes = 200L * 1024 * 1024;

    /// <summary>The least time between two of the load's collections.</summary>
    public const double LoadCollectionGapSeconds = 3.0;

    /// <summary>
    /// The optional collection policy's thread-placement key: where it is <c>on</c>, each
    /// collection this controller makes runs on a thread of its own that the guest placement
    /// positions.
    /// </summary>
    public const string BigCoreThreadKey = "android_gc_big_core_thread";

    /// <summary>
    /// The optional policy's collection-mode key: where it is <c>on</c> the collection is
    /// requested without blocking.
    /// </summary>
    public const string NonBlockingKey = "android_gc_nonblocking";

    /// <summary>
    /// The optional policy's ceiling key, in megabytes: where it is a positive number the
    /// controller collects only once the managed heap reaches it or headroom falls under the floor.
    /// </summary>
    public const string CeilingKey = "android_gc_load_ceiling_mb";

    /// <summary>The headroom under which a ceiling policy collects anyway.</summary>
    public const long LoadHeadroomFloorBytes = 1200L * 1024 * 1024;

    /// <summary>
    /// Total memory under which a device is low-RAM: 7,168 MB.
    /// </summary>
    public const long LowRamKilobytes = 7340032;

    /// <summary>
    /// The override key: <c>auto</c> (the default), <c>on</c> or <c>off</c>.
    /// </summary>
    public const string LowRamModeKey = "android_low_ram_mode";

    /// <summary>The source texture budget of a low-RAM load, in megabytes.</summary>
    public const int LowRamHeroSourceMegabytes = 32;

    /// <summary>
    /// -1 means no load is being tracked; the first PumpLoad(true) of a load sets it.
    /// </summary>
    private static long _loadBaseline = -1L;
    private static long _loadChecked;
    private static long _loadCollected;
    private static bool _loadWanted;
    private static LoadPlan _loadPlan;
    private static int _loadStepsPassed;
    private static long _loadLowestHeadroom;
    /// <summary>
    /// The last collection requested; PumpLoad asks for no other until it completes.
    /// </summary>
    private static System.Threading.Tasks.Task _loadCollection;

    /// <summary>One level build's memory-release policy.</summary>
    public readonly record struct LoadPlan(bool BigCoreThread, bool NonBlocking, long CeilingBytes)
    {
        public bool Any => BigCoreThread || NonBlocking || CeilingBytes > 0;
    }

    /// <summary>The plan a configuration carries; absent keys are the defaults (no policy).</summary>
    public static LoadPlan LoadPlanFrom(System.Collections.Generic.IReadOnlyDictionary<string, string> values)
    {
        // Converts megabytes to bytes, widened to long before the shift: 3072 becomes
        // 3,221,225,472. Zero or a negative value means no ceiling.
        return new LoadPlan(
            Peldelix.Core.Engine_PeldelixConfig.Bool(values, BigCoreThreadKey, false),
            Peldelix.Core.Engine_PeldelixConfig.Bool(values, NonBlockingKey, false),
            System.Math.Max(0L, Peldelix.Core.Engine_PeldelixConfig.Int(values, CeilingKey, 0)) << 20);
    }

    private static LoadPlan ReadLoadPlan()
    {
        try
        {
            return LoadPlanFrom(Peldelix.Core.Engine_PeldelixConfig.Read(out var _));
        }
        catch (System.Exception)
        {
            // An unreadable configuration gives the default plan, which carries no policy.
            return default;
        }
    }

    public static void PumpLoad(bool loading)
    {
        if (!loading)
        {
            if (_loadBaseline >= 0 && _loadPlan.CeilingBytes > 0)
            {
                Godot.GD.Print($"[memory-release] level build: {_loadStepsPassed} step(s) under the {_loadPlan.CeilingBytes >> 20} MB ceiling passed without a collection, " +
                    $"lowest headroom read {(_loadLowestHeadroom == long.MaxValue ? "none" : $"{_loadLowestHeadroom >> 20} MB")}");
            }
            // Resetting lets the next load take a fresh baseline and re-read the configuration.
            _loadBaseline = -1L;
            return;
        }
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The first call of a load only records the baseline and reads the settings once; it never
        // collects.
        if (_loadBaseline < 0)
        {
            _loadBaseline = System.GC.GetTotalMemory(false);
            _loadCollected = _loadChecked = now;
            _loadWanted = Wanted();
            _loadPlan = ReadLoadPlan();
            _loadStepsPassed = 0;
            _loadLowestHeadroom = long.MaxValue;
            if (_loadPlan.Any)
            {
                Godot.GD.Print($"[memory-release] level build plan: {_loadPlan}");
            }
            return;
        }
        // Nothing runs where the release is unwanted, and a collection still in flight from the
        // last check waits before the next one is asked, so requests cannot pile up.
        if (!_loadWanted || _loadCollection is { IsCompleted: false })
        {
            return;
        }
        // At most one check per second, since Frequency ticks make one second.
        if (now - _loadChecked < System.Diagnostics.Stopwatch.Frequency)
        {
            return;
        }
        // The check clock advances on every check, whether or not it collects.
        _loadChecked = now;
        var managed = System.GC.GetTotalMemory(false);
        var sinceCollection = (double)(now - _loadCollected) / System.Diagnostics.Stopwatch.Frequency;
        // A heap that shrank on its own earns the step again.
        if (managed < _loadBaseline)
        {
            _loadBaseline = managed;
        }
        // With a baseline of 500 MB, a heap of 700 MB and 3 s since the last request, it collects;
        // at 699 MB or 2.9 s it waits.
        if (!ShouldCollect(managed, _loadBaseline, sinceCollection))
        {
            return;
        }
        if (_loadPlan.CeilingBytes > 0)
        {
            // With a ceiling, a step only collects once the heap reaches it or headroom runs low.
            var headroom = ReadHeadroomBytes();
            // -1 means unreadable. It is kept out of the lowest reading but still counts as under
            // the floor in NearLimit, so an unreadable headroom makes every step collect.
            if (headroom >= 0)
            {
                _loadLowestHeadroom = System.Math.Min(_loadLowestHeadroom, headroom);
            }
            if (!NearLimit(managed, _loadPlan.CeilingBytes, headroom))
            {
                _loadStepsPassed++;
                return;
            }
        }
        // The gap runs from the request, not from when the collection ends.
        _loadCollected = now;
        // The task captures this copy, so the next load's plan cannot alter a collection already
        // running.
        var plan = _loadPlan;
        _loadCollection = plan.BigCoreThread ? RunOnBigCoreThread(plan, managed) : System.Threading.Tasks.Task.Run(() => CollectForLoad(plan, managed, string.Empty));
    }

    private static void CollectForLoad(LoadPlan plan, long managed, string placed)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        if (plan.NonBlocking)
        {
            // A non-blocking request returns before the heap is known to shrink. The baseline
            // therefore becomes the size at the request, and the next step counts from there.
            System.GC.Collect(2, System.GCCollectionMode.Forced, false, false);
            System.Threading.Volatile.Write(ref _loadBaseline, managed);
            Godot.GD.Print($"[memory-release] level build: background collection asked for at {managed >> 20} MB, " +
                $"call took {System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms{placed}");
            return;
        }
        System.GC.Collect(2, System.GCCollectionMode.Forced, true, false);
        var released = System.GC.GetTotalMemory(false);
        // The blocking collection has finished here, so the baseline is the heap actually left.
        System.Threading.Volatile.Write(ref _loadBaseline, released);
        Godot.GD.Print($"[memory-release] level build: collected {managed >> 20} -> {released >> 20} MB live in " +
            $"{System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms{placed}");
    }

    /// <summary>
    /// The collection on a thread of its own, placed by the guest placement. The thread completes
    /// the task when it finishes, whatever else succeeded.
    /// </summary>
    private static System.Threading.Tasks.Task RunOnBigCoreThread(LoadPlan plan, long managed)
    {
        var done = new System.Threading.Tasks.TaskCompletionSource();
        var thread = new System.Threading.Thread(() =>
        {
            try
            {
                var placement = Peldelix.AndroidRuntime.AndroidGuestPlacement.PlaceLoadCollectionThread(plan.NonBlocking);
                CollectForLoad(plan, managed, $" ({placement}, began on cpu{System.Threading.Thread.GetCurrentProcessorId()})");
            }
            catch (System.Exception error)
            {
                Godot.GD.Print($"[memory-release] level build: the collection thread failed: {error.Message}");
            }
            finally
            {
                // Completing in finally keeps a failed thread from leaving _loadCollection
                // incomplete. An incomplete task would stop every later collection, since PumpLoad
                // waits on it.
                done.SetResult();
            }
        })
        {
            // A background thread does not keep the process alive.
            IsBackground = true,
            Name = "peldelix-load-gc",
        };
        thread.Start();
        return done.Task;
    }

    /// <summary>Whether the heap has grown by a step and the pacing floor has passed.</summary>
    public static bool ShouldCollect(long managed, long baseline, double sinceCollection) =>
        managed - baseline >= LoadStepBytes && sinceCollection >= LoadCollectionGapSeconds;

    /// <summary>Whether a ceiling policy collects: the heap reached the ceiling or headroom is under the floor.</summary>
    public static bool NearLimit(long managed, long ceiling, long headroom) =>
        managed >= ceiling || headroom < LoadHeadroomFloorBytes;

    /// <summary>Headroom in bytes from /proc/meminfo's MemAvailable and SwapFree, converted from their kB units.</summary>
    public static long HeadroomBytes(string meminfo)
    {
        var available = MeminfoKilobytes(meminfo, "MemAvailable:");
        // A missing or zero MemAvailable gives -1 (unknown), and a missing SwapFree adds nothing.
        // For example, 2,000,000 kB plus 500,000 kB gives 2,560,000,000 bytes.
        return available <= 0 ? -1 : (available + MeminfoKilobytes(meminfo, "SwapFree:")) * 1024L;
    }

    private static long ReadHeadroomBytes()
    {
        try
        {
            return HeadroomBytes(System.IO.File.ReadAllText("/proc/meminfo"));
        }
        catch (System.Exception)
        {
            return -1L;
        }
    }

    /// <summary>
    /// Drops the CPU copies of every mesh under a region, each mesh once, and logs what the walk
    /// cost.
    /// </summary>
    public static void ForgetMeshCopies(Godot.Node region)
    {
        if (!Wanted())
        {
            return;
        }
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        // Uses an explicit stack, so deep trees cannot overflow the call stack.
        var stack = new System.Collections.Generic.Stack<Godot.Node>();
        var forgotten = new System.Collections.Generic.HashSet<ulong>();
        stack.Push(region);
        var visited = 0;
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            visited++;
            var mesh = node switch
            {
                Godot.MeshInstance3D plain => plain.Mesh,
                Godot.MultiMeshInstance3D multi => multi.Multimesh?.Mesh,
                _ => null,
            };
            // A mesh shared between nodes is keyed by instance id and forgotten once.
            if (mesh is not null && forgotten.Add(mesh.GetInstanceId()))
            {
                Peldelix.Models.Engine_MdlSurfaceArrays.Forget(mesh);
            }
            // Internal children are not walked.
            var children = node.GetChildCount(false);
            for (var index = 0; index < children; index++)
            {
                stack.Push(node.GetChild(index, false));
            }
        }
        Godot.GD.Print($"[memory-release] dropped the CPU copies of {forgotten.Count} mesh(es) across {visited} node(s) in " +
            $"{System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds:0} ms");
    }

    /// <summary>
    /// Resolves one cloth part's mesh, releasing its CPU copies at once where the release runs.
    /// </summary>
    public static Godot.ArrayMesh ResolveClothPart(string path)
    {
        var mesh = Peldelix.Level.Engine_PropStreamer.Resolve(path);
        // ForgetsClothParts is decided once per process; later configuration changes do not reach
        // it.
        if (mesh is not null && ForgetsClothParts.Value)
        {
            Peldelix.Models.Engine_MdlSurfaceArrays.Forget(mesh);
        }
        return mesh;
    }

    /// <summary>Where the release runs: Android, and the configuration says yes (default yes).</summary>
    private static readonly System.Lazy<bool> ForgetsClothParts = new(() => Peldelix.Core.Engine_Platform.IsAndroid && Wanted());

    private static readonly System.Lazy<bool> LowRam = new(ReadLowRamMode);

    /// <summary>
    /// The low-memory tier, resolved once per process.
    /// </summary>
    public static bool LowRamMode => LowRam.Value;

    /// <summary>Whether level animators keep one clip: on Android.</summary>
    public static bool LevelAnimatorOneClip => Peldelix.Core.Engine_Platform.IsAndroid;

    /// <summary>
    /// Resolves the tier from <c>android_low_ram_mode</c> — on, off or auto (the default, and
    /// the fallback for anything else) — against the device's total memory.
    /// </summary>
    private static bool ReadLowRamMode()
    {
        // Off Android the configuration is never read.
        if (!Peldelix.Core.Engine_Platform.IsAndroid)
        {
            return false;
        }
        var mode = "auto";
        try
        {
            if (Peldelix.Core.Engine_PeldelixConfig.Read(out var _).TryGetValue(LowRamModeKey, out var value) && value is not null)
            {
                // Trimmed and lowercased, so " On " means on.
                mode = value.Trim().ToLowerInvariant();
            }
        }
        catch (System.Exception)
        {
            // A damaged configuration stays auto.
        }
        var phone = LowRamPhone();
        var result = ResolveLowRamMode(mode, phone);
        Godot.GD.Print($"[memory-release] low-memory tier {(result ? "on" : "off")} ({LowRamModeKey} = {mode})");
        return result;
    }

    /// <summary>
    /// The override's rule: on and off are literal, anything else (auto included) is
    /// memory-decided.
    /// </summary>
    public static bool ResolveLowRamMode(string mode, bool lowRamPhone) =>
        mode == "on" || (mode != "off" && lowRamPhone);

    /// <summary>
    /// Whether this device has less total memory than <see cref="LowRamKilobytes"/>, read from
    /// /proc/meminfo's MemTotal; a device whose memory is unreadable is not low-RAM.
    /// </summary>
    public static bool LowRamPhone()
    {
        try
        {
            var kilobytes = MemTotalKilobytes(System.IO.File.ReadAllText("/proc/meminfo"));
            // Zero (no readable MemTotal) is not low-RAM. For example, 5,800,000 kB is low-RAM,
            // but exactly 7,340,032 kB is not.
            return kilobytes > 0 && kilobytes < LowRamKilobytes;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    public static long MemTotalKilobytes(string meminfo) => MeminfoKilobytes(meminfo, "MemTotal:");

    private static long MeminfoKilobytes(string meminfo, string field)
    {
        foreach (var memLine in meminfo.Split('\n'))
        {
            // The colon in the field name keeps a longer name with the same start from matching;
            // the first matching line wins.
            if (memLine.StartsWith(field, System.StringComparison.Ordinal))
            {
                // Splitting on whitespace puts the number second and the "kB" unit third, and the
                // unit is ignored.
                var parts = memLine.Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries);
                return parts.Length > 1 && long.TryParse(parts[1], out var kilobytes) ? kilobytes : 0L;
            }
        }
        return 0L;
    }

    /// <summary>Whether the release runs at all (default yes; no means opt out).</summary>
    public static bool Wanted()
    {
        try
        {
            // Reads the configuration on every call.
            return Peldelix.Core.Engine_PeldelixConfig.Bool(Peldelix.Core.Engine_PeldelixConfig.Read(out var _), Key, true);
        }
        catch (System.Exception)
        {
            // A damaged configuration keeps the release on.
            return true;
        }
    }
}
