using System;
using System.Globalization;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using Peldelix.Launcher.Core;

namespace Peldelix.Game;

/// <summary>
/// Re-spawns the game as a fresh process, so its command-line arguments, environment and
/// renderer settings are in place from its first instruction.
///
/// Unelevated launches go through Platform.LaunchProcess; elevated ones go through
/// GameElevatedLaunch.
/// </summary>
public static class GameChildProcess
{
    /// <summary>
    /// Environment variable the spawned child reads to know it was started by this path.
    /// </summary>
    private const string Marker = "PELDELIX_GAME_CHILD";

    /// <summary>
    /// Staging buffer budget, in megabytes, written to the child's renderer settings.
    /// </summary>
    public const int DefaultStagingBufferMaxSizeMb = 64;

    /// <summary>
    /// Direct3D 12 descriptor heap sizes written to the child's renderer settings.
    /// </summary>
    public const int DefaultD3D12MaxResourceDescriptors = 1000000;

    public const int MaxD3D12ResourceDescriptors = 1000000;

    public const int DefaultD3D12MaxResourceDescriptorsPerFrame = 0x00010000;

    /// <summary>
    /// Total and per-frame Direct3D 12 sampler descriptors.
    /// </summary>
    public const int DefaultD3D12MaxSamplerDescriptors = 2048;

    public const int DefaultD3D12MaxSamplerDescriptorsPerFrame = 2048;

    /// <summary>
    /// Per-frame Direct3D 12 descriptors for clear, copy and resolve work.
    /// </summary>
    public const int DefaultD3D12MaxMiscDescriptorsPerFrame = 4096;
    private const string RendererSettingsPath = "user://renderer.cfg";
    public const string SeparateRenderThreadEnvironmentVariable =
        "PELDELIX_SEPARATE_RENDER_THREAD";

    /// <summary>True only inside the spawned game process.</summary>
    public static bool IsChild => OS.GetEnvironment(Marker) == "1";

    /// <summary>
    /// Spawns the game child for the active title.
    /// </summary>
    public static bool Spawn(bool elevated, out Peldelix.Launcher.Core.ProcessHandle handle, out string error)
        => Spawn(Peldelix.Core.Engine_Title.Active, elevated, out handle, out error);

    public static bool Spawn(Peldelix.Core.Engine_Title title, bool elevated,
        out Peldelix.Launcher.Core.ProcessHandle handle, out string error)
    {
        var args = new System.Collections.Generic.List<string>();
        // Editor runs need --path so the spawned executable opens this project rather than the
        // project manager.
        if (OS.HasFeature("editor"))
        {
            args.Add("--path");
            args.Add(ProjectSettings.GlobalizePath("res://"));
        }

        // Every run leaves its own --log-file. Rotate the previous run's file before Godot
        // opens this run's.
        try { System.IO.Directory.CreateDirectory(title.LogsDirectory); }
        catch (System.Exception) { }
        // One config read drives the log cap, renderer settings, driver choice, render thread,
        // profiling and GC settings below.
        var engine = Engine_PeldelixConfig.ReadFor(title, out _);
        // A log_max_files of zero or less still keeps one file: the log this run is about to
        // write.
        int keep = System.Math.Max(1, Engine_PeldelixConfig.Int(engine, "log_max_files", 20));
        // Rotation must run before the child starts, because the child reuses the same log path.
        RotateExistingLogFile(title.GodotLogPath, keep);
        args.Add("--log-file");
        args.Add(title.GodotLogPath);

        // Renderer config Godot does not expose as command-line args.
        WriteRendererSettings(engine);

        // hdr_output means the user wants a real HDR swapchain. Godot has no HDR swapchain
        // under Vulkan, so on Windows the child takes the D3D12 backend regardless of
        // rendering_driver when the toggle is on. SDR output is unaffected.
        string driver = ResolveRenderingDriver(engine, OperatingSystem.IsWindows());
        // This only logs the override; the driver itself was already chosen by
        // ResolveRenderingDriver.
        if (OperatingSystem.IsWindows() && Engine_PeldelixConfig.Bool(engine, "hdr_output", false)
            && Engine_PeldelixConfig.String(engine, "rendering_driver", "d3d12") == "vulkan")
        {
            GD.Print("[launch] HDR output is enabled: using Direct3D 12 rendering driver "
                + "on Windows (Vulkan does not support HDR swapchains in Godot)");
        }

        // Separate render thread on both D3D12 and Vulkan unless the config turns it off.
        bool separateRenderThread = ShouldUseSeparateRenderThread(engine, driver);
        if (separateRenderThread)
        {
            args.Add("--render-thread");
            args.Add("separate");
        }

        args.Add("--rendering-driver");
        args.Add(driver);

        // GPU profiling on D3D12 needs an explicit PELDELIX_D3D12_GPU_PROFILE opt-in.
        if ((!string.Equals(driver, "d3d12", StringComparison.OrdinalIgnoreCase)
                || OS.GetEnvironment("PELDELIX_D3D12_GPU_PROFILE") == "1")
            && Engine_PeldelixConfig.Bool(engine, "gpu_profile", false))
        {
            args.Add("--gpu-profile");
        }

        var env = new System.Collections.Generic.Dictionary<string, string>
        {
            [Marker] = "1",
            // The child launches one specific title and its payload module.
            ["PELDELIX_TITLE"] = title.Key,
            ["PELDELIX_PAYLOAD_MODULE"] = title.ModuleName,
        };
        // Keeps the environment flag in step with the --render-thread argument added above.
        if (separateRenderThread)
            env[SeparateRenderThreadEnvironmentVariable] = "1";
        // GCgen0size is not in engine.cfg; it is a fixed .NET allocator hint applied to
        // every launch unless the caller already set it.
        if (System.Environment.GetEnvironmentVariable("DOTNET_GCgen0size") == null)
            env["DOTNET_GCgen0size"] = "0x2000000";
        // Four server GC heaps by default.
        int heaps = Engine_PeldelixConfig.Int(engine, "gc_heaps", 4);
        // Server GC with gc_heaps heaps; gc_heaps <= 0 or an explicit DOTNET_gcServer
        // from the caller leaves the runtime's choice alone.
        if (heaps > 0 && System.Environment.GetEnvironmentVariable("DOTNET_gcServer") == null)
        {
            // DOTNET_ GC values are read as hex: gen0size 0x2000000 is 32 MiB and Gen0MaxBudget
            // 0x1000000 is 16 MiB.
            env["DOTNET_gcServer"] = "1";
            // Invariant culture keeps the heap count in plain ASCII hex digits whatever the launcher's
            // locale.
            env["DOTNET_GCHeapCount"] = "0x" + heaps.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
            env["DOTNET_GCNoAffinitize"] = "1";
            if (System.Environment.GetEnvironmentVariable("DOTNET_GCGen0MaxBudget") == null)
                env["DOTNET_GCGen0MaxBudget"] = "0x1000000";
        }

        // Opt-in RenderDoc arming for the game child (Engine_RenderDoc).
        if (Engine_RenderDoc.Arm(engine, env, out var renderDocNote))
            GD.Print("[launch] " + renderDocNote);
        else if (renderDocNote.Length != 0)
            GD.Print("[launch] " + renderDocNote);

        // Put the install's bin directory first on the child's inherited PATH.
        string binDir = Engine_AppRoot.BinDirectory;
        // A missing bin directory leaves PATH out of the overrides entirely. An empty inherited
        // PATH still gets binDir plus a trailing separator.
        if (System.IO.Directory.Exists(binDir))
        {
            string pathOld = System.Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            env["PATH"] = binDir + System.IO.Path.PathSeparator + pathOld;
        }

        // Logs the full command line, including every environment override value.
        GD.Print("[launch] " + OS.GetExecutablePath() + " "
            + string.Join(' ', args)
            + " env " + string.Join(' ', env.Select(kv => kv.Key + "=" + kv.Value))
            + (elevated ? " (as Administrator)" : ""));
        return elevated
            ? GameElevatedLaunch.Launch(OS.GetExecutablePath(), args, env, out handle, out error)
            : Platform.LaunchProcess(string.Empty, OS.GetExecutablePath(), args, env, out handle, out error);
    }

    /// <summary>
    /// Builds the [rendering] override text for the child. Passing envOverrides makes the result
    /// independent of the process environment.
    /// </summary>
    public static string BuildRendererSettingsContent(
        System.Collections.Generic.IReadOnlyDictionary<string, string> config, string forcedLightingModel = "",
        System.Collections.Generic.IReadOnlyDictionary<string, string>? envOverrides = null)
    {
        // When envOverrides is given, it replaces the process environment completely: a key
        // missing from it reads as unset.
        string? envValue(string key) => envOverrides == null
            ? System.Environment.GetEnvironmentVariable(key)
            : (envOverrides.TryGetValue(key, out var v) ? v : null);
        // Non-numeric values and values below min fall back instead of clamping, while values
        // above max are clamped. For example, 2000000 becomes 1000000 and 4096 falls back.
        int envInt(string key, int fallback, int min, int max)
            => int.TryParse(envValue(key), out int v) && v >= min ? System.Math.Clamp(v, min, max) : fallback;
        bool classicLighting = Engine_LightingFrame.IsClassic(
            forcedLightingModel.Length != 0 ? forcedLightingModel
                : Engine_PeldelixConfig.String(config, "lighting_model", "modern"));
        // Escape hatches for re-running the descriptor-heap sweep without re-editing source:
        // a parent shell variable beats the constant, so the same built binary runs any cell.
        int ceiling = envInt("PELDELIX_D3D12_MAX_RESOURCE_DESCRIPTORS", MaxD3D12ResourceDescriptors,
            16384, MaxD3D12ResourceDescriptors);
        // The ceiling is computed first because a per-frame override is capped at it. With a
        // ceiling of 16384, an override of 50000 becomes 16384.
        int perFrame = envInt("PELDELIX_D3D12_MAX_RESOURCE_DESCRIPTORS_PER_FRAME",
            DefaultD3D12MaxResourceDescriptorsPerFrame, 8192, ceiling);
        var r = new System.Text.StringBuilder();
        r.Append("[rendering]\n\n");
        r.Append($"rendering_device/staging_buffer/max_size_mb={DefaultStagingBufferMaxSizeMb}\n");
        r.Append($"rendering_device/d3d12/max_resource_descriptors={ceiling}\n");
        r.Append($"rendering_device/d3d12/max_sampler_descriptors={DefaultD3D12MaxSamplerDescriptors}\n");
        r.Append($"rendering_device/d3d12/max_resource_descriptors_per_frame={perFrame}\n");
        r.Append($"rendering_device/d3d12/max_sampler_descriptors_per_frame={DefaultD3D12MaxSamplerDescriptorsPerFrame}\n");
        r.Append($"rendering_device/d3d12/max_misc_descriptors_per_frame={DefaultD3D12MaxMiscDescriptorsPerFrame}\n");
        // Optional soft-shadow filter quality override [0-5]; absent or out of range leaves
        // the project's own value.
        if (int.TryParse(envValue("PELDELIX_D3D12_SOFT_SHADOW_QUALITY"), out int softLevel)
            && softLevel >= 0 && softLevel <= 5)
        {
            // Accepts 0 through 5 inclusive.
            r.Append($"lights_and_shadows/directional_shadow/soft_shadow_filter_quality={softLevel}\n");
        }
        // A forced lighting model beats the config's lighting_model; classic lighting turns the
        // depth prepass off.
        if (classicLighting)
            r.Append("driver/depth_prepass/enable=false\n");
        return r.ToString();
    }

    /// <summary>
    /// Only IO and access errors are caught here. Any other exception propagates to Spawn, and a
    /// failed write leaves the previous renderer.cfg in place.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "An unwritable renderer settings file only means the child uses the then-current settings.")]
    private static void WriteRendererSettings(
        System.Collections.Generic.IReadOnlyDictionary<string, string> config)
    {
        // An empty value means no forced model, so the config's lighting_model applies.
        string forcedLighting = OS.GetEnvironment("PELDELIX_LIGHTING_MODEL");
        string path = ProjectSettings.GlobalizePath(RendererSettingsPath);
        try
        {
            string renderer = BuildRendererSettingsContent(config, forcedLighting);
            System.IO.File.WriteAllText(path, renderer);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            GD.PushWarning("[launch] renderer settings not written to " + path + ": " + ex.Message);
        }
    }

    // Direct3D 12 is Windows-only; Linux and macOS choose Vulkan.
    public static string ResolveRenderingDriver(
        System.Collections.Generic.IReadOnlyDictionary<string, string> config,
        bool isWindows)
        => !isWindows
            ? "vulkan"
            : Engine_PeldelixConfig.Bool(config, "hdr_output", false)
              && Engine_PeldelixConfig.String(config, "rendering_driver", "d3d12") != "d3d12"
                ? "d3d12"
                : Engine_PeldelixConfig.String(config, "rendering_driver", "d3d12") == "d3d12"
                    ? "d3d12"
                    : "vulkan";

    /// <summary>
    /// Cap-and-rotate: when a prior run's log file exists at logPath, rename it to
    /// prev_&lt;name&gt;_&lt;its-last-write-timestamp&gt;.log beside it so the new run's own
    /// filename is free, then prune the oldest rotated logs beyond the cap.
    ///
    /// Never throws: a locked or permission-denied rename or delete is silently dropped,
    /// which only means that one log stays where it is — it never blocks the launch.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
        Justification = "Log rotation is diagnostics housekeeping; a locked/permission-denied rename must not block launch.")]
    public static void RotateExistingLogFile(string logPath, int maxFiles = 20)
    {
        // Without an existing log file, nothing is renamed and no pruning happens either.
        if (string.IsNullOrWhiteSpace(logPath) || !System.IO.File.Exists(logPath)) return;
        try
        {
            string dir = System.IO.Path.GetDirectoryName(logPath);
            // A path with no directory part, such as a root, is left alone.
            if (string.IsNullOrEmpty(dir)) return;

            string stem = System.IO.Path.GetFileNameWithoutExtension(logPath);
            string ext = System.IO.Path.GetExtension(logPath);
            // Hyphens stand in for colons because Windows filenames cannot contain colons. The
            // stamp is in local time.
            string stamp = System.IO.File.GetLastWriteTime(logPath)
                .ToString("yyyy-MM-ddTHH-mm-ss");
            string dest = System.IO.Path.Combine(dir, $"prev_{stem}_{stamp}{ext}");
            // stamp is only second-precision, so two runs in the same second would collide
            // here: File.Move refuses an existing destination.
            for (int disambiguate = 1; System.IO.File.Exists(dest); disambiguate++)
                dest = System.IO.Path.Combine(dir, $"prev_{stem}_{stamp}_{disambiguate}{ext}");
            System.IO.File.Move(logPath, dest);

            // Keep the newest rotated logs; the log about to be written counts toward
            // maxFiles. Anything else in the directory is never eligible for pruning.
            int keepRest = System.Math.Max(0, maxFiles - 1);
            // Newest first by write time. On a tie, the file just rotated wins, then the name
            // sorted descending. With maxFiles 20, 19 rotated logs survive. The pattern also
            // matches the _N disambiguated names.
            foreach (var leftover in System.IO.Directory
                .GetFiles(dir, "prev_" + stem + "_*" + ext)
                .Select(p => new System.IO.FileInfo(p))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => string.Equals(f.FullName, dest, System.StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(f => f.Name, System.StringComparer.OrdinalIgnoreCase)
                .Skip(keepRest))
            {
                // A failed delete skips only that file; the rest are still pruned.
                try { leftover.Delete(); } catch (System.Exception) { }
            }
        }
        catch (System.Exception) { /* diagnostics housekeeping must not block launch */ }
    }

    public static bool ShouldUseSeparateRenderThread(
        System.Collections.Generic.IReadOnlyDictionary<string, string> config,
        string resolvedDriver)
        // On unless the config turns render_thread off.
        => Engine_PeldelixConfig.Bool(config, "render_thread", true);
}

internal sealed record GameControllerPhysicalPublication(
    long Epoch, bool Enabled, uint Buttons, uint OtherButtons);
