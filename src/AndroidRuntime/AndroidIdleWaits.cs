using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The phone's idle-wait settings for the native guest: how its waiting threads sleep, its tick
/// wait, its frame-report interval, RexNet's idle wait and the wait-check interval. The guest reads
/// them once, when it starts, from the environment, so they take effect at the next launch. Each
/// is handed over under its settings key as PELDELIX_ plus the key in capitals, as the other
/// settings the native side reads from the environment are; numbers are kept inside their stated
/// ranges and switches go as 1 or 0.
/// </summary>
public static class AndroidIdleWaits
{
    private static readonly (string Key, bool Default)[] Switches =
    [
        ("android_guest_yield_backoff", true),
        ("android_guest_short_sleeps", false),
    ];

    private static readonly (string Key, int Default, int Min, int Max)[] Numbers =
    [
        ("android_guest_tick_wait_us", 500, 500, 8000),
        ("android_guest_completion_ms", 1, 1, 8),
        ("android_rexnet_idle_wait_ms", 16, 16, 1000),
        ("android_guest_wait_check_ms", 1, 1, 100),
    ];

    /// <summary>The environment variables to set before the guest starts, one per setting.</summary>
    public static IEnumerable<(string Name, string Value)> Environment(IReadOnlyDictionary<string, string> values)
    {
        foreach (var (key, fallback) in Switches)
        {
            yield return (VariableOf(key), Engine_PeldelixConfig.Bool(values, key, fallback) ? "1" : "0");
        }
        foreach (var (key, fallback, min, max) in Numbers)
        {
            yield return (VariableOf(key),
                Math.Clamp(Engine_PeldelixConfig.Int(values, key, fallback), min, max).ToString(CultureInfo.InvariantCulture));
        }
    }

    private static string VariableOf(string key) => "PELDELIX_" + key.ToUpperInvariant();
}
