/*
 * Defines Android graphics presets as fixed maps from setting names to string values, and keeps a
 * settings dictionary in step with them. The chosen preset's name is stored under one key and a
 * revision number under another. Apply writes a preset's values plus both keys, Current infers
 * which preset the stored values still match, and Upgrade reapplies the stored preset when the
 * saved revision is older than the current one. Comparisons treat a missing setting as its runtime
 * default and compare numbers numerically. Medium is built from Low, and Low and Ultra are built
 * from High, so every preset holds at least High's keys.
 */
namespace Peldelix.Launcher.Core;

public static class GraphicsPresets
{
    /// <summary>
    /// Holds the canonical name of the chosen preset; ShouldWrite lets this key and RevisionKey be
    /// written only while Offered is true.
    /// </summary>
    public const string Key = "graphics_preset";
    public const string Custom = "custom";

    public const string RevisionKey = "graphics_preset_revision";
    /// <summary>
    /// Upgrade reapplies the stored preset whenever the saved revision is missing, unparsable or
    /// below this number, so raising it pushes changed preset values onto existing saves.
    /// </summary>
    public const int Revision = 21;

    /// <summary>
    /// Upgrade turns "android_low_ram_mode" from "on" to "auto" for Low saves stamped below this
    /// revision; because it equals Revision, any Low save older than the current revision
    /// qualifies.
    /// </summary>
    private const int LowRamTierRevision = 21;

    /// <summary>
    /// Stored names of the named presets; Label maps each one to its display name.
    /// </summary>
    public const string High = "android";
    public const string Low = "android_low";
    public const string Medium = "android_mid";
    public const string Ultra = "android_high";
    /// <summary>
    /// Canonical rewrites this name to Low, so saves that still hold it load as Low.
    /// </summary>
    private const string RetiredLowLean = "android_low_lean";

    public const string AndroidFrameCap = "30";

    public static string Canonical(string preset)
    {
        // Example: the input with surrounding spaces and quotes, "Android_Low_Lean", loses the
        // spaces, then the quotes, is lowercased to "android_low_lean", and is then returned as
        // "android_low".
        var value = preset.Trim().Trim('"').ToLowerInvariant();
        return value == RetiredLowLean ? Low : value;
    }

    /// <summary>
    /// Setting names other than the two bookkeeping keys are always writable; those two are
    /// writable only while presets are offered.
    /// </summary>
    public static bool ShouldWrite(string name) => name is not Key and not RevisionKey
        || Offered;

    /// <summary>
    /// Every preset starts as a copy of High, so High's keys name the settings that the presets
    /// control.
    /// </summary>
    public static IEnumerable<string> Members => HighValues.Keys;

    /// <summary>
    /// Any name that is not a known preset after canonicalizing, including "custom" and the empty
    /// string, is labelled "Custom".
    /// </summary>
    public static string Label(string preset) => Canonical(preset) switch
    {
        High => "High",
        Low => "Low",
        Medium => "Medium",
        Ultra => "Ultra",
        _ => "Custom",
    };

    /// <summary>
    /// Compares the raw argument to Ultra without canonicalizing it, ignoring case, and returns the
    /// warning text only on a match.
    /// </summary>
    public static string? PickWarning(string preset) =>
        preset.Equals(Ultra, StringComparison.OrdinalIgnoreCase)
            ? "Ultra is not intended for casual use and has performance issues. Expect lower frame rates and a hotter phone. For normal play, use High or lower."
            : null;

    public static IReadOnlyDictionary<string, string>? Values(string preset)
    {
        // Returns one of the shared static maps, not a copy, or null for Custom, empty or unknown
        // names; Writes copies the map before adding entries.
        preset = Canonical(preset);
        return preset.Equals(High, StringComparison.OrdinalIgnoreCase)
            ? HighValues : preset.Equals(Low, StringComparison.OrdinalIgnoreCase)
            ? LowValues : preset.Equals(Medium, StringComparison.OrdinalIgnoreCase)
            ? MediumValues : preset.Equals(Ultra, StringComparison.OrdinalIgnoreCase)
            ? UltraValues : null;
    }

    // A preset is remembered as a name. If every member still matches, it is that
    // preset; otherwise one matching preset may still define the remaining default
    // values while an intentional difference stays Custom.
    public static string Current(IReadOnlyDictionary<string, string> values)
    {
        // A missing Key yields an empty name, for which Values returns null, so only the scan
        // below can name a preset.
        var stored = values.TryGetValue(Key, out var value) ? Canonical(value) : string.Empty;
        var claimed = Values(stored);
        // Matches fills in members that are absent from values with their runtime defaults, so a
        // save that never wrote a member still matches when the preset's value equals that
        // default.
        if (claimed is not null && Matches(claimed, values)) return stored;
        // The order of Named (Low, Medium, High, Ultra) decides which preset wins when more than
        // one matches.
        foreach (var name in Named)
        {
            var preset = Values(name)!;
            if (!Matches(preset, values)) continue;
            // A different preset is accepted only if each member of the claimed preset is also one
            // of its members or is currently at its default. Example: stored Low, but every value
            // equals Medium's; Medium holds every key Low holds, so Medium is returned.
            if (claimed is null || claimed.Keys.All(key => preset.ContainsKey(key) ||
                Same(ValueOf(values, key), DefaultOf(key)))) return name;
        }
        // Reached when no named preset matches, or when every match fails the check above.
        return Custom;
    }

    private static readonly string[] Named = [Low, Medium, High, Ultra];

    // Every member the preset wants, and every member a preset this choice is
    // leaving wrote that it does not repeat — written at its default, never
    // merely removed
    public static IReadOnlyDictionary<string, string>? Writes(
        string preset, IDictionary<string, string> values)
    {
        var desired = Values(preset);
        if (desired is null) return null;
        // Copying with ordinal keys means the reset entries added below never touch the shared
        // preset map.
        var writes = new Dictionary<string, string>(desired, StringComparer.Ordinal);
        var previous = values.TryGetValue(Key, out var current)
            ? Canonical(current) : string.Empty;
        // Runs only when switching between two different known presets; reapplying the same
        // preset, or leaving Custom, writes just the desired members. A key that only the old
        // preset set is written at DefaultOf, which is an empty string when RuntimeCVarSet.All has
        // no such definition.
        if (previous != Canonical(preset) && Values(previous) is { } old)
            foreach (var key in old.Keys.Where(key => !desired.ContainsKey(key)))
                writes[key] = DefaultOf(key);
        return writes;
    }

    public static bool Apply(string preset, IDictionary<string, string> values)
    {
        // Null for an unknown preset, in which case values is left untouched and false is
        // returned.
        var writes = Writes(preset, values);
        if (writes is null) return false;
        foreach (var (key, value) in writes) values[key] = value;
        // The name is stored in canonical form, so a retired or differently cased name is saved
        // with the current spelling; stamping the revision makes Upgrade skip this save until
        // Revision rises.
        values[Key] = Canonical(preset);
        values[RevisionKey] = Revision.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Returns true when it changed values, either by reapplying the stored preset or by stamping
    /// the revision; returns false when no preset is stored or the stored revision is current or
    /// newer.
    /// </summary>
    public static bool Upgrade(IDictionary<string, string> values)
    {
        var revision = 0;
        // int.TryParse leaves revision at 0 on failure, so a missing or unparsable revision counts
        // as older than every real one.
        var upgraded = values.TryGetValue(RevisionKey, out var recorded)
            && int.TryParse(recorded, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out revision);
        // && binds tighter than ||, so this returns false if no preset name is stored, or if a
        // parsed revision is already at or above Revision.
        if (!values.TryGetValue(Key, out var preset) || upgraded && revision >= Revision)
            return false;
        // A Low choice saved before the ram tier revision may still hold "on";
        // it becomes "auto"
        if (Canonical(preset) == Low && revision < LowRamTierRevision
            && values.TryGetValue("android_low_ram_mode", out var mode)
            && Same(mode, "on"))
            values["android_low_ram_mode"] = "auto";
        // Reapplying overwrites every member with the preset's current value. A stored name that
        // is not a known preset, such as "custom", keeps its values and only gets the revision
        // stamped, so it is not revisited.
        if (!Apply(preset, values))
            values[RevisionKey] = Revision.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Each member of the preset must equal the stored value, or the runtime default where the key
    /// is absent; a preset with no entries matches anything.
    /// </summary>
    private static bool Matches(IReadOnlyDictionary<string, string> preset,
        IReadOnlyDictionary<string, string> values) => preset.All(
            pair => Same(ValueOf(values, pair.Key), pair.Value));
    private static string ValueOf(IReadOnlyDictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) ? value : DefaultOf(key);
    /// <summary>
    /// Looks up the name exactly and case-sensitively in RuntimeCVarSet.All; an unknown name or a
    /// null default yields an empty string.
    /// </summary>
    private static string DefaultOf(string key) =>
        RuntimeCVarSet.All.FirstOrDefault(definition => definition.Name == key)
            ?.DefaultValue ?? string.Empty;
    private static bool Same(string left, string right)
    {
        // Whitespace is trimmed before quotes, so a space inside the quotes survives.
        left = left.Trim().Trim('"');
        right = right.Trim().Trim('"');
        // Values that both parse as invariant numbers are equal within 1e-6, so "45" equals "45.0"
        // and "0.50" equals "0.5". Anything else, such as "true" against "True", is compared
        // ordinally ignoring case.
        return double.TryParse(left, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var leftNumber)
            && double.TryParse(right, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var rightNumber)
            ? Math.Abs(leftNumber - rightNumber) < 1e-6
            : string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    // The Android player only
    public static bool Offered { get; set; } = Peldelix.Core.Engine_Platform.IsAndroid;

    /// <summary>
    /// Base map with ordinal keys; its string values are compared through Same, never parsed here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> HighValues =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["android_render_thread"] = "true",
            ["render_scale_percent"] = "50",
            ["entity_draw_distance_scale"] = "1",
            ["corpse_lifetime_seconds"] = "20",
            ["tree_shadow_reach"] = "stated",
            ["mesh_lod_pixels"] = "2",
            ["tree_lod_bias"] = "0.75",
            ["terrain_lod_bias"] = "1",
            ["prop_sway_far_metres"] = "150",
            ["prop_cull_distance_scale"] = "0.5",
            ["sun_shadows"] = "false",
            ["sun_shadow_distance"] = "80",
            ["sun_shadow_reach_scale"] = "0.5",
            ["sun_shadow_map"] = "2048",
            ["sun_shadow_filter"] = "2",
            ["placed_light_limit"] = "16",
            ["placed_light_shadows"] = "false",
            ["placed_light_range"] = "45.0",
            ["placed_shadow_range"] = "30.0",
            ["hdr_2d"] = "false",
            ["shader_variant"] = "lite",
            ["entity_skip_index"] = "true",
            ["entity_create_budget_ms"] = "0",
            ["fx_cpu_fastpaths"] = "true",
            ["stable_light_counts"] = "true",
            ["lite_shadowless"] = "false",
            ["lite_bake_variants"] = "true",
            ["lite_fable_ambient_off"] = "true",
            ["occlusion_culling"] = "auto",
            ["android_displacement_in_view"] = "true",
            ["android_displacement_rect"] = "true",
            ["lite_material_folds"] = "true",
            ["lite_terrain_single_fetch"] = "true",
            ["lite_skip_black_lights"] = "true",
            ["lite_fold_fable_model"] = "true",
            ["lite_vegetation_folds"] = "true",
            ["android_opaque_front_to_back"] = "true",
            ["mesh_auto_lod_far"] = "true",
            ["foliage_cell_metres"] = "0",
            ["lite_world_vertex"] = "false",
            ["lite_normal_maps"] = "full",
            ["lite_flat_leaves"] = "false",
            ["lite_vertex_lit_props"] = "false",
            ["lite_vertex_lit_no_specular"] = "false",
            ["lite_flat_cutouts"] = "false",
            ["android_cutout_depth_prepass"] = "false",
            ["android_modern_lighting"] = "false",
            ["lite_fog"] = "lean",
            ["lite_ground_ao"] = "near",
            ["lite_prop_fragment_world"] = "false",
            ["lite_pack_lightmap_uv"] = "false",
            ["lite_fold_modern_model"] = "false",
            ["canvas_lean"] = "true",
            ["sky_radiance_lean"] = "true",
            ["fx_no_depth_reads"] = "false",
            ["android_pipeline_warmup"] = "true",
            ["android_guest_prime_core"] = "true",
            ["android_dotnet_gc"] = "GCgen0size=2000000 GCHighMemPercent=61",
            ["android_loh_compaction"] = "true",
            ["anim_collapse_constant_tracks"] = "true",
            ["fx_prefetch_prepare"] = "true",
            ["motion_arrival_fit"] = "false",
            ["far_rig_pose_hz"] = "0",
            ["entity_still_reconcile_scale"] = "1",
            ["tree_card_lod"] = "true",
            ["android_canvas_layout_size"] = "false",
            ["tree_cluster_lod"] = "true",
            ["tree_trunk_lod"] = "true",
            ["tree_handover_scale"] = "1",
            ["tree_billboards"] = "true",
            ["tree_billboard_start_scale"] = "1",
            ["tree_billboard_turn_degrees"] = "0",
            ["android_sun_shadow_skip_beyond_fade"] = "true",
            ["android_sun_shadow_skip_facing_away"] = "true",
            ["android_lamp_skip_out_of_range"] = "true",
            ["lite_fog_trims"] = "true",
            ["tree_far_reach"] = "0",
            ["foliage_density"] = "0.75",
            ["terrain_normal_maps"] = "false",
        };

    /// <summary>
    /// Static initializers run in textual order, so High must stay above Low and Ultra, and Low
    /// above Medium, or the copy constructor receives null. Low copies High and then overrides;
    /// entries equal to High's value, such as tree_far_reach "0", change nothing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> LowValues =
        new Dictionary<string, string>(HighValues, StringComparer.Ordinal)
        {
            ["render_scale_percent"] = "40",
            ["sun_shadow_distance"] = "0",
            ["placed_light_limit"] = "4",
            ["prop_cull_distance_scale"] = "0.4",
            ["mesh_lod_pixels"] = "4",
            ["corpse_lifetime_seconds"] = "0",
            ["lite_shadowless"] = "true",
            ["motion_arrival_fit"] = "true",
            ["tree_far_reach"] = "0",
            ["tree_lod_bias"] = "0.5",
            ["terrain_lod_bias"] = "0.5",
            ["terrain_normal_maps"] = "false",
            ["foliage_density"] = "0.25",
            ["foliage_cell_metres"] = "16",
            ["lite_world_vertex"] = "true",
            ["lite_normal_maps"] = "off",
            ["lite_flat_leaves"] = "true",
            ["android_canvas_layout_size"] = "true",
            ["tree_cluster_lod"] = "true",
            ["tree_trunk_lod"] = "true",
            ["tree_handover_scale"] = "0.5",
            ["lite_vertex_lit_props"] = "true",
            ["lite_vertex_lit_no_specular"] = "true",
            ["lite_flat_cutouts"] = "true",
            ["android_modern_lighting"] = "true",
            ["lite_fog"] = "table",
            ["lite_fold_modern_model"] = "true",
            ["lite_prop_fragment_world"] = "true",
            ["lite_pack_lightmap_uv"] = "true",
            ["lite_ground_ao"] = "off",
        };

    /// <summary>
    /// Medium starts from Low, not High, so any Low override not reset here is kept, for example
    /// sun_shadow_distance "0", lite_shadowless "true" and motion_arrival_fit "true".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MediumValues =
        new Dictionary<string, string>(LowValues, StringComparer.Ordinal)
        {
            ["lite_normal_maps"] = "full",
            ["android_canvas_layout_size"] = "false",
            ["tree_handover_scale"] = "1",
            ["lite_flat_leaves"] = "false",
            ["lite_vertex_lit_props"] = "false",
            ["lite_vertex_lit_no_specular"] = "false",
            ["android_cutout_depth_prepass"] = "true",
            ["android_modern_lighting"] = "false",
            ["lite_fog"] = "lean",
            ["lite_ground_ao"] = "near",
            ["lite_prop_fragment_world"] = "false",
            ["lite_pack_lightmap_uv"] = "false",
            ["lite_fold_modern_model"] = "false",
            ["render_scale_percent"] = "45",
            ["placed_light_limit"] = "8",
            ["prop_cull_distance_scale"] = "0.5",
            ["mesh_lod_pixels"] = "3",
            ["corpse_lifetime_seconds"] = "10",
            ["tree_far_reach"] = "0",
            ["tree_lod_bias"] = "0.5",
            ["terrain_lod_bias"] = "0.75",
            ["foliage_density"] = "0.75",
            ["foliage_cell_metres"] = "0",
            ["lite_world_vertex"] = "false",
        };

    // Above Android High.
    public static readonly IReadOnlyDictionary<string, string> UltraValues =
        new Dictionary<string, string>(HighValues, StringComparer.Ordinal)
        {
            ["render_scale_percent"] = "67",
            ["tree_billboard_start_scale"] = "3",
            ["tree_cluster_lod"] = "false",
            ["tree_trunk_lod"] = "false",
            ["mesh_lod_pixels"] = "1",
            ["prop_cull_distance_scale"] = "1",
            ["corpse_lifetime_seconds"] = "45",
            ["sun_shadow_distance"] = "120",
            ["sun_shadow_reach_scale"] = "1",
            ["sun_shadow_filter"] = "3",
            ["placed_light_limit"] = "32",
            ["placed_light_range"] = "65.0",
            ["tree_lod_bias"] = "1",
            ["terrain_lod_bias"] = "1",
            ["foliage_density"] = "1",
            ["prop_sway_far_metres"] = "0",
            ["terrain_normal_maps"] = "true",
            ["android_modern_lighting"] = "false",
        };
}
