using System.Globalization;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Launcher.Core;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android's presentation of the launcher: the PC stanza's settings and layout
/// with this platform's own stanza and sections.
/// </summary>
public static class AndroidLauncherSettings
{
    /// <summary>
    /// Hidden on Android whenever graphics presets are offered; see Shows.
    /// </summary>
    private static readonly HashSet<string> DesktopOnly = new(StringComparer.Ordinal)
    {
        "fullscreen", "monitor", "borderless", "display_aspect",
        "display_resolution", "vsync_mode", "rendering_driver",
        "msaa", "taa",
        "render_scaler", "fsr_quality", "fsr_sharpness",
        "performance_preset", "performance_preset_revision",
    };

    // Settings kept out of Advanced while graphics presets are offered.
    internal static readonly HashSet<string> PlayerFacing = new(StringComparer.Ordinal)
    {
        "graphics_preset", "max_fps", "fps_counter", "render_scale_percent",
        "android_baked_shadows", "android_skip_intro_videos", "camera_invert_x", "camera_invert_y",
        "controller_vibration", "vibration_strength", "rexnet",
        "rexnet_display_name", "coop_split_screen", "coop_split_screen_orientation",
    };

    // Paths that stay with each title's own config.
    private static readonly HashSet<string> PerTitleKeys = new(StringComparer.Ordinal)
    {
        "game_data_root", "update_data_root", "cache_root", "user_data_root",
    };

    // Markers copied to a sibling config that lacks them.
    private static readonly string[] MigrationMarkers = { "placed_light_shadows_world" };

    /// <summary>
    /// With presets offered only the desktop-only rows hide; without them every Android runtime key
    /// hides instead.
    /// </summary>
    public static bool Shows(string name) => GraphicsPresets.Offered
        ? !DesktopOnly.Contains(name)
        : !RuntimeCVarsAndroid.AllKeys.Contains(name);

    /// <summary>
    /// Null when presets are not offered, so no Advanced split is decided here.
    /// </summary>
    public static bool? Advanced(string name) =>
        GraphicsPresets.Offered ? !PlayerFacing.Contains(name) : null;

    public static bool ShowsLook => !GraphicsPresets.Offered;

    public static void Prepare(string runtimeRoot, string? gameRoot)
    {
        var runtime = AndroidRuntimeOptions.PhysicalPath(runtimeRoot, "runtime root");
        // The active title's own config.
        var config = Path.Combine(runtime, Engine_Title.Active.ConfigFileName);
        var values = RuntimeConfig.ReadValues(config);
        // Snapshot of the values as read from disk, before any change below, so
        // ShareWithOtherTitles can tell which keys this call changed.
        var before = new Dictionary<string, string>(values, StringComparer.Ordinal);
        var stamp = false;
        // A missing or blank log path is filled; a set one is kept.
        if (!values.TryGetValue("log_file", out var log) || string.IsNullOrWhiteSpace(log))
        {
            values["log_file"] = Path.Combine(runtime, "logs", "peldelix.log");
            stamp = true;
        }

        // Before the preset upgrades below: its values seed a fresh install,
        // while a value already on disk wins.
        stamp |= ApplyPresetOnce(values);
        stamp |= GraphicsPresets.Upgrade(values);

        if (gameRoot is not null)
        {
            var physicalGame = AndroidRuntimeOptions.PhysicalPath(gameRoot, "game root");

            // Runs on every call; it returns early once the update bank exists.
            PrepareUpdateBank(physicalGame);

            // Game-owned (or unset) is overwritten to this profile's root;
            // an external folder stays untouched.
            if (!values.TryGetValue("game_data_root", out var owned)
                || string.IsNullOrWhiteSpace(owned)
                || SamePath(owned, Path.Combine(runtime, "assets"))
                || OwnedGamePath(owned, runtime) && !SamePath(owned, physicalGame))
            {
                // A path under phone-installs that names another install is rewritten to this one,
                // and so is the runtime's own assets folder.
                values["game_data_root"] = physicalGame;
                stamp = true;
            }
        }

        // Written only when something changed; a failed write throws instead of carrying on with
        // stale paths.
        if (stamp
            && !RuntimeConfig.WriteValues(config, values, out var error))
            throw new IOException($"Cannot prepare Android launcher paths: {error}");

        // Runs even when nothing was written, and its result is ignored here.
        ShareWithOtherTitles(config, before, values);
    }

    // Settings are one setup, not one game's: every title's config
    // receives what the launcher changed.
    public static bool ShareWithOtherTitles(
        string config,
        IReadOnlyDictionary<string, string> before,
        IReadOnlyDictionary<string, string> after)
    {
        // The full path gives a directory even for a bare file name.
        var directory = Path.GetDirectoryName(Path.GetFullPath(config)) ?? string.Empty;
        var fileName = Path.GetFileName(config);
        // A config named after no title has no siblings, so there is nothing to fail.
        if (!Engine_Title.All.Any(title => string.Equals(
            title.ConfigFileName, fileName, StringComparison.OrdinalIgnoreCase)))
            return true;
        // Per-title keys and title-owned rows stay the editing profile's;
        // everything else crosses.
        var definitions = new Dictionary<string, RuntimeCVarDefinition>(StringComparer.Ordinal);
        // TryAdd keeps the first definition when a name repeats.
        foreach (var definition in RuntimeCVarSet.All)
            definitions.TryAdd(definition.Name, definition);
        var saved = true;
        foreach (var title in Engine_Title.All)
        {
            if (string.Equals(
                title.ConfigFileName, fileName, StringComparison.OrdinalIgnoreCase))
                continue;
            var sibling = Path.Combine(directory, title.ConfigFileName);
            try
            {
                var present = File.Exists(sibling);
                var values = present
                    ? RuntimeConfig.ReadValues(sibling)
                    : new SortedDictionary<string, string>(StringComparer.Ordinal);
                // A missing sibling is always written, even if no key crosses.
                var changed = !present;
                foreach (var (key, value) in after)
                {
                    if (PerTitleKeys.Contains(key)
                        || !definitions.TryGetValue(key, out var definition)
                        || definition.OwnerTitle is not null
                        || !definition.AppliesTo(title))
                        continue;
                    // An existing sibling only takes keys whose value differs from the snapshot; a
                    // missing sibling takes every shareable key.
                    if (present && before.TryGetValue(key, out var previous) && previous == value)
                        continue;
                    if (!values.TryGetValue(key, out var existing) || existing != value)
                    {
                        values[key] = value;
                        changed = true;
                    }
                }
                // Migration markers cross too, so the sibling does not
                // migrate the value just copied again.
                foreach (var marker in MigrationMarkers)
                {
                    // A marker the sibling already has is never overwritten.
                    if (after.TryGetValue(marker, out var markerValue) && !values.ContainsKey(marker))
                    {
                        values[marker] = markerValue;
                        changed = true;
                    }
                }
                changed |= GraphicsPresets.Upgrade(values);
                if (changed
                    && !RuntimeConfig.WriteValuesForTitle(title, sibling, values, out _))
                    saved = false;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failure on one sibling does not stop the others; it only makes the result
                // false.
                saved = false;
            }
        }
        return saved;
    }

    // The graphics preset is chosen once, when the config has none yet.
    public static bool ApplyPresetOnce(
        IDictionary<string, string> values, string? adapter = null)
    {
        // Any present value, even a blank one, counts as already chosen.
        if (values.ContainsKey("graphics_preset"))
            return false;
        var (name, fps) = FirstPreset(adapter ?? AdapterName());
        // Low-memory phones always start on the low preset.
        if (Engine_Platform.IsAndroid && AndroidMemoryRelease.LowRamPhone()) name = "android_low";
        // If the preset name is rejected, neither fps nor the marker is written.
        if (!GraphicsPresets.Apply(name, values))
            return false;
        values["max_fps"] = fps;
        // Written here so ShareWithOtherTitles can copy the marker to siblings that lack it.
        values["placed_light_shadows_world"] = "false";
        return true;
    }

    // Adreno GPUs below the 700 series start on the low preset; everything
    // else starts on the standard one.
    public static (string name, string fps) FirstPreset(string adapter)
    {
        // "Adreno (TM) 650" gives tier 650, so the low preset; "Adreno 730" gives the standard
        // one. No match, including an empty name, gives the standard preset.
        var match = System.Text.RegularExpressions.Regex.Match(
            adapter, @"Adreno\D{0,8}(\d{3})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (match.Success
            && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var tier)
            && tier < 700)
            return ("android_low", "30");
        return ("android", "30");
    }

    private static string AdapterName()
    {
        // Off Android the empty name makes FirstPreset pick the standard preset.
        if (!Engine_Platform.IsAndroid) return string.Empty;
        // Any failure while querying the adapter is treated as an unknown GPU.
        try { return Godot.RenderingServer.GetVideoAdapterName() ?? string.Empty; }
        catch (Exception) { return string.Empty; }
    }

    // Copies the game's data bank into its update root once, when the
    // update root has none yet.
    public static void PrepareUpdateBank(string gameRoot)
    {
        var official = Path.Combine(gameRoot, TitleUpdate.DataBankRelativePath);
        var bank = Path.Combine(Engine_GameData.UpdateRootFor(gameRoot), TitleUpdate.DataBankRelativePath);
        // Never replaces an update bank that already exists.
        if (!File.Exists(official) || File.Exists(bank))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(bank)!);
        File.Copy(official, bank, overwrite: false);
    }

    // phone-installs/install-<32 hex>/game under the title directory;
    // anything else is an external install.
    private static bool OwnedGamePath(string path, string runtimeRoot) =>
        System.Text.RegularExpressions.Regex.IsMatch(
            Path.GetRelativePath(
                Path.Combine(AndroidRuntimeOptions.TitleDirectory(
                    Path.GetDirectoryName(runtimeRoot) ?? runtimeRoot, null), "phone-installs"), path)
                .Replace('\\', '/'),
            @"\Ainstall-[0-9a-f]{32}/game\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// "/a/b/" and "/a/b" are equal; the comparison ignores case only on Windows.
    /// </summary>
    private static bool SamePath(string left, string right) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
