using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Godot;
using Peldelix.Host;

namespace Peldelix.Mods
{
[GlobalClass]
public partial class PeldelixHost : Node
{
	/// <summary>
	/// One name per event kind. Appending at the end keeps the position of every entry already
	/// listed, and the trailing comma lets a new name be added without touching the line above.
	/// </summary>
	static readonly string[] SignalNames = {
		"tick", "hero_ready", "hero_gone", "lua_ready", "save_loaded",
		"game_action", "ability_request",
		"melee_swing", "roll_can_start", "roll_started", "block", "anim_event",
		"hit", "hit_landed", "hit_response", "spell_charge", "spell_charge_level",
		"spell_launch", "spell_launched", "spell_created",
		"experience", "entity_died", "hero_downed", "damage", "level_loaded",
		"level_unloading", "game_saving",
		"item_added", "item_used", "held_item", "weapon_equipped", "ability_level",
		"gold", "relation", "input_action", "quest_started", "quest_ended",
		"quest_objective", "dialogue", "entity_spawned", "entity_removed",
		"expression_started", "renown", "morality", "purity", "marriage",
		"dog_trick", "ranged_shot", "status_effect", "target_changed", "opinion_deed",
		"opinion_modified", "time_of_day", "weather_theme", "sleep_menu", "travel",
		"fast_travel", "menu_opened", "menu_closed", "menu_screen", "weather_region", "sleep_chosen",
		"slow_time", "summoned", "crime", "achievement", "collectable_taken",
		"partner_consent", "property_bought", "property_sold", "rent_paid",
		"property_rented", "property_condition", "divorce", "widowed", "child_born",
		"gift_given", "gift_accepted", "engaged", "follow", "furniture_upgraded",
		"redecorating", "household_budget", "tracked_stat", "partnership",
		"household_restored", "dynamic_weather", "mod_menu_row",
		"mod_message_box", "mod_notice", "mod_menu_box", "mod_ability",
		"spell_pick", "partner_message", "look_at_button", "vortex_started", "vortex_ended",
		"fireball_impact", "paused", "start_game", "cutscene", "health_changed",
		"status_applying", "save_written", "lock_lost", "attack_mode_changed",
		"item_removed", "expression_wheel", "spell_ended", "spell_charge_ended",
		"melee_swing_ended", "action_move_interrupt", "camera_changed",
		"vortex_caught", "appearance_changed", "morph_changed", "guild_seals",
		"treasury", "kingdom_decision", "chest_opened", "item_bought",
		"item_sold", "shop_price", "dig_spot_dug", "demon_door",
		"drink", "sanctuary", "sanctuary_request", "weapon_level_up",
		"weapon_augment_unlocked", "weapon_upgrade_ready",
		"hand_holding", "hand_holding_request", "interaction_started",
		"interaction_result", "interaction_mode", "relationship_stage",
		"dog_dig", "dog_leading", "dog_trick_learned", "dog_learned",
		"dive_spot_used", "vomit",
		"job_started", "job_level", "job_earnings", "job_worked",
		"job_multiplier", "job_summary", "guild_message", "title_changed",
		"title_unlocked", "chapter_progress", "scar_added", "scar_removed",
		"age_changed", "hero_stage", "clothing_worn", "clothing_removed",
		"clothing_dyed", "pub_game_started", "pub_game_finished", "village_wealth",
		"gargoyle_destroyed",
	};

	// The event kinds that concern the hero's presence and the scene around it.
	static readonly ModEventMask HeroKinds = default(ModEventMask)
		.With(0).With(1).With(2)
		.With(CutsceneKind).With(PausedKind)
		.With(LevelUnloadingKind).With(LevelLoadedKind)
		.With(CameraChangedKind);

	static readonly object VerdictLock = new();
	/// <summary>
	/// Dictionary is not thread-safe, so every read and write of Verdicts goes through VerdictLock.
	/// </summary>
	static readonly Dictionary<int, List<Callable>> Verdicts = new();
	/// <summary>
	/// Held in a static readonly field so the same delegate instance exists for the life of the
	/// type. Every caller that hands it out passes that one object rather than a fresh delegate.
	/// </summary>
	public static readonly Peldelix.Host.HostBridge.ModVerdictFn VerdictCallback = OnVerdict;

	static readonly object SnapshotLock = new();
	static string _currentSave = string.Empty;
	static readonly string[] AppearanceInputs = { "tan", "fat", "height", "strength", "skill", "will", "morality", "purity", "age" };
	/// <summary>
	/// Cached boxes, so returning a bool as object does not allocate on each call.
	/// </summary>
	static readonly object BoxedTrue = true;
	static readonly object BoxedFalse = false;
	/// <summary>
	/// Pre-boxed longs for 0 through 255; BoxedSmall[42] holds 42L. They are boxed as long, so
	/// unboxing one as int throws InvalidCastException. Values outside the range need their own
	/// box.
	/// </summary>
	static readonly object[] BoxedSmall = Enumerable.Range(0, 256).Select(i => (object)(long)i).ToArray();
	/// <summary>
	/// 512 slots, all null until filled.
	/// </summary>
	static readonly string[] SharedTexts = new string[512];
	/// <summary>
	/// Ordinal comparison, so keys differing only in case or culture rules are distinct. The
	/// concurrent dictionary allows lookups and adds from several threads without a lock.
	/// </summary>
	static readonly ConcurrentDictionary<string, Godot.Variant> FieldKeys = new(StringComparer.Ordinal);

	protected void EmitSignalhand_holding_request(Godot.Collections.Dictionary e) => EmitSignal(SignalName.hand_holding_request, (Godot.Variant)e);

	/// <summary>
	/// Subscribers attach to the backing delegate. The paired EmitSignal method raises the signal
	/// by its SignalName, and each event here carries one dictionary payload.
	/// </summary>
	public event interaction_startedEventHandler interaction_started { add => backing_interaction_started += value; remove => backing_interaction_started -= value; }
	protected void EmitSignalinteraction_started(Godot.Collections.Dictionary e) => EmitSignal(SignalName.interaction_started, (Godot.Variant)e);

	public event interaction_resultEventHandler interaction_result { add => backing_interaction_result += value; remove => backing_interaction_result -= value; }
	protected void EmitSignalinteraction_result(Godot.Collections.Dictionary e) => EmitSignal(SignalName.interaction_result, (Godot.Variant)e);

	public event interaction_modeEventHandler interaction_mode { add => backing_interaction_mode += value; remove => backing_interaction_mode -= value; }
	protected void EmitSignalinteraction_mode(Godot.Collections.Dictionary e) => EmitSignal(SignalName.interaction_mode, (Godot.Variant)e);

	public event relationship_stageEventHandler relationship_stage { add => backing_relationship_stage += value; remove => backing_relationship_stage -= value; }
	protected void EmitSignalrelationship_stage(Godot.Collections.Dictionary e) => EmitSignal(SignalName.relationship_stage, (Godot.Variant)e);

	public event dog_digEventHandler dog_dig { add => backing_dog_dig += value; remove => backing_dog_dig -= value; }
	protected void EmitSignaldog_dig(Godot.Collections.Dictionary e) => EmitSignal(SignalName.dog_dig, (Godot.Variant)e);

	public event dog_leadingEventHandler dog_leading { add => backing_dog_leading += value; remove => backing_dog_leading -= value; }
	protected void EmitSignaldog_leading(Godot.Collections.Dictionary e) => EmitSignal(SignalName.dog_leading, (Godot.Variant)e);

	public event dog_trick_learnedEventHandler dog_trick_learned { add => backing_dog_trick_learned += value; remove => backing_dog_trick_learned -= value; }
	protected void EmitSignaldog_trick_learned(Godot.Collections.Dictionary e) => EmitSignal(SignalName.dog_trick_learned, (Godot.Variant)e);

	public event dog_learnedEventHandler dog_learned { add => backing_dog_learned += value; remove => backing_dog_learned -= value; }
	protected void EmitSignaldog_learned(Godot.Collections.Dictionary e) => EmitSignal(SignalName.dog_learned, (Godot.Variant)e);

	public event dive_spot_usedEventHandler dive_spot_used { add => backing_dive_spot_used += value; remove => backing_dive_spot_used -= value; }
	protected void EmitSignaldive_spot_used(Godot.Collections.Dictionary e) => EmitSignal(SignalName.dive_spot_used, (Godot.Variant)e);

	public event vomitEventHandler vomit { add => backing_vomit += value; remove => backing_vomit -= value; }
	protected void EmitSignalvomit(Godot.Collections.Dictionary e) => EmitSignal(SignalName.vomit, (Godot.Variant)e);

	public event job_startedEventHandler job_started { add => backing_job_started += value; remove => backing_job_started -= value; }
	protected void EmitSignaljob_started(Godot.Collections.Dictionary e) => EmitSignal(SignalName.job_started, (Godot.Variant)e);

	public event job_levelEventHandler job_level { add => backing_job_level += value; remove => backing_job_level -= value; }
	protected void EmitSignaljob_level(Godot.Collections.Dictionary e) => EmitSignal(SignalName.job_level, (Godot.Variant)e);

	public event job_earningsEventHandler job_earnings { add => backing_job_earnings += value; remove => backing_job_earnings -= value; }
	protected void EmitSignaljob_earnings(Godot.Collections.Dictionary e) => EmitSignal(SignalName.job_earnings, (Godot.Variant)e);

	public event job_workedEventHandler job_worked { add => backing_job_worked += value; remove => backing_job_worked -= value; }
	protected void EmitSignaljob_worked(Godot.Collections.Dictionary e) => EmitSignal(SignalName.job_worked, (Godot.Variant)e);

	public event job_multiplierEventHandler job_multiplier { add => backing_job_multiplier += value; remove => backing_job_multiplier -= value; }
	protected void EmitSignaljob_multiplier(Godot.Collections.Dictionary e) => EmitSignal(SignalName.job_multiplier, (Godot.Variant)e);

	public event job_summaryEventHandler job_summary { add => backing_job_summary += value; remove => backing_job_summary -= value; }
	protected void EmitSignaljob_summary(Godot.Collections.Dictionary e) => EmitSignal(SignalName.job_summary, (Godot.Variant)e);

	public event guild_messageEventHandler guild_message { add => backing_guild_message += value; remove => backing_guild_message -= value; }
	protected void EmitSignalguild_message(Godot.Collections.Dictionary e) => EmitSignal(SignalName.guild_message, (Godot.Variant)e);

	public event title_changedEventHandler title_changed { add => backing_title_changed += value; remove => backing_title_changed -= value; }
	protected void EmitSignaltitle_changed(Godot.Collections.Dictionary e) => EmitSignal(SignalName.title_changed, (Godot.Variant)e);

	public event title_unlockedEventHandler title_unlocked { add => backing_title_unlocked += value; remove => backing_title_unlocked -= value; }
	protected void EmitSignaltitle_unlocked(Godot.Collections.Dictionary e) => EmitSignal(SignalName.title_unlocked, (Godot.Variant)e);

	public event chapter_progressEventHandler chapter_progress { add => backing_chapter_progress += value; remove => backing_chapter_progress -= value; }
	protected void EmitSignalchapter_progress(Godot.Collections.Dictionary e) => EmitSignal(SignalName.chapter_progress, (Godot.Variant)e);

	public event scar_addedEventHandler scar_added { add => backing_scar_added += value; remove => backing_scar_added -= value; }
	protected void EmitSignalscar_added(Godot.Collections.Dictionary e) => EmitSignal(SignalName.scar_added, (Godot.Variant)e);

	public event scar_removedEventHandler scar_removed { add => backing_scar_removed += value; remove => backing_scar_removed -= value; }
	protected void EmitSignalscar_removed(Godot.Collections.Dictionary e) => EmitSignal(SignalName.scar_removed, (Godot.Variant)e);

	public event age_changedEventHandler age_changed { add => backing_age_changed += value; remove => backing_age_changed -= value; }
	protected void EmitSignalage_changed(Godot.Collections.Dictionary e) => EmitSignal(SignalName.age_changed, (Godot.Variant)e);

	public event hero_stageEventHandler hero_stage { add => backing_hero_stage += value; remove => backing_hero_stage -= value; }
	protected void EmitSignalhero_stage(Godot.Collections.Dictionary e) => EmitSignal(SignalName.hero_stage, (Godot.Variant)e);

	public event clothing_wornEventHandler clothing_worn { add => backing_clothing_worn += value; remove => backing_clothing_worn -= value; }
	protected void EmitSignalclothing_worn(Godot.Collections.Dictionary e) => EmitSignal(SignalName.clothing_worn, (Godot.Variant)e);

	public event clothing_removedEventHandler clothing_removed { add => backing_clothing_removed += value; remove => backing_clothing_removed -= value; }
	protected void EmitSignalclothing_removed(Godot.Collections.Dictionary e) => EmitSignal(SignalName.clothing_removed, (Godot.Variant)e);

	public event clothing_dyedEventHandler clothing_dyed { add => backing_clothing_dyed += value; remove => backing_clothing_dyed -= value; }
	protected void EmitSignalclothing_dyed(Godot.Collections.Dictionary e) => EmitSignal(SignalName.clothing_dyed, (Godot.Variant)e);

	public event pub_game_startedEventHandler pub_game_started { add => backing_pub_game_started += value; remove => backing_pub_game_started -= value; }
	protected void EmitSignalpub_game_started(Godot.Collections.Dictionary e) => EmitSignal(SignalName.pub_game_started, (Godot.Variant)e);

	public event pub_game_finishedEventHandler pub_game_finished { add => backing_pub_game_finished += value; remove => backing_pub_game_finished -= value; }
	protected void EmitSignalpub_game_finished(Godot.Collections.Dictionary e) => EmitSignal(SignalName.pub_game_finished, (Godot.Variant)e);

	public event village_wealthEventHandler village_wealth { add => backing_village_wealth += value; remove => backing_village_wealth -= value; }
	protected void EmitSignalvillage_wealth(Godot.Collections.Dictionary e) => EmitSignal(SignalName.village_wealth, (Godot.Variant)e);

	public event gargoyle_destroyedEventHandler gargoyle_destroyed { add => backing_gargoyle_destroyed += value; remove => backing_gargoyle_destroyed -= value; }
	protected void EmitSignalgargoyle_destroyed(Godot.Collections.Dictionary e) => EmitSignal(SignalName.gargoyle_destroyed, (Godot.Variant)e);

	public event message_box_answeredEventHandler message_box_answered { add => backing_message_box_answered += value; remove => backing_message_box_answered -= value; }
	/// <summary>
	/// Unlike the dictionary events, this one carries two plain integers: the box id and the button
	/// chosen.
	/// </summary>
	protected void EmitSignalmessage_box_answered(long id, long button) => EmitSignal(SignalName.message_box_answered, (Godot.Variant)id, (Godot.Variant)button);

	public event notice_doneEventHandler notice_done { add => backing_notice_done += value; remove => backing_notice_done -= value; }
	protected void EmitSignalnotice_done(long id, long outcome) => EmitSignal(SignalName.notice_done, (Godot.Variant)id, (Godot.Variant)outcome);

	public event menu_box_answeredEventHandler menu_box_answered { add => backing_menu_box_answered += value; remove => backing_menu_box_answered -= value; }
	protected void EmitSignalmenu_box_answered(long id, long option) => EmitSignal(SignalName.menu_box_answered, (Godot.Variant)id, (Godot.Variant)option);

	public event save_writtenEventHandler save_written { add => backing_save_written += value; remove => backing_save_written -= value; }
	protected void EmitSignalsave_written(Godot.Collections.Dictionary e) => EmitSignal(SignalName.save_written, (Godot.Variant)e);

	public event mod_signalEventHandler mod_signal { add => backing_mod_signal += value; remove => backing_mod_signal -= value; }
	protected void EmitSignalmod_signal(string mod, string name, string payload) => EmitSignal(SignalName.mod_signal, (Godot.Variant)mod, (Godot.Variant)name, (Godot.Variant)payload);

	public event value_changedEventHandler value_changed { add => backing_value_changed += value; remove => backing_value_changed -= value; }
	/// <summary>
	/// The value is passed on as given, with no type check or conversion.
	/// </summary>
	protected void EmitSignalvalue_changed(string key, Godot.Variant value) => EmitSignal(SignalName.value_changed, (Godot.Variant)key, value);

	public event setting_changedEventHandler setting_changed { add => backing_setting_changed += value; remove => backing_setting_changed -= value; }
	protected void EmitSignalsetting_changed(string key, float value) => EmitSignal(SignalName.setting_changed, (Godot.Variant)key, (Godot.Variant)value);

	// Numeric option from a script's options table, or the fallback when absent or not a number.
	static float OptionFloat(Godot.Collections.Dictionary options, string key, float fallback)
	{
		// Only Int and Float count as numbers. A bool, a numeric string or any other type yields
		// the fallback. The narrowing to float turns a double past float range into infinity, so
		// 1e40 becomes +Infinity.
		if (options.TryGetValue(key, out var v) && (v.VariantType == Variant.Type.Int || v.VariantType == Variant.Type.Float))
			return (float)v.AsDouble();
		return fallback;
	}

	/// <summary>
	/// Reading past the end gives null, so short argument lists are tolerated. A negative index is
	/// not checked and throws.
	/// </summary>
	static object ArgAt(object[] args, int i) => i >= args.Length ? null : args[i];

	/// <summary>
	/// Only a double is read, and the cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
	/// Strings, bools, null and a missing argument all give 0.
	/// </summary>
	static long ArgLong(object[] args, int i) => ArgAt(args, i) is double d ? (long)d : 0L;

	static string ArgString(object[] args, int i)
	{
		object v = ArgAt(args, i);
		if (v is string s) return s;
		// Round-trip format with the invariant culture always uses '.' as the decimal separator.
		// For example, 0.1 gives "0.1" and 3.0 gives "3".
		if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
		// Anything that is neither a string nor a double, including a bool or a missing argument,
		// reads as empty.
		return string.Empty;
	}

	static float ArgFloat(object[] args, int i)
	{
		object v = ArgAt(args, i);
		if (v is double d) return (float)d;
		// A bool maps to 1 or 0 here, unlike ArgLong, which gives 0 for any bool.
		if (v is bool b) return b ? 1f : 0f;
		return 0f;
	}

	static double OptionDouble(Godot.Collections.Dictionary options, string name, double fallback)
	{
		// Same rule as OptionFloat, but the value stays a double, so large or precise numbers are
		// not narrowed.
		if (options.TryGetValue(name, out var v) && (v.VariantType == Variant.Type.Int || v.VariantType == Variant.Type.Float))
			return v.AsDouble();
		return fallback;
	}

	static string RecordString(Godot.Collections.Dictionary record, string key) =>
		record.TryGetValue(key, out var v) ? v.AsString() : string.Empty;

	internal static string RowString(Godot.Collections.Dictionary row, string key, string fallback = "")
	{
		// A present value of another type, such as a number, gives the fallback just as a missing
		// key does.
		if (!row.TryGetValue(key, out var v) || v.VariantType != Variant.Type.String) return fallback;
		return v.AsString();
	}

	internal static bool RowBool(Godot.Collections.Dictionary row, string key) =>
		row.TryGetValue(key, out var v) && v.VariantType == Variant.Type.Bool && v.AsBool();

	internal static int RowInt(Godot.Collections.Dictionary row, string key, int fallback)
	{
		// && binds tighter than ||, so this reads as: missing, or neither Int nor Float. The cast
		// below truncates, so 3.7 gives 3 and -3.7 gives -3.
		if (!row.TryGetValue(key, out var v) || v.VariantType != Variant.Type.Int && v.VariantType != Variant.Type.Float) return fallback;
		return (int)v.AsDouble();
	}

	// A Vector3, or a three-number array read as one; anything else is zero.
	internal static Vector3 ToVector3(Godot.Variant v)
	{
		if (v.VariantType == Variant.Type.Vector3) return v.AsVector3();
		if (v.VariantType == Variant.Type.Array)
		{
			var a = v.AsGodotArray();
			// Only the first three entries are read, so a longer array is accepted. Fewer than
			// three gives zero, while EffectVector gives its fallback in the same case.
			if (a != null && a.Count >= 3)
				return new Vector3((float)a[0].AsDouble(), (float)a[1].AsDouble(), (float)a[2].AsDouble());
		}
		return Vector3.Zero;
	}

	internal static float ToFloat(Godot.Variant v)
	{
		var t = v.VariantType;
		// A bool or string is 0 here rather than 1 or a parsed value.
		if (t != Variant.Type.Int && t != Variant.Type.Float) return 0f;
		return (float)v.AsDouble();
	}

	static float EffectFloat(Godot.Collections.Dictionary options, string key, float fallback)
	{
		// Same acceptance rule as OptionFloat: Int or Float, otherwise the fallback.
		if (options.TryGetValue(key, out var v) && (v.VariantType == Variant.Type.Int || v.VariantType == Variant.Type.Float))
			return (float)v.AsDouble();
		return fallback;
	}

	// A Vector3 option; a Color gives its RGB, a three-number array its components.
	static Vector3 EffectVector(Godot.Collections.Dictionary options, string key, Vector3 fallback)
	{
		// Only a missing key returns early. A present value of an unhandled type falls through to
		// the same fallback at the end.
		if (!options.TryGetValue(key, out var v)) return fallback;
		if (v.VariantType == Variant.Type.Vector3) return v.AsVector3();
		if (v.VariantType == Variant.Type.Color)
		{
			// Alpha is dropped, so a Color of (1, 0.5, 0, 0.2) becomes (1, 0.5, 0).
			var c = v.AsColor();
			return new Vector3(c.R, c.G, c.B);
		}
		if (v.VariantType == Variant.Type.Array)
		{
			var a = v.AsGodotArray();
			// Fewer than three entries falls through to the fallback. Extra entries beyond the
			// third are ignored.
			if (a != null && a.Count >= 3)
				return new Vector3((float)a[0].AsDouble(), (float)a[1].AsDouble(), (float)a[2].AsDouble());
		}
		return fallback;
	}

	public new partial class MethodName : Godot.Node.MethodName
	{
	}
}
}
