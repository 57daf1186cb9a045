using System.Runtime.InteropServices;
using Peldelix.Core;
using Godot;

namespace Peldelix.Game;

/// <summary>
/// How the game reaches the launcher.
/// - Ordinary run: a normal `SceneTree.Quit`; the launcher is still waiting on this process.
/// - Child process: once everything meant to run is done, the process ends itself with a hard
///   exit, so the engine's display teardown is skipped.
/// </summary>
public static class GameExit
{
    /// <summary>
    /// _exit skips atexit handlers and stdio flushing, so Flush must run first.
    /// </summary>
    [DllImport("libc", EntryPoint = "_exit")]
    private static extern void HardExit(int status); // the hard exit called for a child process

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess(); // Win32 only: the handle a self-termination needs

    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(IntPtr process, uint exitCode); // Win32 only

    /// <summary>Return to the launcher by quitting the program itself.</summary>
    public static void ToDesktop(SceneTree tree)
    {
        GD.Print("[game-exit] quitting the game; the launcher comes back");
        // This is set before Quit, so code running during shutdown can see that the exit is
        // intentional.
        Quitting = true;
        tree.Quit(0);
    }

    /// <summary>True once the game has committed to quitting.</summary>
    public static bool Quitting { get; private set; }

    /// <summary>
    /// Call once everything meant to run is done: flush output still buffered, then end the process
    /// without the engine's teardown. Only a child process on Windows or Linux does this.
    /// </summary>
    public static void EndChildProcess()
    {
        // && binds tighter than ||: this returns for a parent, or for a child on any platform
        // other than Linux or Windows.
        if (!GameChildProcess.IsChild || !OperatingSystem.IsLinux() && !OperatingSystem.IsWindows())
            return; // parent, or another platform: Godot's own exit stays in charge

        GD.PrintErr("[game-exit] ending the process here; the engine's display teardown is skipped (see GameExit.EndChildProcess)");
        // Neither hard exit flushes managed console writers, so buffered output would be lost
        // without this.
        Flush();
        if (OperatingSystem.IsWindows())
            TerminateProcess(GetCurrentProcess(), 0);
        else
            HardExit(0);
    }

    /// <summary>Make sure buffered console output is written out.</summary>
    private static void Flush()
    {
        try
        {
            System.Console.Out.Flush();
            System.Console.Error.Flush();
        }
        catch (Exception)
        {
            // Nothing left to flush to.
        }
    }
}
