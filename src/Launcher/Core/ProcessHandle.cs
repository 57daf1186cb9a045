using System.Diagnostics;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Container for a launched process.
/// Launch populates Process and ProcessId; callers check IsRunning and ExitCode.
/// </summary>
public sealed class ProcessHandle
{
    public Process Process { get; init; }
    public int ProcessId { get; init; }

    /// <summary>
    /// A handle with no Process reports not running and a null ExitCode.
    /// </summary>
    public bool IsRunning => Process is { HasExited: false };
    /// <summary>
    /// Null while the process is still running or when there is no process.
    /// </summary>
    public int? ExitCode => Process is { HasExited: true } ? Process.ExitCode : null;
}
