/*
 * Loads the hero locomotion state table once, on first use, by fetching the script's bytes through
 * a caller-supplied resolver, parsing them as a Lua chunk and evaluating it against seeded
 * globals. Those globals are the enum tables and a CVector3 constructor that the script reads.
 * After evaluation, Build turns the resulting globals into an ordered state list, a name lookup
 * and a set of named movement tuning tables. These caches are static and shared, and one load
 * attempt is made until Reset or a different resolver clears them. Every public accessor calls
 * EnsureLoaded first.
 */
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Animations;

/// <summary>
/// The ordered hero locomotion state table, read by evaluating
/// <c>scripts/miscellaneous/herolocomotionstates.lua</c>.
///
/// <c>HeroLocomotionStateRegister</c> is the ordered list of state names; each name
/// is a global holding that state's field table. Globals whose names begin with
/// <c>HeroLocomotionData</c> are movement tuning sets.
/// </summary>
public static class Engine_LocomotionStates
{
    public const string ScriptPath = "scripts/miscellaneous/herolocomotionstates.lua";
    const string RegisterGlobal = "HeroLocomotionStateRegister";
    const string StatePrefix = "HeroLocomotionState";
    /// <summary>
    /// The text after this prefix becomes the tuning set's key, so a global "HeroLocomotionDataRun"
    /// is stored under "Run".
    /// </summary>
    const string ParametersPrefix = "HeroLocomotionData";

    /// <summary>
    /// These three caches are filled only by Build and emptied only by Reset, so they always
    /// describe the same load.
    /// </summary>
    static readonly List<LocomotionState> Ordered = new();
    static readonly Dictionary<string, LocomotionState> ByName = new();
    static readonly Dictionary<string, LocomotionMovementParams> ParameterSets = new();

    /// <summary>
    /// Maps an archive path to its bytes; a null resolver, or a null result, means the script is
    /// treated as not found.
    /// </summary>
    static Func<string, byte[]>? _resolver;
    /// <summary>
    /// Set before the first attempt, so a failed load is not retried on each access until Reset
    /// runs.
    /// </summary>
    static bool _tried;

    public static void SetResolver(Func<string, byte[]>? resolver)
    {
        // Passing the same resolver instance again keeps the loaded tables; any other instance,
        // including null, discards them.
        if (ReferenceEquals(_resolver, resolver)) return;
        _resolver = resolver;
        Reset();
    }

    /// <summary>
    /// Clearing _tried lets the next accessor reload from the current resolver.
    /// </summary>
    public static void Reset()
    {
        _tried = false;
        Ordered.Clear();
        ByName.Clear();
        ParameterSets.Clear();
    }

    /// <summary>Every state, in the order the register lists them.</summary>
    public static IReadOnlyList<LocomotionState> All { get { EnsureLoaded(); return Ordered; } }

    /// <summary>The movement tuning tables, by their set name.</summary>
    public static IReadOnlyDictionary<string, LocomotionMovementParams> Parameters
    { get { EnsureLoaded(); return ParameterSets; } }

    public static LocomotionState? Find(string name)
    {
        EnsureLoaded();
        // A null name returns null here instead of reaching the dictionary lookup.
        return name != null && ByName.TryGetValue(name, out LocomotionState state) ? state : null;
    }

    /// <summary>
    /// Returns true only when at least one state was registered; repeat calls return that answer
    /// from the cache without reading the script again.
    /// </summary>
    public static bool EnsureLoaded()
    {
        if (_tried) return Ordered.Count > 0;
        _tried = true;

        byte[] bytes = _resolver?.Invoke(ScriptPath);
        if (bytes == null)
        {
            GD.Print($"[loco] {ScriptPath} not found in the mounted banks");
            return false;
        }
        if (!Engine_LuaChunk.TryLoad(bytes, out Engine_LuaProto proto, out string fail))
        {
            GD.Print($"[loco] {ScriptPath} is not a readable Lua chunk: {fail}");
            return false;
        }

        // The seeded globals must exist before evaluation, because the script reads the enum
        // tables and calls CVector3 while it runs.
        Dictionary<string, object> globals = Seed();
        if (!Engine_LuaDataVm.TryEvaluate(proto, globals, Natives, out fail))
        {
            GD.Print($"[loco] {ScriptPath} did not evaluate: {fail}");
            return false;
        }

        Build(globals);
        return Ordered.Count > 0;
    }

    static void Build(Dictionary<string, object> globals)
    {
        // Tuning sets are collected from every matching global, whether or not any registered
        // state refers to them.
        foreach (var (name, value) in globals)
            if (name.StartsWith(ParametersPrefix, StringComparison.Ordinal)
                && value is Engine_LuaTable parameters)
                ParameterSets[name.Substring(ParametersPrefix.Length)] = LocomotionMovementParams.From(parameters);

        if (globals.GetValueOrDefault(RegisterGlobal) is not Engine_LuaTable register)
        {
            GD.Print($"[loco] {RegisterGlobal} is missing; no states registered");
            return;
        }

        var undefined = new List<string>();
        // Register order sets the order of All. A name listed twice is added to Ordered twice,
        // while ByName keeps the later entry.
        foreach (object item in register.Items)
        {
            // Non-string register entries are skipped without being counted.
            if (item is not string entry) continue;
            if (globals.GetValueOrDefault(entry) is not Engine_LuaTable table)
            {
                undefined.Add(entry);
                continue;
            }
            LocomotionState state = Read(entry, table);
            ByName[entry] = state;
            Ordered.Add(state);
        }

        // Each successor reference to an unknown state counts separately, and dangling references
        // are only logged; States still lists them.
        int dangling = 0;
        foreach (LocomotionState state in Ordered)
            foreach (string successor in state.States)
                if (!ByName.ContainsKey(successor)) dangling++;

        GD.Print($"[loco] {Ordered.Count} state(s), {ParameterSets.Count} tuning set(s)"
            + (undefined.Count > 0 ? $", {undefined.Count} registered but undefined "
                + $"({string.Join(", ", undefined)})" : string.Empty)
            + (dangling > 0 ? $", {dangling} unresolved successor reference(s)" : string.Empty));
    }

    /// <summary>
    /// Absent fields fall back to fixed defaults; Stated keeps the keys the script actually wrote,
    /// so callers can tell a default from an explicit value.
    /// </summary>
    static LocomotionState Read(string name, Engine_LuaTable table)
    {
        // The fields the state actually writes, whatever their values.
        var stated = new HashSet<string>(table.Fields.Keys, StringComparer.Ordinal);

        // The termination columns fall back to the state's own columns when absent.
        LocomotionArea control =
            AreaOr(table, "ControlArea", LocomotionArea.Disabled);
        LocomotionArea velocity =
            AreaOr(table, "VelocityArea", LocomotionArea.Disabled);
        // Without the field, the vertical range is -100 to 100 and facing is -181 to 181. The
        // termination fields below default to these resolved values: with neither vertical key
        // present, both ranges are (-100, 100).
        LocomotionRange vertical =
            PairOr(table, "VerticalVelocityRange", new LocomotionRange(-100f, 100f));
        LocomotionRange facing =
            PairOr(table, "TargetFacingAngles", new LocomotionRange(-181f, 181f));

        // This is computed before the initializer because FootMatch needs it.
        var combat = (LocomotionCombatState)table.Int("CombatState");

        return new LocomotionState
        {
            Name                             = name,
            Stated                           = stated,
            Anim                             = Names(table.Table("Anim")),
            States  = Names(table.Table("States")),
            BlendInTime                      = table.Float("BlendInTime"),
            ControlArea                      = control,
            VelocityArea                     = velocity,
            VerticalVelocityRange            = vertical,
            TargetFacingAngles               = facing,
            TerminationControlArea           = AreaOr(table, "TerminationControlArea", control),
            TerminationVelocityArea          = AreaOr(table, "TerminationVelocityArea", velocity),
            TerminationVerticalVelocityRange = PairOr(table, "TerminationVerticalVelocityRange", vertical),
            TerminationTargetFacingAngles    = PairOr(table, "TerminationTargetFacingAngles", facing),
            CombatState                      = combat,
            Stance                           = (LocomotionStance)table.Int("Stance", 1),
            TransitionType                   = (LocomotionTransition)table.Int("TransitionType"),
            FootMatchType                    = FootMatch(table, combat),
            AnimBlendType                    = (LocomotionAnimBlend)table.Int("AnimBlendType", 1),
            Confinement                      = (LocomotionConfinement)table.Int("Confinement"),
            ExactConfinement                 = table.Bool("ExactConfinement"),
            Symmetrical                      = table.Bool("Symmetrical"),
            IdleState                        = table.Bool("IdleState"),
            AllowLooking                     = table.Bool("AllowLooking", true),
            AvailableToChild                 = table.Bool("AvailableToChild", true),
            ValidTime                        = table.Float("ValidTime", -1f),
            FeetMatchPoseTolerance           = table.Float("FeetMatchPoseTolerance", 1f),
            MovementParams                   = LocomotionMovementParams.From(table.Table("MovementParams"))
        };
    }

    /// <summary>
    /// A nonzero FootMatchType is used as written. Zero, the NULL member, derives the value from
    /// the combat state instead: CombatState 2 (SET) gives Relative, and 0 or 1 gives Absolute.
    /// </summary>
    static LocomotionFootMatch FootMatch(Engine_LuaTable table, LocomotionCombatState combatState)
    {
        int code = table.Int("FootMatchType");
        return code != 0
            ? (LocomotionFootMatch)code
            : combatState == LocomotionCombatState.Set
                ? LocomotionFootMatch.Relative :
                  LocomotionFootMatch.Absolute;
    }

    static LocomotionArea AreaOr(Engine_LuaTable table, string key, LocomotionArea fallback)
    {
        // Only an absent table yields the fallback; a table that is present but malformed yields
        // Area's default instead.
        Engine_LuaTable area = table.Table(key);
        return area == null ? fallback : Area(area);
    }

    /// <summary>
    /// A value written with CVector3 arrives as a Vector3 through Natives. X is the lower bound, Y
    /// the upper bound, and Z is ignored; any other value type falls back.
    /// </summary>
    static LocomotionRange PairOr(Engine_LuaTable table, string key, LocomotionRange fallback)
        => table.Get(key) is Vector3 pair
            ? new LocomotionRange(pair.X, pair.Y)
            : fallback;

    static IReadOnlyList<string> Names(Engine_LuaTable table)
    {
        // A missing list becomes empty rather than null, and non-string items are dropped.
        if (table == null) return Array.Empty<string>();
        var names = new List<string>(table.Items.Count);
        foreach (object item in table.Items)
            if (item is string name) names.Add(name);
        return names;
    }

    /// <summary>
    /// An area from a table of two vectors, the minimum and the maximum corner.
    /// Anything else is the default area.
    /// </summary>
    static LocomotionArea Area(Engine_LuaTable table)
    {
        // The first two items must both be vectors: the X components form one range and the Y
        // components the other. Further items are ignored.
        if (table is not null && table.Items.Count >= 2
            && table.Items[0] is Vector3 min && table.Items[1] is Vector3 max)
            return new LocomotionArea(new LocomotionRange(min.X, max.X), new LocomotionRange(min.Y, max.Y));
        return default;
    }

    // ---- seeding ----------------------------------------------------------

    static Dictionary<string, object> Seed()
    {
        // Enum names map to numbers, so the script's enum references evaluate to the integers that
        // Read later casts. In EConfinementType, CONFINED_ALL is 31, the sum of the five single
        // flags 1+2+4+8+16.
        var globals = new Dictionary<string, object>
        {
            // The native constructor the script calls, and the enum tables it reads.
            ["CVector3"] = new Engine_LuaNative("CVector3"),

            ["ECombatState"] = Enum(("COMBAT_STATE_NULL", 0), ("COMBAT_STATE_NOT_SET", 1), ("COMBAT_STATE_SET", 2)),
            ["EStance"] = Enum(("STANCE_NULL", 0), ("STANCE_NEUTRAL", 1), ("STANCE_REGULAR", 2), ("STANCE_GOOFY", 3), ("MAX_STANCE", 4)),
            ["ETransitionType"] = Enum(("TRANSITION_NULL", 0), ("TRANSITION_ROTATION", 1),
                ("TRANSITION_TRANSLATION_ACCELERATE", 2), ("TRANSITION_TRANSLATION_DECELERATE", 3),
                ("TRANSITION_MATCH_FOOTING", 4)),
            ["EFootMatchType"] = Enum(("FOOT_MATCH_NULL", 0), ("FOOT_MATCH_ABSOLUTE", 1), ("FOOT_MATCH_RELATIVE", 2)),
            ["EAnimBlendType"] = Enum(("ANIM_BLEND_NULL", 0), ("ANIM_BLEND_BLEND", 1), ("ANIM_BLEND_MATCH_FOOTING", 2)),
            ["EConfinementType"] = Enum(("CONFINED_NULL", 0), ("CONFINED_FRONT", 1), ("CONFINED_BACK", 2),
                ("CONFINED_LEFT", 4), ("CONFINED_RIGHT", 8), ("CONFINED_BACK_CLIFF_EDGE", 16), ("CONFINED_ALL", 31))
        };
        return globals;
    }

    static Engine_LuaTable Enum(params (string Name, int Value)[] members)
    {
        var table = new Engine_LuaTable();
        // Values are stored as doubles, the number type Component later checks for.
        foreach ((string name, int value) in members) table.Set(name, (double)value);
        return table;
    }

    static object Natives(string name, IReadOnlyList<object> arguments)
    {
        // Any native call other than CVector3 throws with the script path and the called name.
        if (name != "CVector3")
            throw new InvalidOperationException(
                $"{ScriptPath} calls unknown global {name}");
        return new Vector3(Component(arguments, 0), Component(arguments, 1), Component(arguments, 2));
    }

    /// <summary>
    /// Missing or non-double arguments become 0, so CVector3(1, 2) yields (1, 2, 0).
    /// </summary>
    static float Component(IReadOnlyList<object> arguments, int index)
        => index < arguments.Count && arguments[index] is double value ? (float)value : 0f;
}
