using System.Threading;

namespace Peldelix.Launcher.Updates;

/// <summary>
/// Progress of a self-update from the worker thread that downloads and applies it to the
/// launcher thread that draws the progress button every frame; the counters are read with
/// Volatile and Interlocked, so the frame never observes a torn value.
/// </summary>
public sealed class ManagedDownloadProgress
{
    /// <summary>
    /// Guards only the error message; the counters and flags use Volatile and Interlocked instead.
    /// </summary>
    private readonly object _mutex = new();
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Interlocked.Read keeps 64-bit reads whole even on 32-bit runtimes.
    /// </summary>
    public long BytesDownloaded;

    /// <summary>0 until the worker knows the request's size.</summary>
    public long TotalBytes;

    public int FilesExtracted;

    /// <summary>0 while the worker is still listing the package being applied.</summary>
    public int TotalFiles;

    /// <summary>
    /// Flags are stored as ints: 0 means false, and anything else means true.
    /// </summary>
    private int _isComplete;
    private int _hasError;
    private int _extracting;

    /// <summary>True once the install worker is applying the package rather than downloading it.</summary>
    public bool Extracting
    {
        get => Volatile.Read(in _extracting) != 0;
        set => Volatile.Write(ref _extracting, value != false ? 1 : 0);
    }

    public bool IsComplete
    {
        get => Volatile.Read(in _isComplete) != 0;
        set => Volatile.Write(ref _isComplete, value != false ? 1 : 0);
    }

    public bool HasError
    {
        get => Volatile.Read(in _hasError) != 0;
        set => Volatile.Write(ref _hasError, value != false ? 1 : 0);
    }

    /// <summary>0.0..100.0 of the download; 0 while the total is unknown.</summary>
    public float GetPercentage()
    {
        long total = Interlocked.Read(ref TotalBytes);
        // Skipping the division while the total is 0 avoids NaN or infinity before the size is
        // known.
        return total == 0 ? 0f : Interlocked.Read(ref BytesDownloaded) / (float)total * 100f;
    }

    public void SetErrorMessage(string message)
    {
        lock (_mutex)
        {
            _errorMessage = message;
        }
    }

    public string GetErrorMessage()
    {
        lock (_mutex)
        {
            return _errorMessage;
        }
    }
}
