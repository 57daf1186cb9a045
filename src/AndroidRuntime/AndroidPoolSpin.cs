using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Pins the host's job-pool spin limit.
///
/// The knob is an AppContext switch the runtime reads once, so it has to be in place before
/// anything contends. That is why it is applied from a ModuleInitializer in this runtime
/// assembly: it runs before the host's own code.
///
/// Zero always parks. An empty or <c>auto</c> value leaves the host default in place, except
/// on a low-memory device, where a game wants the park sooner.
/// </summary>
public static class AndroidPoolSpin
{
    /// <summary>
    /// The config key.
    /// </summary>
    public const string Key = "android_pool_spin";

    /// <summary>
    /// The runtime switch this writes.
    /// </summary>
    public const string RuntimeKnob = "System.Threading.ThreadPool.UnfairSemaphoreSpinLimit";

    /// <summary>
    /// The default on a low-memory device.
    /// </summary>
    public const int LowTierLimit = 35;

    /// <summary>
    /// What <see cref="Apply"/> wrote. Null when nothing was written; <see cref="Outcome"/>
    /// explains either way.
    /// </summary>
    public static int? Applied { get; private set; }

    /// <summary>
    /// Why <see cref="Applied"/> is what it is, recorded where the outcome can still be read
    /// if something goes wrong.
    /// </summary>
    public static string Outcome { get; private set; } = "not read";

    /// <summary>
    /// Maps the config value onto a limit. Null leaves the host's own default in place.
    /// Empty or <c>auto</c> is a low-memory-tier question: in that tier it is
    /// <see cref="LowTierLimit"/>, elsewhere the host's value stands. Anything unreadable
    /// also leaves the host's value.
    /// </summary>
    public static int? Resolve(string? value, bool lowMemoryTier)
    {
        // A null value reads as empty, and trimming and lowercasing let " AUTO " count as auto.
        string text = (value ?? "").Trim().ToLowerInvariant();
        if (text.Length == 0 || text is "auto")
        {
            return lowMemoryTier ? LowTierLimit : null;
        }
        // NumberStyles.None rejects a sign, spaces and separators, so "-5", "+5" and "1,000" give
        // null and the host keeps its own value. A number past int.MaxValue also gives null. "0"
        // parses to 0, which always parks.
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int number) ? number : null;
    }

    /// <summary>
    /// The config file a game's own config would line up with, derived from its package.
    /// Null when the name is not what it must be in shape, in which case the read falls
    /// back to defaults.
    /// </summary>
    public static string? ConfigPathFor(string cmdline)
    {
        // /proc/self/cmdline ends its first argument at a NUL. A ':' suffix is cut too, so
        // "pkg:worker" and "pkg" map to one config file.
        int end = cmdline.IndexOfAny(['\0', ':']);
        string package = end < 0 ? cmdline : cmdline[..end];
        // A '/' would add a path segment under /data/data, so such a name gives no path at all.
        if (package.Length == 0 || package.Contains('/'))
        {
            return null;
        }
        return "/data/data/" + package + "/files/runtime/peldelix.toml";
    }

    [ModuleInitializer]
    internal static void Apply()
    {
        // Only the Android process applies it.
        if (!Core.Engine_Platform.IsLinuxBionic)
        {
            return;
        }
        // Any failure here, such as an unreadable cmdline or config, leaves Applied null and
        // records the exception's type in Outcome.
        try
        {
            string? path = ConfigPathFor(File.ReadAllText("/proc/self/cmdline"));
            // With no path, both keys read as absent, which is the same as auto.
            IReadOnlyDictionary<string, string> values = path is null
                ? new Dictionary<string, string>()
                : Launcher.Core.RuntimeConfig.ReadValues(path);
            values.TryGetValue(Key, out string? raw);
            // The bootstrap's own low-RAM answer, so this does not ask it a second time.
            values.TryGetValue("android_low_ram_mode", out string? lowRam);
            bool lowTier = Game.AndroidMemoryRelease.ResolveLowRamMode(
                (lowRam ?? "auto").Trim().ToLowerInvariant(),
                Game.AndroidMemoryRelease.LowRamPhone());
            Applied = Resolve(raw, lowTier);
            // The switch is only set when a limit resolved. Otherwise nothing is written and the
            // runtime's own default stands.
            if (Applied is int limit)
            {
                AppContext.SetData(RuntimeKnob, limit);
            }
            // For example: "35 rounds (android_pool_spin = auto, low-memory tier on)".
            Outcome = $"{(Applied is int n ? n + " rounds" : "the runtime's own")}"
                + $" ({Key} = {raw ?? "auto"}, low-memory tier {(lowTier ? "on" : "off")})";
        }
        catch (Exception error)
        {
            Outcome = "the runtime's own (" + error.GetType().Name + ")";
        }
    }
}
