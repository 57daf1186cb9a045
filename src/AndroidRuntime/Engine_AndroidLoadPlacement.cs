/*
 * While the holding callback reports a world build, a background thread pins worker-named threads
 * to the faster cores, and the main thread too in workers_main mode. It polls every
 * PollMilliseconds and rescans /proc/self/task every RescanMilliseconds during a hold so that new
 * threads are caught. When the hold ends it restores affinities from LoadHoldLedger, which records
 * each thread's earlier mask and the mask it was given. The ledger restores a thread only if that
 * thread still has the mask placement left it. A permission error from sched_setaffinity stops the
 * thread for good.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Godot;
using Peldelix.Core;
using Environment = System.Environment;

namespace Peldelix.AndroidRuntime;

internal sealed class AndroidLoadPlacement
{
    public const string Key = "android_load_big_cores";
    public const string Off = "off";
    public const string Workers = "workers";
    public const string WorkersAndMain = "workers_main";

    /// <summary>
    /// HoldCpus returns an empty array below this count, and Start then turns placement off.
    /// </summary>
    public const int MinFasterCpus = 3;

    public const int PollMilliseconds = 200;
    public const int RescanMilliseconds = 1000;

    private const string TaskDir = "/proc/self/task";

    /// <summary>
    /// _hold is the mask of hold cores built from the CPU list by MaskOf.
    /// </summary>
    private readonly ulong[] _hold;
    private readonly bool _main;
    private readonly int _mainTid;
    private readonly Func<bool> _holding;
    private readonly string _cpus;
    /// <summary>
    /// Each buffer holds 16 ulongs, which is 1024 CPU bits or 128 bytes, the size MaskBytes passes
    /// to the affinity calls.
    /// </summary>
    private readonly ulong[] _current = new ulong[16];
    private readonly ulong[] _wanted = new ulong[16];
    private readonly ulong[] _placed = new ulong[16];
    private readonly byte[] _comm = new byte[32];
    /// <summary>
    /// Thread ids found in the latest scan; Forget drops ledger entries for any thread not in this
    /// set.
    /// </summary>
    private readonly HashSet<int> _seen = new();
    private readonly LoadHoldLedger _ledger;
    private bool _refused;
    private bool _deferLogged;
    private bool _scanErrorLogged;
    private int _holds;
    private int _moved;
    private int _restored;
    /// <summary>
    /// Report reads this field, and it can run on a different thread from Run.
    /// </summary>
    private volatile string _last = "not yet";

    private static ReadOnlySpan<byte> ThreadDash => "Thread-"u8;
    private static ReadOnlySpan<byte> WorkerThread => "WorkerThread"u8;
    private static ReadOnlySpan<byte> DotNet => ".NET"u8;

    internal AndroidLoadPlacement(ulong[] hold, ulong[] all, bool main, int mainTid, Func<bool> holding, string cpus)
    {
        _hold = hold; _main = main; _mainTid = mainTid; _holding = holding; _cpus = cpus;
        _ledger = new LoadHoldLedger(hold, all);
    }

    /// <summary>
    /// "true" and "1" select workers, and any unknown value selects off. Example: "Workers_Main"
    /// lowercases to workers_main.
    /// </summary>
    public static string Mode(IReadOnlyDictionary<string, string>? values) =>
        Engine_PeldelixConfig.String(values, Key, Off).ToLowerInvariant() switch
        {
            Workers or "true" or "1" => Workers,
            WorkersAndMain => WorkersAndMain,
            _ => Off,
        };

    public static int[] HoldCpus(IReadOnlyDictionary<int, long> maxFrequencies, IReadOnlyCollection<int> exclude)
    {
        List<int> cpus = new();
        foreach (int cpu in AndroidGuestPlacement.FasterCpus(maxFrequencies))
        {
            bool ex = false;
            // Example: with faster CPUs 4 to 7 and CPU 7 excluded, the result is 4, 5 and 6, which
            // is enough; excluding two of the four leaves two, so the result is empty.
            foreach (int e in exclude) ex |= e == cpu;
            if (!ex) cpus.Add(cpu);
        }
        return cpus.Count >= MinFasterCpus ? cpus.ToArray() : Array.Empty<int>();
    }

    public static bool IsWorker(ReadOnlySpan<byte> comm)
    {
        if (comm.StartsWith(ThreadDash))
        {
            // "Thread-" alone or "Thread-x" is not a worker; "Thread-12" is.
            if (comm.Length <= ThreadDash.Length) return false;
            byte tail = comm[ThreadDash.Length];
            return tail is >= (byte)'0' and <= (byte)'9';
        }
        return comm.StartsWith(WorkerThread) || comm.StartsWith(DotNet);
    }

    public static string CpusAllowedList(string status)
    {
        foreach (string line in status.Split('\n'))
            if (line.StartsWith("Cpus_allowed_list:", StringComparison.Ordinal)) return line["Cpus_allowed_list:".Length..].Trim();
        return string.Empty;
    }

    public static AndroidLoadPlacement? Start(IReadOnlyDictionary<string, string>? values, Func<bool> holding)
    {
        string mode = Mode(values);
        if (!Engine_Platform.IsAndroid || mode == Off) return null;
        Dictionary<int, long> frequencies = AndroidGuestPlacement.ReadMaxFrequencies();
        // When the config asks to keep off prime cores, those cores are removed from the hold set.
        IReadOnlyCollection<int> exclude = AndroidGuestPlacement.OffPrimeConfigured(values)
            ? AndroidGuestPlacement.PrimeCpus(frequencies) : Array.Empty<int>();
        int[] hold = HoldCpus(frequencies, exclude);
        if (hold.Length == 0)
        {
            GD.Print($"[android] load placement: fewer than {MinFasterCpus} faster cores here; threads stay where the scheduler puts them");
            return null;
        }
        AndroidLoadPlacement placement = new(AndroidGuestPlacement.MaskOf(hold), AndroidGuestPlacement.MaskOf(frequencies.Keys),
            mode == WorkersAndMain, AndroidGuestPlacement.GetTid(), holding, AndroidGuestPlacement.Describe(hold));
        // Background, so this never-ending poll loop does not keep the process alive.
        new Thread(placement.Run) { IsBackground = true, Name = "peldelix-load-place" }.Start();
        GD.Print($"[android] load placement: {mode} on {placement._cpus} while a world build holds ({Key})");
        return placement;
    }

    public object Report() => new { cpus = _cpus, main = _main, holds = Volatile.Read(ref _holds), threadsMoved = Volatile.Read(ref _moved), restored = Volatile.Read(ref _restored), refused = _refused, last = _last };

    private void Run()
    {
        bool wasHolding = false;
        long lastScan = 0;
        // The loop ends only after NoteRefusal sets _refused.
        while (!_refused)
        {
            bool holding = _holding();
            long now = Environment.TickCount64;
            try
            {
                // Scans on the first poll of a hold, then again at most once per
                // RescanMilliseconds.
                if (holding && (!wasHolding || now - lastScan >= RescanMilliseconds))
                {
                    if (!wasHolding) Interlocked.Increment(ref _holds);
                    int placed = PlaceOnce();
                    if (!wasHolding) { _last = $"hold {_holds}: {placed} thread(s) on {_cpus}"; GD.Print($"[android] load placement: {placed} thread(s) on {_cpus}; {DescribeCpuset()}"); }
                    lastScan = now;
                }
                else if (!holding && wasHolding)
                {
                    // The count is read before RestoreOnce clears the ledger.
                    int placed = _ledger.Count;
                    int back = RestoreOnce();
                    _last = $"hold {_holds} ended: {back} of {placed} thread(s) given back";
                    GD.Print($"[android] load placement: hold ended, gave back {back} thread(s) of {placed} placed");
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged; later failures retry silently on every poll.
                if (!_scanErrorLogged) GD.Print("[android] load placement scan failed: " + e.Message);
                _scanErrorLogged = true;
            }
            wasHolding = holding;
            Thread.Sleep(PollMilliseconds);
        }
    }

    internal int PlaceOnce()
    {
        int placed = 0;
        _seen.Clear();
        foreach (string dir in Directory.EnumerateDirectories(TaskDir))
        {
            if (_refused) break;
            // Skips entries whose name is not a thread id.
            if (!int.TryParse(Path.GetFileName(dir), out int tid)) continue;
            if (!AndroidGuestPlacement.ReadComm(dir, _comm, out int length)) continue;
            _seen.Add(tid);
            // Only worker-named threads, plus the main thread in workers_main mode, are
            // candidates.
            if (!IsWorker(_comm.AsSpan(0, length)) && !(_main && tid == _mainTid)) continue;
            if (AndroidGuestPlacement.SchedGetAffinity(tid, MaskBytes, _current) != 0) continue;
            // Enter returns false when the thread already runs only on hold cores.
            if (!_ledger.Enter(tid, _current, _wanted)) continue;
            if (AndroidGuestPlacement.SchedSetAffinity(tid, MaskBytes, _wanted) != 0)
            {
                NoteRefusal(tid, Marshal.GetLastPInvokeError());
                continue;
            }
            // Records the mask the kernel reports after the set, falling back to the requested one
            // if the read fails.
            _ledger.Entered(tid, _current, AndroidGuestPlacement.SchedGetAffinity(tid, MaskBytes, _placed) == 0 ? _placed : _wanted);
            placed++;
        }
        _ledger.Forget(_seen);
        Interlocked.Add(ref _moved, placed);
        return placed;
    }

    internal int RestoreOnce()
    {
        int restored = 0;
        foreach (string dir in Directory.EnumerateDirectories(TaskDir))
        {
            if (!int.TryParse(Path.GetFileName(dir), out int tid)) continue;
            if (!AndroidGuestPlacement.ReadComm(dir, _comm, out int length)) continue;
            // Threads that IsGameThread matches are never given back here.
            if (AndroidGuestPlacement.IsGameThread(_comm.AsSpan(0, length))) continue;
            if (AndroidGuestPlacement.SchedGetAffinity(tid, MaskBytes, _current) != 0) continue;
            // A thread whose mask changed since it was placed is left alone.
            if (!_ledger.Leave(tid, _current, _wanted)) continue;
            if (AndroidGuestPlacement.SchedSetAffinity(tid, MaskBytes, _wanted) != 0) continue;
            restored++;
        }
        // The ledger is emptied even for threads that could not be restored, so the next hold
        // starts fresh.
        _ledger.Clear();
        Interlocked.Add(ref _restored, restored);
        return restored;
    }

    private static nint MaskBytes => 128;

    private void NoteRefusal(int tid, int error)
    {
        // Permission errors stop all placement; ESRCH is ignored, and any other error is logged
        // once and retried.
        if (error is 1 or 13) // EPERM or EACCES
        {
            GD.Print($"[android] load placement: sched_setaffinity {_cpus} refused (errno {error}); stopped");
            _last = $"sched_setaffinity refused (errno {error})";
            _refused = true;
        }
        else if (error != 3 && !_deferLogged) // 3 is ESRCH: the thread exited between scan and set
        {
            _deferLogged = true;
            GD.Print($"[android] load placement: thread {tid}: sched_setaffinity {_cpus} not taken now (errno {error}); {DescribeCpuset()}; trying again each scan (further deferrals unlogged)");
        }
    }

    private string DescribeCpuset()
    {
        try
        {
            string taskDir = $"{TaskDir}/{_mainTid}";
            string set = File.ReadAllText(taskDir + "/cpuset").Trim();
            string allowed = CpusAllowedList(File.ReadAllText(taskDir + "/status"));
            string cpus = "/dev/cpuset" + set + "/cpus";
            // The cpuset file's contents are appended only when that path exists.
            return "main thread in cpuset " + set + ", allowed " + allowed + (File.Exists(cpus) ? ", the cpuset has " + File.ReadAllText(cpus).Trim() : string.Empty);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return "cpuset unreadable"; }
    }
}

internal sealed class LoadHoldLedger
{
    private readonly ulong[] _hold;
    private readonly ulong[] _all;
    private readonly Dictionary<int, (ulong[] All, ulong[] Hold)> _threads = new();

    public LoadHoldLedger(ulong[] hold, ulong[] all)
    {
        _hold = hold;
        _all = all;
    }

    public int Count => _threads.Count;

    /// <summary>
    /// Example with hold cores 4 to 7 (0xF0). Current 0xFF gives wanted 0xF0 and true. Current 0x0F
    /// has no hold core, so wanted becomes the whole hold mask. Current 0x30 lies inside the hold
    /// cores, so it returns false.
    /// </summary>
    public bool Enter(int tid, ReadOnlySpan<ulong> current, Span<ulong> wanted)
    {
        bool outside = false, any = false;
        for (int i = 0; i < wanted.Length; i++)
        {
            ulong word = i < current.Length ? current[i] : 0;
            ulong hold = i < _hold.Length ? _hold[i] : 0;
            outside |= (word & ~hold) != 0;
            wanted[i] = word & hold;
            any |= wanted[i] != 0;
        }
        if (!outside)
        {
            // A thread already exactly on the hold mask is recorded with the all-cores mask, so
            // RestoreOnce can hand it every core back.
            if (!_threads.ContainsKey(tid) && current.SequenceEqual(_hold)) _threads[tid] = ((ulong[])_all.Clone(), (ulong[])_hold.Clone());
            return false;
        }
        if (!any) _hold.AsSpan().CopyTo(wanted);
        return true;
    }

    public void Entered(int tid, ReadOnlySpan<ulong> before, ReadOnlySpan<ulong> placed)
    {
        // A thread placed again keeps its first recorded mask, not the mask it had between scans.
        ulong[]? all = _threads.TryGetValue(tid, out var kept) ? kept.All : before.ToArray();
        _threads[tid] = (all, placed.ToArray());
    }

    public bool Leave(int tid, ReadOnlySpan<ulong> current, Span<ulong> restore)
    {
        if (_threads.TryGetValue(tid, out var kept))
        {
            if (!current.SequenceEqual(kept.Hold)) return false;
            kept.All.AsSpan().CopyTo(restore);
            return true;
        }
        // An untracked thread exactly on the hold mask also gets all cores back.
        if (!current.SequenceEqual(_hold)) return false;
        _all.AsSpan().CopyTo(restore);
        return true;
    }

    public void Forget(HashSet<int> alive)
    {
        List<int>? gone = null;
        foreach (int tid in _threads.Keys) if (!alive.Contains(tid)) (gone ??= new()).Add(tid);
        if (gone == null) return;
        foreach (int tid in gone) _threads.Remove(tid);
    }

    public void Clear() => _threads.Clear();
}
