/*
 * Keeps the launcher's runtime settings as one merged key/value map, built from two per-title
 * config files and written back to both. ReloadFromPaths reads the primary file and overlays keys
 * the secondary title owns from the secondary file. It then lets unowned keys fill gaps, fills
 * remaining cvar defaults and derives the compound readouts lighting_preset, performance_preset
 * and graphics_preset. The Apply, Refresh and Reset methods change Values and then call Save,
 * which splits Values across the two files while keeping each file's own root paths. Panel state
 * lives in a separate Ini section that saves on every set, and the static helpers turn cvar
 * definitions into grouped, filtered and searchable rows, display names, descriptions and option
 * lists.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Environment = System.Environment;

namespace Peldelix.Launcher.Core;

public sealed class RuntimeSettingsModel
{
    /// <summary>
    /// Path of the primary title's config file, set by ReloadFromPaths; Save fills it from
    /// Installer when it is still empty.
    /// </summary>
    public string ConfigPath
    {
        get;
        private set;
    } = string.Empty;

    /// <summary>
    /// Path of the secondary title's config file; on reload it only receives defaults when the file
    /// already exists on disk.
    /// </summary>
    public string SecondaryConfigPath
    {
        get;
        private set;
    } = string.Empty;

    /// <summary>
    /// Merged view that the UI edits, sorted by ordinal key order. ReloadFromPaths replaces the
    /// whole instance, so a reference taken before a reload no longer tracks the model.
    /// </summary>
    public SortedDictionary<string, string> Values
    {
        get;
        private set;
    } = new(StringComparer.Ordinal);

    /// <summary>
    /// Cleared on each reload; afterwards it holds the first preparation error, a save error, or
    /// the success line written by Save.
    /// </summary>
    public string StatusMessage
    {
        get;
        private set;
    } = string.Empty;

    /// <summary>
    /// Free text used by BuildGroups; any non-empty filter also lifts the advanced-tier hiding.
    /// </summary>
    public string Filter
    {
        get;
        set;
    } = string.Empty;

    /// <summary>
    /// Snapshots of each file as last read or successfully written. Save starts from them, so keys
    /// absent from Values survive a write (for example file-only keys after ResetAllToDefaults
    /// clears Values).
    /// </summary>
    private SortedDictionary<string, string> _fable2StoredValues = new(StringComparer.Ordinal);
    private SortedDictionary<string, string> _fable3StoredValues = new(StringComparer.Ordinal);

    /// <summary>
    /// RexNet definitions are shown under this name by DisplayCategory and ranked by it in
    /// GroupRank.
    /// </summary>
    private const string MultiplayerCategory = "Multiplayer";

    // ---- Graphics Presets ----

    public string CurrentGraphicsPreset()
    {
        return GraphicsPresets.Current(Values);
    }

    /// <summary>
    /// Nothing is saved when Apply reports no change; otherwise the lighting readout is re-derived
    /// from the now-current ranges before saving.
    /// </summary>
    public void ApplyGraphicsPreset(string presetName)
    {
        if (GraphicsPresets.Apply(presetName, Values))
        {
            Values["lighting_preset"] = CurrentLightingPreset();
            Save();
        }
    }

    /// <summary>
    /// Called after one setting changes. It returns false without saving when graphics presets are
    /// not offered or the key is not a preset member. When it returns true, the member keeps the
    /// player's value and only the readout is re-derived.
    /// </summary>
    public bool RefreshGraphicsPreset(string changedSetting)
    {
        if (!GraphicsPresets.Offered || !GraphicsPresets.Members.Contains(changedSetting))
        {
            return false;
        }
        Values["graphics_preset"] = CurrentGraphicsPreset();
        Save();
        return true;
    }

    /// <summary>
    /// Re-derives the readout and writes only when it differs from the stored one, so an unchanged
    /// state causes no file write.
    /// </summary>
    public void RefreshGraphicsPreset()
    {
        if (!GraphicsPresets.Offered)
        {
            return;
        }
        string derived = CurrentGraphicsPreset();
        if (Values.TryGetValue("graphics_preset", out string? stored) && stored == derived)
        {
            return;
        }
        Values["graphics_preset"] = derived;
        Save();
    }

    /// <summary>
    /// Sets the readout without saving; the reload and tab-reset paths that call it save (or not)
    /// themselves.
    /// </summary>
    private void ReadGraphicsPreset()
    {
        if (GraphicsPresets.Offered)
        {
            Values["graphics_preset"] = CurrentGraphicsPreset();
        }
    }

    /// <summary>
    /// The "android" preset is applied first and max_fps is set after it, so 30 wins over whatever
    /// the preset wrote for that key.
    /// </summary>
    private void ApplyPhoneDefaults()
    {
        if (GraphicsPresets.Offered)
        {
            GraphicsPresets.Apply("android", Values);
            Values["max_fps"] = "30";
        }
    }

    // ---- Panel state ----

    private const string PanelSection = "Settings";
    /// <summary>
    /// These keys live in the Ini PanelSection, apart from the runtime config files; each setter
    /// saves the Ini immediately.
    /// </summary>
    private const string ShowAdvancedKey = "ShowAdvanced";
    private const string ShowDeveloperKey = "ShowDebugTab";
    private const string ActiveTabKey = "ActiveTab";
    // Show Advanced gates the power-user tier; Debug Tab gates the Developer tab.
    public bool ShowAdvanced
    {
        get => Ini.GetBool(ShowAdvancedKey, false, PanelSection);
        set
        {
            Ini.SetBool(ShowAdvancedKey, value, PanelSection);
            Ini.Save();
        }
    }

    public bool ShowDeveloperSettings
    {
        // When the key is absent, the Developer tab defaults to shown, unlike ShowAdvanced, which
        // defaults to hidden.
        get => Ini.GetBool(ShowDeveloperKey, true, PanelSection);
        set
        {
            Ini.SetBool(ShowDeveloperKey, value, PanelSection);
            Ini.Save();
        }
    }

    public SettingsTab ActiveTab
    {
        // Parsing ignores case, and any stored name that is not a SettingsTab member reads back as
        // Display.
        get => Enum.TryParse(Ini.GetString(ActiveTabKey, SettingsTab.Display.ToString(), PanelSection),
                             ignoreCase: true, out SettingsTab tab)
            ? tab
            : SettingsTab.Display;
        set
        {
            Ini.SetString(ActiveTabKey, value.ToString(), PanelSection);
            Ini.Save();
        }
    }

    // Whether a definition belongs to the advanced tier. Remapping rows
    // (Input categories) and the RexNet category stay essential.
    public static bool IsAdvanced(RuntimeCVarDefinition definition)
    {
        // Android menu adaptation: a listed phone decision wins; null means
        // no decision row, so the desktop rules below apply.
        if (AndroidLauncherSettings.Advanced(definition.Name) is bool phoneTier)
        {
            return phoneTier;
        }
        // Essential (always-visible) settings, never advanced-tier.
        if (definition.Name is "lighting_model" or "materials_modernized"
            or "texture_upscaling_enabled" or "lighting_preset" or "graphics_preset" or "hdr_output"
            or "bloom_scale" or "performance_preset")
        {
            return false;
        }
        // Display settings are essential.
        if (RuntimeConfig.IsDisplayCVar(definition.Name))
        {
            return false;
        }
        // Developer and rendering categories are always advanced.
        if (definition.Category is "Developer" or "Lighting" or "Textures")
        {
            return true;
        }

        // Performance-diagnostic keys and debug switches stay advanced.
        if (definition.Name is "renderdoc" or "debanding" or "renderdoc_path" or "gc_heaps"
            or "perf_overlay" or "gpu_profile" or "render_thread" or "android_render_thread"
            or "draw_latency_ticks"
            or "prop_fade_fraction" or "mesh_lod_pixels" or "cull_back_faces" or "prop_cull_min_pixels"
            or "texture_mipmap_bias" or "video_skip_after"
            or "occlusion_culling")
        {
            return true;
        }
        // Wrapper-synthesized keys (not among the real cvar definitions) are
        // advanced; real cvars are essential. Controls remapping rows and the
        // RexNet category are never advanced.
        return !RuntimeCVarsGodot.Definitions.Contains(definition)
            && !definition.Category.StartsWith("Input", StringComparison.Ordinal)
            && definition.Category != "RexNet";
    }

    // ---- Look ----

    public string CurrentLook()
    {
        // A missing lighting_model counts as modern, and quotes and whitespace are stripped;
        // "classic" or "fable" count as classic. A missing materials_modernized counts as
        // modernized. For example, model "classic" with materials "true" mixes the two styles and
        // returns "custom".
        string model = Values.TryGetValue("lighting_model", out var storedModel) ? storedModel.Trim().Trim('"') : "modern";
        bool classic = model.Equals("classic", StringComparison.OrdinalIgnoreCase) || model.Equals("fable", StringComparison.OrdinalIgnoreCase);
        bool modernized = !Values.TryGetValue("materials_modernized", out var storedMaterials)
            || RuntimeConfig.NormalizeBoolValue(storedMaterials) == "true";
        if (!classic && modernized)
        {
            // A missing tone curve reads as "fable", and an empty one also maps to modern_fable;
            // "all" is what ApplyLook writes for modern_filmic.
            string curve = Values.TryGetValue("modern_tone_curve", out var storedCurve) ? storedCurve.Trim().Trim('"').ToLowerInvariant() : "fable";
            return curve switch
            {
                "" or "fable" => "modern_fable",
                "filmic" or "all" => "modern_filmic",
                _ => "custom"
            };
        }
        if (classic && !modernized)
        {
            return "classic";
        }
        return "custom";
    }

    /// <summary>
    /// Any look other than "classic" writes the modern pair, and only "modern_filmic" stores the
    /// "all" tone curve. A classic look leaves modern_tone_curve as it was, since CurrentLook
    /// ignores it for classic.
    /// </summary>
    public void ApplyLook(string look)
    {
        bool classic = look == "classic";
        Values["lighting_model"] = classic ? "classic" : "modern";
        Values["materials_modernized"] = classic ? "false" : "true";
        if (!classic)
        {
            Values["modern_tone_curve"] = look == "modern_filmic" ? "all" : "fable";
        }
        Save();
    }

    // ---- Lighting Presets ----
    public static readonly IReadOnlyDictionary<string, LightingPreset> Presets = new Dictionary<string, LightingPreset>(StringComparer.OrdinalIgnoreCase)
    {
        ["performance"] = new LightingPreset(45.0, 30.0),
        ["balanced"] = new LightingPreset(65.0, 50.0),
        ["quality"] = new LightingPreset(85.0, 70.0)
    };

    /// <summary>
    /// Ranges for placed lights and their shadows, compared against placed_light_range and
    /// placed_shadow_range.
    /// </summary>
    public sealed record LightingPreset(double LightRange, double ShadowRange);

    public string CurrentLightingPreset()
    {
        // Missing, empty or unparsable values fall back to 65/50. A preset matches only when both
        // ranges are within 1.0, so 64.5/50.8 gives "balanced" while 65/30 gives "custom". The
        // presets are 20 apart, so at most one can match.
        double curLight = ParseDouble(GetValueOrDefault("placed_light_range", "65.0"), "65.0");
        double curShadow = ParseDouble(GetValueOrDefault("placed_shadow_range", "50.0"), "50.0");

        foreach (var p in Presets)
        {
            if (Math.Abs(curLight - p.Value.LightRange) < 1.0 && Math.Abs(curShadow - p.Value.ShadowRange) < 1.0)
                return p.Key;
        }
        return "custom";
    }

    public void ApplyLightingPreset(string presetName)
    {
        // Unknown names change nothing and do not save. The key is stored lowercased because the
        // lookup ignores case.
        if (Presets.TryGetValue(presetName, out var p))
        {
            var pnLower = presetName.ToLowerInvariant();
            Values["lighting_preset"] = pnLower;
            Values["placed_light_range"] = p.LightRange.ToString("0.0", CultureInfo.InvariantCulture);
            Values["placed_shadow_range"] = p.ShadowRange.ToString("0.0", CultureInfo.InvariantCulture);

            // Cascade terrain AO resolution per preset
            Values["terrain_ao_resolution"] = pnLower switch
            {
                "performance" => "2048",
                "quality" => "8192",
                _ => "4096"
            };
            // Cascade static-prop shadow resolution per preset
            Values["static_shadow_resolution"] = pnLower == "quality" ? "4096" : "2048";
            // The desktop and graphics readouts are re-derived after the ranges and resolutions
            // are written, because those keys can change which preset the stored values match.
            if (DesktopGraphicsPresets.Offered)
            {
                Values["performance_preset"] = CurrentDesktopPreset();
            }
            if (GraphicsPresets.Offered)
            {
                Values["graphics_preset"] = CurrentGraphicsPreset();
            }
            Save();
        }
    }

    // ---- Desktop graphics presets ----

    // Desktop menu adaptation: the declared Performance preset, derived from
    // the stored member values.
    public string CurrentDesktopPreset()
    {
        return DesktopGraphicsPresets.Current(Values);
    }

    // Returns whether any preset member changed (caller re-syncs the row).
    public bool ApplyDesktopPreset(string presetName)
    {
        // Returns false without saving when Apply reports no change; on a change the lighting
        // readout is re-derived, mirroring ApplyGraphicsPreset.
        if (!DesktopGraphicsPresets.Apply(presetName, Values))
        {
            return false;
        }
        Values["lighting_preset"] = CurrentLightingPreset();
        Save();
        return true;
    }

    // True when the change was a preset member: in that case the member keeps
    // the player's value and only the preset readout is re-derived.
    public bool RefreshDesktopPreset(string changedSetting)
    {
        if (!DesktopGraphicsPresets.Offered || !DesktopGraphicsPresets.Members.Contains(changedSetting))
        {
            return false;
        }
        Values["performance_preset"] = CurrentDesktopPreset();
        Save();
        return true;
    }

    /// <summary>
    /// Writes only when the derived preset differs from the stored readout.
    /// </summary>
    public void RefreshDesktopPreset()
    {
        if (!DesktopGraphicsPresets.Offered)
        {
            return;
        }
        string derived = CurrentDesktopPreset();
        if (Values.TryGetValue("performance_preset", out string? stored) && stored == derived)
        {
            return;
        }
        Values["performance_preset"] = derived;
        Save();
    }

    // Radio-row grouping over fullscreen/borderless.
    public string GetWindowMode()
    {
        // Fullscreen is checked first, so a file with both flags true reads as fullscreen;
        // ApplyWindowMode writes both flags, so after it at most one is true.
        if (Values.TryGetValue("fullscreen", out var f)
            && RuntimeConfig.NormalizeBoolValue(f) == "true")
        {
            return "fullscreen";
        }
        if (Values.TryGetValue("borderless", out var b)
            && RuntimeConfig.NormalizeBoolValue(b) == "true")
        {
            return "borderless";
        }
        return "windowed";
    }

    public void ApplyWindowMode(string mode)
    {
        // Any unrecognised mode string falls to the default branch and becomes windowed.
        switch (mode)
        {
            case "fullscreen":
                Values["fullscreen"] = "true";
                Values["borderless"] = "false";
                break;
            case "borderless":
                Values["fullscreen"] = "false";
                Values["borderless"] = "true";
                break;
            default:
                Values["fullscreen"] = "false";
                Values["borderless"] = "false";
                break;
        }
        Save();
    }

    /// <summary>
    /// Sets the readout without saving, for the reload and tab-reset paths.
    /// </summary>
    private void ReadDesktopPreset()
    {
        if (DesktopGraphicsPresets.Offered)
        {
            Values["performance_preset"] = CurrentDesktopPreset();
        }
    }

    // Balanced defaults for every preset member key (shared by the Reset paths).
    private void ApplyDesktopDefaults()
    {
        // Applies the "balanced" preset to the member keys without saving; ResetAllToDefaults
        // saves afterwards.
        if (DesktopGraphicsPresets.Offered)
        {
            DesktopGraphicsPresets.Apply("balanced", Values);
        }
    }

    // ---- Load / Save ----

    public void Initialize()
    {
        // Reloads only on the first call; later changes on disk need an explicit Reload.
        if (_initialized)
        {
            return;
        }
        _initialized = true;
        Reload();
    }

    private bool _initialized;

    public void Reload()
    {
        // Reuses the mods-roots override passed to the most recent ReloadFromPaths, and
        // Installer's paths for both titles.
        ReloadFromPaths(Installer.GetRuntimeConfigPath(Engine_Title.Fable2), Installer.GetRuntimeConfigPath(Engine_Title.Fable3), _modsRootsOverride);
    }

    private IReadOnlyDictionary<string, string>? _modsRootsOverride;

    /// <summary>
    /// The order matters: the cvar set is refreshed first because every later loop walks
    /// RuntimeCVarSet.All. With ensureDefaults set, defaults are written to disk before the files
    /// are read, so the read sees them.
    /// </summary>
    public void ReloadFromPaths(string fable2ConfigPath, string fable3ConfigPath, IReadOnlyDictionary<string, string>? modsRootsByTitleKey = null, bool ensureDefaults = true)
    {
        StatusMessage = string.Empty;
        ConfigPath = fable2ConfigPath;
        SecondaryConfigPath = fable3ConfigPath;
        _modsRootsOverride = modsRootsByTitleKey;
        if (modsRootsByTitleKey == null)
        {
            RuntimeCVarSet.Refresh(null);
        }
        else
        {
            RuntimeCVarSet.Refresh(modsRootsByTitleKey);
        }

        if (ensureDefaults)
        {
            // A preparation failure is reported but loading continues; only the first error is
            // kept in StatusMessage.
            if (!RuntimeConfig.EnsureDefaultsForTitle(Engine_Title.Fable2, ConfigPath, out string f2Error))
            {
                StatusMessage = $"Failed to prepare {Path.GetFileName(ConfigPath)}: {f2Error}";
            }

            // The Fable 3 file only gets its defaults when it already exists
            if (File.Exists(SecondaryConfigPath) && !RuntimeConfig.EnsureDefaultsForTitle(Engine_Title.Fable3, SecondaryConfigPath, out string f3Error))
            {
                if (StatusMessage.Length == 0)
                    StatusMessage = $"Failed to prepare {Path.GetFileName(SecondaryConfigPath)}: {f3Error}";
            }
        }

        // Read each file's own keys
        _fable2StoredValues = RuntimeConfig.ReadValues(ConfigPath);
        _fable3StoredValues = RuntimeConfig.ReadValues(SecondaryConfigPath);

        // The merged map starts as an ordinal copy of the primary file, so primary-only keys are
        // present from the outset.
        Values = new SortedDictionary<string, string>(_fable2StoredValues, StringComparer.Ordinal);

        // Overlay FW3-owned keys from the separate Fable 3 config file
        foreach (var def in RuntimeCVarSet.All)
        {
            // Keys owned by the secondary title take the secondary file's value whenever it has
            // one, replacing any primary value. Unowned keys only fill gaps the primary file left.
            // Keys owned by any other title come from the primary file alone.
            if (def.OwnerTitle == Engine_Title.Fable3.Folder)
            {
                if (_fable3StoredValues.TryGetValue(def.Name, out var val))
                    Values[def.Name] = val;
            }
            else if (def.OwnerTitle is null
                     // Per-title-isolated roots (game_data_root, cache_root, user_data_root)
                     // always read from their own file. Letting the other file's
                     // values fill them would silently merge the two games'
                     // data and cache trees.
                     && !IsPerTitleIsolatedRoot(def.Name)
                     && !Values.ContainsKey(def.Name)
                     && _fable3StoredValues.TryGetValue(def.Name, out var sharedVal))
                Values[def.Name] = sharedVal;
        }

        // Invalidate cached engine switches so they pick up any external change
        Engine_Switches.Invalidate();

        // Fill in defaults for all cvars
        foreach (var def in RuntimeCVarSet.All)
        {
            // Any cvar that neither file supplied gets its definition default.
            if (!Values.ContainsKey(def.Name))
                Values[def.Name] = def.DefaultValue;
        }

        // Legacy scale values (<= 8.0) from the old spinner map to the
        // 40/60/80 ranges and are persisted with the next Save.
        if (Values.TryGetValue("placed_light_range", out var lr)
            && double.TryParse(lr, NumberStyles.Float, CultureInfo.InvariantCulture, out var lrVal)
            && lrVal <= 8.0)
        {
            // For example, 1.0 becomes 40.0, 1.5 becomes 60.0, and 2.0 or 8.0 become 80.0; values
            // above 8.0 are left untouched. Because the new value is only in Values, it reaches
            // disk at the next Save.
            Values["placed_light_range"] = (lrVal <= 1.1 ? 40.0 : lrVal >= 1.9 ? 80.0 : 60.0)
                .ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Derive the compound "lighting_preset" readout from the stored values
        Values["lighting_preset"] = CurrentLightingPreset();
        // The readouts are derived last, after overlay, defaults and migration, so they describe
        // the final merged values.
        ReadDesktopPreset();
        ReadGraphicsPreset();
    }

    // Keys whose value MUST come from the active title's own config file
    // and never be overlaid by the other title's file.
    private static bool IsPerTitleIsolatedRoot(string key)
    {
        // Exact, case-sensitive comparison against the three root keys.
        return key == "game_data_root" || key == "cache_root" || key == "user_data_root";
    }

    /// <summary>
    /// The primary file receives its snapshot plus every key in Values, including keys owned by the
    /// secondary title. The secondary file receives its snapshot plus only the secondary title's
    /// cvars. If the primary write fails, the method returns before touching the secondary file,
    /// and both snapshots stay as they were.
    /// </summary>
    public void Save()
    {
        // Fall back to the global config filenames if Save is called
        // before a Reload set the paths.
        if (string.IsNullOrEmpty(ConfigPath))
        {
            // Saving before any reload still has somewhere to write.
            ConfigPath = Installer.GetRuntimeConfigPath(Engine_Title.Fable2);
        }
        if (string.IsNullOrEmpty(SecondaryConfigPath))
        {
            SecondaryConfigPath = Installer.GetRuntimeConfigPath(Engine_Title.Fable3);
        }

        // Build a sorted copy preserving all keys from the Fable 2 file
        SortedDictionary<string, string> currentVals = new(_fable2StoredValues, StringComparer.Ordinal);
        // Values overwrites the snapshot key by key, so a key present only in the snapshot keeps
        // its stored value.
        foreach (var kvp in Values)
        {
            currentVals[kvp.Key] = kvp.Value;
        }

        // Ensure that isolated directories from a previous load are not overwritten with empty strings
        // when the user edits unrelated menu options.
        foreach (string key in new[] { "game_data_root", "cache_root" })
        {
            // For example, a stored game_data_root of "/games/a" with an empty or missing Values
            // entry is written back as "/games/a"; user_data_root is not guarded here.
            if (_fable2StoredValues.TryGetValue(key, out var origVal) && !string.IsNullOrEmpty(origVal))
            {
                if (!Values.TryGetValue(key, out var checkVal) || string.IsNullOrEmpty(checkVal))
                {
                    currentVals[key] = origVal;
                }
            }
        }

        // Write Fable 2 config
        if (!RuntimeConfig.WriteValuesForTitle(Engine_Title.Fable2, ConfigPath, currentVals, out var f2WriteErr))
        {
            StatusMessage = $"Failed to save {Path.GetFileName(ConfigPath)}: {f2WriteErr}";
            return;
        }

        // Refresh the cached snapshot so it reflects what was just persisted.
        _fable2StoredValues = currentVals;

        // Build a sorted copy preserving all keys from the Fable 3 file
        SortedDictionary<string, string> currentVals3 = new(_fable3StoredValues, StringComparer.Ordinal);

        // When the secondary snapshot lacks either root key, PopulateDefaultRoots is given the map
        // and the secondary path before the cvars are overlaid.
        bool f3HasRoots = currentVals3.ContainsKey("game_data_root") && currentVals3.ContainsKey("cache_root");
        if (!f3HasRoots)
        {
            RuntimeConfig.PopulateDefaultRoots(currentVals3, SecondaryConfigPath);
        }

        // Overlay only FW3 keys. Per-title-isolated roots (game_data_root,
        // cache_root, user_data_root) MUST come from the Fable 3 file untouched.
        foreach (var def in RuntimeCVarSet.For(Engine_Title.Fable3))
        {
            // For the isolated roots, the secondary snapshot's non-empty value is kept and Values
            // is never copied in. An empty snapshot value leaves whatever the map already holds.
            if (IsPerTitleIsolatedRoot(def.Name))
            {
                if (_fable3StoredValues.TryGetValue(def.Name, out var keep) && !string.IsNullOrEmpty(keep))
                {
                    currentVals3[def.Name] = keep;
                }
                continue;
            }
            // Secondary cvars missing from Values keep their snapshot value.
            if (Values.TryGetValue(def.Name, out var val))
            {
                currentVals3[def.Name] = val;
            }
        }

        // Write Fable 3 config
        if (!RuntimeConfig.WriteValuesForTitle(Engine_Title.Fable3, SecondaryConfigPath, currentVals3, out var f3WriteErr))
        {
            StatusMessage = $"Failed to save {Path.GetFileName(SecondaryConfigPath)}: {f3WriteErr}";
            return;
        }

        // The secondary snapshot advances only after its write succeeds.
        _fable3StoredValues = currentVals3;

        // The success message and the switch invalidation are reached only when both writes
        // succeed.
        StatusMessage = $"Saved settings ({Path.GetFileName(ConfigPath)} & {Path.GetFileName(SecondaryConfigPath)})";
        Engine_Switches.Invalidate();
    }

    public void ResetAllToDefaults()
    {
        // Only non-empty roots are restored after the clear; user_data_root is not backed up, so
        // it returns to its definition default.
        string? gameDataRootBackup = Values.TryGetValue("game_data_root", out var g) ? g : null;
        string? cacheRootBackup = Values.TryGetValue("cache_root", out var c) ? c : null;
        Values.Clear();
        foreach (var def in RuntimeCVarSet.All)
        {
            Values[def.Name] = def.DefaultValue;
        }
        if (!string.IsNullOrEmpty(gameDataRootBackup))
            Values["game_data_root"] = gameDataRootBackup;

        if (!string.IsNullOrEmpty(cacheRootBackup))
            Values["cache_root"] = cacheRootBackup;
        // Desktop defaults go first, then phone defaults (each only when that preset set is
        // offered), then the lighting readout, then one save.
        ApplyDesktopDefaults();
        ApplyPhoneDefaults();
        Values["lighting_preset"] = CurrentLightingPreset();
        Save();
    }

    /// <summary>
    /// Desktop builds take values from the "balanced" preset, other builds from the Android tab
    /// defaults; either map may be null, and then every reset key uses its definition default.
    /// </summary>
    public void ResetTabToDefaults(SettingsTab tab)
    {
        // Desktop builds reset each tab's preset-driven members to their
        // Balanced values, not the single-cvar defaults.
        IReadOnlyDictionary<string, string>? balanced = DesktopGraphicsPresets.Offered
            ? DesktopGraphicsPresets.Values("balanced")
            : AndroidSettingsLayout.TabDefaults(); // Android menu adaptation: Android tab+subsection defaults
        // Only visible cvars classified onto the given tab are reset; the isolated roots are
        // skipped.
        foreach (var def in RuntimeCVarSet.All)
        {
            // Tab reset touches only single-owner settings; the per-title
            // isolated roots are left alone.
            if (IsPerTitleIsolatedRoot(def.Name))
            {
                continue;
            }
            if (!RuntimeConfig.ShouldShowCVar(def))
            {
                continue;
            }
            if (DesktopSettingMetadata.Classify(def).Tab == tab)
            {
                // A value in the preset map wins over the cvar's definition default.
                if (balanced != null && balanced.TryGetValue(def.Name, out var presetDefault))
                {
                    Values[def.Name] = presetDefault;
                    continue;
                }
                Values[def.Name] = def.DefaultValue;
            }
        }
        // The readouts are recomputed after the reset so they match the new values before saving.
        Values["lighting_preset"] = CurrentLightingPreset();
        ReadDesktopPreset();
        ReadGraphicsPreset();
        Save();
    }

    /// <summary>
    /// Returns essential and advanced section lists. Sections appear in the order their first
    /// definition occurs in RuntimeCVarSet.All, and rows within a section are sorted by
    /// presentation Order. OrderBy is stable, so equal orders keep definition order.
    /// </summary>
    public (List<(string category, List<RuntimeCVarDefinition> items)> sections, List<(string category, List<RuntimeCVarDefinition> items)> advanced) BuildTabSections(SettingsTab tab, bool includeContextualHidden = false)
    {
        List<string> orderedSections = [];
        var essentialMap = new Dictionary<string, List<(RuntimeCVarDefinition item, int order)>>(StringComparer.Ordinal);

        List<string> orderedAdvancedSections = [];
        var advancedMap = new Dictionary<string, List<(RuntimeCVarDefinition item, int order)>>(StringComparer.Ordinal);

        foreach (var def in RuntimeCVarSet.All)
        {
            if (!RuntimeConfig.ShouldShowCVar(def))
                continue;

            SettingPresentation presentation = DesktopSettingMetadata.Classify(def);
            // Rows drawn by hero, composite or lighting-modal widgets are left out here, so they
            // are not listed twice.
            if (presentation.Tab != tab || presentation.HandledByHeroOrComposite || presentation.HandledByLightingModal)
                continue;

            // Show or hide based on contextual dependencies -- contextual
            // search matches bypass this filter to capture hidden settings
            if (!includeContextualHidden && !DesktopSettingMetadata.IsContextuallyVisible(def, Values))
                continue;

            // The tier comes from the presentation metadata, not from IsAdvanced.
            bool isEssential = presentation.Tier == SettingTier.Essential;
            var sectionMap = isEssential ? essentialMap : advancedMap;
            var orderedList = isEssential ? orderedSections : orderedAdvancedSections;

            if (!sectionMap.TryGetValue(presentation.Section, out var items))
            {
                items = [];
                sectionMap[presentation.Section] = items;
                orderedList.Add(presentation.Section);
            }

            items.Add((def, presentation.Order));
        }

        var rendered = orderedSections.Select(sec =>
            (sec, essentialMap[sec].OrderBy(x => x.order).Select(x => x.item).ToList())).ToList();

        var advancedRendered = orderedAdvancedSections.Select(sec =>
            (sec, advancedMap[sec].OrderBy(x => x.order).Select(x => x.item).ToList())).ToList();

        return (rendered, advancedRendered);
    }

    /// <summary>
    /// Searches the entire settings index across all tabs for definitions matching the query.
    /// Returns a list of tabs, section names, and matched settings, sorted in tab/section order.
    /// </summary>
    public List<(SettingsTab tab, string section, List<RuntimeCVarDefinition> items)> SearchAll(string query, bool includeDeveloper)
    {
        // A null query counts as empty, and an empty query returns no results. Both the query and
        // the haystack are lowercased, so matching ignores case.
        string q = (query ?? string.Empty).Trim().ToLowerInvariant();
        // Developer rows are searchable only with includeDeveloper set, or
        // when the query is part of their internal name.
        if (q.Length == 0)
            return [];

        var orderedTabsAndSections = new List<(SettingsTab tab, string section)>();
        var buckets = new Dictionary<(SettingsTab tab, string section), List<(RuntimeCVarDefinition item, int order)>>();

        foreach (var def in RuntimeCVarSet.All)
        {
            if (!RuntimeConfig.ShouldShowCVar(def))
                continue;

            SettingPresentation presentation = DesktopSettingMetadata.Classify(def);

            // With includeDeveloper false, a Developer-tab row still matches when its internal
            // name contains the query.
            if (presentation.Tab == SettingsTab.Developer && !includeDeveloper && !def.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                continue;

            // Hero-mapped rows handled by the Lighting/Graphics explicit widgets
            if (presentation.HandledByHeroOrComposite &&
                (def.Name == "performance_preset" || def.Name == "graphics_preset"))
                continue;

            // The haystack joins the internal name, label, display name, section, full tab name,
            // owner title, summary and description, so a hit on any of them includes the row.
            string nameForSearch = (def.Name + " " + presentation.Label + " " + FormatDisplayName(def) + " " +
                                    presentation.Section + " " + DesktopSettingMetadata.TabFullName(presentation.Tab) + " " +
                                    (def.OwnerTitle ?? string.Empty) + " " + (presentation.Summary ?? string.Empty) + " " + def.Description).ToLowerInvariant();

            if (!nameForSearch.Contains(q, StringComparison.Ordinal))
                continue;

            var key = (presentation.Tab, presentation.Section);
            if (!buckets.TryGetValue(key, out var items))
            {
                items = [];
                buckets[key] = items;
                orderedTabsAndSections.Add(key);
            }

            items.Add((def, presentation.Order));
        }

        // Buckets are sorted by the tab enum's numeric value. The sort is stable, so sections
        // within one tab keep their first-seen order.
        return orderedTabsAndSections
            .OrderBy(k => (int)k.tab)
            .Select(k => (k.tab, k.section, buckets[k].OrderBy(x => x.order).Select(x => x.item).ToList()))
            .ToList();
    }

    // ---- Derived UI state ----

    public List<(string category, List<RuntimeCVarDefinition> items)> BuildGroups()
    {
        // The filter is lowercased once here, and MatchesFilter lowercases each haystack to match.
        var filterLower = Filter.ToLowerInvariant();
        List<string> orderedCategories = [];
        var byCategory = new Dictionary<string, List<RuntimeCVarDefinition>>(StringComparer.Ordinal);
        // A filter search spans every settings page, not just the current mode
        bool includeAll = ShowAdvanced || filterLower.Length > 0;
        foreach (var def in RuntimeCVarSet.All)
        {
            if (!RuntimeConfig.ShouldShowCVar(def))
            {
                continue;
            }
            if (!MatchesFilter(def, filterLower))
            {
                continue;
            }
            // Only the lighting preset, HDR Output and Bloom Scale rows of the
            // Lighting category are listed here.
            if (def.Category == "Lighting" && def.Name is not ("lighting_preset" or "hdr_output" or "bloom_scale"))
            {
                continue;
            }
            // IsAdvanced is consulted only when advanced rows are hidden and no filter is active.
            if (!includeAll && IsAdvanced(def))
            {
                continue;
            }
            // Grouping uses the display category, so display cvars and RexNet rows land in the
            // Display and Multiplayer groups; groups are then stably ordered by GroupRank.
            string category = DisplayCategory(def);
            if (!byCategory.TryGetValue(category, out var catList))
            {
                catList = [];
                byCategory[category] = catList;
                orderedCategories.Add(category);
            }
            catList.Add(def);
        }

        return orderedCategories
            .OrderBy(GroupRank)
            .Select(category => (category, byCategory[category]))
            .ToList();
    }

    /// <summary>
    /// Unlisted categories rank 7, between Discord (6) and Developer (9); for example "Audio" gets
    /// 7 and keeps its first-seen position among other rank-7 groups.
    /// </summary>
    private static int GroupRank(string category)
    {
        return category switch
        {
            "Display" => 0,
            "Lighting" => 1,
            "Video" => 2,
            // Controls and its per-device subsections share one rank.
            "Controls" => 3,
            _ when category.StartsWith("Controls: ", StringComparison.Ordinal) => 3,
            "Textures" => 4,
            MultiplayerCategory => 5,
            "Discord" => 6,
            "Developer" => 9,
            _ => 7
        };
    }

    private static string DisplayCategory(RuntimeCVarDefinition definition)
    {
        // Display cvars go to Display whatever their declared category.
        if (RuntimeConfig.IsDisplayCVar(definition.Name))
        {
            return "Display";
        }
        if (definition.Category == "RexNet")
        {
            return MultiplayerCategory;
        }
        return definition.Category;
    }

    private static bool MatchesFilter(RuntimeCVarDefinition definition, string filter)
    {
        if (filter.Length == 0)
        {
            return true;
        }
        // Searches the name, formatted display name, category and description; the caller passes
        // an already-lowercased filter.
        var haystack = (definition.Name + " " + FormatDisplayName(definition) + " " + definition.Category + " " + definition.Description).ToLowerInvariant();
        return haystack.Contains(filter, StringComparison.Ordinal);
    }

    // Per-key overrides from the settings-menu names (AndroidSettingNames);
    // other rows keep the generic word split.
    public static string FormatDisplayName(RuntimeCVarDefinition definition)
    {
        // A named override from AndroidSettingNames takes precedence over the generic word split.
        if (AndroidSettingNames.Name(definition.Name) is { } named)
        {
            return named;
        }

        // Splits on underscores and drops empty parts. Known words are replaced wherever they
        // occur, and otherwise only the first part is capitalised. For example, "max_fps" becomes
        // "Max FPS" and "placed_light_range" becomes "Placed light range".
        string[] parts = definition.Name.Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            if (DisplayWords.TryGetValue(parts[i], out string? replacement))
            {
                parts[i] = replacement;
            }
            else if (i == 0)
            {
                parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i][1..];
            }
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// The lookup is ordinal, so only lowercase parts are replaced.
    /// </summary>
    private static readonly Dictionary<string, string> DisplayWords = new(StringComparer.Ordinal)
    {
        ["aa"] = "AA",
        ["ao"] = "AO",
        ["cl"] = "CL",
        ["csv"] = "CSV",
        ["fps"] = "FPS",
        ["fsr"] = "FSR",
        ["fx"] = "FX",
        ["gc"] = "GC",
        ["gi"] = "GI",
        ["gpu"] = "GPU",
        ["hdr"] = "HDR",
        ["io"] = "IO",
        ["lod"] = "LOD",
        ["lua"] = "Lua",
        ["mb"] = "MB",
        ["ms"] = "ms",
        ["msaa"] = "MSAA",
        ["orm"] = "ORM",
        ["postfx"] = "Post-FX",
        ["renderdoc"] = "RenderDoc",
        ["rexcrt"] = "RexCRT",
        ["rexnet"] = "RexNet",
        ["taa"] = "TAA",
        ["vfs"] = "VFS",
        ["vsync"] = "VSync",
        ["xam"] = "XAM"
    };

    // Description copy references other settings by internal name (optionally
    // backticked); each is resolved to its display name, backticks stripped.
    public static string FormatDescription(RuntimeCVarDefinition definition)
    {
        // The pattern needs at least two lowercase or digit runs joined by underscores, so single
        // words are left alone. For example, "`max_fps`" becomes "Max FPS". Names that match no
        // definition keep their original text, backticks included. Each match scans
        // RuntimeCVarSet.All linearly.
        string source = AndroidSettingNames.About(definition.Name) ?? definition.Description;
        return Regex.Replace(source, @"`?\b[a-z0-9]+(?:_[a-z0-9]+)+\b`?",
            match =>
            {
                string key = match.Value.Trim('`');
                RuntimeCVarDefinition? target = RuntimeCVarSet.All.FirstOrDefault(d => d.Name == key);
                return target is null ? match.Value : FormatDisplayName(target);
            });
    }

    // Curated resolution lists per aspect ratio (lowest -> highest), fitted
    // to the monitor the menu renders on.
    private static readonly Dictionary<string, string[]> ResolutionsByAspect = new(StringComparer.Ordinal)
    {
        ["16:9"] = ["1280x720", "1366x768", "1600x900", "1920x1080", "2560x1440", "3200x1800", "3840x2160"],
        ["16:10"] = ["1280x800", "1440x900", "1680x1050", "1920x1200", "2560x1600", "3840x2400"],
        ["4:3"] = ["1024x768", "1280x960", "1400x1050", "1600x1200", "2048x1536"],
        ["21:9"] = ["2560x1080", "3440x1440", "3840x1600", "5120x2160"],
        ["32:9"] = ["3840x1080", "5120x1440"],
    };

    /// <summary>
    /// Only display_resolution gets computed options; every other cvar uses its AllowedValues
    /// string, apart from the locked driver row.
    /// </summary>
    public static List<RuntimeCVarOption> OptionsFor(RuntimeCVarDefinition definition, IReadOnlyDictionary<string, string> values)
    {
        // rendering_driver is locked to Vulkan off Windows; a single-entry
        // options list makes the row read-only.
        // display_resolution offers the aspect-matched curated sizes fitted
        // to the monitor the menu renders on.
        if (IsLockedRenderingDriver(definition))
        {
            return [new("vulkan", "Vulkan")];
        }
        if (definition.Name != "display_resolution")
        {
            return ParseAllowedValues(definition.AllowedValues);
        }
        // A missing or empty aspect reads as 16:9, and an aspect with no curated list also uses
        // the 16:9 sizes.
        string aspect = values.TryGetValue("display_aspect", out var persisted) && persisted.Length > 0
            ? persisted : "16:9";
        var curated = (ResolutionsByAspect.TryGetValue(aspect, out var candidates) ? candidates : ResolutionsByAspect["16:9"]);

        List<RuntimeCVarOption> fitted = FitToMonitor(curated, aspect, values).Select(size => new RuntimeCVarOption(size, size)).ToList();
        if (DesktopGraphicsPresets.Offered)
        {
            // "native" is placed first and only when desktop presets are offered.
            fitted.Insert(0, new("native", "Match Window"));
        }
        return fitted;
    }

    public static bool IsLockedRenderingDriver(RuntimeCVarDefinition definition)
    {
        // The driver row is locked on every operating system other than Windows.
        return definition.Name == "rendering_driver" && !OperatingSystem.IsWindows();
    }

    // Whether the process is executing inside a .NET test host. Headless
    // runners can report unusable monitor geometry, so resolution fitting
    // stands down under test.
    private static bool IsRunningUnderTestHost()
    {
        // Matches when either the app domain's friendly name or the process command line contains
        // "testhost", ignoring case.
        return AppDomain.CurrentDomain.FriendlyName.Contains("testhost", StringComparison.OrdinalIgnoreCase)
            || Environment.CommandLine.Contains("testhost", StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> FitToMonitor(string[] candidates, string aspect, IReadOnlyDictionary<string, string> values)
    {
        if (IsRunningUnderTestHost())
        {
            return [.. candidates]; // deterministic static list under test; see IsRunningUnderTestHost
        }

        Vector2I screen;
        IReadOnlyList<Vector2I> modes;
        try
        {
            // A monitor value is used only when it parses and lies within the current screen
            // count; otherwise screen 0 is measured.
            int screenIndex = 0;
            if (values.TryGetValue("monitor", out string? monitorText)
                && int.TryParse(monitorText, out int monitor)
                && monitor >= 0 && monitor < DisplayServer.GetScreenCount())
            {
                screenIndex = monitor;
            }
            screen = DisplayServer.ScreenGetSize(screenIndex);
        }
        catch (Exception)
        {
            // Any exception from the display server falls back to the full curated list.
            return [.. candidates];
        }
        if (screen.X <= 0 || screen.Y <= 0)
        {
            return [.. candidates];
        }

        // Display modes that match the aspect take precedence over the curated sizes; they are
        // returned in the reverse of ForScreen's order.
        modes = DisplayModes.ForScreen(screen);
        if (modes.Count > 0)
        {
            List<string> supported = modes
                .Where(size => MatchesAspect(size, aspect))
                .Select(size => $"{size.X}x{size.Y}")
                .ToList();
            if (supported.Count > 0)
            {
                supported.Reverse();
                return supported;
            }
        }

        // Keeps the curated sizes that fit the screen in both dimensions; entries that do not
        // parse are dropped.
        var fitted = candidates
            .Where(size => Parse(size) is { } s && s.X <= screen.X && s.Y <= screen.Y)
            .ToList();
        // The screen's own size is added when it matches the aspect and is missing, then the list
        // is re-sorted by width. For example, a 1680x945 screen at 16:9 gives 1280x720, 1366x768,
        // 1600x900, 1680x945.
        string own = $"{screen.X}x{screen.Y}";
        if (!fitted.Contains(own, StringComparer.Ordinal) && MatchesAspect(screen, aspect))
        {
            fitted.Add(own);
            // Restore intended order lowest -> highest after the append.
            fitted.Sort((a, b) => (Parse(a)?.X ?? 0).CompareTo(Parse(b)?.X ?? 0));
        }
        // When nothing fits, the smallest curated size is returned, so the list is never empty.
        return fitted.Count == 0 ? [candidates[0]] : fitted; // smallest curated size on a tiny monitor
    }

    private static Vector2I? Parse(string size)
    {
        // Requires at least one digit before the x: "1920x1080" gives (1920, 1080), while "x1080"
        // or "abc" give null.
        int sep = size.IndexOf('x');
        return sep > 0 && int.TryParse(size[..sep], out int w) && int.TryParse(size[(sep + 1)..], out int h)
            ? new Vector2I(w, h)
            : null;
    }

    private static bool MatchesAspect(Vector2I size, string aspect)
    {
        int colon = aspect.IndexOf(':');
        if (colon <= 0 || !int.TryParse(aspect[..colon], out int aw) || !int.TryParse(aspect[(colon + 1)..], out int ah)
            || ah == 0 || size.Y == 0)
        {
            return false;
        }
        // The tolerance is a 1% relative difference. 1366x768 (1.7786 against 1.7778) passes for
        // 16:9, while 1280x1024 against 4:3 (1.25 against 1.333, about 6%) fails.
        double target = (double)aw / ah;
        return Math.Abs((double)size.X / size.Y - target) / target <= 0.01;
    }

    public static List<RuntimeCVarOption> ParseAllowedValues(string? allowedValues)
    {
        List<RuntimeCVarOption> result = [];
        if (string.IsNullOrEmpty(allowedValues))
        {
            return result;
        }

        // The format is comma-separated entries, each either "value" or "value|label". For
        // example, "low|Low, high" gives (low, Low) and (high, high); blank entries are skipped.
        string[] parts = allowedValues.Split(',');
        foreach (string part in parts)
        {
            var item = part.Trim();
            if (item.Length == 0)
            {
                continue;
            }
            int sep = item.IndexOf('|');
            result.Add(sep < 0 ? new RuntimeCVarOption(item, item) : new RuntimeCVarOption(item[..sep].Trim(), item[(sep + 1)..].Trim()));
        }
        return result;
    }

    public string GetValueOrDefault(string key, string fallback)
    {
        // An empty stored value counts as missing and yields the fallback.
        if (Values.TryGetValue(key, out var value) && value.Length > 0)
        {
            return value;
        }
        return fallback;
    }

    public static int ParseInt(string value, string fallback)
    {
        // When the value does not parse, the fallback string is parsed instead, and 0 is returned
        // when that fails too.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            return int.TryParse(fallback, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fallbackParsed) ? fallbackParsed : 0;
        }
        return parsed;
    }

    public static double ParseDouble(string value, string fallback)
    {
        // Invariant culture makes "65.0" parse the same under any locale; on failure the fallback
        // is parsed, then 0.0.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
        {
            return double.TryParse(fallback, NumberStyles.Float, CultureInfo.InvariantCulture, out double fallbackParsed) ? fallbackParsed : 0.0;
        }
        return parsed;
    }
}
