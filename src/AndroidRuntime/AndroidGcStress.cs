/*
 * Optionally runs a background thread that forces a blocking, compacting collection of generations
 * 0 and 1 at a configured interval, keeping a count of collections that other threads can read.
 */
using Peldelix.Core;
namespace Peldelix.AndroidRuntime;
internal static class AndroidGcStress
{
    public const string Key = "debug_gc_stress_ms";
    private static int _collections;
    public static int Collections => Volatile.Read(in _collections);
    public static bool Start(IReadOnlyDictionary<string, string> values)
    {
        var milliseconds = Engine_PeldelixConfig.Int(values, Key, 0);
        // Zero, a negative value or a missing key (default 0) leaves stress off.
        if (milliseconds <= 0) return false;
        // A positive interval is capped at 60 000 ms.
        milliseconds = Math.Clamp(milliseconds, 1, 60_000);
        var thread = new Thread(() => Run(milliseconds)) { IsBackground = true, Name = "peldelix-gc-stress" };
        thread.Start();
        Godot.GD.Print($"[android] GC stress: a compacting collection of generations 0-1 every {milliseconds} ms ({Key})");
        return true;
    }
    private static void Run(int milliseconds)
    {
        while (true)
        {
            Thread.Sleep(milliseconds);
            GC.Collect(1, GCCollectionMode.Forced, true, true);
            // Incremented atomically; Collections reads it through Volatile.
            Interlocked.Increment(ref _collections);
        }
    }
}
