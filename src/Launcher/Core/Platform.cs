// Fable launcher — platform-conditional utilities

using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Platform-conditional constants and utilities: executable names, the runtime
/// directory, URL opening and process creation.
/// </summary>
public static class Platform
{
    /// <summary>
    /// Platform executable name.
    /// </summary>
    public static string ExecutableName
    {
        get
        {
            // Every non-Windows platform uses the extensionless name.
            return OperatingSystem.IsWindows() ? "peldelix.exe" : "peldelix";
        }
    }

    /// <summary>
    /// Repository-relative development executable path used as a source checkout fallback.
    /// </summary>
    public static string DevelopmentExecutableRelativePath
    {
        get
        {
            return OperatingSystem.IsWindows()
                ? "out/build/win-amd64-relwithdebinfo-netplay/peldelix.exe"
                : "out/build/linux-amd64-debug-netplay/bin/peldelix";
        }
    }

    /// <summary>
    /// Optional runtime root, primarily for headless tests and explicit overrides.
    /// </summary>
    public static string RuntimeDirectoryOverride { get; set; }

    /// <summary>
    /// Normalized runtime root.
    /// </summary>
    public static string GetExecutableDirectory()
    {
        // A non-empty override wins; otherwise LauncherPaths decides, which has its own override.
        if (!string.IsNullOrEmpty(RuntimeDirectoryOverride))
        {
            return RuntimeDirectoryOverride;
        }

        return LauncherPaths.GetLauncherDirectory();
    }

    // ── URL opening ────────────────────────────────────────────────────────

    /// <summary>
    /// Open a URL in the browser.
    /// </summary>
    public static void TryOpenUrl(string url)
    {
        try
        {
            // A URL is not an executable, so shell execution is needed to reach the OS default
            // handler. Failures are swallowed and the caller gets no signal.
            _ = Process.Start(
                new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    // ── Process creation ───────────────────────────────────────────────────

    /// <summary>
    /// Launch a process with arguments. Returns true on successful launch.
    /// </summary>
    public static bool LaunchProcess(
        string workingDirectory,
        string executablePath,
        IReadOnlyList<string> arguments,
        out ProcessHandle handle,
        out string error)
    {
        // A null environment means the child inherits the launcher's variables unchanged.
        return LaunchProcess(workingDirectory, executablePath, arguments, null, out handle, out error);
    }

    /// <summary>
    /// Launch a process with arguments and optional environment variable overrides.
    /// Returns true on successful launch.
    /// </summary>
    public static bool LaunchProcess(
        string workingDirectory,
        string executablePath,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string> environment,
        out ProcessHandle handle,
        out string error)
    {
        // Both out values are set before the try, so every failure path returns an empty handle
        // and a message.
        handle = new ProcessHandle();
        error = string.Empty;

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false
            };

            if (!string.IsNullOrEmpty(workingDirectory))
            {
                startInfo.WorkingDirectory = workingDirectory;
            }

            // ArgumentList quotes each entry itself, so an argument containing spaces arrives as
            // one. A null list throws and is reported through error.
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            // Environment variable overrides.
            if (environment is not null)
            {
                foreach (var entry in environment)
                {
                    // The indexer overwrites any inherited variable with the same name.
                    startInfo.Environment[entry.Key] = entry.Value;
                }
            }

            var process = Process.Start(startInfo);
            if (process == null)
            {
                error = "CreateProcess failed: the process could not be started.";
                return false;
            }

            handle = new ProcessHandle
            {
                Process = process,
                ProcessId = process.Id
            };

            return true;
        }
        catch (Exception e)
        {
            // The same "CreateProcess failed" prefix is used on every platform.
            error = "CreateProcess failed: " + e.Message;
            return false;
        }
    }
}
