using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Peldelix.Core;
using Peldelix.Launcher.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The quick-settings sheet's fields.
///
/// The settings themselves live in peldelix.toml, under the same keys the launcher writes them
/// to, so nothing here is a third copy that could drift. Graphics settings also take a live
/// push, so a running game picks them up without a restart.
///
/// The config writes go through RuntimeConfig, shared with the launcher through
/// Launcher.Core, and a write that fails is reported as an IOException.
/// </summary>
public static class AndroidQuickSettings
{
    // Frame caps, in the order they are offered in. 0 means no limit.
    public static readonly int[] FrameCaps = [0, 20, 30, 40, 60];

    // Vibration on/off and its strength in percent. A config nothing has written a
    // strength to reads as VibrationStrengthDefault.
    public const string VibrationKey = "controller_vibration";

    // Defined once here, never re-spelled at each call site.
    public const string SkipLauncherKey = "android_skip_launcher";
    public const string VibrationStrengthKey = "vibration_strength";
    public const int VibrationStrengthDefault = 50;

    // The preset chips.
    // Order is low → high, the way the chips read left to right.
    public static readonly string[] Presets = ["android_low", "android_mid", "android", "android_high"];

    /// <summary>
    /// A negative cap is looked up as 0, so it shows as "Frame limit". For example, 45 gives "Frame
    /// limit: 45 FPS" and 30 gives "Frame limit".
    /// </summary>
    public static string FrameCapLabel(int cap)
    {
        // A cap the chips offer is shown by its chip; any other value is spelled out.
        return Array.IndexOf(FrameCaps, Math.Max(0, cap)) < 0
            ? $"Frame limit: {cap} FPS"
            : "Frame limit";
    }

    // Five chips share one line, so a value limits to a few glyphs.
    public static string FrameCapChoiceLabel(int cap) =>
        cap > 0 ? cap.ToString(CultureInfo.InvariantCulture) : "∞";

    public static string PresetLabel(string preset) =>
        "Preset: " + GraphicsPresets.Label(preset);

    /// <summary>
    /// A negative max_fps in the file reads as 0, which means no limit.
    /// </summary>
    public static int FrameCap(string config) =>
        Math.Max(0, Engine_PeldelixConfig.Int(RuntimeConfig.ReadValues(config), "max_fps", 0));

    public static string Preset(string config) =>
        GraphicsPresets.Current(RuntimeConfig.ReadValues(config));

    public static string FpsCounterLabel(bool on) =>
        on ? "FPS counter: On" : "FPS counter: Off";

    /// <summary>
    /// The frame counter's own on/off state, read off the shared config. Defaults to off.
    /// </summary>
    public static bool FpsCounter(string config) =>
        Engine_PeldelixConfig.Bool(RuntimeConfig.ReadValues(config), "fps_counter", false);

    /// <summary>
    /// Writes fps_counter back to the shared config.
    /// </summary>
    public static void SetFpsCounter(string config, bool on)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        values["fps_counter"] = on ? "true" : "false";
        Write(config, values);
    }

    public static string SkipLauncherLabel(bool on) =>
        on ? "Skip launcher: On" : "Skip launcher: Off";

    /// <summary>
    /// Skip launcher's own on/off state. Defaults to off.
    /// </summary>
    public static bool SkipLauncher(string config) =>
        Engine_PeldelixConfig.Bool(RuntimeConfig.ReadValues(config), SkipLauncherKey, false);

    /// <summary>
    /// Writes android_skip_launcher back to the shared config.
    /// </summary>
    public static void SetSkipLauncher(string config, bool on)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        values[SkipLauncherKey] = on ? "true" : "false";
        Write(config, values);
    }

    public static string VibrationLabel(int level) =>
        level > 0 ? $"Vibration: {level}%" : "Vibration: Off";

    // Off is a real state ("controller_vibration" = false), read here as level 0.
    public static int VibrationLevel(string config)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        // A missing controller_vibration key counts as on. Clamping keeps an enabled strength at 1
        // or above, so a stored 0 reads as 1 rather than as off.
        if (!Engine_PeldelixConfig.Bool(values, VibrationKey, defaultValue: true))
        {
            return 0;
        }
        return Math.Clamp(Engine_PeldelixConfig.Int(values, VibrationStrengthKey, VibrationStrengthDefault), 1, 100);
    }

    // Vibration's own cycle order. A value off the list moves to the first entry.
    public static readonly int[] VibrationLevels = [100, 75, 50, 25, 0];

    /// <summary>
    /// A value off the list gives IndexOf -1, and -1 + 1 lands on index 0 (100). For example, 50
    /// moves to 25, 0 wraps to 100, and 60 goes to 100.
    /// </summary>
    public static int NextVibrationLevel(int current) =>
        VibrationLevels[(Array.IndexOf(VibrationLevels, Math.Max(0, current)) + 1) % VibrationLevels.Length];

    public static void SetVibrationLevel(string config, int level)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        // Turning vibration off only flips the flag and leaves the stored strength as it was.
        values[VibrationKey] = level > 0 ? "true" : "false";
        if (level > 0)
        {
            values[VibrationStrengthKey] =
                Math.Clamp(level, 1, 100).ToString(CultureInfo.InvariantCulture);
        }
        Write(config, values);
    }

    public static void SetFrameCap(string config, int cap)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        // A negative cap is stored as 0.
        values["max_fps"] = Math.Max(0, cap).ToString(CultureInfo.InvariantCulture);
        Write(config, values);
    }

    /// <summary>
    /// A preset sets several values together, so it ends in one write and each value is then
    /// handed over one push at a time.
    /// </summary>
    public static void ApplyPreset(string config, string preset, Action<string, string> live)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        // Writes is taken before Apply changes values. An unknown preset throws before the file is
        // touched.
        IReadOnlyDictionary<string, string>? writes = GraphicsPresets.Writes(preset, values);
        if (writes is null || !GraphicsPresets.Apply(preset, values))
        {
            throw new ArgumentException("Unknown graphics preset: " + preset, nameof(preset));
        }
        // The file is written before any live push, so a failed write throws and nothing reaches
        // the running game.
        Write(config, values);
        foreach ((string name, string value) in writes)
        {
            live(name, value);
        }
    }

    /// <summary>
    /// The value the file holds for a key, falling back to the catalogue's own default so the
    /// chips this reads back from are never blank. It reads the file again rather than caching.
    /// </summary>
    public static string Value(string config, string key)
    {
        if (!RuntimeConfig.ReadValues(config).TryGetValue(key, out string? value))
        {
            // A key that is neither in the file nor in the catalogue reads as an empty string.
            return RuntimeCVarSet.All.FirstOrDefault(definition => definition.Name == key)?.DefaultValue ?? "";
        }
        // TOML writes strings quoted; the chips want the bare value.
        return value.Trim().Trim('"');
    }

    // A graphics CVar is two writes: the file (so the next start agrees) and the running
    // value (so this launch does).
    public static void SetGraphics(string config, string key, string value, Action<string, string> live)
    {
        SetGraphics(config, [(key, value)], live);
    }

    /// <summary>
    /// One read, one write, then the same number of live pushes, so several settings moved by
    /// one control end in a single file write.
    /// </summary>
    public static void SetGraphics(
        string config,
        IEnumerable<(string Key, string Value)> settings,
        Action<string, string> live)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        // The chips read graphics_preset back, so a hand-set knob must re-derive the preset
        // in the same write that moved it.
        List<(string Key, string Value)> pushed = settings.ToList();
        foreach ((string key, string value) in pushed)
        {
            values[key] = value;
        }
        values["graphics_preset"] = GraphicsPresets.Current(values);
        // If the write fails it throws, and no live push happens.
        Write(config, values);
        foreach ((string key, string value) in pushed)
        {
            live(key, value);
        }
    }

    /// <summary>
    /// Touch-overlay opacity, read straight off the shared config file, the same way
    /// FrameCap reads max_fps, and clamped to 0.1–1.
    /// </summary>
    public const string TouchOpacityKey = "touch_opacity";

    /// <summary>
    /// A missing key reads as 0.5.
    /// </summary>
    public static float TouchOpacity(string config) =>
        Math.Clamp(Engine_PeldelixConfig.Float(RuntimeConfig.ReadValues(config), TouchOpacityKey, 0.5f), 0.1f, 1f);

    /// <summary>
    /// Writes touch_opacity back to the shared config, rounded to one decimal and clamped
    /// to 0.1–1.
    /// </summary>
    public static void SetTouchOpacity(string config, float opacity)
    {
        SortedDictionary<string, string> values = RuntimeConfig.ReadValues(config);
        // For example, 0.66 is stored as "0.7", and 0.04 rounds to 0.0, which is then clamped to
        // "0.1".
        values[TouchOpacityKey] =
            Math.Clamp(MathF.Round(opacity, 1), 0.1f, 1f).ToString("0.0", CultureInfo.InvariantCulture);
        Write(config, values);
    }

    private static void Write(string config, IReadOnlyDictionary<string, string> values)
    {
        // The other titles read the same keys, so the write is shared with them, along with
        // what this config held before it.
        SortedDictionary<string, string> before = RuntimeConfig.ReadValues(config);
        // The "before" snapshot has to be read ahead of WriteValues; afterwards the file would
        // already hold the new values.
        if (!RuntimeConfig.WriteValues(config, values, out string reason))
        {
            // Sharing with the other titles only happens after a successful write, so they never
            // receive values this file failed to keep.
            throw new IOException($"Cannot write {config}: {reason}");
        }
        AndroidLauncherSettings.ShareWithOtherTitles(config, before, values);
    }
}
