/*
 * Reads Android profiling options from the app-private runtime config and the engine arguments,
 * and copies one frame's render counters into a small value type. Read resolves the private root,
 * reads peldelix.toml under it and hands the values to FromValues. FromValues decides the
 * debug-channel and gpu-profile flags and builds the config and handshake paths.
 * InstallFrameSampling then uses those fields to attach samplers. Both entry points require an
 * absolute directory, which PrivateRoot checks.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using Peldelix.Core;
using Peldelix.Game;

namespace Peldelix.AndroidRuntime;

// Profiling options read from the app's runtime config and the engine arguments.
// `--gpu-profile` is only noticed before a `--` or `++` separator.
internal sealed record AndroidProfilingOptions(
    bool DebugChannel,
    bool GpuProfileArgumentVisible,
    string ConfigPath,
    string HandshakePath)
{
    internal static AndroidProfilingOptions Read(
        string privateDirectory, IReadOnlyList<string> engineArguments)
    {
        string root = PrivateRoot(privateDirectory);
        string configPath = Path.Combine(root, "runtime", "peldelix.toml");
        return FromValues(root, Launcher.Core.RuntimeConfig.ReadValues(configPath), engineArguments);
    }

    internal static AndroidProfilingOptions FromValues(
        string privateDirectory,
        IReadOnlyDictionary<string, string> values,
        IReadOnlyList<string> engineArguments)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(engineArguments);
        string root = PrivateRoot(privateDirectory);
        // debug_channel counts as on only when its trimmed value parses as a boolean true; a
        // missing key, "yes" or "1" leaves it off.
        bool debugChannel = values.TryGetValue("debug_channel", out string? debugValue)
            && bool.TryParse(debugValue.Trim(), out bool enabled) && enabled;
        bool gpuProfile = false;
        // Example: ["--gpu-profile", "--"] sets the flag, but ["--", "--gpu-profile"] stops at the
        // separator and leaves it false.
        foreach (string argument in engineArguments)
        {
            if (argument == "--")
            {
                break;
            }
            if (argument == "++")
            {
                break;
            }
            if (argument == "--gpu-profile")
            {
                gpuProfile = true;
            }
        }
        // HandshakePath is empty when the debug channel is off, and InstallFrameSampling never
        // passes it on in that case.
        return new AndroidProfilingOptions(debugChannel, gpuProfile,
            Path.Combine(root, "runtime", "peldelix.toml"),
            debugChannel ? Path.Combine(root, "runtime", "debug", "peldelix-debug.json") : string.Empty);
    }

    // Host-thread samplers always attach; the debug server only when the debug channel
    // is on, at the handshake path.
    internal void InstallFrameSampling(
        Action<string, bool> attachDebugServer, Action attachHostSamplers)
    {
        ArgumentNullException.ThrowIfNull(attachDebugServer);
        ArgumentNullException.ThrowIfNull(attachHostSamplers);
        // Host samplers attach first and unconditionally, so they run even without the debug
        // server.
        attachHostSamplers();
        if (DebugChannel)
        {
            attachDebugServer(HandshakePath, false);
        }
    }

    private static string PrivateRoot(string directory)
    {
        // A blank or relative directory throws instead of being resolved against the working
        // directory.
        if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
        {
            throw new ArgumentException(
                "Android diagnostics require an absolute app-private directory", nameof(directory));
        }
        return Path.GetFullPath(directory);
    }
}

// One frame's render counters, copied off the engine's render-stats sample.
internal readonly record struct AndroidRenderCounters(
    bool Sampled,
    double CpuMs,
    double GpuMs,
    int VisibleCalls,
    int ShadowCalls,
    int VisiblePrims,
    int ShadowPrims,
    int VisibleObjects,
    int ShadowObjects)
{
    /// <summary>
    /// Each sample field is copied one for one, in the record's parameter order.
    /// </summary>
    internal static AndroidRenderCounters Capture(Engine_RenderStats.Sample sample) =>
        new(sample.Sampled, sample.CpuMs, sample.GpuMs,
            sample.VisibleCalls, sample.ShadowCalls,
            sample.VisiblePrims, sample.ShadowPrims,
            sample.VisibleObjects, sample.ShadowObjects);
}
