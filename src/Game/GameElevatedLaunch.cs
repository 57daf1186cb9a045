using System.Collections;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Godot;
using Peldelix.Core;
using Peldelix.Launcher.Core;
using Environment = System.Environment;

namespace Peldelix.Game;

/// <summary>
/// Starting the game through Windows' Administrator prompt when - and only when - the launcher is
/// asking for the advanced profiling data. An ordinary run never takes this path, so it never
/// shows the prompt.
///
/// How: `ProcessStartInfo.Verb = "runas"` (Windows' own Administrator prompt) runs a relay copy of
/// this same game process with Administrator privileges, and that relay starts the real game
/// itself, so the game inherits the Administrator's own security token.
/// </summary>
public static class GameElevatedLaunch
{
    /// <summary>The hidden switch the elevated relay copy of this process is started with.</summary>
    private const string RelayArgument = "--peldelix-elevated-relay";

    /// <summary>Windows' own error for a declined UAC prompt (<c>ERROR_CANCELLED</c> from <c>ShellExecute</c>).</summary>
    private const int ErrorCancelled = 1223;

    /// <summary>The shared request file the relay reads, or null on an ordinary run.</summary>
    private static readonly string? RelayFile = FindRelayArgument(1);

    /// <summary>The digest of the request the launcher wrote, or null on an ordinary run.</summary>
    private static readonly string? RelayDigest = FindRelayArgument(2);

    /// <summary>
    /// Called only from TrimProcessWorkingSet, and only on Windows.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool K32EmptyWorkingSet(IntPtr hProcess);

    /// <summary>
    /// Whether this launch needs the Administrator relay at all: Windows, tracy and its advanced
    /// data on, and the launcher is not already elevated (nothing to prompt for then).
    /// </summary>
    public static bool Wanted(IReadOnlyDictionary<string, string> config)
    {
        // The cheap config checks come before IsAdministrator, so the token query runs only when
        // advanced tracy data is actually requested.
        return OperatingSystem.IsWindows()
            && Engine_PeldelixConfig.Bool(config, "tracy", false)
            && Engine_PeldelixConfig.Bool(config, "tracy_advanced", false)
            && !IsAdministrator();
    }

    /// <summary>True in the relay copy.</summary>
    public static bool IsRelay => RelayFile != null;

    /// <summary>The argument at the given place after the relay switch: 1 the request path, 2 its digest.</summary>
    private static string? FindRelayArgument(int place)
    {
        // Godot returns only the arguments after "--", which is why Launch puts "--" before the
        // relay switch.
        string[] args = OS.GetCmdlineUserArgs();
        int i = Array.IndexOf(args, RelayArgument);
        // The switch must be followed by the request path. A trailing switch with no value gives
        // null, so the process runs as an ordinary copy, not as a relay.
        return i >= 0 && i + place < args.Length ? args[i + place] : null;
    }

    private static string Digest(string text)
    {
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Whether this process is already running elevated.</summary>
    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Start the game elevated via the relay copy. On success <paramref name="handle"/> follows the
    /// *relay* (the elevated process), which exits with the game's own code.
    /// </summary>
    public static bool Launch(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment,
        out ProcessHandle handle,
        out string error)
    {
        handle = new ProcessHandle();
        error = string.Empty;
        // The relay's child inherits the relay's environment, so the full block is sent. This
        // process's variables go in first and the caller's entries override them on duplicate
        // keys.
        var full = new Dictionary<string, string>();
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            full[(string)entry.Key] = (string?)entry.Value ?? string.Empty;
        foreach ((string key, string value) in environment)
            full[key] = value;
        string? cwd = Directory.GetCurrentDirectory();
        var request = new Request(executable, cwd, arguments.ToList(), full);
        // This is a fixed path, so it holds one request at a time. The relay receives it on its
        // command line.
        string requestFile = ProjectSettings.GlobalizePath("user://elevated-launch.json");
        try
        {
            // The file must exist before the relay starts, because the relay reads it at once.
            string json = JsonSerializer.Serialize(request);
            File.WriteAllText(requestFile, json);
            var info = new ProcessStartInfo(executable)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = cwd,
            };
            // The relay only waits on the game, so it opens no window.
            info.ArgumentList.Add("--headless");
            // Under the editor, the executable is the editor binary, so it must be pointed at this
            // project.
            if (OS.HasFeature("editor"))
            {
                info.ArgumentList.Add("--path");
                info.ArgumentList.Add(ProjectSettings.GlobalizePath("res://"));
            }
            info.ArgumentList.Add("--");
            info.ArgumentList.Add(RelayArgument);
            info.ArgumentList.Add(requestFile);
            info.ArgumentList.Add(Digest(json));
            // With shell execute, Start can return null instead of throwing.
            var process = Process.Start(info);
            if (process == null)
            {
                File.Delete(requestFile);
                error = "the Administrator launch could not be started.";
                return false;
            }
            // The handle tracks the relay, not the game. The relay exits with the game's code.
            handle = new ProcessHandle { Process = process, ProcessId = process.Id };
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            TryDelete(requestFile); // the relay never ran, so it never deleted the file itself
            error = "Windows was not given Administrator permission, so the game was not started. Press Play again and choose to run without the advanced data, or turn tracy_advanced off.";
            return false;
        }
        catch (Exception ex)
        {
            TryDelete(requestFile);
            error = "the Administrator launch failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The relay copy's whole job: run the game as a child, hand the exit code back. The child
    /// inherits this Administrator token when it is started here, which is the entire point.
    /// </summary>
    public static void RunRelay(Node host)
    {
        SceneTree tree = host.GetTree();
        Request? request = null;
        try
        {
            // This is only valid in the relay copy; RelayFile is null in every other run.
            string text = File.ReadAllText(RelayFile!);
            if (RelayDigest == null || !string.Equals(Digest(text), RelayDigest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("the request does not match the one the launcher sent.");
            request = JsonSerializer.Deserialize<Request>(text);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[launch] elevated relay: cannot read {RelayFile}: {ex.Message}");
        }
        finally
        {
            // The request is deleted whether it parsed or not, so a stale request is never
            // replayed by a later run.
            TryDelete(RelayFile!);
        }
        // An unreadable file or a JSON "null" ends the relay with exit code 1.
        if (request == null)
        {
            tree.Quit(1);
            return;
        }
        if (!Platform.LaunchProcess(request.WorkingDirectory, request.Executable, request.Arguments, request.Environment,
            out ProcessHandle child, out string launchError))
        {
            GD.PrintErr($"[launch] elevated relay: {launchError}");
            tree.Quit(1);
            return;
        }
        GD.Print($"[launch] elevated relay: started the game as Administrator (pid {child.ProcessId})");
        // This process exists only to wait for the game: keep it quiet (the relay is headless).
        Engine.MaxFps = 2;
        // The game is already running here, so the relay gives back the memory it no longer needs.
        TrimProcessWorkingSet();
        Process process = child.Process!;
        // The continuation runs off the main thread, so Quit is deferred onto it. The game's exit
        // code is passed through unchanged.
        _ = process.WaitForExitAsync().ContinueWith(_ => Callable.From(() => tree.Quit(process.ExitCode)).CallDeferred());
    }

    /// <summary>
    /// Hand the working set back to the OS: compact the managed heap (large objects included), then
    /// on Windows empty the process's working set.
    /// </summary>
    public static void TrimProcessWorkingSet()
    {
        try
        {
            // CompactOnce applies to the next blocking gen-2 collection only, so it must be set
            // before the Collect call.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            if (OperatingSystem.IsWindows())
            {
                using Process self = Process.GetCurrentProcess();
                // The return value is ignored; a failed trim changes nothing else.
                K32EmptyWorkingSet(self.Handle);
            }
        }
        catch (Exception)
        {
            // Best-effort - not worth failing the relay over.
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception)
        {
            // Best-effort cleanup.
        }
    }

    /// <summary>
    /// Everything the relay needs to start the game exactly as the launcher would have itself.
    /// The whole environment is snapshotted here - the relay is a different Windows process with
    /// its own environment block, and the child it starts inherits *that* one, not this process's.
    /// </summary>
    private sealed record Request(
        string Executable,
        string? WorkingDirectory,
        List<string> Arguments,
        Dictionary<string, string> Environment);
}
