using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Godot;
using Peldelix.Core;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.AndroidRuntime;

// On an Android phone whose fastest cores form a cluster of their own, as
// found in cpufreq, this class does three things. It pins the guest's
// GameThread onto those cores. It keeps the guest's other threads off them.
// Optionally, it follows the highest ceiling as the ceilings change. The
// pin is gated by android_guest_prime_core. Keeping the other threads off
// is gated by android_host_off_prime, which is on by default.
//
// On a phone whose cpufreq shows one cluster there are no faster cores to
// find and nothing is placed.
internal sealed class AndroidGuestPlacement
{
    public const string Key = "android_guest_prime_core";
    public const string FollowCeilingKey = "android_guest_core_follow_ceiling";
    /// <summary>
    /// Keeps the guest's threads other than the GameThread off the fastest
    /// cores. On unless set off.
    /// </summary>
    public const string OffPrimeKey = "android_host_off_prime";
    public const string GameThreadPrefix = "GameThread";
    public const int Nice = -10;
    public const int ScanMilliseconds = 2000;
    internal const string TaskRoot = "/proc/self/task";

    private const string CpuRoot = "/sys/devices/system/cpu";

    private const int PrioProcess = 0;
    private const int PrSetName = 15;

    [DllImport("libc", EntryPoint = "sched_setaffinity", SetLastError = true)]
    internal static extern int SchedSetAffinity(int tid, nint size, ulong[] mask);

    [DllImport("libc", EntryPoint = "sched_getaffinity", SetLastError = true)]
    internal static extern int SchedGetAffinity(int tid, nint size, [Out] ulong[] mask);

    [DllImport("libc", EntryPoint = "setpriority", SetLastError = true)]
    private static extern int SetPriority(int which, uint who, int prio);

    [DllImport("libc", EntryPoint = "gettid")]
    internal static extern int GetTid();

    [DllImport("libc", EntryPoint = "prctl", SetLastError = true)]
    private static extern int Prctl(
        int option, byte[] name, nint arg3, nint arg4, nint arg5);

    internal const int Eperm = 1;
    internal const int Esrch = 3;
    internal const int Eacces = 13;
    // 1024 CPUs: 16 words of 64 bits, 128 bytes to the kernel
    internal const int CpuSetWords = 16;
    private static readonly byte[] GameThreadBytes =
        Encoding.ASCII.GetBytes(GameThreadPrefix);
    // the collection thread's comm as the kernel keeps it, cut at 15 bytes
    private static readonly byte[] LoadCollectionThreadBytes =
        Encoding.ASCII.GetBytes(LoadCollectionThreadName.Substring(
            0, Math.Min(15, LoadCollectionThreadName.Length)));
    // the faster cores, resolved once
    private static readonly Lazy<ulong[]> FasterMask = new(() =>
    {
        int[] faster = FasterCpus(ReadMaxFrequencies());
        return faster.Length == 0 ? null : MaskOf(faster);
    });
    // The name given to the load pipeline's collection thread.
    public const string LoadCollectionThreadName = "peldelix-load-gc";

    // One placement record between scans: comms are read into it, masks are
    // computed in it, nothing allocates per thread while the game runs.
    private readonly ulong[] _wanted = new ulong[CpuSetWords];
    private readonly ulong[] _current = new ulong[CpuSetWords];
    private readonly ulong[] _others = new ulong[CpuSetWords];
    private readonly ulong[] _all = new ulong[CpuSetWords];
    /// <summary>
    /// The kernel's comm is at most 16 bytes with its newline, so 32 bytes holds it in one read.
    /// </summary>
    private readonly byte[] _comm = new byte[32];
    private readonly HashSet<int> _placed = new();
    private readonly HashSet<int> _seen = new();
    private readonly List<int> _gone = new();
    /// <summary>
    /// Volatile because Report can read it from another thread while the scan thread writes it.
    /// </summary>
    private volatile string _last = "not yet";
    /// <summary>
    /// Not readonly because FollowCeiling replaces it and rebuilds _wanted to match. KeepOffPrime
    /// also uses _wanted as the cores to avoid, so following the ceiling moves the other threads'
    /// avoided cores too.
    /// </summary>
    private int[] _prime;
    private readonly bool _pinGame;
    private readonly bool _offPrime;
    private readonly bool _followCeiling;
    private int _ceilingMoves;
    private bool _niceRefusalLogged;
    private bool _repinLogged;
    private bool _scanErrorLogged;
    private bool _deferLogged;
    private bool _affinityRefused;
    private bool _offPrimeLogged;
    // the kernel refused a setaffinity on the other threads with EPERM or
    // EACCES: keeping them off stops
    private bool _offPrimeRefused;
    private int _placements;
    private int _movedOff;

    private AndroidGuestPlacement(
        int[] prime, IEnumerable<int> all, bool pinGame, bool offPrime,
        bool followCeiling = false)
    {
        _followCeiling = followCeiling;
        _prime = prime;
        foreach (int cpu in all)
        {
            // CPUs outside 0..1023 are dropped, since the mask holds exactly 1024 bits.
            if (cpu is >= 0 and < 1024)
                _all[cpu / 64] |= 1UL << (cpu % 64);
        }
        _pinGame = pinGame;
        _offPrime = offPrime;
        foreach (int cpu in prime)
            _wanted[cpu / 64] |= 1UL << (cpu % 64);
    }

    /// <summary>
    /// Whether the guest's GameThread is pinned onto the faster cores.
    /// </summary>
    public static bool Configured(
        IReadOnlyDictionary<string, string> values)
    {
        return values.Bool(Key, false);
    }

    /// <summary>
    /// The GameThread pin applies to Fable 2 only. Keeping the other
    /// threads off the faster cores is not gated by the title.
    /// </summary>
    public static bool PinsGameThread(bool configured, Engine_Title title)
    {
        return configured && title == Engine_Title.Fable2;
    }

    /// <summary>
    /// Whether the rest of the guest is requested off the fastest cores.
    /// </summary>
    public static bool OffPrimeConfigured(
        IReadOnlyDictionary<string, string> values)
    {
        return values.Bool(OffPrimeKey, true);
    }

    /// <summary>
    /// Writes the mask without the faster cores into the result. If the mask
    /// holds nothing but faster cores, the result is instead every CPU except
    /// the faster ones. Returns false when the mask does not touch the faster
    /// cores, or when nothing is left.
    /// </summary>
    public static bool WithoutPrime(
        ReadOnlySpan<ulong> mask, ReadOnlySpan<ulong> prime,
        ReadOnlySpan<ulong> all, Span<ulong> result)
    {
        bool touches = false;
        bool kept = false;
        // Words past the end of a shorter span read as 0. Example: mask 0xFF (cpus 0-7) and prime
        // 0xC0 (cpus 6-7) give 0x3F. Mask 0xC0 alone also gives 0x3F when all is 0xFF, through the
        // fallback below.
        for (int i = 0; i < result.Length; i++)
        {
            ulong m = i < mask.Length ? mask[i] : 0UL;
            ulong p = i < prime.Length ? prime[i] : 0UL;
            touches |= (m & p) != 0;
            result[i] = m & ~p;
            kept |= result[i] != 0;
        }
        // False tells the caller to leave the thread alone, so sched_setaffinity is called only
        // for threads that actually sit on faster cores.
        if (!touches)
            return false;
        if (kept)
            return true;
        // a mask of only the faster cores moves to all the other CPUs
        for (int i = 0; i < result.Length; i++)
        {
            ulong p = i < prime.Length ? prime[i] : 0UL;
            result[i] = (i < all.Length ? all[i] : 0UL) & ~p;
            kept |= result[i] != 0;
        }
        return kept;
    }

    /// <summary>
    /// Starts the placement pass when configured, or returns null.
    /// </summary>
    public static AndroidGuestPlacement Start(
        IReadOnlyDictionary<string, string> values)
    {
        bool pinGame = PinsGameThread(Configured(values), Engine_Title.Active);
        bool offPrime = OffPrimeConfigured(values);
        if (Configured(values) && !pinGame)
        {
            GD.Print(
                $"[android] guest placement: {Key} is for Fable 2 only; "
                + $"{Engine_Title.Active.Name}'s threads stay where the scheduler "
                + "puts them");
        }
        // Nothing starts off Android, or when neither part is wanted. The follow setting alone
        // starts nothing.
        if (!Engine_Platform.IsAndroid || !(pinGame || offPrime))
            return null;
        Dictionary<int, long> ceilings = ReadMaxFrequencies();
        // the faster cores: the cluster with the top ceiling
        int[] prime = PrimeCpus(ceilings);
        if (prime.Length == 0)
        {
            // one cluster in cpufreq: no faster cores to find
            GD.Print(
                "[android] guest placement: no faster cluster in cpufreq; the "
                + "guest's threads stay where the scheduler puts them");
            return null;
        }
        // Following the ceiling only serves the pin, so it stays off whenever the GameThread is
        // not pinned.
        bool followCeiling = pinGame && values.Bool(FollowCeilingKey, false);
        var placement = new AndroidGuestPlacement(
            prime, ceilings.Keys, pinGame, offPrime, followCeiling);
        // Background, so the scan loop, which runs until every asked-for part is refused, never
        // keeps the process alive.
        var thread = new Thread(placement.Run)
        {
            IsBackground = true,
            Name = "peldelix-placement",
        };
        thread.Start();
        return placement;
    }

    /// <summary>
    /// The faster cores among the CPUs: the highest ceiling present, or none
    /// when there is only one cluster to step down to.
    /// </summary>
    public static int[] PrimeCpus(IReadOnlyDictionary<int, long> maxFrequencies)
    {
        long top = 0;
        long low = long.MaxValue;
        foreach (long ceiling in maxFrequencies.Values)
        {
            top = Math.Max(top, ceiling);
            low = Math.Min(low, ceiling);
        }
        // top == low covers a single cluster and a single CPU. An empty read leaves top at 0.
        // Example: cpus 0-5 at 1800000, cpu 6 at 2400000 and cpu 7 at 3000000 give [7] only.
        if (top <= 0 || top == low)
            return Array.Empty<int>();
        var cpus = new List<int>();
        foreach ((int cpu, long ceiling) in maxFrequencies)
        {
            if (ceiling == top && cpu is >= 0 and < 1024)
                cpus.Add(cpu);
        }
        cpus.Sort();
        return cpus.ToArray();
    }

    /// <summary>
    /// The CPUs whose ceiling is above the lowest present, sorted.
    /// </summary>
    public static int[] FasterCpus(IReadOnlyDictionary<int, long> maxFrequencies)
    {
        // With no entries low stays long.MaxValue and nothing is above it. With all ceilings
        // equal, nothing is above low either. Both cases return an empty array.
        long low = long.MaxValue;
        foreach (long ceiling in maxFrequencies.Values)
            low = Math.Min(low, ceiling);
        var cpus = new List<int>();
        foreach ((int cpu, long ceiling) in maxFrequencies)
        {
            if (ceiling > low && cpu is >= 0 and < 1024)
                cpus.Add(cpu);
        }
        cpus.Sort();
        return cpus.ToArray();
    }

    /// <summary>
    /// The CPUs as the kernel's affinity mask, sized for the 1024-CPU call.
    /// </summary>
    public static ulong[] MaskOf(IEnumerable<int> cpus)
    {
        var mask = new ulong[CpuSetWords];
        foreach (int cpu in cpus)
        {
            if (cpu is >= 0 and < 1024)
                mask[cpu / 64] |= 1UL << (cpu % 64);
        }
        return mask;
    }

    /// <summary>
    /// Gives the current thread the name of the load pipeline's collection
    /// thread and places it on the faster cores. It runs at nice 0 when
    /// background and at Nice otherwise. Returns the outcome line.
    /// </summary>
    public static string PlaceLoadCollectionThread(bool background)
    {
        NameCurrentThread(LoadCollectionThreadName);
        ulong[] faster = FasterMask.Value;
        if (faster == null)
            return "no faster cores in cpufreq";
        // Thread id 0 is the calling thread. 128 bytes is CpuSetWords (16) times 8.
        if (SchedSetAffinity(0, 128, faster) != 0)
            return $"not placed, errno {Marshal.GetLastPInvokeError()}";
        int nice = background ? 0 : Nice;
        // The affinity is set before the nice, so a refused nice still leaves the thread on the
        // faster cores.
        if (SetPriority(PrioProcess, 0, nice) != 0)
            return "on the faster cores, nice unchanged "
                + $"(errno {Marshal.GetLastPInvokeError()})";
        return $"on the faster cores, nice {nice}";
    }

    /// <summary>
    /// Whether a thread's comm names the guest's GameThread.
    /// </summary>
    public static bool IsGameThread(ReadOnlySpan<byte> comm)
    {
        // A prefix match is used because the kernel cuts comm at 15 bytes. Any thread whose name
        // begins with GameThread also counts.
        return comm.StartsWith(GameThreadBytes);
    }

    internal static void NameCurrentThread(string name)
    {
        // PR_SET_NAME's buffer is 16 bytes with the terminator: the kernel
        // truncates past 15
        Prctl(PrSetName, Encoding.ASCII.GetBytes(name + "\0"), 0, 0, 0);
    }

    public static string Describe(IReadOnlyList<int> cpus)
    {
        return "cpu" + string.Join(',', cpus);
    }

    public object Report()
    {
        return new
        {
            faster = Describe(_prime),
            pin_game = _pinGame,
            off_prime = _offPrime,
            placements = Volatile.Read(ref _placements),
            moved_off = Volatile.Read(ref _movedOff),
            follow_ceiling = _followCeiling,
            ceiling_moves = _ceilingMoves,
            last = _last,
        };
    }

    internal static Dictionary<int, long> ReadMaxFrequencies()
    {
        var frequencies = new Dictionary<int, long>();
        // The walk stops at the first missing cpuN directory, so CPUs numbered after a gap are not
        // read. A CPU with no readable file is left out rather than recorded as 0.
        for (int cpu = 0; cpu < 1024; cpu++)
        {
            string policy = $"{CpuRoot}/cpu{cpu}";
            if (!Directory.Exists(policy))
                break;
            try
            {
                string path = policy + "/cpufreq/cpuinfo_max_freq";
                if (File.Exists(path) && long.TryParse(
                    File.ReadAllText(path).Trim(), out long frequency))
                {
                    frequencies[cpu] = frequency;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return frequencies;
    }

    /// <summary>
    /// A part that was never asked for counts as refused from the start. The loop therefore runs
    /// only while some asked-for part still works.
    /// </summary>
    private bool Refused => (!_pinGame || _affinityRefused)
        && (!_offPrime || _offPrimeRefused);

    private void Run()
    {
        // scans until every part it was asked for has been refused
        while (!Refused)
        {
            try
            {
                Scan();
            }
            catch (Exception e)
            {
                // Scan errors are logged once and the loop carries on. Only refusals end it.
                if (!_scanErrorLogged)
                    GD.Print($"[android] guest placement scan failed: {e.Message}");
                _scanErrorLogged = true;
            }
            Thread.Sleep(ScanMilliseconds);
        }
    }

    /// <summary>
    /// The CPUs with the highest current ceiling, or none when all
    /// share one ceiling.
    /// </summary>
    public static int[] FastestNow(IReadOnlyDictionary<int, long> ceilings)
    {
        return PrimeCpus(ceilings);
    }

    /// <summary>
    /// This reads scaling_max_freq, the current limit, which can change while the game runs.
    /// ReadMaxFrequencies reads cpuinfo_max_freq instead.
    /// </summary>
    internal static Dictionary<int, long> ReadCeilings()
    {
        var ceilings = new Dictionary<int, long>();
        for (int cpu = 0; cpu < 1024; cpu++)
        {
            string file =
                $"{CpuRoot}/cpu{cpu}/cpufreq/scaling_max_freq";
            if (!Directory.Exists($"{CpuRoot}/cpu{cpu}"))
                break;
            try
            {
                if (File.Exists(file) && long.TryParse(
                    File.ReadAllText(file).Trim(), out long frequency))
                {
                    ceilings[cpu] = frequency;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return ceilings;
    }

    private void FollowCeiling()
    {
        int[] fastest = FastestNow(ReadCeilings());
        // SequenceEqual relies on both arrays being sorted, which PrimeCpus ensures. If all
        // current ceilings are equal, the pin stays where it is.
        if (fastest.Length == 0
            || fastest.AsSpan().SequenceEqual(_prime))
        {
            return;
        }
        // The GameThread is not moved here. On the same scan, StillPlaced sees its mask differ
        // from the new _wanted and places it again.
        Array.Clear(_wanted);
        foreach (int cpu in fastest)
            _wanted[cpu / 64] |= 1UL << (cpu % 64);
        if (_ceilingMoves < 5)
        {
            GD.Print(
                $"[android] guest GameThread follows the highest ceiling: "
                + $"{Describe(_prime)} -> {Describe(fastest)} "
                + $"({FollowCeilingKey}; after 5, unlogged)");
        }
        _prime = fastest;
        _ceilingMoves++;
    }

    private void Scan()
    {
        // Following stops once the pin is refused, leaving _prime where it last was.
        if (_followCeiling && !_affinityRefused)
            FollowCeiling();
        _seen.Clear();
        foreach (string directory in Directory.EnumerateDirectories(TaskRoot))
        {
            // Checked per thread, so a refusal partway through a scan stops the rest of it.
            if (Refused)
                return;
            string name = Path.GetFileName(directory);
            if (!int.TryParse(name, out int tid))
                continue;
            if (!ReadComm(directory, out int length))
                continue; // the thread exited between listing and reading
            if (!IsGameThread(_comm.AsSpan(0, length)))
            {
                // the rest of the guest off the fastest cores
                if (_offPrime && !_offPrimeRefused
                    && !_comm.AsSpan(0, length).SequenceEqual(LoadCollectionThreadBytes))
                    KeepOffPrime(tid);
                continue;
            }
            if (!_pinGame || _affinityRefused)
                continue;
            // Only GameThreads go into _seen and _placed. Other threads are not recorded, and
            // their masks are checked again on every scan.
            _seen.Add(tid);
            if (!_placed.Contains(tid))
            {
                // A failed Place leaves the tid out of _placed, so the next scan tries it again as
                // new.
                if (Place(tid, log: true))
                    _placed.Add(tid);
            }
            else if (!StillPlaced(tid))
            {
                // moved by the system: put it back, logging only the first
                // time
                if (!_repinLogged)
                {
                    GD.Print(
                        $"[android] guest GameThread {tid} moved off "
                        + $"{Describe(_prime)} by the system; placing again "
                        + "(further re-placements unlogged)");
                }
                _repinLogged = true;
                // The result is ignored because the tid stays in _placed, and a failed
                // re-placement is retried on the next scan through StillPlaced.
                Place(tid, log: false);
            }
        }
        // a GameThread that exited is dropped from the record
        _gone.Clear();
        // Exited tids are gathered first and removed after, because a HashSet cannot change while
        // it is being enumerated.
        foreach (int tid in _placed)
        {
            if (!_seen.Contains(tid))
                _gone.Add(tid);
        }
        foreach (int tid in _gone)
            _placed.Remove(tid);
    }

    // Every scan reads one comm per thread. The read goes through a raw
    // file handle into the placement's own buffer, so there is no reader
    // and no string kept per thread.
    private bool ReadComm(string taskDirectory, out int length)
    {
        return ReadComm(taskDirectory, _comm, out length);
    }

    internal static bool ReadComm(
        string taskDirectory, byte[] comm, out int length)
    {
        length = 0;
        try
        {
            using var handle = File.OpenHandle(
                taskDirectory + "/comm", FileMode.Open, FileAccess.Read);
            // A single read is enough, since comm fits the 32-byte buffer.
            length = RandomAccess.Read(handle, comm, 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        // the kernel's 'comm\n', and any trailing NUL
        while (length > 0 && comm[length - 1] is 0 or (byte)'\n')
            length--;
        return true;
    }

    /// <summary>
    /// Takes the faster cores out of the mask of a thread that is not the
    /// GameThread. A mask of only those cores moves to the other CPUs.
    /// This is checked on every scan, because threads appear while the game
    /// runs.
    /// </summary>
    private void KeepOffPrime(int tid)
    {
        // If the mask cannot be read, as when the thread has exited, the thread is left untouched.
        if (SchedGetAffinity(tid, 128, _current) != 0)
            return;
        if (!WithoutPrime(_current, _wanted, _all, _others))
            return;
        if (SchedSetAffinity(tid, 128, _others) != 0)
        {
            int refusal = Marshal.GetLastPInvokeError();
            // EPERM/EACCES every scan would spam; esrch is the thread exiting
            if (refusal is Eperm or Eacces)
            {
                GD.Print(
                    $"[android] other threads off {Describe(_prime)}: "
                    + $"sched_setaffinity refused (errno {refusal}); stopped");
                _offPrimeRefused = true;
            }
            return;
        }
        if (!_offPrimeLogged)
        {
            GD.Print(
                $"[android] other threads kept off {Describe(_prime)} "
                + $"({OffPrimeKey}; further moves unlogged)");
        }
        _offPrimeLogged = true;
        Interlocked.Increment(ref _movedOff);
    }

    private bool StillPlaced(int tid)
    {
        // Only an exact match counts as placed. A mask with extra CPUs, or with fewer, counts as
        // moved.
        if (SchedGetAffinity(tid, 128, _current) != 0)
            return true; // gone; nothing to put back
        return _current.AsSpan().SequenceEqual(_wanted);
    }

    private bool Place(int tid, bool log)
    {
        string priority;
        // The affinity is written before the nice, so a refused setpriority still leaves the
        // thread pinned, with "nice unchanged" recorded in _last.
        if (SchedSetAffinity(tid, 128, _wanted) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error is Eperm or Eacces)
            {
                // one EPERM or EACCES stops the placement
                GD.Print(
                    $"[android] guest GameThread {tid}: sched_setaffinity "
                    + $"{Describe(_prime)} refused (errno {error}); guest "
                    + "placement stopped");
                _last = $"sched_setaffinity refused (errno {error})";
                _affinityRefused = true;
            }
            else if (error != Esrch)
            {
                // ESRCH is the thread exiting between the listing and the
                // write: nothing to do. Anything else is taken as transient:
                // logged the first time and tried again next scan.
                if (!_deferLogged)
                {
                    GD.Print(
                        $"[android] guest GameThread {tid}: sched_setaffinity "
                        + $"{Describe(_prime)} not taken now (errno {error}); "
                        + "trying again each scan (further deferrals "
                        + "unlogged)");
                }
                _deferLogged = true;
                _last = $"{tid} deferred (errno {error})";
            }
            return false;
        }
        priority = $"nice {Nice}";
        if (SetPriority(PrioProcess, (uint)tid, Nice) != 0)
        {
            // leave the thread's own nice and say so once
            int error = Marshal.GetLastPInvokeError();
            priority = $"nice unchanged (errno {error})";
            if (!_niceRefusalLogged)
            {
                GD.Print(
                    "[android] guest placement: setpriority "
                    + $"{Nice} refused (errno {error}); threads are "
                    + "pinned at their own nice");
            }
            _niceRefusalLogged = true;
        }
        // Counted only after the affinity is taken, whether or not the nice was.
        Interlocked.Increment(ref _placements);
        _last = $"{tid} -> {Describe(_prime)} {priority}";
        if (log)
            GD.Print($"[android] guest GameThread {tid} -> {Describe(_prime)} {priority}");
        return true;
    }
}
