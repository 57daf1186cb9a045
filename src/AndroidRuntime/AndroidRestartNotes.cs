using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldelix.Launcher.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Whether a change made from the options sheet waits for the next start. A setting waits when its
/// about text says it applies at the next start; every other setting takes its live push. A write
/// that leaves the stored value as it was changes nothing and never waits.
/// </summary>
public static class AndroidRestartNotes
{
    /// <summary>
    /// True when at least one write changes the stored value of a setting that applies only at the
    /// next start. A key missing from the file counts as the catalogue's default.
    /// </summary>
    public static bool ChangesNeedRestart(
        IReadOnlyDictionary<string, string> stored, IEnumerable<(string Name, string Value)> writes)
        => writes.Any(write => !Same(ValueOf(stored, write.Name), write.Value) && AppliesAtNextStart(write.Name));

    /// <summary>
    /// True when applying the preset to the stored values changes a setting that applies only at
    /// the next start. An unknown preset changes nothing.
    /// </summary>
    public static bool PresetNeedsRestart(IReadOnlyDictionary<string, string> stored, string preset)
    {
        IReadOnlyDictionary<string, string>? writes =
            GraphicsPresets.Writes(preset, new Dictionary<string, string>(stored, StringComparer.Ordinal));
        return writes != null && ChangesNeedRestart(stored, writes.Select(pair => (pair.Key, pair.Value)));
    }

    /// <summary>
    /// The setting's own texts, the phone's about text and the catalogue's description, are what
    /// tell the player it applies at the next start (or launch).
    /// </summary>
    private static bool AppliesAtNextStart(string key)
    {
        return SaysNextStart(AndroidSettingNames.About(key))
            || SaysNextStart(RuntimeCVarSet.All.FirstOrDefault(definition => definition.Name == key)?.Description);
    }

    private static bool SaysNextStart(string? text) => text != null
        && (text.Contains("next start", StringComparison.OrdinalIgnoreCase)
            || text.Contains("next time you start", StringComparison.OrdinalIgnoreCase)
            || text.Contains("next launch", StringComparison.OrdinalIgnoreCase));

    private static string ValueOf(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out string? value)
            ? value
            : RuntimeCVarSet.All.FirstOrDefault(definition => definition.Name == key)?.DefaultValue ?? string.Empty;

    // As the presets compare: spaces and quotes trimmed, numbers within 1e-6, text ignoring case.
    private static bool Same(string left, string right)
    {
        left = left.Trim().Trim('"');
        right = right.Trim().Trim('"');
        return double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out double leftNumber)
            && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out double rightNumber)
            ? Math.Abs(leftNumber - rightNumber) < 1e-6
            : string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
