using System.Globalization;

namespace Peldelix.Core;

/// <summary>
/// The operating system's threads of this process, read from /proc/self/task where the OS keeps
/// them (Linux, Android). Where it does not, the OS will not say: no name, no thread, NaN.
/// </summary>
public static class Engine_OsThreads
{
    private const string TaskRoot = "/proc/self/task";

    /// <summary>The kernel's clock ticks per second in /proc stat times (USER_HZ).</summary>
    private const double ClockTicksPerSecond = 100.0;

    /// <summary>The thread's name, or null when it is unknown or the thread is gone.</summary>
    public static string? Name(int tid)
    {
        string? text = Read(tid, "comm");
        return text?.TrimEnd('\n');
    }

    /// <summary>The id of the first thread with this name, or -1.</summary>
    public static int FindByName(string name)
    {
        try
        {
            if (!Directory.Exists(TaskRoot))
                return -1;
            foreach (string directory in Directory.EnumerateDirectories(TaskRoot))
                if (int.TryParse(Path.GetFileName(directory), NumberStyles.None, CultureInfo.InvariantCulture, out int tid)
                    && Name(tid) == name)
                    return tid;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return -1;
    }

    /// <summary>User plus system CPU time the thread has used, in seconds; NaN when it is gone.</summary>
    public static double CpuSeconds(int tid)
    {
        string? stat = Read(tid, "stat");
        // The name in parentheses may hold spaces, so fields are counted from the last ')'.
        int close = stat?.LastIndexOf(')') ?? -1;
        if (stat is null || close < 0)
            return double.NaN;
        string[] fields = stat[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // fields[0] is field 3 (state), so utime (14) and stime (15) are fields[11] and fields[12].
        if (fields.Length < 13
            || !long.TryParse(fields[11], NumberStyles.None, CultureInfo.InvariantCulture, out long user)
            || !long.TryParse(fields[12], NumberStyles.None, CultureInfo.InvariantCulture, out long system))
            return double.NaN;
        return (user + system) / ClockTicksPerSecond;
    }

    private static string? Read(int tid, string file)
    {
        try
        {
            string path = Path.Combine(TaskRoot, tid.ToString(CultureInfo.InvariantCulture), file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
