using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// How often the status is refreshed and written.
/// </summary>
public static class AndroidStatusCadence
{
    public const double RefreshSeconds = 1.0;
    public const double StatusSeconds = 5.0;
    public const double PhaseSeconds = 1.0;

    /// <summary>
    /// True when a status line is owed: a new failure, a silent stretch, or a
    /// phase change once <see cref="PhaseSeconds"/> have passed.
    /// </summary>
    public static bool StatusDue(double sinceWritten, bool phaseChanged, bool failureChanged) =>
        failureChanged || sinceWritten >= StatusSeconds || (phaseChanged && sinceWritten >= PhaseSeconds);
}

/// <summary>
/// Whether a file changed, as seen by one read: its existence, write time and length.
/// </summary>
public readonly record struct AndroidConfigStamp(bool Exists, long WriteTicksUtc, long Length)
{
    public static AndroidConfigStamp Of(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing or unreadable file gives the default stamp, where Exists is false.
            return info.Exists ? new(true, info.LastWriteTimeUtc.Ticks, info.Length) : default;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>
    /// True when the file must be read again: a forced read, a missing file, or a
    /// different stamp.
    /// </summary>
    public static bool Reread(AndroidConfigStamp read, AndroidConfigStamp now, bool force) =>
        force || !now.Exists || now != read;
}

/// <summary>
/// Writes the status file on a background thread, so the writes stay off the
/// frame loop. Each write goes to a temporary file that then replaces the
/// status file whole.
/// </summary>
public sealed class AndroidStatusWriter
{
    private readonly string _path;
    private Func<string>? _pending;
    private int _running;
    private Exception? _error;

    public AndroidStatusWriter(string path) => _path = path;

    public string Path => _path;

    /// <summary>True while a write is queued or still in progress.</summary>
    public bool Busy => Volatile.Read(ref _running) != 0;

    /// <summary>
    /// Queues a write. The text is built on the worker when the write happens.
    ///
    /// Only the newest text is kept: a slow write must not grow a queue of lines
    /// that are already out of date.
    /// </summary>
    public void Post(Func<string> text)
    {
        // An older text not yet taken is dropped here.
        Interlocked.Exchange(ref _pending, text);
        // A worker starts only when none is running.
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 0)
            Task.Run(Drain);
    }

    /// <summary>
    /// Returns the failure the worker hit since the last call and clears it, so the
    /// caller reports a broken signal once rather than every frame.
    /// </summary>
    public Exception? TakeError() => Interlocked.Exchange(ref _error, null);

    /// <summary>Waits until no write is queued or running. For shutdown and tests.</summary>
    public bool WaitIdle(int milliseconds) => SpinWait.SpinUntil(() => !Busy, milliseconds);

    private void Drain()
    {
        while (true)
        {
            Func<string>? take = Interlocked.Exchange(ref _pending, null);
            if (take == null)
            {
                // Posted after the swap: either that Post saw us still running, or
                // it reads the flag after this Write below and starts a worker
                // itself. Clear the flag first so it can.
                Volatile.Write(ref _running, 0);
                // Only one of this recheck or a concurrent Post wins the flag, so two workers
                // never write at once.
                if (Volatile.Read(ref _pending) != null
                    && Interlocked.CompareExchange(ref _running, 1, 0) == 0)
                    continue;
                return;
            }
            try
            {
                // The text delegate runs on the worker, and its exceptions are caught as well.
                Write(_path, take());
            }
            catch (Exception error)
            {
                // Only the first error is kept until TakeError clears it.
                Interlocked.CompareExchange(ref _error, error, null);
            }
        }
    }

    public static void Write(string path, string text)
    {
        // The temporary name is fixed, which is fine because only one worker writes at a time.
        string temp = path + ".tmp";
        File.WriteAllText(temp, text);
        // A rename replaces the file whole, so a reader never sees it half written.
        File.Move(temp, path, overwrite: true);
    }
}
