/*
 * Holds four graphics presets as maps from cvar name to string value, with Balanced as the base
 * map and the other three built from it by overrides (Ultra goes through High). Current works out
 * which preset a config matches, and Apply writes a preset's name, its revision stamp and all its
 * values into a mutable config. ApplyInitialPresetOnce seeds a config that has no preset key yet.
 * Upgrade re-applies the named preset when the stored revision is older than Revision. Both of
 * these return false without changes unless Offered is true, which holds only when
 * GraphicsPresets.Offered is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Desktop graphics preset catalog. Existing config values remain user-owned.
/// </summary>
public static class DesktopGraphicsPresets
{
    /// <summary>
    /// Config key that stores the active preset name; RevisionKey stores the Revision under which
    /// the preset values were last written.
    /// </summary>
    public const string Key = "performance_preset";
    public const string RevisionKey = "performance_preset_revision";
    /// <summary>
    /// Upgrade compares the stored stamp with this number, so raising it makes every config with a
    /// named preset be rewritten with that preset's current values.
    /// </summary>
    public const int Revision = 5;

    public const string Low = "low";
    public const string Balanced = "balanced";
    public const string High = "high";
    public const string Ultra = "ultra";
    /// <summary>
    /// Custom has no value map and is not in Order; Label, Summary and Values treat any
    /// unrecognised name, including null, the same way as Custom.
    /// </summary>
    public const string Custom = "custom";
    public const string DefaultPreset = Balanced;

    /// <summary>
    /// The order in which Current tests presets; the first preset whose every key matches is
    /// returned.
    /// </summary>
    public static readonly IReadOnlyList<string> Order = [Low, Balanced, High, Ultra];

    /// <summary>
    /// True exactly when GraphicsPresets.Offered is false.
    /// </summary>
    public static bool Offered => !GraphicsPresets.Offered;

    /// <summary>
    /// Defines the complete key set: WithOverrides rejects keys missing here, so every preset has
    /// exactly these keys and MemberSet equals them. Static fields initialise in textual order, so
    /// this map must stay above the maps derived from it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BalancedValues =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["render_scaler"] = "fsr",
            ["fsr_quality"] = "ultra_quality",
            ["render_scale_percent"] = "100",
            ["screen_space_aa"] = "fxaa",
            ["sdfgi_enabled"] = "false",
            ["gi_half_resolution"] = "true",
            ["volumetric_fog"] = "true",
            ["sun_shadows"] = "true",
            ["sun_shadow_map"] = "2048",
            ["sun_shadow_splits"] = "4",
            ["sun_shadow_filter"] = "3",
            ["sun_shadow_distance"] = "150",
            ["tree_shadow_reach"] = "stated",
            ["placed_light_limit"] = "24",
            ["placed_light_shadows"] = "true",
            ["placed_shadow_limit"] = "2",
            ["lighting_preset"] = "balanced",
            ["placed_light_range"] = "65.0",
            ["placed_shadow_range"] = "50.0",
            ["terrain_ao_resolution"] = "4096",
            ["static_shadow_resolution"] = "2048",
            ["texture_orm_height_enabled"] = "true",
            ["anisotropic_filtering"] = "2",
            ["tree_card_lod"] = "true",
            ["mesh_lod_pixels"] = "1.25",
            ["prop_cull_distance_scale"] = "0.85",
            ["entity_draw_distance_scale"] = "1.5",
            ["cloth_distance_scale"] = "1.25",
            ["corpse_lifetime_seconds"] = "45",
        };

    /// <summary>
    /// Keys not listed keep their Balanced values, e.g. render_scaler stays "fsr" and
    /// sun_shadow_map stays "2048".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LowValues =
        WithOverrides(BalancedValues, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["fsr_quality"] = "quality",
            ["volumetric_fog"] = "false",
            ["sun_shadow_splits"] = "2",
            ["sun_shadow_filter"] = "2",
            ["sun_shadow_distance"] = "100",
            ["placed_light_limit"] = "16",
            ["placed_light_shadows"] = "true",
            ["placed_shadow_limit"] = "1",
            ["lighting_preset"] = "performance",
            ["placed_light_range"] = "45.0",
            ["placed_shadow_range"] = "30.0",
            ["terrain_ao_resolution"] = "2048",
            ["static_shadow_resolution"] = "2048",
            ["texture_orm_height_enabled"] = "false",
            ["mesh_lod_pixels"] = "2",
            ["prop_cull_distance_scale"] = "0.65",
            ["entity_draw_distance_scale"] = "1",
            ["cloth_distance_scale"] = "0.75",
            ["corpse_lifetime_seconds"] = "10",
        });

    /// <summary>
    /// Several entries repeat the Balanced value unchanged; only the differing ones have an effect,
    /// e.g. sun_shadow_map goes from 2048 to 4096 and anisotropic_filtering from 2 to 4.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> HighValues =
        WithOverrides(BalancedValues, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["render_scaler"] = "bilinear",
            ["fsr_quality"] = "custom",
            ["render_scale_percent"] = "100",
            ["screen_space_aa"] = "smaa",
            ["sdfgi_enabled"] = "true",
            ["gi_half_resolution"] = "true",
            ["volumetric_fog"] = "true",
            ["sun_shadow_map"] = "4096",
            ["sun_shadow_splits"] = "4",
            ["sun_shadow_filter"] = "4",
            ["sun_shadow_distance"] = "200",
            ["tree_shadow_reach"] = "full",
            ["placed_light_limit"] = "32",
            ["placed_light_shadows"] = "true",
            ["placed_shadow_limit"] = "4",
            ["lighting_preset"] = "balanced",
            ["placed_light_range"] = "65.0",
            ["placed_shadow_range"] = "50.0",
            ["terrain_ao_resolution"] = "4096",
            ["static_shadow_resolution"] = "2048",
            ["texture_orm_height_enabled"] = "true",
            ["anisotropic_filtering"] = "4",
            ["tree_card_lod"] = "false",
            ["mesh_lod_pixels"] = "1",
            ["prop_cull_distance_scale"] = "1",
            ["entity_draw_distance_scale"] = "2",
            ["cloth_distance_scale"] = "2",
            ["corpse_lifetime_seconds"] = "120",
        });

    /// <summary>
    /// Built on High, not Balanced, so keys not listed keep High's values, e.g. render_scaler
    /// "bilinear", screen_space_aa "smaa", sdfgi_enabled "true". It must stay declared below
    /// HighValues, or HighValues is still null when this initialiser runs.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> UltraValues =
        WithOverrides(HighValues, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["gi_half_resolution"] = "false",
            ["sun_shadow_map"] = "8192",
            ["sun_shadow_splits"] = "4",
            ["sun_shadow_filter"] = "5",
            ["sun_shadow_distance"] = "250",
            ["placed_light_limit"] = "0",
            ["placed_shadow_limit"] = "8",
            ["lighting_preset"] = "quality",
            ["placed_light_range"] = "85.0",
            ["placed_shadow_range"] = "70.0",
            ["terrain_ao_resolution"] = "8192",
            ["static_shadow_resolution"] = "4096",
            ["anisotropic_filtering"] = "16",
            ["mesh_lod_pixels"] = "0.75",
            ["prop_cull_distance_scale"] = "1.25",
            ["entity_draw_distance_scale"] = "2.5",
            ["cloth_distance_scale"] = "3",
            ["corpse_lifetime_seconds"] = "300",
        });

    /// <summary>
    /// Uses the same ordinal comparison as the value maps, so membership tests agree with
    /// dictionary lookups.
    /// </summary>
    private static readonly HashSet<string> MemberSet =
        new(BalancedValues.Keys, StringComparer.Ordinal);

    /// <summary>Cvars owned by the presets.</summary>
    public static IReadOnlyCollection<string> Members => MemberSet;

    /// <summary>
    /// The preset identity keys are written only when presets are offered.
    /// </summary>
    public static bool ShouldWrite(string name) =>
        (name != Key && name != RevisionKey) || Offered;

    /// <summary>
    /// Display name for a preset; anything outside the four known names is labelled "Custom".
    /// </summary>
    public static string Label(string preset) => preset switch
    {
        Low => "Low (iGPU)",
        Balanced => "Balanced",
        High => "High",
        Ultra => "Ultra",
        _ => "Custom",
    };

    public static string Summary(string preset) => preset switch
    {
        Low => "FSR Quality (67%), fast static shadows, fog off, 1 cubemap lamp shadow — maximum FPS on integrated GPUs.",
        Balanced => "FSR Ultra Quality (77%), volumetric fog, cubemap lamp shadows (2 lights) — crisp 60 FPS target.",
        High => "Native 100%, real-time SDFGI global illumination, SMAA, 4096 sun & 4 cubemap lamp shadows — recommended for discrete GPUs.",
        Ultra => "Native 100%, full-res SDFGI, 8192 4-cascade sun shadows, 8 cubemap lamp shadows & extended draw reach.",
        _ => "One or more graphics or display scaling settings have been customized individually.",
    };

    /// <summary>
    /// Returns the shared static map for a known preset and null for anything else; Apply and
    /// Upgrade treat null as "no preset definition".
    /// </summary>
    public static IReadOnlyDictionary<string, string> Values(string preset) =>
        preset switch
        {
            Low => LowValues,
            Balanced => BalancedValues,
            High => HighValues,
            Ultra => UltraValues,
            _ => null,
        };

    /// <summary>Identify a preset or return <see cref="Custom"/>.</summary>
    public static string Current(IReadOnlyDictionary<string, string> values)
    {
        // A preset counts as current only if every one of its keys matches; config keys outside
        // the preset are ignored.
        foreach (string preset in Order)
        {
            if (Matches(values, Values(preset)))
            {
                return preset;
            }
        }

        // Reached when no preset matches on every key, including when a single value was edited
        // away from its preset value.
        return Custom;
    }

    /// <summary>
    /// Apply a preset and its revision stamp.
    /// </summary>
    public static bool Apply(string preset, IDictionary<string, string> values)
    {
        IReadOnlyDictionary<string, string> chosen = Values(preset);
        // An unknown name leaves the config untouched, so callers can rely on false meaning
        // "nothing written".
        if (chosen == null)
        {
            return false;
        }

        // The identity keys are written first, then every preset-owned key is overwritten; keys
        // the preset does not own are left as they are.
        values[Key] = preset;
        // Invariant formatting keeps the stamp a plain integer string that Upgrade can parse back
        // with the same culture.
        values[RevisionKey] = Revision.ToString(CultureInfo.InvariantCulture);
        foreach ((string key, string value) in chosen)
        {
            values[key] = value;
        }

        return true;
    }

    /// <summary>
    /// The new-install choice; every fresh config starts on Balanced.
    /// </summary>
    public static string SelectInitialDesktopPreset(string adapterName, bool isIntegratedGpu) =>
        Balanced;

    /// <summary>
    /// Seed the recommended preset into a profile that has no preset yet.
    /// </summary>
    public static bool ApplyInitialPresetOnce(IDictionary<string, string> values)
    {
        // ContainsKey is enough to skip, even for an empty value, so an existing choice is never
        // replaced; Apply writing Key is what makes later calls return false.
        if (!Offered || values.ContainsKey(Key))
        {
            return false;
        }

        // The selection returns Balanced whatever adapter name or GPU flag is passed.
        string preset = SelectInitialDesktopPreset(string.Empty, false);
        if (!Apply(preset, values))
        {
            return false;
        }

        // This key is not a preset member, so it does not affect Current; it is set only when a
        // config is seeded.
        values["placed_light_shadows_world"] = "false";
        values["volumetric_fog"] =
            Values(preset)["volumetric_fog"];
        return true;
    }

    /// <summary>
    /// Update preset-owned values when a newly shipped build bumps the
    /// revision. Custom profiles only receive the new revision stamp.
    /// </summary>
    public static bool Upgrade(IDictionary<string, string> values)
    {
        // A config without a preset key is left for ApplyInitialPresetOnce; Upgrade never seeds
        // one.
        if (!Offered || !values.TryGetValue(Key, out string preset))
        {
            return false;
        }

        string stampedRevision = Revision.ToString(CultureInfo.InvariantCulture);
        // The upgrade is skipped only when the stamp parses and is at least Revision. A stamp of
        // "4" gives 4 < 5 and the upgrade continues; "5" or "6" stops here. A missing, empty or
        // non-numeric stamp counts as outdated.
        if (values.TryGetValue(RevisionKey, out string current) &&
            int.TryParse(
                current,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int currentRevision) &&
            currentRevision >= Revision)
        {
            return false;
        }

        // Drop the retired omni shadow mode setting.
        _ = values.Remove("omni_shadow_mode");

        // A preset name that is neither Custom nor one of the four is rewritten to Custom here.
        if (preset == Custom || Values(preset) == null)
        {
            // Custom assignments have no preset definition to refresh, but
            // the current revision must be stamped exactly once.
            values[Key] = Custom;
            values[RevisionKey] = stampedRevision;
            return true;
        }

        // Values(preset) is non-null here, so Apply returns true after overwriting any user edits
        // to preset-owned keys with the preset's current values.
        return Apply(preset, values);
    }

    /// <summary>
    /// For each preset key, a missing or empty config value is replaced with the runtime cvar
    /// default. A config that lacks sun_shadow_map therefore matches Balanced only if that cvar's
    /// default compares equal to "2048".
    /// </summary>
    private static bool Matches(
        IReadOnlyDictionary<string, string> values,
        IReadOnlyDictionary<string, string> preset)
    {
        foreach ((string key, string expected) in preset)
        {
            // An empty string counts as unset. If no cvar definition exists, DefaultOf returns an
            // empty string, which fails every comparison below against a non-empty expected value.
            string actual = values.TryGetValue(key, out string current) && current.Length > 0
                ? current
                : DefaultOf(key);
            if (!SameValue(actual, expected))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compares in three tiers, each after trimming whitespace and then surrounding quotes:
    /// case-insensitive text, then boolean words, then numbers. For example, "\"FSR\"" equals "fsr"
    /// at the first tier.
    /// </summary>
    internal static bool SameValue(string actual, string expected)
    {
        string normalizedActual = actual.Trim().Trim('"');
        string normalizedExpected = expected.Trim().Trim('"');
        if (string.Equals(
                normalizedActual,
                normalizedExpected,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // These word checks are case-sensitive; values that differ only in case were already
        // accepted by the text comparison above.
        bool actualBool = normalizedActual is "true" or "false" or "on" or "no" or "off" or "yes" or "0" or "1";
        bool expectedBool = normalizedExpected is "true" or "false" or "on" or "no" or "off" or "yes" or "0" or "1";
        if (actualBool && expectedBool)
        {
            // When both sides are boolean words, such as "on" and "true" or "0" and "false", they
            // are compared through RuntimeConfig.NormalizeBoolValue.
            return RuntimeConfig.NormalizeBoolValue(normalizedActual) ==
                   RuntimeConfig.NormalizeBoolValue(normalizedExpected);
        }

        // Numeric fallback with tolerance: "1.0" against "1" skips the boolean tier because "1.0"
        // is not a boolean word, and then both parse to 1 and match. Text that does not parse as a
        // number yields false.
        return double.TryParse(
                   normalizedActual,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out double number) &&
               double.TryParse(
                   normalizedExpected,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out double expectedNumber) &&
               Math.Abs(number - expectedNumber) < 0.0001;
    }

    /// <summary>
    /// Linear scan by exact name; the first definition found wins, and an empty string comes back
    /// when none matches.
    /// </summary>
    private static string DefaultOf(string key)
    {
        foreach (RuntimeCVarDefinition definition in RuntimeCVarSet.All)
        {
            if (definition.Name == key)
            {
                return definition.DefaultValue;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Copies the base map and replaces only keys that already exist, so a misspelt override key
    /// throws during static initialisation instead of quietly adding a new cvar.
    /// </summary>
    private static IReadOnlyDictionary<string, string> WithOverrides(
        IReadOnlyDictionary<string, string> source,
        IReadOnlyDictionary<string, string> overrides)
    {
        // The copy keeps the base preset's own map unchanged while the derived preset is built.
        var values = new Dictionary<string, string>(source, StringComparer.Ordinal);
        foreach ((string key, string value) in overrides)
        {
            if (!values.ContainsKey(key))
            {
                throw new InvalidOperationException(
                    "Unknown desktop preset member key '" + key + "'.");
            }

            values[key] = value;
        }

        return values;
    }
}
