/*
 * Static tables and small converters for the host node. The converters read typed values out of
 * Godot dictionaries, variants and loosely typed argument arrays. Each converter checks the stored
 * type first and returns a fallback, zero or an empty string when the value is missing or of
 * another type, so a malformed entry never throws. The static fields hold a list of signal names,
 * an event mask, a verdict table keyed by integer, and reusable boxed values and caches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Godot;
using Peldelix.Host;

namespace Peldelix.Mods
{
public partial class PeldelixHost : Node
{
	/// <summary>
	/// Names are plain snake_case strings; the trailing comma after the last entry is legal in a C#
	/// array initializer.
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
		.With(TickKind).With(ModEventKind.HeroAssigned).With(ModEventKind.HeroCleared)
		.With(CutsceneKind).With(PausedKind)
		.With(LevelUnloadingKind).With(LevelLoadedKind)
		.With(CameraChangedKind);

	/// <summary>
	/// Lock object declared beside the verdict table; the table itself is a plain Dictionary, which
	/// is not thread-safe on its own.
	/// </summary>
	static readonly object VerdictLock = new();
	static readonly Dictionary<int, List<Callable>> Verdicts = new();
	/// <summary>
	/// Created once at type initialization, so every use shares one delegate instance instead of
	/// converting the method group to a new delegate each time.
	/// </summary>
	public static readonly Peldelix.Host.HostBridge.ModVerdictFn VerdictCallback = OnVerdict;

	static readonly object SnapshotLock = new();
	/// <summary>
	/// Starts as the empty string rather than null.
	/// </summary>
	static string _currentSave = string.Empty;
	/// <summary>
	/// Nine input names, in a fixed order.
	/// </summary>
	static readonly string[] AppearanceInputs = { "tan", "fat", "height", "strength", "skill", "will", "morality", "purity", "age" };
	/// <summary>
	/// Boxed once, so handing these out as object values does not allocate a new box.
	/// </summary>
	static readonly object BoxedTrue = true;
	static readonly object BoxedFalse = false;
	/// <summary>
	/// Entry i is the boxed long i for 0 to 255, so BoxedSmall[7] is a boxed 7L, not a boxed int.
	/// </summary>
	static readonly object[] BoxedSmall = Enumerable.Range(0, 256).Select(i => (object)(long)i).ToArray();
	/// <summary>
	/// 512 slots, all null until filled.
	/// </summary>
	static readonly string[] SharedTexts = new string[512];
	/// <summary>
	/// Ordinal comparison, so keys that differ only in case or culture rules stay distinct.
	/// </summary>
	static readonly ConcurrentDictionary<string, Godot.Variant> FieldKeys = new(StringComparer.Ordinal);

	// Numeric option from a script's options table, or the fallback when absent or not a number.
	static float Number(Godot.Collections.Dictionary options, string key, float fallback)
	{
		// Int values pass through AsDouble as well. For example, {"speed": 3} gives 3f, while a
		// Bool or the string "3" gives the fallback.
		if (options.TryGetValue(key, out var v) && (v.VariantType == Variant.Type.Int || v.VariantType == Variant.Type.Float))
			return (float)v.AsDouble();
		return fallback;
	}

	/// <summary>
	/// Only indexes past the end return null; a negative index still throws.
	/// </summary>
	static object ArgAt(object[] args, int i) => i >= args.Length ? null : args[i];

	/// <summary>
	/// Only a boxed double counts, and the cast truncates toward zero: 2.9 gives 2 and -2.9 gives
	/// -2. A boxed long or int gives 0.
	/// </summary>
	static long ArgLong(object[] args, int i) => ArgAt(args, i) is double d ? (long)d : 0L;

	static string ArgString(object[] args, int i)
	{
		object v = ArgAt(args, i);
		if (v is string s) return s;
		// Round-trip format with the invariant culture, so 0.5 becomes "0.5" even under a locale
		// that writes decimal commas.
		if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
		return string.Empty;
	}

	static float ArgFloat(object[] args, int i)
	{
		object v = ArgAt(args, i);
		if (v is double d) return (float)d;
		// A bool argument maps to 1 or 0.
		if (v is bool b) return b ? 1f : 0f;
		return 0f;
	}

	static double OptionDouble(Godot.Collections.Dictionary options, string name, double fallback)
	{
		// Same rule as Number, but the value stays a double, so large or precise numbers are
		// not narrowed.
		if (options.TryGetValue(name, out var v) && (v.VariantType == Variant.Type.Int || v.VariantType == Variant.Type.Float))
			return v.AsDouble();
		return fallback;
	}

	/// <summary>
	/// Any stored type is converted with AsString, unlike RowString, which accepts only a String
	/// and otherwise returns the fallback.
	/// </summary>
	static string RecordString(Godot.Collections.Dictionary record, string key) =>
		record.TryGetValue(key, out var v) ? v.AsString() : string.Empty;

	internal static string RowString(Godot.Collections.Dictionary row, string key, string fallback = "")
	{
		// A key that is present but holds a non-string value also yields the fallback.
		if (!row.TryGetValue(key, out var v) || v.VariantType != Variant.Type.String) return fallback;
		return v.AsString();
	}

	/// <summary>
	/// False when the key is missing or its value is not a Bool.
	/// </summary>
	internal static bool RowBool(Godot.Collections.Dictionary row, string key) =>
		row.TryGetValue(key, out var v) && v.VariantType == Variant.Type.Bool && v.AsBool();

	internal static int RowInt(Godot.Collections.Dictionary row, string key, int fallback)
	{
		// && binds tighter than ||, so this reads as "missing, or neither Int nor Float". The cast
		// then truncates: 2.7 gives 2.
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
			// Arrays with fewer than three elements give zero; elements after the third are
			// ignored.
			if (a != null && a.Count >= 3)
				return new Vector3((float)a[0].AsDouble(), (float)a[1].AsDouble(), (float)a[2].AsDouble());
		}
		return Vector3.Zero;
	}

	internal static float ToFloat(Godot.Variant v)
	{
		var t = v.VariantType;
		// Any non-numeric type, Bool included, gives 0.
		if (t != Variant.Type.Int && t != Variant.Type.Float) return 0f;
		return (float)v.AsDouble();
	}

	static float EffectFloat(Godot.Collections.Dictionary options, string key, float fallback)
	{
		// Same acceptance rule as Number: Int or Float, otherwise the fallback.
		if (options.TryGetValue(key, out var v) && (v.VariantType == Variant.Type.Int || v.VariantType == Variant.Type.Float))
			return (float)v.AsDouble();
		return fallback;
	}

	// A Vector3 option; a Color gives its RGB, a three-number array its components.
	static Vector3 EffectVector(Godot.Collections.Dictionary options, string key, Vector3 fallback)
	{
		// The type checks run in order: Vector3, then Color, then array.
		if (!options.TryGetValue(key, out var v)) return fallback;
		if (v.VariantType == Variant.Type.Vector3) return v.AsVector3();
		if (v.VariantType == Variant.Type.Color)
		{
			// The alpha channel is dropped; only R, G and B carry over.
			var c = v.AsColor();
			return new Vector3(c.R, c.G, c.B);
		}
		if (v.VariantType == Variant.Type.Array)
		{
			var a = v.AsGodotArray();
			// Arrays shorter than three give the fallback rather than zero, unlike ToVector3.
			if (a != null && a.Count >= 3)
				return new Vector3((float)a[0].AsDouble(), (float)a[1].AsDouble(), (float)a[2].AsDouble());
		}
		return fallback;
	}
}
}
