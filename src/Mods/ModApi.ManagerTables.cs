namespace Peldelix.Mods;

/// <summary>
/// What a mod can name, in C# — the shape a manager panel lists. It
/// stands beside <see cref="LuaApi" /> and carries exactly what that
/// file cannot: a field's write flag and its meaning once it has
/// fired, both of which exist for C# managers alone.
///
/// Two tests keep the sections apart. The live engine must publish
/// under <see cref="Events" /> every name a plugin read —
/// <see cref="LuaDocTests.EveryPublishedHookIsDocumented" /> — since a
/// manager documents what was read. And every name the real
/// <c>ModApi.pas</c> document must be either listed here or named in
/// one of the four engine lists —
/// <see cref="ModApiTests.CSharpNamesTheWholeDocument" /> — so adding
/// a name there without telling C# why breaks the build.
/// </summary>
public static partial class ModApi
{
    /// <summary>The fields of <c>Engine_ApplyHit_Actors</c>, which every
    /// hit event passes through.</summary>
    static readonly ModApiField[] Common =
    {
        new("killed_flag", false, "the hit was lethal"),
        new("midair_flag", false, "the target was airborne"),
        new("guard_forced_flag", false, "the guard broke"),
        new("studio_forced_flag", false, "the game asks for a bottom emotion"),
        new("studio_emotion", false, "the studio top emotion, 0-63"),
        new("force_get_up", false, "the target rises even in the air"),
        new("no_emotion_reset", false, "the emotion accumulators are left alone"),
        new("emotion_restart_hit", false, "the hit restarts the supply counters"),
        new("target_set_damaged", false, "the target takes the hit"),
        new("emo_accum_l", false, "left player's emotion gained, 0-1000"),
        new("emo_accum_r", false, "right player's emotion gained, 0-1000"),
        new("move_id", false, "the move on the blow, 0 when none"),
        new("lost_health", false, "0.001 + damage x 0.0001, pure"),
        // These two are the ones after_hit exists for: `damage` falls to
        // 0 once the guard breaks, before any later handler runs.
        new("damage", true, "the damage the hit carried in"),
        new("knockdown", true, "the hit asked for a knockdown"),
    };

    /// <summary>The fields after the hit resolves, which hook_after
    /// publishes in place of the inputs above.</summary>
    static readonly ModApiField[] Hit =
    {
        new("killed_flag", true),
        new("midair_flag", true),
        new("guard_forced_flag", true),
        new("studio_forced_flag", true),
        new("studio_emotion", true),
        new("force_get_up", true),
        new("no_emotion_reset", true),
        new("emotion_restart_hit", true),
        new("target_set_damaged", true),
        new("emo_accum_l", true),
        new("emo_accum_r", true),
        new("move_id", true),
        new("lost_health", true),
        new("target_life", false, "the target's health left, before the hit"),
        new("instigator_life", false, "the striker's health left"),
    };

    /// <summary>What only <c>on_hit_apply</c> receives, additional to
    /// <see cref="Common" />.</summary>
    static readonly ModApiField[] HitAfter =
    {
        new("killed_flag", true),
        new("midair_flag", true),
        new("guard_forced_flag", true),
        new("studio_forced_flag", true),
        new("studio_emotion", true),
        new("force_get_up", true),
        new("no_emotion_reset", true),
        new("emotion_restart_hit", true),
        new("target_set_damaged", true),
        new("emo_accum_l", true),
        new("emo_accum_r", true),
        new("move_id", true),
        new("lost_health", true),
    };

    /// <summary>The events servers raise, which plugins receive and may
    /// set their own name for.</summary>
    public static readonly IReadOnlyList<ModApiEvent> Events =
    [
        new("pole_break", TeamPlay),
        new("tackle_break", TeamPlay),
        new("dyad_change", TeamPlay),
        new("super_end", TeamPlay),
        new("super_cancel", TeamPlay),
        new("map_change", TeamPlay),
        new("hit_begin", TeamPlay, WhenRaised: RaisedOnly),
        new("hit_reaction", TeamPlay, WhenRaised: RaisedOnly),
        new("hit_after", TeamPlay, WhenRaised: RaisedOnly),
        new("hit_apply", TeamPlay, WhenRaised: RaisedOnly, Fields: Common),
        new("hit_end", TeamPlay, WhenRaised: RaisedOnly, Fields: Hit),
        new("attack_begin", TeamPlay, WhenRaised: RaisedOnly, Fields: HitAfter),
        new("record_new", TeamPlay,
            "Peldelix's own records: training and arcade best-ins"),
    ];

    /// <summary>What <c>F3ModGet</c> maps to a name — enacted everywhere,
    /// <i>including Fable3 games</i>. Diff-3 records trackers: the
    /// records Training Mode pastes, net76120166. A Fable3 manager's
    /// raised-name list is this plus <see cref="Fable3Only" />.</summary>
    public static readonly IReadOnlyDictionary<int, string> Fable3Raised =
        new Dictionary<int, string>
        {
            [0] = "is_station_stage",
            [1] = "touch",
            [2] = "damage",
            [3] = "revenge_damage",
            [4] = "damage_wall",
            [5] = "revenge_damage_wall",
            [6] = "moving_length",
            [7] = "moving_length_travel",
            [8] = "moving_length_max",
            [9] = "is_air_touch",
            [10] = "is_down_touch",
            [11] = "is_shurikening",
            [12] = "knock_down_times",
            [13] = "is_knock_down",
            [14] = "is_koo",
            [15] = "is_down_touch_not_emotion",
            [16] = "is_down_touch_not_emotion_success",
            [17] = "tackle_next_end",
            [18] = "is_mimitsu",
            [19] = "mimitsu_damage",
            [20] = "mimitsu_revenge_damage",
            [21] = "mimitsu_damage_wall",
            [22] = "mimitsu_revenge_damage_wall",
            [23] = "mimitsu_dizzy_damage",
            [24] = "mimitsu_dizzy_revenge_damage",
            [25] = "mimitsu_dizzy_damage_wall",
            [26] = "mimitsu_dizzy_revenge_damage_wall",
            [27] = "mimitsu_reaction_time",
            [28] = "use_training_beat",
            [29] = "is_beat_break",
            [30] = "is_back_mimitsu",

            // Diff-3 titles only; the Lua baseline read no trackers.
            [50] = "test_moving_length", // ends where the striker's moving_length ended
            [51] = "test_knockdown_move_time",
        };

    /// <summary>Diff-3 records trackers Fable3 games never feed — the
    /// records matcher's; the Lua baseline has none of them.</summary>
    public static readonly IReadOnlySet<int> Fable3Only = new HashSet<int>
    {
        50, 51,
    };

    /// <summary>The engine constants a plugin reads by name.</summary>
    public static readonly IReadOnlyList<(string Name, int Value)> Constants =
    [
        // The osero matcher's score keeping.
        ("TeamFirstPoint", 4),

        // What the fable-port matcher does when a hit knocks Jin over the
        // edge while Yoshimitsu is alive.
        ("SuperExtend", 270),
    ];

    /// <summary>The helpers C# serves, with the arity its framework works in. They differ by
    /// one: a Lua method receives its object as the first argument, the statement that invoked
    /// it stands beside a C<c>#</c> method, and Godot runs a script's <i>_Process</i> as an instance
    /// method. The two views are counted here rather than by   subtracting one   so a refactor that
    /// loses the object cannot quietly pass.</summary>
    public static readonly IReadOnlyList<ModApiHelper> Helpers =
    [
        // Records trackers — also Helpers(24) and KnockDownMgr(2) with
        // TrackerNumber 12 above, which Diff-3 never fills under Fable3.
        new("DynamicsManager", "GetRecordsTracker", 2, Section: ApiSection.HostLua),
        new("DynamicsManager", "GetRecordsTracker", 3, Section: ApiSection.HostLua),

        // Arcade settings form — the osero matcher's nClockStopDuring,
        // written onto the network tables where that score reads it.
        new("Peldelix", "ArcadeFormIsActive", 0, 1),
        new("Peldelix", "ArcadeFormSetClockStop", 1),

        // Callable from C#, not half-added
        new("ModLuaHost", "DisabledPath", 0, 1),
        new("ModLuaHost", "set_OnHitEvent", 1),
        new("ModLuaHost", "set_OnHitAfterEvent", 1),
        new("ModLuaHost", "set_OnReactionEvent", 1),
        new("ModLuaHost", "set_OnSupersEvent", 1),
        new("ModLuaHost", "set_OnSuperCancelEvent", 1),
        new("ModLuaHost", "set_OnMapEvent", 1),
        new("ModLuaHost", "set_OnDyadEvent", 1),
        new("ModLuaHost", "set_OnTackleEvent", 1),
        new("ModLuaHost", "set_OnPoleEvent", 1),
        new("ModLuaHost", "set_PostLateApplyMovesAction", 1),

        // What a C# mod's ModMain() may call — the framework's
        // counterpart to the Lua globals below; both sides are listed.
        new("ModApiSurface", "log", 1),
        new("ModApiSurface", "show_dialog", 1),
        new("ModApiSurface", "peldelix_result_mode", 0),
        new("ModApiSurface", "peldelix_version", 0),
        new("ModApiSurface", "raise_hit_events_for", 1),
        new("ModApiSurface", "get_matched_side", 0),

        // Named in Tekken6Peldelix_Events_CSharpSide.pp — it names a mod
        // receiving these
        new("FriendsList", "CanActVia", 1, 2),

        new("LobbyPresence", "Clear", 0),
        new("LobbyPresence", "Configure", 2),
        new("MultiState.RollbackSnapshot", "Load", 1),
        new("MultiState.RollbackSnapshot", "Save", 2),
        new("Random", "NextSingle", 0),
        new("Spectate", "Disconnect", 0),

        // Uses raise_hit_events_for, which exists to expose apply_moves'
        // own gate
        new("ShimmerDetector", "RaiseHitEvents", 3),
        new("ShimmerDetector", "get_MatchSmogDetected", 0),
        new("ShimmerDetector", "get_PlayerSmogBefore", 1),
        new("ShimmerDetector", "get_PlayerSmogDamage", 1),
        new("ShimmerDetector", "get_PlayerSmogTime", 1),
        new("ShimmerDetector", "set_Enabled", 1),
        new("ShimmerDetector", "set_EnabledInTraining", 1),
        new("ShimmerDetector", "set_OnlyLimitAction", 1),

        // Filled by RaiseTrackerActionEvent, enacted everywhere
        new("TrackerManager", "GetInt", 1),
        new("TrackerManager", "GetInt_Back", 1),

        // Callable from C#, not part of any RTTI port
        new("TrackerManager", "ResetCurrentValues", 0),
        new("TrackerManager", "SetTrackerInt", 2),
        new("TrackerManager", "SetTrackerValue", 3),
        new("TrackerManager", "UpdateCurrentValue", 0),

        // Only Online_Window carries the doc comment — in .pas and in
        // both C# ports
        new("TrackerManager", "GetInt_NoDivide", 1),
        new("TrackerManager", "GetInt_NoDivide_Back", 1),
    ];

    /// <summary>What Lua sees instead of the statement above, by its own names, so a manager
    /// panel applies the right one: a script runs when its game module loads, which is
    /// <i>_Process</i> too. The 0-argument shape is the constant the old text already used to say
    /// the same thing.</summary>
    public static readonly IReadOnlyList<ModApiHelper> LuaHelpers =
    [
        // Records trackers — also Helpers(24) and KnockDownMgr(2) with
        // TrackerNumber 12 above, which Diff-3 never fills under Fable3.
        new("DynamicsManager", "GetRecordsTracker", 2, Section: ApiSection.HostLua),
        new("DynamicsManager", "GetRecordsTracker", 3, Section: ApiSection.HostLua),

        // Callable from Lua, not part of any RTTI port or fork mod
        new("ModLuaHost", "set_OnHitEvent", 2),
        new("ModLuaHost", "set_OnHitAfterEvent", 2),
        new("ModLuaHost", "set_OnReactionEvent", 2),
        new("ModLuaHost", "set_OnSupersEvent", 2),
        new("ModLuaHost", "set_OnSuperCancelEvent", 2),
        new("ModLuaHost", "set_OnMapEvent", 2),
        new("ModLuaHost", "set_OnDyadEvent", 2),
        new("ModLuaHost", "set_OnTackleEvent", 2),
        new("ModLuaHost", "set_OnPoleEvent", 2),
        new("ModLuaHost", "set_PostLateApplyMovesAction", 2),

        // Arcade settings form — the osero matcher's nClockStopDuring,
        // written onto the network tables where that score reads it.
        new("Peldelix", "ArcadeFormIsActive", 0),
        new("Peldelix", "ArcadeFormSetClockStop", 1),

        // What a Lua mod may call: the globals the enacter exposes
        // directly, and the ones layered over them — show_dialog and the
        // two version globals.
        new("Peldelix", "log", 1),
        new("Peldelix", "peldelix_result_mode", 0),
        new("Peldelix", "peldelix_version", 0),
        new("Peldelix", "show_dialog", 1),
        new("Peldelix", "is_chaosstarted", 0),
        new("Peldelix", "is_devasstarted", 0),
        new("Peldelix", "is_power_ranking_started", 0),
        new("Peldelix", "is_fight_lab", 0),
        new("Peldelix", "in_live_online", 0),
        new("Peldelix", "in_single_play", 0),
        new("Peldelix", "in_training", 0),
        new("Peldelix", "net_confirmed_count", 0),

        // raise_hit_events_for exists to expose apply_moves' own gate;
        // get_matched_side reads its shimmer table
        new("Peldelix", "raise_hit_events_for", 1),
        new("Peldelix", "get_matched_side", 0),

        // Uses raise_hit_events_for, which exists to expose apply_moves'
        // own gate
        new("ShimmerDetector", "RaiseHitEvents", 3),
        new("ShimmerDetector", "get_MatchSmogDetected", 0),
        new("ShimmerDetector", "get_PlayerSmogBefore", 1),
        new("ShimmerDetector", "get_PlayerSmogDamage", 1),
        new("ShimmerDetector", "get_PlayerSmogTime", 1),
        new("ShimmerDetector", "set_Enabled", 1),
        new("ShimmerDetector", "set_EnabledInTraining", 1),
        new("ShimmerDetector", "set_OnlyLimitAction", 1),
    ];

    /// <summary>
    /// Empty, not null, so a panel that walks the helper lists can take this one with the others
    /// and simply lists nothing under it.
    /// </summary>
    public static readonly IReadOnlyList<ModApiHelper> GodotHelpers = [];

    /// <summary>The frame-truth globals Peldelix used to serve under other names — Lua still
    /// calls all three.</summary>
    public static readonly IReadOnlyList<string> HostCalls =
    [
        "Engine_CheckButtonAff", "FighterGet", "FighterGetEx",
    ];

    /// <summary>How Lua reads back a verdict the host wrote — the one field each safe signal
    /// writes, and the bit that says it fired. The host writes them through
    /// ModLuaHost.OnHitEvent; a few callees declare their own parameters, so a manager reads
    /// both the denotation and the bit rather than the field alone.</summary>
    public static readonly IReadOnlyList<(string Reading, string Field)> VerdictReads =
    [
        ("killed_flag", "killed_flag"),
        ("midair_flag", "midair_flag"),
        ("guard_forced_flag", "guard_forced_flag"),
        ("studio_forced_flag", "studio_forced_flag"),
        ("studio_emotion", "studio_emotion"),
        ("force_get_up", "force_get_up"),
        ("no_emotion_reset", "no_emotion_reset"),
        ("emotion_restart_hit", "emotion_restart_hit"),
        ("target_set_damaged", "target_set_damaged"),
        ("emo_accum_l    emo_accum_r", "emo_accum_l emo_accum_r"),

        // The two the receiver must actually honour: the host brings the
        // character out of knockdown and zeroes the damage it charged.
        ("force_knockdown_end", "force_down_end"),

        ("hit_effect_no_damage", "hit_effect_no_damage"),
    ];

    /// <summary>
    /// Empty, not null, so a caller that enumerates it gets no entries and needs no null check.
    /// </summary>
    public static readonly IReadOnlyList<ModApiTwin> Twins = [];

    /// <summary>The globals helpers.lua installs on load — <i>also</i> callable from C#, and
    /// surfaced to mod managers. <c>console_write</c> and <c>raw_server_write</c> are served
    /// under their own names rather than aliased to print/raw_write, which helpers.lua defines
    /// only once the sandbox caches <c>raw_file_*</c> — which it does not.</summary>
    public static readonly IReadOnlyList<string> LuaGlobals =
    [
        "warn",
        "warn_once",
        "printf",
        "atof",
        "atoi",
        "round",
        "trunc",
        "frac",
        "sign",
        "udiv",
        "fdiv",
        "frame_timer",
        "ltrim",
        "rtrim",
        "trim",
        "starts_with",
        "ends_with",
        "find_nocase",
        "replace_all",
        "byte_leftshift",
        "byte_rightshift",
        "build_cache",
        "lpad_spaces",
        "count_leading_spaces",
        "split_params",
        "playerstate_before",
        "stage_no",
        "matchcmd_read_enable",
        "print_chars",
        "uint16sum",
        "uint8b_sum_signed",
        "uint8b_to_binary_string",
        "decode_bit_values_from_value",
        "get_1b_fixed_float_value",
        "get_2b_fixed_float_value",
        "get_2b_fixed_float_value_with_sign",
        "get_packed_bool",
        "get_C_pointer",
        "clear_local_files",
        "rm_local_dir",
        "no_extension",
        "filename",
        "console_write",
        "raw_server_write",
    ];
}
